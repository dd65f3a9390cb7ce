/*
 * Queues enemy hits and attack declarations during a tick and settles them together when Resolve
 * runs. The Hit, HitTagged and HitEffigy helpers only append PendingHit records, and the attack
 * Declare overload appends attack shapes. Resolve clears last tick's burst labels and labels the
 * reactions that the declared attacks set off with live hazards, ground partners and Frost. It
 * then resolves each queued hit in order and clears the queues. The labelling keeps a per-swing
 * bitmask of ReactedState values to limit repeats, and a Conflux forms when a third source of the
 * missing element touches both partners. Reaction and PartnerValue let other code ask what an
 * element meets at a body.
 */
namespace Conflux.Sim
{
    internal static class EnemyReactionSystem
    {
        /// <summary>
        /// Neither overload resolves anything: entries wait for Resolve, and the order of Declare
        /// calls is the order in which hits resolve.
        /// </summary>
        internal static void Declare(SimWorld world, in PendingHit hit) => world.PendingHits.Add(hit);
        internal static void Declare(SimWorld world, in EnemyAttackDecl attack) => world.EnemyAttackDecls.Add(attack);

        /// <summary>
        /// Then, from and push describe a shove or pull that Continue applies after the hit passes
        /// the player window. The side defaults to Enemy, and whole is handed unchanged to the
        /// window call.
        /// </summary>
        internal static void Hit(
            SimWorld world, PlayerState player, SimScalar amount, int sourceId, Element element,
            AttackShape shape, int sourceKey, bool ticking = false, SimScalar whole = default,
            HitThen then = HitThen.None, Vec2 from = default, SimScalar push = default,
            PartnerSide side = PartnerSide.Enemy, AiAttack cause = AiAttack.None)
        {
            Declare(world, new PendingHit
            {
                Target = player, Amount = amount, SourceId = sourceId, Element = element, Ticking = ticking,
                Whole = whole, SourceKey = sourceKey, Shape = shape, Side = side, Then = then,
                ThenFrom = from, ThenPush = push, Cause = cause,
            });
        }

        /// <summary>
        /// A tagged hit carries no element and a Burst shape, and its Tagged flag makes ResolveOne
        /// settle it through HitResolved with the given tag instead of the reaction window.
        /// </summary>
        internal static void HitTagged(SimWorld world, PlayerState player, SimScalar amount, int sourceId,
                                       ReactedState tag, int sourceKey, AiAttack cause = AiAttack.None)
            => Declare(world, new PendingHit
            {
                Target = player, Amount = amount, SourceId = sourceId, Element = Element.None,
                SourceKey = sourceKey, Shape = AttackShape.Burst, Side = PartnerSide.Enemy, Tagged = true, Tag = tag,
                Cause = cause,
            });

        // area hit aimed at the Effigy rather than the player; it resolves before any player target
        // and with no reaction window
        internal static void HitEffigy(SimWorld world, EffigyState effigy, SimScalar amount, Element element,
                                       AttackShape shape, int sourceKey, bool ticking = false,
                                       SimScalar whole = default, PartnerSide side = PartnerSide.Enemy)
            => Declare(world, new PendingHit
            {
                TargetEffigy = effigy, Amount = amount, Element = element, Ticking = ticking, Whole = whole,
                SourceKey = sourceKey, Shape = shape, Side = side,
            });

        internal static void Resolve(SimWorld world)
        {
            // The labels are cleared first, so after labelling they hold only what this tick's
            // attacks produced.
            world.BurstLabels.Clear();
            // Labelling runs before any hit resolves, and the attack declarations are cleared only
            // at the end, so lookups into them during hit resolution still see this tick's
            // attacks.
            LabelAttackOverlaps(world);
            var list = world.PendingHits;
            // Count is re-read on each pass, so a hit appended while another resolves is processed
            // in this same pass before the list is cleared.
            for (int i = 0; i < list.Count; i++) ResolveOne(world, list[i]);
            list.Clear();
            // Spent hazards are dropped only after every hit has been resolved against them.
            HazardSystem.DropSpent(world);
            world.EnemyAttackDecls.Clear();
            world.TrailSources.Clear();
        }

