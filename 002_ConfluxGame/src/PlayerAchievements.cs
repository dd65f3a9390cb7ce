using System;
using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// The local profile's earned trophies, their wearable cosmetics, and
    /// the one title shown above the head. Every rule lives here once
    /// because a trophy's title and outfit must agree wherever the hero is
    /// shown. Persisted inside <see cref="ProfileData"/>.
    /// Other characters take their equipment from the invite
    /// (<see cref="Party"/> and <see cref="PlayerLook"/>), so nothing here
    /// needs to know who else is playing.
    /// </summary>
    public static class PlayerAchievements
    {
        static string[] _earned;
        static ProfileData _earnedOf;
        static string[] _earnedFrom;

        static ProfileData Data => Preferences.Current;

        // Any saved change drops the cached list of earned trophies.
        static PlayerAchievements()
        {
            Preferences.Changed += () => _earned = null;
        }

        /// <summary>Every stored trophy the catalog knows, without duplicates.</summary>
        public static IReadOnlyList<string> Earned
        {
            get
            {
                ProfileData data = Data;
                // The cache is rebuilt when it was dropped, when the profile object was swapped,
                // or when the achievements array was replaced, so a stale list never outlives a
                // reassignment that raised no Changed event.
                if (_earned == null || _earnedOf != data || _earnedFrom != data.achievements)
                {
                    // Unknown ids are filtered out here but kept in storage, so a catalog that
                    // learns them later shows them without a refetch.
                    _earned = (data.achievements ?? new string[0]).Where(id => AchievementCatalog.Get(id) != null).Distinct().ToArray();
                    _earnedOf = data;
                    _earnedFrom = data.achievements;
                }
                return _earned;
            }
        }

        /// <summary>
        /// Checks the raw stored array rather than Earned, so it stays correct inside a
        /// Preferences.Change callback before the cache is refreshed.
        /// </summary>
        public static bool Has(string id) => AchievementCatalog.Get(id) != null && Data.achievements != null && Data.achievements.Contains(id);

        /// <summary>The trophy worn as a title, or "" when none is equipped.</summary>
        public static string Title => Has(Data.title) ? Data.title : "";

        /// <summary>Wear a title. Unearned or unknown ids are refused rather than stored.</summary>
        public static bool SetTitle(string id)
        {
            id = id ?? "";
            // "" always succeeds and clears the title; any other id must be known and earned.
            if (id != "" && !Has(id)) return false;
            if (Data.title != id) Preferences.Change(d => d.title = id);
            return true;
        }

        /// <summary>The item worn in a slot for a class, or "" for showing the class default.</summary>
        public static string Equipped(ClassId cls, CosmeticSlot slot)
        {
            string id = Stored(cls, slot);
            return Wearable(cls, slot, id) ? id : "";
        }

        /// <summary>"" puts the class default back on.</summary>
        public static bool Equip(ClassId cls, CosmeticSlot slot, string itemId)
        {
            itemId = itemId ?? "";
            // Unwearable items are refused instead of stored, so the profile never holds a piece
            // that Equipped would hide.
            if (itemId != "" && !Wearable(cls, slot, itemId)) return false;
            if (Stored(cls, slot) != itemId) Preferences.Change(d => Put(d, cls, slot, itemId));
            return true;
        }

        /// <summary>
        /// Accepts a fetched list of trophies for an owner. When the owner
        /// changed, the seen list, the title and the wardrobe are reset.
        /// The stored trophies are replaced by the fetched ones; every newly
        /// earned trophy puts on its items and becomes the title when no
        /// earned title is worn. Returns what was newly earned so the caller
        /// can celebrate it.
        /// </summary>
        public static IReadOnlyList<string> Apply(string ownerId, string[] fetched)
        {
            ownerId = ownerId ?? "";
            bool sameOwner = Data.achievementsOwner == ownerId;
            // A new owner starts from nothing, so every fetched trophy counts as fresh and
            // re-equips its items after the reset below.
            HashSet<string> before = sameOwner ? new HashSet<string>(Earned) : new HashSet<string>();
            // fresh is worked out before the change runs, from the list as it stood before the
            // replacement.
            string[] resolved = (fetched ?? new string[0]).Where(id => AchievementCatalog.Get(id) != null).Distinct().ToArray();
            string[] fresh = resolved.Where(id => !before.Contains(id)).ToArray();
            Preferences.Change(d =>
            {
                if (!sameOwner)
                {
                    d.seenAchievements = new string[0];
                    d.title = "";
                    d.cosmetics = null;
                }
                d.achievementsOwner = ownerId;
                // Storage keeps every non-empty id, known or not, while fresh only holds
                // catalog-known ones.
                d.achievements = (fetched ?? new string[0]).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToArray() ?? new string[0];
                // Pad runs before Put so the cosmetics array exists even after it was nulled for a
                // new owner.
                d.Pad();
                foreach (string id in fresh)
                {
                    AchievementDef def = AchievementCatalog.Get(id);
                    foreach (string itemId in def.Items)
                    {
                        CosmeticDef item = CosmeticCatalog.Get(itemId);
                        // An item without its own class falls back to the trophy's class.
                        if (item != null) Put(d, item.Class ?? def.Class, item.Slot, item.Id);
                    }
                    // Has reads the just-replaced list, so with several fresh trophies the first
                    // one becomes the title and later ones do not displace it.
                    if (!Has(d.title)) d.title = id;
                }
            });
            return fresh;
        }

        /// <summary>
        /// The trophies this run entitles the actor to that are not earned
        /// yet, by the same rules the profile applies.
        /// </summary>
        public static string[] PendingEarns(RunReport report, int actorId)
        {
            RunReportPlayer player = report?.Players?.FirstOrDefault(p => p != null && p.PlayerId == actorId);
            // A class value outside the enum yields nothing rather than a cast to an undefined
            // ClassId.
            if (player == null || !Enum.IsDefined(typeof(ClassId), player.Class)) return new string[0];
            IReadOnlyList<string> earned = Earned;
            return AchievementCatalog.EarnedBy((ClassId)player.Class, report.ClearedFloor, report.ClearedRoom).Where(id => !earned.Contains(id)).ToArray();
        }

        /// <summary>A trophy still waiting to be watched, for the menu's nudge.</summary>
        public static bool Unseen(string id) => Has(id) && !(Data.seenAchievements ?? new string[0]).Contains(id);

        /// <summary>Stop prompting about anything already earned.</summary>
        public static void MarkAllSeen()
        {
            IReadOnlyList<string> earned = Earned;
            // Skips the save when nothing is unseen, so calling this every frame writes nothing.
            if (earned.All(id => !Unseen(id))) return;
            Preferences.Change(d => d.seenAchievements = (d.seenAchievements ?? new string[0]).Union(earned).ToArray());
        }

        static bool Wearable(ClassId cls, CosmeticSlot slot, string itemId)
        {
            CosmeticDef def = CosmeticCatalog.Get(itemId);
            return def != null && def.Slot == slot && CosmeticCatalog.Fits(def, cls) && CosmeticCatalog.Earned(def, Earned);
        }

        static string Stored(ClassId cls, CosmeticSlot slot)
        {
            ClassCosmetics[] all = Data.cosmetics;
            int c = (int)cls, s = (int)slot;
            // Any missing level (no array, short array, null class entry, short slots) reads as
            // "", the class default.
            return all == null || c >= all.Length || all[c]?.slots == null || s >= all[c].slots.Length ? "" : all[c].slots[s] ?? "";
        }

        static void Put(ProfileData d, ClassId cls, CosmeticSlot slot, string itemId)
        {
            d.Pad();
            // Relies on Pad having sized cosmetics and slots for every class and slot.
            d.cosmetics[(int)cls].slots[(int)slot] = itemId;
        }
    }
}
