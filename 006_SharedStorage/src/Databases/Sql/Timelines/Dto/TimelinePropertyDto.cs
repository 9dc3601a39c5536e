/*
 * Stores one timeline property with the key of the timeline that owns it. CreateProperty converts
 * it back, and FormatId builds an identifier from the timeline key and property name.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class TimelinePropertyDto
	{
		public string TimelineKey { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
		public DateTime UpdatedUtcTime { get; set; }
		public bool IsPublic { get; set; }

		public static TimelinePropertyDto CreateFrom(string timelineKey, TimelineProperty property)
		{
			// A null property gives a null DTO.
			if (property == null)
			{
				return null;
			}
			var dto = new TimelinePropertyDto
			          {
				          TimelineKey = timelineKey,
				          Name = property.Name,
				          Value = property.Value,
				          UpdatedUtcTime = property.UpdatedUtcTime,
				          IsPublic = property.IsPublic
			          };
			return dto;
		}

		public TimelineProperty CreateProperty()
		{
			return new TimelineProperty(Name, Value, UpdatedUtcTime, IsPublic);
		}

		public string FormatId()
		{
			return FormatId(TimelineKey, Name);
		}

		/// <summary>
		/// Joins the timeline key and the upper-cased property name with a slash, so names that
		/// differ only in case give the same id. For example, "T1" and "color" give "T1/COLOR". A
		/// null propertyName throws.
		/// </summary>
		public static string FormatId(string timelineKey, string propertyName)
		{
			return timelineKey + "/" + propertyName.ToUpperInvariant();
		}
	}
}
