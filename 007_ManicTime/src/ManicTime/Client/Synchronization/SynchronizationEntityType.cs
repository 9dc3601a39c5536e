/*
 * Tells which kind of data is being synchronized: timelines or screenshots.
 */
namespace ManicTime.Client.Synchronization
{
	public enum SynchronizationEntityType
	{
		Timeline,
		Screenshots
	}
}
