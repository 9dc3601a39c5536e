namespace Plugins.AutoDeskInventor {
    /// <summary>
    /// The plugin attribute marks this class so the host discovers and constructs it when loading
    /// the plugin.
    /// </summary>
    [Finkit.ManicTime.Shared.Plugins.PluginAttribute()]
    public class PluginRegistrator {
        
        public PluginRegistrator(Finkit.ManicTime.Shared.Plugins.IServiceRegistry serviceRegistry) {
            // The cast to IDocumentRetreiver is checked at runtime and throws InvalidCastException
            // if the factory returns any other type.
            serviceRegistry.RegisterInstance<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver>((ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver)RetrieverFactory.Create());
        }
    }
}
