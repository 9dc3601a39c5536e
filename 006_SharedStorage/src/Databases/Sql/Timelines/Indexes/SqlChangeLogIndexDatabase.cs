/*
 * Keeps change log index records as documents in a SQL document database and manages the separate
 * tables that hold each index's rows. SqlChangeLogIndexDatabase registers the document mapping
 * when it is built. It reads, saves and deletes records, and hands out the connections and
 * transactions that index-specific databases use to write their tables. Garbage collection
 * compares the existing index tables with the names expected from stored records. A stray table is
 * dropped only after it has stayed unmatched longer than a given age.
 * SqlChangeLogIndexGarbageCollectorService runs that collection from a one-shot timer and uses an
 * async lock so that runs and stopping do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogIndexDatabase : IChangeLogIndexDatabase
    {
        /// <summary>
        /// Maps each stray table name to a stopwatch started when the table was first seen without
        /// a record. It lives only in memory, so ages restart from zero with a new instance. It is
        /// read and changed only under lock.
        /// </summary>
        private readonly Dictionary<string, Stopwatch> _garbageTablesWithAge = new Dictionary<string, Stopwatch>();
        private readonly ISqlDatabase _database;
        private readonly ISqlChangeLogIndexDatabaseProvider _changeLogIndexDatabaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;

        public SqlChangeLogIndexDatabase(SqlDocumentDatabase documentDatabase, ISqlDatabaseProvider databaseProvider, ISqlChangeLogIndexDatabaseProvider changeLogIndexDatabaseProvider)
        {
            _documentDatabase = documentDatabase;
            _changeLogIndexDatabaseProvider = changeLogIndexDatabaseProvider;
            _database = databaseProvider.GetDatabase(changeLogIndexDatabaseProvider.ConnectionInfo);

            // The document id is computed from the change log key and index name. Both are left
            // out of the stored body, and so is the timestamp; SetUpdateDocumentMetadata restores
            // all three from the document id and metadata. The timestamp function parses a
            // timestamp string and formats its RandomSequence Next() value.
            _documentDatabase.Configure(
                DocumentConfiguration.Create<ChangeLogIndexDto>()
                    .SetDocumentType("ChangeLogIndex")
                    .SetComputedId(u => ChangeLogIndexDto.GetComputedId(u.ChangeLogKey, u.IndexName))
                    .DoNotSerialize(u => u.ChangeLogKey)
                    .DoNotSerialize(u => u.IndexName)
                    .DisableSequence()
                    .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(t => t.Timestamp)
                    .SetUpdateDocumentMetadata((cli, dm) =>
                        {
                            cli.ChangeLogKey = ChangeLogIndexDto.GetChangeLogKeyFromComputedId(dm.Id);
                            cli.IndexName = ChangeLogIndexDto.GetIndexNameFromComputedId(dm.Id);
                            cli.Timestamp = dm.Timestamp;

                            return cli;
                        }));
        }

        public async Task<ChangeLogIndex[]> GetChangeLogIndexesAsync(CancellationToken cancellationToken)
        {
            return (await GetChangeLogIndexesAsync(null, cancellationToken).ConfigureAwait(false)).ToArray();
        }

        /// <summary>
        /// Returns null when no record matches the key and name. SingleOrDefault throws if more
        /// than one document comes back.
        /// </summary>
        public async Task<ChangeLogIndex> GetChangeLogIndexAsync(string changeLogKey, string indexName, CancellationToken cancellationToken)
        {
            return (await GetChangeLogIndexesAsync(Tuple.Create(changeLogKey, indexName), cancellationToken)).SingleOrDefault();
        }

        /// <summary>
        /// A null key pair queries every index document; otherwise only the single computed id is
        /// queried. The DTOs are turned into indexes before the connection is disposed.
        /// </summary>
        private async Task<ChangeLogIndex[]> GetChangeLogIndexesAsync(Tuple<string, string> changeLogKeyAndIndexName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var dtos = await _documentDatabase.GetAsync<ChangeLogIndexDto>(
                    connection,
                    changeLogKeyAndIndexName == null
                        ? DocumentQuery.All
                        : DocumentQuery.All.WithIds(ChangeLogIndexDto.GetComputedId(changeLogKeyAndIndexName.Item1, changeLogKeyAndIndexName.Item2)),
                    cancellationToken).ConfigureAwait(false);

                if (dtos == null)
                    return null;
                
                var indexes = dtos.Select(dto => dto.CreateChangeLogIndex());

                cancellationToken.ThrowIfCancellationRequested();

                return indexes.ToArray();
            }
        }

        /// <summary>
        /// The query matches on both id and timestamp. If the record has changed since the caller
        /// read it, it is not found, and DBConcurrencyException is thrown before anything is
        /// deleted. The table is dropped only after the record deletion commits, outside that
        /// transaction. A failure there is logged and not rethrown; the table then has no record
        /// and becomes stray for CollectGarbageAsync.
        /// </summary>
        public async Task DeleteChangeLogIndexAsync(string changeLogKey, string indexName, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var documentQuery = DocumentQuery.All
                    .WithIds(ChangeLogIndexDto.GetComputedId(changeLogKey, indexName))
                    .WithTimestamp(timestamp.Format());

                var dto = (await _documentDatabase.GetAsync<ChangeLogIndexDto>(transaction, documentQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                if (dto == null)
                    throw new DBConcurrencyException("Change log index not deleted.");

                await _documentDatabase.DeleteAsync<ChangeLogIndexDto>(transaction, documentQuery, cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }

            try
            {
                await DeleteTablesAsync(new[] { _changeLogIndexDatabaseProvider.GetChangeLogIndexTableName(changeLogKey, indexName) }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Example with maxAge of one minute: a table with no record gets a stopwatch on the first
        /// call. It is dropped only by a call made more than a minute later. If a record for that
        /// name appears in the meantime, its entry is removed, and the wait starts over if the
        /// table becomes stray again.
        /// </summary>
        public async Task CollectGarbageAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            var changeLogIndices = await GetChangeLogIndexesAsync(cancellationToken).ConfigureAwait(false);

            // Table names from records and from the database are compared ignoring case.
            var expectedIndexTables = changeLogIndices.Select(c => GetChangeLogIndexTableName(c.ChangeLogKey, c.IndexName)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var indexTables = await GetChangeLogIndexTablesAsync(cancellationToken).ConfigureAwait(false);

            var unknownTables = indexTables.Where(k => !expectedIndexTables.Contains(k)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            string[] deletableTables;

            lock (_garbageTablesWithAge)
            {
                // Forgets tables that are no longer stray, because they are gone or a record now
                // claims them. Then it starts ages for newly stray tables.
                _garbageTablesWithAge.Keys
                    .ToArray()
                    .Where(k => !unknownTables.Contains(k))
                    .Each(k => _garbageTablesWithAge.Remove(k));

                unknownTables
                    .Where(k => !_garbageTablesWithAge.ContainsKey(k))
                    .Each(k => _garbageTablesWithAge.Add(k, Stopwatch.StartNew()));

                // Tables are dropped outside the lock. Their entries stay until a later call finds
                // they no longer exist and removes them.
                deletableTables = _garbageTablesWithAge
                    .Where(kv => kv.Value.Elapsed > maxAge)
                    .Select(kv => kv.Key)
                    .ToArray();
            }

            await DeleteTablesAsync(deletableTables, cancellationToken).ConfigureAwait(false);
        }

        private async Task<string[]> GetChangeLogIndexTablesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Reads the first column of each row as a table name; a value that is not a string
                // becomes null.
                return connection
                    .EnumerateValues(_changeLogIndexDatabaseProvider.GetChangeLogIndexTablesSql())
                    .Select(r => r[0] as string)
                    .ToArray();
            }
        }

        /// <summary>
        /// An empty list returns before any connection is opened. Tables are dropped one after
        /// another on a single connection, so a failure stops the drops that remain.
        /// </summary>
        private async Task DeleteTablesAsync(string[] tableNames, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!tableNames.Any())
                return;

            using (var connection = await _database.OpenConnectionAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var name in tableNames)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    await connection.ExecuteNonQueryAsync(_changeLogIndexDatabaseProvider.DeleteTableSql(name), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public string GetChangeLogIndexTableName(string changeLogKey, string indexName)
        {
            return _changeLogIndexDatabaseProvider.GetChangeLogIndexTableName(changeLogKey, indexName);
        }

        public Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            return _database.StartTransactionAsync(cancellationToken);
        }

        public Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return _database.OpenConnectionAsync(cancellationToken);
        }

        /// <summary>
        /// A null timestamp means a new index. It must have no existing rows, and then its document
        /// is created; otherwise the document is updated. Both run in the caller's transaction and
        /// return the index rebuilt from the document that comes back.
        /// </summary>
        public async Task<ChangeLogIndex> SaveChangeLogIndexAsync(IDatabaseTransaction transaction, ChangeLogIndex index, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var dto = ChangeLogIndexDto.Create(index);

            if (index.Timestamp == null)
            {
                await EnsureIndexTableEmpty(transaction, index.ChangeLogKey, index.IndexName, cancellationToken).ConfigureAwait(false);

                dto = await _documentDatabase.CreateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);

                return dto.CreateChangeLogIndex();
            }

            dto = await _documentDatabase.UpdateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);

            return dto.CreateChangeLogIndex();
        }

        /// <summary>
        /// Replaces every {TableName} placeholder in the script with the given name and runs the
        /// script on its own connection, outside any transaction.
        /// </summary>
        public async Task EnsureIndexTableCreatedAsync(string tableName, string createTableScript, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (IDatabaseConnection connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                await connection.ExecuteScriptAsync(createTableScript.Replace("{TableName}", tableName), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Throws when the provider's query reports rows for this index. A null scalar counts as no
        /// rows.
        /// </summary>
        private async Task EnsureIndexTableEmpty(IDatabaseQueryable queryable, string changeLogKey, string indexName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var indexExists = (await queryable.ExecuteScalarAsync(_changeLogIndexDatabaseProvider.ChangeLogIndexRowsExistSql(changeLogKey, indexName), cancellationToken).ConfigureAwait(false)).AsNullableBoolean();

            if (indexExists.GetValueOrDefault())
                throw new InvalidOperationException("Rows exist for index '" + indexName + "' for change log '" + changeLogKey + "'.");
        }
    }

    /// <summary>
    /// Runs the garbage collection above on a timer while the application runs. Stray tables must
    /// be older than MaxGarbageTime before they are dropped.
    /// </summary>
    internal class SqlChangeLogIndexGarbageCollectorService : IStartupService
    {
        private static readonly TimeSpan MaxGarbageTime = TimeSpan.FromMinutes(1);

        private readonly Finkit.ManicTime.Shared.AsyncHelpers.AsyncLock _lock = new Finkit.ManicTime.Shared.AsyncHelpers.AsyncLock();
        private readonly SqlChangeLogIndexDatabase _changeLogIndexDatabase;
        private readonly System.Timers.Timer _timer;
        private bool _isStopped;

        public SqlChangeLogIndexGarbageCollectorService(Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings appSettings, IChangeLogIndexDatabase timelineDatabase = null)
        {
            // Only a SqlChangeLogIndexDatabase enables collection. Any other implementation, or
            // none, leaves _timer null and the service idle.
            _changeLogIndexDatabase = timelineDatabase as SqlChangeLogIndexDatabase;

            if (_changeLogIndexDatabase != null)
            {
                // Interval in seconds, 60 when the setting is unset. A value of zero or below
                // creates no timer. For example, 30 gives a 30000 ms timer; multiplying by 1000L
                // does the arithmetic in long.
                var seconds = appSettings.GetSnapshot().Get<int?>("timeline.database.garbageCollectorInterval") ?? 60;

                if (seconds > 0)
                {
                    // With AutoReset false the timer fires once. CollectGarbageAsync restarts it
                    // in finally, so the next run starts only after the previous run has ended,
                    // even when that run failed.
                    _timer = new System.Timers.Timer(seconds * 1000L) { AutoReset = false };
                    _timer.Elapsed += (sender, args) => { OnTimerElapsed().Forget(); };
                }
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer?.Start();

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        /// <summary>
        /// Taking the lock waits for a running collection to finish. After _isStopped is set, later
        /// timer callbacks return without collecting or restarting the timer.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                _isStopped = true;
                _timer?.Dispose();
            }
        }

        private async Task CollectGarbageAsync()
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                if (_isStopped)
                    return;

                try
                {
                    // Runs with CancellationToken.None, so stopping waits for the current run
                    // instead of cancelling it. Errors are logged so the timer keeps going.
                    await _changeLogIndexDatabase.CollectGarbageAsync(MaxGarbageTime, CancellationToken.None);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    _timer.Start();
                }
            }
        }

        private async Task OnTimerElapsed()
        {
            using (Profiler.NewTask("SqlChangeLogIndexGarbageCollectorService.CollectTimer"))
            {
                await CollectGarbageAsync().ConfigureAwait(false);
            }
        }
    }
}
