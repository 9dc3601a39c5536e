using System.IO;

namespace Finkit.ManicTime.Shared
{
    public static class PathGenerator
    {
        /// <summary>
        /// The path with the suffix added ("a.db" and ".Backup" give "a.db.Backup"); while a file
        /// or folder of that name exists, a number follows the suffix ("a.db.Backup2", ...).
        /// </summary>
        public static string GetNextFreeFilePath(string path, string suffix)
        {
            var candidate = path + suffix;
            for (int i = 2; File.Exists(candidate) || Directory.Exists(candidate); i++)
                candidate = path + suffix + i;
            return candidate;
        }
    }
}
