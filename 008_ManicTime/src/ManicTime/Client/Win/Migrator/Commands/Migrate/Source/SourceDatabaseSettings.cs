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

        public string DatabaseId { get { return _databaseId; } }
        public string InstanceName { get { return _instanceName; } }
        public bool? IsDefaultInstanceName { get { return _isDefaultInstanceName; } }
        
        public SourceDatabaseSettings(string databaseId, string instanceName, bool? isDefaultInstanceName)
        {
            _databaseId = databaseId;
            _instanceName = instanceName;
            _isDefaultInstanceName = isDefaultInstanceName;
        }
    }
}
