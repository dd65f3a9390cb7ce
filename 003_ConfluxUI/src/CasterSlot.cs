using System;

namespace Conflux.UI
{
    /// <summary>
    /// Raw per-frame slot readings; SlotStates.Pick clamps them, so out-of-range values are allowed
    /// here.
    /// </summary>
    public readonly struct SlotInput
    {
        public SlotInput(bool hasAbility, bool active, float activeLeft, bool recastable,
            float cooldownFraction, float secondsLeft, bool blocked,
            int maxCharges, int chargesReady, bool refills = true)
        {
            HasAbility = hasAbility; Active = active; ActiveLeft = activeLeft;
            Recastable = recastable; CooldownFraction = cooldownFraction; SecondsLeft = secondsLeft;
            Blocked = blocked; MaxCharges = maxCharges; ChargesReady = chargesReady; Refills = refills;
        }

        public readonly bool HasAbility, Active, Recastable, Blocked;
        public readonly float ActiveLeft;
        public readonly float CooldownFraction;
        public readonly float SecondsLeft;
        public readonly int MaxCharges, ChargesReady;
        /// <summary>whether a missing charge is on its way back, so the cooldown reads as recharge</summary>
        public readonly bool Refills;
    }

    /// <summary>
    /// The resolved presentation of one slot. MaxCharges is passed through unclamped, so
    /// ShowCharges stays false for single-charge abilities.
    /// </summary>
    public readonly struct SlotLook
    {
        public SlotLook(SlotState state, float fill = 0f, float needs = 0f,
            float activeLeft = 0f, bool recast = false, int charges = 0, int chargesReady = 0, float refill = 0)
        {
            State = state; Sweep = fill; SecondsLeft = needs; ActiveLeft = activeLeft;
            Recast = recast;
            MaxCharges = charges; Charges = chargesReady; Recharge = refill;
        }

        /// <summary>true when the slot is a stack read: MaxCharges discrete units, of which Charges are
        /// whole and Recharge of one more is on its way back</summary>
        public bool ShowCharges => MaxCharges > 1;
        public readonly int MaxCharges, Charges;
        public readonly float Recharge;

        /// <summary>the filling pip chain's fraction: whole charges over maximum</summary>
        public float ReadyFill => MaxCharges > 0
            ? Math.Clamp(Charges / (float)MaxCharges, 0f, 1f) : 0f;

        /// <summary>whole charges plus whatever the current charge has rebuilt, over maximum</summary>
        public float ChargeFill => MaxCharges > 0
            ? Math.Clamp((Charges + Recharge) / MaxCharges, 0f, 1f) : 0f;

        public readonly SlotState State;
        /// <summary>the swept brightness's fill</summary>
        public readonly float Sweep;
        public readonly float SecondsLeft;
        /// <summary>how much of the uptime is left as a 0..1 fraction, for the glow and the shine</summary>
        public readonly float ActiveLeft;
        /// <summary>this ability casts again while its uptime runs instead of going to cooldown</summary>
        public readonly bool Recast;
    }

    public static class SlotStates
    {
        /// <summary>presentation priority: Active > Blocked > Cooling > Ready</summary>
        public static SlotLook Pick(in SlotInput input)
        {
            if (!input.HasAbility) return new SlotLook(SlotState.Empty, 0f, 0f, 0f, false);

            // A zero or negative maximum counts as one charge, so a plain ability still has a
            // single charge to compare against.
            int maximum = Math.Max(1, input.MaxCharges);
            int ready = Math.Clamp(input.ChargesReady, 0, maximum);
            float fraction = Math.Clamp(input.CooldownFraction, 0f, 1f);
            // Recharge is the rebuilt part of the next charge, the inverse of the cooldown
            // fraction: a cooldown at 0.25 means 0.75 of a charge is back. A full stack or a
            // non-refilling ability shows none.
            float recharge = ready < maximum && input.Refills ? 1f - fraction : 0f;

            // Active wins over every other state, so an ability in its uptime never shows a
            // cooldown sweep even if one is reported.
            if (input.Active)
                return new SlotLook(SlotState.Active, 0f, 0f,
                    Math.Clamp(input.ActiveLeft, 0f, 1f), input.Recastable,
                    input.MaxCharges, ready, recharge);

            // A multi-charge ability only reads as cooling once its last charge is spent; with 1
            // of 3 ready and a cooldown running it still reads ready. Single-charge abilities cool
            // whenever any cooldown remains.
            bool cooling = fraction > 0f && (input.MaxCharges <= 1 || ready == 0);
            // Blocked keeps the cooldown sweep and seconds when cooling, so the timer stays
            // visible under the block.
            if (input.Blocked)
                return new SlotLook(SlotState.Blocked, cooling ? fraction : 0f,
                    cooling ? input.SecondsLeft : 0f, 0f, false,
                    input.MaxCharges, ready, recharge);

            if (cooling)
                return new SlotLook(SlotState.Cooling, fraction, input.SecondsLeft,
                    0f, false, input.MaxCharges, ready, recharge);

            // full stacks read ready; partial stacks keep their fill and pips without showing a cooldown
            return new SlotLook(SlotState.Ready, 0f, 0f, 0f, false,
                input.MaxCharges, ready, recharge);
        }
    }
}
