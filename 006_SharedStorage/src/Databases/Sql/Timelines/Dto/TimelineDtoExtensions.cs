/*
 * Rebuilds a Timeline from a TimelineDto plus the parts stored apart from it. These are the device
 * update state, the last update, the properties, and a dictionary of change logs keyed by
 * ChangeLogKey. Each nested DTO is turned back into its domain object by its own extension method.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineDtoExtensions
	{
		public static Timeline CreateTimeline(this TimelineDto dto, DeviceUpdateStateDto deviceUpdateState, TimelineLastUpdateDto lastUpdateDto, IDictionary<string, Shared.Storage.Timelines.ChangeLogs.ChangeLog> changeLogs, TimelinePropertyDto[] properties)
		{
			if (dto == null)
			{
				return null;
			}
			// Every change log key in the DTO must be present in changeLogs, or the dictionary
			// indexer throws. Only the public and private logs are null-checked; undo logs are
			// looked up directly. A null properties array passes null to CreatePropertyDict.
			var timeline = Timeline.CreateFromValues(
				dto.TimelineKey,
				dto.PublishKey,
				dto.SingleInstanceKey,
				dto.EnvironmentId,
				dto.OwnerId,
				dto.Name,
				dto.Schema.CreateSchema(),
				(dto.PublicChangeLog == null ? null : changeLogs[dto.PublicChangeLog.ChangeLogKey]),
				(dto.PrivateChangeLog == null ? null : changeLogs[dto.PrivateChangeLog.ChangeLogKey]),
				dto.UndoChangeLogs.Select(s => changeLogs[s.ChangeLogKey]).ToArray(),
				dto.UndoChangeLogUnusedUtcTimes.Select(x => new KeyValuePair<string, DateTime>(x.Key, x.Value)).ToReadOnlyDictionary(),
				deviceUpdateState.CreateDeviceUpdateState(),
				TimelineUpdateProtocolParser.Parse(dto.UpdateProtocol),
				lastUpdateDto.CreateTimelineLastUpdate(),
				Timeline.CreatePropertyDict(properties?.Select(p => p.CreateProperty())),
				RandomSequence.Parse(dto.Timestamp)
			);
			return timeline;
		}
	}
}
