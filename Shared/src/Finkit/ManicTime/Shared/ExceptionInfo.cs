using System;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// An exception in a form that can be serialized: its type, message and stack trace, with the
    /// inner exception likewise.
    /// </summary>
    public class ExceptionInfo
    {
        public string Type { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public ExceptionInfo InnerException { get; set; }

        /// <summary>
        /// Null for no exception.
        /// </summary>
        public static ExceptionInfo Create(Exception exception)
        {
            return exception == null ? null : new ExceptionInfo
            {
                Type = exception.GetType().FullName,
                Message = exception.Message,
                StackTrace = exception.StackTrace,
                InnerException = Create(exception.InnerException)
            };
        }
    }
}
