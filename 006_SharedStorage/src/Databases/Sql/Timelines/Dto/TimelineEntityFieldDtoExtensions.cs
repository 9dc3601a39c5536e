/*
 * Rebuilds a ChangeLogEntityField from the stored name and referenced entity type name. Null input
 * gives null, so null entries in an entity type's field array pass through.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineEntityFieldDtoExtensions
	{
		public static Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogEntityField CreateTimelineEntityField(this TimelineEntityFieldDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogEntityField(dto.Name, dto.ReferencedEntityTypeName);
		}
	}
}
