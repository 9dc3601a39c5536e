/*
 * Reports Running for any process whose name passes IsChrome and Terminated for all others, never
 * null; the window handle is not used.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class ChromeApplicationStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle) =>
            process.ProcessName.IsChrome()
                ? ApplicationStatus.Running
                : ApplicationStatus.Terminated;
    }
}
