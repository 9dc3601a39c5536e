using System;
using Finkit.ManicTime.Plugins.Groups;

// Stand-in for the client application's plug-in API: one activity of a timeline.
namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string AdditionalData { get; set; }

        public Group Group { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
