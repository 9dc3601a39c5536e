/*
 * Carries the schema name and primary flag used to create a timeline.
 */
namespace Shared.Storage.Serialization.Dtos
{
    public class CreateTimelineDto
    {
        public string SchemaName { get; set; }
        public bool IsPrimary { get; set; }
    }
}
