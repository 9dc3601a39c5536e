// Stand-in for Windows DPAPI's ProtectedData (System.Security.Cryptography.ProtectedData), whose
// served package throws on Linux. It really encrypts for the current user: AES-GCM with a random
// key kept in a file only that user can read (created on first use), the entropy bound in as
// associated data. Output: 12-byte nonce, 16-byte tag, cipher text.
using System.IO;

namespace System.Security.Cryptography
{
    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var result = new byte[NonceSize + TagSize + userData.Length];
            using (var aes = new AesGcm(GetUserKey(), TagSize))
            {
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            }
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");

            var result = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetUserKey(), TagSize))
            {
                // A wrong key, entropy or changed data fails the tag check with a
                // CryptographicException, as DPAPI does.
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
            }
            return result;
        }

        private static byte[] GetUserKey()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ProtectedData");
            var path = Path.Combine(folder, "user.key");
            if (File.Exists(path))
                return File.ReadAllBytes(path);

            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var stream = new FileStream(path, options))
                {
                    stream.Write(key, 0, key.Length);
                }
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created the key first: use that one.
                return File.ReadAllBytes(path);
            }
        }
    }
}
