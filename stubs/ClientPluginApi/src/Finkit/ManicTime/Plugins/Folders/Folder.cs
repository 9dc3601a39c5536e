// Stand-in for the client application's plug-in API: a folder of a day view; no file reads one.
namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}
