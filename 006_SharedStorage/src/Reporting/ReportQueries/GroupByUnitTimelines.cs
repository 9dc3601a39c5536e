using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// The rows of a report grouped by unit, each with the timelines it stands for.
    /// </summary>
    public static class GroupByUnitTimelines
    {
        public static async Task<(string Id, string Name, CommonReportTimeline[] Timelines)[]> GetAsync(GroupByUnit groupBy, CommonReportQuery reportQuery,
            CommonReportingQueries commonReportingQueries, CancellationToken cancellationToken)
        {
            switch (groupBy)
            {
                case GroupByUnit.Total:
                    // Total always gives a single row, even when there are no timelines.
                    return new[] { ("All", "All", reportQuery.Timelines) };
                case GroupByUnit.Users:
                    return commonReportingQueries.GetUsers(reportQuery.Timelines)
                        .Select(u => (u.UserId.ToString(), u.DisplayName, reportQuery.Timelines.Where(t => t.Owner.UserId == u.UserId).ToArray()))
                        .ToArray();
                case GroupByUnit.Teams:
                    // Timelines already grouped by team on the query are reused; only otherwise
                    // are they loaded.
                    return (reportQuery.TimelinesByTeam ?? await commonReportingQueries.GetTimelinesByTeamAsync(reportQuery.Timelines, cancellationToken).ConfigureAwait(false))
                        .Select(kv => (kv.Key.TeamId.ToString(), kv.Key.Name, kv.Value))
                        .ToArray();
                // Any other unit groups by device, with the device name used as both Id and Name.
                default:
                    return (await commonReportingQueries.GetDevicesAsync(reportQuery.Timelines, cancellationToken).ConfigureAwait(false))
                        .Select(d => (d.DeviceName, d.DeviceName, d.Timelines))
                        .ToArray();
            }
        }
    }
}
