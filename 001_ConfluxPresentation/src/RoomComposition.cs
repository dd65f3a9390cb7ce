/*
 * Chooses the dressing stamp that anchors a room's interior and maps stamp kinds to footprint
 * sizes and form groups. Large and Dais share a 3.4 square footprint and form 0, LargeLong and
 * LowWall a 6-wide strip and form 1, and every other kind a 1.2 square and form 2.
 */
namespace Conflux.Presentation
{
    using Conflux.Sim;
    using UnityEngine;

    public static class RoomComposition
    {
        public static int InteriorSlot(RoomLayout layout)
        {
            // Null layouts, bounded shapes and layouts with a service return -1, the same as
            // having no eligible stamp.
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
                // Ranking: Large 5, Dais 4, LargeLong and LowWall 3, Pillar 1; any
                // other stamp is never picked.
                var priority = slot.Stamp == StampKind.Large ? 5
                    : slot.Stamp == StampKind.Dais ? 4
                    : slot.Stamp == StampKind.LargeLong || slot.Stamp == StampKind.LowWall ? 3
                    : slot.Stamp == StampKind.Pillar ? 1
                    : 0;
                if (priority == 0)
                {
                    continue;
                }
                // Priority dominates, then nearness to the origin and a higher Y: a Dais at (3, 4)
                // scores 40000 − 25 + 8 = 39983, while a Large at (10, 0) scores 49900 and wins.
                var score = priority * 10000f
                    - (float)(slot.Position.LengthSquared)
                    + (float)(slot.Position.Y * SimScalar.Two);
                // Strictly greater, so an equal score keeps the earlier slot.
                if (score > best)
                {
                    best = score;
                    selected = i;
                }
            }
            return selected;
        }

        public static Vector2 Footprint(StampKind kind)
        {
            switch (kind)
            {
                case StampKind.Large:
                case StampKind.Dais:
                    return new Vector2(3.4f, 3.4f);
                case StampKind.LargeLong:
                    return new Vector2(6f, 1.2f);
                case StampKind.LowWall:
                    return new Vector2(6f, 1f);
                default:
                    return new Vector2(1.2f, 1.2f);
            }
        }

        public static int Form(StampKind kind)
        {
            switch (kind)
            {
                case StampKind.Large:
                case StampKind.Dais:
                    return 0;
                case StampKind.LargeLong:
                case StampKind.LowWall:
                    return 1;
                default:
                    return 2;
            }
        }
    }
}
