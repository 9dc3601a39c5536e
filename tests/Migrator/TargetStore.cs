using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sqlite;
using Shared.Storage.Sqlite.DocumentDb;
using Tests.Storage;

namespace Tests.Migrator
{
    /// <summary>
    /// The document type under which the new store holds the one document whose content contains
    /// the given text.
    /// </summary>
    public static class TargetStore
    {
        /// <summary>
        /// The text is bound as a parameter and wrapped in % on the SQL side, so a % or _ inside it
        /// still acts as a LIKE wildcard.
        /// </summary>
        public static async Task<object> DocumentTypeOfAsync(StorageHost host, string contentPart)
        {
            var connectionInfo = host.Container.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo;
            var database = ((ISqlDatabaseProvider)host.Container.Resolve<SqliteSqlDatabaseProvider>()).GetDatabase(connectionInfo);
            using (var connection = await database.OpenConnectionAsync(CancellationToken.None))
            {
                return await connection.ExecuteScalarAsync("select DocumentType from Document where Content like '%' || @part || '%'",
                    new[] { Shared.Storage.Databases.DbQueryParameter.Create("part", contentPart) }, CancellationToken.None);
            }
        }
    }
}
