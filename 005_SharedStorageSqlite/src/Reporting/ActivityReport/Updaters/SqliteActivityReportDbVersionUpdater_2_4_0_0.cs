using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport.Updaters
{
    public class SqliteActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
    {
        public SqliteActivityReportDbVersionUpdater_2_4_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
            DeleteTableContentsScript = "delete from Ar_ActivityByHour";
            // Hour span is day difference times 24 plus end hour minus start hour, with the end
            // moved back one second; e.g. 10:15 to 11:30 gives 1, so hours 10 and 11 are inserted,
            // while 10:15 to 11:00 gives 0 and only hour 10 is inserted.
            CreateGetInsertAllSingleHourActivitiesScript =
                // Gets started activities
                "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
                "select ReportId, datetime(strftime('%Y-%m-%dT%H:00:00', StartLocalTime)) as Hour, ActivityId " +
                "from Ar_Activity " +
                "union all " +
                // Gets ended activities
                "select ReportId, datetime(strftime('%Y-%m-%dT%H:00:00', datetime(EndLocalTime, '-1 second'))) as Hour, ActivityId " +
                "from Ar_Activity " +
                "where (julianday(date(EndLocalTime, '-1 second')) - julianday(date(StartLocalTime))) *24 + strftime('%H', datetime(EndLocalTime, '-1 second')) - strftime('%H', StartLocalTime) = 1";
            // Selects only spans above 1, whose remaining hours the insert does not add, paging
            // one report by ActivityId after @LastActivityId.
            CreateGetScript = batchSize =>
                "select StartLocalTime, EndLocalTime, ActivityId " +
                "from Ar_Activity where ReportId=@ReportId " +
                "and ActivityId > @LastActivityId " +
                "and (julianday(date(EndLocalTime, '-1 second')) - julianday(date(StartLocalTime))) *24 + strftime('%H', datetime(EndLocalTime, '-1 second')) - strftime('%H', StartLocalTime) > 1 " +
                $"order by ActivityId limit {batchSize}";
        }
    }
}
