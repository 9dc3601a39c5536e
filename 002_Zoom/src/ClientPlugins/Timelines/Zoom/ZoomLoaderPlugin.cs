/*
 * Registers a Zoom timeline and source type with the host when the plugin is constructed. The
 * constructor first adds Zoom services to the service registry, then builds the day-view loader
 * and activity fetcher. It wires both, together with the timeline and entity factories and the
 * add-timeline view model, to the single ZoomConstants.Guid key.
 */
using ClientPlugins.Timelines.Zoom.Authentication;
using ClientPlugins.Timelines.Zoom.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.Zoom;

[Plugin]
public class ZoomLoaderPlugin
{
    public ZoomLoaderPlugin(
        IServiceLocator serviceLocator,
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        IObjectBuilder objectBuilder,
        PluginContext pluginContext,
        IServiceRegistry serviceRegistry)
    {
        // These registrations come before the Build calls below, so those builds can resolve these
        // types.
        serviceRegistry.RegisterInstance<ZoomService>();
        serviceRegistry.RegisterInstance<ZoomAuthentication>();
        serviceRegistry.RegisterInstance<ZoomCredentials>();
        serviceRegistry.RegisterInstance<ZoomHttpClient>();

        var dayViewLoader = objectBuilder.Build<ZoomDayViewLoader>();
        // The name is a lambda, so the translation is looked up when read rather than now.
        var timelineType = new TimelineType(pluginContext.Spec, ZoomConstants.Guid, () => translator.GetTranslation("zoom_timeline_name"))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each call makes a new timeline sharing this one timelineType, whose default display name
        // supplies the name.
        timelineTypeRegistry.RegisterTimelineFactory(ZoomConstants.Guid, () => new ZoomTimeline(timelineType, ZoomConstants.DefaultTitle, ZoomConstants.DefaultTitle, timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory(ZoomConstants.Guid, () => new SingleGroupActivity(null));

        // The one loader instance built above serves every Zoom timeline.
        sourceTypeRegistry.RegisterDayViewLoader(ZoomConstants.Guid, dayViewLoader);
        // Passed as a method group, so a view model is resolved from the locator on each call.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ZoomConstants.Guid, serviceLocator.GetInstance<AddZoomTimelineViewModel>);
        sourceTypeRegistry.RegisterSourceType(new SourceType(ZoomConstants.Guid, () => translator.GetTranslation("zoom_source_display_name"), 8)
            .WithHelpTopic(WebTopics.HelpAddZoomTimeline)
            .WithIcon32Path("Images/zoom.png")
            .WithGetDescription(() => translator.GetTranslation("zoom_source_description")));

        // Built once here and shared under the Zoom key, like the day-view loader.
        sourceTypeRegistry.RegisterActivityFetcher(ZoomConstants.Guid, objectBuilder.Build<ZoomActivityFetcher>());
    }
}
