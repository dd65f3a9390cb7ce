using System.Collections.Generic;

namespace Conflux.UI
{
	/// <summary>The HUD's enemy pips: one per enemy by kind, laid out in rows of twenty.
	/// Pure, so the test reads the same state the runner discharges against.</summary>
	public static class PipModel
	{
		public const int PerRow = 20;

		/// <summary>One pip per living enemy by kind, bosses first, then elites, then the regulars with the
		/// pending ones counted among them, then one per kill.</summary>
		public static void Build(int livingBosses, int livingElites, int livingRegular, int pending, int killed, List<PipKind> into)
		{
			into.Clear();
			Add(into, PipKind.Boss, livingBosses);
			Add(into, PipKind.Elite, livingElites);
			// Pending enemies share the Regular pip, so the counts that reach the HUD match before
			// and after they enter.
			Add(into, PipKind.Regular, livingRegular + pending); // one pip each until his escape discharges
			Add(into, PipKind.Killed, killed);
		}

		/// <summary>How many rows of PerRow the pips fill.</summary>
		public static int Rows(int count) => count > 0 ? (count + PerRow - 1) / PerRow : 0;

		static void Add(List<PipKind> into, PipKind kind, int count)
		{
			// A negative count adds nothing.
			for (var i = 0; i < count; i++) into.Add(kind);
		}
	}
}
