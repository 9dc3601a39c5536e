/*
 * Carries a TimelineHistoryEntry's values one-to-one for storage: the id, timeline and publish
 * keys, event type, event details, environment and creation time.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineHistoryEntryDto
	{
		public int TimelineHistoryEntryId { get; set; }
		public string TimelineKey { get; set; }
		public string TimelinePublishKey { get; set; }
		public string EventType { get; set; }
		public ExpandoObject EventDetails { get; set; }
		public SystemEnvironment Environment { get; set; }
		public DateTime CreatedUtcTime { get; set; }

		public static TimelineHistoryEntryDto CreateFrom(Shared.Storage.Timelines.Diagnostics.TimelineHistoryEntry entry)
		{
			// A null entry maps to a null DTO.
			if (entry == null)
			{
				return null;
			}
			// Every field is taken as is with no conversion to strings, so event details stay an
			// ExpandoObject and the environment stays a SystemEnvironment.
			var dto = new TimelineHistoryEntryDto
			          {
				          TimelineHistoryEntryId = entry.TimelineHistoryEntryId,
				          TimelineKey = entry.TimelineKey,
				          TimelinePublishKey = entry.TimelinePublishKey,
				          EventType = entry.EventType,
				          EventDetails = entry.EventDetails,
				          Environment = entry.Environment,
				          CreatedUtcTime = entry.CreatedUtcTime
			          };
			return dto;
		}
	}
}
