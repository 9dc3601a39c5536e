/*
 * Stores device environments as documents in the timeline document database, keeps a timestamped
 * cache in front of them and publishes every create, update or delete to subscribers. Each write
 * for an environment id runs under a per-id async lock. Under that lock it reads the current
 * record, decides whether a write is needed, writes, and refreshes the cache. After the lock is
 * released it pushes a before/after event. Reads first fetch only ids and timestamps, reuse cached
 * records that are still current, and load the rest from storage in batches.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;


namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentDatabase
    {
        private readonly DocumentDatabase _timelineDocumentDatabase;
        /// <summary>
        /// Keyed by environment id; each entry carries the record and an age that the read path
        /// compares with the duration of the timestamp query.
        /// </summary>
        private readonly TimestampedDocumentWithAgeCache<TimelineEnvironment> _timelineEnvironmentCache;

        public TimelineEnvironmentDatabase(
            TimelineDocumentDatabase timelineDocumentDatabase,
            TimestampedDocumentWithAgeCache<TimelineEnvironment> timelineEnvironmentCache)
        {
            _timelineDocumentDatabase = timelineDocumentDatabase;
            _timelineEnvironmentCache = timelineEnvironmentCache;

            // Maps the document type. The environment id becomes the document id and is left out
            // of the serialized body. The timestamp is not serialized either; each new one is made
            // by parsing the previous value and taking its Next. The metadata callback copies the
            // stored id, update time and timestamp back onto each document the database returns.
            _timelineDocumentDatabase.Configure(DocumentConfiguration.Create<TimelineEnvironmentDocument>()
                .SetDocumentType("TimelineEnvironment")
                .SetComputedId(te => te.Environment.EnvironmentId)
                .DisableSequence()
                .SetUpdatedUtcTime(te => te.UpdatedUtcTime)
                .SetComputedTimestamp(t => t.Timestamp, t2 => RandomSequence.Parse(t2).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .DoNotSerialize(te => te.Environment.EnvironmentId)
                .SetUpdateDocumentMetadata((te, dm) =>
                {
                    te.UpdatedUtcTime = dm.UpdatedUtcTime;
                    te.Timestamp = dm.Timestamp;
                    te.Environment.EnvironmentId = dm.Id;
                    return te;
                })
            );
        }

        /// <summary>
        /// Locks are taken per environment id, so writes to different environments do not wait for
        /// each other.
        /// </summary>
        private readonly Finkit.ManicTime.Shared.AsyncHelpers.AsyncLockWithKey _lock = new Finkit.ManicTime.Shared.AsyncHelpers.AsyncLockWithKey(false);
        /// <summary>
        /// Receives one event per completed write or delete; events are raised after the per-id
        /// lock is released, so subscribers run without holding it.
        /// </summary>
        private readonly System.Reactive.Subjects.Subject<TimelineEnvironmentSaved> _savedSubject = new System.Reactive.Subjects.Subject<TimelineEnvironmentSaved>();

        public IObservable<TimelineEnvironmentSaved> Observe()
        {
            return _savedSubject;
        }

        /// <summary>
        /// Creates or updates the environment part of a record and returns the stored result. It
        /// returns null for a null environment or id and throws when KeyValidator rejects the id.
        /// When the stored environment already has the same keys and values, it returns the
        /// existing record with no write and no event, unless forceUpdate is set.
        /// </summary>
        public async Task<TimelineEnvironment> CreateOrUpdateSystemEnvironmentAsync(
            SystemEnvironment environment, 
            CancellationToken cancellationToken,
            bool forceUpdate = false)
        {
            using (Profiler.Task($"{nameof(TimelineEnvironmentDatabase)}.{nameof(CreateOrUpdateSystemEnvironmentAsync)}"))
            {
                if (environment?.EnvironmentId == null)
                {
                    return null;
                }

                if (!KeyValidator.IsValid(environment.EnvironmentId))
                {
                    throw new ArgumentException("Invalid environmentId format.");
                }

                TimelineEnvironment timelineEnvironmentBeforeSave;
                TimelineEnvironment result;

                // The read, compare and write must happen under the lock; without it two callers
                // could both see no record and both try to create it.
                using (await _lock.LockAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false))
                {
                    timelineEnvironmentBeforeSave = await GetAsync(environment.EnvironmentId, cancellationToken)
                        .ConfigureAwait(false);

                    if (!forceUpdate)
                    {
                        // A missing record compares unequal to any non-null environment, so the
                        // first save for an id always goes on to create it.
                        if (EnvironmentsEqual(timelineEnvironmentBeforeSave?.Environment, environment))
                        {
                            return timelineEnvironmentBeforeSave;
                        }
                    }

                    if (timelineEnvironmentBeforeSave == null)
                    {
                        // Display name, update time and timestamp start empty; result is rebuilt
                        // from the returned document so it carries the values the database stored.
                        result = new TimelineEnvironment(environment, null, DateTime.MinValue, null);
                        var createdDocument = await _timelineDocumentDatabase
                            .CreateAsync(TimelineEnvironmentDocument.CreateFrom(result), cancellationToken)
                            .ConfigureAwait(false);
                        result = createdDocument.CreateTimelineEnvironment();
                    }
                    else
                    {
                        // WithEnvironment keeps the existing display name, update time and
                        // timestamp, so only the environment values are replaced.
                        var updatedDocument = await _timelineDocumentDatabase.UpdateAsync(
                            TimelineEnvironmentDocument.CreateFrom(timelineEnvironmentBeforeSave.WithEnvironment(environment)), cancellationToken)
                            .ConfigureAwait(false);
                        result = updatedDocument.CreateTimelineEnvironment();
                    }

                    // The cache is refreshed with age zero while the lock is still held, so it
                    // holds the new record before another writer for this id can proceed.
                    _timelineEnvironmentCache.Update(result, TimeSpan.Zero);
                }

                // Before is null on creation, which lets subscribers tell a new record from an
                // update.
                _savedSubject.OnNext(new TimelineEnvironmentSaved(timelineEnvironmentBeforeSave, result));
                return result;
            }
        }
        
        /// <summary>
        /// Sets only the display name. For an unknown id it creates a record whose environment
        /// holds nothing but that id. For a known id that already has the same name, it returns the
        /// existing record with no write and no event.
        /// </summary>
        public async Task<TimelineEnvironment> CreateOrUpdateDeviceDisplayNameAsync(
            string environmentId,
            string deviceDisplayName,
            CancellationToken cancellationToken)
        {
            if (environmentId == null)
            {
                throw new ArgumentNullException(nameof(environmentId));
            }
            
            TimelineEnvironment timelineEnvironmentBeforeSave;
            TimelineEnvironment result;

            using (await _lock.LockAsync(environmentId, cancellationToken).ConfigureAwait(false))
            {
                timelineEnvironmentBeforeSave = await GetAsync(environmentId, cancellationToken)
                    .ConfigureAwait(false);

                if (timelineEnvironmentBeforeSave == null)
                {
                    result = new TimelineEnvironment(new SystemEnvironment
                    {
                        EnvironmentId = environmentId
                    }, deviceDisplayName, DateTime.MinValue, null);
                    result = (await _timelineDocumentDatabase  
                        .CreateAsync(TimelineEnvironmentDocument.CreateFrom(result), cancellationToken)
                        .ConfigureAwait(false)).CreateTimelineEnvironment();
                }
                else
                {
                    if (timelineEnvironmentBeforeSave.DeviceDisplayName == deviceDisplayName)
                    {
                        return timelineEnvironmentBeforeSave;
                    }
                    
                    result = (await _timelineDocumentDatabase
                        .UpdateAsync(TimelineEnvironmentDocument.CreateFrom(timelineEnvironmentBeforeSave.WithDeviceDisplayName(deviceDisplayName)), cancellationToken)
                        .ConfigureAwait(false)).CreateTimelineEnvironment();
                }
                
                _timelineEnvironmentCache.Update(result, TimeSpan.Zero);
            }

            _savedSubject.OnNext(new TimelineEnvironmentSaved(timelineEnvironmentBeforeSave, result));
            return result;
        }

        /// <summary>
        /// A null id means DoGetAsync applies no id filter, so every stored environment is
        /// returned.
        /// </summary>
        public Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken)
        {
            return DoGetAsync(null, cancellationToken);
        }

        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            // SingleOrDefault yields null when the id is not stored.
            return (await DoGetAsync(environmentId, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        /// <summary>
        /// Deletes only while the stored timestamp still equals the given one. A missing record, or
        /// a delete count other than 1, raises DBConcurrencyException; for example, the count is 0
        /// when another write changed the timestamp first. In those cases the cache entry and
        /// subscribers are left untouched.
        /// </summary>
        public async Task DeleteAsync(string environmentId, string timestamp, CancellationToken cancellationToken)
        {
            TimelineEnvironment timelineEnvironment;

            using (await _lock.LockAsync(environmentId, cancellationToken).ConfigureAwait(false))
            {
                timelineEnvironment = await GetAsync(environmentId, cancellationToken).ConfigureAwait(false);

                if (timelineEnvironment == null)
                {
                    throw new DBConcurrencyException();
                }

                if (await _timelineDocumentDatabase.DeleteAsync<TimelineEnvironmentDocument>(
                        DocumentQuery.All.WithIds(environmentId).WithTimestamp(timestamp), cancellationToken)
                    .ConfigureAwait(false) != 1)
                {
                    throw new DBConcurrencyException();
                }

                _timelineEnvironmentCache.Delete(environmentId, TimeSpan.Zero);
            }

            // After is null, which lets subscribers recognize a deletion.
            _savedSubject.OnNext(new TimelineEnvironmentSaved(timelineEnvironment, null));
        }

        private async Task<TimelineEnvironment[]> DoGetAsync(string environmentId, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(TimelineEnvironmentDatabase)}.{nameof(GetAsync)}"))
            {
                if (environmentId != null)
                {
                    Profiler.Info("EnvironmentId", environmentId);
                }

                var query = DocumentQuery.All;
                if (environmentId != null)
                {
                    query = query.WithIds(environmentId);
                }

                // Times the timestamp query; the filter below uses that duration as a freshness
                // window for cache entries.
                var metadataAgeStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var timestamps = await _timelineDocumentDatabase
                    .GetTimestampsAsync<TimelineEnvironmentDocument>(query, cancellationToken)
                    .ConfigureAwait(false);
                var metadataAge = metadataAgeStopwatch.Elapsed;

                // An id is served from cache when its cached timestamp equals the stored one
                // (ignoring case), or when the entry's Age is shorter than the timestamp query
                // took. For example, a 40 ms query reuses an entry aged 5 ms even if the
                // timestamps differ. Ids with no cache entry fail both tests, because comparisons
                // against null are false.
                var result = timestamps
                    .Select(t => new
                    {
                        Timestamp = t.Timestamp,
                        CachedEntry = _timelineEnvironmentCache.GetEntry(t.Id)
                    })
                    .Where(x => x.Timestamp.Equals(x.CachedEntry?.Document.Timestamp.Format(), StringComparison.OrdinalIgnoreCase) || x.CachedEntry?.Age < metadataAge)
                    .ToDictionary(x => x.CachedEntry.Document.Environment.EnvironmentId, x => x.CachedEntry.Document);

                // Ids that could not be served from cache are loaded in batches of 100, which
                // bounds the id list of each query.
                var notCachedIds = timestamps.Where(t => !result.ContainsKey(t.Id)).Select(t => t.Id).ToArray();
                if (notCachedIds.Any())
                {
                    using (Profiler.Task("GetNotCachedTimelineEnvironments"))
                    {
                        foreach (var batch in notCachedIds.Batch(100))
                        {
                            query = DocumentQuery.All.WithIds(batch);
                            // Each loaded record is cached with the time spent on its batch as its
                            // initial age.
                            var timelineEnvironmentAgeStopwatch = System.Diagnostics.Stopwatch.StartNew();
                            (await _timelineDocumentDatabase
                                    .GetAsync<TimelineEnvironmentDocument>(query, cancellationToken).ConfigureAwait(false))
                                .Select(te => te.CreateTimelineEnvironment())
                                .ToArray()
                                .Each(te =>
                                {
                                    result.Add(te.Environment.EnvironmentId, te);
                                    _timelineEnvironmentCache.Update(te, timelineEnvironmentAgeStopwatch.Elapsed);
                                });
                        }
                    }
                }

                return result.Values.ToArray();
            }
        }

        /// <summary>
        /// Null equals only null. Otherwise the key sets must match in any order and each value
        /// must compare equal with ==. For example, {a:1} vs {a:1,b:2} fails on keys, and {a:1} vs
        /// {a:2} fails on values.
        /// </summary>
        public static bool EnvironmentsEqual(SystemEnvironment env1, SystemEnvironment env2)
        {
            if (env1 == null && env2 == null)
            {
                return true;
            }

            if (env1 == null || env2 == null)
            {
                return false;
            }
            
            return env1.Keys.IsEquivalentTo(env2.Keys) && env1.All(kv => kv.Value == env2[kv.Key]);
        }
    }
}
