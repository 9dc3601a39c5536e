// Not a stand-in: the tool that makes an old database (".sdf") from a SQL script through the
// SqlServerCe stand-in, as SQL Server Compact scripts are run: the statements between lines that
// hold only GO, one command each, in one transaction.
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlCeScript
{
    public static class OldDatabaseScript
    {
        private static readonly Regex GoLine = new Regex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Creates the database file (it must not exist yet), keyed with the password when one is
        /// given, and runs the script on it. Returns the number of statements run.
        /// </summary>
        public static int Create(string scriptPath, string databasePath, string password)
        {
            string connectionString = "Data Source=" + databasePath + ";Persist Security Info=False"
                + (string.IsNullOrEmpty(password) ? string.Empty : ";Password=\"" + password.Replace("\"", "\"\"") + "\"");
            new SqlCeEngine(connectionString).CreateDatabase();

            var statements = GoLine.Split(File.ReadAllText(scriptPath))
                .Select(RemoveComments)
                .Where(statement => statement.Length > 0)
                .ToArray();
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (string statement in statements)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = statement;
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            return statements.Length;
        }

        /// <summary>
        /// The statement without its whole-line "--" comments and surrounding blank space.
        /// </summary>
        private static string RemoveComments(string statement)
        {
            return string.Join("\n", statement.Split('\n').Where(line => !line.TrimStart().StartsWith("--", StringComparison.Ordinal))).Trim();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine("Usage: SqlCeScript <script.sql> <database.sdf> [password]");
                return 2;
            }
            try
            {
                int count = Create(args[0], args[1], args.Length > 2 ? args[2] : null);
                Console.WriteLine("Created " + args[1] + ": " + count + " statements run.");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
