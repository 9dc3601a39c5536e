namespace Shared.Storage.Users
{
  using System.Collections.Generic;
  using System.Security.Claims;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Describes a user connected to ManicTime server.
  /// </summary>
  public class OpenIdConnectUser : IUserSource
  {
    public string DisplayName { get; }

    /// <summary>
    /// Fixed for every instance and does not depend on the claims.
    /// </summary>
    public string UserType { get { return "OpenIdConnect"; } }

    /// <summary>Case insensitive id of job which owns this user information.</summary>
    public string UserKey { get; }

    /// <summary>
    /// Every factory goes through this constructor, so UserKey is always lowercase.
    /// </summary>
    private OpenIdConnectUser(string id, string username, string displayName, string password, string lockSecret)
    {
      Username = username;
      DisplayName = displayName;
      // The key is lowercased with the invariant culture so lookups don't vary by culture; a null
      // id throws here.
      UserKey = id.ToLowerInvariant();
      Password = password;
      LockSecret = lockSecret;
    }

    /// <summary>Gets user's password or null if not present.</summary>
    public string Password { get;}

    /// <summary>Gets user's username. It always matches the ManicTime username.
    /// This can even include the authentication realm part of the name.</summary>
    public string Username { get; }
    
    /// <summary>Gets user screen lock secret or null if not present.</summary>
    public string LockSecret { get; }

    /// <summary>Gets user's details.</summary>
    public Task<UserDetails> GetUserDetailsAsync(System.TimeSpan timeout, CancellationToken cancellationToken)
    {
      // Details come only from the display name already held, so the timeout and token are not
      // used and no remote call is made.
      return Task.FromResult(new UserDetails(DisplayName));
    }

    /// <summary>
    /// Leaves display name, password and lock secret null.
    /// </summary>
    public static OpenIdConnectUser Create(string id, string username)
    {
      return new OpenIdConnectUser(id, username, null, null, null);
    }

    public static OpenIdConnectUser Create(string id, string username, string displayName, string password = null, string locksecret = null)
    {
      return new OpenIdConnectUser(id, username, displayName, password, locksecret);
    }

    public static OpenIdConnectUser Create(IEnumerable<Claim> claims)
    {
      var user = UserClaims.Create(claims);

      // Password and lock secret are never taken from claims; a user built this way has both null.
      return new OpenIdConnectUser(user.UserId, user.Username, user.DisplayName, null, null);
    }
  }
}
