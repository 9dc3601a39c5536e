/*
 * Reads stored FreshBooks documents, timeline shares, server documents and server entries from the
 * source database as lazy sequences. Each method is an iterator, so it opens its own connection
 * from GetConnection and starts an OperationTimer only once enumeration begins. Each row becomes
 * one object as it is consumed. The connection and timer are disposed when enumeration ends or the
 * enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using Finkit.ManicTime.Common;
using Oblatix.ManicTime.Storage;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using Newtonsoft.Json;
using Shared.Storage.Sqlite;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
	public partial class SourceDatabaseReader
	{
		public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> GetFreshBooksDailyTimeEntryPerProjectDocument(CancellationToken cancellationToken)
		{
			// Because of yield return, this check runs on the first MoveNext, not when the method
			// is called. It is the only cancellation check made in the method itself.
			cancellationToken.ThrowIfCancellationRequested();
			using var timer = OperationTimer.Start("Reading FreshBooks documents", null);
			using var connection = GetConnection(cancellationToken);

			foreach (var data in connection.Query("SELECT Document FROM freshBooksDailyTimeEntryPerProjectDocument"))
			{
				// Each row's Document column holds JSON that is deserialized into one document per
				// row.
				yield return JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>((string) data[0]);
			}
		}

		public IEnumerable<SourceTimelineShare> GetTimelineShares(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var timer = OperationTimer.Start("Reading timeline shares", null);
			using var connection = GetConnection(cancellationToken);

			foreach (var data in connection.Query("SELECT AccessToken, WorkspaceId, UserName, Repository, CreatedUtc, LastModifiedUtc FROM manictime_timeline_share_server"))
			{
				// The data indexes follow the SELECT column order, so reordering the query changes
				// which property gets which value. Convert.ToString turns null or DBNull into an
				// empty string.
				yield return new SourceTimelineShare()
				{
					AccessToken = Convert.ToString(data[0]),
					WorkspaceId = Convert.ToString(data[1]),
					UserName = Convert.ToString(data[2]),
					Repository = Convert.ToString(data[3]),
					CreatedUtc = HexToDateTimeOffset(data[4]),
					LastModifiedUtc = HexToDateTimeOffset(data[5])
				};
			}
		}
		
		public IEnumerable<SourceServerDocument> GetServerDocuments(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var timer = OperationTimer.Start("Reading server documents", null);
			using var connection = GetConnection(cancellationToken);

			foreach (var data in connection.Query("SELECT Key, Document FROM serverDocument"))
			{
				var key = Convert.ToString(data[0]);
				var value = JsonConvert.DeserializeObject<SourceServerDocument>((string) data[1]);

				// The Key column overwrites any Key value the JSON document held.
				value.Key = key;

				yield return value;
			}
		}
		
		public IEnumerable<SourceServer> GetServers(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var timer = OperationTimer.Start("Reading servers", null);
			using var connection = GetConnection(cancellationToken);

			foreach (var data in connection.Query("SELECT id, ServerName, Port, UserName, AccessToken, Workspace, TimelineName FROM mtservers_MTTimeline"))
			{
				// Port is kept as text, as read, without parsing it to a number.
				yield return new SourceServer()
				{
					Id = Convert.ToString(data[0]),
					ServerName = Convert.ToString(data[1]),
					Port = Convert.ToString(data[2]),
					UserName = Convert.ToString(data[3]),
					AccessToken = Convert.ToString(data[4]),
					Workspace = Convert.ToString(data[5]),
					TimelineName = Convert.ToString(data[6])
				};
			}
		}
	}
}
