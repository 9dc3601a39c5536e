/*
 * Stores a ChangeLogSchemaType, including its chain of base types as nested DTOs, with the version
 * written as a string.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelineSchemaTypeDto
	{
		public TimelineSchemaTypeDto BaseType { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }

		public static TimelineSchemaTypeDto CreateFrom(Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType schema)
		{
			if (schema == null)
			{
				return null;
			}
			// BaseType is filled by calling CreateFrom recursively, and the chain ends where a
			// base type is null, which maps to null.
			var dto = new TimelineSchemaTypeDto
			          {
				          BaseType = CreateFrom(schema.BaseType),
				          Name = schema.Name,
				          Version = schema.Version.ToString()
			          };
			return dto;
		}
	}
}
