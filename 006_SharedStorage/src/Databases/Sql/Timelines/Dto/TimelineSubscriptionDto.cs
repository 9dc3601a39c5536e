/*
 * Stores a TimelineSubscription with its position and timestamp written as strings. It also builds
 * a lookup key from the subscription name and the timeline publish key.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineSubscriptionDto
	{
		public string SubscriptionKey { get; set; }
		public string SubscriptionName { get; set; }
		public string TimelineKey { get; set; }
		public string TimelinePublishKey { get; set; }
		public string SubscriptionPosition { get; set; }
		public DateTime UpdatedUtcTime { get; set; }
		public string Timestamp { get; set; }

		public static TimelineSubscriptionDto CreateFrom(TimelineSubscription timelineSubscription)
		{
			if (timelineSubscription == null)
			{
				return null;
			}
			// SubscriptionPosition uses a null-conditional call, so a null position stays null.
			// Timestamp is formatted directly.
			var dto = new TimelineSubscriptionDto
			          {
				          SubscriptionKey = timelineSubscription.SubscriptionKey,
				          SubscriptionName = timelineSubscription.SubscriptionName,
				          TimelineKey = timelineSubscription.TimelineKey,
				          TimelinePublishKey = timelineSubscription.TimelinePublishKey,
				          SubscriptionPosition = timelineSubscription.SubscriptionPosition?.Format(),
				          UpdatedUtcTime = timelineSubscription.UpdatedUtcTime,
				          Timestamp = timelineSubscription.Timestamp.Format()
			          };
			return dto;
		}

		public string GetKey()
		{
			return GetKey(SubscriptionName, TimelinePublishKey);
		}

		/// <summary>
		/// Joins the subscription name and timeline publish key with a slash, so "Sync" and "P1"
		/// give "Sync/P1". SubscriptionKey is not part of this key.
		/// </summary>
		public static string GetKey(string subscriptionName, string timelinePublishKey)
		{
			return subscriptionName + "/" + timelinePublishKey;
		}
	}
}
