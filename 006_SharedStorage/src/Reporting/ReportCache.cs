/*
 * Keeps an in-memory set of reports keyed by TimelinePublishKey and versioned by each report's
 * Timestamp, and sends a ReportCacheUpdated notification for each change the cache manager
 * reports. Changes arrive two ways. RefreshCacheIfStaleAsync reloads all reports from
 * ReportService when the list is older than a given age. ReportSaved events, observed on the task
 * pool, update single entries. Both paths use the same lock around the cache manager and raise
 * notifications while holding it, and Dispose ends the ReportSaved subscription.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Caching;

namespace Shared.Storage.Reporting {
    /// <summary>
    /// Caches reports and updates the cache when reports are saved.
    /// </summary>
    public class ReportCache : IDisposable
    {
        private readonly object _syncRoot = new object();
        private readonly TimestampedValueCacheManager<string, Report> _cacheManager;
        private readonly IObserver<ReportCacheUpdated> _reportCacheUpdatedObserver;
        private readonly ReportService _reportService;
        private readonly IDisposable _reportSavedSubscription;

        public Report[] Reports
        {
            get
            {
                lock (_syncRoot)
                {
                    return _cacheManager.Values;
                }
            }
        }

        public ReportCache(IObserver<ReportCacheUpdated> reportCacheUpdatedObserver, IObservable<ReportSaved> reportSavedObservable, ReportService reportService)
        {
            // Reports are keyed by TimelinePublishKey and compared by Timestamp; the timestamp
            // selector accepts a null report.
            _cacheManager = new TimestampedValueCacheManager<string, Report>(report => report?.Timestamp, report => report.TimelinePublishKey);
            _reportCacheUpdatedObserver = reportCacheUpdatedObserver;
            _reportService = reportService;

            _reportSavedSubscription = reportSavedObservable
                .ObserveOn(Schedulers.TaskPool)
                .Subscribe(OnReportSaved);
        }

        /// <summary>
        /// The service call runs outside the lock, so a slow fetch does not hold up readers or
        /// saved events. The snapshot taken before the fetch is handed to UpdateList along with the
        /// fetched list.
        /// </summary>
        public async Task<Report[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ReportCache.RefreshCacheIfStale"))
            {
                Report[] cachedBefore;
                lock (_syncRoot)
                {
                    if (!_cacheManager.IsListStale(maxAge))
                    {
                        // Reports takes the same lock again, which works because C# locks are
                        // re-entrant for the thread that owns them.
                        return Reports;
                    }

                    cachedBefore = Reports;
                }

                var newReports = await _reportService.GetReportsAsync(cancellationToken);

                lock (_syncRoot)
                {
                    var cacheUpdates = _cacheManager.UpdateList(cachedBefore, newReports);

                    foreach (var cacheUpdate in cacheUpdates)
                    {
                        _reportCacheUpdatedObserver.OnNext(new ReportCacheUpdated(cacheUpdate.Key, cacheUpdate.Value));
                    }

                    return Reports;
                }
            }
        }

        private void OnReportSaved(ReportSaved @event)
        {
            lock (_syncRoot)
            {
                var updated = _cacheManager.Update(@event.TimelinePublishKey, @event.ReportAfterSave);

                // A notification is sent only when Update returns a non-null result.
                if (updated != null)
                {
                    _reportCacheUpdatedObserver.OnNext(new ReportCacheUpdated(@event.TimelinePublishKey, @event.ReportAfterSave));
                }
            }
        }

        public void Dispose()
        {
            _reportSavedSubscription?.Dispose();
        }
    }
}
