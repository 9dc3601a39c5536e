using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Common.Structs;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using Shared.Storage.IO;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal static partial class StatisticsMigrator
{
	private static readonly BiDictionary<TargetKind, string> ItemTypeTable = new BiDictionary<TargetKind, string>();

	static StatisticsMigrator()
	{
		ItemTypeTable.Add(TargetKind.Primary, "StatisticsItemType.Activity");
		ItemTypeTable.Add(TargetKind.Secondary, "StatisticsItemType.Application");
		ItemTypeTable.Add(TargetKind.Tertiary, "StatisticsItemType.Document");
		ItemTypeTable.Add(TargetKind.Quaternary, "StatisticsItemType.Tag");
	}

	internal enum TargetKind
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2,
		Quaternary = 3
	}

	public static StatisticsGroupDto[] ReadStatisticsGroups(SourceDatabaseReader sourceDatabaseReader, CancellationToken  cancellationToken)
	{
		var sourceStatisticsGroups = sourceDatabaseReader.GetStatisticsGroups(cancellationToken).ToArray();
		var sourceStatistics = sourceDatabaseReader.GetStatistics(cancellationToken).ToArray();
		var sourceTopStatistics = sourceDatabaseReader.GetTopStatistics(cancellationToken).ToArray();
		var sourceGroupStatistics = sourceDatabaseReader.GetGroupStatistics(cancellationToken).ToArray();
		var sourceGroupsStatisticsesGroups = sourceDatabaseReader.GetGroupStatisticsGroups(cancellationToken).ToArray();
		var sourceTimelines = sourceDatabaseReader.GetTimelines(cancellationToken).ToArray();

		List<StatisticsGroupDto> statisticsGroups = new List<StatisticsGroupDto>();
		foreach (var sourceStatisticsGroup in sourceStatisticsGroups)
		{
			var sourceStatisticsItems = sourceStatistics.Where(s => sourceStatisticsGroup.Id == s.StatisticsGroupId);
			List<StatisticsDto> statisticsItems = new List<StatisticsDto>();
			foreach (var sourceStatisticsItem in sourceStatisticsItems)
			{
				// Per-item matches are linear scans over the preloaded arrays, so cost grows with
				// the product of statistics rows and each side table; only the first match by Id
				// is used.
				var sourceTopStatisticsItem = sourceTopStatistics.FirstOrDefault(s => s.Id == sourceStatisticsItem.Id);
				var sourceGroupStatistic = sourceGroupStatistics.FirstOrDefault(s => s.Id == sourceStatisticsItem.Id);
				var sourceTimeline = sourceTimelines.FirstOrDefault(s => s.Id == sourceStatisticsItem.SourceTimelineId);

				// A fresh Guid per item means the same source data produces different ids on every
				// run.
				var joinedId = Guid.NewGuid();

				var timelineIdentifier = sourceTimeline != null ? GetTimelineIdentifier(sourceTimeline) : null;

				// Group statistics take precedence: an item present in both the group and top
				// tables is written only as a group statistic.
				if (sourceGroupStatistic != null)
				{
					var idFilter = sourceGroupsStatisticsesGroups
						.Where(s => s.Id == sourceStatisticsItem.Id)
						.ToArray();
					var sourceFolderIds = idFilter
						.Where(s => s.FolderId != null)
						.Select(s => s.FolderId.Value)
						.ToArray();
					var sourceTagIds = idFilter
						.Where(s => s.TagId != null)
						.Select(s => s.TagId.Value)
						.ToArray();

					// Skips the reader call when no folder ids are linked, returning an empty set
					// instead.
					var sourceGroups = sourceFolderIds.Any()
						? sourceDatabaseReader.GetGroups(sourceFolderIds, cancellationToken).ToArray()
						: new SourceGroup[0];

					var sourceFolderGroupIds = sourceGroups.Where(s => s.FolderId != null).Select(s => s.FolderId.Value).ToArray();

					// Folder ids from groups and tag ids share one lookup, so a tag id must also
					// be a folder id; ids missing from the result map to null through
					// GetValueOrDefault.
					var sourceGroupFolders = !sourceFolderGroupIds.Any() && !sourceTagIds.Any()
						? new Dictionary<int, string>()
						: sourceDatabaseReader.GetFolders(sourceFolderGroupIds.Union(sourceTagIds).Distinct().ToArray(), cancellationToken)
						.ToDictionary(s => s.Id, s => GetFolderIdentifier(timelineIdentifier, s));

					var groupIdentifiers = sourceGroups.Select(s => new StatisticsGroupKeyDto(
						GetSourceGroupIdentifier(timelineIdentifier, s),
						(int)GetKeyOrder(timelineIdentifier, null, s.FolderId != null ? sourceGroupFolders.GetValueOrDefault(s.FolderId.Value) : null)))
						.ToArray();

					// Keeps one entry per tag link, in link order, including nulls for tags with
					// no folder row.
					var tags = sourceTagIds.Select(s => sourceGroupFolders.GetValueOrDefault(s)).ToArray();

					statisticsItems.Add(new StatisticsDto(
						$"{joinedId}",
						sourceStatisticsItem.Type,
						sourceStatisticsItem.Time,
						timelineIdentifier,
						sourceStatisticsItem.Name,
						groupIdentifiers,
						tags,
						sourceGroupStatistic.Delta,
						sourceStatisticsItem.Category));
					continue;
				}

				if (sourceTopStatisticsItem != null)
				{
					// Single throws unless the reader returns exactly one folder for the id, so a
					// dangling FolderId aborts the whole read.
					var folderIdentifier = sourceTopStatisticsItem.FolderId != null ? GetFolderIdentifier(timelineIdentifier, sourceDatabaseReader.GetFolders(new[] { sourceTopStatisticsItem.FolderId.Value }, cancellationToken).Single()) : null;
					statisticsItems.Add(new StatisticsDto(
						sourceStatisticsItem.Type,
						sourceStatisticsItem.Time,
						sourceTimeline != null ? GetTimelineIdentifier(sourceTimeline) : null,
						sourceStatisticsItem.Name,
						sourceTopStatisticsItem.TagUsed,
						Convert.ToInt32(sourceTopStatisticsItem.Order),
						folderIdentifier));
					continue;
				}

				// Items in neither table keep only type, time and name; the timeline identifier is
				// dropped even when a timeline was found.
				statisticsItems.Add(new StatisticsDto(
					null,
					sourceStatisticsItem.Type,
					sourceStatisticsItem.Time,
					null,
					sourceStatisticsItem.Name,
					null,
					null,
					null,
					null,
					null,
					null,
					null));
			}

			// Each group gets a new Guid, so repeated runs never reuse group ids.
			StatisticsGroupDto statisticsGroup = new StatisticsGroupDto(
				0,
				sourceStatisticsGroup.FromTimeUtc,
				sourceStatisticsGroup.ToTimeUtc,
				sourceStatisticsGroup.SchemaVersionMajor,
				sourceStatisticsGroup.SchemaVersionMinor,
				sourceStatisticsGroup.Total,
				null,
				Guid.NewGuid(),
				statisticsItems);

			statisticsGroups.Add(statisticsGroup);
		}

		return statisticsGroups.ToArray();
	}

	private static string GetSourceGroupIdentifier(string timelineIdentifier, SourceGroup group)
	{
		string identifier;
		string name;
		string friendlyName;
		KeyValuePair<string, object>[] additionalProperties;
		GroupValuesExtractor.GetGroupParams(timelineIdentifier, group, out identifier, out name, out friendlyName, out additionalProperties);

		return identifier;
	}

	private static string GetFolderIdentifier(string timelineIdentifier, SourceFolder folder)
	{
		string timelineIdentifierToUse;
		string groupName;
		string friendlyName;
		FolderValuesExtractor.GetFolderParams(timelineIdentifier, folder, out timelineIdentifierToUse, out groupName, out friendlyName);

		return timelineIdentifierToUse;
	}

	private static int GetKeyType(string timelineId)
	{
		// Throws when the identifier is not one of the four registered item types; the cast relies
		// on TargetKind values 0 to 3.
		return (int) ItemTypeTable.GetByValue(timelineId);
	}

	private static string GetTimelineIdentifier(SourceTimeline timeline)
	{
		// Matches on the enum's name text, so the source string must equal it exactly, case
		// included.
		ChangeLogSchema schema = ChangeLogSchemas.All.FirstOrDefault(s => s.TimelineType.ToString() == timeline.TimelineType);
		if (schema == null)
		{
			throw new ArithmeticException("Cannot find timeline schema for '" + timeline.TimelineType + "'");
		}
		return schema.TimelineType.ToString();
	}

}
