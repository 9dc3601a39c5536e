/*
 * Lists synchronization status events: start, completion, progress and error.
 */
namespace ManicTime.Client.Synchronization
{
	public enum SynchronizationStatusChangeType
	{
		Started,

		Completed,

		ProgressChanged,

		ErrorOccured
	}
}
