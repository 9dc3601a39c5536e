/*
 * Reads server settings and timeline change logs from the source database and turns them into
 * target DynamicSettings values or Change arrays. ApplyDatabaseVersionSetting and MigrateSettings
 * replace the ref DynamicSettings only when there is something to store. ReadChangeLogsBySchema
 * branches on timeline type. Document timelines load two fixed folders, computer usage timelines
 * load four fixed groups plus any of their folders not yet mapped, and every other type yields no
 * changes. Each branch threads one RandomSequence and counter through the per-folder or per-group
 * builders, so the changes they add continue a single sequence.
 */
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal partial class MigrationStartupService
{
	/// <summary>
	/// Copies the source sequence value into settings; a null or zero value leaves dynamicSettings
	/// untouched.
	/// </summary>
	private void ApplyDatabaseVersionSetting(ref DynamicSettings dynamicSettings, CancellationToken cancellationToken)
	{
		using (Profiler.Task(nameof(ApplyDatabaseVersionSetting)))
		{
			int? assignedTagsVersion = sourceDatabaseReader.GetSequenceValue("SourceAssignedTagsVersion", cancellationToken);
			if (!assignedTagsVersion.HasValue || assignedTagsVersion == 0)
			{
				return;
			}
			// Set returns a settings value that must be assigned back, which is why the parameter
			// is passed by ref.
			dynamicSettings = DynamicSettingsExtensions.Set(dynamicSettings, "SourceAssignedTagsVersion", assignedTagsVersion.Value);
		}
	}

	private void MigrateSettings(MigrationInfo migrationInfo, ref DynamicSettings dynamicSettings, CancellationToken cancellationToken)
	{
		using (Profiler.Task(nameof(MigrateSettings)))
		{
			// Item1 is the source id of the primary server and Item2 the converted servers.
			Tuple<int?, SettingsServerDto[]> tuple = ServerMigration.MigrateServers(sourceDatabaseReader, serverPasswordConverter, migrationInfo, cancellationToken);
			int? primaryServerId = tuple.Item1;
			SettingsServerDto[] servers = tuple.Item2;
			if (servers.Any())
			{
				// The primary server is recorded only when the source returned at least one server.
				migrationInfo.SetPrimaryServer(primaryServerId);
				// The active server becomes the user-assigned version and is removed from the
				// rest.
				SettingsServerDto settingsServerDto = servers.First(x => x.Id == migrationInfo.SourceServerIdToTargetServerIdMap[primaryServerId.Value]);
				dynamicSettings = DynamicSettingsExtensions.Set(dynamicSettings, DynamicSettingKeys.TagSource_Migration_AssignedByUserVersion, settingsServerDto);
				// Example: servers with ids 3, 5 and 7 and a mapped primary of 5 leave 3 and 7
				// here. Except also drops duplicate entries from the remainder.
				servers = servers.Except(new SettingsServerDto[1]
				{
					settingsServerDto
				}).ToArray();
				// The remaining servers are stored as the automation-assigned list, possibly
				// empty.
				dynamicSettings = DynamicSettingsExtensions.Set(dynamicSettings, DynamicSettingKeys.TagSource_Migration_AssignedByAutomationVersion, servers);
			}
		}
	}

	private Change[] ReadChangeLogsBySchema(string timelineType, ChangeLogSchema schema, Dictionary<int, int> folderIdMap, Dictionary<int, int> groupIdMap, Dictionary<int, string> groupKeyHashes, Dictionary<string, int> groupKeyIds, CancellationToken cancellationToken)
	{
		DocumentChangeContext changeContext = new DocumentChangeContext();
		// folderIdMap is shared as the context's id map and passed on to the change builders.
		changeContext.Ids = folderIdMap;
		using (Profiler.Task(nameof(ReadChangeLogsBySchema)))
		{
			if (timelineType == ChangeLogSchemas.Document.Type.Name)
			{
				DocumentFolderContext folderContext = new DocumentFolderContext();
				string[] folderKeyHashes = new string[2]
				{
					DocumentFolderKeys.GetKeyHashFromKey(DocumentFolderKeys.WebSites),
					DocumentFolderKeys.GetKeyHashFromKey(DocumentFolderKeys.Files)
				};
				// Folders are keyed by FolderId; ToDictionary throws if the reader returns a
				// duplicate id.
				folderContext.Folders = sourceDatabaseReader.GetFolders(folderKeyHashes, cancellationToken).ToDictionary(folder => folder.FolderId);
				// Each key hash with no matching loaded folder is turned into its display key for
				// the error message.
				string[] missingFolders = folderKeyHashes.Where(folderContext.NoFolderNamed).Select(DocumentFolderKeys.GetDisplayKeyFromKeyHash).ToArray();
				if (missingFolders.Any())
				{
					// Fails the whole migration when any expected document folder is missing,
					// rather than emitting a partial change log; missingFolders lists each missing key by
					// its display name.
					throw new Exception(string.Format(Texts.StripFormatting(1241572328), string.Join(Texts.StripFormatting(1590313303), missingFolders), "Translations:MigratedFolderNotFound_1_2"));
				}
				List<Change> changes = new List<Change>();
				// randomSequence and counter are passed by reference, so every folder call continues
				// the same sequence and counter instead of restarting them.
				RandomSequence randomSequence = null;
				int counter = 0;
				// Folders are processed in key order, web sites before files, so their changes
				// appear in that order.
				foreach (SourceFolder folder in folderKeyHashes.Select(folderContext.FindFolderNamed))
				{
					TryAddFolderChanges(timelineType, folder.FolderId, changeContext.Ids, folderContext.Folders, changes, ref randomSequence, ref counter);
				}
				return changes.ToArray();
			}
			if (timelineType == ChangeLogSchemas.ComputerUsage.Type.Name)
			{
				SourceGroupLookup groupLookup = new SourceGroupLookup();
				string[] computerUsageKeyHashes = new string[4]
				{
					ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.Active),
					ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.Away),
					ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.SessionLocked),
					ComputerUsageKeys.GetKeyHashFromKey(ComputerUsageKeys.PowerOff)
				};
				// Groups are keyed by GroupId for the builder's lookups.
				groupLookup.Groups = sourceDatabaseReader.GetGroups(computerUsageKeyHashes, cancellationToken).ToDictionary(group => group.GroupId);
				// A missing computer usage group aborts the read in the same way as a missing
				// document folder.
				string[] missingGroups = computerUsageKeyHashes.Where(groupLookup.NoGroupNamed).Select(ComputerUsageKeys.GetDisplayKeyFromKeyHash).ToArray();
				if (missingGroups.Any())
				{
					throw new Exception(string.Format(Texts.StripFormatting(2175352297u), string.Join(Texts.StripFormatting(1590313303), missingGroups), "Translations:MigratedGroupNotFound_1_2"));
				}
				List<Change> changes = new List<Change>();
				RandomSequence randomSequence = null;
				int counter = 0;
				// Only distinct folder ids of these groups that are not yet in folderIdMap are
				// collected, so already mapped folders are not read again.
				int[] folderIds = groupLookup.Groups.Values.Where(ChangeSelectors.Instance.HasGroupFolderId).Select(ChangeSelectors.Instance.GetGroupFolderId).Distinct()
					.Where(changeContext.LacksId)
					.ToArray();
				Dictionary<int, SourceFolder> folders = new Dictionary<int, SourceFolder>();
				// Skips the database query when every group folder is already mapped or no group
				// has a folder.
				if (folderIds.Any())
				{
					folders.AddRange(sourceDatabaseReader.GetFolders(folderIds, cancellationToken).ToDictionary(folder => folder.FolderId));
				}
				// Groups are visited in the order Active, Away, SessionLocked, PowerOff, taking
				// the first group for each key hash.
				foreach (SourceGroup group in computerUsageKeyHashes.Select(groupLookup.FirstGroupNamed))
				{
					TryAddSingleGroupChanges(timelineType, schema, group.GroupId, changeContext.Ids, groupIdMap, groupKeyHashes, groupLookup.Groups, folders, changes, groupKeyIds, ref randomSequence, ref counter);
				}
				return changes.ToArray();
			}
			// Timeline types other than document and computer usage produce no changes.
			return new Change[0];
		}
	}

	/// <summary>
	/// randomSequence and counter arrive by value here, so advances made inside this method are not
	/// returned to the caller.
	/// </summary>
	private Change[] ReadFolderChanges(string timelineType, int folderId, Dictionary<int, int> folderIdMap, RandomSequence randomSequence, int counter, CancellationToken cancellationToken)
	{
		FolderChangeContext changeContext = new FolderChangeContext();
		changeContext.Lookup = folderIdMap;
		using (Profiler.Task(nameof(ReadFolderChanges)))
		{
			FolderIdFilter folderFilter = new FolderIdFilter();
			SourceFolder[] folders = sourceDatabaseReader.GetFolders(new[] { folderId }, cancellationToken).ToArray();
			// Keeps only ids absent from folderIdMap; a folder that is already mapped makes the
			// method return an empty array.
			folderFilter.FolderIds = folders.Select(folder => folder.FolderId).Distinct()
				.Where(changeContext.LacksEntry)
				.ToArray();
			if (!folderFilter.FolderIds.Any())
			{
				return new Change[0];
			}
			List<Change> changes = new List<Change>();
			foreach (SourceFolder folder in folders)
			{
				// Only folders listed by the filter are passed as the lookup. Example: an unmapped
				// folder 9 gives folders [9] and a filter of [9], so there is one call with a
				// one-entry lookup.
				TryAddFolderChanges(timelineType, folder.FolderId, changeContext.Lookup, folders.Where(folderFilter.IsListed).ToDictionary(f => f.FolderId), changes, ref randomSequence, ref counter);
			}
			return changes.ToArray();
		}
	}
}
