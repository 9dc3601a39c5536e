using System;
using System.Dynamic;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql
{
    public class SqlDocumentDbVersionUpdater_1_0_1_0 : ISqlDatabaseVersionUpdater
    {
        /// <summary>
        /// The key column's name is supplied by the caller and inserted directly into the SQL text.
        /// </summary>
        private readonly string _keyColumnName;

        public SqlDocumentDbVersionUpdater_1_0_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public Version Version { get; } = new Version(1, 0, 1, 0);

        public bool ContainsPatch { get; } = true;

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable,
            string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            // The patch runs several updates and deletes, and requiring a transaction lets them
            // succeed or fail together.
            if (!(queryable is IDatabaseTransaction)) throw new ArgumentException("Queryable must be transactional.");
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            // Content is parsed into an ExpandoObject so its name field can be read and rewritten
            // while its other properties are kept.
            var categories = queryable.EnumerateValues($"select Id, {_keyColumnName}, UpdatedUtcTime, Content from Document where DocumentType = 'Category'")
                .Select(r => new
                {
                    Id = r[0].AsString(),
                    Key = r[1].AsString(),
                    UpdatedUtcTime = r[2].AsUtcDateTime(),
                    Content = JsonConvert.DeserializeObject<ExpandoObject>(r[3].AsString())
                }).ToArray();
            if (categories.Any())
            {
                // Keys are grouped ignoring case, and each group is sorted newest first. For
                // example, "Work" updated later and "WORK" updated earlier form one group that
                // keeps "Work".
                var duplicates = categories.GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key,
                        g => g.OrderByDescending(c => c.UpdatedUtcTime).ToArray());
                foreach (var duplicate in duplicates)
                {
                    var category = duplicate.Value.First();
                    var duplicateCategoryIds = duplicate.Value.Skip(1).Select(c => c.Id).ToArray();
                    if (duplicateCategoryIds.Any())
                    {
                        // Duplicate parameters are numbered from 0, and the same list is reused
                        // for both statements.
                        var duplicateCategoryIdParameters = duplicateCategoryIds.Select((id, i) => DbQueryParameter.Create($"DuplicateCategoryId{i}", id)).ToArray();
                        var idsText = string.Join(", ", duplicateCategoryIdParameters.Select(p => $"@{p.Name}"));
                        // Groups are moved to the survivor before the duplicates are deleted. Wait
                        // blocks on each call because Upgrade is synchronous.
                        queryable
                            .ExecuteNonQueryAsync($"update Document set IndexValue = @CategoryId where DocumentType = 'CategoryGroup' and IndexValue in ({idsText})",
                                duplicateCategoryIdParameters.AppendItem(DbQueryParameter.Create("CategoryId", category.Id)).ToArray(), CancellationToken.None).Wait();
                        queryable.ExecuteNonQueryAsync($"delete from Document where DocumentType = 'Category' and Id in ({idsText})",
                            duplicateCategoryIdParameters, CancellationToken.None).Wait();
                    }
                    // For example, key "Work" with name "Work" fails the upper-case test, so the
                    // name is set to "Work" and the key column becomes "WORK". The name takes the
                    // key's original casing, not the upper-case form.
                    if (category.Key != category.Key.ToUpperInvariant() || !category.Key.Equals(category.Content.GetValueOrDefault("name") as string, StringComparison.OrdinalIgnoreCase))
                    {
                        category.Content.AddOrUpdate("name", category.Key);
                        queryable.ExecuteNonQueryAsync($"update Document set {_keyColumnName} = @Key, Content = @Content where DocumentType = 'Category' and Id = @CategoryId",
                            new[]
                            {
                                DbQueryParameter.Create("CategoryId", category.Id),
                                DbQueryParameter.Create("Key", category.Key.ToUpperInvariant()),
                                DbQueryParameter.Create("Content", JsonConvert.SerializeObject(category.Content))
                            }, CancellationToken.None).Wait();
                    }
                }
            }
        }
    }
}
