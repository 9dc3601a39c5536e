namespace Finkit.ManicTime.Shared.Database
{
    public static class DbCommandTimeout
    {
        /// <summary>
        /// Seconds a new command may run; long jobs such as database upgrades raise it for their run.
        /// </summary>
        public static int Default { get; set; } = 30;
    }
}
