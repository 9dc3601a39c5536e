using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	public class StatisticsDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public StatisticsDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;

			// Registers the group document layout once per instance; the metadata callback turns
			// the store's string key back into an int id, so keys must parse as integers.
			_documentDatabase
				.Configure(
					DocumentConfiguration.Create<StatisticsGroupDto>()
						.WithName("StatisticsGroups")
						.WithEntityKey(x => x.StatisticsGroupId, false)
						.WithIndex(
							x => x.Name,
							text => text.Trim().Normalize().ToLowerInvariant())
						.WithIndex(x => x.UpdatedUtcTime, false)
						.WithIndex(x => x.Timestamp)
						.WithMetadata(
							(x, metadata) => x.SetMetadata(
								int.Parse(metadata.Key),
								metadata.Timestamp,
								metadata.UpdatedUtcTime)));
		}

		public async Task<StatisticsGroupDto> SaveAsync(StatisticsGroupDto statisticsGroup, CancellationToken cancellationToken)
		{
			// Id 0 means the store has not yet assigned a key, so the group is created; any other
			// id is treated as existing and updated.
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