        // labels, once per swing, the reactions the declared attacks set off with live hazards,
        // ground partners and Frost
        private static void LabelAttackOverlaps(SimWorld world)
        {
            // With no declared attacks there is nothing to label, but the hazard and ground lists
            // are left untouched.
            if (world.EnemyAttackDecls.Count == 0) return;
            int tick = world.Tick;
            var attacks = world.EnemyAttackDecls;
            for (int a = 0; a < attacks.Count; a++)
            {
                bool firstOfSwing = true;
                // An attack starts a swing only when no earlier declaration shares its SourceKey.
                // For keys [5,7,5], indices 0 and 1 start swings, and index 2 is handled inside
                // index 0's pass.
                for (int b = 0; b < a; b++) if (attacks[b].SourceKey == attacks[a].SourceKey) { firstOfSwing = false; break; }
                // each reaction is labelled once per source, across all attacks of the swing
                if (!firstOfSwing) continue;
                // Holds one bit per ReactedState value (1 << (int)reaction), including Conflux. It
                // is shared by every attack of the swing and by the hazard, ground and Frost
                // passes below.
                int rosterLabelled = 0;
                for (int b = a; b < attacks.Count; b++)
                {
                    var attack = attacks[b];
                    // This scans the start attack and every later declaration with the same key,
                    // and skips element-less attacks because they cannot react.
                    if (attack.SourceKey != attacks[a].SourceKey || attack.Element == Element.None) continue;
                    for (int i = 0; i < world.Hazards.Count; i++)
                    {
                        var h = world.Hazards[i];
                        var hazardElement = HazardSystem.ElementOf(h.Kind);
                        // A reaction needs a live hazard whose element is set and differs from the
                        // attack's.
                        if (hazardElement == Element.None || hazardElement == attack.Element || !Partners.Live(h, tick)) continue;
                        // a non-ticking hazard met by a non-burst attack pays in the label itself
                        bool ticksField = HazardSystem.Ticks(h.Kind), paysInLabel = !ticksField && !attack.Burst;
                        var reaction = ReactionRules.For(attack.Element, hazardElement);
                        // A hazard that pays in the label is processed even when its reaction is
                        // already on the roster, so each such hazard can get its own label. Other
                        // pairs stop once their bit is set.
                        if (!paysInLabel && (rosterLabelled & (1 << (int)reaction)) != 0) continue;
                        var second = Partner.Of(h);
                        var footprint = Partners.ShapeOf(in second, tick);
                        if (!attack.Covers(in footprint, out var raw)) continue;
                        // a hazard that went live this tick answers even where the attack's prior shape
                        // already covered it; a storm patch does not
                        if ((h.LiveTick != tick || h.Kind == HazardKind.StormPatch) && attack.CoversPrior(in footprint)) continue;
                        // The reaction point is the midpoint of the footprint's two capsule ends.
                        var at = (footprint.A + footprint.B) * SimScalar.Half;
                        if (WardenRules.InAnyNovaCircle(world, at)) continue; // no reaction inside a nova circle
                        if (paysInLabel)
                        {
                            // The Conflux bit is masked off so that an earlier Conflux this swing
                            // does not block one at this hazard. The merge below also leaves it
                            // off, which lets the next paying hazard try again.
                            int roster = rosterLabelled & ~(1 << (int)ReactedState.Conflux);
                            bool ok = LabelConflux(world, attack, second, reaction, at, ref roster, true, true);
                            rosterLabelled |= (roster & ~(1 << (int)ReactedState.Conflux)) | (1 << (int)reaction);
                            // When a Conflux was labelled, it replaces the pair event and label.
                            // Otherwise control falls through to emit the plain pair.
                            if (ok) continue;
                        }
                        else
                        {
                            // The pair bit is set before LabelConflux runs. For a burst, a
                            // successful Conflux replaces the pair event; a non-burst attack tries
                            // Conflux only after the pair is emitted.
                            rosterLabelled |= 1 << (int)reaction;
                            if (attack.Burst && LabelConflux(world, attack, second, reaction, at, ref rosterLabelled, true)) continue;
                        }
                        world.Emit(new SimEvent(SimEventType.Reaction, attack.SourceKey, at, h.Id, default,
                            attack.Element, reaction, AbilityId.None, StatusKind.None, hazardElement, true,
                            DamageGroup.Direct, -2, default, false, default, AiAttack.None), null, null);
                        // A burst, or a non-ticking hazard, gets a label that carries the hazard.
                        // A ticking hazard met by a non-burst attack gets only the event, followed
                        // by a Conflux attempt.
                        if (attack.Burst || !ticksField) world.AddBurstLabel(new BurstLabel
                        {
                            Tick = tick, Attack = attack, Hazard = h, Footprint = footprint, Reaction = reaction,
                        });
                        if (!attack.Burst && ticksField) LabelConflux(world, attack, second, reaction, at, ref rosterLabelled);
                    }
                    for (int g = 0, count = Partners.GroundCount(world); g < count; g++)
                    {
                        // The source's own ground and ground of the attack's element are skipped.
                        if (!Partners.GroundAt(world, g, out var ground) || ground.Id == attack.SourceKey || ground.Element == attack.Element) continue;
                        var reaction = ReactionRules.For(attack.Element, ground.Element);
                        if ((rosterLabelled & (1 << (int)reaction)) != 0) continue;
                        var footprint = Partners.ShapeOf(in ground, tick);
                        // The go-live tick comes from the hound trail for the LibraryBoss and from
                        // the hazard list otherwise. Like h.LiveTick above, it lets coverage by
                        // the prior shape be ignored only on that tick.
                        int groundTick = world.Boss.Kind == EnemyKind.LibraryBoss ? world.Boss.Hound.TrailLiveTick : world.Hazards[g].LiveTick;
                        // Unlike the hazard pass, the reaction point here is the covered position
                        // that Covers reports.
                        if (!attack.Covers(in footprint, out var at) || (tick != groundTick && attack.CoversPrior(footprint))) continue;
                        if (WardenRules.InAnyNovaCircle(world, at)) continue;
                        rosterLabelled |= 1 << (int)reaction;
                        // A non-burst attack emits the pair and then tries Conflux. For a burst, a
                        // successful Conflux suppresses the pair.
                        if (!attack.Burst || !LabelConflux(world, attack, ground, reaction, at, ref rosterLabelled, true))
                        {
                            world.Emit(new SimEvent(SimEventType.Reaction, attack.SourceKey, at, ground.Id, default,
                                attack.Element, reaction, AbilityId.None, StatusKind.None, ground.Element, true,
                                DamageGroup.Direct, -2, default, false, default, AiAttack.None), null, null);
                            // Ground labels carry no Hazard, only the footprint.
                            if (attack.Burst) world.AddBurstLabel(new BurstLabel
                            {
                                Tick = tick, Attack = attack, Footprint = footprint, Reaction = reaction,
                            });
                            else LabelConflux(world, attack, ground, reaction, at, ref rosterLabelled);
                        }
                    }
                    // A Frost attack cannot react with Frost, so this pass is skipped for it.
                    if (attack.Element != Element.Frost)
                    {
                        var reaction = ReactionRules.For(attack.Element, Element.Frost);
                        // Here continue moves to the next declaration of the swing, because the
                        // Frost pass is the last step for this attack.
                        if ((rosterLabelled & (1 << (int)reaction)) != 0) continue;
                        if (!AttackFirstOverFrost(world, attack, out var at)) continue;
                        rosterLabelled |= 1 << (int)reaction;
                        if (attack.Burst && LabelConflux(world, attack, Partner.Frost, reaction, at, ref rosterLabelled, true)) continue;
                        world.Emit(new SimEvent(SimEventType.Reaction, attack.SourceKey, at, 0, default,
                            attack.Element, reaction, AbilityId.None, StatusKind.None, Element.Frost, true,
                            DamageGroup.Direct, -2, default, false, default, AiAttack.None), null, null);
                        // A burst labels each Frost patch it covers, up to FrostBurst's cap,
                        // rather than a single point.
                        if (attack.Burst) FrostBurst(world, attack, reaction);
                        else LabelConflux(world, attack, Partner.Frost, reaction, at, ref rosterLabelled);
                    }
                }
            }
        }

