/*
 * Rebuilds a TimelineHistoryEntry by passing every DTO field unchanged to its constructor,
 * mirroring TimelineHistoryEntryDto.CreateFrom. A null DTO gives null.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineHistoryEntryDtoExtensions
	{
		public static Shared.Storage.Timelines.Diagnostics.TimelineHistoryEntry CreateTimelineHistoryEntry(this TimelineHistoryEntryDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new Shared.Storage.Timelines.Diagnostics.TimelineHistoryEntry(dto.TimelineHistoryEntryId, dto.TimelineKey, dto.TimelinePublishKey, dto.EventType, dto.EventDetails, dto.Environment, dto.CreatedUtcTime);
		}
	}
}
