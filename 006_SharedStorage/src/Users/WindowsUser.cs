/*
 * Represents a Windows account as a user source whose key is the account's security identifier
 * string and whose name is taken from the identity. Create builds one from a WindowsIdentity and
 * rejects null or anonymous identities, while the constructor takes the values directly.
 * GetUserDetailsAsync resolves a display name through the optional injected lookup, bounded by a
 * timeout, and returns details with a null name when no lookup is given or the timeout elapses.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    /// <summary>
    /// Provides information about the currently logged in windows user.
    /// </summary>
    public class WindowsUser : IUserSource
    {
        /// <summary>
        /// Optional lookup; when it is null, GetUserDetailsAsync skips the call and reports no
        /// display name.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<string>> _getDisplayNameBySidAsync;

        public WindowsUser(
            string securityId,
            string username,
            Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
        }

        public string UserType => "Windows";

        public string UserKey { get; }

        public string Username { get; }

        public static WindowsUser Create(
            WindowsIdentity windowsIdentity,
            Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = null)
        {
            if (windowsIdentity == null)
                throw new ArgumentNullException(nameof(windowsIdentity));

            // A null User gives no security identifier to use as UserKey.
            if (windowsIdentity.User == null)
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

            return new WindowsUser(
                windowsIdentity.User.ToString(),
                windowsIdentity.Name,
                getDisplayNameBySidAsync);
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            string displayName = null;

            if (_getDisplayNameBySidAsync != null)
            {
                using var timeoutTokenSource = new CancellationTokenSource(timeout);
                // The lookup stops on whichever comes first, the caller's cancellation or the
                // timeout, and both sources are disposed when the block ends.
                using var joinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, cancellationToken);

                // Only a cancellation caused by the timeout elapsing is caught here. Any
                // other cancellation or failure propagates.
                try
                {
                    displayName = await _getDisplayNameBySidAsync(UserKey, joinedTokenSource.Token);
                }
                catch (OperationCanceledException) when (timeoutTokenSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                }
            }

            return new UserDetails(displayName);
        }
    }
}
