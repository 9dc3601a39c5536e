using Microsoft.Extensions.Logging;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// Loggers by category name that write to the application log, as ILogger&lt;T&gt; does.
    /// </summary>
    public class ApplicationLogLoggerFactory : ILoggerFactory
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new ApplicationLogLogger<object>(categoryName);
        }

        public void AddProvider(ILoggerProvider provider)
        {
        }

        public void Dispose()
        {
        }
    }
}
