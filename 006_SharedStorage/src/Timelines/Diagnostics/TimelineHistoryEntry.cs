/*
 * Immutable record of one timeline history event. It holds the timeline's keys, the event type,
 * its free-form details, the system environment when it happened and the UTC creation time.
 */
using Finkit.ManicTime.Shared.SystemInformation;
using System;
using System.Dynamic;

namespace Shared.Storage.Timelines.Diagnostics
{
	public class TimelineHistoryEntry
	{
		public int TimelineHistoryEntryId { get; }
		public string TimelineKey { get; }
		public string TimelinePublishKey { get; }
		public string EventType { get; }
		/// <summary>
		/// An ExpandoObject lets the details carry any set of named properties per event type.
		/// </summary>
		public ExpandoObject EventDetails { get; }
		public SystemEnvironment Environment { get; }
		public DateTime CreatedUtcTime { get; }

		/// <summary>
		/// No argument is checked, so null values are stored as given.
		/// </summary>
		public TimelineHistoryEntry(int timelineHistoryEntryId, string timelineKey, string timelinePublishKey, string eventType, ExpandoObject eventDetails, SystemEnvironment environment, DateTime createdUtcTime)
		{
			TimelineHistoryEntryId = timelineHistoryEntryId;
			TimelineKey = timelineKey;
			TimelinePublishKey = timelinePublishKey;
			EventType = eventType;
			EventDetails = eventDetails;
			Environment = environment;
			CreatedUtcTime = createdUtcTime;
		}
	}
}
