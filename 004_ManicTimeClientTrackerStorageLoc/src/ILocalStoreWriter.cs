using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Writes the tracker's events to the local store's timelines.
    /// </summary>
    public interface ILocalStoreWriter : IDisposable
    {
        IObservable<TrackerEvent> ObserveReceivedEvents();

        IObservable<LocalStoreCommit> ObserveCommits();

        Task FlushAsync(CancellationToken cancellationToken);
    }
}
