using System.Collections.Generic;
using System.Globalization;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.UI
{
    /// <summary>
    /// Keeps the floating damage numbers: one number per enemy, element and
    /// reaction that hits landing within MergeSeconds add into, and one per
    /// burn tick. A number expires a Lifetime after its last addition. Pure
    /// bookkeeping: simulation damage is unchanged; only the display merges.
    ///
    /// The live list holds at most 64 numbers. A 65th first releases the
    /// oldest and reuses it for the new number.
    /// </summary>
    public sealed class DamageNumberMerger
    {
        public sealed class Number
        {
            public const int NoDisplay = int.MinValue;
            public const int NotBurn = -1;

            public int EnemyId;
            public Element Element;
            public ReactedState Reaction;
            public float Amount;
            public int Slot;
            public float LastAdded;
            public Vector3 Anchor;
            public float Drift;
            public bool Teammate;
            /// <summary>
            /// Damage taken by a player rather than dealt to an enemy.
            /// </summary>
            public bool PlayerHit;
            public int Source;
            /// <summary>
            /// Built from status damage: the number is lightened toward bone
            /// and pops from a smaller start.
            /// </summary>
            public bool Status;
            /// <summary>
            /// Built from a critical hit: shown with an exclamation mark and
            /// popping from CritPopStart.
            /// </summary>
            public bool Crit;
            public bool Blocked;
            public bool Dodged;
            /// <summary>
            /// The simulation tick of the burn tick this number was built
            /// from, so burn damage merges only within the same tick.
            /// NotBurn for any other number.
            /// </summary>
            public int BurnTick = NotBurn;
            /// <summary>
            /// What the number last displayed; NoDisplay until the first
            /// refresh, so a started or recycled number always redraws.
            /// </summary>
            public int LastDisplayed = NoDisplay;
            public object View;
        }

        /// <summary>A 65th number releases the oldest.</summary>
        public const int Capacity = 64;
        /// <summary>
        /// Pins per enemy; SlotOffsets holds one offset for each.
        /// </summary>
        public const int SlotCount = 5;
        /// <summary>
        /// How far up a number rises over its life.
        /// </summary>
        public const float RiseMetres = 0.8f;

        private readonly List<Number> _live = new List<Number>();
        private readonly Stack<Number> _free = new Stack<Number>();
        // Reused scratch for FreeSlot, so it allocates nothing on a damage event.
        private readonly bool[] _slotTaken = new bool[SlotCount];

        /// <summary>
        /// How long after a number's last addition a new hit still merges into it.
        /// </summary>
        public const float MergeSeconds = 0.25f;
        /// <summary>
        /// How long a number lives after its last addition.
        /// </summary>
        public const float Lifetime = 0.7f;
        private const float ExpireMargin = 0.0005f;

        /// <summary>The live numbers, for the controller to draw.</summary>
        public IReadOnlyList<Number> Live => _live;

        public Number Add(int enemyId, Element element, ReactedState reaction, float amount,
            float now, Vector3 anchor, float drift, bool teammate = false, bool status = false,
            bool crit = false)
        {
            // Only a status, non-crit hit looks for a number to join; a crit or a plain hit always
            // starts its own number.
            for (int i = 0; !crit && status && i < _live.Count; i++)
            {
                var candidate = _live[i];
                // Burn numbers and player hits are skipped, so a status hit never joins a burn
                // tick or a player's number that shares the id.
                if (!candidate.Crit && candidate.BurnTick == Number.NotBurn &&
                    !candidate.PlayerHit && candidate.EnemyId == enemyId &&
                    candidate.Element == element && candidate.Reaction == reaction &&
                    candidate.Teammate == teammate && candidate.Status == status &&
                    candidate.Crit == crit &&
                    now - candidate.LastAdded <= MergeSeconds) return Merge(candidate, amount, now, anchor);
            }

            var number = Start(enemyId, element, reaction, Number.NotBurn, amount, now, anchor,
                drift, teammate);
            number.Status = status;
            number.Crit = crit;
            return number;
        }

        /// <summary>
        /// A burn tick: joins the number already built from that enemy's burn
        /// on the same simulation tick, otherwise starts a status number.
        /// </summary>
        public Number AddBurnTick(int enemyId, int simTick, float amount, float now,
            Vector3 anchor, float drift)
        {
            for (int i = 0; i < _live.Count; i++)
            {
                var candidate = _live[i];
                // Matching on the simulation tick alone keeps burn damage from two ticks apart in
                // separate numbers, whatever the wall-clock gap between them.
                if (candidate.EnemyId == enemyId && candidate.BurnTick == simTick)
                    return Merge(candidate, amount, now, anchor);
            }

            var number = Start(enemyId, Element.None, ReactedState.None, simTick, amount, now,
                anchor, drift, teammate: false);
            number.Status = true;
            return number;
        }

        /// <summary>
        /// Damage arriving at a player, rising beside the character who took
        /// it rather than over an enemy. Shares the merging and the recycling,
        /// keyed on the player's id and the source.
        /// </summary>
        public Number AddPlayerHit(int playerId, int sourceId, float amount, float now,
            Vector3 anchor, float drift, bool teammate, bool status = false,
            bool blocked = false, bool dodged = false)
        {
            // Only blocked or dodged numbers merge, and only with a number of
            // the same kind from the same source.
            for (int i = 0;
                (blocked || dodged) && i < _live.Count; i++)
            {
                var candidate = _live[i];
                if (candidate.PlayerHit && candidate.EnemyId == playerId &&
                    candidate.Source == sourceId && candidate.Status == status &&
                    candidate.Blocked == blocked && candidate.Dodged == dodged &&
                    now - candidate.LastAdded <= MergeSeconds)
                    return Merge(candidate, amount, now, anchor);
            }

            // The element is set only to fill the field; a player hit's colour comes from
            // PlayerColour, not from the element.
            var number = Start(playerId, Element.None, ReactedState.None, Number.NotBurn,
                amount, now, anchor, drift, teammate);
            number.PlayerHit = true;
            number.Source = sourceId;
            number.Status = status;
            number.Blocked = blocked;
            number.Dodged = dodged;
            return number;
        }

        public static Color PlayerColour => UiPalette.BloodText;

        /// <summary>
        /// The number's colour: blocked or dodged numbers use the blocked
        /// tone; otherwise a player's hit is red and an enemy's follows its
        /// element and reaction, lightened when the number is a status number.
        /// </summary>
        public static Color ColourOf(Number number)
        {
            if (number.Blocked || number.Dodged) return UiPalette.BlockedText;
            Color tone = number.PlayerHit ? PlayerColour : Colour(number.Element, number.Reaction);
            return number.Status ? StatusTone(tone) : tone;
        }

        /// <summary>
        /// A tone lightened toward bone by StatusLighten.
        /// </summary>
        public static Color StatusTone(Color tone) =>
            Color.Lerp(tone, UiPalette.Bone, StatusLighten);

        /// <summary>
        /// The pop's starting scale: a status number starts at full size,
        /// any other at 1.35 or the cap, whichever is smaller.
        /// </summary>
        public static float PopStart(bool status, float cap = float.PositiveInfinity) =>
            status ? 1f : Mathf.Min(1.35f, cap);

        /// <summary>
        /// A crit pops from CritPopStart; a critting status number pops as a
        /// status number.
        /// </summary>
        public static float PopStart(bool status, bool crit, float cap) =>
            !crit || status ? PopStart(status, cap) : CritPopStart;

        /// <summary>
        /// Pixels a player's number falls over its life.
        /// </summary>
        public const float PlayerDropPixels = 26f;

        /// <summary>
        /// The number's pixel drop at an age, eased out.
        /// </summary>
        public static float PlayerDrop(Number number, float now)
        {
            float age = Age(number, now);
            // Ease-out curve: at age 0.5 the drop is 26 * 0.5 * 1.5 = 19.5 pixels, and at age 1 it
            // is the full 26.
            return PlayerDropPixels * age * (2f - age);
        }

        /// <summary>
        /// The text of a player's number.
        /// </summary>
        public static string PlayerText(int displayed)
        {
            // The minus sign is added here, so a displayed value of 0 reads as "-0".
            return "-" + displayed.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// How large a teammate's numbers render for a given setting of
        /// others' effects, in percent.
        /// </summary>
        public static float TeammateScale(int othersEffectsPercent)
        {
            // 100 or more gives full size, 60 to 99 gives 0.85, and anything below 60, including
            // negatives, gives 0.7.
            if (othersEffectsPercent >= 100) return 1f;
            return othersEffectsPercent >= 60 ? 0.85f : 0.7f;
        }

        public const float StatusScale = 0.85f;
        /// <summary>
        /// How far a status number lerps its colour toward bone.
        /// </summary>
        public const float StatusLighten = 0.3f;
        /// <summary>
        /// A critting number's scale multiplier.
        /// </summary>
        public const float CritScale = 1.4f;
        /// <summary>
        /// Where a crit's pop starts.
        /// </summary>
        public const float CritPopStart = 1.8f;
        public const string BlockedText = "Blocked";
        public const string DodgedText = "Dodged";

        private static Number Merge(Number live, float amount, float now, Vector3 anchor)
        {
            // Only the amount, the time and the anchor change; the slot, the drift and the flags
            // stay as they were when the number began.
            live.Amount += amount;
            live.LastAdded = now;
            // The anchor follows the latest hit, so a merged number moves to where its newest
            // damage landed.
            live.Anchor = anchor;
            return live;
        }

        private Number Start(int enemyId, Element element, ReactedState reaction, int burnTick,
            float amount, float now, Vector3 anchor, float drift, bool teammate)
        {
            Number number;
            // At capacity the oldest live number is taken over directly, so the live list never
            // goes past 64.
            if (_live.Count >= Capacity)
            {
                // Capacity: release the oldest to make room.
                number = Oldest();
                // It is added back at the end of the list below, after every field has been reset.
                _live.Remove(number);
            }
            else
            {
                // An expired number from the free stack is reused before a new one is allocated.
                number = _free.Count > 0 ? _free.Pop() : new Number();
            }
            // A number still showing the old label must redraw it.
            number.LastDisplayed = Number.NoDisplay;
            number.EnemyId = enemyId;
            number.Element = element;
            number.Reaction = reaction;
            number.BurnTick = burnTick;
            number.Amount = amount;
            number.LastAdded = now;
            number.Anchor = anchor;
            number.Drift = drift;
            number.Teammate = teammate;
            // Every flag is reset because a recycled number still carries the last owner's values;
            // callers set their own flags after Start returns.
            number.PlayerHit = false;
            number.Source = 0;
            number.Status = false;
            number.Crit = false;
            number.Blocked = false;
            number.Dodged = false;
            // This must run before the number is added to the live list, or its own stale Slot
            // could count as taken.
            number.Slot = FreeSlot(enemyId);
            _live.Add(number);
            return number;
        }

        /// <summary>
        /// Releases every number whose lifetime since its last addition has
        /// run out, adding each to expired when one is given.
        /// </summary>
        public void Expire(float now, List<Number> expired = null)
        {
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                // The margin lets a number expire on a frame that lands a hair before exactly 0.7
                // seconds, despite float rounding.
                if (now - _live[i].LastAdded < Lifetime - ExpireMargin) continue;
                expired?.Add(_live[i]);
                _free.Push(_live[i]);
                _live.RemoveAt(i);
            }
        }

        private Number Oldest()
        {
            var oldest = _live[0];
            for (int i = 1; i < _live.Count; i++)
            {
                // The oldest is the one with the earliest last addition, not the earliest start; a
                // number that keeps merging stays live.
                if (_live[i].LastAdded < oldest.LastAdded) oldest = _live[i];
            }
            return oldest;
        }

        /// <summary>
        /// The lowest slot no live number of that enemy holds; slot 0 when
        /// all are taken.
        /// </summary>
        private int FreeSlot(int enemyId)
        {
            for (int s = 0; s < SlotCount; s++) _slotTaken[s] = false;
            for (int j = 0; j < _live.Count; j++)
            {
                // Player hits share this id space, so a player and an enemy with the same id share
                // slots.
                if (_live[j].EnemyId == enemyId) _slotTaken[_live[j].Slot] = true;
            }
            for (int s = 0; s < SlotCount; s++) if (!_slotTaken[s]) return s;
            // When all five slots are taken, new numbers stack on slot 0.
            return 0;
        }
        public void Clear()
        {
            for (int i = 0; i < _live.Count; i++)
            {
                _live[i].View = null;
                _live[i].LastDisplayed = Number.NoDisplay;
                _free.Push(_live[i]);
            }

            _live.Clear();
            // Numbers already in the free pool also drop their views, so a later reuse cannot
            // point at a view from before the clear.
            foreach (var free in _free)
            {
                free.View = null;
                free.LastDisplayed = Number.NoDisplay;
            }
        }

        public const float HeightAboveHead = 0.2f;

        /// <summary>
        /// Displayed values below this reuse a cached string.
        /// </summary>
        private const int CachedTexts = 1024;
        private static readonly string[] PlainTexts = new string[CachedTexts];
        private static readonly string[] CritTexts = new string[CachedTexts];

        /// <summary>The pixel offset of each of an enemy's slots.</summary>
        public static readonly Vector2[] SlotOffsets =
        {
            new Vector2(0f, 0f), new Vector2(-28f, -6f),
            new Vector2(28f, -6f), new Vector2(-18f, -30f),
            new Vector2(18f, -30f),
        };

        /// <summary>
        /// The whole number shown for an amount: rounded up, and at least one
        /// for any positive amount.
        /// </summary>
        public static int Display(float amount)
        {
            // The 0.001 tolerance stops float noise from rounding up: 12.0004 shows 12 and 12.2
            // shows 13, while 0.0001 still shows 1.
            return amount > 0f ? Mathf.Max(1, Mathf.CeilToInt(amount - 0.001f)) : 0;
        }

        /// <summary>
        /// The number's text: its displayed value, with an exclamation mark
        /// for a crit that is not a status number.
        /// </summary>
        public static string EnemyText(Number number)
        {
            int displayed = Display(number.Amount);
            bool exclaim = number.Crit && !number.Status;
            // The unsigned compare also sends negative values, which cannot index the cache, down
            // the allocating path.
            if ((uint)displayed >= CachedTexts)
            {
                // Past the cache this is the only allocation the helper makes.
                return displayed.ToString(CultureInfo.InvariantCulture) + (exclaim ? "!" : string.Empty);
            }

            // Plain and crit texts are cached in separate arrays, because the same value shows
            // with or without the "!".
            ref string slot = ref (exclaim ? CritTexts : PlainTexts)[displayed];
            // Each string is built once, on first use, and then reused.
            return slot ??= displayed.ToString(CultureInfo.InvariantCulture) + (exclaim ? "!" : string.Empty);
        }

        /// <summary>
        /// A number's age, running 0 to 1 over the Lifetime since its last
        /// addition.
        /// </summary>
        public static float Age(Number number, float now)
        {
            return Mathf.Clamp01((now - number.LastAdded) / Lifetime);
        }

        /// <summary>
        /// Full until 0.6 of a life, then fading to nothing at 1.
        /// </summary>
        public static float Alpha(float age)
        {
            // With age 0.8 the alpha is (1 - 0.8) / 0.4 = 0.5.
            return age <= 0.6f ? 1f : Mathf.Clamp01((1f - age) / 0.4f);
        }

        /// <summary>
        /// A number shows where it was hit, but never covers a box already
        /// occupied. Candidates go up in rows 32 pixels apart; each row tries
        /// the centre, then 56 pixels left, then 56 right. When all collide
        /// the desired position stands.
        /// </summary>
        public static Vector2 ResolvePosition(Vector2 desired, Vector2 size,
            IReadOnlyList<Rect> occupied)
        {
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    int x = column == 0 ? 0 : column == 1 ? -56 : 56;
                    // Rows step upward because a negative y moves up in panel space; the fourth
                    // row sits 96 pixels above the desired point.
                    var candidate = desired + new Vector2(x, -row * 32);
                    var rect = new Rect(candidate - size * 0.5f, size);
                    bool collides = false;
                    for (int i = 0; i < occupied.Count; i++)
                    {
                        if (rect.Overlaps(occupied[i]))
                        {
                            collides = true;
                            break;
                        }
                    }

                    if (!collides) return candidate;
                }
            }

            return desired;
        }

        /// <summary>
        /// Each uses the number's own reaction.
        /// </summary>
        public static Color Colour(Element element, ReactedState reaction)
        {
            return ElementPalette.TextTone(element, reaction);
        }
    }
}
