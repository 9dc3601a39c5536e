namespace Finkit.ManicTime.Shared
{
    public static class DynamicSettingsExtensions
    {
        /// <summary>
        /// Static form of settings.Set; returns whatever that call returns.
        /// </summary>
        public static DynamicSettings Set(DynamicSettings settings, string path, object value)
        {
            return settings.Set(path, value);
        }
    }
}
