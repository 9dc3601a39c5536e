/*
 * Streams FreshBooks daily per-project time entry documents out of an existing SQL CE database
 * file. It reads the Data column of each row as JSON and turns it into one document per row,
 * lazily. An analytics watcher stays open for the whole enumeration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// This is an iterator, so the cancellation check and the connection open run only when the
        /// caller starts enumerating. The connection stays open until enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> GetAllFreshBooksDailyTimeEntryPerProjectDocument(CancellationToken cancelToken)
        {
            IDisposable watcher = null;

            try
            {
                watcher = Analytics.Analytics.Watch("SourceDatabaseReader.GetAllFreshBooksDailyTimeEntryPerProjectDocument");

                cancelToken.ThrowIfCancellationRequested();

                using (var conn = SqlCeDatabaseCreator.ConnectToExisting(DatabaseFilePath, cancelToken))
                {
                    foreach (var row in conn.ExecuteReader("SELECT Data FROM FreshBooks_DailyTimeEntryPerProject", Array.Empty<KeyValuePair<string, object>>()))
                    {
                        // The cast assumes Data holds text. Each row is deserialized only when the
                        // caller asks for the next item.
                        var document = JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>((string)row[0], JsonSerializerSettingsHelper.User);
                        yield return document;
                    }
                }
            }
            finally
            {
                // The null check covers Watch throwing before assignment. This finally block also
                // runs when the caller stops enumerating early.
                watcher?.Dispose();
            }
        }
    }
}
