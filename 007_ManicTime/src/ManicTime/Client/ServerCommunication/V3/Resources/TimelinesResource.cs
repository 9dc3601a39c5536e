/*
 * Wraps an array of TimelineResource items in one object with a Timelines property.
 */
using Shared.Storage.Databases.Timelines;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelinesResource
    {
        public TimelineResource[] Timelines { get; set; }
    }
}
