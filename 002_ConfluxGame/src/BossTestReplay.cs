/*
 * Checks and restores ability kits: ClassKit accepts a kit string only when its ultimate is the
 * class's own, and the slot helpers save, compare and restore slots 1 to 3.
 */
using Conflux.Sim;

namespace Conflux.Game
{
	public static class BossTestReplay
	{
		public static bool ClassKit(string text, ClassId cls, out KitSpec kit)
		{
			AbilityId natural = ClassCatalog.Get(cls).Ultimate;
			if (!KitString.TryParse(text, out kit)) return false;
			if (kit.Ultimate == AbilityId.None)
				if (!KitString.TryParse(string.IsNullOrEmpty(text) ? natural.ToString() : text + ";" + natural, out kit)) return false;
			if (kit.Ultimate == natural) return true;
			// A parsed kit with another ultimate is rejected, and kit is set to null.
			kit = null; return false;
		}

		public static void Capture(PlayerState player, AbilityId[] slots)
		{
			// Slot 0 is never touched, and the array needs at least four entries.
			for (int slot = 1; slot < 4; slot++) slots[slot] = player.Slots[slot];
		}

		public static bool Matches(PlayerState player, AbilityId[] slots)
		{
			for (int slot = 1; slot < 4; slot++) if (player.Slots[slot] != slots[slot]) return false;
			return true;
		}

		public static bool Place(RunPlayer member, PlayerState player, AbilityId[] slots)
		{
			// Every slot is checked before any is written, so a rejected kit leaves the player
			// unchanged.
			for (int slot = 1; slot < 4; slot++)
				if (slots[slot] != AbilityId.None && !member.Spellbook.Contains(slots[slot])) return false;
			// Cooldowns rewind with the kit.
			for (int slot = 1; slot < 4; slot++)
			{
				player.Slots[slot] = slots[slot];
				player.CooldownReadyTick[slot] = 0;
			}
			return true;
		}
	}
}
