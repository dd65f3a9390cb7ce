/*
 * A ScriptableObject asset that maps simulation effect state to presentation prefabs and
 * materials. Its serialized fields hold the prefabs. The Configure methods overwrite those fields
 * from code, and the read-only properties hand them out. For picks an EffectView by trying, in
 * order, special cases, ability overrides, per-element looks that step down to plainer looks, and
 * finally a generic prefab for each body shape. Impact lookup works the same way: an authored
 * per-element impact is preferred, and otherwise the generic impact is returned with a flag
 * telling the caller to tint it. The per-element tables are arrays of rows searched in order, and
 * the first match wins.
 */
using System;
using UnityEngine;
using Conflux.Sim;

namespace Conflux.Presentation
{

    public sealed class EffectLibrary : ScriptableObject
    {
        [SerializeField] private EffectView _projectile;
        [SerializeField] private EffectView _beam;
        [SerializeField] private EffectView _zone;
        [SerializeField] private EffectView _aura;
        [SerializeField] private EffectView _burst;
        [SerializeField] private OneShotEffect _impact;
        [SerializeField] private OneShotEffect _plasma;
        [SerializeField] private OneShotEffect _steam;
        [SerializeField] private OneShotEffect _blizzard;
        [SerializeField] private OneShotEffect _conflux;
        [SerializeField] private GameObject _reticle;
        [SerializeField] private TelegraphView _telegraph;
        [SerializeField] private HostileView _shot;
        /// <summary>
        /// Rows of element, look and view prefab. It starts as an empty array so a lookup on a
        /// fresh instance returns null instead of failing on a null array. ConfigureElement and
        /// ConfigureElementView rebuild it rather than edit it in place.
        /// </summary>
        [SerializeField] private ElementEntry[] _elementViews = Array.Empty<ElementEntry>();
        /// <summary>
        /// Rows of element, look and impact prefab that ImpactFor and ImpactOf search.
        /// ConfigureElement only adds rows whose prefab is non-null, so a miss here always means no
        /// authored impact exists.
        /// </summary>
        [SerializeField] private ElementImpact[] _elementImpacts = Array.Empty<ElementImpact>();
        [SerializeField] private OneShotEffect _spawnWarning;
        [SerializeField] private HitSparks _hitSparks;
        [SerializeField] private OneShotEffect _slamDust;
        [SerializeField] private AimLineView _aimLine;
        [SerializeField] private OneShotEffect _attackStreak;
        [SerializeField] private OneShotEffect _attackSlash;
        [SerializeField] private OneShotEffect _attackSlashHeavy;
        [SerializeField] private OneShotEffect _attackShieldSpark;
        [SerializeField] private OneShotEffect _attackRing;
        [SerializeField] private OneShotEffect _attackKickUp;
        [SerializeField] private RushTrail _attackRushTrail;
        [SerializeField] private OneShotEffect _attackSkid;
        [SerializeField] private OneShotEffect _attackMuzzlePuff;
        [SerializeField] private EffectView _overlapSteam;
        [SerializeField] private EffectView _overlapPlasma;
        [SerializeField] private EffectView _overlapBlizzard;
        [SerializeField] private EffectView _overlapConflux;
        [SerializeField] private EffectView _inferno;
        [SerializeField] private EffectView _whiteout;
        [SerializeField] private EffectView _tempest;
        [SerializeField] private TempestReach _tempestReach;
        [SerializeField] private LevelUpBurst _levelUp;
        [SerializeField] private OneShotEffect _fireFlare;
        [SerializeField] private EmberArcView _emberArc;
        [SerializeField] private GameObject _cinderOrb;
        [SerializeField] private EffigyView _effigy;
        [SerializeField] private OneShotEffect _effigyCrack;
        [SerializeField] private OneShotEffect _effigyMelt;
        [SerializeField] private Material _lightning;
        [SerializeField] private Material _lightningHalo;
        [SerializeField] private Material _lavaGlow;
        [SerializeField] private Material _lavaCrust;
        [SerializeField] private Material _heatHaze;
        [SerializeField] private GameObject _frostGround;
        [SerializeField] private Material _stormGroundGlow;
        [SerializeField] private GameObject _lavaRimFire;
        [SerializeField] private Material _untouchable;
        [SerializeField] private BlastDome _deathBlast;
        [SerializeField] private CastBursts _castBursts;
        [SerializeField] private GroundMarks _groundMarks;
        [SerializeField] private DeathShards _deathShards;
        [SerializeField] private StormGroundSparks _stormGroundSparks;
        [SerializeField] private OneShotEffect _freezeBurst;
        [SerializeField] private OneShotEffect _explosiveRing;
        [SerializeField] private Material _reviveRing;
        [SerializeField] private Material _calloutRing;
        [SerializeField] private ReviveRise _reviveRise;
        public OneShotEffect Impact => _impact;
        public BlastDome DeathBlast => _deathBlast;
        public void ConfigureDeathBlast(BlastDome deathBlast) => _deathBlast = deathBlast;
        public GameObject Reticle => _reticle;
        public TelegraphView Telegraph => _telegraph;
        public HostileView Shot => _shot;
        public OneShotEffect SpawnWarning => _spawnWarning;
        public HitSparks HitSparks => _hitSparks;
        public CastBursts CastBursts => _castBursts;
        public void ConfigureCastBursts(CastBursts castBursts) => _castBursts = castBursts;
        public GroundMarks GroundMarks => _groundMarks;
        public void ConfigureGroundMarks(GroundMarks groundMarks) => _groundMarks = groundMarks;
        public DeathShards DeathShards => _deathShards;
        public void ConfigureDeathShards(DeathShards deathShards) => _deathShards = deathShards;
        public OneShotEffect SlamDust => _slamDust;
        public AimLineView AimLine => _aimLine;
        public OneShotEffect AttackStreak => _attackStreak;
        public OneShotEffect AttackSlash => _attackSlash;
        public OneShotEffect AttackSlashHeavy => _attackSlashHeavy;
        public OneShotEffect AttackShieldSpark => _attackShieldSpark;
        public OneShotEffect AttackRing => _attackRing;
        public OneShotEffect AttackKickUp => _attackKickUp;
        public RushTrail AttackRushTrail => _attackRushTrail;
        public OneShotEffect AttackSkid => _attackSkid;
        public OneShotEffect AttackMuzzlePuff => _attackMuzzlePuff;
        public TempestReach TempestReach => _tempestReach;
        public LevelUpBurst LevelUp => _levelUp;
        public OneShotEffect FireFlare => _fireFlare;
        public EmberArcView EmberArc => _emberArc;
        public GameObject CinderOrb => _cinderOrb;
        public EffigyView Effigy => _effigy;
        public OneShotEffect EffigyCrack => _effigyCrack;
        public OneShotEffect EffigyMelt => _effigyMelt;
        /// <summary>
        /// Prefers the dedicated lightning material. Without it, it borrows the shared material
        /// from the beam prefab's LineRenderer. It yields null when neither is set or the beam has
        /// no LineRenderer.
        /// </summary>
        public Material ArcMaterial => _lightning != null
            ? _lightning
            : (_beam != null && _beam.TryGetComponent(out LineRenderer beamLine) ? beamLine.sharedMaterial : null);
        public Material ArcHalo => _lightningHalo;
        public Material LavaGlow => _lavaGlow;
        public Material LavaCrust => _lavaCrust;
        public Material HeatHaze => _heatHaze;
        public GameObject FrostGround => _frostGround;
        public Material StormGroundGlow => _stormGroundGlow;
        public void ConfigureGround(GameObject frost, Material stormGlow)
        {
            _frostGround = frost;
            _stormGroundGlow = stormGlow;
        }
        public StormGroundSparks StormGroundSparks => _stormGroundSparks;
        public void ConfigureStormGroundSparks(StormGroundSparks sparks) => _stormGroundSparks = sparks;
        public OneShotEffect FreezeBurst => _freezeBurst;
        public void ConfigureFreezeBurst(OneShotEffect burst) => _freezeBurst = burst;
        public OneShotEffect ExplosiveRing => _explosiveRing;
        public void ConfigureExplosiveRing(OneShotEffect ring) => _explosiveRing = ring;
        public GameObject LavaRimFire => _lavaRimFire;
        public Material Untouchable => _untouchable;
        public void ConfigureUntouchable(Material untouchable) => _untouchable = untouchable;
        public Material ReviveRing => _reviveRing;
        public void ConfigureRevive(Material ring) => _reviveRing = ring;
        public Material CalloutRing => _calloutRing;
        public void ConfigureCallout(Material ring) => _calloutRing = ring;
        public ReviveRise ReviveRise => _reviveRise;
        public void ConfigureReviveRise(ReviveRise rise) => _reviveRise = rise;
        /// <summary>
        /// Runs the same resolution as the two-argument overload, passing a null world through to
        /// EffectLook.Elemental.
        /// </summary>
        public EffectView For(EffectState effect) => For(effect, null);
        public EffectView For(EffectState effect, SimWorld world)
        {
            // Icebreak effects get no view at all, and this check runs before the ability
            // override.
            if (EffectLook.IsIcebreak(effect)) return null;
            if (EffectLook.IsFirestormMeteor(effect))
                return ElementalView(Element.Fire, EffectLook.ElementView.Meteor) ?? _burst;
            // Ultimate abilities take priority over any element look. When the override field is
            // unset, Override returns null and resolution carries on.
            var ability = Override(effect.Source);
            if (ability != null) return ability;
            // Walks from the look EffectLook picks toward plainer looks until an element row is
            // found. For example, Fire Forked tries Fire Forked, then Fire Projectile. If neither
            // row exists it stops, because Plain(Projectile) is Projectile. SlowOrb tries SlowOrb,
            // Orb and then Round.
            for (var look = EffectLook.Elemental(effect, world);
                 look != EffectLook.ElementView.None;
                 look = Plain(look))
            {
                var view = ElementalView(effect.Element, look);
                if (view != null) return view;
                // Terminal looks map to themselves in Plain. Without this break the loop would
                // retry the same look forever.
                if (Plain(look) == look) break;
            }
            // No element row matched, so the generic prefab for the effect's body shape is used.
            // An unknown body gives null.
            switch (effect.Body)
            {
                case Body.Projectile: return _projectile;
                case Body.Beam: return _beam;
                case Body.Zone: return _zone;
                case Body.Aura: return _aura;
                case Body.Burst: return _burst;
                default: return null;
            }
        }
        /// <summary>
        /// Only the three ultimates have dedicated views. Every other ability returns null so For
        /// moves on to element looks.
        /// </summary>
        public EffectView Override(AbilityId ability) => ability switch
        {
            AbilityId.Inferno => _inferno,
            AbilityId.Whiteout => _whiteout,
            AbilityId.Tempest => _tempest,
            _ => null,
        };
        /// <summary>
        /// Maps a specialised look to its plainer parent, and For and ImpactFor call it to widen a
        /// search. Looks with no parent, including None, map to themselves, which callers use as
        /// the stop condition. The orb looks take two steps: SlowOrb becomes Orb, then Orb becomes
        /// Round.
        /// </summary>
        public static EffectLook.ElementView Plain(EffectLook.ElementView view) => view switch
        {
            EffectLook.ElementView.Empowered or EffectLook.ElementView.Piercing
                or EffectLook.ElementView.Heavy or EffectLook.ElementView.Focused
                or EffectLook.ElementView.Forked or EffectLook.ElementView.Cinder
                => EffectLook.ElementView.Projectile,
            EffectLook.ElementView.Shattering or EffectLook.ElementView.Lance
                or EffectLook.ElementView.Blast or EffectLook.ElementView.Thunderclap
                or EffectLook.ElementView.Detonation => EffectLook.ElementView.Burst,
            EffectLook.ElementView.SlowOrb or EffectLook.ElementView.UnstableOrb
                => EffectLook.ElementView.Orb,
            EffectLook.ElementView.Orb => EffectLook.ElementView.Round,
            EffectLook.ElementView.Boulder => EffectLook.ElementView.Round,
            _ => view,
        };
        public EffectView ElementalView(Element element, EffectLook.ElementView view)
        {
            // None never matches a row, even if a row was stored with that look.
            if (view == EffectLook.ElementView.None) return null;
            // The first matching row wins. A row stored with a null prefab returns null, which For
            // treats like a miss and widens the look.
            foreach (var entry in _elementViews)
                if (entry.Element == element && entry.View == view) return entry.Prefab;
            return null;
        }
        /// <summary>
        /// Returns the impact to spawn and sets tint to true when the generic impact was chosen.
        /// The caller is then expected to colour it, since authored impacts already carry their
        /// look.
        /// </summary>
        public OneShotEffect ImpactFor(EffectState effect, EffectLook.ElementView view, out bool tint)
        {
            OneShotEffect authored = null;
            // Authored impacts are only used for effects that did not react and were not blocked.
            // A null effect, a reacted effect or a blocked effect always gets the generic impact.
            if (effect != null && effect.Reacted == ReactedState.None && effect.EndReason != EndReason.Blocked)
                authored = ElementImpactFor(effect.Element, view) ?? ElementImpactFor(effect.Element, Plain(view));
            // Tint is true whenever no authored impact was found, even if the generic impact is
            // also null and the method returns null.
            tint = authored == null;
            return authored ?? _impact;
        }
        /// <summary>
        /// Exact lookup only, with no Plain widening and no reacted or blocked check. It returns
        /// null when no row matches.
        /// </summary>
        public OneShotEffect ImpactOf(Element element, EffectLook.ElementView view) => ElementImpactFor(element, view);
        OneShotEffect ElementImpactFor(Element element, EffectLook.ElementView view)
        {
            // Linear scan in which the first matching row wins. Duplicates can only come from
            // serialized data, because ConfigureElement replaces an element's rows as a whole.
            foreach (var entry in _elementImpacts)
                if (entry.Element == element && entry.View == view) return entry.Prefab;
            return null;
        }
        /// <summary>
        /// One-shot burst for each reaction state. None and any state not listed give null. The
        /// conflux burst is only set through ConfigureConflux, not through Configure.
        /// </summary>
        public OneShotEffect Reaction(ReactedState state) => state switch
        {
            ReactedState.Plasma => _plasma,
            ReactedState.Steam => _steam,
            ReactedState.Blizzard => _blizzard,
            ReactedState.Conflux => _conflux,
            _ => null,
        };
        /// <summary>
        /// Sets the core prefabs in one call. Element tables, ultimates, conflux, overlap marks,
        /// materials and the other Configure groups are untouched, so those need their own calls.
        /// </summary>
        public void Configure(
            EffectView projectile,
            EffectView beam,
            EffectView zone,
            EffectView aura,
            EffectView burst,
            OneShotEffect impact,
            OneShotEffect plasma,
            OneShotEffect steam,
            OneShotEffect blizzard,
            GameObject reticle,
            TelegraphView telegraph,
            HostileView shot,
            OneShotEffect spawnWarning,
            HitSparks hitSparks,
            OneShotEffect slamDust,
            AimLineView aimLine)
        {
            _projectile = projectile;
            _beam = beam;
            _zone = zone;
            _aura = aura;
            _burst = burst;
            _impact = impact;
            _plasma = plasma;
            _steam = steam;
            _blizzard = blizzard;
            _reticle = reticle;
            _telegraph = telegraph;
            _shot = shot;
            _spawnWarning = spawnWarning;
            _hitSparks = hitSparks;
            _slamDust = slamDust;
            _aimLine = aimLine;
        }

