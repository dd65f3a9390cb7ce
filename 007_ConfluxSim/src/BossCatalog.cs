/*
 * Describes the three element bosses (body, movement, stagger trigger and attack list) and maps
 * between a boss kind, its room theme and its position in the table. BossAttackDef gates each
 * attack by the cycle it unlocks on and the phase it may first be picked in. Lookups scan the one
 * static array. The Warden is handled by name in IsShipped and ForTheme rather than by a table
 * entry, so Index and TryGet do not find it. UnreleasedBossesEnabled is a shared static switch
 * read by IsShipped.
 */
using System;

namespace Conflux.Sim
{
    /// <summary>
    /// The defaults make an attack available from cycle 1 in phase one and not a signature. Only
    /// the forge and catacomb finales pass 3, BossPhase.Three and true.
    /// </summary>
    public readonly struct BossAttackDef
    {
        public readonly BossAttack Attack;

        /// <summary>The cycle this attack first appears on.</summary>
        public readonly int UnlockTier;

        /// <summary>The phase this attack may first be picked in.</summary>
        public readonly BossPhase MinPhase;

        /// <summary>Marks a boss's Phase 3 signature attack.</summary>
        public readonly bool Signature;

        public BossAttackDef(
            BossAttack attack,
            int unlockTier = 1,
            BossPhase minPhase = BossPhase.One,
            bool signature = false)
        {
            Attack = attack;
            UnlockTier = unlockTier;
            MinPhase = minPhase;
            Signature = signature;
        }
    }

    /// <summary>Authored attack facts. The legacy Warden remains outside this family.</summary>
    public sealed class BossDef
    {
        public EnemyKind Kind;
        public RoomTheme Theme;
        public Element Element;

        /// <summary>The sidecar key.</summary>
        public string Key;

        public SimScalar Radius;
        public SimScalar Speed;
        /// <summary>
        /// The catacomb and library bosses leave WalkConeDegrees and WalkTurnDegrees unset, so
        /// those hold the SimScalar default.
        /// </summary>
        public SimScalar TurnDegrees;
        public SimScalar WalkConeDegrees;
        public SimScalar WalkTurnDegrees;

        /// <summary>When this boss's staggers happen.</summary>
        public BossStaggerTrigger Stagger;

        /// <summary>
        /// Every caller of Get for a kind receives the same BossDef and the same Attacks array
        /// instance.
        /// </summary>
        public BossAttackDef[] Attacks;
    }

    /// <summary>
    /// Every element boss, in room order. The legacy Warden is not in this
    /// table; it is reported for the arena theme only.
    /// </summary>
    public static class BossCatalog
    {
        /// <summary>
        /// Array position is the stable index that Index reports and AtIndex reads: forge 0,
        /// catacomb 1, library 2. Reordering or inserting entries changes those numbers.
        /// </summary>
        private static readonly BossDef[] Defs =
        {
            new BossDef
            {
                Kind = EnemyKind.ForgeBoss,
                Theme = RoomTheme.Forge,
                Element = Element.Fire,
                Key = "forge",
                Radius = Tuning.ForgeBodyRadius,
                Speed = Tuning.ForgeWalkSpeed,
                TurnDegrees = Tuning.ForgeTurnDegrees,
                WalkConeDegrees = Tuning.ForgeWalkConeDegrees,
                WalkTurnDegrees = Tuning.ForgeWalkTurnDegrees,
                Stagger = BossStaggerTrigger.OverheatBackArc,
                Attacks = new[]
                {
                    new BossAttackDef(BossAttack.HammerSlam),
                    new BossAttackDef(BossAttack.Stomp),
                    new BossAttackDef(BossAttack.ForgeSweep),
                    new BossAttackDef(BossAttack.SlagPour),
                    new BossAttackDef(BossAttack.AnvilToss),
                    new BossAttackDef(BossAttack.FurnaceVent),
                    new BossAttackDef(BossAttack.GreatForging, 3, BossPhase.Three, true),
                },
            },
            new BossDef
            {
                Kind = EnemyKind.CatacombBoss,
                Theme = RoomTheme.Catacomb,
                Element = Element.Frost,
                Key = "catacomb",
                Radius = Tuning.LichBodyRadius,
                Speed = Tuning.LichGlideSpeed,
                TurnDegrees = Tuning.LichTurnDegrees,
                Stagger = BossStaggerTrigger.Stand,
                Attacks = new[]
                {
                    new BossAttackDef(BossAttack.IceSpearVolley),
                    new BossAttackDef(BossAttack.RimeSpiral),
                    new BossAttackDef(BossAttack.FrostTornado),
                    new BossAttackDef(BossAttack.RimeTrace),
                    new BossAttackDef(BossAttack.PillarWeb),
                    new BossAttackDef(BossAttack.RimeWall),
                    new BossAttackDef(BossAttack.AbsoluteWinter, 3, BossPhase.Three, true),
                },
            },
            new BossDef
            {
                Kind = EnemyKind.LibraryBoss,
                Theme = RoomTheme.Library,
                Element = Element.Storm,
                Key = "library",
                Radius = Tuning.HoundBodyRadius,
                Speed = Tuning.HoundLopeSpeed,
                TurnDegrees = Tuning.HoundTurnDegrees,
                Stagger = BossStaggerTrigger.Tomes,
                Attacks = new[]
                {
                    new BossAttackDef(BossAttack.ThunderCharge),
                    new BossAttackDef(BossAttack.HoundBite),
                    new BossAttackDef(BossAttack.ChargedSwipe),
                    new BossAttackDef(BossAttack.Cutoff),
                    new BossAttackDef(BossAttack.ThunderHowl),
                    new BossAttackDef(BossAttack.BoltLines),
                    new BossAttackDef(BossAttack.DoubleBack),
                    new BossAttackDef(BossAttack.ChainLash),
                },
            },
        };

