using Conflux.Sim;

namespace Conflux.Game {
	/// What a reach is measured against: an actor's radius, a zone's bounds, or a single
	/// point. The rule is the sim's own (box rim distance against InteractRange), so a door
	/// or a chest reads as reachable from anywhere the sim would let someone press the key.
	public readonly struct Footprint {
		public readonly Box Box;
		public readonly Vec2 Centre;
		public readonly float Radius;
		public readonly bool Round;

		private Footprint(Box box, Vec2 centre, float radius, bool round) {
			Box = box;
			Centre = centre;
			Radius = radius;
			Round = round;
		}

		public static Footprint Rect(Box box) {
			// A rectangle's centre is the midpoint of its corners; its radius stays 0 because
			// DistanceTo takes the box path.
			return new Footprint(box, (box.Min + box.Max) * SimScalar.FromSingle(0.5f), 0f, false);
		}

		public static Footprint Circle(Vec2 centre, float radius) {
			return new Footprint(default, centre, radius, true);
		}

		public static Footprint At(Vec2 point) => Circle(point, 0f);

		public float DistanceTo(Vec2 p) {
			return Round
				? UnityEngine.Mathf.Max(0f, ((p - Centre).Length).ToSingle() - Radius)
				: Geometry.DistanceToBox(in Box, p).ToSingle();
		}

		/// <summary>
		/// The limit is inclusive: a point at exactly InteractRange counts as reachable.
		/// </summary>
		public bool InReach(Vec2 p) => DistanceTo(p) <= Tuning.InteractRange.ToSingle();
	}
}
