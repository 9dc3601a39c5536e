namespace Finkit.ManicTime.Shared.StartupServices
{
    /// <summary>
    /// What a started service tells the controller: go on with the next service, stop the start
    /// (the run fails), or it timed out (the run fails). The parts name "go on" in several ways.
    /// </summary>
    public enum StartupServiceStartResult
    {
        Continue = 0,
        Success = Continue,
        Ok = Continue,
        Started = Continue,
        Successful = Continue,
        Succeeded = Continue,
        Running = Continue,
        DidNotRestart = Continue,
        Stop = 1,
        Timeout = 2
    }
}
