/*
 * Turns each source timesheet from the reader into a target Timesheet by copying its saved view
 * settings. Enums and column lists are flattened to integers and comma-separated strings. Selected
 * timelines are rewritten as target filter strings through the migration info's
 * source-id-to-timeline map, and any that cannot be resolved are dropped.
 */
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using Shared.Storage.Timesheets;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal static class TimesheetMapper
{
  public static Timesheet[] ReadTimesheets(SourceDatabaseReader reader, MigrationInfo migrationInfo, CancellationToken cancellationToken)
  {
    return reader.GetTimesheets(cancellationToken).Select(x => LoadTimesheet(x,migrationInfo)).ToArray();
  }

  private static Timesheet LoadTimesheet(SourceTimeSheet source, MigrationInfo migrationInfo)
  {
    Timesheet timesheet = new Timesheet();
    SourceDateRangeViewSave dateRange = source.DateRangeViewSave;
    // A missing date range gives a DateRangeType of -1 and null From and To.
    SourceDateRangeType? dateRangeType = (dateRange == null) ? (SourceDateRangeType?)null : (SourceDateRangeType?)dateRange.DateRangeType;

    int? rangeType = (int?)dateRangeType;
    timesheet.DateRangeType = rangeType ?? -1;

    timesheet.From = dateRange != null ? dateRange.From.ToString() : null;
    timesheet.To = dateRange != null ? dateRange.To.ToString() : null;

    timesheet.TotalBy = (int)source.TotalByViewSave;
    timesheet.IncludeNotes = source.ColumnsViewSave.IncludeComments;
    timesheet.HideZeroResultColumns = source.ColumnsViewSave.HideZeroResultColumns;
    // Column types are stored as comma-separated integers, so [2, 5] becomes "2,5".
    timesheet.GroupBy = string.Join<int>(",", source.ColumnsViewSave.ColumnTypes);
    // Holds only the filters that resolved, so it can be shorter than the source selection or
    // empty.
    timesheet.DataFromIds = string.Join(",", GetTimelineGroupFilters(source.TimelineSelectViewSave.SelectedTimelines, migrationInfo).ToArray());
    timesheet.EnableRounding = source.RoundViewSave.EnableRounding;
    timesheet.RoundAccuracy = source.RoundViewSave.RoundingPrecision;
    timesheet.RoundType = (int)source.RoundViewSave.RoundingOption;
    timesheet.NeverRoundToZero = source.RoundViewSave.NeverRoundToZero;
    timesheet.Filter = source.Filter;
    // The source flag is inverted because the target stores the opposite choice.
    timesheet.UseDecimalFormat = !source.UseTimeFormat;
    timesheet.Name = source.Name;
    timesheet.NameTranslationKey = source.NameTranslationKey;

    return timesheet;
  }

  private static IEnumerable<string> GetTimelineGroupFilters(string[] filters, MigrationInfo migrationInfo)
  {
    // The "id:name" form is tried before the plain-id form, and filters that neither resolves
    // become null and are removed.
    return filters.Select(filter => {
      string result = null;
      if (TryUseTimelineName(filter, migrationInfo, out result))
        return result;
      if (TryUseTimelineDefinition(filter, migrationInfo, out result))
        return result;
      return null;

    }).Where(filter => filter != null);
  }

  /// <summary>
  /// Needs exactly one colon and an integer id that is in the map. If any mapped timeline already
  /// has the name part as its display name, this returns false. The colon then stops
  /// TryUseTimelineDefinition from parsing it, so the filter is dropped.
  /// </summary>
  private static bool TryUseTimelineName(string filter, MigrationInfo migrationInfo, out string result)
  {
    int id;
    string schemaName;
    result = null;
    if (!filter.Contains(':'))
      return false;
    string[] parts = filter.Split(new char[] { ':' });
    if (parts.Length != 2)
      return false;
    if (!int.TryParse(parts[0], out id))
      return false;
    ViewTimeline viewTimeline;
    if (!migrationInfo.SourceTimelineIdToTargetTimelineMap.TryGetValue(id, out viewTimeline))
      return false;
    schemaName = viewTimeline.SchemaName;
    string timelineName = parts[1];
    result = timelineName;
    if (migrationInfo.SourceTimelineIdToTargetTimelineMap.Values.Any(x => x.DisplayName == timelineName))
      return false;
    // For example, id 5 of schema "ManicTime/Tags" and name "Work" gives "Timeline:ManicTime/Tags/Work".
    result = string.Concat("Timeline:", schemaName, "/", result);
    return true;
  }

  /// <summary>
  /// Takes a bare integer id that is in the map and picks the prefix by schema: Overview uses the
  /// source address, Planner uses the display name, and any other schema uses the timeline key. For
  /// example, a Planner timeline shown as "Week" gives "TimelineName:Week".
  /// </summary>
  private static bool TryUseTimelineDefinition(string filter, MigrationInfo migrationInfo, out string result)
  {
    int id;
    result = null;
    if (!int.TryParse(filter, out id) || !migrationInfo.SourceTimelineIdToTargetTimelineMap.ContainsKey(id))
      return false;

    ViewTimeline viewTimeline = migrationInfo.SourceTimelineIdToTargetTimelineMap[id];
    if (viewTimeline.SchemaName == "Overview")
      result = "TimelineDefinition:" + viewTimeline.SourceAddress;
    else if (viewTimeline.SchemaName == "Planner")
      result = "TimelineName:" + viewTimeline.DisplayName;
    else
      result = "Timeline:" + viewTimeline.TimelineKey;
    return true;
  }
}
