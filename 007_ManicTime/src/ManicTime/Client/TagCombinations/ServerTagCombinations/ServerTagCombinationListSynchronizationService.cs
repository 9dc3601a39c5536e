/*
 * Synchronizes the locally stored server tag combination list with the server, allowing one run at
 * a time. SynchronizeAsync starts a run only when none is active and otherwise returns the active
 * task. A continuation clears that task and disposes its cancellation source when the run ends,
 * which lets the next call start fresh. Each run compares the stored list's cache tag with the
 * server, then leaves the list unchanged, deletes it or saves the server version. Status observers
 * receive Started, then one of Completed, Canceled or ErrorOccured. Cancellation can come only
 * from CancelSynchronization.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagCombinationListSynchronizationService
  {
    private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
    private readonly ServerTagCombinationListService _serverTagCombinationListService;
    private readonly IObserver<ServerTagCombinationListSynchronizationStatusChanged> _statusChangedObserver;
    /// <summary>
    /// Non-null only while a run is active; together with the token source it is read and written
    /// only under _syncRoot.
    /// </summary>
    private Task _synchronizationTask;
    private CancellationTokenSource _synchronizationCancellationTokenSource;
    private readonly object _syncRoot = new object();

    public ServerTagCombinationListSynchronizationService(ITagCombinationListDatabase tagCombinationListDatabase, ServerTagCombinationListService serverTagCombinationListService, IObserver<ServerTagCombinationListSynchronizationStatusChanged> statusChangedObserver)
    {
      _tagCombinationListDatabase = tagCombinationListDatabase;
      _serverTagCombinationListService = serverTagCombinationListService;
      _statusChangedObserver = statusChangedObserver;
    }

    public Task SynchronizeAsync()
    {
      lock (_syncRoot)
      {
        if (_synchronizationTask == null)
        {
          _synchronizationCancellationTokenSource = new CancellationTokenSource();
          _synchronizationTask = DoSynchronizeAsync(_synchronizationCancellationTokenSource.Token);
          // The reset happens for every outcome (success, fault or cancellation), so a failed run
          // never blocks later ones.
          _synchronizationTask.ContinueWith(
            t =>
            {
              lock (_syncRoot)
              {
                _synchronizationTask = null;
                _synchronizationCancellationTokenSource.Dispose();
                _synchronizationCancellationTokenSource = null;
              }
            });
        }
        return _synchronizationTask;
      }
    }

    /// <summary>
    /// Does nothing when no run is active; the next run gets a new, uncanceled source.
    /// </summary>
    public void CancelSynchronization()
    {
      lock (_syncRoot)
      {
        _synchronizationCancellationTokenSource?.Cancel();
      }
    }

    private async Task DoSynchronizeAsync(CancellationToken cancellationToken)
    {
      using (Profiler.Task("TagCombinationListSynchronizationService.Synchronize"))
      {
        // wait just a moment before starting to sync in case we're quickly canceling this operation
        // so that we don't send anything to the server
        await Task.Delay(1, cancellationToken).ConfigureAwait(false);

        // If the delay is canceled, the method ends before Started is sent, so observers see no
        // status at all for that run.
        _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Started);
        try
        {
          // 1) Compare local tag combination list with server data
          var dbTagCombinationList = await _tagCombinationListDatabase.GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, cancellationToken).ConfigureAwait(false);
          var serverTagCombinationList = await _serverTagCombinationListService.GetTagCombinationListFromServerAsync(dbTagCombinationList?.CacheTimestamp, cancellationToken).ConfigureAwait(false);
          // NoChanges is compared by reference. A null from the server service (no URL, or sync
          // paused) while no local list exists also counts as up to date.
          if (serverTagCombinationList == ServerTagCombinationList.NoChanges || (dbTagCombinationList == null && serverTagCombinationList == null))
          {
            // everything up to date
          }
          else if (serverTagCombinationList == null)
          {
            // delete local tag combination list
            await _tagCombinationListDatabase.DeleteTagCombinationListAsync(ServerTagSource.TagCombinationListId, cancellationToken).ConfigureAwait(false);
          }
          else
          {
            // save tag combination list from server
            await _tagCombinationListDatabase.SaveTagCombinationListAsync(new TagCombinationList(ServerTagSource.TagCombinationListId, serverTagCombinationList.ETag, serverTagCombinationList.TagCombinations, null, dbTagCombinationList?.Timestamp), cancellationToken)
                                             .ConfigureAwait(false);
          }
        }
        catch (OperationCanceledException cancelEx) when (cancelEx.CancellationToken == cancellationToken)
        {
          _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Canceled);
          throw;
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
          _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.ErrorOccured(ex));
          throw;
        }

        // Reached only when no exception occurred, so Completed never follows Canceled or
        // ErrorOccured.
        _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Completed);
      }
    }
  }
}
