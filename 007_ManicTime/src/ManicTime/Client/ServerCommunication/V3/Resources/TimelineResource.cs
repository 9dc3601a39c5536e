/*
 * Describes one timeline in version 3 of the server API: its keys and name, owner, schema, home
 * environment, latest update, change ids and update state. It also carries optional embedded
 * changes, links and properties. The class is only settable properties with no logic, and
 * Republish is nullable so an unset value differs from false.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelineResource
    {
        public string TimelineKey { get; set; }

        public string PublishKey { get; set; }

        public string Name { get; set; }

        public V3UserResource Owner { get; set; }

        public V3TimelineSchemaResource Schema { get; set; }

        public V3SystemEnvironment HomeEnvironment { get; set; }

        public string DeviceDisplayName { get; set; }

        public V3TimelineUpdateResource LastUpdate { get; set; }

        public string LastChangeId { get; set; }

        public string LastGarbageCollectedChangeId { get; set; }

        public string UpdateProtocol { get; set; }

        public string UpdateState { get; set; }

        public string Timestamp { get; set; }

        public bool? Republish { get; set; }

        public V3ChangeResource[] Changes { get; set; }

        public Link[] Links { get; set; }

        public V3TimelinePropertyResource[] Properties { get; set; }
    }
}
