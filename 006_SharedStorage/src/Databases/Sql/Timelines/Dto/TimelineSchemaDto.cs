/*
 * Stores a ChangeLogSchema as its schema type DTO and an array of entity type DTOs.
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
	public class TimelineSchemaDto
	{
		public TimelineSchemaTypeDto Type { get; set; }
		public TimelineEntityTypeDto[] EntityTypes { get; set; }

		public static TimelineSchemaDto CreateFrom(Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchema schema)
		{
			if (schema == null)
			{
				return null;
			}
			// Entity types keep the order of EntityTypes.Values with no sorting, unlike the fields
			// inside each entity type.
			var dto = new TimelineSchemaDto
			          {
				          Type = TimelineSchemaTypeDto.CreateFrom(schema.Type),
				          EntityTypes = schema.EntityTypes.Values.Select(TimelineEntityTypeDto.CreateFrom).ToArray()
			          };
			return dto;
		}
	}
}
