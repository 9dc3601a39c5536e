/*
 * Stores a TimelineLastUpdate, that is its environment and UTC update time, together with the key
 * of the timeline it belongs to. The key is passed in separately because the domain object's
 * values do not include it.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineLastUpdateDto
	{
		public string TimelineKey { get; set; }
		public SystemEnvironment Environment { get; set; }
		public DateTime UpdatedUtcTime { get; set; }

		public static TimelineLastUpdateDto CreateFrom(string timelineKey, TimelineLastUpdate timelineLastUpdate)
		{
			// A null last update gives a null DTO.
			if (timelineLastUpdate == null)
			{
				return null;
			}
			var dto = new TimelineLastUpdateDto
			          {
				          TimelineKey = timelineKey,
				          Environment = timelineLastUpdate.Environment,
				          UpdatedUtcTime = timelineLastUpdate.UpdatedUtcTime
			          };
			return dto;
		}
	}
}
