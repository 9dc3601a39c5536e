using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Flushes the writer every FlushInterval while it is not paused, and once more when it stops.
    /// A flush that fails is logged; the writer resumes its batch at the next flush.
    /// </summary>
    public class TrackerFlushScheduler
    {
        public static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(1);

        private readonly ILocalStoreWriter _writer;
        private readonly TrackerFlushSchedulerPauser _pauser;
        private CancellationTokenSource _stop;
        private Task _schedule;

        public TrackerFlushScheduler(ILocalStoreWriter writer, TrackerFlushSchedulerPauser pauser)
        {
            _writer = writer;
            _pauser = pauser;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // A second start while running does nothing. The caller's token is not linked to the
            // loop, so only StopAsync ends it.
            if (_stop == null)
            {
                _stop = new CancellationTokenSource();
                _schedule = RunAsync(_stop.Token);
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_stop == null)
                return;
            // Cancel comes before the await. The loop then leaves Task.Delay at once instead of
            // waiting out the minute, and a flush already running sees the token too.
            _stop.Cancel();
            await _schedule.ConfigureAwait(false);
            _stop = null;
            // The last flush starts only after the loop has ended, so it never overlaps a
            // scheduled one. It runs even while paused and uses the caller's token.
            await FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(FlushInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Pausing skips flushes but not ticks, so the next flush after resuming waits for
                // the next interval.
                if (!_pauser.IsPaused)
                    await FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task FlushAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
