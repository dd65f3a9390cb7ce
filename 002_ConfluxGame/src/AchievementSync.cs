/*
 * Waits for sign-in to finish, then fetches the player id and achievement ids, either from
 * FetchOverride or from RunArchiveCloud when builds are allowed. It passes them to
 * PlayerAchievements.Apply and raises Earned only when the returned list is non-empty. A failed
 * fetch logs a warning and yields the shared empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Conflux.Net.Transport;
using UnityEngine;

namespace Conflux.Game
{
    // Pulls the signed-in player's achievements once sign-in completes and
    // reports the ones that are newly earned.
    public static class AchievementSync
    {
        internal static Func<Task<(string, string[])>> FetchOverride;
        public static event Action<IReadOnlyList<string>> Earned;
        private static readonly IReadOnlyList<string> None = Array.Empty<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Removing the handler before adding it keeps a single subscription if Boot runs more
            // than once.
            ServicesAuthentication.SignedIn -= OnSignedIn;
            ServicesAuthentication.SignedIn += OnSignedIn;
        }

        private static async void OnSignedIn()
        {
            // The handler is async void, so any exception from Refresh has to be caught here.
            try
            {
                await Refresh();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not refresh achievements: " + e.Message);
            }
        }

        public static void NoteStatus(string status)
        {
            // Only the exact status "verified" starts a refresh; any other status is ignored.
            if (status == "verified") OnSignedIn();
        }

        public static async Task<IReadOnlyList<string>> Refresh()
        {
            (string, string[]) fetched;
            try
            {
                // When set, the override replaces the cloud fetch completely and also skips the
                // AllowsBuild check.
                if (FetchOverride != null)
                {
                    fetched = await FetchOverride();
                }
                else
                {
                    if (!RunArchiveCloud.AllowsBuild) return None;
                    var achievements = await RunArchiveCloud.Achievements();
                    fetched = (RelayTransport.SignedInPlayerId, achievements);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not fetch achievements: " + e.Message);
                return None;
            }

            // An empty player id or a null list returns the empty list without calling Apply.
            if (string.IsNullOrEmpty(fetched.Item1) || fetched.Item2 == null) return None;
            var earned = PlayerAchievements.Apply(fetched.Item1, fetched.Item2);
            if (earned.Count > 0) Earned?.Invoke(earned);
            return earned;
        }
    }
}
