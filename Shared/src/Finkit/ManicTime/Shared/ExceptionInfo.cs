using System;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// An exception as data that can be serialized: its type, message, stack trace and inner
    /// exception.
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
            if (exception == null)
                return null;
            return new ExceptionInfo
            {
                Type = exception.GetType().FullName,
                Message = exception.Message,
                StackTrace = exception.StackTrace,
                InnerException = Create(exception.InnerException)
            };
        }
    }
}
