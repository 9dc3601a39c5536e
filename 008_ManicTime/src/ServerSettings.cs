/// <summary>
/// The server settings a new client starts with: it names no server address.
/// </summary>
internal class ServerSettings
{
    public static readonly ServerSettings Default = new ServerSettings();

    public string Url { get; }
}
