/*
 * Reads group and folder records from a source database for migration, and each method opens its
 * own connection and returns a lazy sequence. Each method follows the same path: enter an error
 * context, connect, check cancellation, build a SELECT with an IN list from the caller's keys,
 * then map each row to a SourceGroup or SourceFolder while checking cancellation again. Because
 * these are iterators, nothing runs until enumeration starts. The connection and error context
 * stay open until enumeration ends or the enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Common.Extensions;
using Finkit.ManicTime.Common.Storage.Dto.Query.AdHoc;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Group;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        #region Public Interface

        #region SourceGroup

        /// <summary>
        /// Ids go into the SQL as integer literals, so they need no escaping. A null array throws
        /// ArgumentNullException only once enumeration begins, after the connection is already
        /// open.
        /// </summary>
        public IEnumerable<SourceGroup> ReadGroupsByIds(CancellationToken cancellationToken, int[] groupIds)
        {
            // This error code tags failures raised while reading; ReadGroupsByNames uses the same
            // code.
            using (ErrorContext.Enter("#SOADG001", null))
            using (var connection = Connect(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For ids {3, 7} the clause becomes IN (3,7). An empty array produces the text IN
                // ().
                var query = @"SELECT
                        groups.UniqueId,
                        groups.GroupKey,
                        groups.Name,
                        groups.Color,
                        groups.Section,
                        groups.SyncKey,
                        groups.SyncUserKey,
                        groups.Deleted,
                        groups.Expanded,
                        groups.ColorAutoAssigned,
                        groups.GroupHiddenAssigned
                 FROM Groups groups
                 WHERE groups.UniqueId IN (" + string.Join(",", groupIds) + ")";

                using (var rows = connection.ExecuteQuery(query).GetEnumerator())
                {
                    while (rows.MoveNext())
                    {
                        var data = rows.Current;

                        // Cancellation is checked before each row is yielded, so it stops the
                        // sequence between rows with OperationCanceledException, not only at the
                        // start.
                        cancellationToken.ThrowIfCancellationRequested();

                        // Values are read by column position, so the order of the SELECT list and
                        // the order of the constructor arguments must be kept in step.
                        yield return new SourceGroup(
                            data[0].ToInt(),
                            data[1].ToNString(),
                            data[2].ToInt(),
                            data[3].ToBool(),
                            data[4].ToBool(),
                            data[5].ToDateTime(),
                            data[6].ToNString(),
                            data[7].ToNString(),
                            data[8].ToGuid(),
                            data[9].ToGuid());
                    }
                }
            }
        }

        public IEnumerable<SourceGroup> ReadGroupsByNames(CancellationToken cancellationToken, string[] groupNames)
        {
            using (ErrorContext.Enter("#SOADG001", null))
            using (var connection = Connect(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each name is wrapped in single quotes with any embedded quotes doubled, so a'b
                // becomes 'a''b'. A null name becomes '' because the null-conditional Replace
                // yields null, which interpolation renders as empty text. It therefore matches
                // only empty names, never SQL NULL.
                var query = @"SELECT
                        groups.UniqueId,
                        groups.GroupKey,
                        groups.Name,
                        groups.Color,
                        groups.Section,
                        groups.SyncKey,
                        groups.SyncUserKey,
                        groups.Deleted,
                        groups.Expanded,
                        groups.ColorAutoAssigned,
                        groups.GroupHiddenAssigned
                 FROM Groups groups
                 WHERE groups.Name IN (" + string.Join(",", groupNames.Select(name => $"'{name?.Replace("'", "''")}'")) + ")";

                using (var rows = connection.ExecuteQuery(query).GetEnumerator())
                {
                    while (rows.MoveNext())
                    {
                        var data = rows.Current;

                        cancellationToken.ThrowIfCancellationRequested();

                        yield return new SourceGroup(
                            data[0].ToInt(),
                            data[1].ToNString(),
                            data[2].ToInt(),
                            data[3].ToBool(),
                            data[4].ToBool(),
                            data[5].ToDateTime(),
                            data[6].ToNString(),
                            data[7].ToNString(),
                            data[8].ToGuid(),
                            data[9].ToGuid());
                    }
                }
            }
        }

        #endregion

        #region Regular

        #region Folders

        /// <summary>
        /// Matches the given strings against FolderId using the same quote doubling as
        /// ReadGroupsByNames, and yields one SourceFolder per matching row.
        /// </summary>
        public IEnumerable<SourceFolder> ReadFolders(CancellationToken cancellationToken, string[] folderNames)
        {
            using (ErrorContext.Enter("#SOFOFXA001", null))
            using (var connection = Connect(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var query = @"SELECT
                        folders.FolderId,
                        folders.Path,
                        folders.Command,
                        folders.Status
                     FROM Folders folders
                     WHERE folders.FolderId IN (" + string.Join(",", folderNames.Select(name => $"'{name?.Replace("'", "''")}'")) + ")";

                using (var rows = connection.ExecuteQuery(query).GetEnumerator())
                {
                    while (rows.MoveNext())
                    {
                        var data = rows.Current;

                        cancellationToken.ThrowIfCancellationRequested();

                        // Each row is projected by position from the four selected columns, so
                        // reordering the SELECT list changes which value reaches each constructor
                        // argument.
                        yield return new SourceFolder(
                            data[0].ToInt(),
                            data[1].ToNString(),
                            data[2].ToInt(),
                            data[3].ToNString());
                    }
                }
            }
        }

        #endregion

        #endregion

        #endregion
    }
}
