/*
 * Rebuilds a TimelineSubscription by parsing the stored position and timestamp with
 * RandomSequence.Parse and passing the other fields unchanged. A null DTO gives null.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineSubscriptionDtoExtensions
	{
		public static TimelineSubscription CreateTimelineSubscription(this TimelineSubscriptionDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new TimelineSubscription(dto.SubscriptionKey, dto.SubscriptionName, dto.TimelineKey, dto.TimelinePublishKey, RandomSequence.Parse(dto.SubscriptionPosition), dto.UpdatedUtcTime, RandomSequence.Parse(dto.Timestamp));
		}
	}
}
