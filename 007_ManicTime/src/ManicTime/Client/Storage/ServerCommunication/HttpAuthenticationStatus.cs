/*
 * Lists the outcomes of an HTTP authentication attempt: success, rejected credentials or an
 * unsupported method.
 */
namespace ManicTime.Client.Storage.ServerCommunication
{
	public enum HttpAuthenticationStatus
	{
		Success,
		InvalidCredentials,
		UnsupportedAuthenticationMethod
	}
}
