/*
 * Stores ServerUser records as "User" documents and serves them through a cache that is checked
 * against the stored timestamps. GetAsync reads only timestamps first, reuses cached users that
 * are not outdated, and loads the rest in batches of 100 while refreshing the cache. SaveAsync and
 * DeleteAsync hold a lock per user id while they read the current record, write it and update the
 * cache. After leaving the lock, they report the before and after state to the UserSaved observer.
 */
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
	public class UserDatabase : IUserDatabase
	{
		private readonly DocumentDatabase _documentDatabase;
		private readonly IObserver<UserSaved> _userSavedObserver;
		private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey();
		private readonly TimestampedDocumentWithAgeCache<ServerUser> _userCache;

		public UserDatabase(DocumentDatabase documentDatabase, IObserver<UserSaved> userSavedObserver, TimestampedDocumentWithAgeCache<ServerUser> userCache)
		{
			_documentDatabase = documentDatabase;
			_userSavedObserver = userSavedObserver;
			_userCache = userCache;

			// The stored key is "type/key", so UserType and UserKey are not serialized. Each time
			// metadata is applied, they are rebuilt from that key together with the id, update
			// time and timestamp. The next timestamp is the current one, parsed and advanced by
			// Next.
			_documentDatabase.Configure(DocumentConfiguration.Create<ServerUser>()
				.SetDocumentType("User")
				.SetId(u => u.UserId)
				.SetComputedKey(u => UserTypeAndKey.Format(u.UserType, u.UserKey))
				.SetComputedTimestamp(u => u.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
				.SetUpdatedUtcTime(u => u.UpdatedUtcTime)
				.SetUpdateDocumentMetadata((u, dm) =>
				{
					var parsedUserTypeAndKey = UserTypeAndKey.Parse(dm.Key);
					return new ServerUser(
						Convert.ToInt32(dm.Id),
						parsedUserTypeAndKey.UserType,
						parsedUserTypeAndKey.UserKey,
						u.Username,
						u.Name,
						u.Deleted,
						u.Password,
						u.Token,
						u.CookieSecret,
						u.LockSecret,
						u.PasswordResetSecret,
						u.PasswordResetDate,
						u.ActiveStatus,
						u.MailError,
						dm.UpdatedUtcTime,
						RandomSequence.Parse(dm.Timestamp));
				})
				.DoNotSerialize(u => u.UserType)
				.DoNotSerialize(u => u.UserKey)
				.DoNotSerialize(u => u.DisplayName));
		}

		public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserDatabase.Get"))
			{
				List<DocumentTimestamp> userTimestamps = new List<DocumentTimestamp>();
				foreach (var userQuery in GetUserQueries(query))
				{
					(await _documentDatabase.GetTimestampsAsync<ServerUser>(userQuery, cancellationToken).ConfigureAwait(false)).Each(t =>
					{
						userTimestamps.Add(t);
					});
				}

				// A cached user is reused when the stored sequence is not newer than the cached
				// one. For example, stored 5 and cached 5 reuses the cache, but stored 6 and
				// cached 5 does not. With no cache entry, the lifted comparison against null is
				// false, so the user is loaded.
				var result = userTimestamps
					.Select(t => new
					{
						Timestamp = RandomSequence.Parse(t.Timestamp),
						CachedEntry = _userCache.GetEntry(t.Id)
					})
					.Where(x => x.Timestamp.Sequence <= x.CachedEntry?.Document.Timestamp.Sequence)
					.ToDictionary(x => x.CachedEntry.Document.UserId.ToString(), x => x.CachedEntry.Document);

				// Document ids and result keys are both UserId as a string, so this finds exactly
				// the users the cache could not supply.
				var notCachedIds = userTimestamps
					.Where(t => !result.ContainsKey(t.Id))
					.Select(t => t.Id)
					.ToArray();

				if (notCachedIds.Any())
				{
					using (Profiler.Task("GetNotCachedUsers"))
					{
						foreach (var idsBatch in notCachedIds.Batch(100))
						{
							var userDocumentQuery = DocumentQuery.All.WithIds(idsBatch);
							(await _documentDatabase.GetAsync<ServerUser>(userDocumentQuery, cancellationToken).ConfigureAwait(false))
								.ToArray()
								.Each(u =>
							{
								result.Add(u.UserId.ToString(), u);
								_userCache.Update(u, null);
							});
						}
					}
				}

				return result.Values.Where(u => u.Deleted == query.MarkedAsDeleted).ToArray();
			}
		}

		/// <summary>
		/// Every query keeps the type-and-key filter, if one is set. Without ids, one query covers
		/// everything; with ids, each batch of up to 100 gets its own query, so 250 ids give three
		/// queries. An empty id array yields no query, and GetAsync returns nothing.
		/// </summary>
		private IEnumerable<DocumentQuery> GetUserQueries(UserDatabaseQuery query)
		{
			var documentQuery = DocumentQuery.All;
			if (query.UserTypeAndKey != null)
			{
				documentQuery = documentQuery.WithKeys(query.UserTypeAndKey.Format());
			}
			if (query.UserIds == null)
			{
				yield return documentQuery;
				yield break;

			}
			foreach (var userIdsBatch in query.UserIds.Select(id => id.ToString()).Batch(100))
			{
				yield return documentQuery.WithIds(userIdsBatch);
			}
		}

		public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserDatabase.Save"))
			{
				ServerUser? userBefore;
				ServerUser savedUser;
				// New users all have UserId 0, so concurrent creates share one lock key and run
				// one at a time.
				using (await _updateLock.LockAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false))
				{
					// A null Timestamp means the user was never stored, so it is created.
					// Otherwise the current record must exist and must not be deleted before the
					// update runs.
					if (user.Timestamp == null)
					{
						if (user.Deleted)
						{
							throw new InvalidOperationException("Cannot create user marked as deleted.");
						}

						userBefore = null;
						savedUser = await _documentDatabase.CreateAsync(user, cancellationToken).ConfigureAwait(false);
					}
					else
					{
						var query = DocumentQuery.All.WithIds(user.UserId.ToString());
						var document = await _documentDatabase.GetAsync<ServerUser>(query, cancellationToken).ConfigureAwait(false);
						userBefore = document.SingleOrDefault();
						if (userBefore == null)
						{
							throw new DBConcurrencyException($"User {user.UserId} not found.");
						}
						if (userBefore.Deleted)
						{
							throw new InvalidOperationException("User is marked as deleted.");
						}
						savedUser = await _documentDatabase.UpdateAsync(user, cancellationToken).ConfigureAwait(false);
					}

					// The cache is updated inside the lock, so another save or delete of the same
					// id cannot run between the write and the cache update.
					_userCache.Update(savedUser, TimeSpan.Zero);
				}

				_userSavedObserver.OnNext(new UserSaved(userBefore, savedUser));
				return savedUser;
			}
		}

		public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserDatabase.Delete"))
			{
				ServerUser user;
				using (await _updateLock.LockAsync(userId.ToString(), cancellationToken).ConfigureAwait(false))
				{
					var query = DocumentQuery.All.WithIds(userId.ToString());

					var document = await _documentDatabase.GetAsync<ServerUser>(query, cancellationToken).ConfigureAwait(false);
					user = document.SingleOrDefault();
					if (user == null)
					{
						throw new DBConcurrencyException($"User {userId} not found.");
					}

					// The delete is conditioned on the timestamp just read. A count of 0 means
					// nothing matched, and that is reported as a concurrency error.
					if (await _documentDatabase.DeleteAsync<ServerUser>(query.WithTimestamp(user.Timestamp!.Format()), cancellationToken).ConfigureAwait(false) == 0)
					{
						throw new DBConcurrencyException($"User {userId} not deleted.");
					}

					_userCache.Delete(userId.ToString(), TimeSpan.Zero);
				}

				// The null after-state tells observers that the user was deleted.
				_userSavedObserver.OnNext(new UserSaved(user, null));
			}
		}
	}
}
