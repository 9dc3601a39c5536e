namespace Finkit.ManicTime.Shared.Http
{
    /// <summary>
    /// Authentication schemes as a server names them in WWW-Authenticate, lower-cased.
    /// </summary>
    public static class HttpAuthenticationMethods
    {
        public const string Ntlm = "ntlm";
        public const string Bearer = "bearer";
    }
}
