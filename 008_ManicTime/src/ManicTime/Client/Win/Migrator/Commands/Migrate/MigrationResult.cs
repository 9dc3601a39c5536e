/*
 * Holds one static, process-wide flag that any caller can set and read.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    public static class MigrationResult
    {
        public static bool Completed { get; set; }
    }
}
