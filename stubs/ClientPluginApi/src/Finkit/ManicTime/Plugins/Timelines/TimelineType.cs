using System;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

// Stand-in for the client application's plug-in API: a kind of timeline a plug-in brings.
namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDefaultDisplayName;

        public TimelineType(PluginSpec spec, Guid guid, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            Guid = guid;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public PluginSpec Spec { get; }

        public Guid Guid { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName()
        {
            return _getDefaultDisplayName();
        }
    }
}