        // where the attack first meets Frost: the boss's patches, then the chilled cells of the room.
        // Fails when the attack's prior shape already covered Frost, unless ignorePrior is set
        internal static bool AttackFirstOverFrost(SimWorld world, in EnemyAttackDecl attack, out Vec2 at,
                                                  bool ignorePrior = false)
        {
            // Patches are checked first, then chilled cells. The first covered point wins, and any
            // prior-shape coverage outside a nova circle fails the whole query.
            at = default;
            bool found = false;
            // The boss, its Lich data or the patch list may each be null, and in that case only
            // the chilled cells are tested.
            var patches = world.Boss?.Lich?.Frost;
            if (patches != null) for (int i = 0; i < patches.Count; i++)
            {
                var patch = patches[i];
                // A patch covered by the prior shape returns false at once, even if an earlier
                // patch already supplied a point.
                if (!ignorePrior
                    && LichFrost.Covered(in patch, attack, true, out var prior)
                    && !WardenRules.InAnyNovaCircle(world, prior)) return false;
                // Only the first covered point is kept, but later patches are still scanned so
                // that prior coverage can veto.
                if (!found && LichFrost.Covered(in patch, attack, false, out var point)
                    && !WardenRules.InAnyNovaCircle(world, point))
                { found = true; at = point; }
            }
            var chilled = world.Run?.Frost;
            var grid = world.Run?.Layout?.Grid;
            // The chilled flags are used only when there is at least one flag per grid cell.
            // Otherwise the patch result stands.
            if (chilled == null || grid == null || chilled.Count < grid.Columns * grid.Rows) return found;
            // test only the chilled cells within reach of the attack's shape
            var pad = attack.Shape.Radius + RoomGrid.CellSize;
            // The scan box is the shape's bounding box grown by radius plus one cell and clamped
            // to the grid. For example, with radius 1 and a cell size of 4, a shape from x=10 to
            // x=30 tests the columns spanning x 5 to 35.
            int c0 = SimMath.Max(0, grid.ColumnOf(SimMath.Min(attack.Shape.A.X, attack.Shape.B.X) - pad));
            int c1 = SimMath.Min(grid.Columns - 1, grid.ColumnOf(SimMath.Max(attack.Shape.A.X, attack.Shape.B.X) + pad));
            int r0 = SimMath.Max(0, grid.RowOf(SimMath.Min(attack.Shape.A.Y, attack.Shape.B.Y) - pad));
            int r1 = SimMath.Min(grid.Rows - 1, grid.RowOf(SimMath.Max(attack.Shape.A.Y, attack.Shape.B.Y) + pad));
            for (int row = r0; row <= r1; row++) for (int col = c0; col <= c1; col++)
            {
                // The flags are row-major, so cell (col,row) sits at row * Columns + col.
                if (!chilled[row * grid.Columns + col]) continue;
                // Each chilled cell is tested as a circle of half a cell's size at the cell
                // centre.
                var body = Capsule.Circle(grid.Centre(col, row), RoomGrid.CellSize * SimScalar.Half);
                if (WardenRules.InAnyNovaCircle(world, body.A)) continue;
                if (!ignorePrior && attack.CoversPrior(in body)) return false;
                // The cell's body point is recorded, not the covered position. Without a prior
                // shape to veto, the first hit can return at once; otherwise the scan goes on to
                // check prior coverage.
                if (!found && attack.Covers(in body, out var position)) { found = true; at = body.A; if (!attack.HasPrior || ignorePrior) return true; }
            }
            return found;
        }

