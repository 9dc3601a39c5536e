namespace Plugins.Socket
{
    public static class Constants
    {
        /// <summary>
        /// How long a browser message stays valid (the value BrowserMessageContainer's comment gives).
        /// </summary>
        public const int OutOfRangeLimitInMinutes = 5;
    }
}
