namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>
    /// Immutable settings read from the source database; IsDefaultInstanceName is null when that
    /// setting is not known.
    /// </summary>
    public class SourceDatabaseSettings
    {
        private readonly string _databaseId;
        private readonly string _instanceName;
        private readonly bool? _isDefaultInstanceName;
        private readonly string _serverUrl;
        private readonly bool? _serverEnabled;

        public string DatabaseId { get { return _databaseId; } }
        public string InstanceName { get { return _instanceName; } }
        public bool? IsDefaultInstanceName { get { return _isDefaultInstanceName; } }

        /// <summary>
        /// The server the old client pointed at; ServerEnabled is null when the old client kept no
        /// on or off flag for it.
        /// </summary>
        public string ServerUrl { get { return _serverUrl; } }

        public bool? ServerEnabled { get { return _serverEnabled; } }
        
        public SourceDatabaseSettings(string databaseId, string instanceName, bool? isDefaultInstanceName, string serverUrl = null, bool? serverEnabled = null)
        {
            _serverUrl = serverUrl;
            _serverEnabled = serverEnabled;
            _databaseId = databaseId;
            _instanceName = instanceName;
            _isDefaultInstanceName = isDefaultInstanceName;
        }
    }
}
