using System;
using System.Security.Cryptography;
using System.Text;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class Crypt
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes, as 32 lower-case hex digits: a short fixed-length
        /// key for looking up long texts, not a secret.
        /// </summary>
        public static string GetHashFromString(string value)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value)));
        }
    }
}
