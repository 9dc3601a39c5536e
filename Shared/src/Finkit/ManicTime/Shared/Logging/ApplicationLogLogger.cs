using System;
using Microsoft.Extensions.Logging;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// Hands the lines that components write through ILogger&lt;T&gt; to the application log,
    /// prefixed with the component's name: errors and critical lines as errors, warnings as
    /// warnings, information as information. Trace and debug lines are dropped.
    /// </summary>
    public class ApplicationLogLogger<T> : ILogger<T>
    {
        private readonly string _categoryName;

        public ApplicationLogLogger() : this(typeof(T).Name)
        {
        }

        public ApplicationLogLogger(string categoryName)
        {
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel >= LogLevel.Information && logLevel != LogLevel.None;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var message = _categoryName + ": " + formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception);
            if (logLevel >= LogLevel.Error)
                ApplicationLog.WriteError(message);
            else if (logLevel == LogLevel.Warning)
                ApplicationLog.WriteWarning(message);
            else
                ApplicationLog.WriteInfo(message);
        }
    }
}
