/*
 * Rebuilds a ChangeLogEntityType, converting each stored field back. Fields must not be null,
 * since Select is called on it directly. A null DTO gives null.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineEntityTypeDtoExtensions
	{
		public static Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogEntityType CreateTimelineEntityType(this TimelineEntityTypeDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogEntityType(dto.Name, dto.KeyFieldName, dto.Fields.Select(f => f.CreateTimelineEntityField()));
		}
	}
}
