namespace Conflux.Presentation
{
    using Conflux.Sim;
    using UnityEngine;

    public static class RoomComposition
    {
        /// <summary>
        /// Returns the index into Dressing of the chosen stamp, or -1 when the room is bounded, has
        /// a service, or has no ranked stamp.
        /// </summary>
        public static int InteriorSlot(RoomLayout layout)
        {
            if (layout == null || layout.Shape.Bound.HasValue || layout.HasService)
            {
                return -1;
            }
            var selected = -1;
            var best = float.NegativeInfinity;
            for (var i = 0; i < layout.Dressing.Count; i++)
            {
                var slot = layout.Dressing[i];
                if (slot.Kind != DressingKind.Stamp)
                {
                    continue;
                }
                // Ranking: BlackMirror 5, UnquietAltar 4, Pillory and Stocks 3, Gibbet 1; any
                // other stamp is never picked.
                var priority = slot.Stamp == StampKind.BlackMirror ? 5
                    : slot.Stamp == StampKind.UnquietAltar ? 4
                    : slot.Stamp == StampKind.Pillory || slot.Stamp == StampKind.Stocks ? 3
                    : slot.Stamp == StampKind.Gibbet ? 1
                    : 0;
                if (priority == 0)
                {
                    continue;
                }
                // Priority steps of 10000 outweigh the position terms for typical room sizes.
                // Within a rank, stamps nearer the origin and with larger Y are preferred.
                var score = priority * 10000f
                    - (float)(slot.Position.LengthSquared)
                    + (float)(slot.Position.Y * SimScalar.FromRaw(8589934592L));
                // Strictly greater, so on an exact tie the earlier slot keeps the pick.
                if (score > best)
                {
                    best = score;
                    selected = i;
                }
            }
            return selected;
        }

        /// <summary>
        /// Footprint size in world units for each stamp; this grouping matches Form.
        /// </summary>
        public static Vector2 Footprint(StampKind kind)
        {
            switch (kind)
            {
                case StampKind.BlackMirror:
                case StampKind.UnquietAltar:
                    return new Vector2(3.4f, 3.4f);
                case StampKind.Pillory:
                    return new Vector2(6f, 1.2f);
                case StampKind.Stocks:
                    return new Vector2(6f, 1f);
                default:
                    return new Vector2(1.2f, 1.2f);
            }
        }

        public static int Form(StampKind kind)
        {
            switch (kind)
            {
                case StampKind.BlackMirror:
                case StampKind.UnquietAltar:
                    return 0;
                case StampKind.Pillory:
                case StampKind.Stocks:
                    return 1;
                default:
                    return 2;
            }
        }
    }
}
