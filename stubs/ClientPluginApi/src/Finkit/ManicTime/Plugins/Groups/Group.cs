// Stand-in for the client application's plug-in API: the group an activity belongs to.
namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        /// <summary>
        /// ARGB.
        /// </summary>
        public int Color { get; set; }

        public string SourceId { get; set; }
    }
}
