/*
 * Rebuilds a TimelineLastUpdate from the environment and update time. The stored timeline key is
 * not used, and a null DTO gives null.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineLastUpdateDtoExtensions
	{
		public static TimelineLastUpdate CreateTimelineLastUpdate(this TimelineLastUpdateDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new TimelineLastUpdate(dto.Environment, dto.UpdatedUtcTime);
		}
	}
}
