using System;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// Marks document schema version 1.0.6.0; the step changes no table or row.
    /// </summary>
    public class SqlDocumentDbVersionUpdater_1_0_6_0 : SqlScriptDatabaseVersionUpdater
    {
        /// <summary>
        /// The key column name is taken so this step is built like its siblings; it is not used.
        /// </summary>
        public SqlDocumentDbVersionUpdater_1_0_6_0(string _) : base(new Version(1, 0, 6, 0), null)
        {
        }
    }
}
