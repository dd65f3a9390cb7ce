// Stands in for Unity Gaming Services Core: initialising the services, optionally under a profile.
using System.Threading.Tasks;
using Unity.Services.Authentication;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            if (options?.Profile != null) LocalAuthentication.Shared.Profile = options.Profile;
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }

    public sealed class InitializationOptions
    {
        /// <summary>The sign-in profile; set through SetProfile.</summary>
        internal string Profile;
    }

    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized,
    }
}
