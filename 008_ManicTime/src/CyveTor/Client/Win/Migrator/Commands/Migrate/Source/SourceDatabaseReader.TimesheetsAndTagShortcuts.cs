/*
 * Reads timesheets and tag shortcuts from the source database, where each is stored as JSON in a
 * Data column, and deserializes them lazily with the shared source JSON settings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public partial class SourceDatabaseReader
	{
		/// <summary>
		/// As an iterator, the profiler scope and connection open only when enumeration starts, and
		/// stay open until it finishes or the enumerator is disposed.
		/// </summary>
		public IEnumerable<SourceTimeSheet> GetTimeSheets(CancellationToken cancellationToken)
		{
			using (IDisposable disposable = Profiler.Start(nameof(GetTimeSheets), null))
			using (var connection = this.OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Keeps snapshots with no well-known id, plus the Main and Inbox ones, and skips
				// every other well-known snapshot.
				var sql = @"
					SELECT
						Data
					FROM TimeSheetsSnapshotState
					WHERE (WellKnownId IS NULL) OR (WellKnownId IN ('Main', 'Inbox'))";
				foreach (var row in connection.Query(sql))
				{
					yield return JsonConvert.DeserializeObject<SourceTimeSheet>(row[0].ToValueOrDefault<string>(null), SourceJsonSettings.Get());
				}
			}
		}

		public IEnumerable<SourceTagShortcut> GetTagShortcuts(CancellationToken cancellationToken)
		{
			using (IDisposable transaction = Profiler.Start(nameof(GetTagShortcuts), null))
			using (var connection = this.OpenConnection(cancellationToken))
			{
				// Cancellation is checked once before the query runs, not for each row.
				cancellationToken.ThrowIfCancellationRequested();
				var sql = @"
					SELECT
						Data
					FROM TagShortcutStates";
				foreach (var row in connection.Query(sql))
				{
					yield return JsonConvert.DeserializeObject<SourceTagShortcut>(row[0].ToValueOrDefault<string>(null), SourceJsonSettings.Get());
				}
			}
		}
	}
}