        public void ConfigureUltimates(EffectView inferno, EffectView whiteout, EffectView tempest)
        {
            _inferno = inferno;
            _whiteout = whiteout;
            _tempest = tempest;
        }

        public void ConfigureTempestReach(TempestReach reach) => _tempestReach = reach;
        public void ConfigureLevelUp(LevelUpBurst levelUp) => _levelUp = levelUp;
        /// <summary>
        /// Replaces every row for one element in both tables and keeps the other elements' rows in
        /// their existing order. The new rows follow the order given, so if a look appears twice
        /// the first one wins at lookup.
        /// </summary>
        public void ConfigureElement(
            Element element,
            (EffectLook.ElementView view, EffectView prefab)[] views,
            (EffectLook.ElementView view, OneShotEffect prefab)[] impacts)
        {
            var list = new System.Collections.Generic.List<ElementEntry>();
            foreach (var entry in _elementViews)
                if (entry.Element != element) list.Add(entry);
            // View rows are stored even when the prefab is null. Such a row behaves as a miss in
            // For, which then tries the plainer look.
            foreach (var (view, prefab) in views)
                list.Add(new ElementEntry { Element = element, View = view, Prefab = prefab });
            _elementViews = list.ToArray();

            var imp = new System.Collections.Generic.List<ElementImpact>();
            foreach (var entry in _elementImpacts)
                if (entry.Element != element) imp.Add(entry);
            foreach (var (view, prefab) in impacts)
                if (prefab != null) imp.Add(new ElementImpact { Element = element, View = view, Prefab = prefab });
            _elementImpacts = imp.ToArray();
        }
        public void ConfigureElementView(Element element, EffectLook.ElementView view, EffectView prefab)
        {
            // Replaces the entry for this element and view; a null prefab is
            // never stored, so the view falls back to its plainer look.
            var list = new System.Collections.Generic.List<ElementEntry>();
            // Keeps every row that differs in element or look, so all existing rows for this exact
            // pair are removed, duplicates included.
            foreach (var entry in _elementViews)
                if (entry.Element != element || entry.View != view) list.Add(entry);
            if (prefab != null)
                list.Add(new ElementEntry { Element = element, View = view, Prefab = prefab });
            _elementViews = list.ToArray();
        }
        /// <summary>
        /// Passing a null lightning material makes ArcMaterial fall back to the beam prefab's line
        /// material.
        /// </summary>
        public void ConfigureStorm(Material lightning, Material halo)
        {
            _lightning = lightning;
            _lightningHalo = halo;
        }
        /// <summary>
        /// Sets the four lava assets together. Any null argument clears the previously stored
        /// value.
        /// </summary>
        public void ConfigureLava(Material glow, Material crust, Material haze, GameObject rimFire)
        {
            _lavaGlow = glow;
            _lavaCrust = crust;
            _heatHaze = haze;
            _lavaRimFire = rimFire;
        }

