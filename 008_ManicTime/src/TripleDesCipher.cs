/*
 * Encrypts and decrypts strings with TripleDES under a built-in key and IV, carrying the
 * ciphertext as Base64 text, so EncryptTripleDes output round-trips through DecryptTripleDes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    internal static string DecryptTripleDes(string value)
    {
        var provider = new TripleDESCryptoServiceProvider();
        var key = "<triple-des-key>";
        // Each char is cast to one byte, keeping only its low 8 bits, so the key's byte length
        // equals its char count.
        var keyBytes = key.Select(c => (byte)c).ToArray();
        var iv = "<triple-des-iv>";
        var transform = provider.CreateDecryptor(keyBytes, iv.Select(c => (byte)c).ToArray());
        // Invalid Base64 throws FormatException, and bad padding or mismatched data throws
        // CryptographicException.
        var bytes = Convert.FromBase64String(value);
        var result = transform.TransformFinalBlock(bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(result);
    }

    internal static string EncryptTripleDes(string value)
    {
        var provider = new TripleDESCryptoServiceProvider();
        var key = "<triple-des-key>";
        var keyBytes = key.Select(c => (byte)c).ToArray();
        var iv = "<triple-des-iv>";
        var transform = provider.CreateEncryptor(keyBytes, iv.Select(c => (byte)c).ToArray());
        var bytes = Encoding.UTF8.GetBytes(value);
        return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
    }
}
