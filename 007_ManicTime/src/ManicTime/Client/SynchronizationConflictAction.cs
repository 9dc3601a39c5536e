/*
 * Lists the two ways to resolve a synchronization conflict: republish or merge.
 */
namespace ManicTime.Client
{
	public enum SynchronizationConflictAction
	{
		Republish,
		Merge
	}
}
