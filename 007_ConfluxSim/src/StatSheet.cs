using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// The folded modifier set for one entity, built once at spawn. Every
    /// damage and timing path queries this sheet instead of iterating the
    /// entity's own item and upgrade lists.
    /// </summary>
    public sealed class StatSheet
    {
        /// <summary>The neutral sheet: every <see cref="Value"/> is the base, every <see cref="Time"/> is the base over 1.
        /// Systems that flow a sheet through code take this instead of branching on null.</summary>
        public static readonly StatSheet Neutral = new StatSheet(
            Array.Empty<Modifier>(), Array.Empty<RuleId>());

        private static readonly Modifier[] NoModifiers = Array.Empty<Modifier>();

        private readonly Modifier[] _modifiers;
        private readonly HashSet<RuleId> _rules;
        private readonly Modifier[][] _byStat;

        /// <param name="modifiers">All modifiers for this entity: items, upgrades, biome mutators.</param>
        /// <param name="rules">Ids of every upgrade the entity holds; <see cref="RuleId.None"/> is dropped.</param>
        public StatSheet(IEnumerable<Modifier> modifiers, IEnumerable<RuleId> rules)
        {
            _modifiers = new List<Modifier>(modifiers).ToArray(); // detached from the caller's mutating list

            _rules = new HashSet<RuleId>(rules);
            _rules.Remove(RuleId.None);

            // Bucket by stat for the hot path: Value reads a handful of entries instead
            // of walking the whole flat list. Two passes, one allocation per bucket.
            int stats = 0;
            // The bucket array is sized by the highest stat id seen, so its length is one past the
            // largest id and is zero when there are no modifiers; a negative id throws before
            // anything is stored.
            for (int i = 0; i < _modifiers.Length; i++)
            {
                int s = (int)_modifiers[i].Stat;
                if (s < 0) throw new ArgumentOutOfRangeException(nameof(modifiers));
                if (s >= stats) stats = s + 1;
            }
            var counts = new int[stats];
            // Counting first lets each bucket be allocated at its exact size, so no bucket ever
            // grows or copies.
            for (int i = 0; i < _modifiers.Length; i++) counts[(int)_modifiers[i].Stat]++;
            _byStat = new Modifier[stats][];
            // Empty buckets share one static empty array instead of each allocating their own.
            for (int s = 0; s < stats; s++) _byStat[s] = counts[s] == 0 ? NoModifiers : new Modifier[counts[s]];
            // The counts are reused as fill cursors, so they must start from zero again before the
            // second pass.
            Array.Clear(counts, 0, counts.Length);
            for (int i = 0; i < _modifiers.Length; i++)
            {
                int s = (int)_modifiers[i].Stat;
                // Each bucket keeps the modifiers in their construction order.
                _byStat[s][counts[s]++] = _modifiers[i];
            }
        }

        /// <summary>All modifiers in this sheet, in the order given at construction.</summary>
        public IReadOnlyList<Modifier> Modifiers => _modifiers;

        /// <summary>True if the entity has the named upgrade.</summary>
        public bool Has(RuleId rule) => _rules.Contains(rule);

        /// <summary>Base is added before <c>Increased</c> and <c>More</c>, so a flat bonus scales with the
        /// rest of the sheet.</summary>
        public SimScalar Value(StatId stat, SimScalar baseValue, in StatContext context)
        {
            Fold(stat, context, out SimScalar flat, out SimScalar increased, out SimScalar more);
            // FromRaw(1L << 32) is one in this fixed-point format. Example: base 10, flat 2,
            // increased 0.5 and more 2 give (10 + 2) * 1.5 * 2 = 36.
            return (baseValue + flat) * (SimScalar.One + increased) * more;
        }

        /// <summary>Value with no tags: only the entity-wide modifiers apply.</summary>
        public SimScalar Value(StatId stat, SimScalar baseValue) => Value(stat, baseValue, StatContext.None);

        /// <summary>The summed <c>Increased</c> terms on their own. Zero where nothing is tagged.</summary>
        public SimScalar Increased(StatId stat, in StatContext context)
        {
            Fold(stat, context, out _, out SimScalar increased, out _);
            return increased;
        }

        /// <summary>The product of the <c>More</c> multipliers on their own; one where nothing is tagged.</summary>
        public SimScalar More(StatId stat, in StatContext context)
        {
            Fold(stat, context, out _, out _, out SimScalar more);
            return more;
        }

        /// <summary>A duration base reads the inverse way: Flat adds seconds, Increased and More speed it up.</summary>
        public SimScalar Time(StatId stat, SimScalar baseSeconds, in StatContext context)
        {
            Fold(stat, context, out SimScalar flat, out SimScalar increased, out SimScalar more);
            // Example: base 4 s, flat 0, increased 1 and more 2 give 4 / 2 / 2 = 1 s. A net
            // increased of minus one makes the divisor zero.
            return (baseSeconds + flat) / (SimScalar.One + increased) / more;
        }

        public SimScalar Time(StatId stat, SimScalar baseSeconds) => Time(stat, baseSeconds, StatContext.None);

        // The fold every read above shares; what differs is only how the parts combine.
        private void Fold(StatId stat, in StatContext context, out SimScalar flat, out SimScalar increased, out SimScalar more)
        {
            flat = SimScalar.Zero;
            increased = SimScalar.Zero;
            more = SimScalar.One;
            int s = (int)stat;
            // The unsigned compare turns a negative id into a huge one, so one test rejects both
            // out-of-range sides. Stats with no modifiers return flat 0, increased 0 and more 1.
            if ((uint)s >= (uint)_byStat.Length) return;
            var mods = _byStat[s];
            for (int i = 0; i < mods.Length; i++)
            {
                // Only modifiers whose tags match the context count, so an untagged read sees only
                // the entity-wide entries.
                if (!mods[i].Matches(context)) continue;
                switch (mods[i].Kind)
                {
                    case ModKind.Flat: flat = flat + mods[i].Value; break;
                    case ModKind.Increased: increased = increased + mods[i].Value; break;
                    // Kinds other than these three are ignored by the fold.
                    case ModKind.More: more = more * mods[i].Value; break;
                }
            }
        }
    }
}
