/*
 * Runs the boss's page-hold phase. Open spawns one Tome enemy at each book position, each with a
 * share of the boss's maximum health. TomeDamaged turns the tomes' remaining health into the
 * boss's stagger bar. Step drives the stage machine: at the end of Stand the living tomes fix the
 * number of squall waves, Gather then burns the lowest-id tome once per Gathering stage, and when
 * none is left Telegraph marks squall circles that Strike hits at the end of WindUp. After the
 * last wave, Clear resets the phase and the boss enters Recovery. Books, Tomes, SquallWaves and
 * Marks carry this progress between calls.
 */
using System;

namespace Conflux.Sim;

internal static class HoundTomes
{
    // Rejection-sampling budget for Clear.
    private const int Draws = 32;

    internal static void Open(SimWorld world, BossState state, EnemyState body)
    {
        state.Stagger = SimScalar.Zero;
        BossAi.Enter(world, state, new StateId(AiAttack.PageHold, AiStage.Stand));
        var books = state.Hound.Books;
        // Tomes keeps the starting count, and TomeDamaged divides by it to turn remaining health
        // into a fraction.
        SimScalar share = Tuning.HoundTomeShare * body.MaxHealth;
        state.Hound.Tomes = books.Count;
        for (int index = 0; index < books.Count; index++)
        {
            EnemyState tome = world.SpawnEnemy(EnemyKind.Tome, books[index], EnemyModifier.None);
            tome.MaxHealth = tome.Health = share;
        }
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, body.Position,
            (int)SimEventMark.TomeCourtOpened, books.Count));
    }

    internal static void TomeDamaged(SimWorld world, EnemyState tome)
    {
        BossState? state = world.Boss;
        EnemyState? body = state is null ? null : world.FindEnemy(state.EnemyId);
        // Only a LibraryBoss reacts. The tome is found by its position among the books, so slot is
        // -1 when its position matches no book.
        if (body is null || state!.Kind != EnemyKind.LibraryBoss)
            return;
        int slot = state.Hound.Books.IndexOf(tome.Position);
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, tome.Position,
            (int)SimEventMark.TomeBroken, slot));
        if (!tome.Alive)
        {
            if (slot >= 0)
                state.Hound.Books.RemoveAt(slot);
            world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, tome.Position,
                (int)SimEventMark.TomeCourtCleared, 0));
        }
        SimScalar Full = SimScalar.FromRaw(UInt32.MaxValue + 1L);
        SimScalar Zero = SimScalar.Zero;
        if (!AnyTome(world))
        {
            // Once no tome is alive, stagger is raised through AddStagger by exactly the amount
            // still missing from Full.
            BossSystem.AddStagger(world, state, body, Full - state.Stagger);
            return;
        }
        SimScalar remaining = Zero;
        for (int index = 0; index < world.Enemies.Count; index++)
            if (world.Enemies[index].Alive && world.Enemies[index].Kind == EnemyKind.Tome)
                remaining += world.Enemies[index].Health;
        // Stagger is Full minus the fraction of tome health left. For example, 3 tomes of 100 each
        // with 150 remaining gives Full minus 0.5. It is capped one raw step below Full, so only
        // the last kill fills the bar.
        state.Stagger = SimMath.Min(Full - remaining / (Tuning.HoundTomeShare * body.MaxHealth
                                                        * state.Hound.Tomes),
            Full - SimScalar.FromRaw(1));
        state.LastFillTick = world.Tick;
    }

    internal static void Clear(SimWorld world, BossState state)
    {
        // Tomes are killed by zeroing their health rather than being removed from the enemy list.
        for (int index = 0; index < world.Enemies.Count; index++)
            if (world.Enemies[index].Alive && world.Enemies[index].Kind == EnemyKind.Tome)
                world.Enemies[index].Health = SimScalar.Zero;
        state.Hound.Books.Clear();
        state.Hound.SquallWaves = state.Hound.Tomes = 0;
        state.Marks.Clear();
    }

    private static bool AnyTome(SimWorld world) => Lowest(world) is not null;

    /// <summary>
    /// Returns the living tome with the lowest id, or null when none is alive.
    /// </summary>
    private static EnemyState? Lowest(SimWorld world)
    {
        EnemyState? lowest = null;
        for (int index = 0; index < world.Enemies.Count; index++)
            if (world.Enemies[index].Alive && world.Enemies[index].Kind == EnemyKind.Tome
                && (lowest is null || world.Enemies[index].Id < lowest.Id))
                lowest = world.Enemies[index];
        return lowest;
    }

    private static void Lock(SimWorld world, BossState state, EnemyState body)
    {
        int count = 0;
        for (int index = 0; index < world.Enemies.Count; index++)
            if (world.Enemies[index].Alive && world.Enemies[index].Kind == EnemyKind.Tome)
                ++count;
        // Every tome still alive when Stand ends adds one squall wave.
        state.Hound.SquallWaves = count;
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, body.Position,
            (int)SimEventMark.SquallLocked, count));
    }

    private static bool Burn(SimWorld world, BossState state, EnemyState body)
    {
        EnemyState? tome = Lowest(world);
        if (tome is null)
            return false;
        tome.Health = SimScalar.Zero;
        // The tome dies without passing through TomeDamaged, and its book is removed by position.
        state.Hound.Books.Remove(tome.Position);
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, tome.Position,
            (int)SimEventMark.WindLifted, 0));
        return true;
    }

    private static void Gather(SimWorld world, BossState state, EnemyState body)
    {
        // While a tome was burned, the phase re-enters Gathering, so the next due Step burns
        // another. With none left, the squall wind-up starts.
        if (Burn(world, state, body))
            BossAi.Enter(world, state, new StateId(AiAttack.PageHold, AiStage.Gathering));
        else
            Telegraph(world, state, body);
    }

    private static void MarkWave(SimWorld world, BossState state, EnemyState body)
    {
        state.Marks.Clear();
        // Living players are marked first, up to ten, so each squall wave lands on them.
        for (int index = 0; index < world.Players.Count && state.Marks.Count < 10; index++)
            if (world.Players[index].Alive)
                state.Marks.Add(world.Players[index].Position);
        SimScalar ring = Tuning.BossArenaRadius - Tuning.HoundSquallRadius;
        while (state.Marks.Count < 10)
        {
            // Rejection sampling.
            Vec2 point = state.Seat;
            int draws;
            for (draws = 0; draws < Draws; draws++)
            {
                SimScalar angle = world.Random.NextFloat() * SimMath.TwoPi;
                // The square root of a uniform draw spreads points evenly over the area of a disc
                // of radius ring, so a whole squall circle stays inside the arena.
                SimScalar radius = ring * SimMath.Sqrt(world.Random.NextFloat());
                point = state.Seat + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * radius;
                if (Clear(state, point))
                    break;
            }
            // If all Draws tries fail the spacing test, the last point drawn is used anyway.
            // Player marks are never spaced from each other.
            state.Marks.Add(point);
        }
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, body.Position,
            (int)SimEventMark.SquallWaveMarked, 0, Element.None, ReactedState.None,
            AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0,
            SimScalar.Zero, false, Vec2.Zero, AiAttack.None));
    }

    private static bool Clear(BossState state, Vec2 point)
    {
        for (int index = 0; index < state.Marks.Count; index++)
            if (Vec2.Distance(point, state.Marks[index]) < Tuning.HoundSquallSpacing)
                return false;
        return true;
    }

    private static void Strike(SimWorld world, BossState state, EnemyState body)
    {
        SimScalar hit = Tuning.HoundSquallRadius;
        // A body under several overlapping circles is hit once per circle, and the hits stop once
        // it dies.
        foreach (PlayerState player in world.Players)
            for (int danger = Touched(state, player.Position, hit + Tuning.PlayerRadius);
                danger > 0 && player.Alive; danger--)
                LibraryAttacks.Hit(world, state, body, player,
                    Tuning.HoundSquallDamage, Element.Storm, AiAttack.PageHold);
        foreach (EffigyState effigy in world.Effigies)
            for (int danger = Touched(state, effigy.Position, hit + Tuning.EffigyRadius);
                danger > 0 && effigy.Alive; danger--)
                LibraryAttacks.HitEffigy(world, state, body, effigy,
                    Tuning.HoundSquallDamage, Element.Storm);
        foreach (Vec2 mark in state.Marks)
        {
            LibraryAttacks.Declare(world, EnemyAttackDecl.Circle(body.Id, Element.Storm, mark, hit,
                Tuning.HoundSquallDamage * RunState.BossFloorMultiplier(state.Floor), true, SimScalar.Zero));
            world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, mark,
                (int)SimEventMark.SquallStruck, hit, Element.Storm, ReactedState.None,
                AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0,
                SimScalar.Zero, false, Vec2.Zero, AiAttack.None));
        }
    }

    /// <summary>
    /// Counts the marks within reach of at, inclusive of the edge.
    /// </summary>
    private static int Touched(BossState state, Vec2 at, SimScalar reach)
    {
        int count = 0;
        for (int index = 0; index < state.Marks.Count; index++)
            if (Vec2.Distance(at, state.Marks[index]) <= reach)
                ++count;
        return count;
    }

    internal static bool Step(SimWorld world, BossState state, EnemyState body)
    {
        StateId id = state.Ai.State;
        const AiAttack Held = AiAttack.PageHold;
        // Returning false outside PageHold or during Recovery lets other boss logic run. Returning
        // true while the stage timer runs holds the boss still.
        if (id.Attack != Held || id.Stage == AiStage.Recovery)
            return false;
        if (world.Tick < state.Ai.StateEndTick)
            return true;
        if (id.Stage == AiStage.Stand)
        {
            // At the end of Stand, stagger resets and the wave count is fixed before the first
            // tome burns.
            state.Stagger = SimScalar.Zero;
            Lock(world, state, body);
            Gather(world, state, body);
            return true;
        }
        if (id.Stage == AiStage.Gathering)
        {
            Gather(world, state, body);
            return true;
        }
        // Only WindUp reaches here; each wave strikes and then counts down.
        Strike(world, state, body);
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, body.Position,
            (int)SimEventMark.SquallSpent, 0));
        if (--state.Hound.SquallWaves > 0)
        {
            Telegraph(world, state, body);
            return true;
        }
        Clear(world, state);
        BossAi.Enter(world, state, new StateId(AiAttack.PageHold, AiStage.Recovery));
        // The next attack waits for the recovery to end plus a floor-based gap.
        state.NextAttackTick = state.Ai.StateEndTick + Tuning.Ticks(WardenRules.AttackGap(state.Floor));
        world.Emit(new SimEvent(SimEventType.HoundZoneMoment, body.Id, body.Position,
            (int)SimEventMark.PageHoldOver, 0));
        return true;
    }

    private static void Telegraph(SimWorld world, BossState state, EnemyState body)
    {
        // WindUp is entered before the marks are drawn, and the telegraph length is scaled by
        // floor.
        BossAi.Enter(world, state, new StateId(AiAttack.PageHold, AiStage.WindUp));
        world.Emit(new SimEvent(SimEventType.TelegraphStarted, body.Id, body.Position, 0,
            BossLadder.Scaled(Tuning.HoundSquallTell, state.Floor)));
        MarkWave(world, state, body);
    }
}
