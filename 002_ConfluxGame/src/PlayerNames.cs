using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>The only display-name resolver for remote actors.</summary>
    public static class PlayerNames
    {
        public const int MinLength = 3;
        public const int MaxLength = 16;
        public const string LengthReason = "Use 3 to 16 characters";
        public const string GlyphReason = "Use letters, numbers, spaces, - and ' only";

        static readonly string[] Adjectives =
        {
            "Ashen", "Frosted", "Stormborn", "Ember", "Glacial", "Cinder", "Static", "Rime",
            "Scorched", "Hoarfrost", "Thunder", "Kindled", "Wintry", "Charged", "Blazing",
            "Frozen", "Molten", "Icebound", "Galeborn", "Sparking",
        };

        static readonly string[] Nouns =
        {
            "Wren", "Fox", "Moth", "Heron", "Lynx", "Owl", "Viper", "Stag", "Hawk", "Wolf",
            "Raven", "Hare", "Otter", "Crane", "Adder", "Badger", "Finch", "Newt", "Falcon",
            "Ibis",
        };

        static readonly Dictionary<int, string> Fallbacks = new Dictionary<int, string>();
        static readonly int LocalBotNameSeed = Guid.NewGuid().GetHashCode();
        static readonly string[] BotNames =
        {
            "Alice Bot", "Arthur Bot", "Ben Bot", "Charlotte Bot", "Clara Bot",
            "Daniel Bot", "Edward Bot", "Eleanor Bot", "Emma Bot", "Ethan Bot",
            "Freya Bot", "George Bot", "Grace Bot", "Henry Bot", "Holly Bot",
            "Isaac Bot", "Jack Bot", "James Bot", "Jane Bot", "Leo Bot",
            "Lily Bot", "Lucy Bot", "Mia Bot", "Noah Bot", "Oliver Bot",
            "Oscar Bot", "Rose Bot", "Ruby Bot", "Samuel Bot", "Sophie Bot",
            "Thomas Bot", "William Bot",
        };

        static readonly List<string> HumanNames = new List<string>(4);

        static SimRunner _runner;

        /// <summary>
        /// Stale-safe fallback for a remote known only by transport id.
        /// </summary>
        public static string Fallback(int playerId)
        {
            // Cached so repeated calls for one id return the same string instance.
            if (Fallbacks.TryGetValue(playerId, out string name)) return name;
            // For id 7 this gives "P7".
            name = "P" + playerId.ToString(CultureInfo.InvariantCulture);
            Fallbacks[playerId] = name;
            return name;
        }

        /// <summary>
        /// One adjective and one noun, separated by a space. Uses its own
        /// random source and touches no gameplay randomness; a source can be
        /// passed in.
        /// </summary>
        public static string Roll(System.Random random = null)
        {
            // A fresh Guid-seeded source keeps this off any shared or simulation random state.
            System.Random source = random ?? new System.Random(Guid.NewGuid().GetHashCode());
            return Adjectives[source.Next(Adjectives.Length)] + " " + Nouns[source.Next(Nouns.Length)];
        }

        /// <summary>
        /// Trims the name and collapses every run of whitespace to one space.
        /// </summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            StringBuilder builder = new StringBuilder(raw.Length);
            bool previousWasSpace = false;
            // Trimming first means no leading or trailing space survives the collapse.
            string trimmed = raw.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsWhiteSpace(c))
                {
                    if (!previousWasSpace) builder.Append(' ');
                    previousWasSpace = true;
                }
                else
                {
                    previousWasSpace = false;
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The exact reason <c>Clean(raw)</c> will not be accepted, in the
        /// player's own words -- or <c>null</c> when it will. <paramref name="clean"/>
        /// is what <i>would</i> be stored.<para/>
        /// Illegal characters are refused before length: once a name
        /// carries one, "Use 3 to 16 characters" teaches a fix that cannot
        /// work.</summary>
        public static string Problem(string raw, out string clean)
        {
            clean = Clean(raw);
            string text = clean;
            for (int i = 0; i < text.Length; i++)
                if (!Allowed(text[i])) return GlyphReason;
            return clean.Length < MinLength || clean.Length > MaxLength
                ? LengthReason
                : null;
        }

        /// <summary>True when the player's own characters pass every rule,
        /// untouched -- i.e. what they see is what is saved.</summary>
        public static bool IsValid(string raw) => Problem(raw, out string clean) == null && clean == raw;

        /// <summary>
        /// ASCII letters and digits, spaces, hyphen and apostrophe -- so the
        /// word spaces <c>Clean</c> produces stay legal.
        /// </summary>
        static bool Allowed(char c)
            => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == ' ' || c == '-' || c == '\'';

        /// <summary>The runner whose roster names should resolve.</summary>
        internal static void Use(SimRunner runner) => _runner = runner;

        /// <summary>Only the runner currently referenced forgets its roster.</summary>
        internal static void Release(SimRunner runner)
        {
            // A runner released after a newer one took over leaves the newer one in place.
            if (_runner == runner) _runner = null;
        }

        /// <summary>A companion name for one seat, unique against the given human names.</summary>
        public static string BotName(
            int partySeed,
            int seat,
            IReadOnlyList<string> humanNames = null)
        {
            // Seats are 1 to 4.
            if (seat < 1 || seat > 4)
                throw new ArgumentOutOfRangeException(nameof(seat));
            unchecked
            {
                // Multiplying by this constant spreads nearby seeds across all 32 start positions.
                int scrambled = partySeed * unchecked((int)0x9E3779B1);
                int start = scrambled & 31;
                // The step is forced odd, so with 32 names it visits every name once before
                // repeating.
                int step = ((int)((uint)scrambled >> 5) & 31) | 1;
                int found = 0;
                for (int attempt = 0; attempt < BotNames.Length; attempt++)
                {
                    // The & 31 mask assumes BotNames holds exactly 32 entries.
                    string candidate = BotNames[(start + attempt * step) & 31];
                    bool taken = false;
                    if (humanNames != null)
                        for (int human = 0; human < humanNames.Count; human++)
                            if (string.Equals(
                                candidate, humanNames[human],
                                StringComparison.OrdinalIgnoreCase))
                            {
                                taken = true;
                                break;
                            }

                    if (taken) continue;
                    // Seat n takes the n-th name not used by a human, so seats stay distinct under
                    // one seed.
                    if (++found == seat) return candidate;
                }
                // Only reached when humans take so many names that fewer than seat remain.
                throw new InvalidOperationException("No unique companion name available.");
            }
        }

        /// <summary>
        /// Solo and hub bots use this seed, fresh for each app launch.
        /// </summary>
        internal static int SoloBotNameSeed => LocalBotNameSeed;

        /// <summary>
        /// A companion name that avoids every human name in the party, or the
        /// local player's name when there is no party.
        /// </summary>
        internal static string PartyBotName(int seed, int seat)
        {
            // HumanNames is shared and cleared on each call, so this is not re-entrant.
            HumanNames.Clear();
            Party party = RunLaunch.Party;
            if (party == null) HumanNames.Add(Preferences.PlayerName);
            else foreach (int memberId in party.MemberIds) HumanNames.Add(party.NameOf(memberId));
            return BotName(seed, seat, HumanNames);
        }

        /// <summary>Run-derived tag for a live committed bot.</summary>
        public static string BotThemeTitle(int playerId)
        {
            if (_runner == null || !_runner.TryGetBotLoadout(playerId, out BotLoadout loadout))
                return null;
            // Only the adaptive theme looks at the actor's run draft; fixed themes use their own
            // title.
            RunPlayer draft = loadout.Theme == BotTheme.None
                ? _runner.Loop?.World?.Run?.For(playerId)
                : null;
            return BotDraftPolicy.Title(draft != null
                ? BotDraftPolicy.Dominant(draft, BotTheme.None)
                : loadout.Theme);
        }

        /// <summary>Conservative lookup for Solo, Hub and invited co-op.</summary>
        public static string For(int playerId)
        {
            SimRunner runner = _runner;
            if (runner == null) return Fallback(playerId);
            // Bot check comes before the local check so a bot actor always gets its seat name.
            if (runner.TryGetBotLoadout(playerId, out _))
                return runner.BotNameForSeat(runner.BotSeatForActor(playerId));

            if (playerId == runner.PlayerId) return Preferences.PlayerName;
            if (!TryMember(playerId, out int transportId))
                return Fallback(playerId);

            string saved = RunLaunch.Party.NameOf(transportId);
            // An empty saved name falls back to the P-id form.
            return string.IsNullOrEmpty(saved) ? Fallback(playerId) : saved;
        }

        internal static bool IsLocal(int playerId)
            => _runner != null && playerId == _runner.PlayerId;

        internal static bool IsBot(int playerId)
            => _runner != null && _runner.TryGetBotLoadout(playerId, out _);

        internal static bool TryMember(int playerId, out int transportId)
        {
            transportId = -1;
            SimRunner runner = _runner;
            Party party = RunLaunch.Party;
            if (runner == null || party == null) return false;
            IReadOnlyList<int> memberIds = party.MemberIds;
            for (int i = 0; i < memberIds.Count; i++)
            {
                // Which mapping applies depends on whether the runner runs with authority.
                int candidate = runner.UsesAuthority
                    ? runner.AuthorityActorOf(memberIds[i], party)
                    : runner.PlayerIdOf(memberIds[i]);
                if (candidate != playerId) continue;
                transportId = memberIds[i];
                return true;
            }
            return false;
        }
    }
}
