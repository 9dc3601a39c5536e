using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;

// Stand-in for the client application's plug-in API: where a plug-in registers the source of its
// timelines and what reads them, keyed by the source type's Guid.
namespace Finkit.ManicTime.Client.Plugins
{
    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(Guid sourceTypeGuid, IDayViewLoader dayViewLoader);

        void RegisterActivityFetcher(Guid sourceTypeGuid, IActivityFetcher activityFetcher);

        void RegisterAddTimelineViewModelFactory(Guid sourceTypeGuid, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }
}
