/*
 * Implements the remote synchronization database over the server's HTTP API. Each operation checks
 * cancellation, opens a profiler scope, creates a fresh ServerHttpClient from the factory with the
 * stored URL, credentials and headers, and disposes the client when the call ends. Server timeline
 * resources are turned into TimelineSynchronizationState by one shared helper, and a response with
 * no resource becomes a null result. A non-null lock key makes AddPublicChangesAsync throw, and
 * UnlockPublicIfLockedAsync always throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Synchronization
{
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;

        /// <summary>
        /// Only stores its arguments; no HTTP client exists until an operation runs, and each
        /// operation gets its own.
        /// </summary>
        public WebRemoteTimelineSynchronizationDatabase(ServerHttpClientFactory serverHttpClientFactory, string serverUrl, IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverUrl = serverUrl;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
        }

        public async Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.CreateTimelineMaster", null))
            {
                // Checked before the client is created, so a cancelled call makes no request at
                // all.
                cancellationToken.ThrowIfCancellationRequested();
                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // A read-only timeline is sent with one property, isReadOnly set to "true";
                    // otherwise no properties are sent.
                    var properties = isReadOnly
                        ? new[] { new V3TimelinePropertyResource { Name = "isReadOnly", Value = "true" } }
                        : null;
                    // overwriteIfExists becomes the republish flag of the publish request.
                    var response = await httpClient.PublishTimelineAsync(timelineKey, name, V3TimelineSchemaResource.Create(schemaType), properties, overwriteIfExists, cancellationToken).ConfigureAwait(false);
                    return response.Resource == null ? null : CreateTimelineSynchronizationState(response.Resource);
                }
            }
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.GetTimelineState", null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    var response = await httpClient.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                    return response.Resource == null ? null : CreateTimelineSynchronizationState(response.Resource);
                }
            }
        }

        /// <summary>
        /// Looks for the server's own timeline of a schema: the one whose home environment matches
        /// the environment ID reported with the response, whose schema name matches, and which
        /// offers an addchanges link. SingleOrDefault gives null for no match and throws if more
        /// than one timeline matches.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.GetServerTimelineState", null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // No key, no owned-only filter and no environment filter: the list is narrowed
                    // on the server only by schema name and then filtered locally.
                    var timelines = await httpClient.GetTimelinesAsync(null, false, null, schemaName, cancellationToken).ConfigureAwait(false);
                    var timeline = timelines.Resource.Timelines.SingleOrDefault(t =>
                        t.HomeEnvironment.EnvironmentId == timelines.ServerEnvironmentId
                        && t.Schema.Name == schemaName
                        && t.Links.Url("manictime/addchanges") != null);
                    return timeline == null ? null : CreateTimelineSynchronizationState(timeline);
                }
            }
        }

        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.GetNewPublicChanges", null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // With no afterChangeId a null string is sent; otherwise the sequence is
                    // formatted as text for the request, and maxChangeCount caps how many changes
                    // come back.
                    var response = await httpClient.GetChangesAsync(timelineKey, afterChangeId?.Format(), maxChangeCount, cancellationToken).ConfigureAwait(false);
                    return response.Resource == null
                        ? null
                        : new TimelineSynchroniationChanges(
                            CreateTimelineSynchronizationState(response.Resource),
                            response.Resource.Changes.Select(c => c.CreateChange()).ToArray());
                }
            }
        }

        public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.DeleteTimeline", null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // The response is discarded, so a failure reaches the caller only as an
                    // exception thrown by the client.
                    await httpClient.DeleteTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string expectedEnvironmentId, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("WebRemoteTimelineSynchronizationDatabase.AddPublicChanges", null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked before any client is created, so a lock key fails without a request
                // being sent.
                if (publicChangeLogLockKey != null)
                {
                    throw new NotImplementedException("Public change lock key not supported.");
                }

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
                {
                    // The expected environment and last change ID travel with the changes; a null
                    // expectedLastChangeId is sent as null, and each change is converted with
                    // V3ChangeResource.Create in its original order.
                    var request = new V3ChangesPostRequestResource
                    {
                        Schema = V3TimelineSchemaResource.Create(schemaType),
                        ExpectedEnvironmentId = expectedEnvironmentId,
                        ExpectedLastChangeId = expectedLastChangeId?.Format(),
                        Changes = changes.Select(V3ChangeResource.Create).ToArray()
                    };
                    var response = await httpClient.SendChangesAsync(timelineKey, request, cancellationToken).ConfigureAwait(false);
                    return response.Resource == null ? null : CreateTimelineSynchronizationState(response.Resource);
                }
            }
        }

        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Shared mapping for every operation that returns a state: key, name and home environment
        /// are copied, schema and update protocol are parsed, and both change IDs go through
        /// RandomSequence.Parse. The values 0 and true are fixed for every timeline coming from the
        /// server.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(V3TimelineResource timeline)
        {
            return new TimelineSynchronizationState(
                timeline.TimelineKey,
                timeline.Name,
                new SystemEnvironment
                {
                    EnvironmentId = timeline.HomeEnvironment.EnvironmentId,
                    DeviceName = timeline.HomeEnvironment.DeviceName
                },
                timeline.Schema.CreateSchemaType(),
                RandomSequence.Parse(timeline.LastChangeId),
                0,
                RandomSequence.Parse(timeline.LastGarbageCollectedChangeId),
                true,
                TimelineUpdateProtocolParser.Parse(timeline.UpdateProtocol));
        }
    }
}
