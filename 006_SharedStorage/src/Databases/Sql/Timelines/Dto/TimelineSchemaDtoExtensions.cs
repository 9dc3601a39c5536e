/*
 * Rebuilds a ChangeLogSchema from the stored schema type and entity types. EntityTypes must not be
 * null because Select is called on it directly. A null Type gives a null schema type.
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
	public static class TimelineSchemaDtoExtensions
	{
		public static Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchema CreateSchema(this TimelineSchemaDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchema(dto.Type.CreateSchemaType(), dto.EntityTypes.Select(et => et.CreateTimelineEntityType()));
		}
	}
}
