// Stand-in for the Windows user API (Windows.System), a sign-in service that these machines lack. It
// knows one local user, the account that runs the program.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.System
{
    public enum UserType
    {
        LocalUser,
    }

    public enum UserAuthenticationStatus
    {
        LocallyAuthenticated,
    }

    public static class KnownUserProperties
    {
        public static string AccountName => "AccountName";

        public static string DisplayName => "DisplayName";

        public static string FirstName => "FirstName";

        public static string LastName => "LastName";
    }

    public sealed class User
    {
        /// <summary>
        /// The local user's properties by name. Only a test's own call changes them.
        /// </summary>
        public static readonly Dictionary<string, object> Properties = new Dictionary<string, object>
        {
            { KnownUserProperties.AccountName, Environment.UserName },
        };

        /// <summary>
        /// The local, locally authenticated users. Only a test's own call empties it.
        /// </summary>
        public static readonly List<User> LocalUsers = new List<User> { new User() };

        /// <summary>
        /// The users here are all local and locally authenticated, so all are found.
        /// </summary>
        public static Task<IReadOnlyList<User>> FindAllAsync(UserType type, UserAuthenticationStatus status)
        {
            return Task.FromResult<IReadOnlyList<User>>(LocalUsers.ToArray());
        }

        /// <summary>
        /// A property the user lacks is an empty string.
        /// </summary>
        public Task<object> GetPropertyAsync(string value)
        {
            return Task.FromResult(Properties.TryGetValue(value, out var found) ? found : "");
        }
    }
}
