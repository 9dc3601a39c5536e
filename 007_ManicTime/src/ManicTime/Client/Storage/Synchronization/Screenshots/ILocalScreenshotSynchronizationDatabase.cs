/*
 * Adds to the screenshot store contract a flag telling whether screenshots are deleted after
 * synchronization.
 */
namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
	public interface ILocalScreenshotSynchronizationDatabase : IScreenshotSynchronizationDatabase
	{
		bool DeleteScreenshotsAfterSynchronization { get; }
	}
}