        /// <summary>
        /// Throws ArgumentOutOfRangeException carrying the kind, including for the Warden, which
        /// has no entry.
        /// </summary>
        public static BossDef Get(EnemyKind kind)
        {
            BossDef def;
            if (!TryGet(kind, out def))
            {
                throw new ArgumentOutOfRangeException("kind", kind, "no element boss definition for this kind");
            }

            return def;
        }

        /// <summary>
        /// The first entry with a matching Kind wins; the result is false and null for the Warden
        /// or any kind not listed.
        /// </summary>
        public static bool TryGet(EnemyKind kind, out BossDef def)
        {
            for (var i = 0; i < Defs.Length; i++)
            {
                if (Defs[i].Kind == kind)
                {
                    def = Defs[i];
                    return true;
                }
            }

            def = null;
            return false;
        }

        /// <summary>When set, every boss in this table also counts as shipped.</summary>
        public static bool UnreleasedBossesEnabled;

        /// <summary>
        /// The Warden and the three listed bosses count as shipped whatever the flag says. The flag
        /// adds any other kind TryGet finds, and the out value is discarded.
        /// </summary>
        public static bool IsShipped(EnemyKind kind)
        {
            BossDef def;
            return kind == EnemyKind.Warden
                   || kind == EnemyKind.ForgeBoss
                   || kind == EnemyKind.CatacombBoss
                   || kind == EnemyKind.LibraryBoss
                   || (UnreleasedBossesEnabled && TryGet(kind, out def));
        }

        /// <summary>
        /// Sanctum maps to the Warden before the table is consulted. Any other theme returns the
        /// first boss with that Theme, and a theme with no boss throws, so callers never get a
        /// default kind back.
        /// </summary>
        public static EnemyKind ForTheme(RoomTheme theme)
        {
            if (theme == RoomTheme.Sanctum)
            {
                return EnemyKind.Warden;
            }

            for (var i = 0; i < Defs.Length; i++)
            {
                if (Defs[i].Theme == theme)
                {
                    return Defs[i].Kind;
                }
            }

            throw new ArgumentOutOfRangeException("theme", theme, "no boss for this theme");
        }

        /// <summary>The stable index of a boss in this table, or -1.</summary>
        public static int Index(EnemyKind kind)
        {
            // Same scan as TryGet, but returning the position; -1 covers the Warden.
            for (var i = 0; i < Defs.Length; i++)
            {
                if (Defs[i].Kind == kind)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// An index outside 0..2 throws IndexOutOfRangeException from the array access. Any value
        /// from Index other than -1 maps back to the same kind.
        /// </summary>
        public static EnemyKind AtIndex(int index)
        {
            return Defs[index].Kind;
        }
    }
}
