/*
 * Stores statistics groups as documents during migration. The constructor registers how a group
 * maps to a document: its id, a trimmed, normalized, lowercase name index, its update time, and a
 * timestamp that the configuration advances with RandomSequence. MigrateAsync then creates or
 * updates a group depending on its id.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	public class StatisticsDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public StatisticsDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;

			// Registers the group document layout once per instance; the metadata callback turns
			// the store's string id back into an int id, so ids must parse as integers.
			_documentDatabase
				.Configure(
					DocumentConfiguration.Create<StatisticsGroupDto>()
						.SetDocumentType("StatisticsGroups")
						.SetId(x => x.StatisticsGroupId, false)
						.SetComputedIndex(x => x.Name?.Trim().Normalize().ToLowerInvariant())
						.SetUpdatedUtcTime(x => x.UpdatedUtcTime, false)
						.SetComputedTimestamp(x => x.Timestamp, t => RandomSequence.Parse(t).Next().Format())
						.SetUpdateDocumentMetadata(
							(x, metadata) => x.SetMetadata(
								int.Parse(metadata.Id),
								metadata.Timestamp,
								metadata.UpdatedUtcTime)));
		}

		public async Task<StatisticsGroupDto> MigrateAsync(StatisticsGroupDto statisticsGroup, CancellationToken cancellationToken)
		{
			// Id zero, which the short StatisticsGroupDto constructor leaves in place, routes to
			// CreateAsync. Any other id, for example 42, routes to UpdateAsync.
			if (statisticsGroup.StatisticsGroupId == 0)
				return await _documentDatabase
					.CreateAsync(statisticsGroup, cancellationToken)
					.ConfigureAwait(continueOnCapturedContext: false);
			
			return await _documentDatabase
				.UpdateAsync(statisticsGroup, cancellationToken)
				.ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
