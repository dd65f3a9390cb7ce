using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>A resolved striker attack, in its facing-local form: the effect to play, and
    /// where and how far it reaches.</summary>
    public readonly struct AttackLook
    {
        /// <summary>Which prefab reacts.</summary>
        public readonly AttackFx Fx;
        /// <summary>Centre, in sim space.</summary>
        public readonly Vec2 At;
        /// <summary>Facing, in sim space.</summary>
        public readonly Vec2 Direction;
        /// <summary>Lunge length / ring radius / capsule body radius, in sim units.</summary>
        public readonly float Reach;

        public AttackLook(AttackFx fx, Vec2 at, Vec2 direction, float reach)
        {
            Fx = fx;
            At = at;
            Direction = direction;
            Reach = reach;
        }
    }

    /// <summary>
    /// Everything one striker attack adds to its tick: the slash, the burst around it, the
    /// element tint, the rush's streak, the spit's muzzle puff.
    /// </summary>
    public static class EnemyAttackEffects
    {
        /// <summary>How far the authored slash strokes reach, in world units: the scale a
        /// shorter reach shrinks it to.</summary>
        public const float SlashAuthoredReach = 2.5f;

        /// <summary>The prefab one kind's strike reacts with.</summary>
        public static AttackFx FxFor(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Runner:
                case EnemyKind.SmallRunner:
                    return AttackFx.Streak;
                case EnemyKind.Leaper:
                    return AttackFx.LandRing;
                case EnemyKind.Bruiser:
                    return AttackFx.SlamRing;
                case EnemyKind.Shielder:
                    return AttackFx.HeavySlash;
                case EnemyKind.Charger:
                    return AttackFx.Rush;
                case EnemyKind.Spitter:
                    return AttackFx.Spit;
                default:
                    return AttackFx.None;
            }
        }

        /// <summary>What one enemy's current attack looks like: its kind's reaction, placed on
        /// the strike. Null for a missing enemy or for a kind that reacts with nothing.</summary>
        public static AttackLook? Describe(EnemyState enemy, int tick)
        {
            return enemy == null ? null : Describe(new EnemyStrike(enemy, tick));
        }

        /// <summary>
        /// Kinds that map to None drop out here, so a null result means nothing should be spawned,
        /// not an error.
        /// </summary>
        private static AttackLook? Describe(in EnemyStrike strike)
        {
            AttackFx fx = FxFor(strike.Kind);
            if (fx == AttackFx.None)
            {
                return null;
            }

            Capsule shape = strike.Shape;
            Vec2 direction = strike.Direction;
            switch (fx)
            {
                case AttackFx.Streak:
                case AttackFx.Rush:
                    // Streak and rush reach is the capsule's spine length plus a fixed multiple of
                    // its radius, so it covers the whole swept capsule rather than just its centre
                    // line.
                    float reach = (float)((shape.B - shape.A).Length + shape.Radius * SimScalar.Two);
                    return new AttackLook(fx, strike.Origin, direction, reach);
                case AttackFx.LandRing:
                case AttackFx.SlamRing:
                    // The ground rings sit at the centre, not out along the lunge.
                    return new AttackLook(fx, shape.A, direction, (float)shape.Radius);
                case AttackFx.Slash:
                case AttackFx.HeavySlash:
                    return new AttackLook(fx, strike.Origin, direction, (float)shape.Radius);
                default:
                    // The spit's point rides in front of its body.
                    return new AttackLook(fx, strike.Origin + direction * strike.BodyRadius, direction, (float)shape.Radius);
            }
        }

        /// <summary>
        /// Spawns one kind's apparatus facing its strike and returns the spawned objects.
        /// <paramref name="find"/> resolves an enemy id when the apparatus follows its striker.
        /// </summary>
        public static List<GameObject> Play(EffectLibrary library, EnemyState enemy, int tick,
            Func<int, EnemyState> find = null, Func<int, Vec2, Vec2> drawnAt = null,
            Vector3? castOrigin = null, AttackPuffPool puffs = null, AttackOneShotPool streaks = null,
            AttackOneShotPool heavySlashes = null, AttackOneShotPool shieldSparks = null,
            AttackOneShotPool slamRings = null, AttackOneShotPool slamDust = null,
            ViewPool<RushTrail> rushTrails = null, EnemyStrike? confirmed = null)
        {
            var made = new List<GameObject>();
            // A confirmed strike wins over the enemy's live state, so effects follow what the sim
            // confirmed even if the enemy has since moved on.
            AttackLook? attack = confirmed.HasValue ? Describe(confirmed.Value) : Describe(enemy, tick);
            // The library is checked after Describe, so a missing library still returns an empty
            // list and never null.
            if (library == null || !attack.HasValue)
            {
                return made;
            }

            AttackLook look = attack.Value;
            switch (look.Fx)
            {
                case AttackFx.Streak:
                    // A shorter lunge renders as a shorter streak and a longer one stretches it.
                    if (streaks != null && library.AttackStreak != null)
                    {
                        var spawned = streaks.Play(SimSpace.ToWorld(look.At, 0.04f),
                            Rotation(look.Direction),
                            new Vector3(1f, 1f, look.Reach / (float)Tuning.LungeLength));
                        made.Add(spawned.gameObject);
                    }
                    else
                    {
                        // Without a pool or streak prefab, this falls back to a plain spawn
                        // stretched the same way; Spawn itself returns early when the prefab is
                        // null.
                        Spawn(made, library.AttackStreak, look, 1f, lengthScale: look.Reach / (float)Tuning.LungeLength);
                    }
                    break;
                case AttackFx.LandRing:
                    // Both rings scale by reach over Tuning.SlamRadius, so a ring of SlamRadius
                    // plays at authored size.
                    Spawn(made, library.AttackRing, look, look.Reach / (float)Tuning.SlamRadius, pool: slamRings);
                    break;
                case AttackFx.SlamRing:
                    Spawn(made, library.AttackRing, look, look.Reach / (float)Tuning.SlamRadius, pool: slamRings);
                    Spawn(made, library.AttackKickUp, look, look.Reach / (float)Tuning.SlamRadius, pool: slamDust);
                    break;
                case AttackFx.Slash:
                    Spawn(made, library.AttackSlash, look, look.Reach / SlashAuthoredReach);
                    break;
                case AttackFx.HeavySlash:
                    // One crossing slash with the strike's element's tint, and the shield spark.
                    Element element = confirmed.HasValue ? confirmed.Value.Element : enemy.ElementalAffinity;
                    // Element.None passes a null tint, and BashColour then only restores the
                    // prefab's own colours.
                    Color? tint = element == Element.None ? (Color?)null : ElementPalette.Deepened(ElementPalette.For(element));
                    BashColour(Spawn(made, library.AttackSlashHeavy, look, look.Reach / SlashAuthoredReach, pool: heavySlashes), library.AttackSlashHeavy, tint);
                    // The spark sits a fixed distance in front of the centre, set by the shield
                    // radius, and is never scaled by reach.
                    BashColour(Spawn(made, library.AttackShieldSpark, look, 1f, EnemyLook.ShieldRadius * 1.45f, pool: shieldSparks), library.AttackShieldSpark, tint);
                    break;
                case AttackFx.Rush:
                    // The ground streak it cuts behind itself, following it down the strike.
                    if (library.AttackRushTrail != null && enemy != null)
                    {
                        RushTrail trail = rushTrails != null ? rushTrails.Take() : UnityEngine.Object.Instantiate(library.AttackRushTrail);
                        // The last argument tells the trail whether it came from the pool, so it
                        // can be handed back rather than destroyed.
                        trail.Follow(enemy, find, drawnAt, rushTrails != null);
                        made.Add(trail.gameObject);
                    }
                    break;
                case AttackFx.Spit:
                    if (puffs != null && library.AttackMuzzlePuff != null)
                    {
                        // An explicit cast origin overrides the sim point, placing the puff where
                        // the spit visibly leaves.
                        Vector3 point = castOrigin ?? SimSpace.ToWorld(look.At, 1f);
                        made.Add(puffs.Play(point, Rotation(look.Direction)).gameObject);
                    }
                    else
                    {
                        Spawn(made, library.AttackMuzzlePuff, look, 1f, position: castOrigin ?? SimSpace.ToWorld(look.At, 1f));
                    }
                    break;
            }
            return made;
        }

        /// <summary>
        /// The rush's crash: a skid mark left where it stopped, facing along its run.
        /// </summary>
        public static GameObject PlaySkid(EffectLibrary library, EnemyState enemy, Vec2 at)
        {
            if (library == null || library.AttackSkid == null || enemy == null)
            {
                return null;
            }

            // The run's direction, falling back to the attack's facing when the run is empty.
            Vec2 run = enemy.AttackPoint - enemy.AttackOrigin;
            // A zero-length run has no direction to normalise, so the attack's own facing is used
            // instead.
            Vec2 direction = run.LengthSquared > SimScalar.Zero ? run.Normalized() : enemy.AttackDirection;
            return UnityEngine.Object.Instantiate(library.AttackSkid, SimSpace.ToWorld(at, 0.04f),
                Rotation(direction)).gameObject;
        }

        /// <summary>The element tint on a spawned burst: restores the prefab's own start colour
        /// and fade, then applies the tint over them when there is one.</summary>
        private static void BashColour(OneShotEffect effect, OneShotEffect prefab, Color? tint)
        {
            if (effect == null || prefab == null)
            {
                return;
            }

            // Instance and prefab children are paired by index, which assumes both hold the same
            // particle systems in the same order.
            ParticleSystem[] source = prefab.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem[] instances = effect.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < instances.Length; i++)
            {
                ParticleSystem instance = instances[i];
                ParticleSystem.MainModule main = instance.main;
                ParticleSystem.MainModule original = source[i].main;
                // Clearing first drops particles left over from earlier use, so a reused burst
                // never shows the old tint.
                instance.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                // The prefab's colours are restored on every call, so a tint applied to a pooled
                // instance before does not carry over to an untinted strike.
                main.startColor = original.startColor;
                ParticleSystem.ColorOverLifetimeModule fade = instance.colorOverLifetime;
                ParticleSystem.ColorOverLifetimeModule baked = source[i].colorOverLifetime;
                fade.enabled = baked.enabled;
                fade.color = baked.color;
                if (tint.HasValue)
                {
                    // The element hue over the prefab's own start alpha.
                    Color element = tint.Value;
                    // The prefab's start alpha is kept, so tinting changes hue only and leaves
                    // transparency as authored.
                    element.a = original.startColor.color.a;
                    main.startColor = element;
                    if (baked.enabled)
                    {
                        // Keep the baked fade's alpha, with white colour keys so the tint shows.
                        Gradient keys = new Gradient();
                        keys.SetKeys(
                            new[]
                            {
                                new GradientColorKey(Color.white, 0f),
                                new GradientColorKey(Color.white, 1f),
                            },
                            baked.color.gradient.alphaKeys);
                        fade.color = keys;
                    }
                }
                // The Stop above halts every system, so the ones meant to play on awake are
                // restarted here; inactive ones are left stopped.
                if (instance.gameObject.activeInHierarchy && main.playOnAwake)
                {
                    instance.Play(false);
                }
            }
        }

        /// <summary>Spawns the prefab aimed along the strike, pushed forward by
        /// <paramref name="edge"/>; a positive <paramref name="lengthScale"/> stretches it
        /// along its length instead of scaling it evenly. Reports the spawned instance.</summary>
        private static OneShotEffect Spawn(List<GameObject> made, OneShotEffect prefab, AttackLook look, float scale, float edge = 0f, float lengthScale = 0f, Vector3? position = null, AttackOneShotPool pool = null)
        {
            if (prefab == null)
            {
                return null;
            }

            // The edge is converted into sim units and pushed along the facing, so an edge of zero
            // places the effect at the strike's centre.
            Vec2 anchor = look.At + look.Direction * SimScalar.FromSingle(edge);
            // A positive lengthScale wins over the even scale, and the scale argument is then
            // ignored.
            Vector3 size = lengthScale > 0f ? new Vector3(1f, 1f, lengthScale) : Vector3.one * scale;
            OneShotEffect effect = pool == null
                ? UnityEngine.Object.Instantiate(prefab, position ?? SimSpace.ToWorld(anchor, 0.04f), Rotation(look.Direction))
                : pool.Play(position ?? SimSpace.ToWorld(anchor, 0.04f), Rotation(look.Direction), size);
            // Pooled effects get their size through Play; only fresh instances need their scale
            // set here.
            if (pool == null)
            {
                effect.transform.localScale = size;
            }
            made.Add(effect.gameObject);
            return effect;
        }

        private static Quaternion Rotation(Vec2 direction)
        {
            // A zero direction cannot drive LookRotation, so it falls back to the identity
            // rotation.
            return direction.LengthSquared == SimScalar.Zero
                ? Quaternion.identity
                : Quaternion.LookRotation(SimSpace.ToWorld(direction, 0f));
        }
    }
}
