namespace ManicTime.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// Pairs the local and the server view of screenshot settings so the two can be compared.
    /// </summary>
    public class ScreenshotSynchronizationStates
    {
        public ScreenshotSynchronizationState Local { get; }

        public ScreenshotSynchronizationState Remote { get; }

        public ScreenshotSynchronizationStates(ScreenshotSynchronizationState local, ScreenshotSynchronizationState remote)
        {
            Local = local;
            Remote = remote;
        }
    }
}
