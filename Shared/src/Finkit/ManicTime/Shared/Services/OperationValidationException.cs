using System;

namespace Finkit.ManicTime.Shared.Services
{
    /// <summary>
    /// An operation that the current state does not allow; the code names the rule.
    /// </summary>
    public class OperationValidationException : Exception
    {
        public OperationValidationException(string message, string code) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
