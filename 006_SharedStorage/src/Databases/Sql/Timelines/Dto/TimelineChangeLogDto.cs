/*
 * Keeps only a change log's key. TimelineDtoExtensions.CreateTimeline resolves that key back to a
 * ChangeLog through the dictionary its caller supplies.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineChangeLogDto
	{
		public string ChangeLogKey { get; set; }

		public static TimelineChangeLogDto CreateFrom(Shared.Storage.Timelines.ChangeLogs.ChangeLog changeLog)
		{
			// A null change log gives null, which lets TimelineDto record an absent public or
			// private log.
			if (changeLog == null)
			{
				return null;
			}
			var dto = new TimelineChangeLogDto
			          {
				          ChangeLogKey = changeLog.ChangeLogKey
			          };
			return dto;
		}
	}
}
