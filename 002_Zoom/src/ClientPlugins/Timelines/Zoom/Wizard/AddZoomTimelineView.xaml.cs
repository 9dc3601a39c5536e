/*
 * Code-behind for a wizard view whose constructor only loads its XAML-defined layout.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.Zoom.Wizard
{
    public partial class AddZoomTimelineView : ViewControl
    {
        public AddZoomTimelineView()
        {
            InitializeComponent();
        }
    }
}
