namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The settings of all sources at one moment.
    /// </summary>
    public interface IGlobalAppSettingsSnapshot
    {
        object this[string path] { get; }

        object Get(string path);

        T Get<T>(string path);

        T[] GetArray<T>(string path);

        T[] GetArrayOrNull<T>(string path);

        string DatabaseDirectory { get; }

        string TempDirectory { get; }
    }
}
