using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    /// <summary>
    /// The three timelines the tracker writes to: this device's computer-usage, applications and
    /// documents timelines, with the groups and folders the tracker's activities are put in.
    /// </summary>
    public class TrackerTimelineService
    {
        /// <summary>
        /// This order is the order of the returned array. EntitiesBySchemaName needs an entry for
        /// each of these schemas, or the lookup below throws.
        /// </summary>
        private static readonly ChangeLogSchema[] TrackedSchemas = { ChangeLogSchemas.ComputerUsage, ChangeLogSchemas.Application, ChangeLogSchemas.Document };

        /// <summary>
        /// The computer-usage groups and the document folders, by key, with the names the migrator
        /// gives them too.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>[]> EntitiesBySchemaName = new Dictionary<string, Tuple<string, string>[]>
        {
            {
                ChangeLogSchemas.ComputerUsage.Type.Name, new[]
                {
                    Tuple.Create("ManicTime/Active", "activeTimeDisplayName"),
                    Tuple.Create("ManicTime/Away", "awayTimeDisplayName"),
                    Tuple.Create("ManicTime/SessionLocked", "lockedDisplayName"),
                    Tuple.Create("ManicTime/PowerOff", "powerOffDisplayName")
                }
            },
            { ChangeLogSchemas.Application.Type.Name, new Tuple<string, string>[0] },
            {
                ChangeLogSchemas.Document.Type.Name, new[]
                {
                    Tuple.Create(DocumentTypes.WebSite, "webSitesDisplayTitle"),
                    Tuple.Create(DocumentTypes.File, "filesDisplayTitle")
                }
            }
        };

        private readonly ITimelineService _timelineService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TrackerTimelineService(ITimelineService timelineService, IDeviceInfoReader deviceInfoReader)
        {
            _timelineService = timelineService;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// One timeline a tracked schema, in the order computer usage, applications, documents:
        /// the device's own, else a new one; missing groups and folders are added.
        /// </summary>
        public async Task<Timeline[]> EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            // The environment picks out this device's timelines. It is also stored on any new
            // timeline and passed with the added changes.
            var environment = SystemEnvironment.CreateCurrent(
                SystemInfo.Current,
                await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false));
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var result = new List<Timeline>();

            foreach (var schema in TrackedSchemas)
            {
                // Matching on both schema name and environment means another device's timeline of
                // the same schema is never reused. A new timeline gets a fresh GUID in "N" format:
                // 32 hex digits, no hyphens.
                var timeline = timelines.FirstOrDefault(t => t.Schema.Type.Name == schema.Type.Name && t.EnvironmentId == environment.EnvironmentId)
                    ?? await _timelineService.CreateTimelineAsync(
                        CreateTimeline.ClientMaster(Guid.NewGuid().ToString("N"), 0, ChangeLogSchemas.GetDisplayName(schema.Type.Name), schema, null, environment),
                        cancellationToken).ConfigureAwait(false);

                // Document timelines keep these entries as folders; the other two keep them as
                // groups.
                var entityType = schema == ChangeLogSchemas.Document ? EntityTypes.Folder : EntityTypes.Group;
                var state = new LocalStoreProcessingTimelineState(timeline);
                // Applications have no fixed entries, so their timeline only gets created here,
                // never changed.
                foreach (var entity in EntitiesBySchemaName[schema.Type.Name])
                {
                    // Only keys that are not found get a create change, so once all exist a repeat
                    // call adds nothing.
                    if (await _timelineService.GetEntityIdByEntityKeyAsync(timeline.TimelineKey, entityType, entity.Item1, cancellationToken).ConfigureAwait(false) == null)
                    {
                        // Each added entity takes the next change id and entity id from the state,
                        // so several creates in one pass do not share ids.
                        state.AddChange(Change.CreateNew(state.UpdateLastChangeId(), entityType, state.UpdateLastEntityId(), new EntityValues(
                            new KeyValuePair<string, object>("key", entity.Item1),
                            new KeyValuePair<string, object>("name", entity.Item2),
                            new KeyValuePair<string, object>("color", RandomColorGenerator.GetRandomColor(entity.Item1).ToRgbString()))), entity.Item1);
                    }
                }

                // AddChangesAsync returns the timeline as it is after the changes, and that one
                // goes into the result.
                if (state.ContainsChanges)
                    timeline = await _timelineService.AddChangesAsync(timeline, state.GetChanges(), null, environment, true, cancellationToken).ConfigureAwait(false);
                result.Add(timeline);
            }

            return result.ToArray();
        }
    }
}
