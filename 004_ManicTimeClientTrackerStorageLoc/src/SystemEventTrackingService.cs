/*
 * Startup service that brings up local store writing and flush scheduling. It reads once, at
 * construction, whether local storage is enabled, and treats a missing setting as enabled. On
 * start the writer is started before the scheduler. On stop the order is reversed, so the
 * scheduler stops before the writer.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Tracker.LocalStoreWriting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class SystemEventTrackingService : IStartupService
    {
        readonly LocalStoreTimelineWriter _localStoreTimelineWriter;
        readonly TrackerFlushScheduler _trackerFlushScheduler;
        readonly bool _storageEnabled;

        public SystemEventTrackingService(
            LocalStoreTimelineWriter localStoreTimelineWriter,
            TrackerFlushScheduler trackerFlushScheduler,
            GlobalAppSettings appSettings)
        {
            _localStoreTimelineWriter = localStoreTimelineWriter;
            _trackerFlushScheduler = trackerFlushScheduler;

            // A null or absent value means enabled. Because the snapshot is read only here, later
            // setting changes are not seen by this instance.
            _storageEnabled = appSettings.GetSnapshot().Get<bool?>("tracking.localStore.enabled") ?? true;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The writer is started even when storage is disabled; the flag is passed on and the
            // writer decides what to do with it.
            _localStoreTimelineWriter.Start(_storageEnabled);
            await _trackerFlushScheduler.StartAsync(cancellationToken).ConfigureAwait(false);
            return StartupServiceStartResult.Started;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Reverse of the start order: the scheduler is stopped and awaited before the writer
            // is stopped.
            await _trackerFlushScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
            await _localStoreTimelineWriter.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
