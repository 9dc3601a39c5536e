/*
 * Extends the shared screenshot store contract with an asynchronous, cancellable upload of one
 * ScreenshotResource.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;

namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
	public interface IRemoteScreenshotSynchronizationDatabase : IScreenshotSynchronizationDatabase
	{
		Task SendScreenshotAsync(ScreenshotResource screenshot, CancellationToken cancellationToken);
	}
}
