/*
 * Immutable holder of three strings, a database version plus an application name and version, all
 * fixed by the constructor.
 */
namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseLastUseDetails
    {
        public string DatabaseVersion { get; }

        public string ApplicationName { get; }

        public string ApplicationVersion { get; }

        /// <summary>
        /// No argument is checked, so any of the three values may be null.
        /// </summary>
        public DatabaseLastUseDetails(string databaseVersion, string applicationName, string applicationVersion)
        {
            DatabaseVersion = databaseVersion;
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
        }
    }
}
