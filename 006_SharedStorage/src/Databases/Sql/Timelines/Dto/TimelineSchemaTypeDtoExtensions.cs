/*
 * Rebuilds a ChangeLogSchemaType, recursing through BaseType until a null DTO ends the chain. The
 * version string is parsed with new Version, so "1.2" gives major 1 and minor 2.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class TimelineSchemaTypeDtoExtensions
	{
		public static Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType CreateSchemaType(this TimelineSchemaTypeDto dto)
		{
			if (dto == null)
			{
				return null;
			}
			return new Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType(dto.BaseType.CreateSchemaType(), dto.Name, new Version(dto.Version));
		}
	}
}
