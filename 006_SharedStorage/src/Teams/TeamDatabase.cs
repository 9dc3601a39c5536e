using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Teams
{
	/// <summary>
	/// Teams are "Team" documents.
	/// </summary>
	public class TeamDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public TeamDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
			// Each write stores the next sequence after the team's current timestamp.
			_documentDatabase.Configure(DocumentConfiguration.Create<Team>()
				.SetDocumentType("Team")
				.SetId(t => t.TeamId)
				.SetComputedTimestamp(t => t.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
				.DoNotSerialize(t => t.Timestamp)
				.SetUpdateDocumentMetadata((t, dm) =>
				{
					// The id and timestamp are always taken from the document metadata after a
					// read or write.
					t.TeamId = Convert.ToInt32(dm.Id);
					t.Timestamp = RandomSequence.Parse(dm.Timestamp);
					return t;
				}));
		}

		public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
		{
			return await _documentDatabase.GetAsync<Team>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
		}
	}
}
