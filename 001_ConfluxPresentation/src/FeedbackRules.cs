using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Pure feedback rules. The game core still emits the same SimEvents;
    /// these helpers keep the renderer-side consequences deterministic and testable.
    /// </summary>
    public static class FeedbackRules
    {
        public const float EnemyFlashSeconds = 0.08f;
        public const float BossFlareSeconds = 0.18f;
        public const float PlayerFlashSeconds = 0.1f;
        public const float StatusFlickerPeak = 0.28f;
        public const float StatusFlickerSeconds = 0.12f;
        public static readonly Color PlayerFlashColour = new Color(1f, 0.55f, 0.5f);

        public const ShakeTier LeaperLandTier = ShakeTier.Small;
        public const ShakeTier ChargerCrashTier = ShakeTier.Medium;
        public const ShakeTier BruiserSlamTier = ShakeTier.Medium;
        public const ShakeTier StormfrontStrikeTier = ShakeTier.Small;
        public const float SmallShakeRange = 6f;

        /// <summary>How long the flash at a cast lasts.</summary>
        public const float CastFlashSeconds = 0.12f;

        /// <summary>The weapon's recoil, in its own hand. The pitch springs out fast and eases home
        /// along a smoothstep tail.</summary>
        public const float RecoilInSeconds = 0.06f;
        public const float RecoilOutSeconds = 0.18f;

        /// <summary>A sidestep through a bolt draws less trauma than being struck by it.</summary>
        public const float PassThroughScale = 0.6f;
        public const int PassThroughPerFrame = 4;

        /// <summary>Hazard marks on the floor: lifetime, hold, and how many may be placed
        /// in a single frame.</summary>
        public const float GroundMarkSeconds = 2f;
        public const float GroundMarkHoldSeconds = 1f;
        public const int GroundMarksPerFrame = 6;

        public const float UltimateFlashSeconds = 0.35f;

        /// <summary>The Warden's arena beats: the phase crack, the stagger and the death beat,
        /// each with its shake tier or accent length.</summary>
        public const ShakeTier WardenPhaseShake = ShakeTier.Medium;
        public const ShakeTier WardenStaggerShake = ShakeTier.Small;
        public const ShakeTier BossDeathBeatShake = ShakeTier.Medium;
        public const ShakeTier BossDeathShake = ShakeTier.Heavy;
        public const float WardenStaggerAccentSeconds = 0.4f;
        public const float WardenPhaseCrackSeconds = 1f;

        /// <summary>The Warden's emergence lens: the pull-in time, the return time, and the
        /// zoom and focus held in between.</summary>
        public const float WardenIntroIn = 0.7f;
        public const float WardenIntroOut = 0.7f;
        public const float WardenIntroZoom = 0.92f;
        public const float WardenIntroFocus = 0.55f;

        /// <summary>The Warden's death lens.</summary>
        public const float WardenDeathZoom = 0.85f;
        public const float WardenDeathFocus = 0.6f;
        public const float WardenDeathIn = 0.4f;
        public const float WardenDeathOut = 0.3f;

        /// <summary>The Forge's own, larger ceremony: a deeper zoom and a stronger focus.</summary>
        public const float ForgeIntroZoom = 0.65f;
        public const float ForgeIntroFocus = 0.95f;

        /// <summary>
        /// Dodges and blind misses come through as HitCancelled and are told apart only by a
        /// negative Owner code: -1 marks a dodge, -3 a blind miss.
        /// </summary>
        public static bool IsDashDodge(in SimEvent e) => e.Type == SimEventType.HitCancelled && e.Owner == -1;
        public static bool IsBlindMiss(in SimEvent e) => e.Type == SimEventType.HitCancelled && e.Owner == -3;

        public static bool IsStatusDamage(in SimEvent hit) =>
            (hit.Type == SimEventType.EnemyHit || hit.Type == SimEventType.PlayerHit)
            && hit.Group == DamageGroup.Status;
        public static bool BossPartFlares(in SimEvent e) => !IsStatusDamage(in e);

        public static Color StatusFlickerColour(in SimEvent hit) => ElementPalette.For(hit.Element, hit.Reaction);

        public static bool PlayerHitJolts(in SimEvent hit) =>
            hit.Type == SimEventType.PlayerHit && !IsStatusDamage(in hit) && hit.Owner != -4;

        public static Color HitFlashColour(in SimEvent hit)
        {
            if (hit.Reaction == ReactedState.None) return ElementPalette.For(hit.Element);
            return ElementPalette.For(hit.Reaction);
        }

        public static float FlashAmount(float secondsSince, float duration)
        {
            // Returns 0 for a time before the event and for a zero duration, which also avoids a
            // division by zero. The result is 1 at the event and falls linearly to 0 at the
            // duration.
            if (secondsSince < 0f || duration <= 0f) return 0f;
            return Mathf.Clamp01(1f - secondsSince / duration);
        }

        public static float BossFlare(float secondsSince, float duration) =>
            FlashAmount(secondsSince, duration) * Preferences.FlashScale;

        /// <summary>What an effect leaves behind at the point of impact. Only a bolt that
        /// expired, crashed into a wall or hit a shield earns one. A shield hit takes the
        /// shield colour; every other takes the bolt's hue.</summary>
        public static bool LeavesImpact(EffectState effect) =>
            effect != null && effect.Body == Body.Projectile
            && (effect.EndReason == EndReason.Expired
                || effect.EndReason == EndReason.Wall
                || effect.EndReason == EndReason.Blocked);

        public static Color ImpactColour(EffectState effect)
        {
            // A missing effect still gets a colour, Neutral, so callers need no null check.
            if (effect == null) return ElementPalette.Neutral;
            if (effect.EndReason == EndReason.Blocked) return EnemyLook.ShieldColour;
            return ElementPalette.For(effect.Element, effect.Reacted);
        }

        /// <summary>An enemy hit's spark colour: its element's own; an elementless hit takes its
        /// reaction's colour, or white when it has none.</summary>
        public static Color SparkColour(in SimEvent hit)
        {
            // Physical counts as having no element, so it falls through to the reaction colour and
            // then to white.
            if (hit.Element != Element.None) return ElementPalette.For(hit.Element);
            if (hit.Reaction != ReactedState.None) return ElementPalette.For(hit.Reaction);
            return Color.white;
        }

        /// <summary>The reaction's own burst, played once where it lands: only for a reaction
        /// that did not come from an area.</summary>
        public static bool PlaysReactionBurst(in SimEvent e) =>
            e.Type == SimEventType.Reaction && !e.FromArea;

        /// <summary>Whether an event is within <see cref="SmallShakeRange"/> of the player and so
        /// close enough to shake: a distant one has no business shaking you.</summary>
        public static bool SmallShakes(Vec2 origin, Vec2 player) =>
            (player - origin).LengthSquared <= SimScalar.FromRaw(154618822656L);

        /// <summary>How many sparks burst at a cast. A heavy cast is the climax and shouts,
        /// a light one is a quick, quiet affirmation.</summary>
        public static int CastSparks(CastWeight weight)
        {
            switch (weight)
            {
                case CastWeight.Heavy: return 18;
                case CastWeight.Light: return 8;
                default: return 12;
            }
        }

        /// <summary>How large the palm flash reads at a cast, in the muzzle's own scale.</summary>
        public static float CastFlashSize(CastWeight weight)
        {
            switch (weight)
            {
                case CastWeight.Heavy: return 0.9f;
                case CastWeight.Light: return 0.5f;
                default: return 0.7f;
            }
        }

        /// <summary>The weapon's recoil pitch at a cast, in degrees: a kick, never a change
        /// of the cast's outcome, and a heavier cast kicks harder.</summary>
        public static float RecoilPitchDegrees(CastWeight weight)
        {
            switch (weight)
            {
                case CastWeight.Heavy: return 11f;
                case CastWeight.Light: return 4f;
                default: return 7f;
            }
        }

        /// <summary>The recoil's pull back along the aim, in world metres.</summary>
        public static float RecoilPushMetres(CastWeight weight)
        {
            switch (weight)
            {
                case CastWeight.Heavy: return 0.10f;
                case CastWeight.Light: return 0.04f;
                default: return 0.07f;
            }
        }

        /// <summary>The recoil's current fraction of its kick, 0 at rest, 1 at the peak a
        /// cast threw it to: a quick rise, then a smoothstep settle home. The weapon's
        /// pose falls back to neutral exactly where the curve ends.</summary>
        public static float RecoilAmount(float age)
        {
            const float outSeconds = RecoilOutSeconds;
            // Zero is returned outside the [0, 0.24) second window. With the in time of 0.06 and
            // out time of 0.18, the curve rises linearly to 1 at 0.06, then follows 1 -
            // smoothstep. For example, at age 0.15, t is 0.5 and the amount is 0.5.
            if (age < 0f || age >= RecoilInSeconds + outSeconds) return 0f;
            if (age < RecoilInSeconds) return age / RecoilInSeconds;
            float t = (age - RecoilInSeconds) / outSeconds;
            // Smoothstep reaches exactly 0 at t = 1 with zero slope, so the weapon settles without
            // a visible snap.
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>A concussive hit from a bolt that is still flying: the bolt passed through
        /// its target rather than ending on it.</summary>
        public static bool PassThroughImpact(in SimEvent hit, EffectState source) =>
            hit.Type == SimEventType.EnemyHit
            && hit.Group == DamageGroup.Direct
            && source != null && source.Body == Body.Projectile
            && source.EndReason == EndReason.None;

        /// <summary>How many marks of a kind may live at once: bramble patches 16, every
        /// other kind 12.</summary>
        public static int GroundMarkCap(GroundMarkKind kind) =>
            kind == GroundMarkKind.BramblePatch ? 16 : 12;

        public static bool CanPlaceMark(int placedThisFrame, int live, GroundMarkKind kind) =>
            placedThisFrame < GroundMarksPerFrame && live < GroundMarkCap(kind);

        /// <summary>The floor shake an enemy tell's arrival earns.</summary>
        public enum ShakeTier { None = 0, Small = 1, Medium = 2, Heavy = 3 }

        /// <summary>The tier an enemy tell's arrival earns, or none. Of the telegraphs, only
        /// Strike Grace shakes at its arrival.</summary>
        public static ShakeTier PunishShake(in SimEvent e)
        {
            switch (e.Type)
            {
                case SimEventType.OffBeat:
                    // Other carries an enum value that depends on the event type, so it is cast
                    // according to Type before it is compared.
                    if ((BeatRole)e.Other != BeatRole.Punish) return ShakeTier.None;
                    return ShakeTier.Medium;
                case SimEventType.HoundZoneMoment:
                    switch ((HoundZoneMoment)e.Other)
                    {
                        case HoundZoneMoment.SquallStruck: return ShakeTier.Medium;
                        case HoundZoneMoment.WaveMarked: return ShakeTier.Small;
                        default: return ShakeTier.None;
                    }
                case SimEventType.TelegraphBegan:
                    if ((TelegraphStyle)e.Other != TelegraphStyle.StrikeGrace) return ShakeTier.None;
                    return ShakeTier.Small;
                default:
                    return ShakeTier.None;
            }
        }

        /// <summary>Where the Warden intro's hold ends, in seconds: the intro plus the boss
        /// emergence.</summary>
        public static float WardenIntroHold =>
            (float)(Tuning.WardenIntroSeconds + Tuning.BossEmergeSeconds);
        /// <summary>
        /// The intro ends one return-time after the hold. The key times in WardenIntroCue have to
        /// increase, and that holds only while the Tuning sum exceeds WardenIntroIn.
        /// </summary>
        public static float WardenIntroEnd => WardenIntroHold + WardenIntroOut;
        /// <summary>The Warden's ordinary death hold, in seconds.</summary>
        public static float WardenDeathHold => 2.4f;

        /// <summary>The Warden's emergence sampled as a lens: a pull to the intro zoom, a steady
        /// hold, then the gentle return.</summary>
        public static CameraCue.Key[] WardenIntroCue() => new[]
        {
            new CameraCue.Key(0f, 1f, 0f),
            new CameraCue.Key(WardenIntroIn, WardenIntroZoom, WardenIntroFocus),
            new CameraCue.Key(WardenIntroHold, WardenIntroZoom, WardenIntroFocus),
            new CameraCue.Key(WardenIntroEnd, 1f, 0f)
        };

        /// <summary>The Forge's emergence as one continuous lens: zoom in, hold the pose,
        /// then return.</summary>
        static readonly CameraCue.Key[] BossIntroKeys = new[]
        {
            new CameraCue.Key(0f, 1f, 0f),
            new CameraCue.Key((float)Tuning.BossZoomInSeconds, ForgeIntroZoom, ForgeIntroFocus),
            new CameraCue.Key((float)(Tuning.BossZoomInSeconds + Tuning.BossIntroPoseSeconds), ForgeIntroZoom,
                               ForgeIntroFocus),
            new CameraCue.Key((float)Tuning.BossIntroSeconds, 1f, 0f)
        };

        /// <summary>The Warden's demise sampled as a lens: pull in, hold, return.</summary>
        public static CameraCue.Key[] BossDeathCue() => new[]
        {
            new CameraCue.Key(0f, 1f, 0f),
            new CameraCue.Key(WardenDeathIn, WardenDeathZoom, WardenDeathFocus),
            new CameraCue.Key(WardenDeathHold, WardenDeathZoom, WardenDeathFocus),
            new CameraCue.Key(WardenDeathHold + WardenDeathOut, 1f, 0f)
        };

        /// <summary>The boss emergence's current zoom and focus: sampled from the Forge's lens
        /// during its intro stage, neutral otherwise.</summary>
        public static (float Zoom, float Focus) BossIntroCamera(AiStage stage, float since)
        {
            return stage == AiStage.Intro
                ? CameraCue.Sample(BossIntroKeys, since)
                : (1f, 0f);
        }

        /// <summary>A tier's trauma.</summary>
        public static float Trauma(ShakeTier tier)
        {
            switch (tier)
            {
                // Trauma values are not linear across tiers. If a consumer squares trauma, 0.71
                // gives about 0.5, which would put Medium at roughly half of Heavy.
                case ShakeTier.Small: return 0.5f;
                case ShakeTier.Medium: return 0.71f;
                case ShakeTier.Heavy: return 1f;
                default: return 0f;
            }
        }

        /// <summary>The wider of two tiers: an on-screen attack and a boss hit on the
        /// player shaking in the same frame take the bigger, never stack.</summary>
        public static ShakeTier Max(ShakeTier a, ShakeTier b) => a >= b ? a : b;

        /// <summary>Whether a viewport position falls inside the camera's view, with a small
        /// margin.</summary>
        public static bool OnScreen(Vector3 viewport) =>
            viewport.z > 0f
            && viewport.x >= -OnScreenMargin && viewport.x <= 1f + OnScreenMargin
            && viewport.y >= -OnScreenMargin && viewport.y <= 1f + OnScreenMargin;

        public const float OnScreenMargin = 0.05f;

        /// <summary>A frame's shake tier: the on-screen tier, raised to at least Medium (or the
        /// boss attack's tier) when the boss hits the player — see <see cref="Max"/>.</summary>
        public static ShakeTier FrameTier(ShakeTier onScreen, bool bossHitOnYou, ShakeTier bossAttack)
        {
            var tier = onScreen;
            // A boss hit lifts the frame to at least Medium, and higher if the boss attack's own
            // tier is higher. The tier never goes down.
            if (bossHitOnYou) tier = Max(tier, Max(ShakeTier.Medium, bossAttack));
            return tier;
        }

        /// <summary>The trauma raise one routed shake asks for: the target is its tier's own, so
        /// anything already live is never stepped back by a smaller shake, and the wider of
        /// two simply wins.</summary>
        public static float RaiseBy(float current, ShakeTier tier, float scale) =>
            Mathf.Max(0f, Trauma(tier) * scale - current);

        /// <summary>The routed player-weapon tier for a resolved player SimEvent frame.</summary>
        public static ShakeTier PlayerAttackTier(ShakeTier attack, bool needsHit, bool hitSomething)
        {
            // An attack that needs a hit and missed gives no shake at all. An attack that does not
            // need a hit always shakes.
            if (!needsHit || hitSomething) return attack;
            return ShakeTier.None;
        }

        /// <summary>The felt surprise of being struck: a Small shake on an enemy's or a hazard's
        /// hit, a Medium one on the Boss's, none from a ticking hazard. Only a hit that jolts
        /// the player counts.</summary>
        public static ShakeTier HitOnYouTier(in SimEvent e, HitSource source)
        {
            if (!PlayerHitJolts(in e)) return ShakeTier.None;
            switch (source)
            {
                case HitSource.Boss: return ShakeTier.Medium;
                case HitSource.TickingHazard: return ShakeTier.None;
                default: return ShakeTier.Small;
            }
        }

        /// <summary>Who a hit came from, resolved by the caller.</summary>
        public enum HitSource { Unknown = 0, Enemy = 1, Boss = 2, Hazard = 3, TickingHazard = 4 }

        /// <summary>The low-health vignette's opacity: 0.15 · (1 − fraction/0.25) below a
        /// quarter of health, 0 at and above it, and 0 at no health.</summary>
        public static float LowHealthVignetteOpacity(float healthFraction)
        {
            // At zero or negative health the vignette is 0, not full. Otherwise, at a fraction of
            // 0.125 the opacity is 0.075, and from 0.25 upward it is 0.
            if (healthFraction <= 0f) return 0f;
            return 0.15f * Mathf.Clamp01(1f - healthFraction / 0.25f);
        }

        public const float VignettePeak = 0.35f;
        public const float VignetteSeconds = 0.35f;

        /// <summary>The red frame a hit on the player earns: full at the impact, fading
        /// linearly to nothing over VignetteSeconds.</summary>
        public static float VignetteOpacity(float secondsSinceHit)
        {
            if (secondsSinceHit < 0f) return 0f;
            // At 0.175 s after the hit the opacity is 0.175, half of the 0.35 peak. It reaches 0
            // at 0.35 s and stays there.
            return VignettePeak * Mathf.Clamp01(1f - secondsSinceHit / VignetteSeconds);
        }
    }
}
