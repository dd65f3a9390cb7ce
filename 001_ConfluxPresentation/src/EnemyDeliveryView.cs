/*
 * Draws enemy support attacks from the game loop's simulation state on every LateUpdate.
 * Winding-up Bombard and Mend enemies get arcs and danger rings, and winding-up shielders get wave
 * warnings. In-flight deliveries become mortar shells, healing orbs or shield waves, and arrivals
 * become bursts, pulses and buff-ups. Show binds the loop, the enemy views and the materials, and
 * wipes everything when the room or confirmed baseline generation changes. On a loop that does not
 * own the simulation, flights that drop out of the world keep being drawn from their last
 * confirmed state. Room outcomes are replayed once each, and only those fresher than 5 ticks
 * produce effects.
 */
using Conflux.Game;
using Conflux.Net;
using Conflux.Sim;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Contributes visible linked-support feedback to the viewer's exact confirmed timelines.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class EnemyDeliveryView : MonoBehaviour
    {
        /// <summary>
        /// Cap for each pool; Return and ReturnDelivery destroy anything handed back once a pool
        /// already holds 32.
        /// </summary>
        const int RetainedPerKind = 32;
        /// <summary>
        /// One reusable bundle per wind-up or flight key. Launched latches origin, direction and
        /// launcher once, ReleaseShown keeps the muzzle flash to one play, and LandingBound keeps
        /// ShowLanding to one call per Landing instance.
        /// </summary>
        sealed class Delivery
        {
            public GameObject Root;
            public GameObject Orb;
            public EnemyTrajectoryView Arc;
            public EnemyTrajectoryView Warning;
            public TelegraphView Landing;
            public Transform Socket;
            public HealingOrbView Healing;
            public Vector3 Origin,Direction;
            public bool Launched,ReleaseShown,Heal,LandingBound;
            /// <summary>
            /// Prefab that Landing was cloned from, compared against the current telegraph so a
            /// changed prefab forces a fresh instance.
            /// </summary>
            public TelegraphView LandingPrefab;
            public EnemyView Launcher;
        }

        /// <summary>
        /// Heal and mortar bundles pool separately because Heal is set only at creation and decides
        /// which orb EnsureOrb builds.
        /// </summary>
        readonly Stack<Delivery> _mortarPool=new Stack<Delivery>();
        readonly Stack<Delivery> _healPool=new Stack<Delivery>();
        readonly Stack<MortarMuzzleFlash> _muzzlePool=new Stack<MortarMuzzleFlash>();
        readonly Stack<HealingOrbView> _explosionPool=new Stack<HealingOrbView>();
        readonly Stack<EnemyTrajectoryView> _pulsePool=new Stack<EnemyTrajectoryView>();

        /// <summary>
        /// Pops or builds a bundle, then resets visibility to the wind-up look (arc on; warning,
        /// landing and orb off) whatever state it was returned in.
        /// </summary>
        Delivery TakeDelivery(bool heal)
        {
            Stack<Delivery> pool=heal?_healPool:_mortarPool;
            Delivery view;
            if(pool.Count>0) view=pool.Pop();
            else
            {
                view=new Delivery{Root=new GameObject("Enemy delivery"),Heal=heal};
                view.Root.transform.SetParent(transform,false);
                view.Arc=new GameObject("Arc").AddComponent<EnemyTrajectoryView>();
                view.Arc.transform.SetParent(view.Root.transform);
                view.Warning=new GameObject("Landing").AddComponent<EnemyTrajectoryView>();
                view.Warning.transform.SetParent(view.Root.transform);
            }
            view.Arc.gameObject.SetActive(true);view.Warning.gameObject.SetActive(false);
            if(view.Landing!=null)view.Landing.gameObject.SetActive(false);
            if(view.Orb!=null)view.Orb.SetActive(false);
            view.Root.SetActive(true);
            return view;
        }

        /// <summary>
        /// Builds the orb lazily on first flight: a HealingOrbView glow for heal bundles, or a
        /// collider-less 0.42-scale sphere with a MortarShellView for mortar bundles. Healing is
        /// only assigned here, so the heal path of DrawFlight depends on this call.
        /// </summary>
        static void EnsureOrb(Delivery view)
        {
            if(view.Orb!=null)return;
            if(view.Heal)
            {
                view.Orb=new GameObject("HealingGlow");
                view.Healing=view.Orb.AddComponent<HealingOrbView>();
            }
            else
            {
                view.Orb=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Remove(view.Orb.GetComponent<Collider>());view.Orb.transform.localScale=Vector3.one*0.42f;
                view.Orb.AddComponent<MortarShellView>().Build();
            }
            view.Orb.transform.SetParent(view.Root.transform);
        }

        /// <summary>
        /// Drops per-flight bindings and flags so the next user relaunches and rebinds, while Orb,
        /// Landing and LandingPrefab stay for reuse. A reused Landing from the same prefab is kept
        /// but bound again because LandingBound is false.
        /// </summary>
        void ReturnDelivery(Delivery view)
        {
            if(view.Healing!=null)view.Healing.Clear();
            view.Socket=null;view.Launcher=null;view.Origin=view.Direction=Vector3.zero;
            view.Launched=view.LandingBound=view.ReleaseShown=false;
            view.Root.name="Pooled enemy delivery";
            view.Root.SetActive(false);
            Stack<Delivery> pool=view.Heal?_healPool:_mortarPool;
            if(pool.Count<RetainedPerKind)pool.Push(view);else Remove(view.Root);
        }

        /// <summary>
        /// Shared pop-or-create for effect pools. Entries that compare equal to null under Unity's
        /// overloaded equality, meaning destroyed objects, are discarded. New objects are parented
        /// under this component.
        /// </summary>
        T Take<T>(Stack<T> pool,string name) where T:Component
        {
            while(pool.Count>0)
            {
                T view=pool.Pop();
                if(view==null)continue;
                view.gameObject.SetActive(true);return view;
            }
            T created=new GameObject(name).AddComponent<T>();
            created.transform.SetParent(transform);return created;
        }
        MortarMuzzleFlash TakeMuzzle()
        {
            return Take(_muzzlePool,"Mortar muzzle blast");
        }
        HealingOrbView TakeExplosion()
        {
            return Take(_explosionPool,"Mortar explosion");
        }
        EnemyTrajectoryView TakePulse()
        {
            return Take(_pulsePool,"Impact pulse");
        }
        static void Return<T>(Stack<T> pool,T view) where T:Component
        {
            view.gameObject.SetActive(false);
            if(pool.Count<RetainedPerKind)pool.Push(view);else Remove(view.gameObject);
        }
        /// <summary>
        /// Chooses the pool by runtime type and clears the effect before pooling; destroyed (null)
        /// entries are skipped.
        /// </summary>
        void ReturnBurst(Component view)
        {
            if(view==null)return;
            if(view is MortarMuzzleFlash flash)
            {
                flash.Clear();Return(_muzzlePool,flash);return;
            }
            if(view is HealingOrbView burst)
            {
                burst.Clear();Return(_explosionPool,burst);return;
            }
        }
        void ReturnPulse(EnemyTrajectoryView view)
        {
            Return(_pulsePool,view);
        }
        /// <summary>
        /// Destroys only pooled, inactive objects; Clear destroys the live ones before calling
        /// this.
        /// </summary>
        void ClearPools()
        {
            foreach(Delivery item in _mortarPool)if(item.Root!=null)Remove(item.Root);
            foreach(Delivery item in _healPool)if(item.Root!=null)Remove(item.Root);
            foreach(MortarMuzzleFlash item in _muzzlePool)if(item!=null)Remove(item.gameObject);
            foreach(HealingOrbView item in _explosionPool)if(item!=null)Remove(item.gameObject);
            foreach(EnemyTrajectoryView item in _pulsePool)if(item!=null)Remove(item.gameObject);
            _mortarPool.Clear();_healPool.Clear();_muzzlePool.Clear();_explosionPool.Clear();_pulsePool.Clear();
        }

        /// <summary>
        /// Returns the bundle already mapped to the key, so the heal flag only matters when the key
        /// is first seen.
        /// </summary>
        Delivery Get(int id,bool heal)
        {
            if(_views.TryGetValue(id,out Delivery view))return view;
            view=TakeDelivery(heal);
            view.Root.name="EnemyArc-"+id;
            _views[id]=view;return view;
        }

        /// <summary>
        /// Live bundles by key: negated enemy id for wind-ups, delivery id for flights. Any key not
        /// in _seen at the end of a LateUpdate goes back to its pool.
        /// </summary>
        readonly Dictionary<int,Delivery> _views=new Dictionary<int,Delivery>();
        readonly Dictionary<int,RallyBuffUp> _buffUps=new Dictionary<int,RallyBuffUp>();
        /// <summary>
        /// Pooled effects with the Time.time at which they are returned.
        /// </summary>
        readonly List<(Component View,float Ends)> _bursts=new List<(Component,float)>();
        readonly HashSet<int> _warningSeen=new HashSet<int>();
        readonly Dictionary<int,ShieldWaveView> _waves=new Dictionary<int,ShieldWaveView>();
        readonly Dictionary<int,ShieldWaveWarningView> _waveWarnings=new Dictionary<int,ShieldWaveWarningView>();
        readonly Stack<ShieldWaveWarningView> _warningPool=new Stack<ShieldWaveWarningView>();
        readonly Stack<ShieldWaveView> _wavePool=new Stack<ShieldWaveView>();
        /// <summary>
        /// Keys drawn this frame, filled by wind-ups, DrawFlight and shield waves alike, and used
        /// to retire bundles and waves.
        /// </summary>
        readonly HashSet<int> _seen=new HashSet<int>();
        /// <summary>
        /// Non-owning loop only: delivery ids present in the world this frame.
        /// </summary>
        readonly HashSet<int> _liveFlights=new HashSet<int>();
        /// <summary>
        /// Last confirmed state of each flight, kept so it can still be drawn after leaving the
        /// world.
        /// </summary>
        readonly Dictionary<int,EnemyDeliveryState> _confirmedFlights=new Dictionary<int,EnemyDeliveryState>();
        /// <summary>
        /// World tick at which each confirmed flight was first found missing.
        /// </summary>
        readonly Dictionary<int,int> _missingFlights=new Dictionary<int,int>();
        readonly List<int> _retiredFlights=new List<int>();
        readonly List<int> _stale=new List<int>();
        /// <summary>
        /// Expanding impact rings, each living 0.25 s from Born.
        /// </summary>
        readonly List<(EnemyTrajectoryView View,float Born,Vector3 Point,Color Colour,float Radius)> _pulses
            =new List<(EnemyTrajectoryView,float,Vector3,Color,float)>();
        IReadOnlyDictionary<int,EnemyView> _enemies;
        Material _buffRing;TelegraphView _telegraph;
        /// <summary>
        /// _outcomeBaseline holds the baseline generation recorded at the end of the last frame.
        /// Its value -1 means none recorded yet, which silences outcome replay and release flashes;
        /// _playedOutcome is the highest outcome id already handled.
        /// </summary>
        GameLoop _loop;int _outcomeRoom,_playedOutcome;long _outcomeBaseline=-1;

        /// <summary>Adopts the current visible instance and enemy views without rebuilding the room.</summary>
        public void Show(GameLoop loop,IReadOnlyDictionary<int,EnemyView> enemies,Material buffRing,TelegraphView telegraph=null)
        {
            // A new loop or room generation wipes every view and restarts outcome tracking. Within
            // the same room, a baseline change wipes views but keeps _playedOutcome, so outcomes
            // already handled stay skipped.
            if(_loop!=loop||_outcomeRoom!=loop.ConfirmedRoomGeneration)
            {
                Clear();_loop=loop;_outcomeRoom=loop.ConfirmedRoomGeneration;_outcomeBaseline=-1;_playedOutcome=0;
            }
            else if(_outcomeBaseline>=0&&_outcomeBaseline!=loop.ConfirmedBaselineGeneration)
            { Clear();_outcomeBaseline=-1; }
            // Enemy views, ring material and telegraph prefab are replaced on every call without
            // rebuilding anything.
            _enemies=enemies;
            _buffRing=buffRing;
            _telegraph=telegraph;
        }

        /// <summary>
        /// Uses the caster view's CastOrigin when one exists, otherwise the simulation-derived
        /// fallback.
        /// </summary>
        Vector3 LaunchPoint(int owner,Vector3 fallback)
        {
            return _enemies!=null&&_enemies.TryGetValue(owner,out EnemyView view)&&view!=null
                ?view.CastOrigin:fallback;
        }

        void LateUpdate()
        {
            GameLoop loop=_loop;
            if(loop==null)return;
            SimWorld world=loop.World;
            _seen.Clear();
            _warningSeen.Clear();

            // The shielder warning check is independent of the Bombard/Mend check below, so one
            // enemy can pass through both.
            foreach(EnemyState enemy in world.Enemies)
            {
                if(enemy.Alive&&enemy.WindingUp&&enemy.Kind==EnemyKind.Shielder
                    &&enemy.ElementalAffinity!=Element.None)
                {
                    _warningSeen.Add(enemy.Id);
                    if(!_waveWarnings.TryGetValue(enemy.Id,out ShieldWaveWarningView warning))
                    {
                        warning=_warningPool.Count>0
                            ?_warningPool.Pop():new GameObject("Shield wave warning").AddComponent<ShieldWaveWarningView>();
                        warning.transform.SetParent(transform,false);
                        warning.gameObject.SetActive(true);_waveWarnings[enemy.Id]=warning;
                    }
                    warning.Show(loop,enemy,_telegraph);
                }
                // && binds tighter than ||, so this skips unless the enemy is alive, winding up,
                // and attacking with Bombard or Mend.
                if(!enemy.Alive||!enemy.WindingUp||enemy.Attack!=AttackKind.Bombard && enemy.Attack!=AttackKind.Mend) continue;
                // Negated so wind-up bundles are keyed apart from flight bundles, which use
                // delivery ids.
                int id=-enemy.Id;
                _seen.Add(id);
                Delivery view=Get(id,false);
                if(view.Orb!=null)view.Orb.SetActive(false);
                view.Warning.gameObject.SetActive(true);
                // A Mend arc starts at the enemy's interpolated position with 1.8 as the third Arc
                // argument. A Bombard arc starts at the caster's cast origin, or 1.65 above the
                // attack origin, with 4.
                bool sun=enemy.Attack==AttackKind.Mend;
                if(!sun&&_enemies!=null&&_enemies.TryGetValue(enemy.Id,out EnemyView caster)&&caster!=null)
                    caster.AimMortar(SimSpace.ToWorld(enemy.AttackPoint));
                Vector3 from=sun?SimSpace.ToWorld(loop.Interpolated(enemy.Id,enemy.Position)):
                    LaunchPoint(enemy.Id,SimSpace.ToWorld(enemy.AttackOrigin)+Vector3.up*1.65f);
                view.Arc.Arc(from,SimSpace.ToWorld(enemy.AttackPoint),sun?1.8f:4f,
                    EnemyLook.TelegraphColour,0.045f,0,1);
                // Ring raised 0.04 above the target, with its radius from the attack shape at the
                // current tick.
                view.Warning.Circle(SimSpace.ToWorld(enemy.AttackPoint)+Vector3.up*0.04f,
                    (float)EnemyAttacks.Shape(enemy,world.Tick).Radius,DangerLook.HostileRim,0.075f);
            }

            // An owning loop draws every delivery at once. A non-owning loop records each delivery
            // as confirmed and not missing, but draws it only once the presentation tick reaches
            // its release tick.
            _liveFlights.Clear();
            foreach(EnemyDeliveryState delivery in world.EnemyDeliveries)
            {
                if(!loop.OwnsSimulation)
                {
                    _liveFlights.Add(delivery.Id);
                    _confirmedFlights[delivery.Id]=delivery;
                    _missingFlights.Remove(delivery.Id);
                }
                if(loop.OwnsSimulation||loop.PresentationTick>=delivery.ReleaseTick)
                    DrawFlight(loop,world,delivery);
            }
            if(!loop.OwnsSimulation) DrawMissingFlights(loop,world);

            // Collected first and removed afterwards, because a dictionary cannot change while it
            // is being enumerated.
            _stale.Clear();
            foreach(var pair in _views)if(!_seen.Contains(pair.Key))_stale.Add(pair.Key);
            foreach(int key in _stale){ReturnDelivery(_views[key]);_views.Remove(key);}

            _stale.Clear();
            foreach(var pair in _waves)if(!_seen.Contains(pair.Key))_stale.Add(pair.Key);
            foreach(int key in _stale)
            {
                ShieldWaveView view=_waves[key];view.gameObject.SetActive(false);_wavePool.Push(view);_waves.Remove(key);
            }
            _stale.Clear();
            // Warnings of shielders no longer winding up get Finish, cancelled if the owner is
            // stunned or frozen. A warning stays while Finish returns true and is pooled when it
            // returns false or the owner is gone or dead.
            foreach(var pair in _waveWarnings)if(!_warningSeen.Contains(pair.Key))
            {
                EnemyState owner=world.FindEnemy(pair.Key);
                bool cancelled=owner!=null&&(owner.Stunned(world.Tick)||owner.IsFrozen(world.Tick));
                if(owner==null||!owner.Alive||!pair.Value.Finish(cancelled))_stale.Add(pair.Key);
            }
            foreach(int key in _stale)
            {
                ShieldWaveWarningView warning=_waveWarnings[key];warning.gameObject.SetActive(false);
                _warningPool.Push(warning);_waveWarnings.Remove(key);
            }

            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for(int index=_bursts.Count-1;index>=0;index--)
            {
                if(_bursts[index].View==null||Time.time>=_bursts[index].Ends)
                {
                    ReturnBurst(_bursts[index].View);_bursts.RemoveAt(index);
                }
            }

            _stale.Clear();
            // Buff-ups are destroyed rather than pooled once their enemy is missing or dead, or
            // their object is destroyed.
            foreach(var pair in _buffUps)
            {
                if(pair.Value!=null&&world.FindEnemy(pair.Key)?.Alive==true)continue;
                _stale.Add(pair.Key);
            }
            foreach(int key in _stale)
            {
                if(_buffUps[key]!=null)Remove(_buffUps[key].gameObject);
                _buffUps.Remove(key);
            }

            // An owning loop plays effects straight from this frame's events; a release flash
            // needs Other of 0 and a live bundle for the Subject.
            foreach(SimEvent e in loop.FrameEvents)
            {
                if(loop.OwnsSimulation&&e.Type==SimEventType.EnemyDeliveryReleased&&e.Other==0
                    &&_views.TryGetValue(e.Subject,out Delivery delivery))Release(e.Subject,delivery);
                if(e.Type==SimEventType.EnemyDeliveryArrived&&loop.OwnsSimulation)Arrived(world,in e);
            }
            if(!loop.OwnsSimulation)
            {
                // Outcomes are visited in order, skipping played ids and stopping at the first
                // outcome past the presentation tick, which is left for a later frame. At
                // presentation tick 103, an outcome at tick 97 is 6 ticks old, so it is marked
                // played without effects.
                foreach(ConfirmedRoomOutcome received in loop.ConfirmedRoomOutcomes)
                {
                    RoomOutcome outcome=received.Outcome;
                    if(received.Id<=_playedOutcome)continue;if(outcome.Tick>loop.PresentationTick)break;
                    _playedOutcome=received.Id;
                    if(_outcomeBaseline==loop.ConfirmedBaselineGeneration
                        &&loop.PresentationTick-outcome.Tick<5d
                        &&outcome.Event.Type==SimEventType.EnemyDeliveryArrived)
                        Arrived(world,in outcome.Event);
                }
                // Recorded after replay, so the first frame after a baseline change marks outcomes
                // played silently.
                _outcomeBaseline=loop.ConfirmedBaselineGeneration;
            }
            // Progress is elapsed/0.25. At 0.125 s it is 0.5, giving radius 0.725 of full, colour
            // times 0.5 and width 0.06.
            for(int index=_pulses.Count-1;index>=0;index--)
            {
                var pulse=_pulses[index];float progress=(Time.time-pulse.Born)/0.25f;
                if(progress>=1){ReturnPulse(pulse.View);_pulses.RemoveAt(index);continue;}
                pulse.View.Circle(pulse.Point,pulse.Radius*Mathf.Lerp(0.45f,1,progress),
                    pulse.Colour*(1-progress),0.12f*(1-progress));
            }
        }

        /// <summary>
        /// A flight absent from the world is stamped with the first absent tick. It is retired once
        /// the presentation tick reaches the earlier of that tick and ArrivalTick, and until then
        /// it is drawn if released. First missing at 120 with arrival at 130 retires it at
        /// presentation tick 120.
        /// </summary>
        void DrawMissingFlights(GameLoop loop,SimWorld world)
        {
            _retiredFlights.Clear();
            foreach(var pair in _confirmedFlights)
            {
                if(_liveFlights.Contains(pair.Key))continue;
                if(!_missingFlights.TryGetValue(pair.Key,out int first))_missingFlights[pair.Key]=first=world.Tick;
                EnemyDeliveryState delivery=pair.Value;
                if(loop.PresentationTick>=Math.Min(first,delivery.ArrivalTick)){_retiredFlights.Add(pair.Key);continue;}
                if(loop.PresentationTick>=delivery.ReleaseTick)DrawFlight(loop,world,delivery);
            }
            // Removed after the loop because _confirmedFlights is being enumerated above.
            foreach(int id in _retiredFlights){_confirmedFlights.Remove(id);_missingFlights.Remove(id);}
        }

        /// <summary>
        /// Marks the id as seen so it survives the end-of-frame sweep. Shield waves use their own
        /// pooled view; everything else uses a heal or mortar bundle.
        /// </summary>
        void DrawFlight(GameLoop loop,SimWorld world,EnemyDeliveryState d)
        {
            _seen.Add(d.Id);
            if(d.Kind==EnemyDeliveryKind.ShieldWave)
            {
                if(!_waves.TryGetValue(d.Id,out ShieldWaveView wave))
                {
                    wave=_wavePool.Count>0?_wavePool.Pop():new GameObject("Shield wave").AddComponent<ShieldWaveView>();
                    wave.transform.SetParent(transform,false);wave.gameObject.SetActive(true);_waves[d.Id]=wave;
                }
                wave.Show(d,loop.MotionTick);
                return;
            }
            bool heal=d.Kind==EnemyDeliveryKind.Heal;
            Delivery view=Get(d.Id,heal);
            EnemyState target=heal?world.FindEnemy(d.TargetId):null;
            // A heal orb follows its living target's interpolated position 0.9 above it.
            // Otherwise, and for mortars, it uses the fixed delivery point.
            Vector3 destination=SimSpace.ToWorld(target!=null&&target.Alive?loop.Interpolated(target.Id,target.Position):d.Point)
                +Vector3.up*(heal?0.9f:0);
            if(!heal&&_enemies!=null&&_enemies.TryGetValue(d.OwnerId,out EnemyView caster)&&caster!=null)
                caster.AimMortar(destination);
            // Launch geometry is captured once per bundle. Without a caster view the direction
            // defaults to up and there is no socket or launcher.
            if(!view.Launched)
            {
                view.Origin=LaunchPoint(d.OwnerId,SimSpace.ToWorld(d.Origin)+Vector3.up*(heal?1.3f:1.65f));
                if(_enemies!=null&&_enemies.TryGetValue(d.OwnerId,out EnemyView caster2)&&caster2!=null)
                {
                    view.Direction=caster2.CastDirection;view.Socket=caster2.CastSocket;
                    view.Launcher=caster2;
                }
                else view.Direction=Vector3.up;
                view.Launched=true;
            }
            // A non-owning loop flashes a mortar release once. The flash is suppressed, though
            // still latched, if the baseline changed or the release is 5 or more ticks old.
            if(!loop.OwnsSimulation&&!heal&&!view.ReleaseShown&&loop.PresentationTick>=d.ReleaseTick)
            {
                view.ReleaseShown=true;
                if(_outcomeBaseline==loop.ConfirmedBaselineGeneration
                    &&loop.PresentationTick-d.ReleaseTick<5d)
                    Release(d.Id,view);
            }
            Vector3 from=view.Origin;
            // With release 100, arrival 110 and motion tick 104.5, progress is 0.45. The result is
            // clamped to 0..1.
            float progress=Mathf.Clamp01((loop.MotionTick-d.ReleaseTick)/(d.ArrivalTick-d.ReleaseTick));
            EnsureOrb(view);view.Orb.SetActive(true);view.Arc.gameObject.SetActive(false);
            if(heal)view.Healing.Show(from,destination,progress,d.Element);
            else
            {
                // Follows EnemyTrajectoryView.Point with the same 4 used by the Bombard wind-up
                // arc. Over the flight the shell pitches 180° and yaws 90°.
                view.Orb.transform.position=EnemyTrajectoryView.Point(from,destination,progress,4);
                view.Orb.transform.rotation=Quaternion.Euler(progress*180,progress*90,0);
            }
            // The plain warning ring shows only for mortars when no telegraph prefab was given.
            view.Warning.gameObject.SetActive(!heal&&_telegraph==null);
            if(!heal)
            {
                if(_telegraph==null)view.Warning.Circle(destination,
                    (float)EnemySupportSystem.BlastRadius,DangerLook.HostileRim,0.075f);
                else
                {
                    // A telegraph prefab changed through Show destroys the old instance so the
                    // next step clones the new one.
                    if(view.Landing!=null&&view.LandingPrefab!=_telegraph)
                    {
                        Remove(view.Landing.gameObject);view.Landing=null;view.LandingBound=false;
                    }
                    if(view.Landing==null)
                    {
                        view.Landing=Instantiate(_telegraph,view.Root.transform);view.LandingPrefab=_telegraph;
                    }
                    view.Landing.gameObject.SetActive(true);
                    if(!view.LandingBound)
                    {
                        view.Landing.ShowLanding(loop,d);view.LandingBound=true;
                    }
                }
            }
        }

        /// <summary>
        /// Plays a 0.85 s muzzle flash from the captured origin, direction and socket, then recoils
        /// the launcher if one was bound.
        /// </summary>
        void Release(int id,Delivery shell)
        {
            MortarMuzzleFlash muzzle=TakeMuzzle();
            _bursts.Add((muzzle,Time.time+0.85f));
            muzzle.Fire(shell.Origin,shell.Direction,shell.Socket,false);
            if(shell.Launcher!=null)shell.Launcher.RecoilMortar(id);
        }

        /// <summary>
        /// With Other of 0 and an element set there is no effect. With Other of 0 otherwise, a 1.2
        /// s explosion plus an orange blast-radius pulse plays. A positive elemental amount on a
        /// visible recipient plays a buff-up instead of a pulse. Remaining cases pulse green for a
        /// positive amount or grey otherwise.
        /// </summary>
        void Arrived(SimWorld world,in SimEvent e)
        {
            if(e.Other==0&&e.Element!=Element.None)return;
            if(e.Other==0)
            {
                HealingOrbView burst=TakeExplosion();
                _bursts.Add((burst,Time.time+1.2f));burst.Burst(SimSpace.ToWorld(e.Position));
            }
            else if(e.Amount>0&&e.Element!=Element.None&&_enemies!=null
                &&_enemies.TryGetValue(e.Other,out EnemyView recipient)&&recipient!=null)
            {
                // One buff-up object per recipient, created on first use and replayed afterwards.
                if(!_buffUps.TryGetValue(e.Other,out RallyBuffUp buff)||buff==null)
                    _buffUps[e.Other]=buff=RallyBuffUp.Create(_buffRing,recipient.transform);
                buff.Play(1,recipient,ElementPalette.For(e.Element));
                return;
            }
            EnemyState recipientState=world.FindEnemy(e.Other);
            // The ring sits 0.55 beyond the recipient's radius, or is 0.55 if the recipient is not
            // found.
            float targetRadius=recipientState==null?0.55f:(float)recipientState.Radius+0.55f;
            EnemyTrajectoryView pulse=TakePulse();
            pulse.name=e.Other==0?"BombardImpact":"MendingArrival";
            _pulses.Add((pulse,Time.time,SimSpace.ToWorld(e.Position)+Vector3.up*0.06f,
                e.Other==0?new Color(1,0.3f,0.08f):e.Amount>0?new Color(0.4f,1,0.7f):new Color(0.45f,0.55f,0.5f),
                e.Other==0?(float)EnemySupportSystem.BlastRadius:targetRadius));
        }

        /// <summary>
        /// Destroys every live view and effect outright, then empties the pools.
        /// </summary>
        void Clear()
        {
            foreach(Delivery value in _views.Values)
                if(value.Root!=null){value.Root.SetActive(false);Remove(value.Root);}
            _views.Clear();_confirmedFlights.Clear();_missingFlights.Clear();
            foreach(ShieldWaveView value in _waves.Values)if(value!=null)Remove(value.gameObject);_waves.Clear();
            foreach(ShieldWaveView value in _wavePool)if(value!=null)Remove(value.gameObject);_wavePool.Clear();
            foreach(ShieldWaveWarningView value in _waveWarnings.Values)if(value!=null)Remove(value.gameObject);
            _waveWarnings.Clear();
            foreach(ShieldWaveWarningView value in _warningPool)if(value!=null)Remove(value.gameObject);_warningPool.Clear();
            foreach(RallyBuffUp value in _buffUps.Values)if(value!=null)Remove(value.gameObject);_buffUps.Clear();
            foreach(var value in _bursts)if(value.View!=null)
            {
                value.View.gameObject.SetActive(false);
                Remove(value.View.gameObject);
            }
            _bursts.Clear();
            foreach(var value in _pulses)if(value.View!=null)
            {
                value.View.gameObject.SetActive(false);Remove(value.View.gameObject);
            }_pulses.Clear();
            ClearPools();
        }

        /// <summary>
        /// Dropping the loop idles LateUpdate, and the next Show sees a new loop and resets outcome
        /// tracking.
        /// </summary>
        void OnDisable()
        {
            Clear();_loop=null;
        }

        /// <summary>
        /// Destroy is used in play mode; outside play mode DestroyImmediate is used instead.
        /// </summary>
        static void Remove(UnityEngine.Object item)
        {
            if(Application.isPlaying)Destroy(item);else DestroyImmediate(item);
        }
    }
}
