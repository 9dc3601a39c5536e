/*
 * Zoom timeline that keeps a color, access and refresh tokens, and an expiry value in the base
 * Timeline's Properties collection.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.Zoom
{
    public class ZoomTimeline : Timeline
    {
        /// <summary>
        /// Each property's getter returns the type's default when its key is absent, and its setter
        /// writes to the same key.
        /// </summary>
        public int Color
        {
            get => GetPropertyValueOrDefault<int>("Color");
            set => Properties["Color"] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>("AccessToken");
            set => Properties["AccessToken"] = value;
        }

        public string RefreshToken
        {
            get => GetPropertyValueOrDefault<string>("RefreshToken");
            set => Properties["RefreshToken"] = value;
        }

        /// <summary>
        /// The expiry is stored as a string, and nothing here parses or checks it.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
            set => Properties["ValidUntilUtc"] = value;
        }

        /// <summary>
        /// Adds no state of its own, so every value lives in the inherited Properties.
        /// </summary>
        public ZoomTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
