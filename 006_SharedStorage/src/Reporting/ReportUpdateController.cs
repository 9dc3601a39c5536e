/*
 * Runs one background loop per enabled report generator plus a garbage-collector loop, all driven
 * by one shared cancellation source. StartUpdating may first register the activity generator from
 * settings, then launches every loop. StopUpdatingAsync cancels the source and polls until every
 * loop has finished. Each generator loop builds a ReportUpdater and publishes it with an AsyncLock
 * under the report name, so delete calls run exclusively against updates. It then repeats updates,
 * pausing for a timeline cache update or three minutes when a pass returns false. Start, stop and
 * error notifications all go through one subject that Observe exposes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;


namespace Shared.Storage.Reporting
{
    public class ReportUpdateController
    {
        private readonly ITimelineService _timelineService;
        private readonly ITimelineCache _timelineCache;
        private readonly IObservable<TimelineCacheUpdated> _timelineCacheUpdatedObservable;
        private readonly ReportGeneratorRegistry _reportGeneratorRegistry;
        private readonly ReportGarbageCollector _reportGarbageCollector;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IDeviceInfoReader _deviceInfoReader;
        /// <summary>
        /// Shared by every generator loop and the garbage collector; only StopUpdatingAsync cancels
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// An entry exists only while a generator loop is past its startup delay. Until then and
        /// after the loop ends, delete calls find nothing and return without doing anything.
        /// </summary>
        private readonly ConcurrentDictionary<string, AsyncLock> _lockByReportName =
            new ConcurrentDictionary<string, AsyncLock>();

        private readonly ConcurrentDictionary<string, ReportUpdater> _updaterByReportName =
            new ConcurrentDictionary<string, ReportUpdater>();

        /// <summary>
        /// Every publish locks on this subject, so notifications from concurrent loops never
        /// overlap.
        /// </summary>
        private readonly Subject<ReportStatusChanged> _statusChangedSubject = new Subject<ReportStatusChanged>();
        /// <summary>
        /// Stays null until StartUpdating, and StopUpdatingAsync treats null as never started.
        /// </summary>
        private Task[] _generatorTasks;
        private Task _garbageCollectorTask;


        public ReportUpdateController( ITimelineService timelineService,
                                        ITimelineCache timelineCache,
                                        IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable,
                                        ReportGeneratorRegistry reportGeneratorRegistry,
                                        ReportGarbageCollector reportGarbageCollector,
                                        IGlobalAppSettingsSnapshot appSettingsSnapshot,
                                        IDeviceInfoReader deviceInfoReader )
        {
            _timelineService = timelineService;
            _timelineCache = timelineCache;
            _timelineCacheUpdatedObservable = timelineCacheUpdatedObservable;
            _reportGeneratorRegistry = reportGeneratorRegistry;
            _reportGarbageCollector = reportGarbageCollector;
            _appSettingsSnapshot = appSettingsSnapshot;
            _deviceInfoReader = deviceInfoReader;
        }


        public IObservable<ReportStatusChanged> Observe()
        {
            lock ( _statusChangedSubject )
            {
                // Subscribers receive notifications on the task pool rather than on the publishing
                // loop's thread. Being a plain subject, it replays nothing sent before a
                // subscription.
                return _statusChangedSubject.ObserveOn( Schedulers.TaskPool );
            }
        }

        public void StartUpdating()
        {
            // Only an explicit true enables it; a missing (null) or false setting leaves the
            // generator out. Registration must come before the enumeration below so the generator
            // gets its own loop.
            if ( _appSettingsSnapshot.Get<bool?>( "activityReport.enabled" ) == true )
                _reportGeneratorRegistry.Register<ActivityReportGenerator>();

            // ToArray starts every loop now. Each one runs synchronously up to its first await, so
            // its start log and status are emitted during this call.
            _generatorTasks = _reportGeneratorRegistry.GetEnabledReportGenerators().Select( rg =>
                                                                StartGeneratingAsync( rg,
                                                                    _cancellationTokenSource
                                                                    .Token ) ).ToArray();

            _garbageCollectorTask = StartGarbageCollectorAsync( _cancellationTokenSource.Token );
        }

        public async Task StopUpdatingAsync( CancellationToken cancellationToken )
        {
            if ( _generatorTasks != null )
            {
                ApplicationLog.WriteInfo( "Stopping reports..." );

                _cancellationTokenSource.Cancel();

                // Polls every 100 ms instead of awaiting the tasks, so loops that ended by
                // throwing don't raise exceptions here. The caller's token can cut the wait short
                // through Task.Delay.
                while ( _generatorTasks.AppendItem( _garbageCollectorTask ).Any( t => !t.IsCompleted ) )
                    await Task.Delay( TimeSpan.FromMilliseconds( 100 ), cancellationToken ).ConfigureAwait( false );

                ApplicationLog.WriteInfo( "All reports stopped." );
            }
        }

        public async Task DeleteReportAsync( string reportName, string timelinePublishKey,
                                             CancellationToken cancellationToken )
        {
            // If the report's loop is not running, the call returns without deleting anything.
            if ( _lockByReportName.TryGetValue( reportName, out AsyncLock asyncLock ) )
            {
                using ( await asyncLock.LockAsync( cancellationToken ).ConfigureAwait( false ) )
                {
                    // Checked again under the lock, because the loop removes its updater while
                    // holding this same lock.
                    if ( _updaterByReportName.TryGetValue( reportName, out ReportUpdater reportUpdater ) )
                        await reportUpdater.DeleteReportAsync( timelinePublishKey, cancellationToken )
                                           .ConfigureAwait( false );
                }
            }
        }

        public async Task DeleteAllReportsAsync( string reportName, CancellationToken cancellationToken )
        {
            if ( _lockByReportName.TryGetValue( reportName, out AsyncLock asyncLock ) )
            {
                using ( await asyncLock.LockAsync( cancellationToken ).ConfigureAwait( false ) )
                {
                    if ( _updaterByReportName.TryGetValue( reportName, out ReportUpdater reportUpdater ) )
                        await reportUpdater.DeleteAllReportsAsync( cancellationToken ).ConfigureAwait( false );
                }
            }
        }


        private async Task StartGeneratingAsync( IReportGenerator reportGenerator, CancellationToken cancellationToken )
        {
            ApplicationLog.WriteInfo( $"Report '{ReportNames.Get( reportGenerator )}' started." );
            PublishStatusChanged( new ReportStatusChanged( ReportStatusChangeType.ReportGeneratorStarted,
                                                           reportGenerator, null, null ) );

            TimelineCacheUpdateWaiter timelineCacheUpdateWaiter =
                new TimelineCacheUpdateWaiter( _timelineCacheUpdatedObservable );

            try
            {
                // Cancellation during this delay throws, and the outer catch publishes it as a
                // generator error before rethrowing.
                await Task.Delay( TimeSpan.FromSeconds( 3 ), cancellationToken ).ConfigureAwait( false );

                using ( ReportUpdater reportUpdater = new ReportUpdater( _timelineService, _timelineCache,
                                                          _timelineCacheUpdatedObservable, reportGenerator,
                                                          _deviceInfoReader ) )
                {
                    AsyncLock asyncLock = new AsyncLock();
                    // Keyed by the stripped report name, the same name callers pass to the delete
                    // methods.
                    _updaterByReportName.TryAdd( ReportNames.Get( reportGenerator ), reportUpdater );
                    _lockByReportName.TryAdd( ReportNames.Get( reportGenerator ), asyncLock );

                    // Per-timeline failures reported by the updater are republished as ReportError
                    // with their publish key, while the loop keeps running.
                    IDisposable statusChangedSubscription = reportUpdater.Observe()
                                                                         .Subscribe( e =>
                                                                         {
                                                                             PublishStatusChanged( new
                                                                                                       ReportStatusChanged
                                                                                                       (
                                                                                                           ReportStatusChangeType
                                                                                                           .ReportError,
                                                                                                           reportGenerator,
                                                                                                           e.TimelinePublishKey,
                                                                                                           e.Exception ) );
                                                                         } );
                    try
                    {
                        while ( !cancellationToken.IsCancellationRequested )
                        {
                            bool isUpToDate;

                            using ( Profiler.NewTask( "ReportGenerator." + ReportNames.Get( reportGenerator ) ) )
                            {
                                try
                                {
                                    // The lock covers a single update pass, so delete calls can
                                    // slip in between passes but never during one.
                                    using ( await asyncLock.LockAsync( cancellationToken ).ConfigureAwait( false ) )
                                        isUpToDate = await reportUpdater.PerformUpdateAsync( cancellationToken )
                                                                       .ConfigureAwait( false );
                                }
                                catch ( Exception ex ) when ( !( ex is OperationCanceledException ) ||
                                                              !cancellationToken.IsCancellationRequested )
                                {
                                    // Reached for every failure except cancellation of this loop's
                                    // own token. That includes an OperationCanceledException from
                                    // another source. The loop logs it, reports it and carries on.
                                    ApplicationLog.WriteError( ex );
                                    // Treated as not up to date, so the loop waits before retrying
                                    // instead of retrying at once.
                                    isUpToDate = false;
                                    PublishStatusChanged( new ReportStatusChanged
                                                          (
                                                              ReportStatusChangeType.ReportGeneratorError,
                                                              reportGenerator,
                                                              null, ex ) );
                                }
                            }

                            // A true result goes straight into another pass; only false waits.
                            if ( !isUpToDate )
                            {
                                // Whichever finishes first ends the wait, so with no cache update
                                // the next pass runs after three minutes. A cancelled delay
                                // completes WhenAny without throwing, and the loop condition then
                                // exits.
                                await Task.WhenAny( timelineCacheUpdateWaiter.Wait(),
                                                   Task.Delay( TimeSpan.FromMinutes( 3 ), cancellationToken ) );

                                timelineCacheUpdateWaiter.Reset();
                            }
                        }
                    }
                    finally
                    {
                        // Stops forwarding updater errors before the updater is disposed at the
                        // end of the using block.
                        statusChangedSubscription.Dispose();

                        // Entries are removed under the lock, so a delete already in progress
                        // finishes first and a later one finds no updater.
                        using ( await asyncLock.LockAsync( cancellationToken ).ConfigureAwait( false ) )
                        {
                            _lockByReportName.TryRemove( ReportNames.Get( reportGenerator ), out _ );
                            _updaterByReportName.TryRemove( ReportNames.Get( reportGenerator ), out _ );
                        }
                    }
                }

                // A loop that exits because cancellation was requested ends the task as cancelled
                // rather than as a normal completion.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch ( Exception ex )
            {
                // Any escaping exception is reported, including normal cancellation, and is then
                // rethrown so the task ends faulted or cancelled.
                PublishStatusChanged( new ReportStatusChanged( ReportStatusChangeType.ReportGeneratorError,
                                                               reportGenerator, null, ex ) );
                throw;
            }
            finally
            {
                // Runs on every exit path, so a stop status always follows any error status.
                timelineCacheUpdateWaiter.Dispose();

                ApplicationLog.WriteInfo( $"Report '{ReportNames.Get( reportGenerator )}' stopped." );
                PublishStatusChanged( new ReportStatusChanged( ReportStatusChangeType.ReportGeneratorStopped,
                                                               reportGenerator, null, null ) );
            }
        }

        /// <summary>
        /// Collects garbage immediately, then once a minute. An exception from the collector or the
        /// cancelled delay ends the loop and the task.
        /// </summary>
        private async Task StartGarbageCollectorAsync( CancellationToken cancellationToken )
        {
            using ( Profiler.NewTask( nameof( ReportUpdateController ) + ".StartGarbageCollector" ) )
            {
                while ( !cancellationToken.IsCancellationRequested )
                {
                    await _reportGarbageCollector.CollectGarbageAsync( cancellationToken ).ConfigureAwait( false );
                    await Task.Delay( TimeSpan.FromMinutes( 1 ), cancellationToken ).ConfigureAwait( false );
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private void PublishStatusChanged( ReportStatusChanged value )
        {
            lock ( _statusChangedSubject )
            {
                // Rx requires notifications to a subject not to overlap, which the surrounding
                // lock guarantees across generator loops.
                _statusChangedSubject.OnNext( value );
            }
        }
    }
}
