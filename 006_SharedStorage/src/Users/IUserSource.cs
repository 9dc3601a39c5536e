using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    /// <summary>
    /// A user from one source type; UserType together with UserKey identifies the user.
    /// </summary>
    public interface IUserSource
    {
        string UserType { get; }

        /// <summary>
        /// Key is user's unique identifier relative to its type - UserType.
        /// Known server user types are ManicTime users, Active Directory users and unknown types.
        ///
        /// For ManicTime user it equals to user id from ManicTime database, because every user must must
        /// exist in database.
        ///
        /// For Active Directory users it equals to username with the domain prefix, like XKCD\MyUsername.
        /// Domain name is added because naming conflicts might ocurr if several Windows domains are used by
        /// the same company.
        ///
        /// I do not know how to obtain unique identifier for Windows users, because SAM ID might stay the
        /// same, but users leave and join the company.
        ///
        /// For Unknown user key is a string argument passed to constructor method of 'UnknownUserSource'
        /// </summary>
        string UserKey { get; }

        string Username { get; }

        /// <summary>
        /// The timeout bounds the lookup against the user's source.
        /// </summary>
        Task<UserDetails> GetUserDetailsAsync(System.TimeSpan timeout, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Known values of IUserSource.UserType.
    /// </summary>
    public static class UserType
    {
        public const string Test = "Test";
        public const string Windows = "Windows";
        public const string ManicTime = "ManicTime";
    }
}
