namespace Shared.Storage.Databases.Sql
{
    public enum SqlDatabaseExceptionType
    {
        /// <summary>
        /// Database constraint violation exception.
        /// </summary>
        Constraint,

        /// <summary>
        /// Write operation on read-only database.
        /// </summary>
        ReadOnly,
    }
}