        // labels each Frost patch the attack covers (and, given a third shape, that also touches it)
        private static bool FrostBurst(SimWorld world, in EnemyAttackDecl attack, ReactedState reaction,
                                       Capsule? third = null)
        {
            var patches = world.Boss?.Lich?.Frost;
            if (patches == null) return false;
            // At most eight patches are labelled per call.
            const int Cap = 8;
            int found = 0;
            for (int i = 0; i < patches.Count && found < Cap; i++)
            {
                var patch = patches[i];
                if (!LichFrost.Covered(in patch, attack, false, out var point)) continue;
                // When a third shape is given, a patch must also touch it. The touch point
                // overwrites point but is not used.
                if (third is { } three && !LichFrost.Touches(in patch, in three, out point)) continue;
                world.AddBurstLabel(new BurstLabel
                {
                    Tick = world.Tick, Attack = attack, Footprint = LichFrost.Footprint(in patch),
                    Reaction = reaction, Frost = patch, HasThird = third.HasValue,
                    Third = third ?? default,
                });
                found++;
            }
            // Returns true when at least one patch was labelled; callers treat that as the Conflux
            // or burst having been paid.
            return found > 0;
        }

        private static bool LabelConflux(SimWorld world, in EnemyAttackDecl attack, in Partner first,
                                         ReactedState pair, Vec2 at, ref int labelled, bool replacesPair = false,
                                         bool strikePairOnly = false)
        {
            // Missing gives the element that would complete the pair into a Conflux. A null
            // result, or a Conflux already on the roster, ends the attempt with false.
            var assignment = ReactionRules.Missing(pair);
            if (assignment is null || (labelled & (1 << (int)ReactedState.Conflux)) != 0) return false;
            // attack.Burst is passed as oneShots, so a non-burst attack accepts only non-burst
            // attacks and ticking hazards as its third.
            if (!ThirdTouchingBoth(world, Partner.Of(in attack), in first, assignment.Value, attack.Burst, true, attack.SourceKey,
                                   out var raw, out int thirdId, out var third)) return false;
            // The Conflux point is halfway between the pair point and the third source's point.
            var position = (at + raw) * SimScalar.Half;
            if (WardenRules.InAnyNovaCircle(world, position)) return false;
            labelled |= 1 << (int)ReactedState.Conflux;
            // With replacesPair, the pair bit is struck so later passes skip it. Without
            // strikePairOnly, the attack's reaction with the third element is struck too: for
            // attack X, partner Y and third Z, both the X+Y and the X+Z bits are set.
            if (replacesPair) labelled |= strikePairOnly ? 1 << (int)pair
                : (1 << (int)pair | 1 << (int)ReactionRules.For(attack.Element, assignment.Value));
            world.Emit(new SimEvent(SimEventType.Reaction, attack.SourceKey, position, first.Id, default,
                attack.Element, ReactedState.Conflux, AbilityId.None, StatusKind.None, first.Element, true,
                DamageGroup.Direct, -2, default, false, default, AiAttack.None), null, null);
            // a burst, or a pair with a non-ticking hazard, labels the Frost patches the triple meets
            bool paysNow = attack.Burst
                || (first.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(first.Hazard.Kind))
                || (third.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(third.Hazard.Kind));
            // When Frost is one of the three, the patches touched by the other partner's shape get
            // Conflux labels, and success ends the call.
            if (paysNow && (first.Kind == PartnerKind.Frost || third.Kind == PartnerKind.Frost))
            {
                var other = first.Kind == PartnerKind.Frost ? third : first;
                if (FrostBurst(world, attack, ReactedState.Conflux, Partners.ShapeOf(in other, world.Tick)))
                    return true;
            }
            // crossFrost decides whether a Frost-partner Conflux also labels the third source:
            // with Frost as the partner it holds for a burst or a non-ticking hazard third, and
            // otherwise for a burst meeting another attack.
            bool crossFrost = first.Kind == PartnerKind.Frost
                ? (attack.Burst || (third.Kind == PartnerKind.Hazard && !HazardSystem.Ticks(third.Hazard.Kind)))
                : (first.Kind == PartnerKind.EnemyAttack && attack.Burst);
            if (first.Kind == PartnerKind.Frost)
            {
                // with Frost as the pair partner the label sits on the third source
                if (crossFrost && third.Kind != PartnerKind.Frost)
                    world.AddBurstLabel(new BurstLabel
                    {
                        Tick = world.Tick, Attack = attack,
                        Hazard = third.Kind == PartnerKind.Hazard ? third.Hazard : null,
                        Footprint = Partners.ShapeOf(in third, world.Tick),
                        Reaction = ReactedState.Conflux,
                    });
                // With Frost as the partner the call reports success even when no label was added,
                // because the event has already been emitted.
                return true;
            }
            // A burst meeting another attack labels that attack's shape, with the third drawn
            // alongside it.
            if (first.Kind == PartnerKind.EnemyAttack && attack.Burst)
            {
                world.AddBurstLabel(new BurstLabel
                {
                    Tick = world.Tick, Attack = attack,
                    Footprint = Partners.ShapeOf(in first, world.Tick), Reaction = ReactedState.Conflux,
                    // a Frost third carries no shape of its own to draw
                    HasThird = third.Kind != PartnerKind.Frost,
                    Third = Partners.ShapeOf(in third, world.Tick),
                });
                return true;
            }
            // A hazard partner gets a label only for a burst or a non-ticking hazard, matching the
            // pay-in-label rule above.
            if (first.Kind == PartnerKind.Hazard && (attack.Burst || !HazardSystem.Ticks(first.Hazard.Kind)))
            {
                bool thirdFrost = third.Kind == PartnerKind.Frost;
                world.AddBurstLabel(new BurstLabel
                {
                    Tick = world.Tick, Attack = attack, Hazard = first.Hazard,
                    Footprint = Partners.ShapeOf(in first, world.Tick), Reaction = ReactedState.Conflux,
                    HasThird = !thirdFrost,
                    Third = thirdFrost ? default : Partners.ShapeOf(in third, world.Tick),
                });
            }
            // The remaining cases, such as a ticking hazard under a non-burst attack or a ground
            // partner, report success after the event alone.
            return true;
        }

