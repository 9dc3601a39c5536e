/*
 * Handles a synchronization error for one timeline and returns an optional time span, which may be
 * null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization
{
	public interface IServerTimelineSynchronizationErrorHandler
	{
		Task<TimeSpan?> HandleAsync(string timelineKey, CancellationToken cancellationToken);
	}
}
