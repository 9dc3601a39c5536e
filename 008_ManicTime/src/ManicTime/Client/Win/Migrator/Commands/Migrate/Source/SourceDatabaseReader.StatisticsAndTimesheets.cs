/*
 * Streams statistics groups, statistics rows, timesheets and group statistics groups out of the
 * source SQL Server Compact database, yielding one object per result row. Each method opens its
 * own connection to SourceDbSchema.DatabaseFilePath, runs a fixed query and maps the columns by
 * position into a source model object. Because the methods are iterators, no work happens until
 * the caller starts enumerating. Each connection stays open until enumeration finishes or the
 * enumerator is disposed.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    using System.Collections.Generic;
    using System.Data.SqlServerCe;
    using System.Threading;
    using Oblatix.ManicTime.Storage.Tools.Adapters.Dapper;
    using Oblatix.ManicTime.Storage.Tools.ValueConversion;
    using Statistics;
    using Timesheets;

    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Columns are read by position, so the column order of SourceStatisticsGroupQuery.Sql must
        /// match the indexes used below.
        /// </summary>
        public IEnumerable<SourceDbStatisticsGroup> ReadAllStatisticsGroupsFromSourceDb(CancellationToken cancellationToken)
        {
            // Because this is an iterator, the check runs on the first MoveNext and not when the
            // method is called. It stops the read before a connection is opened.
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = SqlCeConnectionFactory.CreateConnection(SourceDbSchema.DatabaseFilePath, cancellationToken))
            {
                // The empty parameter array runs the query without any parameters.
                var sqlReader = connection.Query(SourceStatisticsGroupQuery.Sql, new KeyValuePair<string, object>[] { });

                foreach (var resultRow in sqlReader)
                {
                    // Checking once per row lets a long migration stop between rows. The using
                    // block still disposes the connection while the exception propagates.
                    cancellationToken.ThrowIfCancellationRequested();
                    // A NULL total or data origin becomes 0, so a row whose total column is NULL
                    // yields TotalTime 0. Rating and Comment keep null.
                    yield return new SourceDbStatisticsGroup
                                     {
                                         StatisticsPeriod = resultRow.ReadDateTimeString(0),
                                         Category = resultRow.ReadNullableStringValue(1),
                                         TotalTime = resultRow.ReadNullableInt64Value(2) ?? 0,
                                         Tags = resultRow.ReadDateTimeString(3),
                                         Computer = resultRow.ReadNullableStringValue(4),
                                         DataOrigin = resultRow.ReadNullableInt64Value(5) ?? 0,
                                         Rating = resultRow.ReadNullableInt32Value(7),
                                         Comment = resultRow.ReadNullableStringValue(8),
                                     };
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the groups reader, and also reads the statistics flags and
        /// the row hash as a hex string.
        /// </summary>
        public IEnumerable<SourceDbStatistics> ReadAllStatisticsFromSourceDb(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The connection lives for as long as the enumeration does, so a caller that stops
            // early should dispose the enumerator, as foreach does.
            using (var connection = SqlCeConnectionFactory.CreateConnection(SourceDbSchema.DatabaseFilePath, cancellationToken))
            {
                var sqlReader = connection.Query(SourceStatisticsQuery.Sql, new KeyValuePair<string, object>[] { });

                foreach (var resultRow in sqlReader)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceDbStatistics
                                     {
                                         StatisticsPeriod = resultRow.ReadDateTimeString(0),
                                         Category = resultRow.ReadNullableStringValue(1),
                                         TotalTime = resultRow.ReadNullableInt64Value(2) ?? 0,
                                         Tags = resultRow.ReadDateTimeString(3),
                                         Computer = resultRow.ReadNullableStringValue(4),
                                         DataOrigin = resultRow.ReadNullableInt64Value(5) ?? 0,
                                         StatisticsFlags = resultRow.ReadIntFromString(6),
                                         StatisticsRowHashString = resultRow.ReadHexString(7)
                                     };
                }
            }
        }

        /// <summary>
        /// The token is only passed to the connection factory. Neither this method nor the group
        /// statistics reader below checks it again before or between rows.
        /// </summary>
        public IEnumerable<SourceTimeSheet> ReadAllTimeSheetsFromSourceDb(CancellationToken cancellationToken)
        {
            using (var connection = SqlCeConnectionFactory.CreateConnection(SourceDbSchema.DatabaseFilePath, cancellationToken))
            {
                var sqlReader = connection.Query(SourceTimeSheetsQuery.Sql, new KeyValuePair<string, object>[] { });

                foreach (var resultRow in sqlReader)
                {
                    // A NULL time column becomes 0. The start time, end time and idle flag are
                    // converted from their stored string form.
                    yield return new SourceTimeSheet
                                     {
                                         StartTime = resultRow.ReadDateTimeString(0),
                                         EndTime = resultRow.ReadDateTimeString(1),
                                         Idle = resultRow.ReadBooleanFromString(2),
                                         Time = resultRow.ReadNullableInt64Value(3) ?? 0
                                     };
                }
            }
        }

        /// <summary>
        /// Unlike the other readers, each row carries its own identifier and name. They come from
        /// SourceGroupStatisticsGroupQuery.Sql, whose column order must match the indexes below.
        /// </summary>
        public IEnumerable<SourceDbGroupStatisticsGroup> ReadAllGroupStatisticsGroupsFromSourceDb(CancellationToken cancellationToken)
        {
            using (var connection = SqlCeConnectionFactory.CreateConnection(SourceDbSchema.DatabaseFilePath, cancellationToken))
            {
                var sqlReader = connection.Query(SourceGroupStatisticsGroupQuery.Sql, new KeyValuePair<string, object>[] { });

                foreach (var resultRow in sqlReader)
                {
                    // Id uses the non-nullable reader, while Name, Category and Comment may come
                    // back null. TotalTime and DataOrigin fall back to 0.
                    yield return new SourceDbGroupStatisticsGroup
                                     {
                                         Id = resultRow.ReadInt64Value(0),
                                         Name = resultRow.ReadNullableStringValue(1),
                                         StatisticsPeriod = resultRow.ReadDateTimeString(2),
                                         Category = resultRow.ReadNullableStringValue(3),
                                         TotalTime = resultRow.ReadNullableInt64Value(4) ?? 0,
                                         Tags = resultRow.ReadDateTimeString(5),
                                         DataOrigin = resultRow.ReadNullableInt64Value(6) ?? 0,
                                         Rating = resultRow.ReadNullableInt32Value(7),
                                         Comment = resultRow.ReadNullableStringValue(8),
                                     };
                }
            }
        }
    }
}
