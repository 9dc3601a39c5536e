using System.Security.Cryptography;
using System.Text;
using Finkit.ManicTime.Shared.Helpers;

namespace Finkit.ManicTime.Shared
{
    public static class HashHelper
    {
        /// <summary>
        /// The SHA-256 of the text's UTF-8 bytes, in Base32.
        /// </summary>
        public static string GetHashAsBase32String(string value)
        {
            return Base32.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }
    }
}
