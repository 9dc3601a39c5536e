// Stand-in for Windows DPAPI's DataProtectionScope (System.Security.Cryptography.ProtectedData):
// only the scope the callers use.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0
    }
}
