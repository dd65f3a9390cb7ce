using System;
using System.Text;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// What one hero looks like: her title and the cosmetic worn in each
    /// slot of each class. "" means the class default: a hero nobody has
    /// decorated looks exactly as she always has. <see cref="Default"/> is
    /// shared and cannot change.
    /// </summary>
    public sealed class PlayerLook : IEquatable<PlayerLook>
    {
        /// <summary>
        /// Sized from the enums, so adding a class or slot grows every look and the wire size with
        /// it.
        /// </summary>
        internal static readonly int Classes = Enum.GetValues(typeof(ClassId)).Length;
        internal static readonly int Slots = Enum.GetValues(typeof(CosmeticSlot)).Length;

        public static readonly PlayerLook Default = new PlayerLook("", frozen: true);

        /// <summary>The trophy she wears as a title, or "".</summary>
        public string Title { get; }

        public PlayerLook(string title) : this(title, frozen: false) { }

        /// <summary>
        /// Flat array indexed class-major: class 2, slot 1 with 3 slots is index 7.
        /// </summary>
        readonly string[] _items = new string[Classes * Slots];
        readonly bool _frozen;

        PlayerLook(string title, bool frozen)
        {
            Title = title ?? "";
            _frozen = frozen;
            // Filled with "" rather than left null so equality, hashing and the wire never meet a
            // null item.
            for (int i = 0; i < _items.Length; i++) _items[i] = "";
        }

        /// <summary>The item worn in one slot, or "" to show the class default.</summary>
        public string Item(ClassId cls, CosmeticSlot slot) => _items[Index(cls, slot)];

        /// <summary>
        /// Fills one slot while building a look. <see cref="Default"/> is
        /// shared by every caller, so filling it would leak into them all.
        /// </summary>
        public void Set(ClassId cls, CosmeticSlot slot, string itemId)
        {
            // Read returns Default itself for a blank look, so writing into it would change every
            // hero shown with it.
            if (_frozen) throw new InvalidOperationException("PlayerLook.Default cannot change.");
            _items[Index(cls, slot)] = itemId ?? "";
        }

        /// <summary>This machine's own look, as an invite would carry it.</summary>
        public static PlayerLook Local()
        {
            PlayerLook look = new PlayerLook(PlayerAchievements.Title);
            for (int c = 0; c < Classes; c++)
                for (int s = 0; s < Slots; s++)
                    look._items[c * Slots + s] = PlayerAchievements.Equipped((ClassId)c, (CosmeticSlot)s);
            return look;
        }

        static int Index(ClassId cls, CosmeticSlot slot)
        {
            int c = (int)cls;
            int s = (int)slot;
            // Out-of-range enum casts throw instead of reading another class's slot.
            if (c < 0 || c >= Classes || s < 0 || s >= Slots) throw new ArgumentOutOfRangeException();
            return c * Slots + s;
        }

        // Value equality: two looks with the same title and items are equal.
        public bool Equals(PlayerLook other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null || Title != other.Title) return false;
            for (int i = 0; i < _items.Length; i++)
                if (_items[i] != other._items[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as PlayerLook);

        public override int GetHashCode()
        {
            int hash = Title.GetHashCode();
            // Multiplies by 31 per item, relying on wraparound for overflow under default
            // unchecked arithmetic.
            foreach (string item in _items) hash = (hash * 31) + item.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder("PlayerLook(").Append(Title);
            // Default items are skipped so the text only lists what was changed.
            foreach (string item in _items) if (item != "") text.Append(' ').Append(item);
            return text.Append(')').ToString();
        }
    }
}
