using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using Shared.Storage.Timesheets;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Maps each source timesheet into the storage model, one output per source row, in source order.
/// </summary>
internal static class TimesheetMapper
{
  public static Timesheet[] ReadTimesheets(SourceDatabaseReader reader, MigrationInfo migrationInfo, CancellationToken cancellationToken)
  {
    return reader.GetTimeSheets(cancellationToken).Select(x => LoadTimesheet(x,migrationInfo)).ToArray();
  }

  private static Timesheet LoadTimesheet(SourceTimeSheet source, MigrationInfo migrationInfo)
  {
    Timesheet timesheet = new Timesheet();
    SourceDateRangeViewSave dateRange = source.SavedView;
    // A missing saved view gives no range type, stored as -1, and null start and end dates.
    SourceDateRangeType? dateRangeType = (dateRange == null) ? (SourceDateRangeType?)null : (SourceDateRangeType?)dateRange.RangeType;

    int? rangeType = (int?)dateRangeType;
    timesheet.SetDateRangeType(rangeType ?? -1);

    timesheet.SetStartDate(dateRange != null ? dateRange.StartDate.ToString() : null);
    timesheet.SetEndDate(dateRange != null ? dateRange.EndDate.ToString() : null);

    timesheet.SetGroupByFilter((int)source.GroupFilter);
    timesheet.SetDayDisplayType(source.MonitoredItems.DayDisplayType);
    timesheet.SetMonitoredItemsMode(source.MonitoredItems.Mode);
    timesheet.SetMonitoredItems(string.Join<int>(",", source.MonitoredItems.Ids));
    // Only resolved filters are joined, so an empty or fully unresolved list yields an empty
    // string.
    timesheet.SetGroupFilters(string.Join(",", GetTimelineGroupFilters(source.Filter.TimelineGroupFilters, migrationInfo).ToArray()));
    timesheet.SetTimeSpanMatchType(source.TimeSpanFilter.MatchType);
    timesheet.SetTimeSpan(source.TimeSpanFilter.TimeSpan);
    timesheet.SetTimeSpanType((int)source.TimeSpanFilter.TimeSpanType);
    timesheet.SetTimeSpanMatchPart(source.TimeSpanFilter.MatchPart);
    timesheet.SetUseTimeRange(source.UseTimeRange);
    timesheet.SetEnabled(!source.Enabled);
    timesheet.SetName(source.Name);
    timesheet.SetOrder(source.Order);
    timesheet.SetIsDeleted(false);

    return timesheet;
  }

  private static IEnumerable<string> GetTimelineGroupFilters(string[] filters, MigrationInfo migrationInfo)
  {
    // Each filter tries the "id:name" form first, then a bare timeline id. Filters matching
    // neither become null and are dropped, so the output can be shorter than the input.
    return filters.Select(filter => {
      string result = null;
      if (TryUseTimelineName(filter, migrationInfo, out result))
        return result;
      if (TryUseTimelineDefinition(filter, migrationInfo, out result))
        return result;
      return null;

    }).Where(filter => filter != null);
  }

  private static bool TryUseTimelineName(string filter, MigrationInfo migrationInfo, out string result)
  {
    int id;
    string labelPath;
    result = null;
    if (!filter.Contains(':'))
      return false;
    // Exactly one colon is required, so "5:Work" is accepted while "5:a:b" is rejected.
    string[] parts = filter.Split(new char[] { ':' });
    if (parts.Length != 2)
      return false;
    if (!int.TryParse(parts[0], out id))
      return false;
    if (!migrationInfo.Classification.TryGetLabelPath(id, out labelPath))
      return false;
    string timelineName = parts[1];
    result = timelineName;
    // When a migrated timeline already has this name, report no match so the filter falls through
    // to the id lookup, which resets result.
    if (migrationInfo.Timelines.Values.Any(x => x.Name == timelineName))
      return false;
    // For example, id 5 with label path "Projects" and name "Work" gives "Timeline:Projects/Work".
    result = string.Concat("Timeline:", labelPath, "/", result);
    return true;
  }

  private static bool TryUseTimelineDefinition(string filter, MigrationInfo migrationInfo, out string result)
  {
    int id;
    result = null;
    if (!int.TryParse(filter, out id) || !migrationInfo.Timelines.ContainsKey(id))
      return false;

    ViewTimeline viewTimeline = migrationInfo.Timelines[id];
    // The prefix depends on the timeline type: overview timelines are referenced by definition,
    // planner timelines by name, and all others by key.
    if (viewTimeline.TimelineType == "Overview")
      result = "TimelineDefinition:" + viewTimeline.Definition;
    else if (viewTimeline.TimelineType == "Planner")
      result = "TimelineName:" + viewTimeline.Name;
    else
      result = "Timeline:" + viewTimeline.Key;
    return true;
  }
}
