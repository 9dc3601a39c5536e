using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.LastActiveTime
{
    /// <summary>
    /// When each user, team or device was first and last active: active computer usage, or, with
    /// tag combinations, the time tagged with (or, inverse, without) them.
    /// </summary>
    public class LastActiveTimeReport
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public LastActiveTimeReport(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            _commonReportingQueries = commonReportingQueries;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken)
        {
            // Each tag combination is looked up by its key hash. Without combinations the ids stay
            // null, and active computer usage is used instead.
            var tagCommonIds = query.ActiveTagCombinations == null
                ? null
                : (await _activityReportDatabase.GetCommonGroupListIdsAsync(query.ActiveTagCombinations.Select(t => new ActivityReportCommonKey((byte)ReportGroupType.Tag, ReportHelper.CreateKeyHash(t))), cancellationToken).ConfigureAwait(false))
                    .Values.ToArray();
            var intervals = await _activityReportDatabase.GetFirstLastActiveTimesAsync(query.ReportQuery.GetTimelinePublishKeys(), tagCommonIds, query.InverseActiveTagCombinations, cancellationToken).ConfigureAwait(false);

            return (await GroupByUnitTimelines.GetAsync(query.GroupBy, query.ReportQuery, _commonReportingQueries, cancellationToken).ConfigureAwait(false))
                .Select(g =>
                {
                    // Timelines with no first or last time are skipped. The group spans the
                    // earliest start and latest end of the rest, or is null when none remain.
                    var found = g.Timelines.Select(t => intervals.GetValueOrDefault(t.TimelinePublishKey)).Where(i => i != null).ToArray();
                    return new GetLastActiveTimeGroup(g.Id, g.Name,
                        found.Any() ? found.Min(i => i.Start) : (DateTime?)null,
                        found.Any() ? found.Max(i => i.End) : (DateTime?)null);
                })
                .ToArray();
        }
    }
}
