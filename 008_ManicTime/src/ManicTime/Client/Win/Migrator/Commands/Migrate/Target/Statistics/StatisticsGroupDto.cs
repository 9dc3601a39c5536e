/*
 * Holds an immutable statistics group that StatisticsDatabase stores as a document. Changes
 * produce new instances. Update replaces the editable fields but keeps the id, timestamp and
 * update time. SetMetadata, which the database configuration calls, replaces only those three
 * values and keeps everything else.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	public class StatisticsGroupDto
	{
		public int StatisticsGroupId { get; }
		public string Name { get; }
		public int DisplayOrder { get; }
		public int StatisticsGroupType { get; }
		public int? ChartType { get; }
		public int? GroupBy { get; }
		public string Timestamp { get; }
		public DateTime UpdatedUtcTime { get; }
		public IReadOnlyList<StatisticsDto> Statistics { get; }

		[JsonConstructor]
		public StatisticsGroupDto(
			int statisticsGroupId,
			string name,
			int statisticsGroupType,
			int displayOrder,
			int? chartType,
			int? groupBy,
			string timestamp,
			DateTime updatedUtcTime,
			IReadOnlyList<StatisticsDto> statistics)
		{
			StatisticsGroupId = statisticsGroupId;
			Name = name;
			DisplayOrder = displayOrder;
			StatisticsGroupType = statisticsGroupType;
			ChartType = chartType;
			GroupBy = groupBy;
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
			Statistics = statistics;
		}

		/// <summary>
		/// Builds a group that has not been stored yet. The id stays 0, the timestamp stays null
		/// and the update time stays default(DateTime). MigrateAsync treats the zero id as a
		/// request to create the group.
		/// </summary>
		public StatisticsGroupDto(
			string name,
			int statisticsGroupType,
			int displayOrder,
			int? chartType,
			int? groupBy,
			IReadOnlyList<StatisticsDto> statistics)
		{
			Name = name;
			DisplayOrder = displayOrder;
			StatisticsGroupType = statisticsGroupType;
			ChartType = chartType;
			GroupBy = groupBy;
			Statistics = statistics;
		}

		/// <summary>
		/// Carries over Timestamp because the database configuration derives the next timestamp
		/// from the current one. Carries over the id so that MigrateAsync still routes the result
		/// to an update.
		/// </summary>
		public StatisticsGroupDto Update(
			string name,
			int statisticsGroupType,
			int displayOrder,
			int? chartType,
			int? groupBy,
			IReadOnlyList<StatisticsDto> statistics)
		{
			return new StatisticsGroupDto(
				statisticsGroupId: StatisticsGroupId,
				name: name,
				statisticsGroupType: statisticsGroupType,
				displayOrder: displayOrder,
				chartType: chartType,
				groupBy: groupBy,
				timestamp: Timestamp,
				updatedUtcTime: UpdatedUtcTime,
				statistics: statistics);
		}

		/// <summary>
		/// Used by the metadata callback after a store call, with the id parsed back from the
		/// document's string id.
		/// </summary>
		public StatisticsGroupDto SetMetadata(
			int statisticsGroupId,
			string timestamp,
			DateTime updatedUtcTime)
		{
			return new StatisticsGroupDto(
				statisticsGroupId: statisticsGroupId,
				name: Name,
				statisticsGroupType: StatisticsGroupType,
				displayOrder: DisplayOrder,
				chartType: ChartType,
				groupBy: GroupBy,
				timestamp: timestamp,
				updatedUtcTime: updatedUtcTime,
				statistics: Statistics);
		}
	}
}
