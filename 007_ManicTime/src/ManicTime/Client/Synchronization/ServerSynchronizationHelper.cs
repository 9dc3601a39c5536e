namespace ManicTime.Client.Synchronization
{
    public static class ServerSynchronizationHelper
    {
        /// <summary>
        /// One key per server, entity type and entity: the timeline type's name for timelines,
        /// none for a server's screenshots.
        /// </summary>
        public static string GetSynchronizationEntityKey(string serverId, SynchronizationEntityType entityType, string entityKey)
        {
            return serverId + "/" + entityType + "/" + entityKey;
        }
    }
}
