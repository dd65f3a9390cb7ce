/*
 * Runs enemy support actions: choosing heal recipients, launching delayed heal and bombardment
 * deliveries, and timed elemental buffs that change attack, damage taken and speed. PrepareHeal
 * stores up to three recipient ids on the mender, and ReleaseHeal later queues one heal delivery
 * for each id that is still eligible. Add stamps every delivery with an id and its release and
 * arrival ticks. Step resolves deliveries once their arrival tick is reached. Buff end ticks are
 * state shared with CommitAttack, GuardDamage and MoveSpeed, and the empower and guard buffs are
 * used up on first use.
 */
namespace Conflux.Sim;

public static class EnemySupportSystem {
  public static readonly SimScalar BlastRadius = SimScalar.FromRaw(8_589_934_592);
  public const int HealFlightTicks = 18;
  public const int BombFlightTicks = 24;
  public const int BoonTicks = 240;
  public const int HasteTicks = 120;

  /// <summary>
  /// The null check also lets callers pass a FindEnemy result straight in, so targets that were not
  /// found are skipped.
  /// </summary>
  private static bool Eligible(EnemyState e, int healerId) =>
    e != null && e.Id != healerId && e.Targetable && !e.IsBoss && e.Kind != EnemyKind.Dummy && !EnemyKinds.IsFixture(e.Kind);

  /// <summary>
  /// Picks the nearest wounded eligible enemy by squared distance, with ties going to the lower id.
  /// If no enemy is wounded, it picks the nearest Shielder or Bruiser instead. Screens are tracked
  /// before the health filter, so full-health screens still count. It returns null when neither is
  /// found.
  /// </summary>
  internal static EnemyState ApproachTarget(SimWorld world, EnemyState mender) {
    EnemyState best = null, screen = null;
    SimScalar bestDist = SimScalar.MaxValue, screenDist = SimScalar.MaxValue;
    foreach (EnemyState e in world.Enemies) {
      if (!Eligible(e, mender.Id)) continue;
      SimScalar d = (e.Position - mender.Position).LengthSquared;
      if ((e.Kind == EnemyKind.Shielder || e.Kind == EnemyKind.Bruiser) && d < screenDist) { screen = e; screenDist = d; }
      if (e.Health >= e.MaxHealth) continue;
      if (d < bestDist || (d == bestDist && (best == null || e.Id < best.Id))) { best = e; bestDist = d; }
    }
    return best ?? screen;
  }

  public static int[] SelectRecipients(SimWorld world, EnemyState mender) {
    int[] ids = new int[3];
    int count = SelectInto(world, mender, ids);
    var outIds = new int[count];
    for (int i = 0; i < count; i++) outIds[i] = ids[i];
    return outIds;
  }

  /// <summary>
  /// Keeps at most three ids sorted by ascending health fraction, with ties broken by lower id,
  /// using an insertion sort. world.Query.Fractions is a scratch array that is overwritten here.
  /// </summary>
  private static int SelectInto(SimWorld world, EnemyState mender, int[] ids) {
    SimScalar[] frac = world.Query.Fractions;
    int n = 0; var all = world.Enemies;
    for (int i = 0; i < all.Count; i++) {
      var e = all[i];
      if (!Eligible(e, mender.Id) || e.Health >= e.MaxHealth || Vec2.Distance(e.Position, mender.Position) > (SimScalar)10) continue;
      SimScalar f = e.Health / e.MaxHealth;
      // When all three slots are full, a candidate that does not rank strictly ahead of the last
      // slot is skipped.
      if (n == 3 && f.CompareTo(frac[2]) >= 0 && (f.CompareTo(frac[2]) != 0 || e.Id >= ids[2])) continue;
      // Example: the slots hold 0.2, 0.5 and 0.8, and a new fraction of 0.4 arrives. j starts at
      // 2, and 0.5 shifts into slot 2. The loop stops at slot 1 because 0.4 ranks after 0.2,
      // leaving 0.2, 0.4, 0.5.
      int j = n == 3 ? 2 : n++;
      for (; j > 0 && !(f.CompareTo(frac[j - 1]) >= 0 && (f.CompareTo(frac[j - 1]) != 0 || e.Id >= ids[j - 1])); j--) {
        frac[j] = frac[j - 1]; ids[j] = ids[j - 1];
      }
      frac[j] = f; ids[j] = e.Id;
    }
    return n;
  }

  public static void PrepareHeal(SimWorld world, EnemyState mender) {
    int[] ids = world.Query.Recipients; int count = SelectInto(world, mender, ids);
    // Slots past count are set to 0.
    for (int i = 0; i < 3; i++) mender.HealTargets[i] = i < count ? ids[i] : 0;
  }

  public static void ReleaseHeal(SimWorld world, EnemyState mender) {
    for (int i = 0; i < 3; i++) {
      // Eligibility is checked again at release because targets may have died or changed after
      // PrepareHeal.
      EnemyState target = world.FindEnemy(mender.HealTargets[i]);
      if (!Eligible(target, mender.Id)) continue;
      Add(world, new() {
        Kind = EnemyDeliveryKind.Heal, OwnerId = mender.Id, TargetId = target.Id,
        Origin = mender.Position, Point = target.Position, Element = mender.ElementalAffinity,
        Amount = (SimScalar)25 * world.EnemyScale }, HealFlightTicks);
    }
  }

