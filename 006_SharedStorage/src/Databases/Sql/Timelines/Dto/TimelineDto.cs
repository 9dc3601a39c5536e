/*
 * Converts a Timeline into a flat, mostly string-based form for storage. Nested parts go through
 * their own DTO CreateFrom methods: the schema becomes a TimelineSchemaDto, and each change log
 * becomes a TimelineChangeLogDto that keeps only its key. Rebuilding therefore needs the change
 * logs supplied separately. Device update state, last update and properties are not captured here;
 * they have their own DTOs, which are passed in beside this one when the Timeline is rebuilt.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	/// <summary>
	/// Immutable key/value pair used for UndoChangeLogUnusedUtcTimes, which is stored as an array
	/// of pairs instead of as a dictionary.
	/// </summary>
	public class KeyValuePairDto<TKey, TValue>
	{
		public TKey Key { get; }
		public TValue Value { get; }

		public KeyValuePairDto(TKey key, TValue value)
		{
			Key = key;
			Value = value;
		}
	}

	public class TimelineDto
	{
		public string TimelineKey { get; set; }
		public string PublishKey { get; set; }
		public string SingleInstanceKey { get; set; }
		public string EnvironmentId { get; set; }
		public int OwnerId { get; set; }
		public string Name { get; set; }
		public TimelineSchemaDto Schema { get; set; }
		public TimelineChangeLogDto PublicChangeLog { get; set; }
		public TimelineChangeLogDto PrivateChangeLog { get; set; }
		public TimelineChangeLogDto[] UndoChangeLogs { get; set; }
		public KeyValuePairDto<string, DateTime>[] UndoChangeLogUnusedUtcTimes { get; set; }
		public string UpdateProtocol { get; set; }
		public string Timestamp { get; set; }

		public static TimelineDto CreateFrom(Shared.Storage.Timelines.Timeline timeline)
		{
			// A null timeline maps to a null DTO.
			if (timeline == null)
			{
				return null;
			}
			// UpdateProtocol and Timestamp use null-conditional calls, so a missing value stays
			// null. Undo change logs and unused times are copied into arrays in the source's
			// enumeration order.
			var dto = new TimelineDto
			          {
				          TimelineKey = timeline.TimelineKey,
				          PublishKey = timeline.PublishKey,
				          SingleInstanceKey = timeline.SingleInstanceKey,
				          EnvironmentId = timeline.EnvironmentId,
				          OwnerId = timeline.OwnerId,
				          Name = timeline.Name,
				          Schema = TimelineSchemaDto.CreateFrom(timeline.Schema),
				          PublicChangeLog = TimelineChangeLogDto.CreateFrom(timeline.PublicChangeLog),
				          PrivateChangeLog = TimelineChangeLogDto.CreateFrom(timeline.PrivateChangeLog),
				          UndoChangeLogs = timeline.UndoChangeLogs.Select(TimelineChangeLogDto.CreateFrom).ToArray(),
				          UndoChangeLogUnusedUtcTimes = timeline.UndoChangeLogUnusedUtcTimes.Select(x => new KeyValuePairDto<string, DateTime>(x.Key, x.Value)).ToArray(),
				          UpdateProtocol = timeline.UpdateProtocol?.ToString(),
				          Timestamp = timeline.Timestamp?.Format()
			          };
			return dto;
		}
	}
}
