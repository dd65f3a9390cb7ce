using Conflux.Sim;

namespace Conflux.Game
{
	/// <summary>
	/// The clear-beat choreography: doors commit first, loot pays after service.
	/// </summary>
	public static class ClearBeats
	{
		/// <summary>
		/// With a shop or fountain, the loot beat waits 1.8 s so it lands after the 1.2 s service
		/// beat.
		/// </summary>
		public const float DoorsSeconds = 0.6f;
		public const float ServiceSeconds = 1.2f;
		public const float PaySeconds = 1.2f;
		public const float ServicePaySeconds = 1.8f;

		public static bool HasService(RoomType type)
		{
			return type == RoomType.Shop || type == RoomType.Rest;
		}

		/// <summary>Seconds past clear at which this beat plays (infinity: never).</summary>
		public static float At(ClearBeat beat, RoomType type)
		{
			switch (beat)
			{
				case ClearBeat.Doors:
					return DoorsSeconds;
				case ClearBeat.Service:
					return HasService(type) ? ServiceSeconds : float.PositiveInfinity;
				default:
					return HasService(type) ? ServicePaySeconds : PaySeconds;
			}
		}

		/// <summary>
		/// Vote-door gate: the doors beat plays once the room vote has started or its
		/// time has come, and never once the doors are locked.
		/// </summary>
		public static bool Due(ClearBeat beat, RoomType type, float age,
			bool voteStarted = false, bool doorsLocked = false)
		{
			if (beat == ClearBeat.Doors)
				return !doorsLocked && (voteStarted || age >= At(beat, type));
			return age >= At(beat, type);
		}

		/// <summary>Someone has stepped to a door so the room vote is the focus.</summary>
		public static bool VoteStarted(SimWorld world)
		{
			RunState run = world?.Run;
			if (run == null) return false;
			// A running door countdown alone means the vote has started.
			if (run.DoorCountdownEndTick != 0) return true;
			for (int d = 0; d < run.Offer.Count; d++)
				foreach (var p in world.Players)
					if (p.Alive && DoorVoteLook.InDoor(p, run, d)) return true;
			return false;
		}
	}
}
