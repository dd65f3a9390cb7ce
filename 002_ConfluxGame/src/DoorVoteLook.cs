using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Game {
	/// The shared-vote door decisions as the client reads them: whose vote each door carries,
	/// which doors the label is shown on, and what the walk-on card says.
	public static class DoorVoteLook {
		public const string NextFloorText = "Next floor";
		public const string BossTitle = "The Rift Warden";
		public const string ForgeBossTitle = "The Foundry Colossus";
		public const string CatacombBossTitle = "The Rime Lich";
		public const string LibraryBossTitle = "The Tome Hound";

		/// A door's vote shows only while the run goes on, its room is cleared, the doors
		/// are not locked, and the door is one on offer in an arena.
		public static bool Shown(RunState run, int door) {
			// Arena is checked too because InDoor indexes its doors.
			return run != null && !run.Over && run.Phase == RoomPhase.Cleared
				&& !run.DoorsLocked && door >= 0 && door < run.Offer.Count && run.Arena != null;
		}

		/// True while this player's body is in the marked doorway.
		public static bool InDoor(PlayerState player, RunState run, int door) {
			// Bots never show as standing in a door, even if their position lies in the pad.
			if (player == null || !Shown(run, door) || run.IsBot(player.Id)) {
				return false;
			}
			Box pad = run.Arena.Doors[run.DoorSlotOf(door)].Zone;
			Vec2 p = player.Position;
			// Bounds are inclusive, so a player exactly on the pad's edge counts as inside.
			return p.X >= pad.Min.X && p.X <= pad.Max.X && p.Y >= pad.Min.Y && p.Y <= pad.Max.Y;
		}

		/// The marker a door shows for a living, human player: voting while they stand in it,
		/// waiting otherwise.
		public static VoteMarkerState Marker(PlayerState player, RunState run, int door) {
			if (player == null || !player.Alive || !Shown(run, door) || run.IsBot(player.Id)) {
				return VoteMarkerState.Hidden;
			}
			return InDoor(player, run, door) ? VoteMarkerState.Voting : VoteMarkerState.Waiting;
		}

		/// Whether this door is the voted one and its countdown is running right now.
		public static bool Counting(SimWorld world, int door) {
			RunState run = world?.Run;
			// An end tick of 0 means no countdown, and the tick comparison makes the ring stop
			// once the end tick is reached.
			return Shown(run, door) && run.VotedDoor == door && run.DoorCountdownEndTick != 0
				&& world.Tick < run.DoorCountdownEndTick;
		}

		/// The 0→1 progress ring that completes over VoteCountdownSeconds while the door's
		/// countdown is running, and 0 when it is not.
		public static float Fill(SimWorld world, int door) {
			if (!Counting(world, door)) {
				return 0f;
			}
			int full = Tuning.Ticks(Tuning.VoteCountdownSeconds);
			// Start tick is the end tick minus the full span. With a 120-tick span ending at tick
			// 1000, tick 940 gives (940 - 880) / 120 = 0.5.
			float begun = (float)(world.Tick - (world.Run.DoorCountdownEndTick - full)) / full;
			// Clamped to 0..1 in case the countdown began with less than the full span left.
			return begun < 0f ? 0f : begun > 1f ? 1f : begun;
		}

		/// The same progress for the practice portal's countdown, against its own end tick.
		public static float PracticeFill(SimWorld world) {
			PracticeState practice = world?.Run?.Practice;
			if (practice == null || practice.PortalCountdownEndTick == 0
				|| world.Tick >= practice.PortalCountdownEndTick) {
				return 0f;
			}
			int full = Tuning.Ticks(Tuning.VoteCountdownSeconds);
			float begun = (float)(world.Tick - (practice.PortalCountdownEndTick - full)) / full;
			return begun < 0f ? 0f : begun > 1f ? 1f : begun;
		}

		/// The walk-on card for the local player standing in this door: a split vote when a
		/// counted player stands in another door, how many are still missing otherwise, and
		/// nothing once the countdown runs or when there is nothing to say.
		public static string Card(SimWorld world, int localPlayerId, int door) {
			RunState run = world?.Run;
			if (!Shown(run, door) || Counting(world, door)) {
				return string.Empty;
			}
			PlayerState me = world.FindPlayer(localPlayerId);
			IReadOnlyList<Box> zones = run.DoorZones;
			// The card follows the stand-vote zone test, not InDoor, so it matches what the vote
			// itself counts.
			if (me == null || !me.Alive || run.IsBot(me.Id) || StandVote.ZoneOf(me.Position, zones) != door) {
				return string.Empty;
			}
			int missing = 0;
			for (int i = 0; i < world.Players.Count; i++) {
				PlayerState other = world.Players[i];
				if (run.IsBot(other.Id) || !StandVote.Counts(other, VoterRule.Living)) {
					continue;
				}
				int zone = StandVote.ZoneOf(other.Position, zones);
				// Any counted player in a different door returns the split message at once,
				// whatever the count of missing players.
				if (zone == -1) {
					missing++;
				} else if (zone != door) {
					return "Split vote · Pick one door";
				}
			}
			// Nothing is shown once every counted player stands in this door.
			return missing > 0 ? string.Format("Waiting for {0} more", missing) : string.Empty;
		}

		/// The caption the doors carry: the next floor on a finale, the next room otherwise.
		public static string Caption(RunState run) {
			// Floor and room are shown one-based, so Room 0 reads as ROOM 1.
			return run.Finale
				? string.Format("FLOOR {0}", run.Floor + 1)
				: string.Format("ROOM {0}", run.Room + 1);
		}

		/// The boss's title over a door that leads to the boss, and nothing over any other.
		public static string Title(RunState run, int door) {
			// A finale door leads to the next floor, so it never carries a boss title even when
			// its reward is Boss.
			if (run.Finale || door < 0 || door >= run.Offer.Count || run.Offer[door].Reward != RoomReward.Boss) {
				return string.Empty;
			}
			return BossTitleFor(run);
		}

		/// The boss title a room theme stands for.
		public static string BossTitleFor(RoomTheme theme) {
			switch (theme) {
				case RoomTheme.Forge: return ForgeBossTitle;
				case RoomTheme.Catacomb: return CatacombBossTitle;
				case RoomTheme.Library: return LibraryBossTitle;
				default: return BossTitle;
			}
		}

		/// The title of the boss this run's generator picked for the current floor, or the
		/// default title when the run is not generated or has none.
		public static string BossTitleFor(RunState run) {
			// The room theme plays no part here; the boss kind comes from the run seed and floor.
			return run != null && run.Generated && RoomGen.BossFor(run.RunSeed, run.Floor) is EnemyKind kind
				? BossTitleOf(kind) : BossTitle;
		}

		/// The one boss → title table.
		public static string BossTitleOf(EnemyKind kind) {
			switch (kind) {
				case EnemyKind.ForgeBoss: return ForgeBossTitle;
				case EnemyKind.CatacombBoss: return CatacombBossTitle;
				case EnemyKind.LibraryBoss: return LibraryBossTitle;
				default: return BossTitle;
			}
		}

		/// A room modifier's name as the round speaks it.
		public static string ModifierName(RoomModifier kind) {
			switch (kind) {
				case RoomModifier.VolatileDead: return "Volatile dead";
				case RoomModifier.Brood: return "Brood";
				case RoomModifier.Shrouded: return "Shrouded";
				case RoomModifier.Swift: return "Swift";
				case RoomModifier.Enrage: return "Enrage";
				case RoomModifier.LavaFloor: return "Lava floor";
				case RoomModifier.OrbitalDrop: return "Orbital";
				case RoomModifier.Demolition: return "Demolition";
				case RoomModifier.Stormfront: return "Stormfront";
				case RoomModifier.Permafrost: return "Permafrost";
				case RoomModifier.Horde: return "Horde";
				case RoomModifier.Escort: return "Escort";
				default: return string.Empty;
			}
		}

		private static readonly string[] Numerals = { "I", "II", "III", "IV", "V" };

		public static string Numeral(int tier) {
			// Tiers outside 1..5 give an empty numeral, which leaves a trailing space in
			// ModifierLine.
			return tier >= 1 && tier <= Numerals.Length ? Numerals[tier - 1] : string.Empty;
		}

		/// One modifier as a line: its name with the tier numeral after it.
		public static string ModifierLine(RoomMod mod) {
			return ModifierName(mod.Kind) + " " + Numeral(mod.Tier);
		}
	}
}
