/*
 * Stores a ChangeLogEntityField as its name and the name of the entity type it references, so
 * TimelineEntityFieldDtoExtensions can rebuild it.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineEntityFieldDto
	{
		public string Name { get; set; }
		public string ReferencedEntityTypeName { get; set; }
		public string GroupName { get; set; }

		public static TimelineEntityFieldDto CreateFrom(Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogEntityField field)
		{
			// A null field maps to null.
			if (field == null)
			{
				return null;
			}
			var dto = new TimelineEntityFieldDto
			          {
				          Name = field.Name,
				          ReferencedEntityTypeName = field.ReferencedEntityTypeName
			          };
			return dto;
		}
	}
}
