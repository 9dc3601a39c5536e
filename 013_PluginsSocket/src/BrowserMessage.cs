namespace Plugins.Socket
{
    /// <summary>
    /// A message from the browser extension; no file reads its content.
    /// </summary>
    public class BrowserMessage
    {
    }
}
