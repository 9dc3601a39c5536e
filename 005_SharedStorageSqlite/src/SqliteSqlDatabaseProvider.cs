/*
 * Hands out SQLite databases that run on connection pools. Creating, opening and locating
 * connections, and classifying errors, are left to the injected ISqliteDatabaseProvider. The
 * generic pooled provider calls back into CreateConnectionPoolFromConnectionString and
 * CreateDatabaseFromConnectionPool. Every database built on a given pool shares one async
 * reader/writer lock that is kept here. Pause, resume, close and dispose are passed on to that
 * pooled provider.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Database;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Timelines.ChangeLogs;

namespace Shared.Storage.Sqlite
{
	public class SqliteSqlDatabaseProvider : ISqlDatabaseProvider, IDbConnectionPoolController, IDisposable
	{
		private readonly ISqliteDatabaseProvider _databaseProvider;
		private readonly SqlDatabaseProviderWithConnectionPool<SqliteDatabase> _databaseProviderWithConnectionPool;
		private bool _isDisposed;

		/// <summary>
		/// Holds one lock per pool, created on first use by GetOrAdd, so every SqliteDatabase over
		/// the same pool coordinates through the same lock.
		/// </summary>
		private readonly ConcurrentDictionary<DbConnectionPool, AsyncReaderWriterLock> _transactionLockByConnectionPool = new ConcurrentDictionary<DbConnectionPool, AsyncReaderWriterLock>();
		private readonly object _syncRoot = new object();

		public SqliteSqlDatabaseProvider(ISqliteDatabaseProvider databaseProvider)
		{
			_databaseProvider = databaseProvider;
			_databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SqliteDatabase>(CreateConnectionPoolFromConnectionString, CreateDatabaseFromConnectionPool);
		}

		ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo)
		{
			return _databaseProviderWithConnectionPool.GetDatabase(connectionInfo);
		}

		public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
		{
			return _databaseProvider.GetExceptionType(ex);
		}

		public string GetServerInfoSql()
		{
			return "select 'SQLite ' || sqlite_version()";
		}

		private DbConnectionPool CreateConnectionPoolFromConnectionString(SqlConnectionInfo connectionInfo)
		{
			// Pool limits fall back to 10 connections and one minute of idle time when the
			// connection info has no pool settings, and the maximum age is fixed at one hour. The
			// pool name uses the database file name without its extension, so a path ending in
			// data.db gives SQLite:data.
			return new DbConnectionPool(
				connectionCreator: () => _databaseProvider.CreateConnection(connectionInfo.ConnectionString),
				connectionOpener: (c, ct) => _databaseProvider.OpenAsync(c, connectionInfo.Password, ct),
				maxConnections: connectionInfo.ConnectionPoolInfo?.MaxConnections ?? 10,
				maxConnectionIdleTime: connectionInfo.ConnectionPoolInfo?.MaxConnectionIdleTime ?? TimeSpan.FromMinutes(1),
				maxConnectionAge: TimeSpan.FromHours(1),
				poolName: $"SQLite:{Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionInfo.ConnectionString))}");
		}

		public SqliteDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
		{
			// Builds a database with no transaction lock and no pool. Each request creates and
			// opens a fresh connection on the thread pool, and releasing a connection disposes it.
			// The token only guards the start of the task, because opening runs with
			// CancellationToken.None.
			return new SqliteDatabase(null, ct => Task.Run(() =>
			{
				DbConnection connection = _databaseProvider.CreateConnection(connectionInfo.ConnectionString);
				_databaseProvider.OpenAsync(connection, connectionInfo.Password, CancellationToken.None).Wait();
				return connection;
			}, ct), dbc =>
			{
				dbc.Dispose();
			});
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
		}

		public void Dispose()
		{
			// The lock and the flag ensure that repeated or concurrent Dispose calls dispose the
			// pooled provider only once.
			lock (_syncRoot)
			{
				if (_isDisposed)
					return;

				_databaseProviderWithConnectionPool.Dispose();
				_isDisposed = true;
			}
		}

		private SqliteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
		{
			return new SqliteDatabase(_transactionLockByConnectionPool.GetOrAdd(connectionPool, _ => new AsyncReaderWriterLock()), connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
		}

		Task IDbConnectionPoolController.PauseAsync(CancellationToken cancellationToken)
		{
			return _databaseProviderWithConnectionPool.PauseConnectionPoolAsync(cancellationToken);
		}

		void IDbConnectionPoolController.Resume()
		{
			_databaseProviderWithConnectionPool.ResumeConnectionPool();
		}
	}
}
