using System;
using System.IO;
using SqlCeScript;

namespace Tests.Migrator
{
    /// <summary>
    /// The sample old database (data/old-database.sql) made into a password-protected ".sdf" file
    /// in a new folder, as the SqlCeScript tool makes it.
    /// </summary>
    public static class OldDatabase
    {
        public const string Password = "old-password";

        public static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), "migrator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "ManicTime.sdf");
            OldDatabaseScript.Create(Path.Combine(AppContext.BaseDirectory, "data", "old-database.sql"), path, Password);
            return path;
        }
    }
}
