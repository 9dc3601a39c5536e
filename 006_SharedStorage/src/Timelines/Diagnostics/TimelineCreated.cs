/*
 * Empty type with no data; only its type carries meaning.
 */
namespace Shared.Storage.Timelines.Diagnostics
{
	public class TimelineCreated
	{
	}
}