        public void ConfigureFireMoments(OneShotEffect flare, EmberArcView emberArc)
        {
            _fireFlare = flare;
            _emberArc = emberArc;
        }

        public void ConfigureCinderOrb(GameObject orb) => _cinderOrb = orb;
        /// <summary>
        /// The effigy view and its crack and melt one-shots are replaced together. A null argument
        /// clears that slot, and the matching getter then returns null.
        /// </summary>
        public void ConfigureEffigy(EffigyView effigy, OneShotEffect crack, OneShotEffect melt)
        {
            _effigy = effigy;
            _effigyCrack = crack;
            _effigyMelt = melt;
        }
        /// <summary>
        /// Persistent overlap view for each reaction state, covering the same states as Reaction.
        /// None and unlisted states give null.
        /// </summary>
        public EffectView OverlapMark(ReactedState state) => state switch
        {
            ReactedState.Steam => _overlapSteam,
            ReactedState.Plasma => _overlapPlasma,
            ReactedState.Blizzard => _overlapBlizzard,
            ReactedState.Conflux => _overlapConflux,
            _ => null,
        };

        /// <summary>
        /// Replaces the whole enemy attack set at once, so every slot is overwritten, including
        /// with null.
        /// </summary>
        public void ConfigureEnemyAttacks(
            OneShotEffect streak,
            OneShotEffect slash,
            OneShotEffect slashHeavy,
            OneShotEffect shieldSpark,
            OneShotEffect ring,
            OneShotEffect kickUp,
            RushTrail rushTrail,
            OneShotEffect skid,
            OneShotEffect muzzlePuff)
        {
            _attackStreak = streak;
            _attackSlash = slash;
            _attackSlashHeavy = slashHeavy;
            _attackShieldSpark = shieldSpark;
            _attackRing = ring;
            _attackKickUp = kickUp;
            _attackRushTrail = rushTrail;
            _attackSkid = skid;
            _attackMuzzlePuff = muzzlePuff;
        }
        /// <summary>
        /// The only setter for the conflux burst and conflux overlap mark. Configure and
        /// ConfigureOverlapMarks leave both alone.
        /// </summary>
        public void ConfigureConflux(OneShotEffect burst, EffectView overlap)
        {
            _conflux = burst;
            _overlapConflux = overlap;
        }
        /// <summary>
        /// Sets three of the four overlap marks. Conflux is left to ConfigureConflux.
        /// </summary>
        public void ConfigureOverlapMarks(EffectView steam, EffectView plasma, EffectView blizzard)
        {
            _overlapSteam = steam;
            _overlapPlasma = plasma;
            _overlapBlizzard = blizzard;
        }

        /// <summary>
        /// One serialized row of the impact table. Element and look together act as the lookup key.
        /// </summary>
        [Serializable]
        private struct ElementImpact
        {
            public Element Element;
            public EffectLook.ElementView View;
            public OneShotEffect Prefab;
        }

        /// <summary>
        /// One serialized row of the view table, matched on element and look by ElementalView.
        /// </summary>
        [Serializable]
        private struct ElementEntry
        {
            public Element Element;
            public EffectLook.ElementView View;
            public EffectView Prefab;
        }
    }
}
