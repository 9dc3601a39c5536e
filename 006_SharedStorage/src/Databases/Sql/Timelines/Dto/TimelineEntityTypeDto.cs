/*
 * Stores a schema entity type by its name, key field name, and fields converted to
 * TimelineEntityFieldDto.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineEntityTypeDto
	{
		public string Name { get; set; }
		public string KeyFieldName { get; set; }
		public TimelineEntityFieldDto[] Fields { get; set; }

		public static TimelineEntityTypeDto CreateFrom(Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogEntityType entityType)
		{
			if (entityType == null)
			{
				return null;
			}
			// Fields are sorted by name, so the stored array has the same order for equal entity
			// types whatever the order of Fields.Values.
			var dto = new TimelineEntityTypeDto
			          {
				          Name = entityType.Name,
				          KeyFieldName = entityType.KeyFieldName,
				          Fields = entityType.Fields.Values.OrderBy(f => f.Name).Select(TimelineEntityFieldDto.CreateFrom).ToArray()
			          };
			return dto;
		}
	}
}
