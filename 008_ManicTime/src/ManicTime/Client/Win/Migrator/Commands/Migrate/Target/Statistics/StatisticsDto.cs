/*
 * Describes one statistic inside a statistics group, and is read from JSON through the annotated
 * constructor. Two factories fill it in two shapes. Group statistics carry a key, group keys,
 * folder keys, an operator and visibility. Top statistics carry a count, a top type and a single
 * folder key. In each shape the fields that belong to the other shape are left null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	public class StatisticsDto
	{
		public string Key { get; }
		public string Name { get; }
		public int Color { get; }

		public string SchemaName { get; }
		public string StatisticsType { get; }
		public int? TopCount { get; }
		public int? TopType { get; }

		public IReadOnlyList<StatisticsGroupKeyDto> GroupKeys { get; }
		public IReadOnlyList<string> FolderKeys { get; }
		public string FolderKey { get; }

		public string Operator { get; }
		public bool? IsVisible { get; }

		[JsonConstructor]
		public StatisticsDto(
			string key,
			string name,
			int color,
			string schemaName,
			string statisticsType,
			int? topCount,
			int? topType,
			StatisticsGroupKeyDto[] groupKeys,
			string[] folderKeys,
			string folderKey,
			string @operator,
			bool? isVisible)
		{
			Key = key;
			Name = name;
			Color = color;

			SchemaName = schemaName;
			StatisticsType = statisticsType;
			TopCount = topCount;
			TopType = topType;

			GroupKeys = groupKeys;
			FolderKeys = folderKeys;
			FolderKey = folderKey;

			Operator = @operator;
			IsVisible = isVisible;
		}

		/// <summary>
		/// Here isVisible is a plain bool, so every group statistic gets a visibility value even
		/// though the property is nullable.
		/// </summary>
		public static StatisticsDto CreateGroupStatisticsDto(
			string key,
			string name,
			int color,
			string schemaName,
			string statisticsType,
			StatisticsGroupKeyDto[] groupKeys,
			string[] folderKeys,
			string @operator,
			bool isVisible)
		{
			return new StatisticsDto(
				key: key,
				name: name,
				color: color,
				schemaName: schemaName,
				statisticsType: statisticsType,
				topCount: null,
				topType: null,
				groupKeys: groupKeys,
				folderKeys: folderKeys,
				folderKey: null,
				@operator: @operator,
				isVisible: isVisible);
		}

		/// <summary>
		/// A top statistic has no key, group keys, folder keys, operator or visibility. All of
		/// these stay null, so callers must check for null before reading them.
		/// </summary>
		public static StatisticsDto CreateTopStatisticsDto(
			string name,
			int color,
			string schemaName,
			string statisticsType,
			int topCount,
			int topType,
			string folderKey)
		{
			return new StatisticsDto(
				key: null,
				name: name,
				color: color,
				schemaName: schemaName,
				statisticsType: statisticsType,
				topCount: topCount,
				topType: topType,
				groupKeys: null,
				folderKeys: null,
				folderKey: folderKey,
				@operator: null,
				isVisible: null);
		}
	}
}
