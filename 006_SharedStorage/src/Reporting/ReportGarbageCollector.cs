/*
 * Cleans up report data in two passes over the enabled report generators, which are taken from
 * ReportGeneratorRegistry on first use. The first pass deletes a generator's reports whose
 * timeline is gone or now has a different publish key, re-reading the timeline through
 * ITimelineCache before deciding. The second pass lets each generator run its own garbage
 * collection. Errors are logged per generator and do not stop the other generators or the second
 * pass.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
    public class ReportGarbageCollector
    {
        private readonly ITimelineCache _timelineCache;
        private readonly Lazy<IReportGenerator[]> _lazyReportGenerators;

        public ReportGarbageCollector(ReportGeneratorRegistry reportGeneratorRegistry, ITimelineCache timelineCache)
        {
            _timelineCache = timelineCache;
            // Generators are resolved on first use, not at construction; once resolved, the
            // registry's Register throws.
            _lazyReportGenerators = new Lazy<IReportGenerator[]>(reportGeneratorRegistry.GetEnabledReportGenerators);
        }

        public async Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("ReportGarbageCollector.CollectGarbage"))
            {
                await DeleteReportsForDeletedTimelinesAsync(cancellationToken).ConfigureAwait(false);

                await CollectReportGarbageAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteReportsForDeletedTimelinesAsync(CancellationToken cancellationToken)
        {
            foreach (var reportGenerator in _lazyReportGenerators.Value)
            {
                try
                {
                    // ToDictionary throws on duplicate publish keys, here or for timelines; that
                    // exception lands in the catch below and skips this generator.
                    var existingReports = (await reportGenerator.GetReportsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.TimelinePublishKey);
                    var timelineByPublishKey = _timelineCache.Timelines.ToDictionary(t => t.PublishKey);

                    // Only reports whose publish key is missing from the cached timelines are
                    // checked further.
                    foreach (var report in existingReports.Values.Where(r => !timelineByPublishKey.ContainsKey(r.TimelinePublishKey)))
                    {
                        // The timeline is fetched again by key before any delete. Example: if
                        // timeline T now has publish key P2, a report stored under P1 for T is
                        // deleted, and so is a report whose timeline no longer exists.
                        var timeline = await _timelineCache.RefreshTimelineAsync(report.TimelineKey, cancellationToken).ConfigureAwait(false);

                        if (timeline == null || timeline.PublishKey != report.TimelinePublishKey)
                        {
                            await reportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    ApplicationLog.WriteError($"Error checking deleted timelines for report generator '{ReportNames.Get(reportGenerator)}'.");
                }
            }
        }

        private async Task CollectReportGarbageAsync(CancellationToken cancellationToken)
        {
            foreach (var reportGenerator in _lazyReportGenerators.Value)
            {
                try
                {
                    await reportGenerator.CollectGarbageAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    ApplicationLog.WriteError($"Error collecting garbage for report generator '{ReportNames.Get(reportGenerator)}'.");
                }
            }
        }
    }
}
