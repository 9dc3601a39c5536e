/*
 * Reads the statistics setup from a source database and rebuilds it as StatisticsGroupDto objects
 * for the target. ReadStatisticsGroups loads each source table once into arrays. Then, for each
 * statistics group, it joins the group's items in memory with the top-statistics, group-statistics
 * and timeline rows by id. A matching group-statistics row takes precedence over a top-statistics
 * row, and items with neither become bare DTOs. Group and folder rows are fetched from the reader
 * per item as needed, and identifiers come from the schema list and EntityValueFactory through the
 * private helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal static partial class StatisticsMigrator
{
	/// <summary>
	/// Pairs each StatisticsItemType with the string form read from the source TopType column, so
	/// GetKeyType can look entries up by that string.
	/// </summary>
	private static readonly BiDictionary<StatisticsItemType, string> ItemTypeTable = new BiDictionary<StatisticsItemType, string>();

	/// <summary>
	/// Fills the table once, before any static member runs. For example, the string
	/// "StatisticsItemType.Tag" pairs with Tag, whose value is 3.
	/// </summary>
	static StatisticsMigrator()
	{
		ItemTypeTable.Add(StatisticsItemType.Activity, "StatisticsItemType.Activity");
		ItemTypeTable.Add(StatisticsItemType.Application, "StatisticsItemType.Application");
		ItemTypeTable.Add(StatisticsItemType.Document, "StatisticsItemType.Document");
		ItemTypeTable.Add(StatisticsItemType.Tag, "StatisticsItemType.Tag");
	}

	internal enum StatisticsItemType
	{
		Activity = 0,
		Application = 1,
		Document = 2,
		Tag = 3
	}

	public static StatisticsGroupDto[] ReadStatisticsGroups(SourceDatabaseReader sourceDatabaseReader, CancellationToken  cancellationToken)
	{
		// All six sources are materialized with ToArray so the loops below filter in memory
		// instead of querying repeatedly. Each call gets the same cancellation token.
		var sourceStatisticsGroups = sourceDatabaseReader.GetStatisticsGroups(cancellationToken).ToArray();
		var sourceStatistics = sourceDatabaseReader.GetStatistics(cancellationToken).ToArray();
		var sourceTopStatistics = sourceDatabaseReader.GetTopStatistics(cancellationToken).ToArray();
		var sourceGroupStatistics = sourceDatabaseReader.GetGroupStatistics(cancellationToken).ToArray();
		var sourceGroupStatisticsGroups = sourceDatabaseReader.GetGroupStatisticsGroup(cancellationToken).ToArray();
		var sourceTimelines = sourceDatabaseReader.GetTimelines(cancellationToken).ToArray();

		List<StatisticsGroupDto> statisticsGroups = new List<StatisticsGroupDto>();
		foreach (var sourceStatisticsGroup in sourceStatisticsGroups)
		{
			// Items keep source order within each group. A group with no matching items still
			// yields a group with an empty list.
			var sourceStatisticsItems = sourceStatistics.Where(s => sourceStatisticsGroup.StatisticsGroupId == s.StatisticsGroupId);
			List<StatisticsDto> statisticsItems = new List<StatisticsDto>();
			foreach (var sourceStatisticsItem in sourceStatisticsItems)
			{
				// Top, group and timeline rows are matched by id with FirstOrDefault, so a missing
				// row gives null and only the first of any duplicates is used.
				var sourceTopStatisticsItem = sourceTopStatistics.FirstOrDefault(s => s.TopStatisticsId == sourceStatisticsItem.StatisticsId);
				var sourceGroupStatistic = sourceGroupStatistics.FirstOrDefault(s => s.GroupStatisticsId == sourceStatisticsItem.StatisticsId);
				var sourceTimeline = sourceTimelines.FirstOrDefault(s => s.TimelineId == sourceStatisticsItem.TimelineId);

				// A fresh Guid is made for every item, but only the group-statistics DTO receives
				// it, as text.
				var statisticsId = Guid.NewGuid();

				// Items without a timeline carry a null identifier. A timeline whose type name
				// matches no schema throws from GetTimelineIdentifier and aborts the whole read.
				var timelineIdentifier = sourceTimeline != null ? GetTimelineIdentifier(sourceTimeline) : null;

				// This check runs before the top-statistics check, so an item present in both
				// tables migrates as a group statistic.
				if (sourceGroupStatistic != null)
				{
					var groupLinks = sourceGroupStatisticsGroups
						.Where(s => s.GroupStatisticsId == sourceStatisticsItem.StatisticsId)
						.ToArray();
					// Each link row may name a group, a folder or both, and the two id lists are
					// split out separately. For example, links (group 5, no folder) and (no group,
					// folder 9) give group ids [5] and folder ids [9].
					var sourceGroupIds = groupLinks
						.Where(s => s.GroupId != null)
						.Select(s => s.GroupId.Value)
						.ToArray();
					var sourceFolderIds = groupLinks
						.Where(s => s.FolderId != null)
						.Select(s => s.FolderId.Value)
						.ToArray();

					// Skips the reader call when no group ids are linked, returning an empty set
					// instead.
					var sourceGroups = sourceGroupIds.Any()
						? sourceDatabaseReader.GetGroups(sourceGroupIds, cancellationToken).ToArray()
						: new SourceGroup[0];

					var sourceGroupFolderIds = sourceGroups.Where(s => s.FolderId != null).Select(s => s.FolderId.Value).ToArray();

					// The folders of the groups and the linked folders share one lookup; ids missing
					// from the result map to null through GetValueOrDefault.
					var sourceGroupFolders = !sourceGroupFolderIds.Any() && !sourceFolderIds.Any()
						? new Dictionary<int, string>()
						: sourceDatabaseReader.GetFolders(sourceGroupFolderIds.Union(sourceFolderIds).Distinct().ToArray(), cancellationToken)
						.ToDictionary(s => s.FolderId, s => GetFolderIdentifier(timelineIdentifier, s));

					// Each group's key pairs its EntityValueFactory identifier with a group type.
					// The type comes from the timeline and the group's folder identifier, which is
					// null when the group has no folder.
					var groupIdentifiers = sourceGroups.Select(s => new StatisticsGroupKeyDto(
						GetSourceGroupIdentifier(timelineIdentifier, s),
						(int)ReportGroupTypeMap.GetGroupType(timelineIdentifier, null, s.FolderId != null ? sourceGroupFolders.GetValueOrDefault(s.FolderId.Value) : null)))
						.ToArray();

					// Keeps one entry per folder link, in link order, including nulls for folders
					// with no folder row.
					var folders = sourceFolderIds.Select(s => sourceGroupFolders.GetValueOrDefault(s)).ToArray();

					statisticsItems.Add(StatisticsDto.CreateGroupStatisticsDto(
						$"{statisticsId}",
						sourceStatisticsItem.Name,
						sourceStatisticsItem.Color,
						timelineIdentifier,
						sourceStatisticsItem.StatisticsType,
						groupIdentifiers,
						folders,
						sourceGroupStatistic.Operator,
						sourceStatisticsItem.IsVisible));
					// Skips the top-statistics and bare branches for this item.
					continue;
				}

				if (sourceTopStatisticsItem != null)
				{
					// Fetches the one folder by id. Single throws if the reader returns no row or
					// more than one.
					var folderIdentifier = sourceTopStatisticsItem.FolderId != null ? GetFolderIdentifier(timelineIdentifier, sourceDatabaseReader.GetFolders(new[] { sourceTopStatisticsItem.FolderId.Value }, cancellationToken).Single()) : null;
					statisticsItems.Add(StatisticsDto.CreateTopStatisticsDto(
						sourceStatisticsItem.Name,
						sourceStatisticsItem.Color,
						timelineIdentifier,
						sourceStatisticsItem.StatisticsType,
						sourceTopStatisticsItem.TopCount,
						GetKeyType(sourceTopStatisticsItem.TopType),
						folderIdentifier));
					continue;
				}

				// Items in neither table keep only name, color and type; the timeline identifier is
				// dropped even when a timeline was found.
				statisticsItems.Add(new StatisticsDto(
					null,
					sourceStatisticsItem.Name,
					sourceStatisticsItem.Color,
					null,
					sourceStatisticsItem.StatisticsType,
					null,
					null,
					null,
					null,
					null,
					null,
					null));
			}

			// A new group: id 0, so the store assigns the id when it is saved.
			StatisticsGroupDto statisticsGroup = new StatisticsGroupDto(
				sourceStatisticsGroup.Name,
				sourceStatisticsGroup.StatisticsGroupType,
				sourceStatisticsGroup.DisplayOrder,
				sourceStatisticsGroup.GraphType,
				sourceStatisticsGroup.GroupBy,
				statisticsItems);

			// Groups are added in the order the reader returned them.
			statisticsGroups.Add(statisticsGroup);
		}

		return statisticsGroups.ToArray();
	}

	/// <summary>
	/// Only the identifier output of CreateGroupValues is used; name, friendly name and extra
	/// properties are discarded.
	/// </summary>
	private static string GetSourceGroupIdentifier(string timelineIdentifier, SourceGroup group)
	{
		string identifier;
		string name;
		string friendlyName;
		KeyValuePair<string, object>[] additionalProperties;
		EntityValueFactory.CreateGroupValues(timelineIdentifier, group, out identifier, out name, out friendlyName, out additionalProperties);

		return identifier;
	}

	/// <summary>
	/// Only the key output of CreateFolderValues is returned; name and friendly name are discarded.
	/// </summary>
	private static string GetFolderIdentifier(string timelineIdentifier, SourceFolder folder)
	{
		string key;
		string name;
		string friendlyName;
		EntityValueFactory.CreateFolderValues(timelineIdentifier, folder, out key, out name, out friendlyName);

		return key;
	}

	private static int GetKeyType(string topType)
	{
		// Throws when the identifier is not one of the four registered item types; the cast relies
		// on StatisticsItemType values 0 to 3.
		return (int) ItemTypeTable[topType];
	}

	/// <summary>
	/// When a schema is found, the returned name equals the input type name.
	/// </summary>
	private static string GetTimelineIdentifier(SourceTimeline timeline)
	{
		// Matches on the schema type name, so the source string must equal it exactly, case
		// included.
		ChangeLogSchema schema = ChangeLogSchemas.All.FirstOrDefault(s => s.Type.Name == timeline.TypeName);
		if (schema == null)
		{
			// An unknown type name raises this exception with the name included, which ends
			// ReadStatisticsGroups for every group, not just the current item.
			throw new ArithmeticException("Cannot find timeline schema for '" + timeline.TypeName + "'");
		}
		return schema.Type.Name;
	}

}
