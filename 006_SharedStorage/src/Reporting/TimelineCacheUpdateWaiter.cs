/*
 * Turns timeline cache updates into an awaitable task. Wait subscribes on its first call and
 * returns a task that the next cache update completes; Reset swaps in a new task only once the
 * current one has completed, and every member runs under one lock. Once completed, the task stays
 * returned until Reset. Dispose unsubscribes without completing a pending task, and a later Wait
 * subscribes again.
 */
using System;
using System.Threading.Tasks;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
	public class TimelineCacheUpdateWaiter : IDisposable
	{
		private readonly IObservable<TimelineCacheUpdated> _timelineCacheUpdatedObservable;
		private IDisposable _timelineCacheUpdatedSubscription;
		private TaskCompletionSource<bool> _taskCompletionSource;
		private readonly object _syncRoot = new object();

		public TimelineCacheUpdateWaiter(IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable)
		{
			_timelineCacheUpdatedObservable = timelineCacheUpdatedObservable;
		}

		public Task Wait()
		{
			lock (_syncRoot)
			{
				if (_timelineCacheUpdatedSubscription is null)
				{
					_timelineCacheUpdatedSubscription = _timelineCacheUpdatedObservable.Subscribe(OnTimelineCacheUpdate);
				}

				return (_taskCompletionSource ?? (_taskCompletionSource = new TaskCompletionSource<bool>()))
					.Task;
			}
		}
		
		public void Reset()
		{
			lock (_syncRoot)
			{
				// A pending task is kept, so callers already waiting on it complete on the next
				// update; a completed task is replaced for calls made after this.
				if (_taskCompletionSource is null || _taskCompletionSource.Task.IsCompleted)
				{
					_taskCompletionSource = new TaskCompletionSource<bool>();
				}
			}
		}

		public void Dispose()
		{
			lock (_syncRoot)
			{
				_timelineCacheUpdatedSubscription?.Dispose();
				_timelineCacheUpdatedSubscription = null;
			}
		}

		private void OnTimelineCacheUpdate(TimelineCacheUpdated timelineCacheUpdated)
		{
			lock (_syncRoot)
			{
				_taskCompletionSource?.TrySetResult(true);
			}
		}
	}
}
