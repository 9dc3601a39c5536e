using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.Database
{
    public static class DbExtensions
    {
        /// <summary>
        /// Multiline makes ^ and $ match at each line, so only a line holding GO alone (any case,
        /// with surrounding spaces) splits; GO inside a statement does not.
        /// </summary>
        private static readonly Regex GoLine = new Regex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        /// <summary>
        /// A command with named parameters (name, value, type; a null type is left to the provider).
        /// </summary>
        public static DbCommand CreateCommand(this DbConnection connection, string sql, Tuple<string, object, DbType?>[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = DbCommandTimeout.Default;
            // Null parameters mean none.
            foreach (var parameter in parameters ?? new Tuple<string, object, DbType?>[0])
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parameter.Item1;
                // A null value is sent as DBNull.Value, which providers take as SQL NULL.
                dbParameter.Value = parameter.Item2 ?? DBNull.Value;
                if (parameter.Item3 != null)
                    dbParameter.DbType = parameter.Item3.Value;
                command.Parameters.Add(dbParameter);
            }
            return command;
        }

        public static async Task<int> ExecuteNonQueryAsync(this DbConnection connection, string sql,
            KeyValuePair<string, object>[] parameters = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var command = connection.CreateCommand(sql, ToTuples(parameters)))
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<object> ExecuteScalarAsync(this DbConnection connection, string sql,
            KeyValuePair<string, object>[] parameters = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var command = connection.CreateCommand(sql, ToTuples(parameters)))
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }

        public static Task ExecuteScriptAsync(this DbConnection connection, string script, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Without a transaction the script is never split on GO: it runs as one command.
            return ExecuteScriptAsync(connection, null, script, false, cancellationToken);
        }

        /// <summary>
        /// Runs the script in the transaction; with splitOnGo, the parts between lines that hold
        /// only GO run one after the other.
        /// </summary>
        public static Task ExecuteScriptAsync(this DbTransaction transaction, string script, bool splitOnGo = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteScriptAsync(transaction.Connection, transaction, script, splitOnGo, cancellationToken);
        }

        private static async Task ExecuteScriptAsync(DbConnection connection, DbTransaction transaction, string script, bool splitOnGo, CancellationToken cancellationToken)
        {
            var batches = splitOnGo ? GoLine.Split(script) : new[] { script };
            // Blank parts, such as the one after a trailing GO, are skipped rather than sent as
            // empty commands.
            foreach (var batch in batches.Where(b => !string.IsNullOrWhiteSpace(b)))
            {
                using (var command = connection.CreateCommand(batch, null))
                {
                    // A null transaction runs the batch outside any transaction.
                    command.Transaction = transaction;
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The rows of the command's result, each as its column values (DBNull read as null).
        /// </summary>
        public static IEnumerable<object[]> EnumerateValues(this DbCommand command)
        {
            // Lazy: the command runs when enumeration starts, and the reader stays open until
            // enumeration ends or the enumerator is disposed.
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    yield return ReadValues(reader);
            }
        }

        /// <summary>
        /// Reads the rows in batches of batchSize and hands each batch on before reading more.
        /// </summary>
        public static async Task EnumerateValuesAsync(this DbCommand command, int batchSize,
            Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                var batch = new List<object[]>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    batch.Add(ReadValues(reader));
                    // With 250 rows and batchSize 100, the callback gets 100, 100, then 50 rows.
                    if (batch.Count >= batchSize)
                    {
                        await onBatchReady(batch, cancellationToken).ConfigureAwait(false);
                        // A new list each time, since the callback may keep the one it was given.
                        batch = new List<object[]>();
                    }
                }
                // The remainder goes out last; with no rows the callback is never called.
                if (batch.Count > 0)
                    await onBatchReady(batch, cancellationToken).ConfigureAwait(false);
            }
        }

        private static object[] ReadValues(DbDataReader reader)
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == DBNull.Value)
                    values[i] = null;
            }
            return values;
        }

        private static Tuple<string, object, DbType?>[] ToTuples(KeyValuePair<string, object>[] parameters)
        {
            // Null stays null; the type of every parameter is left to the provider.
            return parameters?.Select(p => Tuple.Create(p.Key, p.Value, (DbType?)null)).ToArray();
        }
    }
}
