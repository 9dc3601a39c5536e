/*
 * Exposes the SqlConnectionInfo used for the SQL document database.
 */
namespace Shared.Storage.DocumentDb.Sql
{
    public interface ISqlDocumentDatabaseConnectionInfoProvider
    {
        SqlConnectionInfo ConnectionInfo { get; }
    }
}
