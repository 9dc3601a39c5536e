using System.Windows.Controls;

// Stand-in for the client application's base of a plug-in's view.
namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }
}
