/*
 * Holds a report's state before and after one save, where either side but not both may be null.
 */
using System;

namespace Shared.Storage.Reporting
{
    public class ReportSaved
    {
        /// <summary>
        /// The before side wins when present, so both name properties work when only one side
        /// exists.
        /// </summary>
        public string ReportName => ( ReportBeforeSave ?? ReportAfterSave ).ReportName;
        public string TimelinePublishKey => ( ReportBeforeSave ?? ReportAfterSave ).TimelinePublishKey;
        public Report ReportBeforeSave { get; }
        public Report ReportAfterSave { get; }

        public ReportSaved( Report reportBeforeSave, Report reportAfterSave )
        {
            if ( ( reportBeforeSave == null ) && ( reportAfterSave == null ) )
                throw new ArgumentNullException( nameof( reportAfterSave ) );

            ReportBeforeSave = reportBeforeSave;
            ReportAfterSave = reportAfterSave;
        }
    }
}
