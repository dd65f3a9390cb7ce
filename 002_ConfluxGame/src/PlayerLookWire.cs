using System;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// A look as it rides inside the invite. The title and every outfit
    /// piece cross by their position in their catalog.
    /// <para>
    /// The layout is 4 bytes — title, classes, slots — plus one short index
    /// per slot, "" as 0xFFFF. Classes and slots travel so the count can grow
    /// without bumping the protocol: a reader takes what it knows, and a
    /// too-short look degrades to <see cref="PlayerLook.Default"/> rather
    /// than garbage.
    /// </para></summary>
    public static class PlayerLookWire
    {
        const int Header = 4;

        /// <summary>Always <c>4 + 2 x Classes x Slots</c>.</summary>
        public static int Bytes => Header + (2 * PlayerLook.Classes * PlayerLook.Slots);

        public static void Write(PlayerLook look, byte[] buffer, ref int offset)
        {
            look = look ?? PlayerLook.Default;
            WriteIndex(buffer, ref offset, AchievementCatalog.IndexOf(look.Title));
            // One byte each, so Classes and Slots must stay below 256.
            buffer[offset++] = (byte)PlayerLook.Classes;
            buffer[offset++] = (byte)PlayerLook.Slots;
            for (int cls = 0; cls < PlayerLook.Classes; cls++)
                for (int slot = 0; slot < PlayerLook.Slots; slot++)
                    WriteIndex(buffer, ref offset, CosmeticCatalog.IndexOf(look.Item((ClassId)cls, (CosmeticSlot)slot)));
        }

        public static PlayerLook Read(byte[] data, ref int offset, int length)
        {
            // A header that does not fit leaves offset untouched and yields the default look.
            if (length < offset + Header) return PlayerLook.Default;
            int title = data[offset] | (data[offset + 1] << 8);
            int classes = data[offset + 2];
            int slots = data[offset + 3];
            // The whole block must fit before anything is read, so a truncated look is never
            // half-applied.
            if (length < offset + Header + 2 * classes * slots) return PlayerLook.Default;
            offset += Header;
            // 0xFFFF means no title; an index the catalog lacks also becomes "".
            PlayerLook look = new PlayerLook(title == 0xFFFF ? null : AchievementCatalog.At(title)?.Id ?? "");
            for (int cls = 0; cls < classes; cls++)
                for (int slot = 0; slot < slots; slot++)
                {
                    int index = data[offset] | (data[offset + 1] << 8);
                    offset += 2;
                    // Ignore slots this build does not have, and pieces that
                    // do not fit the slot or class they arrive for: the wire
                    // is read for every remote hero, so it cannot be trusted
                    // to agree with the catalog it was encoded against.
                    if (cls >= PlayerLook.Classes || slot >= PlayerLook.Slots || index == 0xFFFF) continue;
                    CosmeticDef def = CosmeticCatalog.At(index);
                    if (def != null && (int)def.Slot == slot && CosmeticCatalog.Fits(def, (ClassId)cls)) look.Set((ClassId)cls, (CosmeticSlot)slot, def.Id);
                }
            // A blank result is replaced by the shared Default so callers can compare by
            // reference.
            return look.Equals(PlayerLook.Default) ? PlayerLook.Default : look;
        }

        static void WriteIndex(byte[] buffer, ref int offset, int index)
        {
            // Any negative index, not just -1, is sent as 0xFFFF; indices are written
            // little-endian.
            ushort code = index < 0 ? (ushort)0xFFFF : (ushort)index;
            buffer[offset++] = (byte)(code & 0xFF);
            buffer[offset++] = (byte)(code >> 8);
        }
    }
}
