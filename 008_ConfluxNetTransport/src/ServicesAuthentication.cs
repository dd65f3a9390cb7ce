using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;

namespace Conflux.Net.Transport
{
    /// <summary>
    /// Signs this device in to the game services, under the profile the launch arguments name.
    /// </summary>
    public static class ServicesAuthentication
    {
        /// <summary>Raised when a sign-in completes.</summary>
        public static event Action SignedIn;

        /// <summary>
        /// Initialise the services and sign in, unless that has already happened.
        /// </summary>
        public static async Task EnsureAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                var options = new InitializationOptions();
                string profile = RelayTransport.ProfileFrom(Environment.GetCommandLineArgs());
                if (profile != null) options.SetProfile(profile);
                await UnityServices.InitializeAsync(options);
            }

            if (AuthenticationService.Instance.IsSignedIn) return;
            await AuthenticationService.Instance.SignInAnonymouslyAsync();
            SignedIn?.Invoke();
        }
    }
}
