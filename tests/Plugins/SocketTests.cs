using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using Xunit;

namespace Tests.Plugins
{
    public class SocketTests
    {
        [Fact]
        public void Chrome_is_reported_running_and_any_other_process_terminated()
        {
            var provider = new ChromeApplicationStatusProvider();

            // Both calls pass a zero window handle, so only the process name differs between them.
            Assert.Equal(ApplicationStatus.Running, provider.GetApplicationStatus(new ActiveProcess { ProcessName = "chrome" }, IntPtr.Zero));
            Assert.Equal(ApplicationStatus.Terminated, provider.GetApplicationStatus(new ActiveProcess { ProcessName = "firefox" }, IntPtr.Zero));
        }
    }
}
