/*
 * Reads summary statistics from the source database's ActiveTag table, and each method yields one
 * typed record per result row. The three methods follow the same pattern: a profiler scope, a
 * connection of their own, a fixed SQL query and a per-row mapping through the converters. They
 * are iterators, so nothing runs until the result is enumerated.
 */
using System.Collections.Generic;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using Shared.Storage;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source;

public partial class SourceDatabaseReader
{


    /// <summary>
    /// Yields one SourceDbTopStatistics per ActiveTag row, so an empty table yields nothing.
    /// </summary>
    public IEnumerable<SourceDbTopStatistics> GetGlobalTopStatistics(CancellationToken cancellationToken)
    {
        // Because the method is an iterator, this check runs on the first MoveNext, not when the
        // method is called.
        cancellationToken.ThrowIfCancellationRequested();
        // The profiler scope and connection stay open for the whole enumeration; ending a foreach
        // early disposes the enumerator, which closes both.
        using (Profiler.Start("Reading statistics", null))
        using (var connection = CreateConnection(cancellationToken))
        {
            var sql = @"
                select 
                    AT.[StartDate], AT.[EndDate]
                from 
                    ActiveTag as AT
                ";

            foreach (var row in CommandBuilder.ExecuteRows(connection, sql))
            {
                // Checking on each row lets a long read stop between rows.
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceDbTopStatistics
                {
                    Version = ValueConverter.Convert(row[0]),
                    DatabaseSize = ValueConverter.Convert(row[1]),
                    CyveTorVersion = NullableValueConverter.Convert(row[2], null),
                    StartDate = DateConverter.Convert(row[3])
                };
            }
        }
    }


    /// <summary>
    /// With no GROUP BY, the aggregate query returns exactly one row even on an empty table; there
    /// MIN and MAX are null and COUNT is 0.
    /// </summary>
    public IEnumerable<SourceDbGroupStatisticsGroup> GetGlobalGroupStatisticsGroup(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (Profiler.Start("Reading statistics groups", null))
        using (var connection = CreateConnection(cancellationToken))
        {
            var sql = @"
                SELECT 
                    MIN(AT.[StartDate]) AS MinActiveTagStartDate, 
                    MAX(AT.[EndDate]) AS MaxActiveTagEndDate, 
                    COUNT(AT.[EndDate]) AS RowCount
                    FROM ActiveTag as AT
                ";

            foreach (var row in CommandBuilder.ExecuteRows(connection, sql))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Columns are 0 = earliest start, 1 = latest end, 2 = count; both
                // LastActiveTagTags and EndDate take column 1.
                yield return new SourceDbGroupStatisticsGroup
                {
                    RowCount = ValueConverter.Convert(row[2]),
                    LastActiveTagTags = ValueConverter.Convert(row[1]),
                    StartDate = DateConverter.Convert(row[0]),
                    EndDate = DateConverter.Convert(row[1])
                };
            }
        }
    }


    /// <summary>
    /// Yields one record per distinct (HidesReason, HidesSource) pair; an empty table yields none.
    /// </summary>
    public IEnumerable<SourceDbGroupStatistics> GetGlobalGroupStatistics(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (Profiler.Start("Reading statistics", null))
        using (var connection = CreateConnection(cancellationToken))
        {
            var sql = @"
                    SELECT 
                        MIN(AT.[StartDate]) AS MinActiveTagStartDate, 
                        MAX(AT.[EndDate]) AS MaxActiveTagEndDate, 
                        AT.[HidesReason], 
                        AT.[HidesSource],
                        COUNT(AT.[EndDate]) AS RowCount
                    FROM ActiveTag as AT
                    GROUP BY AT.HidesReason, AT.HidesSource
                    ";

            foreach (var row in CommandBuilder.ExecuteRows(connection, sql))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only column 0 (earliest start in the group) and column 2 (HidesReason) are read
                // here.
                yield return new SourceDbGroupStatistics
                {
                    Time = ValueConverter.Convert(row[0]),
                    Key = NullableValueConverter.Convert(row[2], null)
                };
            }
        }
    }
}
