using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Database;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Sqlite
{
    public static class SqliteConnectionExtensions
    {
        public static async Task<SqliteConnection> OpenAsync(this SqliteConnection connection, string password, bool checkPassword, CancellationToken cancellationToken)
        {
            await connection.OpenAsync(cancellationToken)
                            .ConfigureAwait(false);

            if (!string.IsNullOrEmpty(password))
            {
                // Nothing may run on an encrypted file before its key is set (it fails with "file
                // is not a database"), so the password is quoted on a connection of its own.
                string quotedPassword;
                // The in-memory connection never touches a file, so it needs no key and is
                // disposed as soon as the literal is built.
                using (var quotingConnection = new SqliteConnection("Data Source=:memory:"))
                {
                    await quotingConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    quotedPassword = await quotingConnection.QuoteAsync(password, cancellationToken)
                                                            .ConfigureAwait(false);
                }

                // The key is concatenated as a literal rather than bound as a parameter; quote()
                // has already doubled any single quotes inside it.
                await connection.ExecuteNonQueryAsync("PRAGMA key = " + quotedPassword, cancellationToken: cancellationToken)
                                .ConfigureAwait(false);

                // Runs only after the key has been set, and only when a password was supplied.
                await connection.ExecuteNonQueryAsync("PRAGMA cipher_compatibility = 3", cancellationToken: cancellationToken)
                                .ConfigureAwait(false);
            }

            if (checkPassword)
            {
                // Dummy query for testing password
                await connection.ExecuteDummyQueryAsync(cancellationToken)
                                .ConfigureAwait(false);
            }

            return connection;
        }

        static Task ExecuteDummyQueryAsync(this SqliteConnection connection, CancellationToken cancellationToken)
        {
            // LIMIT 0 returns no rows, but the statement still has to read sqlite_master, which
            // fails if the key cannot decrypt the file.
            return connection.ExecuteNonQueryAsync("select 1 from sqlite_master limit 0", cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Returns SQLite's literal form of the value; for example, the value ab'c becomes 'ab''c',
        /// quotes included, ready to splice into SQL text.
        /// </summary>
        public static async Task<string> QuoteAsync(this SqliteConnection connection, string value, CancellationToken cancellationToken)
        {
            object quotedValue = await connection.ExecuteScalarAsync("select quote(@Value)", new KeyValuePair<string, object>[] { new KeyValuePair<string, object>("Value", value) }, cancellationToken)
                                                 .ConfigureAwait(false);

            return quotedValue.AsString();
        }
    }
}
