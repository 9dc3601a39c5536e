/*
 * Copies recent searches, QuickBooks settings, dynamic settings and tag sources from the source
 * database reader into their target stores. Each step runs inside a profiler task and writes a log
 * entry first. Tag source migration saves instance documents before building the combination
 * lists, because those lists need the ids the target store assigns. The nested classes hold lookup
 * state: an id map, folders and groups with factories, and predicates that compare a hash of a
 * folder's key with a name.
 */
#region
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage.QuickBooksSettings;
#endregion

internal partial class MigrationStartupService : IStartupService
{
	private async Task MigrateRecentSearchesAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using (Profiler.Task(StringTable.dao(15895), null))
		{
			ApplicationLog.WriteInfo(StringTable.dao(15874));
			// A null result means there is nothing to migrate, so the save is skipped rather than
			// writing an empty record.
			RecentSearches recentSearches = RecentSearchLoader.GetRecentSearches(sourceDatabaseReader, migration, cancellationToken);
			if (recentSearches != null)
			{
				await recentSearchesDb.SaveAsync(recentSearches, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateQuickBooksSettingsAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task(StringTable.dao(15911), null))
		{
			ApplicationLog.WriteInfo(StringTable.dao(15950));
			// As with recent searches, a null result skips the save entirely.
			QuickBooksSettings quickBooksSettings = QuickBooksSettingsBuilder.BuildSettings(sourceDatabaseReader, cancellationToken);
			if (quickBooksSettings != null)
			{
				await quickBooksDb.SaveAsync(quickBooksSettings, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateDynamicSettingsAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using (Profiler.Task(StringTable.dao(15983), null))
		{
			ApplicationLog.WriteInfo(StringTable.dao(16028));
			// The settings object is passed by ref through each step in this order, so any step
			// may replace it. Only the final instance is written, in a single UpdateAsync call.
			DynamicSettings dynamicSettings = new DynamicSettings();
			MigrateSettings(migration, ref dynamicSettings, cancellationToken);
			ApplyDatabaseVersionSetting(ref dynamicSettings, cancellationToken);
			ApplyPinnedTags(ref dynamicSettings, cancellationToken);
			ApplyTagShortcuts(ref dynamicSettings, cancellationToken);
			await settingsDb.UpdateAsync(dynamicSettings, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task MigrateTagSourcesAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using (Profiler.Task(StringTable.dao(16010), null))
		{
			ApplicationLog.WriteInfo(StringTable.dao(16057));
			// Maps each source tag source id to the id the target store assigned on save. If a
			// source id repeats, the indexer keeps the last saved id.
			Dictionary<int, int> tagIds = new Dictionary<int, int>();
			Tuple<int, TagSourceInstanceDocument>[] tagSourceTuples = TagSourceHelper.CreateTagSourceInstanceDocuments(sourceDatabaseReader, migration, cancellationToken);
			foreach (Tuple<int, TagSourceInstanceDocument> tuple in tagSourceTuples)
			{
				int sourceId = tuple.Item1;
				TagSourceInstanceDocument document = tuple.Item2;
				// Documents are saved one at a time. The id comes from the returned document, not
				// the input, because the store assigns it.
				TagSourceInstanceDocument savedDocument = await tagInstanceDb.SaveAsync(document, cancellationToken).ConfigureAwait(false);
				tagIds[sourceId] = savedDocument.TagSourceInstanceId;
			}
			// This must run after the loop, since it reads the completed source-to-target id map.
			TagCombinationListDto[] combinationList = TagSourceHelper.CreateTagSourceInstanceCacheDocuments(sourceDatabaseReader, tagIds, cancellationToken);
			foreach (TagCombinationListDto combination in combinationList)
			{
				await tagCombinationDb.SaveTagCombinationListAsync(combination, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	#region Nested type: DocumentChangeContext
	internal sealed class DocumentChangeContext
	{
		public Dictionary<int, int> Ids;

		internal bool LacksId(int id)
		{
			// Ids must be assigned before this is called, or ContainsKey fails on null.
			return !Ids.ContainsKey(id);
		}
	}
	#endregion

	#region Nested type: DocumentFolderContext
	internal sealed class DocumentFolderContext
	{
		public Dictionary<int, SourceFolder> Folders;

		public Func<string, SourceFolder> FolderFactory;

		internal bool NoFolderNamed(string name)
		{
			FolderNameFilter filter = new FolderNameFilter();
			filter.Name = name;
			// Returns true when Folders is empty. Because the folder key is hashed before
			// comparing, name must already be in hashed form.
			return Folders.Values.All(filter.HasOtherName);
		}

		internal SourceFolder FindFolderNamed(string name)
		{
			FolderNameMatcher matcher = new FolderNameMatcher();
			matcher.Name = name;
			// First throws if no folder matches, so calling NoFolderNamed beforehand avoids the
			// exception.
			return Folders.Values.First(matcher.Matches);
		}
	}
	#endregion

	#region Nested type: FolderNameFilter
	internal sealed class FolderNameFilter
	{
		public string Name;

		internal bool HasOtherName(SourceFolder folder)
		{
			// Exact inverse of FolderNameMatcher.Matches, so All over this predicate means no
			// folder matches.
			return Crypt.GetHashFromString(folder.Key) != Name;
		}
	}
	#endregion

	#region Nested type: FolderNameMatcher
	internal sealed class FolderNameMatcher
	{
		public string Name;

		internal bool Matches(SourceFolder folder)
		{
			return Crypt.GetHashFromString(folder.Key) == Name;
		}
	}
	#endregion

	#region Nested type: SourceGroupLookup
	internal sealed partial class SourceGroupLookup
	{
		public Dictionary<int, SourceGroup> Groups;

		public Func<string, SourceGroup> GroupFactory;
	}
	#endregion
}