  internal static void ReleaseBombardment(SimWorld world, EnemyState enemy) => Add(world, new() {
    Kind = EnemyDeliveryKind.Bombardment, OwnerId = enemy.Id, Origin = enemy.AttackOrigin,
    Point = enemy.AttackPoint, Amount = enemy.AttackDamage * enemy.AttackMultiplier }, BombFlightTicks);

  private static void Add(SimWorld world, EnemyDeliveryState delivery, int delay) {
    // A heal released at tick 100 arrives at tick 118.
    delivery.Id = world.NextId(); delivery.ReleaseTick = world.Tick; delivery.ArrivalTick = world.Tick + delay;
    world.EnemyDeliveries.Add(delivery);
    world.Emit(new(SimEventType.EnemyDeliveryReleased, delivery.Id, delivery.Origin, delivery.TargetId));
  }

  public static void ApplyBuff(SimWorld world, EnemyState enemy, Element element) {
    switch (element) {
      case Element.Fire: enemy.EmpoweredEndTick = world.Tick + BoonTicks; break;
      case Element.Frost: enemy.GuardedEndTick = world.Tick + BoonTicks; break;
      case Element.Storm: enemy.HastenedEndTick = world.Tick + HasteTicks; break;
    }
  }

  public static SimScalar CommitAttack(SimWorld world, EnemyState enemy) {
    // The empower buff is cleared whether or not it was active. The stored multiplier then feeds
    // the Amount used by ReleaseBombardment.
    bool boosted = enemy.EmpoweredEndTick > world.Tick; enemy.EmpoweredEndTick = 0;
    return enemy.AttackMultiplier = boosted ? SimScalar.FromRaw(6_442_450_944) : SimScalar.One;
  }

  public static SimScalar GuardDamage(SimWorld world, EnemyState enemy, SimScalar amount, DamageGroup group) {
    // Only positive, non-status damage is halved, and only while the guard is active and the enemy
    // has no ward. The guard is then consumed.
    if (amount <= SimScalar.Zero || group == DamageGroup.Status || enemy.Ward > SimScalar.Zero || enemy.GuardedEndTick <= world.Tick) return amount;
    enemy.GuardedEndTick = 0; return amount / (SimScalar)2;
  }

  /// <summary>
  /// Haste keeps the larger of the current speed and the boosted catalog speed, so it never lowers
  /// speed.
  /// </summary>
  public static SimScalar MoveSpeed(SimWorld world, EnemyState enemy) => enemy.HastenedEndTick <= world.Tick ? enemy.Speed
    : SimMath.Max(enemy.Speed, EnemyCatalog.Get(enemy.Kind).Speed * SimScalar.FromRaw(5_368_709_120));

  internal static void Step(SimWorld world) {
    // Once the director is cleared, pending deliveries are dropped without arrival events.
    if (world.Director?.Cleared == true) { world.EnemyDeliveries.Clear(); return; }
    // The loop runs in reverse so RemoveAt does not skip any entries.
    for (int i = world.EnemyDeliveries.Count - 1; i >= 0; i--) {
      EnemyDeliveryState delivery = world.EnemyDeliveries[i];
      // Shield waves are stepped every tick and removed on arrival without emitting an arrival
      // event.
      if (delivery.Kind == EnemyDeliveryKind.ShieldWave) { ShieldWaveSystem.Step(world, delivery); if (world.Tick >= delivery.ArrivalTick) world.EnemyDeliveries.RemoveAt(i); continue; }
      if (world.Tick < delivery.ArrivalTick) continue;
      Vec2 impact = delivery.Point; bool live = true;
      if (delivery.Kind == EnemyDeliveryKind.Heal) {
        EnemyState target = world.FindEnemy(delivery.TargetId);
        // The heal lands at the target's current position. If the target is no longer eligible,
        // the arrival event carries an amount of zero.
        if (Eligible(target, delivery.OwnerId)) { impact = target.Position; target.Health = SimMath.Min(target.MaxHealth, target.Health + delivery.Amount); ApplyBuff(world, target, delivery.Element); }
        else live = false;
      } else {
        EnemyReactionSystem.Declare(world, EnemyAttackDecl.Circle(delivery.Id, Element.None, delivery.Point, BlastRadius, delivery.Amount, true));
        foreach (PlayerState p in world.Players) {
          // The blast reach is widened by the player's radius, and by the effigy radius for
          // effigies below.
          if (!p.Alive || Vec2.Distance(p.Position, delivery.Point) > BlastRadius + Tuning.PlayerRadius) continue;
          EnemyReactionSystem.Hit(world, p, delivery.Amount, delivery.OwnerId, Element.None, AttackShape.Burst, delivery.Id);
        }
        foreach (EffigyState effigy in world.Effigies) {
          if (!effigy.Alive || Vec2.Distance(effigy.Position, delivery.Point) > BlastRadius + Tuning.EffigyRadius) continue;
          EnemyReactionSystem.HitEffigy(world, effigy, delivery.Amount, Element.None, AttackShape.Burst, delivery.Id);
        }
      }
      world.Emit(new(SimEventType.EnemyDeliveryArrived, delivery.Id, impact, delivery.TargetId, live ? delivery.Amount : SimScalar.Zero, delivery.Element));
      world.EnemyDeliveries.RemoveAt(i);
    }
  }
}
