// Stand-in for the client's tracker: an application or document group as the tracker knows it.
namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class TimelineGroup
    {
        public string TimelineType { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ARGB.
        /// </summary>
        public int Color { get; set; }
        public byte[] Icon16 { get; set; }
        public byte[] Icon32 { get; set; }
        /// <summary>
        /// An application's executable.
        /// </summary>
        public string FileName { get; set; }
        public string Company { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A document's path or address.
        /// </summary>
        public string FullPath { get; set; }
        /// <summary>
        /// A document's type (DocumentTypes).
        /// </summary>
        public string GroupType { get; set; }
    }
}
