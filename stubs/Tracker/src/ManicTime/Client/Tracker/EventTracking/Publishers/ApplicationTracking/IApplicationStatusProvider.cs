using System;

// Stand-in for the tracker's application tracking: a plug-in tells the tracker whether the
// application behind a window runs; null when it can't tell.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}
