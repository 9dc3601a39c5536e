using System.Diagnostics;

// Stand-in for the client application's helper that opens an address in the user's browser.
namespace Finkit.ManicTime.Common
{
    public static class ProcessLauncher
    {
        public static void Open(string address)
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
    }
}
