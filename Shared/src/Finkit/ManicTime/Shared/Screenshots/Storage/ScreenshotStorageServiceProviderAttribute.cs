using System;

namespace Finkit.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// The name a program's settings give to pick this screenshot storage backend.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ScreenshotStorageServiceProviderAttribute : Attribute
    {
        public string ProviderName { get; private set; }

        public ScreenshotStorageServiceProviderAttribute(string providerName)
        {
            ProviderName = providerName;
        }
    }
}
