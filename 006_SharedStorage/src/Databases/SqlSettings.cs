/*
 * Shared constant for SQL code: a parameter batch size of 50.
 */
namespace Shared.Storage.Databases
{
    public static class SqlSettings
    {
        public static readonly int ParameterBatchSize = 50;
    }
}
