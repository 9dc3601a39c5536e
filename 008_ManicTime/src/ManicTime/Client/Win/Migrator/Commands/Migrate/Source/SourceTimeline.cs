/*
 * Immutable record of one timeline row from the source database. It carries type names, display
 * name and order, source type and address, update interval and free text data, all exactly as
 * supplied.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceTimeline
    {
        public int TimelineId { get; }
        public string TypeName { get; }
        public string DisplayName { get; }
        public int DisplayOrder { get; }
        public string GenericTypeName { get; }
        public string SourceTypeName { get; }
        public string SourceAddress { get; }
        public int UpdateInterval { get; }
        public string TextData { get; }

        /// <summary>
        /// Assigns every argument unchanged, with no checks, so null strings and any integer values
        /// pass straight through.
        /// </summary>
        public SourceTimeline(int timelineId, string typeName, string displayName, int displayOrder, string genericTypeName, string sourceTypeName, string sourceAddress, int updateInterval, string textData)
        {
            TimelineId = timelineId;
            TypeName = typeName;
            DisplayName = displayName;
            DisplayOrder = displayOrder;
            GenericTypeName = genericTypeName;
            SourceTypeName = sourceTypeName;
            SourceAddress = sourceAddress;
            UpdateInterval = updateInterval;
            TextData = textData;
        }
    }
}
