#region
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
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
		// The scope opened here stays open for the whole step, including the awaited write.
		using (SingletonHolder189.dui(StringTable.dao(15895), null))
		{
			SingletonHolder009.dgm(SingletonHolder174.dte(StringTable.dao(15874)));
			RecentSearches recentSearches = SingletonHolder453.eor(sourceDatabaseReader, migration, cancellationToken);
			// A null result means there is nothing to migrate, so no write is made.
			if (recentSearches != null)
			{
				await SingletonHolder454.eot(recentSearchesDb, recentSearches, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateQuickBooksSettingsAsync(CancellationToken cancellationToken)
	{
		using (SingletonHolder189.dui(StringTable.dao(15911), null))
		{
			SingletonHolder009.dgm(SingletonHolder174.dte(StringTable.dao(15950)));
			QuickBooksSettings quickBooksSettings = SingletonHolder455.eov(sourceDatabaseReader, cancellationToken);
			// Without settings in the old data, the new store is left untouched.
			if (quickBooksSettings != null)
			{
				await SingletonHolder456.eox(quickBooksDb, quickBooksSettings, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task MigrateDynamicSettingsAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using (SingletonHolder189.dui(StringTable.dao(15983), null))
		{
			SingletonHolder009.dgm(SingletonHolder174.dte(StringTable.dao(16028)));
			DynamicSettings dynamicSettings = SingletonHolder031.die();
			// The four steps share one settings object passed by ref, and any of them may replace
			// it; it is written to storage once, after all have run.
			SingletonHolder461.eph(this, migration, ref dynamicSettings, cancellationToken);
			SingletonHolder462.epj(this, ref dynamicSettings, cancellationToken);
			SingletonHolder463.epl(this, ref dynamicSettings, cancellationToken);
			SingletonHolder464.epn(this, ref dynamicSettings, cancellationToken);
			await SingletonHolder465.epp(settingsDb, dynamicSettings, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task MigrateTagSourcesAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using (SingletonHolder189.dui(StringTable.dao(16010), null))
		{
			SingletonHolder009.dgm(SingletonHolder174.dte(StringTable.dao(16057)));
			// Maps each tag source's id in the old database to the id of the saved document,
			// filled below and used to rewrite references in the combinations.
			Dictionary<int, int> tagIds = SingletonHolder348.ego();
			Tuple<int, TagSourceInstanceDocument>[] tagSourceTuples = SingletonHolder470.epz(sourceDatabaseReader, migration, cancellationToken);
			foreach (Tuple<int, TagSourceInstanceDocument> tuple in tagSourceTuples)
			{
				int sourceId = SingletonHolder471.eqb(tuple);
				TagSourceInstanceDocument document = SingletonHolder472.eqd(tuple);
				// Each save is awaited before the next, so ids are recorded in source order and a
				// cancellation stops with the earlier sources already stored.
				TagSourceInstanceDocument savedDocument = await SingletonHolder473.eqf(tagInstanceDb, document, cancellationToken).ConfigureAwait(false);
				SingletonHolder261.dzw(tagIds, sourceId, SingletonHolder478.eqp(savedDocument));
			}
			// Combinations are read only after every tag source is saved, because they are
			// translated through tagIds; reading earlier would leave the map empty.
			TagCombinationListDto[] combinationList = SingletonHolder479.eqr(sourceDatabaseReader, tagIds, cancellationToken);
			foreach (TagCombinationListDto combination in combinationList)
			{
				await SingletonHolder480.eqt(tagCombinationDb, combination, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	#region Nested type: DocumentChangeContext
	/// <summary>
	/// Holds id state passed between document change steps.
	/// </summary>
	internal sealed class DocumentChangeContext
	{
		public Dictionary<int, int> Ids;

		/// <summary>
		/// Returns the negation of the lookup call's result for the given id.
		/// </summary>
		internal bool ContainsId(int id)
		{
			return !SingletonHolder263.eaa(Ids, id);
		}
	}
	#endregion

	#region Nested type: DocumentFolderContext
	internal sealed class DocumentFolderContext
	{
		public Dictionary<int, SourceFolder> Folders;

		public Func<string, SourceFolder> FolderFactory;

		/// <summary>
		/// Every folder must pass the name test; an empty folder map gives true.
		/// </summary>
		internal bool AllFoldersNamed(string name)
		{
			FolderNameFilter filter = new FolderNameFilter();
			filter.Name = name;
			return SingletonHolder486.erf(Folders).All(filter.Matches);
		}

		/// <summary>
		/// Throws when no folder matches, since First is used rather than FirstOrDefault.
		/// </summary>
		internal SourceFolder FindFolderNamed(string name)
		{
			FolderNameMatcher matcher = new FolderNameMatcher();
			matcher.Name = name;
			return SingletonHolder486.erf(Folders).First(matcher.Matches);
		}
	}
	#endregion

	#region Nested type: FolderNameFilter
	internal sealed class FolderNameFilter
	{
		public string Name;

		internal bool Matches(SourceFolder folder)
		{
			return SingletonHolder314.edy(SingletonHolder488.erj(folder), Name);
		}
	}
	#endregion

	#region Nested type: FolderNameMatcher
	internal sealed class FolderNameMatcher
	{
		public string Name;

		internal bool Matches(SourceFolder folder)
		{
			return SingletonHolder221.dwu(SingletonHolder488.erj(folder), Name);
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
