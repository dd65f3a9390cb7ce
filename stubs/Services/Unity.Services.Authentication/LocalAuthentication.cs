// Stands in for Unity Authentication: the accounts of this machine's profiles, kept as files under the services folder.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// A profile's account is auth/&lt;profile&gt;.json under the services folder: the player id and
    /// access token made at its first sign-in, kept so every process and every later run of the
    /// same profile signs in as the same player, and so the run service can check the token.
    /// </summary>
    internal sealed class LocalAuthentication : IAuthenticationService
    {
        internal static readonly LocalAuthentication Shared = new LocalAuthentication();

        private const string IdCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly Regex ProfileShape = new Regex("^[A-Za-z0-9_-]{1,30}$");

        public bool IsSignedIn { get; private set; }
        public string PlayerId { get; private set; }
        public string AccessToken { get; private set; }
        public string Profile { get; internal set; } = "default";

        public Task SignInAnonymouslyAsync()
        {
            if (IsSignedIn) return Task.CompletedTask;

            var account = AccountOf(Profile);
            PlayerId = account.playerId;
            AccessToken = account.accessToken;
            IsSignedIn = true;
            return Task.CompletedTask;
        }

        internal static void CheckProfile(string profile)
        {
            if (profile == null || !ProfileShape.IsMatch(profile))
                throw new ArgumentException("a profile name holds 1 to 30 letters, digits, '-' or '_'", nameof(profile));
        }

        /// <summary>The player whose access token this is, or null for a token no profile holds.</summary>
        internal static string PlayerOfToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            foreach (string file in Directory.GetFiles(ServicesFolder.Folder("auth"), "*.json"))
            {
                var account = Read(file);
                if (account != null && account.accessToken == token) return account.playerId;
            }
            return null;
        }

        private static Account AccountOf(string profile)
        {
            string path = Path.Combine(ServicesFolder.Folder("auth"), profile + ".json");
            var made = new Account
            {
                playerId = RandomNumberGenerator.GetString(IdCharacters, 28),
                accessToken = RandomNumberGenerator.GetHexString(64, true),
            };
            try
            {
                // CreateNew: of two processes signing a new profile in at once, the first one's account stands.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(stream, made);
                return made;
            }
            catch (IOException) when (File.Exists(path))
            {
                for (int attempt = 0; ; attempt++)
                {
                    var account = Read(path);
                    if (account != null || attempt == 50) return account ?? throw new IOException("the account file " + path + " cannot be read");
                    System.Threading.Thread.Sleep(20);
                }
            }
        }

        private static Account Read(string path)
        {
            try
            {
                var account = JsonSerializer.Deserialize<Account>(File.ReadAllText(path));
                return string.IsNullOrEmpty(account?.playerId) || string.IsNullOrEmpty(account.accessToken) ? null : account;
            }
            catch (IOException) { return null; }
            catch (JsonException) { return null; }
        }

        private sealed class Account
        {
            public string playerId { get; set; }
            public string accessToken { get; set; }
        }
    }
}
