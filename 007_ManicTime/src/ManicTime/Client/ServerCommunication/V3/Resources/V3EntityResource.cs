/*
 * One entity's type name, integer id and value set, as carried in a timeline's Entities array.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3EntityResource
  {
    public string EntityType { get; set; }
    public int EntityId { get; set; }
    public EntityValues Values { get; set; }
  }
}
