using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// The one answer to "how is this hero equipped" that every viewer
    /// needs. The local hero wears her own preferences, a party member the
    /// look from the invite, and a bot or an unknown actor the default.<para/>
    /// Title and equipment always come through the same rule, so they
    /// cannot disagree with each other.</summary>
    public static class PlayerLooks
    {
        public static PlayerLook For(int playerId)
        {
            // Order matters: local first, then bots, so a bot is never matched as a party member.
            if (PlayerNames.IsLocal(playerId)) return PlayerLook.Local();
            if (PlayerNames.IsBot(playerId)) return PlayerLook.Default;
            Party party = RunLaunch.Party;
            // A member missing from the party falls back to the default look.
            return party != null && PlayerNames.TryMember(playerId, out int transport) ? party.LookOf(transport) : PlayerLook.Default;
        }

        /// <summary>One slot's item, without building a look to read it.</summary>
        public static string ItemFor(int playerId, ClassId cls, CosmeticSlot slot)
        {
            if (PlayerNames.IsLocal(playerId)) return PlayerAchievements.Equipped(cls, slot);
            if (PlayerNames.IsBot(playerId)) return "";
            Party party = RunLaunch.Party;
            return party != null && PlayerNames.TryMember(playerId, out int transport) ? party.LookOf(transport).Item(cls, slot) : "";
        }

        /// <summary>The title, read through the same rule as <see cref="For"/>.</summary>
        public static string TitleFor(int playerId)
        {
            if (PlayerNames.IsLocal(playerId)) return PlayerAchievements.Title;
            if (PlayerNames.IsBot(playerId)) return "";
            Party party = RunLaunch.Party;
            return party != null && PlayerNames.TryMember(playerId, out int transport) ? party.LookOf(transport).Title : "";
        }
    }
}
