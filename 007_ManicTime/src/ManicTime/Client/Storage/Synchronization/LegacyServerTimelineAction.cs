/*
 * Names the two choices for a legacy server timeline: delete it, or do nothing.
 */
namespace ManicTime.Client.Storage.Synchronization
{
	public enum LegacyServerTimelineAction
	{
		Delete,
		None
	}
}