        internal static bool ThirdTouchingBoth(SimWorld world, in Partner x, in Partner y, Element element,
                                               bool oneShots, bool attacks, int selfKey,
                                               out Vec2 at, out int thirdId, out Partner thirdPartner)
        {
            // Sources are searched as attacks, then hazards, then ground, then Frost, and the
            // first one touching both partners wins. The Frost default means that case returns
            // thirdId 0.
            at = default; thirdId = 0; thirdPartner = Partner.Frost; int tick = world.Tick;
            for (int i = 0; attacks && i < world.EnemyAttackDecls.Count; i++)
            {
                var attack = world.EnemyAttackDecls[i];
                // a source must not reuse itself as the third
                if (attack.Element != element || attack.SourceKey == selfKey || (attack.Burst && !oneShots)) continue;
                var third = Partner.Of(in attack);
                if (!Overlap(world, in x, in third) || !Overlap(world, in y, in third)) continue;
                at = (attack.Shape.A + attack.Shape.B) * SimScalar.Half;
                thirdId = attack.SourceKey; thirdPartner = third;
                return true;
            }
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                var h = world.Hazards[i];
                // A hazard third must match the element, be live, tick unless one-shots are
                // allowed, and be neither of the two partners.
                if (HazardSystem.ElementOf(h.Kind) != element || !Partners.Live(h, tick) || (!oneShots && !HazardSystem.Ticks(h.Kind))
                    || (x.Kind == PartnerKind.Hazard && x.Hazard == h) || (y.Kind == PartnerKind.Hazard && y.Hazard == h)) continue;
                var partner = Partner.Of(h);
                if (!Overlap(world, in x, in partner) || !Overlap(world, in y, in partner)) continue;
                var f = Partners.ShapeOf(in partner, tick);
                at = (f.A + f.B) * SimScalar.Half;
                thirdId = h.Id;
                thirdPartner = partner;
                return true;
            }
            for (int i = 0, count = Partners.GroundCount(world); i < count; i++)
            {
                // A ground third must match the element and must not be the acting source or
                // either partner.
                if (!Partners.GroundAt(world, i, out var ground) || ground.Element != element
                    || ground.Id == selfKey || ground.Id == x.Id || ground.Id == y.Id
                    || !Overlap(world, in x, in ground) || !Overlap(world, in y, in ground)) continue;
                var body = Partners.ShapeOf(in ground, tick);
                at = (body.A + body.B) * SimScalar.Half;
                thirdId = ground.Id;
                thirdPartner = ground;
                return true;
            }
            // Frost is not enumerated above; it is the third when it touches both partners
            if (element == Element.Frost && x.Kind != PartnerKind.Frost && y.Kind != PartnerKind.Frost
                && Overlap(world, in x, Partner.Frost) && Overlap(world, in y, Partner.Frost))
            {
                // Frost has no single shape here, so the point is the midpoint of x's shape.
                var body = Partners.ShapeOf(in x, tick);
                at = (body.A + body.B) * SimScalar.Half;
                return true;
            }
            return false;
        }

