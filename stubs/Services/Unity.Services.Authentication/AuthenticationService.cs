// Stands in for Unity Authentication: anonymous sign-in, one player id and access token per profile.
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }

        /// <summary>The signed-in player's id, or null while signed out.</summary>
        string PlayerId { get; }

        /// <summary>The bearer token the run service accepts, or null while signed out.</summary>
        string AccessToken { get; }

        /// <summary>Sign in under the current profile; the profile keeps its player id across runs.</summary>
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance => LocalAuthentication.Shared;
    }

    public static class AuthenticationExtensions
    {
        /// <summary>Initialise the services signed in under <paramref name="profile"/>.</summary>
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            LocalAuthentication.CheckProfile(profile);
            options.Profile = profile;
            return options;
        }
    }
}
