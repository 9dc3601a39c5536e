using Finkit.ManicTime.Plugins.Timelines;

// Stand-in for the client application's plug-in API: the state of the client's wizard that adds
// or edits a timeline; the client keeps what the wizard adds or updates.
namespace Finkit.ManicTime.Client.Main.Views
{
    public abstract class TimelineEditorWizardState
    {
        /// <summary>
        /// Null when a timeline is added.
        /// </summary>
        public Timeline EditedTimeline { get; set; }

        public abstract void AddTimeline(Timeline timeline);

        public abstract void UpdateTimeline(Timeline timeline);
    }
}
