/*
 * Reads screenshot synchronization state asynchronously, with a flag telling whether this is the
 * first synchronization.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
	public interface IScreenshotSynchronizationDatabase
	{
		Task<ScreenshotSynchronizationState> GetScreenshotStateAsync(bool isFirstSync, CancellationToken cancellationToken);
	}
}
