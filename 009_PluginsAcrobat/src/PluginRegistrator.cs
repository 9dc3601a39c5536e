/*
 * Marked [Plugin], its constructor registers one document retriever, made by
 * DocumentProvider.Create, as the IDocumentRetreiver instance.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Acrobat
{
    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(DocumentProvider.Create());
        }
    }
}
