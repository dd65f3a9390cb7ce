namespace Conflux.Sim
{
    /// <summary>An event the simulation produced. A view animates these; rules still own every consequence.</summary>
    public readonly struct SimEvent
    {
        public readonly SimEventType Type;
        public readonly int Subject;
        public readonly int Other;
        public readonly Vec2 Position;
        /// <summary>
        /// The end point of a ground segment event.
        /// </summary>
        public readonly Vec2 SegmentEnd;
        public readonly SimScalar Amount;
        public readonly Element Element;
        public readonly ReactedState Reaction;
        public readonly AbilityId Ability;
        public readonly StatusKind Status;
        public readonly Element OtherElement;
        public readonly bool FromArea;
        public readonly DamageGroup Group;
        public readonly int Owner;
        public readonly SimScalar ReactionAmount;
        public readonly bool Crit;
        /// <summary>
        /// The enemy attack that caused the event; `None` when there is none.
        /// </summary>
        public readonly AiAttack Cause;

        public SimEvent(SimEventType type, int subject, Vec2 position, int other = 0,
                        SimScalar amount = default, Element element = Element.None,
                        ReactedState reaction = ReactedState.None, AbilityId ability = AbilityId.None,
                        StatusKind status = StatusKind.None, Element otherElement = Element.None,
                        bool fromArea = false, DamageGroup group = DamageGroup.Direct,
                        int owner = 0, SimScalar reactionAmount = default, bool crit = false,
                        Vec2 segmentEnd = default, AiAttack cause = AiAttack.None)
        {
            Type = type;
            Subject = subject;
            Other = other;
            Position = position;
            SegmentEnd = segmentEnd;
            Amount = amount;
            Element = element;
            Reaction = reaction;
            Ability = ability;
            Status = status;
            OtherElement = otherElement;
            FromArea = fromArea;
            Group = group;
            Owner = owner;
            ReactionAmount = reactionAmount;
            Crit = crit;
            Cause = cause;
        }

        // Dash dodge: Owner carries the DashDodgeOwner sentinel rather than growing the tuple shape.
        public const int DashDodgeOwner = -1;
        // Blind miss; Owner carries this distinct sentinel.
        public const int BlindMissOwner = -3;

        // Immunity tick; Owner carries this distinct sentinel.
        public const int ImmuneTickOwner = -4;

        /// <summary>
        /// Owner for damage with no actor behind it.
        /// </summary>
        public const int WorldOwner = -2;

        public override string ToString() =>
            $"{Type} #{Subject} other={Other} {Position} {Amount:0.##} {Element}/{OtherElement} {Reaction} {Ability} {Status} {Group} owner={Owner}"
            + (ReactionAmount != SimScalar.Zero ? $" reaction={ReactionAmount:0.##}" : "")
            + (Crit ? " crit" : "") + (FromArea ? " from area" : "");
    }
}
