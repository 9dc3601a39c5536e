/*
 * Reads group lists and activities from a SQL Server Compact source database as lazily yielded
 * sequences. Each method opens its own connection, checks the cancellation token before querying
 * and again for every row, and builds objects from columns read by position. Group lists are built
 * from two queries: the first gathers tag ids per group into a dictionary before the second
 * streams the activity rows. Because both methods are iterators, the connection and timers stay
 * open until the caller finishes or disposes the enumerator.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using Autofac;
using ManicTime.Client.Shared.Settings;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveManicTimeTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Activity;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActivityFileDatas;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.BlackList;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Computers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ExportedFileDatas;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Groups;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Tags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Users;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceGroupList> ReadGroupListsWithGroupIdBetween(CancellationToken token, int[] ids)
        {
            // Since this is an iterator, the timer covers the whole enumeration, including time
            // the caller spends between rows.
            using (PerformanceTimer.Start("ReadGroupLists", null))
            {
                using (SqlCeConnection connection = OpenSqlConnection(token))
                {
                    token.ThrowIfCancellationRequested();
                    // The ids are ints, so joining them gives a plain numeric IN list, such as
                    // "3,8,12".
                    var noteTagQuery = "select NoteId, TagId, GroupId from ActivityNoteTag as ant inner join Note n on ant.NoteId = n.Id inner join Tag t on ant.TagId = t.Id inner join Activity a on n.Id = a.LocalNoteId WHERE a.GroupId IN (" + string.Join(",", ids) + ")";
                    // Rows are grouped by group id and their tag ids deduplicated, so rows (5,2),
                    // (5,2) and (5,7) as (group, tag) give 5 → [2, 7].
                    Dictionary<int, int[]> noteTagIdsByGroupId = connection.Select(noteTagQuery)
                        .Select(v => new
                        {
                            groupId = (int)v[2],
                            tagId = (int)v[1],
                            noteId = (int)v[0]
                        })
                        .GroupBy(k => k.groupId)
                        .ToDictionary(k => k.Key, v => v.Select(k => k.tagId).Distinct().ToArray());

                    token.ThrowIfCancellationRequested();
                    // The left join keeps activities that have no matching tag.
                    var query = "select a.GroupId, a.*, Name from Activity a left join Tag t on a.LocalTagId = t.Id WHERE a.GroupId IN (" + string.Join(",", ids) + ")";
                    foreach (var o in connection.Select(query))
                    {
                        token.ThrowIfCancellationRequested();
                        // After the leading GroupId, columns are read by position from a.*, so this
                        // depends on the Activity column order: id, Guid, DateTime.
                        yield return new SourceGroupList(
                            (int)o[1],
                            (Guid)o[2],
                            (DateTime)o[3],
                            noteTagIdsByGroupId.GetOrNull((int)o[0])
                        );
                    }
                }
            }
        }

        public IEnumerable<SourceActivity> ReadActivities(CancellationToken token, int groupId)
        {
            using (SqlCeConnection connection = OpenSqlConnection(token))
            {
                token.ThrowIfCancellationRequested();
                // The group id is an int, so it is formatted straight into the filter as a number.
                var query = "select * from Activity" + string.Format(" where GroupId = {0}", groupId);
                // This timer measures only the wait until the first row arrives.
                IDisposable firstRowTimer = PerformanceTimer.Start("ReadActivities", null);
                try
                {
                    foreach (var o in connection.Select(query))
                    {
                        // Clearing the reference after the first row stops the finally block from
                        // disposing the timer a second time.
                        firstRowTimer?.Dispose();
                        firstRowTimer = null;
                        token.ThrowIfCancellationRequested();
                        // Columns 4 to 7 are read as two date and time pairs, each combined into
                        // one value.
                        yield return new SourceActivity(
                            (int)o[0],
                            o[1] as int?,
                            (DateTime)o[2],
                            (DateTime)o[3],
                            CombineDateAndTime(o[4] as DateTime?, o[5] as DateTime?),
                            CombineDateAndTime(o[6] as DateTime?, o[7] as DateTime?),
                            o[8] as int?
                        );
                    }
                }
                finally
                {
                    // This covers a query with no rows and a caller that stops enumerating early.
                    firstRowTimer?.Dispose();
                }
            }
        }
    }
}
