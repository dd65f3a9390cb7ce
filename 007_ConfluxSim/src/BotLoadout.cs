using System;

namespace Conflux.Sim
{
    /// <summary>A bot's whole character: the class it plays and the theme it carries.</summary>
    public readonly struct BotLoadout
    {
        /// <summary>
        /// Seats are numbered from 1 to this value.
        /// </summary>
        private const int LastSeat = 4;

        public readonly ClassId Class;
        public readonly BotTheme Theme;

        private BotLoadout(ClassId cls, BotTheme theme)
        {
            Class = cls;
            Theme = theme;
        }

        /// <summary>This character carrying a given theme, every other piece intact.</summary>
        public BotLoadout WithTheme(BotTheme theme)
        {
            return new BotLoadout(Class, theme);
        }

        /// <summary>A loadout taken as given, if the class and theme are known.</summary>
        public static bool TryKnown(ClassId cls, BotTheme theme, out BotLoadout loadout)
        {
            loadout = default(BotLoadout);
            // Validates against the catalog's count, which assumes that ClassId values run from 0
            // and match positions in ClassCatalog.All.
            if (cls < 0 || (int)cls >= ClassCatalog.All.Count || theme < BotTheme.None || theme > BotTheme.Support)
            {
                return false;
            }

            loadout = new BotLoadout(cls, theme);
            return true;
        }

        /// <summary>
        /// Every seat's loadout, as a pure function of the run seed, the seat and
        /// its generation (1 for the initial roll). A null
        /// <paramref name="selectedClass"/> rolls the class from the seed; a
        /// non-null one is taken as asked once it is found in the catalog. The
        /// theme is taken as asked.
        /// </summary>
        public static BotLoadout Resolve(int seed, int seatId, int generation = 1, ClassId? selectedClass = null, BotTheme selectedTheme = BotTheme.None)
        {
            if (seatId < 1 || seatId > LastSeat)
            {
                throw new ArgumentOutOfRangeException("seatId");
            }

            if (generation < 1)
            {
                throw new ArgumentOutOfRangeException("generation");
            }

            if (selectedClass.HasValue)
            {
                // Called only for its exception: an unknown class throws ArgumentException here,
                // before any roll is made.
                ClassCatalog.Get(selectedClass.Value);
            }

            if (selectedTheme < BotTheme.None || selectedTheme > BotTheme.Support)
            {
                throw new ArgumentException("Unknown bot theme.", "selectedTheme");
            }

            // The seed, the seat and the generation are mixed into one value, so each seat and
            // each re-roll draws its own deterministic class.
            var rng = new SimRandom(seed ^ (seatId * unchecked((int)0x85EBCA6B)) ^ (generation * unchecked((int)0xC2B2AE35)));
            var cls = rng.NextUInt();
            // The random value is always drawn, even for a pinned class, but it is used only when
            // no class was selected.
            return new BotLoadout(selectedClass ?? ClassCatalog.All[(int)(cls % (uint)ClassCatalog.All.Count)].Id, selectedTheme);
        }
    }

    /// <summary>
    /// A bot seat's requested and resolved content. <c>Generation</c> counts the
    /// host's resolutions of the seat; zero is no bot.
    /// </summary>
    public readonly struct BotChoice
    {
        public readonly int Generation;
        /// <summary>
        /// -1 means no class was requested. Any other value must equal the resolved class for the
        /// choice to be Valid.
        /// </summary>
        public readonly int RequestedClass;
        public readonly BotTheme RequestedTheme;
        public readonly BotLoadout Loadout;

        public BotChoice(int generation, int requestedClass, BotTheme requestedTheme, BotLoadout loadout)
        {
            Generation = generation;
            RequestedClass = requestedClass;
            RequestedTheme = requestedTheme;
            Loadout = loadout;
        }

        public bool Present
        {
            get { return Generation > 0; }
        }

        public bool Valid
        {
            get
            {
                return Generation >= 1 &&
                       RequestedClass >= -1 &&
                       RequestedClass < ClassCatalog.All.Count &&
                       Loadout.Class >= ClassId.Pyromancer &&
                       (int)Loadout.Class < ClassCatalog.All.Count &&
                       (RequestedClass < 0 || RequestedClass == (int)Loadout.Class) &&
                       RequestedTheme >= BotTheme.None &&
                       RequestedTheme <= BotTheme.Support &&
                       Loadout.Theme == RequestedTheme;
            }
        }
    }

    /// <summary>The host's bot seat board: each bot seat's request and resolved loadout.</summary>
    public sealed class BotConfiguration
    {
        private const int FirstBotSeat = 2;
        private const int LastSeat = 4;

        private readonly int _seed;
        /// <summary>
        /// Indexed directly by seat number. Entries 0 and 1 stay default, which reads as no bot.
        /// </summary>
        private readonly BotChoice[] _choices = new BotChoice[LastSeat + 1];
        private readonly int[] _humanClasses = new int[ClassCatalog.All.Count];

        public BotConfiguration(int seed)
        {
            _seed = seed;
            for (var seat = FirstBotSeat; seat <= LastSeat; seat++)
            {
                // Every bot seat starts unpinned, at generation 1, with no theme, and the initial
                // roll counts no humans.
                _choices[seat] = Resolve(seat, 1, -1, BotTheme.None);
            }
        }

        public BotChoice For(int seat)
        {
            return seat < FirstBotSeat || seat > LastSeat ? default(BotChoice) : _choices[seat];
        }

