namespace Plugins.AutoDeskInventor {
    [Finkit.ManicTime.Shared.Plugins.PluginAttribute()]
    public class PluginRegistrator {
        
        /// <summary>
        /// Registration happens in the constructor, so creating this class registers its service.
        /// </summary>
        public PluginRegistrator(Finkit.ManicTime.Shared.Plugins.IServiceRegistry serviceRegistry) {
            // Create runs once here; the registry holds its returned instance under
            // IDocumentRetreiver.
            serviceRegistry.RegisterInstance<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver>(RetrieverFactory.Create());
        }
    }
}
