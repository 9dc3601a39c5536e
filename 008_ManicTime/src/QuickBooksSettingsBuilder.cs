/*
 * Turns the QuickBooks export settings read from the source database into storage QuickBooks
 * settings by copying each field across unchanged. When the source has no export settings,
 * BuildSettings returns null rather than a default object.
 */
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using Shared.Storage.QuickBooksSettings;

internal class QuickBooksSettingsBuilder
{
  public static QuickBooksSettings BuildSettings(SourceDatabaseReader reader, CancellationToken cancellationToken)
  {
    var qbExport = reader.GetQuickBooksExportSettings(cancellationToken);
    // Callers must handle null here, since no empty settings are created.
    if (qbExport == null)
      return null;

    var settings = new QuickBooksSettings();
    settings.JobItem = qbExport.JobItem;
    settings.JobText = qbExport.JobText;
    settings.EmployeeItem = qbExport.EmployeeItem;
    settings.EmployeeText = qbExport.EmployeeText;
    settings.ServiceItemItem = qbExport.ServiceItemItem;
    settings.ServiceItemText = qbExport.ServiceItemText;
    // The two flags are copied as is, like the item and text pairs.
    settings.IsItemUnderJob = qbExport.IsItemUnderJob;
    settings.PayrollItemItem = qbExport.PayrollItemItem;
    settings.PayrollItemText = qbExport.PayrollItemText;
    settings.NotesItem = qbExport.NotesItem;
    settings.NotesText = qbExport.NotesText;
    settings.BillableItem = qbExport.BillableItem;
    settings.Billable = qbExport.Billable;
    return settings;
  }
}
