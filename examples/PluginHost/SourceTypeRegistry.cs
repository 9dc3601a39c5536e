using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;

namespace PluginHost
{
    /// <summary>
    /// The client's timeline sources and what reads them, as the plug-ins register them.
    /// </summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        private readonly TextWriter _output;

        public SourceTypeRegistry(TextWriter output)
        {
            _output = output;
        }

        /// <summary>
        /// Keyed by source type Guid. ClientPluginHost looks up fetchers and loaders under that
        /// same Guid.
        /// </summary>
        public Dictionary<Guid, SourceType> SourceTypes { get; } = new Dictionary<Guid, SourceType>();

        public Dictionary<Guid, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<Guid, IDayViewLoader>();

        public Dictionary<Guid, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<Guid, IActivityFetcher>();

        public Dictionary<Guid, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new Dictionary<Guid, Func<WizardModel<TimelineEditorWizardState>>>();

        public void RegisterSourceType(SourceType sourceType)
        {
            // Registering the same Guid again replaces the earlier entry without error.
            SourceTypes[sourceType.Guid] = sourceType;
            // A missing description, icon or help topic prints as empty text.
            _output.WriteLine($"  source type {sourceType.Guid} \"{sourceType.DisplayName}\" ({sourceType.Description}), order {sourceType.Order}, icon {sourceType.Icon32Path}, help {sourceType.HelpTopic}");
        }

        public void RegisterDayViewLoader(Guid sourceTypeGuid, IDayViewLoader dayViewLoader)
        {
            DayViewLoaders[sourceTypeGuid] = dayViewLoader;
            _output.WriteLine($"  day-view loader {sourceTypeGuid}: {dayViewLoader.GetType()}");
        }

        public void RegisterActivityFetcher(Guid sourceTypeGuid, IActivityFetcher activityFetcher)
        {
            ActivityFetchers[sourceTypeGuid] = activityFetcher;
            _output.WriteLine($"  activity fetcher {sourceTypeGuid}: {activityFetcher.GetType()}");
        }

        /// <summary>
        /// The wizard page is made when the client's wizard opens, not here.
        /// </summary>
        public void RegisterAddTimelineViewModelFactory(Guid sourceTypeGuid, Func<WizardModel<TimelineEditorWizardState>> createViewModel)
        {
            AddTimelineViewModelFactories[sourceTypeGuid] = createViewModel;
            // Prints the delegate's declared return type without calling it, so no wizard page is
            // made here.
            _output.WriteLine($"  add-timeline wizard page {sourceTypeGuid}: {createViewModel.Method.ReturnType}");
        }
    }
}