        internal static bool Overlap(SimWorld world, in Partner x, in Partner y)
        {
            // The Frost case is made symmetric by swapping the arguments, and Frost never overlaps
            // Frost.
            if (x.Kind == PartnerKind.Frost) return y.Kind != PartnerKind.Frost && Overlap(world, in y, in x);
            if (y.Kind == PartnerKind.Frost)
                return x.Kind == PartnerKind.EnemyAttack
                    ? AttackFirstOverFrost(world, x.Attack, out _, true)
                    : Partners.Touches(world, Partner.Frost, Partners.ShapeOf(in x, world.Tick), out _);
            // When either side is an attack, the overlap test is whether that attack covers the
            // other side's shape.
            if (x.Kind == PartnerKind.EnemyAttack) return x.Attack.Covers(Partners.ShapeOf(in y, world.Tick), out _);
            if (y.Kind == PartnerKind.EnemyAttack) return y.Attack.Covers(Partners.ShapeOf(in x, world.Tick), out _);
            return Partners.Touches(world, in x, Partners.ShapeOf(in y, world.Tick), out _);
        }

        private static Partner BurstPartner(SimWorld world, int sourceKey, Element element, in Capsule body,
                                            out bool declared)
        {
            declared = false;
            var attacks = world.EnemyAttackDecls;
            // This only asks whether any burst was declared under this key, and declared tells
            // Reaction whether to fall back to the ordinary partner search.
            for (int i = 0; i < attacks.Count; i++)
                if (attacks[i].SourceKey == sourceKey && attacks[i].Burst) { declared = true; break; }
            if (!declared) return Partner.None;
            // The first burst of this key and element that covers the body, and that finds a
            // partner, supplies the result.
            for (int i = 0; i < attacks.Count; i++)
            {
                var burst = attacks[i];
                if (burst.SourceKey != sourceKey || !burst.Burst || burst.Element != element
                    || !burst.Covers(in body, out _)) continue;
                var partner = PartnerOfBurstDecl(world, in burst, element, in body);
                if (!partner.IsNone) return partner;
            }
            return Partner.None;
        }

