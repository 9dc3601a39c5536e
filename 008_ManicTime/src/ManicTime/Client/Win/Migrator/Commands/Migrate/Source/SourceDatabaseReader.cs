/*
 * Reads a password-protected SQL Server Compact database so its contents can be migrated. The
 * constructor builds one connection string, and each public method opens a fresh connection with
 * it through OpenConnection. The settings-style methods read one JSON text from the BackupSettings
 * table by its Name, deserialize it with Newtonsoft.Json, and return null when no such row exists.
 * The collection methods pass their new connection, undisposed, to a matching Read method together
 * with the cancellation token. Every method that queries directly checks the token after opening
 * and before running the query.
 */
using Finkit.ManicTime.Shared.Database;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using Newtonsoft.Json;
using Shared.Storage;
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Built once in the constructor and reused for every connection this reader opens.
        /// </summary>
        private readonly string connectionString;

        public SourceDatabaseReader(string databasePath, string databasePassword)
        {
            // The password is wrapped in double quotes and any quote inside it is doubled, so ab"c
            // becomes "ab""c" and semicolons in it cannot split the string. A null or empty
            // password leaves the text after "Password=" empty.
            connectionString = String.Format("Data Source={0};{1};Password={2}", databasePath, "Persist Security Info=False",
                String.IsNullOrEmpty(databasePassword) ? String.Empty : "\"" + databasePassword.Replace("\"", "\"\"") + "\"");
        }

        /// <summary>
        /// Fetch database settings
        /// </summary>
        public SourceDatabaseSettings GetDatabaseSettings(CancellationToken cancellationToken)
        {
            // The settings are the BackupSettings row named "DatabaseSettings", as the other
            // settings below are read by their Name.
            const string SqlQuery = "SELECT Value FROM BackupSettings WHERE Name = @name";

            // Remains null when ExecuteScalar finds no matching row.
            string value = null;
            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                // Checking after the open means a cancellation requested while the connection was
                // opening stops the work before the query runs.
                cancellationToken.ThrowIfCancellationRequested();
                // The name is bound as a parameter, not concatenated into the SQL.
                value = connection.ExecuteScalar<string>(SqlQuery, new KeyValuePair<string, object>("name", "DatabaseSettings"));
            }

            // A missing row gives null rather than an exception; a present but malformed JSON
            // value would fail in DeserializeObject.
            return value != null ? JsonConvert.DeserializeObject<SourceDatabaseSettings>(value, NoMetadataJson.Settings) : null;
        }

        /// <summary>
        /// Get all timelines
        /// </summary>
        public IEnumerable<SourceTimeline> GetTimelines(CancellationToken cancellationToken)
        {
            // The connection is not wrapped in using here; it is handed as is to ReadTimelines
            // along with the token.
            return ReadTimelines(OpenConnection(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Get folders and all it childs folders for specified timeline 
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int timelineId, CancellationToken cancellationToken)
        {
            // Selects folders by the timeline they belong to; the two overloads below take the
            // folders' ids or keys instead.
            return ReadFolders(OpenConnection(cancellationToken), timelineId, cancellationToken);
        }

        /// <summary>
        /// Get folders and all it childs folders 
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(int[] folderIds, CancellationToken cancellationToken)
        {
            // Each GetFolders and GetGroups overload opens its own connection, so separate calls
            // do not share one.
            return ReadFolders(OpenConnection(cancellationToken), folderIds, cancellationToken);
        }

        /// <summary>
        /// Get folders and all it childs folders 
        /// </summary>
        public IEnumerable<SourceFolder> GetFolders(string[] folderKeys, CancellationToken cancellationToken)
        {
            return ReadFolders(OpenConnection(cancellationToken), folderKeys, cancellationToken);
        }

        /// <summary>
        /// Get groups
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(int[] groupIds, CancellationToken cancellationToken)
        {
            // Groups can be looked up by integer id here or by string key in the next overload.
            return ReadGroups(OpenConnection(cancellationToken), groupIds, cancellationToken);
        }

        /// <summary>
        /// Get groups
        /// </summary>
        public IEnumerable<SourceGroup> GetGroups(string[] groupKeys, CancellationToken cancellationToken)
        {
            return ReadGroups(OpenConnection(cancellationToken), groupKeys, cancellationToken);
        }

        /// <summary>
        /// Get group lists
        /// </summary>
        public IEnumerable<SourceGroupList> GetGroupLists(int[] groupListIds, CancellationToken cancellationToken)
        {
            // Same pattern as the other collection getters: a new connection plus the token go to
            // the Read method.
            return ReadGroupLists(OpenConnection(cancellationToken), groupListIds, cancellationToken);
        }

        /// <summary>
        /// Count activities on specified timeline
        /// </summary>
        public int CountActivities(int timelineId, CancellationToken cancellationToken)
        {
            // Counts only rows whose TimelineId matches, so an unknown timeline id yields 0.
            const string SqlQueryCount = @"SELECT COUNT(*) FROM Activity WHERE TimelineId = @timelineId";

            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // COUNT(*) always returns one row, so the scalar is never absent for this query.
                int count = connection.ExecuteScalar<int>(SqlQueryCount,
                    new KeyValuePair<string, object>("timelineId", timelineId));
                return count;
            }
        }

        /// <summary>
        /// Read and return all activities on specified timeline
        /// </summary>
        public IEnumerable<SourceActivity> GetActivities(int timelineId, CancellationToken cancellationToken)
        {
            // Pairs with CountActivities, which runs the same TimelineId filter but only returns
            // the number of rows.
            return ReadActivities(OpenConnection(cancellationToken), timelineId, cancellationToken);
        }

        /// <summary>
        /// Check that connection can be opened with provided password
        /// </summary>
        public void AssertPassword(CancellationToken cancellationToken)
        {
            // Opening the connection is itself the password check; a failure in OpenConnection
            // reaches the caller and a success closes the connection straight away.
            using (OpenConnection(cancellationToken))
            {
                // Without this check a cancellation would go unnoticed, because the method runs no
                // query.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Get group statistics
        /// </summary>
        public IEnumerable<SourceDbGroupStatistics> GetGroupStatistics(CancellationToken cancellationToken)
        {
            // Each of the statistics getters below opens its own connection and defers all reading
            // to its Read method.
            return ReadGroupStatistics(OpenConnection(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Get top statistics
        /// </summary>
        public IEnumerable<SourceDbTopStatistics> GetTopStatistics(CancellationToken cancellationToken)
        {
            return ReadTopStatistics(OpenConnection(cancellationToken), cancellationToken);
        }

        public IEnumerable<SourceDbGroupStatisticsGroup> GetGroupStatisticsGroup(CancellationToken cancellationToken)
        {
            return ReadGroupStatisticsGroup(OpenConnection(cancellationToken), cancellationToken);
        }

        public IEnumerable<SourceDbStatistics> GetStatistics(CancellationToken cancellationToken)
        {
            return ReadStatistics(OpenConnection(cancellationToken), cancellationToken);
        }
        
        public IEnumerable<SourceDbStatisticsGroup> GetStatisticsGroups(CancellationToken cancellationToken)
        {
            return ReadStatisticsGroups(OpenConnection(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// The return type is written with its full namespace because that namespace is not among
        /// the using directives.
        /// </summary>
        public IEnumerable<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets.SourceTimeSheet> GetTimesheets(CancellationToken cancellationToken)
        {
            return ReadTimesheets(OpenConnection(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Points to all timelines, folders and groups that pinned tag is applied
        /// </summary>
        public IEnumerable<SourceTagShortcut> GetTagShortcuts(CancellationToken cancellationToken)
        {
            // Another connection-per-call getter; the shortcuts come back from ReadTagShortcuts.
            return ReadTagShortcuts(OpenConnection(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Read pinned tags for database
        /// </summary>
        public SourcePinnedTag[] GetPinnedTags(CancellationToken cancellationToken)
        {
            // Same BackupSettings lookup as GetDatabaseSettings, here for the row named
            // "PinnedTags".
            const string SqlQuery = "SELECT Value FROM BackupSettings WHERE Name = @name";

            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var document = connection.ExecuteScalar<string>(SqlQuery, new KeyValuePair<string, object>("name", "PinnedTags"));
                // The JSON becomes a SourcePinnedTagsDocument first, and ToTags then turns that
                // document into the returned array.
                return document != null
                    ? JsonConvert.DeserializeObject<SourcePinnedTagsDocument>(document, NoMetadataJson.Settings).ToTags()
                    : null;
            }
        }
        
        /// <summary>
        /// Reads the "LastActiveTagController" row and returns null when it is missing.
        /// </summary>
        public SourceLastActiveTagController GetLastActiveTagController(CancellationToken cancellationToken)
        {
            const string SqlQuery = "SELECT Value FROM BackupSettings WHERE Name = @name";

            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var document = connection.ExecuteScalar<string>(SqlQuery,
                    new KeyValuePair<string, object>("name", "LastActiveTagController"));
                return document != null
                    ? JsonConvert.DeserializeObject<SourceLastActiveTagController>(document, NoMetadataJson.Settings)
                    : null;
            }
        }
        
        /// <summary>
        /// Reads the "StopwatchTag" row; the only difference from the neighbouring getters is the
        /// Name and the target type.
        /// </summary>
        public SourceLastStopwatchTag GetLastStopwatchTag(CancellationToken cancellationToken)
        {
            const string SqlQuery = "SELECT Value FROM BackupSettings WHERE Name = @name";

            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var document = connection.ExecuteScalar<string>(SqlQuery,
                    new KeyValuePair<string, object>("name", "StopwatchTag"));
                return document != null
                    ? JsonConvert.DeserializeObject<SourceLastStopwatchTag>(document, NoMetadataJson.Settings)
                    : null;
            }
        }
        
        /// <summary>
        /// Reads the "LastTimerDurations" row with the same query, null handling and serializer
        /// settings as the other BackupSettings getters.
        /// </summary>
        public SourceLastTimerDurations GetLastTimerDurations(CancellationToken cancellationToken)
        {
            const string SqlQuery = "SELECT Value FROM BackupSettings WHERE Name = @name";

            using (SqlCeConnection connection = OpenConnection(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var document = connection.ExecuteScalar<string>(SqlQuery,
                    new KeyValuePair<string, object>("name", "LastTimerDurations"));
                return document != null
                    ? JsonConvert.DeserializeObject<SourceLastTimerDurations>(document, NoMetadataJson.Settings)
                    : null;
            }
        }
    }
}
