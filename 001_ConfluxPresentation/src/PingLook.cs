using System.Globalization;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// How callouts and markers look: colour, ring size, bob animation. Pure settings kept in one place.
    /// </summary>
    public static class PingLook
    {
        /// <summary>How high above the floor a floating marker sits.</summary>
        public const float GroundHeight = 3;

        /// <summary>A marked enemy's ring stands this far above the top of its head.</summary>
        public const float SnapAboveTop = 1.2f;

        /// <summary>Where a turret's ring stands.</summary>
        public const float BarrelSnapHeight = 2.5500002f;

        /// <summary>Where a player's ring stands.</summary>
        public const float CallerSnapHeight = 3.6f;

        /// <summary>The highest a snapped ring may stand.</summary>
        public const float MaxSnapHeight = 4.8f;

        /// <summary>Radius of a coloured ring lying on the floor under the marked thing.</summary>
        public const float GroundRing = 0.55f;
        /// <summary>Gap between a body's outline and its ring: the ring sits OUTSIDE the body it marks.</summary>
        public const float RingMargin = 0.3f;

        /// <summary>A marked body's ring: its radius plus the margin.</summary>
        public static float RingRadius(float bodyRadius) => bodyRadius + RingMargin;

        /// <summary>A marked enemy's ring, from its catalogue radius.</summary>
        public static float RingRadius(EnemyKind kind) =>
            RingRadius((float)EnemyCatalog.Get(kind).Radius);

        /// <summary>A player's ring: the player radius plus the margin.</summary>
        public static float CallerRing =>
            RingRadius((float)Tuning.PlayerRadius);

        /// <summary>How far the marker bobs above <see cref="GroundHeight"/> — small, keeps text readable.</summary>
        public const float BobHeight = 0.12f;
        /// <summary>Seconds for one full bob.</summary>
        public const float BobSeconds = 1.6f;

        /// <summary>Vertical offset applied right now.</summary>
        public static float Bob(float age) =>
            BobHeight * Mathf.Sin(age * (Mathf.PI * 2f / BobSeconds));

        /// <summary>
        /// The height of the top of a target of the given kind: a fixed 6 for the dummy, the head height otherwise.
        /// </summary>
        public static float TargetTop(EnemyKind kind) =>
            kind == EnemyKind.Dummy ? 6 : EnemyLook.HeadHeight(kind);

        /// <summary>
        /// Where a marked enemy's ring stands: above its <see cref="TargetTop"/>, capped at <see cref="MaxSnapHeight"/>.
        /// </summary>
        public static float SnapHeight(EnemyKind kind) =>
            Mathf.Min(TargetTop(kind) + SnapAboveTop, MaxSnapHeight);

        /// <summary>A player's colour, one per class — the same one that dresses them.</summary>
        public static Color PlayerColour(ClassId id) => id switch
        {
            ClassId.Pyromancer  => UiPalette.Fire.Ink,
            ClassId.Cryomancer => UiPalette.Frost.Ink,
            _             => UiPalette.Storm.Ink,
        };

        /// <summary><paramref name="playerId"/>'s colour, from the class that player is wearing.</summary>
        public static Color PlayerColour(int playerId) => PlayerColour(PlayerClasses.Of(playerId));

        /// <summary>The lowercase key a class is named by. One mapping here so a new class edits one place.</summary>
        public static string ClassKey(ClassId id) => id switch
        {
            ClassId.Pyromancer  => "fire",
            ClassId.Cryomancer => "frost",
            _             => "storm",
        };

        /// <summary>A player marker's short name — "P0"/"P1", formatted with the invariant culture.</summary>
        public static string Tag(int playerId) => "P" + playerId.ToString(CultureInfo.InvariantCulture);

        /// <summary>A callout's colour from the palette.</summary>
        public static Color CalloutColour(Callout c) => c switch
        {
            Callout.Rally   => UiPalette.CalloutRally,
            Callout.Attack  => UiPalette.Blood,
            Callout.Careful  => UiPalette.CritText,
            Callout.Retreat => UiPalette.CalloutRetreat,
            _               => UiPalette.Bone,
        };
    }
}