        // the partner a burst meets: another element's attack, a live hazard, a ground partner or Frost
        // that overlaps the burst and touches the body
        private static Partner PartnerOfBurstDecl(SimWorld world, in EnemyAttackDecl burst, Element element,
                                                  in Capsule body)
        {
            // A partner must overlap the burst and also touch the body. Candidates are searched as
            // other-element attacks, live hazards, ground and then Frost.
            var subject = Partner.Of(in burst);
            var attacks = world.EnemyAttackDecls;
            for (int i = 0; i < attacks.Count; i++)
            {
                var attack = attacks[i];
                // The burst's own source is skipped, as are attacks of the burst's element or of
                // no element.
                if (attack.SourceKey == burst.SourceKey || attack.Element == element || attack.Element == Element.None) continue;
                var partner = Partner.Of(in attack);
                if (Overlap(world, subject, in partner) && Partners.Touches(world, in partner, body, out _)) return partner;
            }
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                var h = world.Hazards[i];
                var element2 = HazardSystem.ElementOf(h.Kind);
                // A hazard with the burst's own key is excluded, as are dead, element-less and
                // same-element hazards.
                if (h.Id == burst.SourceKey || !Partners.Live(h, world.Tick) || element2 == Element.None || element2 == element) continue;
                var partner = Partner.Of(h);
                if (Overlap(world, subject, in partner) && Partners.Touches(world, in partner, body, out _)) return partner;
            }
            for (int i = 0, count = Partners.GroundCount(world); i < count; i++)
            {
                if (!Partners.GroundAt(world, i, out var ground) || ground.Id == burst.SourceKey || ground.Element == element) continue;
                if (Overlap(world, subject, in ground) && Partners.Touches(world, in ground, body, out _)) return ground;
            }
            if (element != Element.Frost && Overlap(world, subject, Partner.Frost) && Partners.Touches(world, Partner.Frost, body, out _)) return Partner.Frost;
            return Partner.None;
        }

        private static void ResolveOne(SimWorld world, in PendingHit h)
        {
            if (h.TargetEffigy != null)
            {
                // a hit on the Effigy resolves with no reaction window
                EffigySystem.HitFromArea(world, h.TargetEffigy, h.Amount, h.Element, h.Ticking, h.SourceKey, h.Whole,
                                         h.Side, h.Shape);
                return;
            }
            var v = h.Target;
            // A tagged hit settles with its preset tag, and any other hit goes through the
            // player's reaction window. The shove or pull runs only when that call returns true.
            if (h.Tagged ? HazardReactions.HitResolved(world, v, h.Amount, h.SourceId, DamageGroup.Direct, h.Element, h.Tag,
                    default, default, false, default, h.Cause)
                : HazardReactions.HitPlayerWindow(world, v, h.Amount, h.SourceId, DamageGroup.Direct, h.Element,
                    h.Ticking, h.Whole, h.SourceKey, h.Side, h.Shape, h.Cause))
                Continue(world, v, h);
        }

        // the reaction an element meets at a body: none, a pair with the first partner, or Conflux
        // when a second partner of another element is there too
        internal static (ReactedState Reaction, SimScalar Value, SimScalar Value2) Reaction(
            SimWorld world, PartnerSide side, Element element, AttackShape shape, bool ticking, int selfId,
            in Capsule body)
        {
            // no reaction forms inside a nova circle
            if (element == Element.None || WardenRules.InAnyNovaCircle(world, body.A))
                return (ReactedState.None, SimScalar.Zero, SimScalar.Zero);
            // a is the first partner found.
            bool burst = shape == AttackShape.Burst; Partner a;
            // an enemy burst meets the partner beneath its own declared body
            if (side == PartnerSide.Enemy && burst)
            {
                // When a burst was declared under selfId but met nothing, a stays None and the
                // reaction is None. The general search is used only when no burst was declared.
                a = BurstPartner(world, selfId, element, body, out bool declared);
                if (!declared)
                    a = Partners.First(world, side, element, body, null, burst, selfId);
            }
            else a = Partners.First(world, side, element, body, null, burst, selfId);
            if (a.IsNone) return (ReactedState.None, SimScalar.Zero, SimScalar.Zero);
            // The second search is given a's element; finding a second partner turns the pair into
            // a Conflux.
            var b = Partners.First(world, side, element, body, a.Element, burst, selfId);
            var va = PartnerValue(world, in a, ticking);
            // A pair reports only the first partner's value, and Value2 is zero.
            if (b.IsNone) return (ReactionRules.For(element, a.Element), va, SimScalar.Zero);
            return (ReactedState.Conflux, va, PartnerValue(world, in b, ticking));
        }

        /// <summary>
        /// Ticking hits take value only from hazard damage, so non-hazard partners give zero.
        /// One-shot hits use the partner's hit value.
        /// </summary>
        internal static SimScalar PartnerValue(SimWorld world, in Partner p, bool ticking)
            => ticking ? (p.Kind == PartnerKind.Hazard ? p.Hazard.Damage : SimScalar.Zero)
                       : Partners.HitValue(world, in p);

        private static void Continue(SimWorld world, PlayerState player, in PendingHit h)
        {
            // Nothing is applied when no follow-up is set or the player is immune under revive
            // rules.
            if (h.Then == HitThen.None || ReviveRules.Immune(world, player)) return;
            if (h.Then == HitThen.Shove)
            {
                var dir = player.Position - h.ThenFrom;
                // When the offset is too short to normalise, at or below the raw threshold, a
                // shove falls back to the +X direction.
                dir = dir.LengthSquared > SimScalar.FromRaw(42L) ? dir.Normalized() : new Vec2(SimScalar.One, SimScalar.Zero);
                // PushVelocity is replaced rather than added to, so the last shove or pull of the
                // tick wins.
                player.PushVelocity = dir * (h.ThenPush * Tuning.KnockbackDecay);
            }
            else
            {
                var pull = h.ThenFrom - player.Position;
                // A pull with too short an offset becomes a zero vector, so no pull is applied.
                pull = pull.LengthSquared > SimScalar.FromRaw(42L) ? pull.Normalized() : new Vec2(SimScalar.Zero, SimScalar.Zero);
                player.PushVelocity = pull * (h.ThenPush * Tuning.KnockbackDecay);
            }
        }
    }
}
