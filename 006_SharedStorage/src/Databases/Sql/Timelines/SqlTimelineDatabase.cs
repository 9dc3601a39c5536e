/*
 * Stores timelines and their change logs in a SQL database, using a document layer
 * (SqlDocumentDatabase) for timeline, change log, subscription, property and history records, plus
 * per-change-log SQL tables for change rows, content blobs and an entity source map. Saves run
 * under a per-timeline async lock and a single transaction, and they check timestamps
 * optimistically, raising DBConcurrencyException on a mismatch. Timeline deletes follow the same
 * pattern. Tables are created before the transaction starts and dropped after it commits. Changes
 * are packed into content blobs, and each change row points a last sequence at one blob. Timeline,
 * change log and content caches are validated by timestamp, and are written only after commit or
 * outside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using TimelineDto = Shared.Storage.Databases.Sql.Timelines.Dto.TimelineDto;
using Shared.Storage.Sequences;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Databases.Sql.Timelines
{
	/// <summary>
	/// Implements ITimelineDatabase on top of ISqlDatabase. The constructor registers every
	/// document type this class reads or writes, so an instance is ready for queries as soon as it
	/// is built.
	/// </summary>
	public class SqlTimelineDatabase : ITimelineDatabase
	{
		/// <summary>
		/// Connection source for the timeline store, resolved from the timeline provider's
		/// connection info. Every connection and transaction in this class is opened through it.
		/// </summary>
		private readonly ISqlDatabase _database;
		private readonly ISqlDatabaseProvider _databaseProvider;
		/// <summary>
		/// Supplies the dialect-specific SQL and table names for the per-change-log tables (change
		/// rows, content, entity source map).
		/// </summary>
		private readonly ISqlTimelineDatabaseProvider _timelineDatabaseProvider;
		private readonly SqlDocumentDatabase _documentDatabase;
		/// <summary>
		/// Shared cache of change logs and their content and change caches. Entries are written
		/// only from committed or non-transactional reads so that rolled-back state never becomes
		/// visible.
		/// </summary>
		private readonly ChangeLogCache _changeLogCache;
		/// <summary>
		/// Holds the per-change-log content id sequence named by ContentIdSequenceName. New content
		/// rows take their ids from it.
		/// </summary>
		private readonly ISqlSequence _sequence;
		/// <summary>
		/// Timeline cache whose entries carry an age. GetTimelinesAsync compares that age with the
		/// age of freshly read metadata to decide whether a stale entry may still be served.
		/// </summary>
		private readonly TimestampedDocumentWithAgeCache<Timeline> _timelineCache;

		/// <summary>
		/// Content size given to change logs created from now on. An existing change log keeps the
		/// content size stored with it.
		/// </summary>
		private readonly int _defaultContentSize;
		/// <summary>
		/// Keyed async lock that serializes saves and deletes of the same timeline key within this
		/// instance.
		/// </summary>
		private readonly AsyncLockWithKey _timelineLock;
		/// <summary>
		/// Change log tables that have no matching change log, each paired with a stopwatch started
		/// when the table was first seen. It persists across CollectGarbageAsync calls and is
		/// guarded by lock on itself.
		/// </summary>
		private readonly Dictionary<string, Stopwatch> _garbageTablesWithAge = new Dictionary<string, Stopwatch>();

		public SqlTimelineDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot,
			ISqlDatabaseProvider databaseProvider,
			ISqlTimelineDatabaseProvider timelineDatabaseProvider,
			SqlDocumentDatabase documentDatabase,
			ChangeLogCache changeLogCache,
			ISqlSequence sequence,
			TimestampedDocumentWithAgeCache<Timeline> timelineCache)
		{
			_database = databaseProvider.GetDatabase(timelineDatabaseProvider.ConnectionInfo);
			_databaseProvider = databaseProvider;
			_timelineDatabaseProvider = timelineDatabaseProvider;
			_documentDatabase = documentDatabase;
			_changeLogCache = changeLogCache;
			_sequence = sequence;
			_timelineCache = timelineCache;

			// Math.Max clamps the setting to at least 1. For example, a missing setting gives 500,
			// 0 gives 1 and -20 gives 1.
			_defaultContentSize = Math.Max(1,
				appSettingsSnapshot.Get<int?>("timeline.database.changeLogContentSize") ?? 500);
			_timelineLock = new AsyncLockWithKey();

			// Each Configure call registers one document type with the shared document database.
			// They must run before any query, because every read and write below goes through
			// these configurations.
			ConfigureTimelineDatabase();
			ConfigureChangeLogDatabase(_documentDatabase);
			ConfigureTimelineSubscriptionDatabase();
			ConfigureDeviceUpdateStateDatabase();
			ConfigureTimelineLastUpdateDatabase();
			ConfigureTimelineHistoryDatabase();
			ConfigureTimelinePropertyDatabase();
		}

		/// <summary>
		/// Runs the provider's server-info SQL as a scalar query. The result is null when the
		/// scalar isn't a string.
		/// </summary>
		public async Task<string> GetServerInfoAsync(CancellationToken cancellationToken)
		{
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				return await connection.ExecuteScalarAsync(
					_databaseProvider.GetServerInfoSql(), cancellationToken) as string;
			}
		}

		/// <summary>
		/// Opens a connection and delegates to the queryable overload. It returns null when no
		/// timeline has the key.
		/// </summary>
		public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				return await GetTimelineAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Looks a timeline up by its document Key, which ConfigureTimelineDatabase maps to
		/// SingleInstanceKey, rather than by its Id. SingleOrDefault yields null when there is no
		/// match and throws if two timelines share the key.
		/// </summary>
		public async Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken)
		{
			if (singleInstanceKey == null) throw new ArgumentNullException("singleInstanceKey");

			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				return (await GetTimelinesAsync(connection, DocumentQuery.All.WithKeys(singleInstanceKey),
					cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			}
		}

		/// <summary>
		/// Reads only document metadata, with no cache and no change logs, and parses the stored
		/// timestamp string. It returns null when the timeline doesn't exist.
		/// </summary>
		public async Task<RandomSequence> GetTimelineTimestampAsync(string timelineKey, CancellationToken cancellationToken)
		{
			using (Profiler.Task("GetTimelineTimestamp"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
				{
					cancellationToken.ThrowIfCancellationRequested();
					return (await _documentDatabase.GetMetadataAsync<TimelineDto>(connection,
						DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false))
						.Select(m => RandomSequence.Parse(m.Timestamp))
						.SingleOrDefault();
				}
			}
		}

		public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				return await GetTimelinesAsync(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Lists timeline ids from metadata alone, without building Timeline objects or touching
		/// the cache.
		/// </summary>
		public async Task<string[]> GetTimelineKeysAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				cancellationToken.ThrowIfCancellationRequested();
				return (await _documentDatabase.GetMetadataAsync<TimelineDto>(connection,
					DocumentQuery.All, cancellationToken).ConfigureAwait(false))
					.Select(dm => dm.Id)
					.ToArray();
			}
		}

		/// <summary>
		/// Public save entry point. Changes may only be added to the timeline's public or private
		/// change log; any other key throws before anything is written. For example, a change
		/// dictionary keyed by an undo change log key fails here.
		/// </summary>
		public async Task<Timeline> SaveTimelineAsync(Timeline currentTimeline, Timeline updatedTimeline,
			IDictionary<string, Change[]> changesToAddByChangeLogKey,
			EntitySourceMapEntry[] entitySourceCreates, EntitySourceMapEntry[] entitySourceUpdates,
			TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.SaveTimelineAsync"))
			using (await _timelineLock.LockAsync(updatedTimeline.TimelineKey, cancellationToken).ConfigureAwait(false))
			{
				// The null-conditional makes a null dictionary mean no changes at all, and so
				// nothing to validate.
				var unexpectedChangeLogKey = changesToAddByChangeLogKey?.Keys
					.FirstOrDefault(k => k != updatedTimeline.PublicChangeLogKey
					                     && k != updatedTimeline.PrivateChangeLogKey);
				if (unexpectedChangeLogKey != null)
					throw new InvalidOperationException(
						$"Change log key '{unexpectedChangeLogKey}' should equal private or public change log key. " +
						$"Public change log key is '{updatedTimeline.PublicChangeLogKey}'. " +
						$"Private change log key is '{updatedTimeline.PrivateChangeLogKey}.");

				// The delegate runs once for each change log that differs from the stored version.
				// A change log with no entry in the dictionary still has its row saved, with null
				// changes.
				return await SaveTimelineAsync(currentTimeline, updatedTimeline, entitySourceCreates,
					entitySourceUpdates, timelineHistoryEntry,
					(transaction, changeLog, ct) => SaveChangeLogAsync(
						transaction, changeLog,
						changesToAddByChangeLogKey?.GetValueOrDefault(changeLog.ChangeLogKey),
						ct), cancellationToken);
			}
		}

		/// <summary>
		/// Creates a new timeline whose change logs start as copies of existing change logs.
		/// sourceChangeLogKeys maps each new change log key to the key of its source.
		/// </summary>
		public async Task<Timeline> CreateTimelineFromExistingChangeLogsAsync(Timeline timeline,
			TimelineHistoryEntry timelineHistoryEntry,
			Dictionary<string, string> sourceChangeLogKeys, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.CopyTimelineAsync"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				// A null timestamp marks a timeline that was never saved, so only brand-new
				// timelines pass.
				if (timeline.Timestamp != null)
					throw new ArgumentException("Timeline already exists.");

				// Only the Changes protocol or none is allowed, so the private save below never
				// creates an entity source map table or writes map entries for this timeline.
				if (!timeline.UpdateProtocol.IsAnyOf(null, TimelineUpdateProtocol.Changes))
					throw new ArgumentException("Timeline update protocol must be 'Changes' or null.");

				using (await _timelineLock.LockAsync(timeline.TimelineKey, cancellationToken)
					.ConfigureAwait(false))
				{
					// currentTimeline is null, so every change log of the new timeline counts as
					// changed and passes through this delegate.
					return await SaveTimelineAsync(null, timeline, null, null, timelineHistoryEntry,
						async (transaction, changeLog, ct) =>
						{
							if (!sourceChangeLogKeys.TryGetValue(changeLog.ChangeLogKey,
								out string sourceChangeLogKey)) throw new InvalidOperationException(
									$"Unknonw change log key: '{changeLog.ChangeLogKey}'");
							var sourceChangeLog = (await GetChangeLogsAsync(transaction, new[] { sourceChangeLogKey }, ct)
								.ConfigureAwait(false)).SingleOrDefault();
							if (sourceChangeLog == null) throw new InvalidOperationException(
								$"Source change log not found: '{sourceChangeLogKey}'");

							// The copy keeps the source's content size, so the copied change rows
							// and content blobs fall on the same content boundaries. This overload
							// creates the change log row and checks that the new tables are empty,
							// which must happen before the copies below fill them.
							await SaveChangeLogAsync(transaction, new SqlChangeLog(changeLog,
									sourceChangeLog.ContentSize), ct)
								.ConfigureAwait(false);

							// Carries the source's current content id onto the new change log's
							// sequence. Later content created for the copy then gets ids past the
							// copied ones. When the source sequence has no value, the new sequence
							// is left alone.
							var contentId = await _sequence.GetCurrentValueAsync(transaction,
								ContentIdSequenceName(sourceChangeLogKey), cancellationToken)
								.ConfigureAwait(false);

							if (contentId != null)
								await _sequence.SetCurrentValueAsync(transaction,
									ContentIdSequenceName(changeLog.ChangeLogKey),
									contentId.Value, true, cancellationToken).ConfigureAwait(false);

							// Copy content so change row ids can be reused at this point
							await transaction.ExecuteNonQueryAsync(
								_timelineDatabaseProvider.CopyTableDataSql(
									_timelineDatabaseProvider.GetChangeLogChangeTableName(sourceChangeLogKey),
									_timelineDatabaseProvider.GetChangeLogChangeTableName(changeLog.ChangeLogKey)),
								cancellationToken
							).ConfigureAwait(false);

							// Content rows are copied as-is, so the content ids referenced by the
							// copied change rows stay valid.
							await transaction.ExecuteNonQueryAsync(
								_timelineDatabaseProvider.CopyTableDataSql(_timelineDatabaseProvider
										.GetChangeLogContentTableName(sourceChangeLogKey),
									_timelineDatabaseProvider
																	.GetChangeLogContentTableName(changeLog.ChangeLogKey)),
								cancellationToken
							).ConfigureAwait(false);
							// Re-reads inside the transaction to return the saved change log with
							// its new timestamp and content size.
							return (await GetChangeLogsAsync(transaction, new[] { changeLog.ChangeLogKey },
								cancellationToken).ConfigureAwait(false)).Single();
						}, cancellationToken).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Shared save path. saveChangeLogAsync decides how each changed change log is written
		/// (with added changes, or copied from a source) and must return the stored result.
		/// </summary>
		private async Task<Timeline> SaveTimelineAsync(Timeline currentTimeline, Timeline updatedTimeline,
			EntitySourceMapEntry[] entitySourceCreates, EntitySourceMapEntry[] entitySourceUpdates,
			TimelineHistoryEntry timelineHistoryEntry,
			Func<IDatabaseTransaction, ChangeLog, CancellationToken, Task<SqlChangeLog>> saveChangeLogAsync,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.SaveTimelineAsync"))
			{
				// Optimistic check: the caller's updated timeline must carry the same timestamp as
				// the current one. For a new timeline both are null. Equals handles the null case
				// without throwing.
				if (!Equals(currentTimeline?.Timestamp, updatedTimeline.Timestamp)) throw new ArgumentException(
					$"Timeline timestamps do not match: '{currentTimeline?.Timestamp}', '{updatedTimeline.Timestamp}");

				cancellationToken.ThrowIfCancellationRequested();

				// Change logs without a timestamp are new. Their change and content tables are
				// created on a separate connection before the transaction starts, so the table DDL
				// isn't part of the transaction.
				var undoChangeLogKeysToCreate = EnumerateTimelineChangeLogs(updatedTimeline)
					.Where(cl => cl.Timestamp == null)
					.Select(cl => cl.ChangeLogKey)
					.ToArray();

				await EnsureChangeLogTablesCreatedAsync(undoChangeLogKeysToCreate, cancellationToken)
					.ConfigureAwait(false);

				// A new timeline using the Activities protocol also needs an entity source map
				// table, keyed by its public change log. Like the change log tables, it is created
				// before the transaction.
				if (updatedTimeline.UpdateProtocol == TimelineUpdateProtocol.Activities &&
				    updatedTimeline.Timestamp == null)
				    await CreateEntitySourceMapTableAsync(updatedTimeline.PublicChangeLog.ChangeLogKey,
					        cancellationToken)
					    .ConfigureAwait(false);

				using (Profiler.Task("Transaction"))
				using (var transaction = await _database.StartTransactionAsync(
						cancellationToken)
					.ConfigureAwait(false))
				{
					// Change logs are compared by key. One counts as changed when it is absent
					// from the current timeline or isn't Equal to the stored one, so for a new
					// timeline all of them are changed.
					var databaseChangeLogs = EnumerateTimelineChangeLogs(currentTimeline)
						.ToDictionary(cl => cl.ChangeLogKey);
					var updatedChangeLogs = EnumerateTimelineChangeLogs(updatedTimeline)
						.ToDictionary(cl => cl.ChangeLogKey);
					var changeLogsToUpdate = updatedChangeLogs.Values.Where(
						cl => !cl.Equals(databaseChangeLogs.GetValueOrDefault(cl.ChangeLogKey))).ToArray();

					// Folds each changed change log back into the timeline before the timeline
					// document is written.
					updatedTimeline = changeLogsToUpdate.Aggregate(updatedTimeline,
						(current, changeLog) => current.UpdateChangeLog(changeLog));

					// Writes the timeline row first and keeps the new timestamp for later. The
					// related records below are diffed against currentTimeline in the same
					// transaction.
					var newTimestamp = await SaveTimelineAsync(transaction, updatedTimeline, cancellationToken)
						.ConfigureAwait(false);

					await UpdateLastUpdateAsync(transaction, updatedTimeline.TimelineKey,
						currentTimeline?.LastUpdate, updatedTimeline.LastUpdate, cancellationToken
						).ConfigureAwait(false);

					await UpdateDeviceUpdateStateAsync(transaction, updatedTimeline.TimelineKey,
						currentTimeline?.DeviceUpdateState, updatedTimeline.DeviceUpdateState,
						cancellationToken
						).ConfigureAwait(false);

					await UpdateTimelinePropertiesAsync(transaction, currentTimeline, updatedTimeline,
						cancellationToken).ConfigureAwait(false);

					// The history entry is written in the same transaction, so it commits or rolls
					// back with the timeline.
					using (Profiler.Task("CreateTimelineHistoryEntry"))
						if (timelineHistoryEntry != null)
							await _documentDatabase.CreateAsync(transaction,
								TimelineHistoryEntryDto.CreateFrom(timelineHistoryEntry),
								cancellationToken);

					// The new timeline timestamp is applied before the change logs are saved. Each
					// saved change log then replaces its entry so the timeline carries the stored
					// change log state.
					updatedTimeline = updatedTimeline.SetTimestamp(newTimestamp);

					var updatedChangeLogsList = new List<SqlChangeLog>();
					foreach (var changeLog in changeLogsToUpdate)
					{
						var updatedChangeLog = await saveChangeLogAsync(transaction, changeLog, cancellationToken
								)
							.ConfigureAwait(false);
						updatedTimeline = updatedTimeline.UpdateChangeLog(updatedChangeLog.ChangeLog);
						updatedChangeLogsList.Add(updatedChangeLog);
					}

					cancellationToken.ThrowIfCancellationRequested();

					// Entity source map rows are kept only for Activities timelines and always
					// target the public change log's table.
					if (updatedTimeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
						await UpdateEntitySourceMapAsync(transaction, updatedTimeline.PublicChangeLog.ChangeLogKey,
							entitySourceCreates, entitySourceUpdates, cancellationToken);

					// Re-reads the timeline inside the transaction so the result reflects the
					// stored rows. Because the queryable is a transaction, that read doesn't cache
					// anything.
					updatedTimeline = await GetTimelineAsync(transaction, updatedTimeline.TimelineKey,
						cancellationToken).ConfigureAwait(false);
					transaction.Commit();

					// Caches are touched only after Commit. An age of zero marks the entry as
					// fresh, so GetTimelinesAsync will trust it over older metadata.
					_timelineCache.Update(updatedTimeline, TimeSpan.Zero);

					updatedChangeLogsList.Each(_changeLogCache.UpdateChangeLog);
				}

				return updatedTimeline;
			}
		}

		/// <summary>
		/// Three-way diff of properties by name. Names found only in the current timeline are
		/// deleted, names in both whose Name, Value, UpdatedUtcTime or IsPublic differ are updated,
		/// and names found only in the updated timeline are created. With a null currentTimeline,
		/// every property is created.
		/// </summary>
		private async Task UpdateTimelinePropertiesAsync(IDatabaseTransaction transaction, Timeline currentTimeline,
			Timeline updatedTimeline,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.UpdateTimelineProperties"))
			{
				if (currentTimeline != null)
				{
					var removedPropertiesToDelete = currentTimeline.Properties.Values.Where(
							p => !updatedTimeline.Properties.ContainsKey(p.Name))
						.ToArray();
					if (removedPropertiesToDelete.Any())
					{
						// Property document ids are derived from the timeline key and the property
						// name, so deletes are addressed by formatted id.
						var query = DocumentQuery.All.WithIds(removedPropertiesToDelete.Select(
							p => TimelinePropertyDto.FormatId(updatedTimeline.TimelineKey, p.Name)).ToArray());
						await _documentDatabase.DeleteAsync<TimelinePropertyDto>(
								transaction, query, cancellationToken)
							.ConfigureAwait(false);
					}
					var propertiesToUpdate = updatedTimeline.Properties.Values
						.Select(p => new { CurrentProperty = currentTimeline.Properties.GetValueOrDefault(p.Name), UpdatedProperty = p })
						.Where(x => x.CurrentProperty != null && (
										x.CurrentProperty.Name != x.UpdatedProperty.Name ||
										x.CurrentProperty.Value != x.UpdatedProperty.Value ||
										x.CurrentProperty.UpdatedUtcTime != x.UpdatedProperty.UpdatedUtcTime ||
										x.CurrentProperty.IsPublic != x.UpdatedProperty.IsPublic
										))
						.Select(x => x.UpdatedProperty)
						.ToArray();
					if (propertiesToUpdate.Any())
						foreach (var property in propertiesToUpdate)
							await _documentDatabase.UpdateAsync(transaction,
									TimelinePropertyDto.CreateFrom(updatedTimeline.TimelineKey, property),
									cancellationToken)
								.ConfigureAwait(false);
				}

				// The comparison with != true treats a null currentTimeline as "not contained", so
				// every property of a new timeline is added.
				var propertiesToAdd = updatedTimeline.Properties.Values
					.Where(p => currentTimeline?.Properties.ContainsKey(p.Name) != true)
					.ToArray();
				if (propertiesToAdd.Any())
					foreach (var property in propertiesToAdd)
						await _documentDatabase.CreateAsync(transaction,
							TimelinePropertyDto.CreateFrom(updatedTimeline.TimelineKey, property),
							cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Keeps the single last-update document in step with the timeline. Null to a value creates
		/// it, a value to null deletes it, and two different values update it. When both are null,
		/// Equals is true and nothing happens.
		/// </summary>
		private async Task UpdateLastUpdateAsync(IDatabaseTransaction transaction, string timelineKey,
			TimelineLastUpdate oldUpdate, TimelineLastUpdate newUpdate, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UpdateLastUpdateAsync"))
			{
				if (oldUpdate == null && newUpdate != null)
				{
					await _documentDatabase.CreateAsync(transaction,
						TimelineLastUpdateDto.CreateFrom(timelineKey, newUpdate), cancellationToken
						).ConfigureAwait(false);
				}
				else if (oldUpdate != null && newUpdate == null)
				{
					await _documentDatabase.DeleteAsync<TimelineLastUpdateDto>(transaction,
						DocumentQuery.All.WithIds(timelineKey), cancellationToken
						).ConfigureAwait(false);
				}
				else if (!Equals(oldUpdate, newUpdate))
				{
					await _documentDatabase.UpdateAsync(transaction,
						TimelineLastUpdateDto.CreateFrom(timelineKey, newUpdate), cancellationToken
						).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Same create, delete or update rule as UpdateLastUpdateAsync, applied to the device
		/// update state document keyed by the timeline key.
		/// </summary>
		private async Task UpdateDeviceUpdateStateAsync(IDatabaseTransaction transaction, string timelineKey,
			DeviceUpdateState oldUpdateState, DeviceUpdateState newUpdateState, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UpdateDeviceUpdateStateAsync"))
			{
				if (oldUpdateState == null && newUpdateState != null)
				{
					await _documentDatabase.CreateAsync(transaction,
						DeviceUpdateStateDto.CreateFrom(timelineKey, newUpdateState), cancellationToken
						).ConfigureAwait(false);
				}
				else if (oldUpdateState != null && newUpdateState == null)
				{
					await _documentDatabase.DeleteAsync<DeviceUpdateStateDto>(transaction,
						DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
				}
				else if (!Equals(oldUpdateState, newUpdateState))
				{
					await _documentDatabase.UpdateAsync(transaction,
						DeviceUpdateStateDto.CreateFrom(timelineKey, newUpdateState), cancellationToken
						).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Deletes a timeline with an optimistic timestamp check. Its rows are removed in one
		/// transaction, while its cache entries and per-change-log tables are removed only after
		/// commit.
		/// </summary>
		public async Task DeleteTimelineAsync(string timelineKey, RandomSequence timestamp,
			TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.DeleteTimeline"))
			using (await _timelineLock.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				ChangeLog[] changeLogsToDelete;
				using (var transaction = await _database.StartTransactionAsync(
						cancellationToken)
					.ConfigureAwait(false))
				{
					// The timeline is read inside the transaction before deletion, so its change
					// log list and device state are known for the cleanup below.
					var timeline = await GetTimelineAsync(transaction, timelineKey, cancellationToken)
						.ConfigureAwait(false);

					cancellationToken.ThrowIfCancellationRequested();

					// The delete only matches when the stored timestamp equals the caller's. Zero
					// deleted rows means the timeline changed or vanished, and disposing the
					// uncommitted transaction rolls everything back.
					if (await _documentDatabase.DeleteAsync<TimelineDto>(transaction,
						DocumentQuery.All.WithIds(timelineKey).WithTimestamp(timestamp.Format()),
						cancellationToken).ConfigureAwait(false) == 0)
					    throw new DBConcurrencyException("Timeline not updated.");

					if (timelineHistoryEntry != null)
						await _documentDatabase.CreateAsync(transaction,
							TimelineHistoryEntryDto.CreateFrom(timelineHistoryEntry),
							cancellationToken);

					// Properties are stored under the timeline key as their index, so they are
					// deleted by index. The last-update document uses the timeline key as its id.
					await _documentDatabase.DeleteAsync<TimelinePropertyDto>(transaction,
						DocumentQuery.All.WithIndex(timelineKey), cancellationToken).ConfigureAwait(false);

					await _documentDatabase.DeleteAsync<TimelineLastUpdateDto>(transaction,
						DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);

					changeLogsToDelete = EnumerateTimelineChangeLogs(timeline).ToArray();

					// Each change log row is deleted with its own timestamp check, together with
					// its content id sequence. Any mismatch throws and aborts the whole delete.
					foreach (var changeLog in changeLogsToDelete)
						await DeleteChangeLogRowAsync(transaction,
							changeLog.ChangeLogKey, changeLog.Timestamp, cancellationToken).ConfigureAwait(false);

					if (timeline.DeviceUpdateState != null)
						await UpdateDeviceUpdateStateAsync(transaction, timelineKey,
							timeline.DeviceUpdateState, null, cancellationToken
							).ConfigureAwait(false);

					cancellationToken.ThrowIfCancellationRequested();

					transaction.Commit();
					_timelineCache.Delete(timelineKey, TimeSpan.Zero);
				}

				// Caches are cleared and tables dropped only after the commit succeeds. The table
				// drops run on a separate connection, outside the transaction.
				changeLogsToDelete.Each(cl => _changeLogCache.RemoveChangeLog(cl.ChangeLogKey));
				await DeleteChangeLogTablesAsync(changeLogsToDelete.SelectMany(
						cl => EnumerateChangeLogTableNames(cl.ChangeLogKey)).ToArray(), cancellationToken
					).ConfigureAwait(false);
			}
		}

		public async Task<string[]> GetChangeLogKeysAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				cancellationToken.ThrowIfCancellationRequested();
				return (await _documentDatabase.GetMetadataAsync<ChangeLogDto>(connection, DocumentQuery.All,
					cancellationToken).ConfigureAwait(false)).Select(dm => dm.Id).ToArray();
			}
		}

		/// <summary>
		/// Goes through GetChangeLogsAsync, so a cached change log is returned when its timestamp
		/// still matches the database. It returns null for an unknown key.
		/// </summary>
		public async Task<ChangeLog> GetChangeLogAsync(string changeLogKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				cancellationToken.ThrowIfCancellationRequested();
				return (await GetChangeLogsAsync(connection,
					new[] { changeLogKey }, cancellationToken).ConfigureAwait(false))
					.Select(t => t.ChangeLog)
					.SingleOrDefault();
			}
		}

		/// <summary>
		/// Expands the inclusive range into every sequence. For example, 3 to 5 yields 3, 4 and 5,
		/// and a from greater than to yields nothing. At most maxChangeCount changes are returned,
		/// and the change cache isn't filled.
		/// </summary>
		public Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence,
			int maxChangeCount, CancellationToken cancellationToken) =>
			GetChangesAsync(changeLogKey, Enumerate(fromSequence, toSequence), maxChangeCount, c => c, false,
				cancellationToken);

		/// <summary>
		/// Sorts and de-duplicates the requested sequences, because EnumerateChanges needs
		/// ascending order. This is the only public overload that adds found changes to the change
		/// cache.
		/// </summary>
		public Task<Change[]> GetChangesAsync(string changeLogKey,
			IEnumerable<int> sequences, CancellationToken cancellationToken) =>
			GetChangesAsync(changeLogKey, sequences.OrderBy(s => s).Distinct(), null, c => c, true,
				cancellationToken);

		/// <summary>
		/// Maps entity source ids to their current changes in two steps. It first looks up each
		/// source id's change sequence in the public change log's entity source map, in
		/// parameter-sized batches, and then loads those changes. The result is keyed by source id.
		/// A source id returned twice makes Dictionary.Add throw.
		/// </summary>
		public async Task<Dictionary<string, Change>> GetChangesAsync(Timeline timeline,
			byte entityTypeId, IEnumerable<string> entitySourceIds, CancellationToken cancellationToken)
		{
			using (Profiler.Task("GetChangesAsync.EntitySourceIds"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var changeSequences = new Dictionary<string, int>();
				using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
				{
					cancellationToken.ThrowIfCancellationRequested();

					using (Profiler.Task("GetEntitySourceMapChangeIds"))
						foreach (var batch in entitySourceIds.Batch(SqlSettings.ParameterBatchSize))
						{
							cancellationToken.ThrowIfCancellationRequested();

							// Parameter names are numbered within the batch (EntitySourceId0,
							// EntitySourceId1, ...), and the same names are passed to the provider
							// so the generated SQL can reference them.
							var parameters = batch
								.Select((id, i) => DbQueryParameter.Create(
									"EntitySourceId" + i, id))
								.ToArray();

							var sql = _timelineDatabaseProvider.GetEntitySourceMapChangeIdsSql(
								timeline.PublicChangeLogKey, parameters.Select(p => p.Name));

							connection.EnumerateValues(sql, parameters
									.AppendItem(DbQueryParameter.Create("EntityTypeId", entityTypeId))
									.ToArray())
								.Each(r => changeSequences.Add(r[0].AsString(), r[1].AsInt32()));
						}
				}

				// Loads through the sorted-sequence overload, which clips to the committed range
				// and skips sequences with no stored change.
				var changes = await GetChangesAsync(timeline.PublicChangeLogKey,
					changeSequences.Select(cs => cs.Value), cancellationToken).ConfigureAwait(false);

				var changeBySequence = changes.ToDictionary(c => c.ChangeId.Sequence);

				// The indexer throws KeyNotFoundException when a mapped sequence produced no
				// change, for example one outside the committed range.
				return changeSequences.ToDictionary(kv => kv.Key, kv => changeBySequence[kv.Value]);
			}
		}

		/// <summary>
		/// Same as the range overload of GetChangesAsync, but returns only the change ids.
		/// </summary>
		public Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, int fromSequence,
			int toSequence, int maxChangeCount, CancellationToken cancellationToken) =>
			GetChangesAsync(changeLogKey, Enumerate(fromSequence, toSequence), maxChangeCount, c => c.ChangeId,
				false, cancellationToken);

		public Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey,
			IEnumerable<int> sequences, CancellationToken cancellationToken) =>
			GetChangesAsync(changeLogKey, sequences.OrderBy(s => s).Distinct(), null, c => c.ChangeId,
				false, cancellationToken);

		/// <summary>
		/// Saves a change log on its own, outside any timeline. Tables are created beforehand if
		/// the change log is new, the row and the changes are written in one transaction, and the
		/// cache is updated only after commit.
		/// </summary>
		public async Task<ChangeLog> SaveChangeLogAsync(ChangeLog changeLog, Change[] changesToAdd,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (changeLog.Timestamp == null)
				await EnsureChangeLogTablesCreatedAsync(new[] { changeLog.ChangeLogKey }, cancellationToken
					).ConfigureAwait(false);

			SqlChangeLog sqlChangeLog;
			using (var transaction = await _database.StartTransactionAsync(
					cancellationToken)
				.ConfigureAwait(false))
			{
				sqlChangeLog = await SaveChangeLogAsync(transaction, changeLog, changesToAdd, cancellationToken)
					.ConfigureAwait(false);

				cancellationToken.ThrowIfCancellationRequested();

				transaction.Commit();

				_changeLogCache.UpdateChangeLog(sqlChangeLog);
			}

			return sqlChangeLog.ChangeLog;
		}

		/// <summary>
		/// Deletes a change log row with a timestamp check inside a transaction. The cache entry
		/// and its three tables are removed only after commit.
		/// </summary>
		public async Task DeleteChangeLogAsync(string changeLogKey, RandomSequence timestamp,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			using (var transaction = await _database.StartTransactionAsync(
					cancellationToken)
				.ConfigureAwait(false))
			{
				await DeleteChangeLogRowAsync(transaction, changeLogKey, timestamp, cancellationToken
					).ConfigureAwait(false);

				cancellationToken.ThrowIfCancellationRequested();

				transaction.Commit();
			}

			_changeLogCache.RemoveChangeLog(changeLogKey);
			await DeleteChangeLogTablesAsync(EnumerateChangeLogTableNames(changeLogKey).ToArray(),
				cancellationToken).ConfigureAwait(false);
		}

		public Task<TimelineSubscription[]> GetSubscriptionsAsync(CancellationToken cancellationToken) =>
			GetSubscriptionsAsync(DocumentQuery.All, cancellationToken);

		/// <summary>
		/// Subscriptions are looked up by the computed key that TimelineSubscriptionDto.GetKey
		/// builds from the name and the publish key. FirstOrDefault returns null when there is
		/// none.
		/// </summary>
		public async Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey,
			CancellationToken cancellationToken)
		{
			var query = DocumentQuery.All.WithKeys(
				TimelineSubscriptionDto.GetKey(subscriptionName, timelinePublishKey));
			return (await GetSubscriptionsAsync(query, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
		}

		/// <summary>
		/// Inserts a new subscription document. The subscription returned is built from the DTO
		/// after the insert.
		/// </summary>
		public async Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionKey, string subscriptionName,
			string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var subscription = new TimelineSubscriptionDto
			{
				SubscriptionKey = subscriptionKey,
				SubscriptionName = subscriptionName,
				TimelineKey = timelineKey,
				TimelinePublishKey = timelinePublishKey
			};

			using (var transaction = await _database.StartTransactionAsync(
					cancellationToken)
				.ConfigureAwait(false))
			{
				cancellationToken.ThrowIfCancellationRequested();
				await _documentDatabase.CreateAsync(transaction, subscription, cancellationToken)
					.ConfigureAwait(false);
				transaction.Commit();
			}

			return subscription.CreateTimelineSubscription();
		}

		/// <summary>
		/// Moves a subscription to a new position. The stored timestamp must equal the caller's,
		/// otherwise DBConcurrencyException is thrown. A null newPosition stores a null position.
		/// </summary>
		public async Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey,
			RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var transaction = await _database.StartTransactionAsync(
					cancellationToken)
				.ConfigureAwait(false))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var subscription = (await _documentDatabase.GetAsync<TimelineSubscriptionDto>(transaction,
					DocumentQuery.All.WithIds(subscriptionKey), cancellationToken).ConfigureAwait(false))
					.SingleOrDefault();

				if (subscription == null || !Equals(RandomSequence.Parse(subscription.Timestamp), timestamp))
					throw new DBConcurrencyException();

				subscription.SubscriptionPosition = newPosition?.Format();
				await _documentDatabase.UpdateAsync(transaction, subscription, cancellationToken
					).ConfigureAwait(false);
				transaction.Commit();

				// The timestamp returned is read from the subscription object after UpdateAsync
				// has run.
				return RandomSequence.Parse(subscription.Timestamp);
			}
		}

		/// <summary>
		/// Deletes a subscription only when exactly one document matches both its id and its
		/// timestamp, otherwise throws DBConcurrencyException.
		/// </summary>
		public async Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var transaction = await _database.StartTransactionAsync(
					cancellationToken)
				.ConfigureAwait(false))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var query = DocumentQuery.All.WithIds(subscriptionKey).WithTimestamp(timestamp.Format());
				if (await _documentDatabase.DeleteAsync<TimelineSubscriptionDto>(transaction, query,
					cancellationToken).ConfigureAwait(false) != 1)
				    throw new DBConcurrencyException();

				transaction.Commit();
			}
		}

		/// <summary>
		/// Trims history to the newest maxKeepCount entries by numeric id. For example, with 12
		/// entries and maxKeepCount 10, ids are sorted descending, the top 10 are skipped and the 2
		/// lowest ids are deleted in parameter-sized batches. When the count is at most
		/// maxKeepCount, nothing is deleted.
		/// </summary>
		public async Task DeleteOldTimelineHistoryEntriesAsync(int maxKeepCount,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.DeleteOldTimelineHistoryEntries"))
			using (var transaction = await _database.StartTransactionAsync(
					cancellationToken)
				.ConfigureAwait(false))
			{
				if (await _documentDatabase.CountAsync<TimelineHistoryEntryDto>(transaction,
					DocumentQuery.All, cancellationToken).ConfigureAwait(false) > maxKeepCount)
				{
					// Convert.ToInt32 orders ids numerically rather than as strings, so "10" sorts
					// above "9".
					var toDelete = (await _documentDatabase.GetMetadataAsync<TimelineHistoryEntryDto>(transaction,
						DocumentQuery.All, cancellationToken).ConfigureAwait(false))
						.OrderByDescending(e => Convert.ToInt32(e.Id))
						.Skip(maxKeepCount)
						.Select(e => e.Id)
						.ToArray();

					foreach (var ids in toDelete.Batch(SqlSettings.ParameterBatchSize))
						await _documentDatabase.DeleteAsync<TimelineHistoryEntryDto>(transaction,
							DocumentQuery.All.WithIds(ids), cancellationToken).ConfigureAwait(false);
				}

				transaction.Commit();
			}
		}

		public async Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken)
		{
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				return (await _documentDatabase.GetAsync<TimelineHistoryEntryDto>(connection,
					DocumentQuery.All, cancellationToken).ConfigureAwait(false))
					.Select(e => e.CreateTimelineHistoryEntry())
					.ToArray();
			}
		}

		/// <summary>
		/// Reverse lookup from entity ids to entity source ids in the given change log's entity
		/// source map. It queries in batches of 100, with the entity type converted to its type id.
		/// Ids with no map entry are simply absent from the result.
		/// </summary>
		public async Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string changeLogKey,
			string entityType, int[] entityIds, CancellationToken cancellationToken)
		{
			using (var connection = await _database.OpenConnectionAsync(
					cancellationToken).ConfigureAwait(false))
			{
				var sourceIdByEntityId = new Dictionary<int, string>();
				foreach (var batch in entityIds.Batch(100))
				{
					cancellationToken.ThrowIfCancellationRequested();
					var parameters = batch
						.Select((k, i) => DbQueryParameter.Create("EntityId" + i, k))
						.ToArray();

					var sql = _timelineDatabaseProvider.GetEntitySourceMapSourceIdsSql(
						changeLogKey, parameters.Select(p => p.Name));

					connection.EnumerateValues(sql, parameters
							.AppendItem(
								DbQueryParameter.Create("EntityTypeId",
									EntitySourceIdMapEntityTypes.GetEntityTypeId(entityType)))
							.ToArray())
						.Each(r => sourceIdByEntityId.Add(r[0].AsInt32(), r[1].AsString()));
				}

				return sourceIdByEntityId;
			}
		}

		/// <summary>
		/// Drops change log tables that belong to no existing change log once they have stayed
		/// unknown for longer than maxAge. The first sighting only starts a stopwatch, so a table
		/// is never dropped on the call that first finds it unless maxAge is negative.
		/// </summary>
		public async Task CollectGarbageAsync(TimeSpan maxAge, CancellationToken cancellationToken)
		{
			var changeLogKeys = await GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false);

			// Table names are compared case-insensitively, since the names listed by the database
			// may differ in case from the provider's generated names.
			var expectedTables = changeLogKeys.SelectMany(EnumerateChangeLogTableNames).ToHashSet(
				StringComparer.OrdinalIgnoreCase);

			var allTables = await GetChangeLogTablesAsync(cancellationToken).ConfigureAwait(false);
			var unknownTables = allTables.Where(k => !expectedTables.Contains(k))
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			string[] tablesToDelete;
			// The dictionary is shared between concurrent calls, so pruning, adding and selecting
			// happen under one lock. The slow table drops run after the lock is released.
			lock (_garbageTablesWithAge)
			{
				// Remove from cache tables that no longer exist in database
				_garbageTablesWithAge.Keys.ToArray().Where(k => !unknownTables.Contains(k))
					.Each(k => _garbageTablesWithAge.Remove(k));

				// Add tables to cache that are not yet there
				unknownTables.Where(t => !_garbageTablesWithAge.ContainsKey(t))
					.Each(k => _garbageTablesWithAge.Add(k, Stopwatch.StartNew()));
				// A table qualifies when its own stopwatch, started the first time it was found
				// unknown, has run longer than maxAge.
				tablesToDelete = _garbageTablesWithAge.Where(kv => kv.Value.Elapsed > maxAge)
					.Select(kv => kv.Key)
					.ToArray();
			}

			await DeleteChangeLogTablesAsync(tablesToDelete, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Drops tables one at a time on a plain connection, with no transaction. An empty list
		/// returns before any connection is opened.
		/// </summary>
		private async Task DeleteChangeLogTablesAsync(string[] tableNames, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!tableNames.Any()) return;
			using (var connection = await _database.OpenConnectionAsync(
					cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				foreach (var changeLogTable in tableNames)
				{
					cancellationToken.ThrowIfCancellationRequested();
					await connection.ExecuteNonQueryAsync(_timelineDatabaseProvider.DeleteTableSql(changeLogTable),
							cancellationToken)
						.ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Runs the provider's creation script for the public change log's entity source map table,
		/// on its own connection outside any transaction.
		/// </summary>
		private async Task CreateEntitySourceMapTableAsync(string publicChangeLogKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				await connection.ExecuteScriptAsync(
					_timelineDatabaseProvider.CreateEntitySourceMapTableSql(publicChangeLogKey),
					cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Creates the change table and the content table for each key on one connection, outside
		/// any transaction. An empty key list returns early. The entity source map table isn't
		/// created here.
		/// </summary>
		private async Task EnsureChangeLogTablesCreatedAsync(string[] changeLogKeys, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.EnsureChangeLogTablesCreatedAsync"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (!changeLogKeys.Any()) return;
				using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
				{
					foreach (var changeLogKey in changeLogKeys)
					{
						await connection.ExecuteScriptAsync(
							_timelineDatabaseProvider.CreateChangeLogChangeTableSql(changeLogKey),
							cancellationToken).ConfigureAwait(false);

						await connection.ExecuteScriptAsync(
							_timelineDatabaseProvider.CreateChangeLogContentTableSql(changeLogKey),
							cancellationToken).ConfigureAwait(false);
					}
				}
			}
		}

		/// <summary>
		/// Deletes the change log document only when its timestamp still matches, then drops the
		/// change log's content id sequence in the same transaction. The change log's tables are
		/// left for the caller to drop after commit.
		/// </summary>
		private async Task DeleteChangeLogRowAsync(IDatabaseTransaction transaction, string changeLogKey,
			RandomSequence timestamp, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (await _documentDatabase.DeleteAsync<ChangeLogDto>(transaction,
				DocumentQuery.All.WithIds(changeLogKey).WithTimestamp(timestamp.Format()),
				cancellationToken).ConfigureAwait(false) == 0)
			    throw new DBConcurrencyException("Change log not updated.");

			await _sequence.DeleteAsync(transaction, ContentIdSequenceName(changeLogKey), cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Writes a change log row and its changes within the caller's transaction. It adds content
		/// for the new changes and then applies changes to the committed range: a null range
		/// deletes everything, and a From that moves forward trims older changes. The change log is
		/// then re-read from the transaction.
		/// </summary>
		private async Task<SqlChangeLog> SaveChangeLogAsync(IDatabaseTransaction transaction, ChangeLog changeLog,
			Change[] changesToAdd, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.SaveChangeLogAsync"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				// An existing change log (non-null timestamp) is read first, to get its stored
				// content size and its committed range before this save.
				var changeLogBeforeSave = changeLog.Timestamp == null
					? null
					: (await GetChangeLogsAsync(transaction, new[] { changeLog.ChangeLogKey }, cancellationToken)
						.ConfigureAwait(false)).SingleOrDefault();

				// The content size is fixed when a change log is created. Later saves reuse the
				// stored size, so content boundaries stay the same for that change log.
				var sqlChangeLog = new SqlChangeLog(changeLog,
					changeLogBeforeSave?.ContentSize ?? _defaultContentSize);

				var contentSequenceCalculator = new ContentSequenceCalculator(sqlChangeLog.ContentSize);

				await SaveChangeLogAsync(transaction, sqlChangeLog, cancellationToken).ConfigureAwait(false);

				var changeLogContentCache =
					_changeLogCache.GetOrCreateChangeLogContentCache(changeLog.ChangeLogKey);

				if (changesToAdd != null && changesToAdd.Any())
				{
					// The committed range must end exactly at the last added change. For example,
					// adding changes whose last id is X requires CommitedRange.To to equal X.
					if (changeLog.CommitedRange == null ||
					    !changeLog.CommitedRange.To.Equals(changesToAdd.Last().ChangeId))
						throw new InvalidOperationException(
							$"Invalid commited range. To should be '{changesToAdd.Last().ChangeId}', " +
							$"but is '{changeLog.CommitedRange?.To}'.");

					// AddContentAsync writes the new content blobs and returns the change rows to
					// create and to delete. Those rows are applied only after all content has been
					// created.
					var changeRowsData = await AddContentAsync(transaction, changeLog.ChangeLogKey,
						changeLogBeforeSave?.ChangeLog?.CommitedRange, contentSequenceCalculator,
						changesToAdd, changeLogContentCache, cancellationToken
						).ConfigureAwait(false);

					await UpdateChangeRowsAndDeleteUnreferencedContentAsync(transaction,
						changeLog.ChangeLogKey, changeRowsData.Item1, changeRowsData.Item2,
						changeLogContentCache, cancellationToken).ConfigureAwait(false);
				}

				// Range handling applies only when an existing range changed. A brand-new change
				// log has nothing stored to trim.
				if (changeLogBeforeSave?.ChangeLog?.CommitedRange != null &&
				    !changeLogBeforeSave.ChangeLog.CommitedRange.Equals(changeLog.CommitedRange))
				{
					if (changeLog.CommitedRange == null)
					{
						await DeleteAllChangesAsync(transaction, changeLog.ChangeLogKey,
							cancellationToken).ConfigureAwait(false);
					}
					else
					{
						// Neither end of the committed range may move backwards. For example, a
						// range that was 10..100 may become 20..120 but not 5..120 or 10..90.
						if (changeLog.CommitedRange.To.Sequence < changeLogBeforeSave.ChangeLog.CommitedRange.To.Sequence
						    || changeLog.CommitedRange.From.Sequence < changeLogBeforeSave.ChangeLog.CommitedRange.From.Sequence)
							throw new InvalidOperationException($"New commited range is invalid: " +
							                                    $"before: {changeLogBeforeSave.ChangeLog.CommitedRange}; " +
							                                    $"after: {changeLog.CommitedRange}");

						// Moving From forward removes every change before the new From. For
						// example, 10..100 becoming 20..120 deletes changes up to sequence 19.
						if (changeLog.CommitedRange.From.Sequence > changeLogBeforeSave.ChangeLog.CommitedRange.From.Sequence)
						    await DeleteChangesToAsync(transaction, changeLog.ChangeLogKey,
							        changeLog.CommitedRange.From.Sequence - 1, contentSequenceCalculator,
							        changeLogContentCache, cancellationToken)
						        .ConfigureAwait(false);
					}
				}
				
				return (await GetChangeLogsAsync(transaction, new[] { changeLog.ChangeLogKey }, cancellationToken)
						.ConfigureAwait(false))
					.Single();
			}
		}

		/// <summary>
		/// Applies the row edits in a fixed order: old rows are deleted first, because replacement
		/// rows can carry the same LastSequence (as in DeleteChangesToAsync), then new rows are
		/// inserted, then the old rows' content is deleted.
		/// </summary>
		private async Task UpdateChangeRowsAndDeleteUnreferencedContentAsync(IDatabaseTransaction transaction,
			string changeLogKey, ChangeRow[] changeRowsToCreate, ChangeRow[] changeRowsToDelete,
			ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.UpdateChangeRowsAndDeleteUnreferencedContentAsync"))
			{
				await DeleteChangeRowsAsync(transaction, changeLogKey,
					changeRowsToDelete.Select(c => c.LastSequence), cancellationToken
					).ConfigureAwait(false);

				await AddChangeRowsAsync(transaction, changeLogKey, changeRowsToCreate, cancellationToken
					).ConfigureAwait(false);

				await DeleteContentAsync(transaction, changeLogKey,
					changeRowsToDelete.Select(c => c.ContentId), cancellationToken
					).ConfigureAwait(false);

				// Delete cached changes after commit of transaction, so new changes have to be read from db
				// before concurrent transactions are committed.
				transaction.ExecuteAfterCommit(
					() => changeRowsToDelete.Each(cr => changeLogContentCache.Remove(cr.ContentId)));
			}
		}

		/// <summary>
		/// Deletes change rows by LastSequence in batches of 500, with numbered parameters
		/// LastSequence0, LastSequence1 and so on.
		/// </summary>
		private async Task DeleteChangeRowsAsync(IDatabaseTransaction transaction, string changeLogKey,
			IEnumerable<int> lastSequences, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			foreach (var batch in lastSequences.Batch(500))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var parameters = batch
					.Select((k, i) => DbQueryParameter.Create("LastSequence" + i, k))
					.ToArray();

				await transaction.ExecuteNonQueryAsync(
					_timelineDatabaseProvider.DeleteChangesSql(changeLogKey, 
						parameters.Select(p => p.Name)),
					parameters, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Empties both tables of a change log, change rows first and then content, within the
		/// caller's transaction.
		/// </summary>
		private async Task DeleteAllChangesAsync(IDatabaseTransaction transaction, string changeLogKey,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var deleteAllChangesSql = _timelineDatabaseProvider.DeleteAllChangesSql(changeLogKey);
			await transaction.ExecuteNonQueryAsync(deleteAllChangesSql, cancellationToken)
				.ConfigureAwait(false);

			cancellationToken.ThrowIfCancellationRequested();

			var deleteAllContentSql = _timelineDatabaseProvider.DeleteAllContentSql(changeLogKey);
			await transaction.ExecuteNonQueryAsync(deleteAllContentSql, cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Removes all changes with sequence up to toSequence. Rows that end at or before
		/// toSequence are dropped whole. A row that spans toSequence is rewritten with only its
		/// later changes under the same LastSequence. For example, a row ending at 7 that holds 5,
		/// 6 and 7 becomes a new row that holds only 7 when toSequence is 6.
		/// </summary>
		private async Task DeleteChangesToAsync(IDatabaseTransaction transaction, string changeLogKey, int toSequence,
			ContentSequenceCalculator contentSequenceCalculator, ChangeLogContentCache changeLogContentCache,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Reads rows from content index 0 through the index that contains toSequence, so only
			// rows that can hold sequences up to toSequence are examined.
			var changeRows = GetChangeRows(transaction, changeLogKey, contentSequenceCalculator, 0,
				contentSequenceCalculator.GetContentIndexBySequence(toSequence),
				cancellationToken);

			var changeRowsToCreate = new List<ChangeRow>();
			var changeRowsToDelete = new List<ChangeRow>();

			foreach (var changeRow in changeRows)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (changeRow.LastSequence <= toSequence)
				{
					changeRowsToDelete.Add(changeRow);
				}
				else
				{
					var changes = GetChanges(transaction, changeLogKey, changeRow.ContentId, changeLogContentCache,
						cancellationToken).ToArray();

					// SkipWhile depends on the content's changes being in ascending sequence
					// order, which AddContentAsync keeps when it builds content.
					var newChanges = changes.SkipWhile(c => c.ChangeId.Sequence <= toSequence).ToArray();
					
					// When no change was skipped, the row lies entirely after toSequence and stays
					// as it is.
					if(changes.Length != newChanges.Length)
					{
						changeRowsToDelete.Add(changeRow);
						// When every change in the row was at or before toSequence, the row is
						// only deleted and nothing replaces it.
						if (newChanges.Any())
						{
							var contentId = await CreateContentAsync(transaction, changeLogKey,
								new[] { newChanges }, cancellationToken).ConfigureAwait(false);
							var newChangeRow = new ChangeRow(changeRow.LastSequence, contentId);
							changeRowsToCreate.Add(newChangeRow);
						}
					}
				}

				// Rows are sorted by LastSequence, so once a row reaches toSequence, no later row
				// can hold earlier sequences.
				if (changeRow.LastSequence >= toSequence)
					break;
			}

			await UpdateChangeRowsAndDeleteUnreferencedContentAsync(transaction, changeLogKey,
				changeRowsToCreate.ToArray(), changeRowsToDelete.ToArray(), changeLogContentCache,
				cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns one content blob's changes, taking them from the content cache when present and
		/// otherwise deserializing them from the content table. It returns null when the content
		/// row doesn't exist.
		/// </summary>
		private Change[] GetChanges(IDatabaseQueryable queryable, string changeLogKey, int contentId,
			ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.GetChanges.ContentId"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				var changes = changeLogContentCache.GetChanges(contentId);
				if (changes == null)
				{
					var sql = _timelineDatabaseProvider.GetContentSql(changeLogKey);
					changes = queryable.EnumerateValues(sql, 
						DbQueryParameter.Create("ContentId", contentId))
						.Select(r => ValueSerializer.DeserializeChanges(r[0] as byte[])
							.Select(c => c.CreateChange()).ToArray())
						.FirstOrDefault();

					// When queryable is not transaction this query is done
					// outside of transaction lock, so content change
					// may be deleted or changed at the moment.
					// If so we must delete created cache entry, because it 
					// will never be updated otherwise.
					if (!(queryable is IDatabaseTransaction) && changes == null)
						changeLogContentCache.Remove(contentId);
				}

				return changes;
			}
		}

		/// <summary>
		/// Inserts one change row per statement with the same SQL, pairing each LastSequence with
		/// its content id.
		/// </summary>
		private async Task AddChangeRowsAsync(IDatabaseTransaction transaction, string changeLogKey, 
			ChangeRow[] changes, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var insertSql = _timelineDatabaseProvider.CreateChangeSql(changeLogKey);
			foreach (var changeRow in changes)
			{
				await transaction.ExecuteNonQueryAsync(insertSql, new[]
					{
						DbQueryParameter.Create("LastSequence", changeRow.LastSequence),
						DbQueryParameter.Create("ContentId", changeRow.ContentId)
					}, cancellationToken)
					.ConfigureAwait(false);
				cancellationToken.ThrowIfCancellationRequested();
			}
		}

		/// <summary>
		/// Loads change logs, reusing cached entries whose timestamp still matches the database and
		/// reading the rest in parameter-sized batches. Cached results come first, followed by
		/// database results, so the order differs from the input keys. Keys found nowhere are
		/// simply missing.
		/// </summary>
		private async Task<SqlChangeLog[]> GetChangeLogsAsync(IDatabaseQueryable queryable, string[] changeLogKeys,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.GetChangeLogs"))
			{
				var cachedChangeLogs = await GetCachedChangeLogsAsync(queryable, changeLogKeys, cancellationToken)
					.ConfigureAwait(false);

				var dbChangeLogs = new List<SqlChangeLog>();
				foreach (var batch in changeLogKeys.Where(k => !cachedChangeLogs.ContainsKey(k))
					.Batch(SqlSettings.ParameterBatchSize))
				{
					cancellationToken.ThrowIfCancellationRequested();
					dbChangeLogs.AddRange(
						(await _documentDatabase.GetAsync<ChangeLogDto>(queryable, DocumentQuery.All.WithIds(batch),
							cancellationToken).ConfigureAwait(false)).Select(cl => cl.CreateChangeLog()));
				}
				
				// Database results are cached only when read on a plain connection. Inside a
				// transaction they may reflect uncommitted changes that could still roll back.
				if (!(queryable is IDatabaseTransaction))
					dbChangeLogs.Each(_changeLogCache.UpdateChangeLog);
				
				return cachedChangeLogs.Values.Concat(dbChangeLogs).ToArray();
			}
		}	
		
		/// <summary>
		/// Looks up each key in the change log cache, then confirms each hit against the current
		/// database timestamp. A hit whose change log no longer has a row in the database also
		/// fails validation, because no metadata comes back for it.
		/// </summary>
		private async Task<Dictionary<string, SqlChangeLog>> GetCachedChangeLogsAsync(IDatabaseQueryable queryable,
			string[] changeLogKeys, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var cachedChangeLogs = changeLogKeys.OrderBy(c => c).Select(_changeLogCache.GetChangeLog)
				.Where(cl => cl != null).ToDictionary(c => c.ChangeLog.ChangeLogKey);

			// Only metadata is fetched here, which is enough to compare timestamps without loading
			// the documents.
			var validCachedChangeLogKeys = new HashSet<string>();
			foreach (var batch in cachedChangeLogs.Keys.Batch(SqlSettings.ParameterBatchSize))
			{
				var changeLogsTimestamps = await _documentDatabase
					.GetMetadataAsync<ChangeLogDto>(queryable, DocumentQuery.All.WithIds(batch), cancellationToken)
					.ConfigureAwait(false);

				foreach (var changeLogMetadata in changeLogsTimestamps)
				{
					var changeLogKey = changeLogMetadata.Id;
					var timestamp = RandomSequence.Parse(changeLogMetadata.Timestamp);
					var cachedTimestamp = cachedChangeLogs[changeLogKey].ChangeLog.Timestamp;
					if (timestamp.Equals(cachedTimestamp))
						validCachedChangeLogKeys.Add(changeLogKey);
				}
			}

			foreach (var notValidChangeLogKey in cachedChangeLogs.Keys.Where(k => !validCachedChangeLogKeys.Contains(k))
				.ToArray())
			{
				// When queryable is not transaction this query is done
				// outside of transaction lock, so change log may have 
				// changed at the moment. If so we must remove it
				// from cache
				if (!(queryable is IDatabaseTransaction))
					_changeLogCache.RemoveChangeLog(notValidChangeLogKey);
				// Invalid entries leave the result either way, so the caller reads them from the
				// database. Inside a transaction they stay in the cache, and only a
				// plain-connection read evicts them.
				cachedChangeLogs.Remove(notValidChangeLogKey);
			}

			return cachedChangeLogs;
		}
		
		/// <summary>
		/// Creates or updates the change log document and returns its new timestamp. A create that
		/// hits a constraint violation becomes DBConcurrencyException, meaning another writer
		/// created the same change log first.
		/// </summary>
		private async Task<RandomSequence> SaveChangeLogAsync(IDatabaseTransaction transaction, 
			SqlChangeLog changeLog, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SaveChangeLogAsync.Transaction"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				RandomSequence newTimestamp;
				if (changeLog.ChangeLog.Timestamp == null)
				{
					try
					{
						newTimestamp = RandomSequence.Parse((await _documentDatabase.CreateAsync(transaction,
							ChangeLogDto.CreateFrom(changeLog), cancellationToken).ConfigureAwait(false)).Timestamp);
					}
					catch (Exception e)
					{
						if (_databaseProvider.GetExceptionType(e) == SqlDatabaseExceptionType.Constraint)
							throw new DBConcurrencyException("Change log already exists.", e);
						throw;
					}
					// A newly created change log must start with empty change and content tables.
					// Leftover rows throw and abort the transaction.
					await EnsureChangeLogTablesEmptyAsync(transaction, changeLog.ChangeLog.ChangeLogKey,
						cancellationToken).ConfigureAwait(false);
				}
				else
				{
					newTimestamp = RandomSequence.Parse((await _documentDatabase.UpdateAsync(transaction,
						ChangeLogDto.CreateFrom(changeLog), cancellationToken).ConfigureAwait(false)).Timestamp);
				}

				return newTimestamp;
			}
		}

		/// <summary>
		/// Runs the provider's existence checks on the change and content tables. A true result
		/// from either one throws InvalidOperationException.
		/// </summary>
		private async Task EnsureChangeLogTablesEmptyAsync(IDatabaseQueryable queryable, string changeLogKey,
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if ((await queryable.ExecuteScalarAsync(
				_timelineDatabaseProvider.ChangeRowsExistSql(changeLogKey), cancellationToken)
				.ConfigureAwait(false)).AsNullableBoolean() == true)
				throw new InvalidOperationException($"Change rows exist for change log '{changeLogKey}'.");

			if ((await queryable.ExecuteScalarAsync(
				_timelineDatabaseProvider.ContentRowsExistSql(changeLogKey), cancellationToken)
				.ConfigureAwait(false)).AsNullableBoolean() == true)
				throw new InvalidOperationException($"Content rows exist for change log '{changeLogKey}'.");
		}

		/// <summary>
		/// Turns added changes into content blobs and the change rows that point at them. Changes
		/// are grouped by content index. A full content index gets one blob whose row carries that
		/// index's last sequence. A trailing partial group gets one blob per change, with rows
		/// keyed by each change's own sequence. Old rows that get merged are returned for deletion.
		/// </summary>
		private async Task<Tuple<ChangeRow[], ChangeRow[]>> AddContentAsync(IDatabaseTransaction transaction,
			string changeLogKey, RandomSequenceRange commitedRangeBeforeAdd, 
			ContentSequenceCalculator contentSequenceCalculator, Change[] changes,
			ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
		{
			using (Profiler.Task("AddContent"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				//group contents with same sequence index
				var contentIndexesWithChanges = changes.GroupBy(c =>
						contentSequenceCalculator.GetContentIndexBySequence(c.ChangeId.Sequence))
					.Select(g => Tuple.Create(g.Key, g.ToArray()))
					.ToList();

				// Content index of the previous committed end, or null for a change log that had
				// no committed changes.
				var lastSequenceBeforeAddChangesContentIndex = commitedRangeBeforeAdd == null
					? (int?)null
					: contentSequenceCalculator.GetContentIndexBySequence(
						commitedRangeBeforeAdd.To.Sequence);

				var changeRowsToCreate = new List<ChangeRow>();
				var changeRowsToDelete = new List<ChangeRow>();

				// When the first added group continues the content index where the previous commit
				// ended and now completes it, that index's existing rows (the per-change blobs of
				// the earlier partial content) are merged with the new changes into one full blob.
				if (contentIndexesWithChanges.First().Item1 == lastSequenceBeforeAddChangesContentIndex &&
				    contentSequenceCalculator.IsLastSequence(
					    contentIndexesWithChanges.First().Item2.Last().ChangeId.Sequence))
				{
					//last content is full so we must recreate it with added changes
					var changeRows = GetChangeRowsWithChanges(transaction,
						changeLogKey, contentSequenceCalculator, lastSequenceBeforeAddChangesContentIndex.Value,
						lastSequenceBeforeAddChangesContentIndex.Value, changeLogContentCache, 
						cancellationToken);

					// Existing changes are ordered by sequence and placed before the new ones, so
					// the merged blob stays in ascending sequence order.
					var existingChanges = changeRows
						.SelectMany(c => c.Item2)
						.OrderBy(c => c.ChangeId.Sequence)
						.Concat(contentIndexesWithChanges[0].Item2)
						.ToArray();

					contentIndexesWithChanges[0] = Tuple.Create(contentIndexesWithChanges[0].Item1, existingChanges);
					changeRowsToDelete.AddRange(changeRows.Select(c => c.Item1));
				}

				foreach (var indexWithChanges in contentIndexesWithChanges)
				{
					// Only the final group can be partial. Each of its changes gets a separate
					// blob, and the index is consolidated later by the merge above once it fills
					// up.
					if (indexWithChanges.Item1 == contentIndexesWithChanges.Last().Item1 &&
					    !contentSequenceCalculator.IsLastSequence(indexWithChanges.Item2.Last().ChangeId.Sequence))
					{
						//Last content that isn't full. Insert every change row into separate content 
						//so we maintain same sequence when same range of changes are inserted that 
						//previously were inserted individually in one delta. This way final state of  
						//changes depends only on added changes and not on split of added changes to packs 
						//(in one or multiple commit steps).
						var contentChanges = indexWithChanges.Item2.Select(c => new[] { c }).ToArray();
						// One call reserves consecutive content ids for all the single-change
						// blobs. The first id is returned, and the blob at position i gets
						// firstContentId + i.
						var firstContentId = await CreateContentAsync(transaction, changeLogKey, contentChanges,
							cancellationToken).ConfigureAwait(false);

						var sequence = 0;
						foreach (var change in indexWithChanges.Item2)
						{
							var lastSequence = change.ChangeId.Sequence;
							var contentId = firstContentId + sequence;

							changeRowsToCreate.Add(new ChangeRow(lastSequence, contentId));

							// Cache change so it can be reused and to prevent non-repeatable 
							// reads in other transactions when change is created in unfinished 
							// transaction.
							var localIndex = sequence;
							transaction.ExecuteAfterCommit(() => changeLogContentCache.Add(contentId,
								lastSequence, contentChanges[localIndex]));
							sequence++;
						}
					}
					else
					{
						// This is is filled exactly to end or it is not last index. 
						// Insert all changes with same index at once if not already exists.
						var contentChanges = indexWithChanges.Item2;
						// A full or non-final group is keyed by its content index's last sequence,
						// which can differ from the last change it actually holds.
						var lastSequence = contentSequenceCalculator.GetLastContentSequenceFromIndex(
							indexWithChanges.Item1);

						var contentId = await CreateContentAsync(transaction, changeLogKey, new[] { contentChanges }, 
							cancellationToken).ConfigureAwait(false);
						
						changeRowsToCreate.Add(new ChangeRow(lastSequence, contentId));
						// Cache change so it can be reused and to prevent non-repeatable 
						// reads in other transactions when change is created in unfinished 
						// transaction.
						transaction.ExecuteAfterCommit(() => changeLogContentCache.Add(contentId,
							lastSequence, contentChanges));
					}
				}
				return Tuple.Create(changeRowsToCreate.ToArray(), changeRowsToDelete.ToArray());
			}
		}

		/// <summary>
		/// Converts an inclusive content index range into a LastSequence range. It runs from one
		/// past the last sequence of the index before fromContentSequenceIndex up to the last
		/// sequence of toContentSequenceIndex, then loads the rows in that range.
		/// </summary>
		private ChangeRow[] GetChangeRows(IDatabaseQueryable queryable, string changeLogKey,
			ContentSequenceCalculator contentSequenceCalculator, int fromContentSequenceIndex,
			int toContentSequenceIndex, CancellationToken cancellationToken)
		{
			using (Profiler.Task("GetChangeRows"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var fromLastSequence = contentSequenceCalculator.GetLastContentSequenceFromIndex(
						fromContentSequenceIndex - 1) +
					1;
				var toLastSequence = contentSequenceCalculator.GetLastContentSequenceFromIndex(
					toContentSequenceIndex);
				return GetChangeRows(queryable, changeLogKey, fromLastSequence, toLastSequence);
			}
		}

		/// <summary>
		/// Returns change rows whose LastSequence falls in the given range, sorted by LastSequence.
		/// Callers such as DeleteChangesToAsync and EnumerateChanges rely on that order.
		/// </summary>
		private ChangeRow[] GetChangeRows(IDatabaseQueryable queryable, string changeLogKey,
			int fromLastSequence, int toLastSequence)
		{
			var sql = _timelineDatabaseProvider.GetChangeRowsSql(changeLogKey);

			return queryable.EnumerateValues(sql,
					DbQueryParameter.Create("FromLastSequence", fromLastSequence), 
					DbQueryParameter.Create("ToLastSequence", toLastSequence))
				.Select(r => new ChangeRow(r[0].AsInt32(), r[1].AsInt32())).OrderBy(c => c.LastSequence)
				.ToArray();
		}

		/// <summary>
		/// Pairs each change row in the content index range with its changes, taking them from the
		/// content cache first and from the database for the rest. Rows whose content can't be
		/// found are left out.
		/// </summary>
		private Tuple<ChangeRow, Change[]>[] GetChangeRowsWithChanges(IDatabaseQueryable queryable, string changeLogKey,
			ContentSequenceCalculator contentSequenceCalculator, int fromContentSequenceIndex,
			int toContentSequenceIndex, ChangeLogContentCache changeLogContentCache, 
			CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var changeRows = GetChangeRows(queryable, changeLogKey, contentSequenceCalculator,
				fromContentSequenceIndex, toContentSequenceIndex, cancellationToken);

			var changesByContentId =
				changeRows.Select(c => new KeyValuePair<int, Change[]>(c.ContentId, 
					changeLogContentCache.GetChanges(c.ContentId)))
					.Where(kv => kv.Value != null)
					.ToDictionary(kv => kv.Key, kv => kv.Value);

			foreach (var changeRow in changeRows.Where(cr => !changesByContentId.ContainsKey(cr.ContentId)).ToArray())
			{
				var changes = GetChanges(queryable, changeLogKey, changeRow.ContentId, changeLogContentCache,
					cancellationToken);
					if(changes != null)
						changesByContentId.Add(changeRow.ContentId, changes);
			}
			
			return changeRows
				.Select(cr => new Tuple<ChangeRow, Change[]>(cr, changesByContentId.GetValueOrDefault(cr.ContentId)))
				.Where(t => t.Item2 != null)
				.ToArray();
		}

		/// <summary>
		/// Yields the public change log, then the private one, then the undo change logs, skipping
		/// a null public or private change log. A null timeline yields nothing, which is how a
		/// missing current timeline compares in the save path.
		/// </summary>
		private IEnumerable<ChangeLog> EnumerateTimelineChangeLogs(Timeline timeline)
		{
			if (timeline == null)
				yield break;
			if (timeline.PublicChangeLog != null)
				yield return timeline.PublicChangeLog;
			if (timeline.PrivateChangeLog != null)
				yield return timeline.PrivateChangeLog;
			foreach (var undoChangeLog in timeline.UndoChangeLogs)
				yield return undoChangeLog;
		}

		/// <summary>
		/// The same ordering as the Timeline overload, applied to stored timeline DTOs.
		/// </summary>
		private IEnumerable<TimelineChangeLogDto> EnumerateTimelineChangeLogs(TimelineDto timeline)
		{
			if (timeline == null)
				yield break;
			if (timeline.PublicChangeLog != null)
				yield return timeline.PublicChangeLog;
			if (timeline.PrivateChangeLog != null)
				yield return timeline.PrivateChangeLog;
			foreach (var undoChangeLog in timeline.UndoChangeLogs)
				yield return undoChangeLog;
		}

		/// <summary>
		/// Reserves changes.Length consecutive content ids from the change log's sequence and
		/// bulk-inserts one serialized blob per array. For example, if the sequence returns 10 for
		/// three arrays, the rows get ids 10, 11 and 12. It returns the first id.
		/// </summary>
		private async Task<int> CreateContentAsync(IDatabaseTransaction transaction, string changeLogKey,
			Change[][] changes, CancellationToken cancellationToken)
		{
			using (Profiler.Task("CreateContent"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var contentId = await _sequence.GetNextValueAsync(transaction,
						ContentIdSequenceName(changeLogKey), changes.Length, false, cancellationToken)
					.ConfigureAwait(false);

				var rows = changes.Select((c, i) =>
					DbRow.Create(contentId + i, c.Select(ChangeDto.CreateFrom).ToArray().SerializeChanges()))
					.ToArray();

				await transaction.InsertRowsAsync(
					_timelineDatabaseProvider.ContentTable(changeLogKey), rows, cancellationToken
					).ConfigureAwait(false);
				return contentId;
			}
		}

		/// <summary>
		/// Builds the sequence name from the key. For example, key "abc" gives
		/// "Timeline/Content/abc/Id". Delete and copy operations must use this same name.
		/// </summary>
		private string ContentIdSequenceName(string changeLogKey)
		{
			return "Timeline/Content/" + changeLogKey + "/Id";
		}

		/// <summary>
		/// Deletes content rows by id in batches of 500, using numbered ContentId parameters.
		/// </summary>
		private async Task DeleteContentAsync(IDatabaseTransaction transaction, 
			string changeLogKey, IEnumerable<int> contentIds, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			foreach (var batch in contentIds.Batch(500))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var parameters = batch
					.Select((id, i) => DbQueryParameter.Create("ContentId" + i, id))
					.ToArray();

				await transaction.ExecuteNonQueryAsync(
						_timelineDatabaseProvider.DeleteContentSql(changeLogKey,
							parameters.Select(p => p.Name)), parameters, cancellationToken)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Inserts a timeline that has no timestamp yet, or updates an existing one, and returns
		/// the new computed timestamp. A constraint violation on insert becomes
		/// DBConcurrencyException.
		/// </summary>
		private async Task<RandomSequence> SaveTimelineAsync(IDatabaseTransaction transaction, Timeline updatedTimeline,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SaveTimelineAsync.Transaction"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (updatedTimeline.Timestamp == null)
				{
					try
					{
						return RandomSequence.Parse((await _documentDatabase.CreateAsync(transaction,
							TimelineDto.CreateFrom(updatedTimeline), cancellationToken)
							.ConfigureAwait(false)).Timestamp);
					}
					catch (Exception e)
					{
						if (_databaseProvider.GetExceptionType(e) == SqlDatabaseExceptionType.Constraint)
							throw new DBConcurrencyException("Timeline already exists.", e);
						throw;
					}
				}
				return RandomSequence.Parse((await _documentDatabase.UpdateAsync(transaction,
					TimelineDto.CreateFrom(updatedTimeline),
					cancellationToken).ConfigureAwait(false)).Timestamp);
			}
		}

		/// <summary>
		/// Fetches one timeline by id, in a transaction or on a plain connection, and returns null
		/// when the id isn't found.
		/// </summary>
		private async Task<Timeline> GetTimelineAsync(IDatabaseQueryable queryable,
			string timelineKey, CancellationToken cancellationToken)
		{
			if (timelineKey == null) throw new ArgumentNullException("timelineKey");

			return (await GetTimelinesAsync(queryable, DocumentQuery.All.WithIds(timelineKey),
				cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		}

		/// <summary>
		/// Reads timeline timestamps first, serves cached timelines that are still valid, and
		/// builds the rest from their documents, device states, last updates, properties and change
		/// logs in batches of 100.
		/// </summary>
		private async Task<Timeline[]> GetTimelinesAsync(IDatabaseQueryable queryable, DocumentQuery query,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.GetTimelinesAsync"))
			{
				if (query.Ids?.Any() == true)
					Profiler.Info("TimelineKey", string.Join(",", query.Ids));
				if (query.Keys?.Any() == true)
					Profiler.Info("TimelineSingleInstanceKey", string.Join(",", query.Keys));
				
				// Measures how long the metadata read took. A cached entry younger than this is
				// treated as at least as fresh as the metadata just read.
				var metadataAgeStopwatch = Stopwatch.StartNew();
				var timestamps = await _documentDatabase.GetTimestampsAsync<TimelineDto>(queryable,
					query, cancellationToken).ConfigureAwait(false);
				var metadataAge = metadataAgeStopwatch.Elapsed;

				// A cached entry is kept when its timestamp equals the stored one, compared
				// case-insensitively, or when its age is below metadataAge. A null entry fails
				// both checks and is left out.
				var result = timestamps
					.Select(m => new
						{ Metadata = m, CachedTimelineEntry = _timelineCache.GetEntry(m.Id) })
					// Check that cached timeline entry timestamp is the same as timestamp in metadata.
					// If not, cached entry is still used when its age is smaller than metadata age.
					.Where(x =>
						x.Metadata.Timestamp.Equals(x.CachedTimelineEntry?.Document.Timestamp.Format(),
							StringComparison.OrdinalIgnoreCase) ||
						x.CachedTimelineEntry?.Age < metadataAge)
					.ToDictionary(x => x.CachedTimelineEntry.Document.TimelineKey, x => x.CachedTimelineEntry.Document);

				var missingFromCache = timestamps.Where(m => !result.ContainsKey(m.Id)).Select(m => m.Id).ToArray();

				using (Profiler.Task("GetNotCachedTimelines"))
				{
					// if any timeline is not in cache query is too large and can't be cached entirely, so query it in batches.
					foreach (var timelineKeyBatch in missingFromCache.Batch(100))
					{
						query = DocumentQuery.All.WithIds(timelineKeyBatch);
						var timelineAgeStopwatch = Stopwatch.StartNew();
						var timelines = await _documentDatabase.GetAsync<TimelineDto>(queryable, 
							query, cancellationToken).ConfigureAwait(false);
						
						if (timelines.Any())
						{
							// Device states and last updates are stored under the timeline key as
							// their id, so the same id query fetches them. Properties are stored
							// under it as their index.
							var devicesUpdateState = await _documentDatabase.GetAsync<DeviceUpdateStateDto>(queryable, 
								query, cancellationToken).ConfigureAwait(false);
							var deviceUpdateStateByTimelineKey = devicesUpdateState
								.ToDictionary(s => s.TimelineKey);
							
							var timelinesLastUpdate = await _documentDatabase.GetAsync<TimelineLastUpdateDto>(queryable,
								query, cancellationToken).ConfigureAwait(false);
							var timelineLastUpdateByTimelineKey = timelinesLastUpdate.ToDictionary(s => s.TimelineKey);
							
							var timelineProperties = await _documentDatabase.GetAsync<TimelinePropertyDto>(queryable,
								DocumentQuery.All.WithIndexes(timelineKeyBatch), cancellationToken
								).ConfigureAwait(false);
							var timelinePropertiesByTimelineKey = timelineProperties
								.GroupBy(p => p.TimelineKey)
								.ToDictionary(g => g.Key, g => g.ToArray());
							
							var changeLogsByTimeline = timelines.ToDictionary(t => t, t => EnumerateTimelineChangeLogs(t)
								.ToArray());
							var changeLogKeys = changeLogsByTimeline.Values.SelectMany(cl => cl)
								.Select(cl => cl.ChangeLogKey)
								.ToArray();

							// Loads every change log referenced by the batch at once, using the
							// change log cache where its timestamp is still valid.
							var changeLogsList = await GetChangeLogsAsync(queryable, changeLogKeys, cancellationToken)
								.ConfigureAwait(false);
							var changeLogs = changeLogsList.Select(c => c.ChangeLog)
								.ToDictionary(cl => cl.ChangeLogKey);

							// Every referenced change log must exist. A missing one (for example,
							// deleted concurrently) throws DBConcurrencyException instead of
							// producing a partial timeline.
							AssertChangeLogsValid(changeLogsByTimeline, changeLogs);

							// Timelines without a last-update row are built with a null last
							// update.
							timelines
								.Select(t => t.CreateTimeline(
									deviceUpdateStateByTimelineKey.GetValueOrDefault(t.TimelineKey),
									timelineLastUpdateByTimelineKey.GetValueOrDefault(t.TimelineKey), 
									changeLogs, timelinePropertiesByTimelineKey.GetValueOrDefault(t.TimelineKey)))
								.Each(t =>
								{
									result.Add(t.TimelineKey, t);
									//Don't cache in transaction because it may be rolled back
									if (queryable is IDatabaseConnection)
										_timelineCache.Update(t, timelineAgeStopwatch.Elapsed);
								});
						}
					}
				}

				return result.Values.ToArray();
			}
		}

		/// <summary>
		/// Checks every change log a timeline references (public, private and undo) against the
		/// loaded set. The exception message names the timeline key, owner, schema type and missing
		/// change log key.
		/// </summary>
		private static void AssertChangeLogsValid(Dictionary<TimelineDto,TimelineChangeLogDto[]> changeLogsByTimeline,
			Dictionary<string, ChangeLog> changeLogs)
		{
			foreach (var timelineEntry in changeLogsByTimeline)
			foreach (var undoChangeLogDto in timelineEntry.Value)
				if (changeLogs.GetValueOrDefault(undoChangeLogDto.ChangeLogKey) == null)
					throw new DBConcurrencyException("Change log for timeline not found. " +
					                                 $"Timeline: '{timelineEntry.Key.TimelineKey}', " +
					                                 $"{timelineEntry.Key.OwnerId}, '{timelineEntry.Key.Schema.Type.Name}'; " +
					                                 $"ChangeLog: '{undoChangeLogDto.ChangeLogKey}'");
		}

		/// <summary>
		/// Loads changes for already sorted, distinct sequences on one connection, clipped to the
		/// change log's committed range, and maps each one through select. For example, requested
		/// sequences 1 to 10 with a committed range of 4..7 are reduced to 4, 5, 6 and 7.
		/// </summary>
		private async Task<T[]> GetChangesAsync<T>(string changeLogKey, IEnumerable<int> sortedDistinctSequences,
			int? take, Func<Change, T> select, bool cacheChanges, CancellationToken cancellationToken)
		{
			using (Profiler.Task("GetChangesAsync.Sequences"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				IEnumerable<int> sequences;
				ContentSequenceCalculator contentSequenceCalculator;
				IEnumerable<T> changes;
				SqlChangeLog[] changeLogs;
				using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
				{
					cancellationToken.ThrowIfCancellationRequested();
					changeLogs = await GetChangeLogsAsync(connection, 
						new[] { changeLogKey }, cancellationToken).ConfigureAwait(false);

					var changeLog = changeLogs.SingleOrDefault();
					// An unknown change log key throws InvalidOperationException rather than
					// returning an empty result.
					if (changeLog == null)
						throw new InvalidOperationException("Change log not found: " + changeLogKey);

					//Return empty array if range is null and no assert on changeLog. Used when reading
					//undo change ids when scheduled for deletion.
					if (changeLog.ChangeLog.CommitedRange == null)
						return new T[] { };
					
					// SkipWhile and TakeWhile only clip correctly because the sequences are
					// ascending.
					sequences = sortedDistinctSequences
						.SkipWhile(s => s < changeLog.ChangeLog.CommitedRange.From.Sequence)
						.TakeWhile(s => s <= changeLog.ChangeLog.CommitedRange.To.Sequence);
					contentSequenceCalculator = new ContentSequenceCalculator(changeLog.ContentSize);
					changes = EnumerateChanges(connection, changeLogKey,
						changeLog.ChangeLog.CommitedRange.To.Sequence,
						contentSequenceCalculator, sequences, cacheChanges, cancellationToken)
						.Select(select);
					if (take != null)
						changes = changes.Take(take.Value);
					// EnumerateChanges is lazy and reads through the connection. ToArray must run
					// here, before the connection is disposed at the end of the using block.
					return changes.ToArray();
				}
			}
		}

		/// <summary>
		/// Yields the stored change for each requested sequence, skipping sequences that have none.
		/// For each sequence it checks the change cache first, then the change row covering that
		/// sequence, then that row's content. Sequences must be ascending, because a row is
		/// reloaded only when a sequence passes the current row's last sequence.
		/// </summary>
		private IEnumerable<Change> EnumerateChanges(IDatabaseConnection queryable, string changeLogKey,
			int lastCommitedSequence, ContentSequenceCalculator contentSequenceCalculator,
			IEnumerable<int> sortedDistinctSequences, bool cacheChanges, CancellationToken cancellationToken)
		{
			using (Profiler.Task("EnumerateChanges"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var changeLogContentCache = _changeLogCache.GetOrCreateChangeLogContentCache(changeLogKey);
				var changeLogChangeCache = _changeLogCache.GetOrCreateChangeLogChangeCache(changeLogKey);

				int? lastSequence = null;
				ChangeRow changeRow = null;
				Dictionary<int, Change> contentChanges = null;
				foreach (var sequence in sortedDistinctSequences)
				{
					if (!lastSequence.HasValue || sequence > lastSequence)
					{
						// The calculator gives the last sequence of the content containing this
						// sequence, bounded by the last committed sequence. The change row is
						// stored under exactly that LastSequence.
						lastSequence = contentSequenceCalculator.GetLastContentSequence(sequence,
							lastCommitedSequence);
						changeRow = GetChangeRows(queryable, changeLogKey,
							lastSequence.Value, lastSequence.Value).SingleOrDefault();

						// Each new row invalidates the content loaded for the previous row, so
						// that content is read at most once per row.
						contentChanges = null;
					}

					if (changeRow != null)
					{
						var change = changeLogChangeCache.GetChange(sequence, changeRow.ContentId);
						if (change != null)
						{
							yield return change;
							continue;
						}
						// Loads and indexes the row's content on first need. Missing content gives
						// an empty dictionary, so the sequence is skipped.
						contentChanges = contentChanges ??
						                 GetChanges(queryable, changeLogKey, changeRow.ContentId, changeLogContentCache,
							                 cancellationToken)?.ToDictionary(c => c.ChangeId.Sequence) ??
						                 new Dictionary<int, Change>();

						change = contentChanges.GetValueOrDefault(sequence);
						if (change != null)
						{
							// Only callers that ask for caching add changes to the change cache.
							// Id-only reads leave it untouched.
							if (cacheChanges)
								changeLogChangeCache.Add(changeRow.ContentId, new[] { change });
							yield return change;
						}
					}
				}
			}
		}

		/// <summary>
		/// Lists the existing change log tables with the provider's SQL. The connection is disposed
		/// in finally even if the enumeration throws.
		/// </summary>
		private async Task<string[]> GetChangeLogTablesAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				return connection
					.EnumerateValues(_timelineDatabaseProvider.GetChangeLogTablesSql())
					.Select(r => r[0] as string)
					.ToArray();
			}
			finally
			{
				connection?.Dispose();
			}
		}

		/// <summary>
		/// Yields every integer from from to to, inclusive. When from is greater than to, it yields
		/// nothing.
		/// </summary>
		private static IEnumerable<int> Enumerate(int from, int to)
		{
			for (var current = from; current <= to; current++)
				yield return current;
		}

		/// <summary>
		/// The three tables owned by one change log. Delete and garbage collection treat all three
		/// as belonging to the key, even when no entity source map table was created for it.
		/// </summary>
		private IEnumerable<string> EnumerateChangeLogTableNames(string changeLogKey)
		{
			yield return _timelineDatabaseProvider.GetChangeLogChangeTableName(changeLogKey);
			yield return _timelineDatabaseProvider.GetChangeLogContentTableName(changeLogKey);
			yield return _timelineDatabaseProvider.GetEntitySourceMapTableName(changeLogKey);
		}

		private async Task<TimelineSubscription[]> GetSubscriptionsAsync(DocumentQuery query,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("SqlTimelineDatabase.GetSubscriptions"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
				{
					cancellationToken.ThrowIfCancellationRequested();
					return (await _documentDatabase.GetAsync<TimelineSubscriptionDto>(connection, query,
						cancellationToken).ConfigureAwait(false))
						.Select(t => t.CreateTimelineSubscription())
						.ToArray();
				}
			}
		}

		/// <summary>
		/// Timeline documents are keyed by TimelineKey, with SingleInstanceKey as the document key
		/// and OwnerId stored as the owner string. The timestamp is computed rather than
		/// serialized: a new document gets RandomSequence.CreateNew, and each write of an existing
		/// one stores the next value of the previous timestamp.
		/// </summary>
		private void ConfigureTimelineDatabase()
		{
			_documentDatabase.Configure(
				DocumentConfiguration.Create<TimelineDto>()
					.SetDocumentType("Timeline")
					.SetId(t => t.TimelineKey, false)
					.DisableSequence()
					.SetKey(t => t.SingleInstanceKey, false)
					.DoNotSerialize(t => t.Timestamp)
					.SetComputedOwner(t => t.OwnerId.ToString())
					.DoNotSerialize(t => t.OwnerId)
					.SetComputedTimestamp(t => t.Timestamp,
						t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
					.SetUpdateDocumentMetadata((t, dm) =>
					{
						// Copies stored metadata (id, key, owner, timestamp) back into the DTO
						// after a read or write, since those fields aren't serialized with the
						// document.
						t.TimelineKey = dm.Id;
						t.SingleInstanceKey = dm.Key;
						t.OwnerId = Convert.ToInt32(dm.Owner);
						t.Timestamp = dm.Timestamp;
						return t;
					}));
		}

		/// <summary>
		/// The change log document as the timeline store reads it; the migrator writes it the same way.
		/// </summary>
		public static void ConfigureChangeLogDatabase(SqlDocumentDatabase documentDatabase)
		{
			documentDatabase.Configure(DocumentConfiguration.Create<ChangeLogDto>()
				.SetDocumentType("ChangeLog")
				.SetId(t => t.ChangeLogKey, false)
				.DisableSequence()
				.DoNotSerialize(t => t.Timestamp)
				.SetComputedTimestamp(t => t.Timestamp,
					t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
				.SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
				.SetUpdateDocumentMetadata((t, dm) =>
				{
					// Restores key, timestamp and update time from metadata, since the timestamp
					// isn't part of the serialized document.
					t.ChangeLogKey = dm.Id;
					t.Timestamp = dm.Timestamp;
					t.UpdatedUtcTime = dm.UpdatedUtcTime;
					return t;
				}));
		}

		/// <summary>
		/// Subscriptions are keyed by SubscriptionKey, with a computed document key from GetKey
		/// that GetSubscriptionAsync queries. They use the same computed-timestamp scheme as
		/// timelines.
		/// </summary>
		private void ConfigureTimelineSubscriptionDatabase()
		{
			_documentDatabase.Configure(DocumentConfiguration.Create<TimelineSubscriptionDto>()
				.SetDocumentType("TimelineSubscription")
				.SetId(t => t.SubscriptionKey, false)
				.DisableSequence()
				.SetComputedKey(t => t.GetKey())
				.DoNotSerialize(t => t.Timestamp)
				.SetComputedTimestamp(t => t.Timestamp,
					t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
				.SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
				.SetUpdateDocumentMetadata((t, dm) =>
				{
					t.SubscriptionKey = dm.Id;
					t.UpdatedUtcTime = dm.UpdatedUtcTime;
					t.Timestamp = dm.Timestamp;
					return t;
				}));
		}

		/// <summary>
		/// Device states use the timeline key as their id, one per timeline, which
		/// GetTimelinesAsync and the delete path rely on.
		/// </summary>
		private void ConfigureDeviceUpdateStateDatabase()
		{
			_documentDatabase.Configure(DocumentConfiguration.Create<DeviceUpdateStateDto>()
				.SetDocumentType("DeviceUpdateState")
				.SetId(t => t.TimelineKey, false)
				.DisableSequence());
		}

		/// <summary>
		/// Last-update documents also use the timeline key as their id, so one id query fetches
		/// them alongside the timeline.
		/// </summary>
		private void ConfigureTimelineLastUpdateDatabase()
		{
			_documentDatabase.Configure(DocumentConfiguration.Create<TimelineLastUpdateDto>()
				.SetDocumentType("TimelineLastUpdate")
				.SetId(t => t.TimelineKey, false)
				.SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
				.DisableSequence());
		}

		/// <summary>
		/// History entries are indexed by timeline key and stamped with CreatedUtcTime. Unlike the
		/// other types, the sequence isn't disabled here, and DeleteOldTimelineHistoryEntriesAsync
		/// parses these ids as integers.
		/// </summary>
		private void ConfigureTimelineHistoryDatabase()
		{
			_documentDatabase.Configure(
				DocumentConfiguration.Create<TimelineHistoryEntryDto>()
					.SetDocumentType("TimelineHistory")
					.SetId(t => t.TimelineHistoryEntryId, false)
					.SetIndex(t => t.TimelineKey, false)
					.SetUpdatedUtcTime(t => t.CreatedUtcTime, false));
		}

		/// <summary>
		/// Property ids are computed with FormatId, and the timeline key is the index. Deletes
		/// address a single property by formatted id or all of a timeline's properties by index.
		/// </summary>
		private void ConfigureTimelinePropertyDatabase()
		{
			_documentDatabase.Configure(DocumentConfiguration.Create<TimelinePropertyDto>()
				.SetDocumentType("TimelineProperty")
				.SetComputedId(p => p.FormatId())
				.SetIndex(p => p.TimelineKey, false)
				.SetUpdatedUtcTime(p => p.UpdatedUtcTime, false)
				.SetUpdateDocumentMetadata((p, dm) =>
				{
					// TimelineKey comes back from the index metadata, so it doesn't need to be
					// serialized with the property.
					p.TimelineKey = dm.Index;
					p.UpdatedUtcTime = dm.UpdatedUtcTime;
					return p;
				}));
		}

		/// <summary>
		/// Writes entity source map rows in the caller's transaction. Creates are bulk-inserted
		/// with column order EntityTypeId, EntitySourceId, EntityId, CurrentChangeSequence. Each
		/// update must change exactly one row, otherwise DBConcurrencyException aborts the save.
		/// </summary>
		private async Task UpdateEntitySourceMapAsync(IDatabaseTransaction transaction, string publicChangeLogKey,
			EntitySourceMapEntry[] entitySourceCreates, 
			EntitySourceMapEntry[] entitySourceUpdates,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("CreateEntitySourceMapEntry"))
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (entitySourceCreates != null && entitySourceCreates.Any())
					await transaction.InsertRowsAsync(_timelineDatabaseProvider.EntitySourceMapTable(
							publicChangeLogKey), entitySourceCreates
						.Select(c => DbRow.Create(c.EntityTypeId,
							c.EntitySourceId, c.EntityId, c.CurrentChangeSequence))
						.ToArray(), cancellationToken)
						.ConfigureAwait(false);
			}
			using (Profiler.Task("UpdateEntitySourceMapEntry"))
			{
				// A null update list is treated as empty.
				foreach (var entitySourceMapUpdate in entitySourceUpdates ?? Enumerable.Empty<EntitySourceMapEntry>())
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (await transaction.ExecuteNonQueryAsync(
							_timelineDatabaseProvider.UpdateEntitySourceMapEntrySql(publicChangeLogKey),
							new[]
							{
								DbQueryParameter.Create("EntityTypeId", entitySourceMapUpdate.EntityTypeId),
								DbQueryParameter.Create("EntitySourceId", entitySourceMapUpdate.EntitySourceId),
								DbQueryParameter.Create("CurrentChangeSequence", entitySourceMapUpdate.CurrentChangeSequence)
							},
							cancellationToken
						).ConfigureAwait(false) != 1)
						throw new DBConcurrencyException("Error update entity source map entry " +
							$"{entitySourceMapUpdate.EntityTypeId}, {entitySourceMapUpdate.EntitySourceId}.");
				}
			}
		}
	}
}
