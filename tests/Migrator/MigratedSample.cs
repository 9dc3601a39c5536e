using System;
using System.IO;
using Tests.Storage;

namespace Tests.Migrator
{
    /// <summary>
    /// The sample old database migrated once, and the new store opened with the old password.
    /// </summary>
    public sealed class MigratedSample : IDisposable
    {
        public string Folder { get; }
        public MigratorProcess Run { get; }
        public StorageHost Store { get; }

        public MigratedSample()
        {
            Folder = Path.GetDirectoryName(OldDatabase.Create());
            Run = MigratorProcess.Run(Folder);
            Store = Open(Folder);
        }

        public static StorageHost Open(string folder)
        {
            return StorageHost.StartAsync("{\"database\":{\"password\":\"" + OldDatabase.Password + "\"}}", folder).Result;
        }

        public void Dispose()
        {
            Store.Dispose();
        }
    }
}
