/*
 * Lists the reasons screenshot synchronization can fail: remote disabled, remote environment not
 * initialized, or bad local or remote state.
 */
using Shared.Storage;

namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
	public enum ScreenshotSynchronizationExceptionStatus
	{
		RemoteDisabled,
		RemoteEnvironmentNotInitialized,
		ErrorLocalState,
		ErrorRemoteState
	}
}
