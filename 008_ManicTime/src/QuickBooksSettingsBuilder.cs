using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using Shared.Storage.QuickBooksSettings;

/// <summary>
/// Maps the export-to-accounting settings read from the old database onto the new storage type,
/// field by field.
/// </summary>
internal class QuickBooksSettingsBuilder
{
  public static QuickBooksSettings BuildSettings(SourceDatabaseReader reader, CancellationToken cancellationToken)
  {
    var qbExport = reader.GetQuickBooksSettings(cancellationToken);
    // No stored settings yields null rather than an empty settings object, so callers must handle
    // null.
    if (qbExport == null)
      return null;

    var settings = new QuickBooksSettings();
    settings.DuplicateDiscoveryTimestamp = qbExport.DuplicateDiscoveryTimestamp;
    // The target property name is spelled differently from the source one; both must stay as they
    // are to bind.
    settings.DuplicateIngnoredBatchesJson = qbExport.DuplicateIgnoredBatchesJson;
    settings.SkipSendingForInterruptionsUnder = qbExport.SkipSendingForInterruptionsUnder;
    settings.DontGroupTrackingActivities = qbExport.DontGroupTrackingActivities;
    settings.ExportStoppedTrackingBetweenWork = qbExport.ExportStoppedTrackingBetweenWork;
    settings.MergedActivitiesJson = qbExport.MergedActivitiesJson;
    settings.SyncExportData = qbExport.SyncExportData;
    settings.SelectedActivityGroupNames = qbExport.SelectedActivityGroupNames;
    settings.QBServiceInfoJson = qbExport.QBServiceInfoJson;
    settings.CheckedActivityGroupsJson = qbExport.CheckedActivityGroupsJson;
    settings.IsVisibleDurationJson = qbExport.IsVisibleDurationJson;
    settings.TotalDurationJson = qbExport.TotalDurationJson;
    return settings;
  }
}
