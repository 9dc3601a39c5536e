using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseRegistry
{
	/// <summary>
	/// Key/value table with optimistic concurrency: each write gives a new timestamp and requires
	/// the previous one.
	/// </summary>
	public class DatabaseRegistryTable
	{
		// Fields.
		private readonly IDatabaseRegistryTableProvider _provider;

		/// <summary>
		/// Initializes new instance of database registry table.
		/// </summary>
		/// <param name="provider">Provider.</param>
		public DatabaseRegistryTable(IDatabaseRegistryTableProvider provider)
		{
			_provider = provider;
		}

		/// <summary>
		/// Returns true if database registry table exists, otherwise returns false.
		/// </summary>
		public async Task<bool> IsInitializedAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
		{
			// A null or false scalar both count as not initialized.
			return (await queryable.ExecuteScalarAsync(_provider.TableExistsSql(), cancellationToken).ConfigureAwait(false)).AsNullableBoolean() == true;
		}

		/// <summary>
		/// Initializes database registry table.
		/// </summary>
		public async Task InitializeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
		{
			// Creates the table only when it is absent, so repeated startup is harmless.
			if (!await IsInitializedAsync(queryable, cancellationToken).ConfigureAwait(false))
			{
				await queryable.ExecuteScriptAsync(_provider.CreateScript(), cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Sets database registry entry with the specified key to the specified value or creates it if it does not exist.
		/// </summary>
		/// <param name="queryable">Queryable.</param>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		/// <param name="currentTimestamp">Optional current timestamp. If null, new entry is created.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>Database registry entry value.</returns>
		/// <exception cref="DBConcurrencyException">
		/// Entry does not exist, specified current timestamp and actual one does not match.
		/// </exception>
		public async Task<DatabaseRegistryEntry> SetAsync(IDatabaseQueryable queryable, string key, string value, RandomSequence currentTimestamp, CancellationToken cancellationToken)
		{
			// The next timestamp is computed before the write so the returned entry matches what
			// is stored. This runs even when currentTimestamp is null, so Next must accept a null
			// receiver.
			var entry = new DatabaseRegistryEntry(key, value, currentTimestamp.Next(), Clock.DateTimeUtcNow());

			var parameters = new[]
			                 {
				                 DbQueryParameter.Create("RegistryKey", entry.Key),
				                 DbQueryParameter.Create("Value", entry.Value),
				                 DbQueryParameter.Create("Timestamp", entry.Timestamp.Format()),
				                 DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(entry.UpdatedUtcTime, DateTimeKind.Unspecified)),
			                 };

			// Null means create. Inserting an existing key is left to the create statement and the
			// database.
			if (currentTimestamp == null)
			{
				await queryable.ExecuteNonQueryAsync(_provider.CreateSql(), parameters, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				// The update matches both key and current timestamp; any other writer since the
				// read changes the timestamp so no row matches.
				var rowCount = await queryable.ExecuteNonQueryAsync(_provider.UpdateSql(), parameters.AppendItem(DbQueryParameter.Create("CurrentTimestamp", currentTimestamp.Format())).ToArray(), cancellationToken).ConfigureAwait(false);
				// Zero rows means a missing key or a stale timestamp; both throw so the caller can
				// reread and retry.
				if (rowCount != 1)
				{
					throw new DBConcurrencyException($"Registry entry '{key}' not updated.");
				}
			}

			return entry;
		}

		/// <summary>
		/// Returns database registry entry with the specified key.
		/// </summary>
		/// <param name="queryable">Queryable.</param>
		/// <param name="key">Key.</param>
		/// <returns>Database registry entry value or null if not found.</returns>
		public DatabaseRegistryEntry GetByKey(IDatabaseQueryable queryable, string key)
		{
			// SingleOrDefault returns null when the key is absent and throws if the key somehow
			// matches several rows.
			return queryable.EnumerateValues(_provider.GetByKeySql(), DbQueryParameter.Create("RegistryKey", key))
			                .Select(CreateEntry)
			                .SingleOrDefault();
		}

		/// <summary>
		/// Returns zero or more database registry entry with the specified key start.
		/// </summary>
		/// <param name="queryable">Queryable.</param>
		/// <param name="keyStart">Key start.</param>
		/// <returns>Database registry entry values.</returns>
		public DatabaseRegistryEntry[] GetByKeyStart(IDatabaseQueryable queryable, string keyStart)
		{
			// The prefix is used in a LIKE pattern; "%" or "_" inside keyStart also act as
			// wildcards.
			return queryable.EnumerateValues(_provider.GetByKeyStartSql(), DbQueryParameter.Create("RegistryKeyStart", keyStart + "%"))
			                .Select(CreateEntry)
			                .ToArray();
		}

		// Create entry.
		private DatabaseRegistryEntry CreateEntry(object[] row)
		{
			var entry = new DatabaseRegistryEntry(
				row[0].AsString(),
				row[1].AsString(),
				RandomSequence.Parse(row[2].AsString()),
				row[3].AsUtcDateTime()
			);
			return entry;
		}

		/// <summary>
		/// Deletes database registry entry with the specified key.
		/// </summary>
		/// <param name="queryable">Queryable.</param>
		/// <param name="key">Key.</param>
		/// <param name="currentTimestamp">Current timestamp.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <exception cref="DBConcurrencyException">
		/// Entry does not exist, specified current timestamp and actual one does not match.
		/// </exception>
		public async Task DeleteAsync(IDatabaseQueryable queryable, string key, RandomSequence currentTimestamp, CancellationToken cancellationToken)
		{
			// Deleting also requires the current timestamp, so a stale caller cannot remove a
			// newer value.
			var rowAffected = await queryable.ExecuteNonQueryAsync(
				_provider.DeleteSql(),
				new[]
				{
					DbQueryParameter.Create("RegistryKey", key),
					DbQueryParameter.Create("CurrentTimestamp", currentTimestamp.Format()),
				}, cancellationToken).ConfigureAwait(false);

			if (rowAffected != 1)
			{
				throw new DBConcurrencyException($"Registry entry '{key}' not deleted.");
			}
		}
	}
}