        /// <summary>
        /// Records the classes humans play and re-resolves unpinned bot seats that
        /// no longer hold a least-used class. True if any seat changed.
        /// </summary>
        public bool SetHumanClasses(System.Collections.Generic.IReadOnlyList<ClassId> humans, int excludedSeats = 0)
        {
            // Human counts are rebuilt from scratch on each call. Classes outside the catalog's
            // range are ignored.
            Array.Clear(_humanClasses, 0, _humanClasses.Length);
            if (humans != null)
            {
                for (var i = 0; i < humans.Count; i++)
                {
                    if (humans[i] >= ClassId.Pyromancer && (int)humans[i] < _humanClasses.Length)
                    {
                        _humanClasses[(int)humans[i]]++;
                    }
                }
            }

            var changed = false;
            // Moving one seat can change another seat's least-used set, so passes repeat. The pass
            // count is capped at four so the loop always ends, even if seats keep swapping.
            for (var pass = 0; pass < 4; pass++)
            {
                var passChanged = false;
                for (var seat = FirstBotSeat; seat <= LastSeat; seat++)
                {
                    var choice = _choices[seat];
                    // Unpinned, unexcluded seats that no longer hold a least-used class reselect.
                    if (choice.Present && choice.RequestedClass < 0 && choice.Generation != int.MaxValue &&
                        (excludedSeats & (1 << seat)) == 0 && !Satisfies(seat, excludedSeats))
                    {
                        _choices[seat] = Resolve(seat, choice.Generation + 1, -1, choice.RequestedTheme, excludedSeats);
                        passChanged = changed = true;
                    }
                }

                if (!passChanged)
                {
                    break;
                }
            }
            return changed;
        }

        private int ClassUses(int cls, int seat, int excludedSeats)
        {
            // Counts the humans playing this class plus the other bot seats that hold it. The seat
            // being resolved is not counted, and neither are excluded seats.
            var uses = _humanClasses[cls];
            for (var other = FirstBotSeat; other <= LastSeat; other++)
            {
                if (other != seat && (excludedSeats & (1 << other)) == 0 && _choices[other].Present && (int)_choices[other].Loadout.Class == cls)
                {
                    uses++;
                }
            }

            return uses;
        }

        private int LeastClassUses(int seat, int excludedSeats)
        {
            var least = int.MaxValue;
            for (var cls = 0; cls < ClassCatalog.All.Count; cls++)
            {
                least = Math.Min(least, ClassUses((int)ClassCatalog.All[cls].Id, seat, excludedSeats));
            }

            return least;
        }

        private bool Satisfies(int seat, int excludedSeats)
        {
            return ClassUses((int)_choices[seat].Loadout.Class, seat, excludedSeats) == LeastClassUses(seat, excludedSeats);
        }

        /// <summary>
        /// A negative cls means no class is pinned. A pinned class passes through unchanged,
        /// without any least-used steering.
        /// </summary>
        private BotChoice Resolve(int seat, int generation, int cls, BotTheme theme, int excludedSeats = 0)
        {
            var loadout = BotLoadout.Resolve(_seed, seat, generation, cls < 0 ? null : (ClassId)cls, theme);
            if (cls < 0)
            {
                // Steer an unpinned seat onto one of the least-used classes.
                var least = LeastClassUses(seat, excludedSeats);
                var optimal = 0;
                for (var candidate = 0; candidate < ClassCatalog.All.Count; candidate++)
                {
                    if (ClassUses((int)ClassCatalog.All[candidate].Id, seat, excludedSeats) == least)
                    {
                        optimal++;
                    }
                }

                // Only a roll that lands outside the least-used set is replaced. A roll that
                // already lands inside it is kept as it is.
                if (ClassUses((int)loadout.Class, seat, excludedSeats) != least)
                {
                    // The same mixed seed as BotLoadout.Resolve, so the first draw repeats the
                    // roll that lost. The value is reduced modulo the number of least-used
                    // classes, which is always at least one, to pick one of them.
                    var candidate = (int)(new SimRandom(_seed ^ (seat * unchecked((int)0x85EBCA6B)) ^
                                                        (generation * unchecked((int)0xC2B2AE35))).NextUInt() % (uint)optimal);
                    for (var j = 0; j < ClassCatalog.All.Count; j++)
                    {
                        if (ClassUses((int)ClassCatalog.All[j].Id, seat, excludedSeats) == least)
                        {
                            if (candidate-- == 0)
                            {
                                // The class comes from the catalog, so TryKnown succeeds unless
                                // the theme is out of range, and Resolve has already checked the
                                // theme.
                                BotLoadout.TryKnown(ClassCatalog.All[j].Id, theme, out loadout);
                                break;
                            }
                        }
                    }
                }
            }

            return new BotChoice(generation, cls, theme, loadout);
        }

        /// <summary>
        /// Requests a class (-1 for none) and a theme for a bot seat. False for an
        /// unknown seat, class or theme, or for a seat whose generation is spent.
        /// </summary>
        public bool Select(int seat, int cls, BotTheme theme, int excludedSeats = 0)
        {
            if (seat < FirstBotSeat || seat > LastSeat || cls < -1 ||
                cls >= ClassCatalog.All.Count || theme < BotTheme.None || theme > BotTheme.Support)
            {
                return false;
            }

            var existing = _choices[seat];
            // An identical request is accepted without re-rolling, so the generation does not
            // advance.
            if (existing.RequestedClass == cls && existing.RequestedTheme == theme)
            {
                return true;
            }

            // The generation would overflow on the next increment, so the seat refuses any further
            // changes.
            if (existing.Generation == int.MaxValue)
            {
                return false;
            }

            _choices[seat] = Resolve(seat, existing.Generation + 1, cls, theme, excludedSeats);
            return true;
        }
    }
}
