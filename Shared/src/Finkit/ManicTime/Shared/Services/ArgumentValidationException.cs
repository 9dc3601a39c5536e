using System;

namespace Finkit.ManicTime.Shared.Services
{
    /// <summary>
    /// An argument that breaks a rule; the code names the rule.
    /// </summary>
    public class ArgumentValidationException : ArgumentException
    {
        public ArgumentValidationException(string message, string code) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
