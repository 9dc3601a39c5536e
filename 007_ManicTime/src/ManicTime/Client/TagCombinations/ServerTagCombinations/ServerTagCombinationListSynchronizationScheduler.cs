/*
 * Runs tag combination list synchronization on a one-shot timer. After start the first run comes
 * after 5 seconds, and each run restarts the timer for 10 minutes. Schedule can only move the next
 * run earlier. A change from a lesser license to a full-feature license triggers an immediate run.
 * Runs are skipped without a full-feature license. Stop disposes the timer and the license
 * subscription and cancels any run in progress. All state is guarded by one lock; the lock is
 * re-entered from StartTimer and from the license handler, which the reentrant C# lock allows.
 */
using System;
using System.Diagnostics;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Licensing;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagCombinationListSynchronizationScheduler
  {
    private readonly ServerTagCombinationListSynchronizationService _serverTagCombinationListSynchronizationService;
    private readonly IObservable<LicenseChanged> _licenseChangedObservable;
    private readonly object _syncRoot = new object();
    private IDisposable _licenseChangedSubscription;
    /// <summary>
    /// Measures the time since the timer was last started; Schedule uses it to work out how long
    /// the current interval has left.
    /// </summary>
    private readonly Stopwatch _updateTimerStopwatch = new Stopwatch();
    /// <summary>
    /// Null until StartAsync and again after StopAsync; several methods use null to mean "not
    /// started".
    /// </summary>
    private System.Timers.Timer _updateTimer;

    public ServerTagCombinationListSynchronizationScheduler(ServerTagCombinationListSynchronizationService serverTagCombinationListSynchronizationService, IObservable<LicenseChanged> licenseChangedObservable)
    {
      _serverTagCombinationListSynchronizationService = serverTagCombinationListSynchronizationService;
      _licenseChangedObservable = licenseChangedObservable;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
      lock (_syncRoot)
      {
        // A second start without a stop throws, so there is never more than one subscription and
        // one timer.
        if (_updateTimer != null)
          throw new InvalidOperationException("Already started");

        _licenseChangedSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);

        _updateTimer = new System.Timers.Timer
          {
            AutoReset = false
          };
        _updateTimer.Elapsed += (_, __) => SynchronizeNowAsync(onlyIfStarted: true).Forget();
      }

      StartTimer(TimeSpan.FromSeconds(5));
      return Task.FromResult(true);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
      lock (_syncRoot)
      {
        _licenseChangedSubscription?.Dispose();
        _licenseChangedSubscription = null;

        _updateTimer?.Dispose();
        _updateTimer = null;

        _serverTagCombinationListSynchronizationService.CancelSynchronization();
      }

      return Task.FromResult(true);
    }

    public void Schedule(TimeSpan time)
    {
      lock (_syncRoot)
      {
        if (!License.Current.SupportsAllFeatures())
          return;
        if (_updateTimer == null)
          return;
        // Remaining time is the interval minus the time elapsed. Example: a 10 minute interval
        // with 8 minutes elapsed leaves 2 minutes, so Schedule(5 min) does nothing and Schedule(30
        // s) restarts the timer at 30 seconds.
        if (TimeSpan.FromMilliseconds(_updateTimer.Interval) - _updateTimerStopwatch.Elapsed <= time)
          return;
        StartTimer(time);
      }
    }

    /// <summary>
    /// onlyIfStarted false lets a caller run a synchronization before start or after stop; then the
    /// timer is not rescheduled.
    /// </summary>
    public Task SynchronizeNowAsync(bool onlyIfStarted)
    {
      lock (_syncRoot)
      {
        if (!License.Current.SupportsAllFeatures())
          return Task.FromResult(true);

        if (_updateTimer == null && onlyIfStarted)
          return Task.FromResult(true);

        // The service returns the run already in progress if there is one, so a call made during a
        // run shares that run's task.
        var synchronizationTask = _serverTagCombinationListSynchronizationService.SynchronizeAsync();
        if (_updateTimer != null)
          StartTimer(time: TimeSpan.FromMinutes(10));

        return synchronizationTask;
      }
    }

    /// <summary>
    /// Stop, set, start and stopwatch restart happen under the lock, so the elapsed time always
    /// matches the current interval.
    /// </summary>
    private void StartTimer(TimeSpan time)
    {
      if (time <= TimeSpan.Zero)
        throw new ArgumentException(String.Format("Invalid time: {0}", time), "time");

      lock (_syncRoot)
      {
        _updateTimer.Stop();
        _updateTimer.Interval = time.TotalMilliseconds;
        _updateTimer.Start();
        _updateTimerStopwatch.Restart();
      }
    }

    private void OnLicenseChanged(LicenseChanged licenseChanged)
    {
      lock (_syncRoot)
      {
        // A null subscription means the scheduler has stopped, so late notifications are ignored.
        if (_licenseChangedSubscription == null)
          return;

        var isCurrentLicenseLevelFull = licenseChanged.LicenseAfterChange.SupportsAllFeatures();
        var isOldLicenseLevelFull = licenseChanged.LicenseBeforeChange.SupportsAllFeatures();
        if (isCurrentLicenseLevelFull == isOldLicenseLevelFull)
          return;

        // Only a change to a full-feature license triggers a run; a downgrade needs no action
        // because each run checks the license.
        if (isCurrentLicenseLevelFull)
          SynchronizeNowAsync(onlyIfStarted: true).Forget();
      }
    }
  }
}
