using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Writes the tracker's events to the local store's timelines.
    /// </summary>
    public interface ILocalStoreWriter : IDisposable
    {
        IObservable<LocalStoreCommit> ObserveCommits();

        Task FlushAsync(CancellationToken cancellationToken);
    }
}
