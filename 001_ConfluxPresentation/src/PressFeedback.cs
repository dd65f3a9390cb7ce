using Conflux.Sim;

namespace Conflux.Presentation
{
    /// What the input learns from the simulation about how to run. Pure, so the rule lives in the
    /// editor instead of only behind the game clock.
    public static class PressFeedback
    {
        /// Hold instead of tap: pose and rotate at once, fire when the ability can.
        public static bool CastPoseReady(SimWorld world, PlayerState player, int slot)
        {
            // Dead or absent players never pose.
            if (player == null || !player.Alive)
            {
                return false;
            }
            // Only slots 0 to 3 can be cast.
            if (slot < 0 || slot >= 4)
            {
                return false;
            }
            var ability = player.Slots[slot];
            if (ability == AbilityId.None)
            {
                return false;
            }
            if (world.Tick < player.RootedUntilTick)
            {
                return false;
            }
            // Checks the tick the fired intent executes, not the current one.
            if (Held(world, player))
            {
                return false;
            }
            if (world.Tick < player.CooldownReadyTick[slot])
            {
                return false;
            }
            if (HoldRules.SlotHeld(world, player.Id, slot))
            {
                return false;
            }
            // While channelling, slot 0 and melee abilities stay blocked; others may pose.
            if (player.ChannelEffectId != 0
                && (slot == 0 || AbilityCatalog.Get(ability).Body == Body.Beam))
            {
                return false;
            }
            return true;
        }

        /// The aligning hold: tap to move as usual, hold to stand and turn before the dash goes.
        public static bool DashPoseReady(SimWorld world, PlayerState player)
        {
            // Needs a charge, no active dash, not rooted, not held.
            return player != null
                && player.Alive
                && player.DashCharges > 0
                && world.Tick >= player.DashEndTick
                && world.Tick >= player.RootedUntilTick
                && !Held(world, player);
        }

        /// Whether movement is stopped as of the tick just after this one - when the intent this
        /// frame fires will execute: intro, boss reveal, or being within a revive.
        public static bool Held(SimWorld world, PlayerState player)
        {
            // Movement is held during the floor intro, a boss reveal, or while this player is
            // being revived.
            if (FloorIntroRules.Active(world, (SimScalar)(world.Tick + 1))
                || BossRules.HoldsPlayers(world, world.Tick + 1))
            {
                return true;
            }
            return player != null && ReviveRules.RisingAt(world, player.Id, world.Tick + 1);
        }

        /// When the player has just changed the input, run at least as fast as the input asks
        /// until the window has passed; after that, follow the drawn speed.
        public static float RunSpeed(float inputSpeed, float drawnSpeed, float sinceInputChanged, float window)
        {
            // Inside the window the run never drops below what the input asked, hiding a lagging
            // drawn speed.
            return sinceInputChanged < window
                ? System.Math.Max(inputSpeed, drawnSpeed)
                : drawnSpeed;
        }
    }
}
