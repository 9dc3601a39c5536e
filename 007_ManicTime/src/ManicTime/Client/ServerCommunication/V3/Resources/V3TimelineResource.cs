/*
 * Full V3 description of a timeline. It holds identity keys, owner, schema, home environment, last
 * update and change id markers, plus optional embedded changes, links, properties and entities.
 * Republish is nullable, so a missing flag stays separate from false. Links are resolved with the
 * V3 Url extension.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3TimelineResource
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
    public V3EntityResource[] Entities { get; set; }
  }
}
