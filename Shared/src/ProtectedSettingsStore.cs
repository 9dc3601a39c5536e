/*
 * Protects strings with Windows DPAPI for the current user plus fixed entropy, as Base64; Resolve
 * reverses this or returns null.
 */
using System.Security.Cryptography;
using System.Text;

public class ProtectedSettingsStore : IStringConverter
{
    private readonly byte[] _entropy;
    private readonly string _entropyText = "<entropy-placeholder>";

    public ProtectedSettingsStore()
    {
        // Protect and Unprotect must both get these same UTF-16 entropy bytes.
        _entropy = Encoding.Unicode.GetBytes(_entropyText);
    }

    public string Convert(string value)
    {
        return System.Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), _entropy, DataProtectionScope.CurrentUser));
    }

    public string Decrypt(string value)
    {
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(System.Convert.FromBase64String(value), _entropy, DataProtectionScope.CurrentUser));
    }

    public string Resolve(string value)
    {
        try
        {
            return Decrypt(value);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
