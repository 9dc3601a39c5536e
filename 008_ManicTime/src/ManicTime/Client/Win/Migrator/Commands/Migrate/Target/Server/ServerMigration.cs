using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;

static partial class ServerMigration
{
    const string Marker = "t";

    public static Tuple<int?, SettingsServerDto[]> MigrateServers(SourceDatabaseReader sourceDatabaseReader,
        IStringConverter converter, MigrationInfo migrationInfo, CancellationToken token)
    {
        // Reads are materialized up front so each server lookup below scans in-memory arrays
        // rather than re-reading the source.
        var servers = sourceDatabaseReader.GetServers(token).ToArray();
        var serversDocuments = sourceDatabaseReader.GetServerDocuments(token).ToArray();
        var timelineShares = sourceDatabaseReader.GetTimelineShares(token).ToArray();
        var timelines = sourceDatabaseReader.GetTimelines(token).ToArray();

        // With no servers there is no active server, so the id is null and the settings list is
        // empty.
        if (servers.Any() == false)
        {
            return Tuple.Create((int?)null, new SettingsServerDto[0]);
        }

        // Preference order: the first server tags are synced from, else the first server read.
        // First() cannot throw here because the list is known to be non-empty.
        var activeServer = servers.FirstOrDefault(xs => xs.SyncTagsFromServer) ??
                           servers.First();

        return Tuple.Create((int?)activeServer.ServerId, servers.Select(item =>
        {
            // A server may have no documents row; FirstOrDefault then passes null to ToDto.
            var documents = serversDocuments.FirstOrDefault(x => x.ServerId == item.ServerId);
            var shares = timelineShares.Where(x => x.ServerId == item.ServerId);

            // Single throws if a shared timeline id matches no timeline or more than one, which
            // aborts the whole migration.
            var settings = ToDto(item, documents, shares.Select(timeline => timelines.Single(x => x.TimelineId == timeline.TimelineId)).ToArray(), converter);

            // Records old-to-new id mapping; Add throws on a duplicate source server id. The
            // mapping is filled while the array below is built, so it is complete only after
            // ToArray runs.
            migrationInfo.SourceServerIdToTargetServerIdMap.Add(item.ServerId, settings.Id);

            return settings;
        }).ToArray());
    }

    /// <summary>
    /// Each migrated server gets a new id; its password is stored protected for the current user.
    /// </summary>
    private static SettingsServerDto ToDto(SourceServer server, SourceServerDocument document, SourceTimeline[] timelines, IStringConverter converter)
    {
        return new SettingsServerDto
        {
            Id = Guid.NewGuid().ToString(),
            Url = server.Url,
            Username = server.Username,
            Password = server.Password == null ? null : converter.Convert(server.Password),
            IsSyncPaused = document != null && document.IsPaused,
            ApproveTagsType = SettingsServerDto.ApproveServerTagsTypeMap[server.ApproveServerTagsType],
            Timelines = timelines.Select(x => new SettingsServerTimelineDto { SchemaName = x.TypeName }).ToArray()
        };
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    public class SettingsServerDto
    {
        /// <summary>
        /// Maps stored string names to enum values in both directions, so ApproveTagsType strings
        /// match the enum member names.
        /// </summary>
        public static readonly BiDictionary<string, Source.Server.ApproveServerTagsType> ApproveServerTagsTypeMap;

        static SettingsServerDto()
        {
            ApproveServerTagsTypeMap = new BiDictionary<string, Source.Server.ApproveServerTagsType>();

            //server tags
            ApproveServerTagsTypeMap.Add(nameof(Source.Server.ApproveServerTagsType.Unknown), Source.Server.ApproveServerTagsType.Unknown);
            ApproveServerTagsTypeMap.Add(nameof(Source.Server.ApproveServerTagsType.DoNotUpdate), Source.Server.ApproveServerTagsType.DoNotUpdate);
            ApproveServerTagsTypeMap.Add(nameof(Source.Server.ApproveServerTagsType.UpdateAutomatically), Source.Server.ApproveServerTagsType.UpdateAutomatically);
        }

        public string Id { get; set; }

        /// <summary>
        /// Url of the remote server.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// User name used to gain access to the remote server.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password used to gain access to the remote server.
        /// </summary>
        public string Password { get; set; }
        public string AccessToken { get; set; }
        public int? SyncInterval { get; set; }
        public bool IsSyncPaused { get; set; }
        public string ApproveTagsType { get; set; }

        /// <summary>
        /// Default headers for all requests to the server.
        /// </summary>
        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }

        public SettingsServerTimelineDto[] Timelines { get; set; }
    }

    public class SettingsServerTimelineDto
    {
        /// <summary>
        /// Name of the timeline to share with the server.
        /// </summary>
        public string SchemaName { get; set; }

        public string Home { get; set; }
    }
}
