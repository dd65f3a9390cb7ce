using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// One registered customization item under an id and a slot: <c>flame-adept-cape</c>,
    /// <c>flame-master-hat</c>. <c>Class</c> is the class the item is made for; null fits any.
    /// </summary>
    public sealed class CosmeticDef
    {
        /// <summary>
        /// Id is the key achievements use to award the item, so renaming it breaks existing awards.
        /// </summary>
        public readonly string Id;
        public readonly string Name;
        public readonly CosmeticSlot Slot;
        /// <summary>The class this item is <em>made</em> for. Null fits any.</summary>
        public readonly ClassId? Class;

        public CosmeticDef(string id, string name, CosmeticSlot slot, ClassId? cls)
        {
            Id = id;
            Name = name;
            Slot = slot;
            Class = cls;
        }
    }

    /// <summary>The item registry - every shipped cape, hat and staff. Items are awarded by
    /// achievements.</summary>
    public static class CosmeticCatalog
    {
        /// <summary>The shipped catalogue.</summary>
        public static IReadOnlyList<CosmeticDef> All => _defs;

        /// <summary>The row for an item id, or null.</summary>
        public static CosmeticDef Get(string id) => At(IndexOf(id));

        /// <summary>The index of an item id, or -1.</summary>
        public static int IndexOf(string id)
        {
            // A linear scan is enough for a catalogue this small; the first row with the id wins.
            for (int i = 0; i < _defs.Length; i++)
                if (_defs[i].Id == id) return i;
            return -1;
        }

        /// <summary>The row at an index, or null out of range.</summary>
        public static CosmeticDef At(int index)
            => index < 0 || index >= _defs.Length ? null : _defs[index];

        /// <summary>
        /// Whether an item is, by what it is authored for, that class. It does not prove possession.
        /// </summary>
        public static bool Fits(CosmeticDef item, ClassId cls)
            => item != null && (!item.Class.HasValue || item.Class.Value == cls);

        /// <summary>Every item a slot on a given class can be: its own items plus the any-class
        /// ones.</summary>
        public static IEnumerable<CosmeticDef> For(ClassId cls, CosmeticSlot slot)
            => _defs.Where(d => d.Slot == slot && Fits(d, cls));

        /// <summary>Whether any earned achievement awards this item.</summary>
        public static bool Earned(CosmeticDef item, IReadOnlyList<string> earnedAchievements)
        {
            if (item == null) return false;
            // earnedAchievements must not be null; achievement ids that are unknown or award
            // nothing are skipped.
            for (int a = 0; a < earnedAchievements.Count; a++)
            {
                string[] items = AchievementCatalog.Get(earnedAchievements[a])?.Items;
                if (items == null) continue;
                for (int i = 0; i < items.Length; i++)
                    if (items[i] == item.Id) return true;
            }
            return false;
        }

        /// <summary>
        /// Test-only: swaps in the shipped rows plus extras until the returned handle is disposed.
        /// </summary>
        internal static System.IDisposable WithExtraForTests(params CosmeticDef[] extra)
        {
            // The swap is one static field with no locking, so overlapping tests would overwrite
            // each other.
            _defs = Shipped.Concat(extra).ToArray();
            return new Restore();
        }

        private static readonly CosmeticDef[] Shipped =
        {
            new CosmeticDef("flame-adept-cape", "Flame Adept Cape", CosmeticSlot.Cape, ClassId.Pyromancer),
            new CosmeticDef("flame-master-hat", "Flame Master Hat", CosmeticSlot.Hat, ClassId.Pyromancer),
            new CosmeticDef("flame-archmage-staff", "Flame Archmage Staff", CosmeticSlot.Staff, ClassId.Pyromancer),
            new CosmeticDef("frost-adept-cape", "Frost Adept Cape", CosmeticSlot.Cape, ClassId.Cryomancer),
            new CosmeticDef("frost-master-hat", "Frost Master Hat", CosmeticSlot.Hat, ClassId.Cryomancer),
            new CosmeticDef("frost-archmage-staff", "Frost Archmage Staff", CosmeticSlot.Staff, ClassId.Cryomancer),
            new CosmeticDef("storm-adept-cape", "Storm Adept Cape", CosmeticSlot.Cape, ClassId.Stormcaller),
            new CosmeticDef("storm-master-hat", "Storm Master Hat", CosmeticSlot.Hat, ClassId.Stormcaller),
            new CosmeticDef("storm-archmage-staff", "Storm Archmage Staff", CosmeticSlot.Staff, ClassId.Stormcaller),
        };

        /// <summary>
        /// Readers always go through _defs, so the test swap is visible to every lookup.
        /// </summary>
        private static CosmeticDef[] _defs = Shipped;

        private sealed class Restore : System.IDisposable
        {
            public void Dispose() => _defs = Shipped;
        }
    }
}
