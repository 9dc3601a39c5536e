using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

// Stand-in for the client application's plug-in API: what a plug-in is told about itself.
namespace Finkit.ManicTime.Plugins
{
    public class PluginContext
    {
        public PluginContext(PluginSpec spec)
        {
            Spec = spec;
        }

        public PluginSpec Spec { get; }
    }
}
