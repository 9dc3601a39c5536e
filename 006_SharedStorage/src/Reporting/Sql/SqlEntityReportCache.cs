/*
 * Caches report timelines with their SQL reports, keyed by each report's timeline publish key.
 * EnsurePopulatedAsync fills it once from a caller-supplied loader; Set, Get and Remove then work
 * on single entries without the lock.
 */
namespace Shared.Storage.Reporting.Sql
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.AsyncHelpers;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Profiling;

    public class SqlEntityReportCache
    {
        private readonly AsyncLock syncRoot = new AsyncLock();

        private readonly ConcurrentDictionary<string, Tuple<ReportTimeline, SqlReport>> _timelineWithReportByTimelinePublishKey =
            new ConcurrentDictionary<string, Tuple<ReportTimeline, SqlReport>>();

        private bool _populated;

        public async Task EnsurePopulatedAsync(Func<CancellationToken, Task<Tuple<ReportTimeline, SqlReport>[]>> getTimelinesWithReportsAsync, CancellationToken cancellationToken)
        {
            // Fast path skips the lock once loading has succeeded.
            if (_populated)
            {
                return;
            }

            using (Profiler.Task("SqlEntityReportCache.Populate"))
            using (await syncRoot.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rechecked under the lock so callers that waited do not load again.
                if (_populated)
                {
                    return;
                }

                var timelinesWithReports = await getTimelinesWithReportsAsync(cancellationToken).ConfigureAwait(false);

                // Pairs missing a timeline or report are skipped; duplicate keys keep the last
                // pair.
                timelinesWithReports.Where(i => i.Item1 != null && i.Item2 != null).Each(i => Set(i.Item2, i.Item1));

                // Set only after loading finishes, so a loader that throws or is cancelled leaves
                // this false and the next call retries.
                _populated = true;
            }
        }

        public Tuple<ReportTimeline, SqlReport> Get(string timelinePublishKey)
        {
            return _timelineWithReportByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);
        }

        public void Set(SqlReport report, ReportTimeline timeline)
        {
            var key = report.Report.TimelinePublishKey;

            // Overwrites any existing entry for the same key.
            _timelineWithReportByTimelinePublishKey[key] = Tuple.Create(timeline, report);
        }

        public void Remove(string timelinePublishKey)
        {
            Tuple<ReportTimeline, SqlReport> _;

            // A missing key is ignored.
            _timelineWithReportByTimelinePublishKey.TryRemove(timelinePublishKey, out _);
        }
    }
}
