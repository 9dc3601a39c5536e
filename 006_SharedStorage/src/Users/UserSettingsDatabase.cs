/*
 * Stores one UserSettings document per owner, identified by the owner id, with get, save and
 * delete operations.
 */
using Shared.Storage.DocumentDb;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
	public class UserSettingsDatabase : IUserSettingsDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public UserSettingsDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
			// Timestamp is kept only as document metadata. After each read or write it is written
			// back, together with OwnerId, onto the same instance rather than onto a copy.
			_documentDatabase.Configure(DocumentConfiguration.Create<UserSettings>()
				.SetDocumentType("UserSettings")
				.SetId(t => t.OwnerId)
				.DisableSequence()
				.SetComputedOwner(t => t.OwnerId.ToString())
				.SetComputedTimestamp(t => t.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
				.DoNotSerialize(t => t.Timestamp)
				.SetUpdateDocumentMetadata((t, dm) =>
				{
					t.OwnerId = int.Parse(dm.Id);
					t.Timestamp = RandomSequence.Parse(dm.Timestamp);
					return t;
				})
			);
		}

		public async Task<UserSettings?> GetAsync(int ownerId, CancellationToken cancellationToken)
		{
			var queryResult = await _documentDatabase.GetAsync<UserSettings>(DocumentQuery.All.WithIds(ownerId.ToString()), cancellationToken).ConfigureAwait(false);
			return queryResult.SingleOrDefault();
		}

		public async Task<UserSettings> SaveAsync(UserSettings userSettings, CancellationToken cancellationToken)
		{
			// A null Timestamp means the settings are created; otherwise the existing document is
			// updated.
			if (userSettings.Timestamp == null)
			{
				return await _documentDatabase.CreateAsync(userSettings, cancellationToken).ConfigureAwait(false);
			}
			return await _documentDatabase.UpdateAsync(userSettings, cancellationToken).ConfigureAwait(false);
		}

		public Task<int> DeleteAsync(int ownerId, CancellationToken cancellationToken)
		{
			// Deletes without a timestamp condition and returns the count that the document
			// database reports.
			return _documentDatabase.DeleteAsync<UserSettings>(DocumentQuery.All.WithIds(ownerId.ToString()), cancellationToken);
		}
	}
}
