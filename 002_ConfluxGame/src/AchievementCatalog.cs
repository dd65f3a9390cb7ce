/*
 * Holds a fixed table of class achievements. Each entry ties a class and a floor threshold to
 * reward item ids. Lookups work by id or by index. EarnedBy turns the furthest cleared floor and
 * room into a completed floor through CompletedFloor, then keeps every entry for the given class
 * whose floor is at or below it.
 */
using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;

namespace Conflux.Game
{
	public sealed class AchievementDef
	{
		public readonly string Id, Name;
		public readonly ClassId Class;
		public readonly int Floor;
		public readonly string[] Items;
		public AchievementDef(string id, string name, ClassId cls, int floor,
			params string[] items)
		{
			Id = id; Name = name; Class = cls; Floor = floor; Items = items;
		}
	}

	public static class AchievementCatalog
	{
		public static IReadOnlyList<AchievementDef> All => Defs;

		/// <summary>
		/// An unknown id gives -1 from IndexOf, and At rejects any out-of-range index, so this
		/// returns null rather than throwing.
		/// </summary>
		public static AchievementDef Get(string id) => At(IndexOf(id));

		public static int IndexOf(string id)
		{
			for (int i = 0; i < Defs.Length; i++) if (Defs[i].Id == id) return i;
			return -1;
		}

		public static AchievementDef At(int index) => index < 0 || index >= Defs.Length
			? null : Defs[index];

		public static string Requirement(AchievementDef def) =>
			"Clear floor " + def.Floor.ToString() + " as a " + def.Class.ToString();

		/// <summary>
		/// A floor counts as completed only once room 6 or later on it is cleared; e.g. floor 8
		/// room 5 gives 7, floor 8 room 6 gives 8, so a Pyromancer there earns the first two flame
		/// entries.
		/// </summary>
		public static int CompletedFloor(int clearedFloor, int clearedRoom) =>
			clearedRoom >= 6 ? clearedFloor : clearedFloor - 1;

		public static IEnumerable<string> EarnedBy(
			ClassId cls, int clearedFloor, int clearedRoom) =>
			Defs.Where(d => d.Class == cls && d.Floor <= CompletedFloor(clearedFloor, clearedRoom)).Select(d => d.Id);

		/// <summary>
		/// Array order fixes the indices that IndexOf returns and At accepts.
		/// </summary>
		static readonly AchievementDef[] Defs =
		{
			new AchievementDef("flame-adept", "Flame Adept", ClassId.Pyromancer, 4,
				"flame-adept-cape"),
			new AchievementDef("flame-master", "Flame Master", ClassId.Pyromancer, 8,
				"flame-master-hat"),
			new AchievementDef("flame-archmage", "Flame Archmage", ClassId.Pyromancer, 12,
				"flame-archmage-staff"),
			new AchievementDef("frost-adept", "Frost Adept", ClassId.Cryomancer, 4,
				"frost-adept-cape"),
			new AchievementDef("frost-master", "Frost Master", ClassId.Cryomancer, 8,
				"frost-master-hat"),
			new AchievementDef("frost-archmage", "Frost Archmage", ClassId.Cryomancer, 12,
				"frost-archmage-staff"),
			new AchievementDef("storm-adept", "Storm Adept", ClassId.Stormcaller, 4,
				"storm-adept-cape"),
			new AchievementDef("storm-master", "Storm Master", ClassId.Stormcaller, 8,
				"storm-master-hat"),
			new AchievementDef("storm-archmage", "Storm Archmage", ClassId.Stormcaller, 12,
				"storm-archmage-staff"),
		};
	}
}
