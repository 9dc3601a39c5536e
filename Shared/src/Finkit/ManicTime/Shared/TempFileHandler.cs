using System;
using System.IO;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Places files in the temp folder that the settings name.
    /// </summary>
    public class TempFileHandler
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public TempFileHandler(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        public string TempDirectory => _appSettingsSnapshot.TempDir();

        /// <summary>
        /// The path in the temp folder for a file of the same name.
        /// </summary>
        public string GetFullPath(string path)
        {
            return Path.Combine(TempDirectory, Path.GetFileName(path));
        }

        /// <summary>
        /// A new, unused path in the temp folder for a file named like the given one.
        /// </summary>
        public string CreateTempFile(string fileName)
        {
            EnsureTempDirectoryExists();
            return PathGenerator.GetNextFreeFilePath(GetFullPath(fileName), "." + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        public void EnsureTempDirectoryExists()
        {
            Directory.CreateDirectory(TempDirectory);
        }
    }
}
