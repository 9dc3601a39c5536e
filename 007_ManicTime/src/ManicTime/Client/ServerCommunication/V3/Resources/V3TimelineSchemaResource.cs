/*
 * Recursive wire form of a change-log schema type, where each level carries a name, a version
 * string and its base schema, converted in both directions.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3TimelineSchemaResource
  {
    public string Name { get; set; }
    public string Version { get; set; }
    public V3TimelineSchemaResource BaseSchema { get; set; }

    /// <summary>
    /// Recurses through BaseType until it is null, so a schema with one base becomes two nested
    /// resources; Version(1,2) is stored as "1.2".
    /// </summary>
    public static V3TimelineSchemaResource Create(ChangeLogSchemaType schemaType)
    {
      return schemaType == null ? null : new V3TimelineSchemaResource
      {
        Name = schemaType.Name,
        Version = schemaType.Version.ToString(),
        BaseSchema = V3TimelineSchemaResource.Create(schemaType.BaseType)
      };
    }

    /// <summary>
    /// Rebuilds the base first through the null-conditional chain. Version.Parse throws on a null
    /// or malformed string, such as "1", which has too few parts.
    /// </summary>
    public ChangeLogSchemaType CreateSchemaType()
    {
      return new ChangeLogSchemaType(BaseSchema?.CreateSchemaType(), Name, System.Version.Parse(Version));
    }
  }
}
