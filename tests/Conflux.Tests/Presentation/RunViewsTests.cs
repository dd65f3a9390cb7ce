using System;
using System.Linq;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

namespace Conflux.Tests.Presentation
{
    /// <summary>The views of a solo run, as the game joins them, on the engine stand-in.</summary>
    [Collection("Engine")]
    public sealed class RunViewsTests
    {
        /// <summary>
        /// Returns every live EnemyView in the scene, in no set order.
        /// </summary>
        private static EnemyView[] EnemyViews() => Object.FindObjectsByType<EnemyView>(FindObjectsSortMode.None);

        /// <summary>
        /// Ground distance between a view and a sim point: the point is mapped into world space and
        /// only x and z are compared. For example, a view at (1, 5, 1) and a point mapped to (1, 0,
        /// 1.3) are 0.3 apart.
        /// </summary>
        private static float Flat(Vector3 view, Vec2 sim)
        {
            Vector3 at = SimSpace.ToWorld(sim);
            return new Vector2(view.x - at.x, view.z - at.z).magnitude;
        }

        [Fact]
        public void WorldViewDrawsEveryBodyMovesItWithTheWorldAndDropsTheDead()
        {
            var (runner, world) = Stage.Run();
            SimWorld sim = runner.Loop.World;
            // Waits for the first enemies, then takes one more step so their views exist.
            Assert.True(Stage.StepUntil(() => sim.Enemies.Count > 0));
            Stage.Steps(1);
            Assert.Equal(4, sim.Players.Count);
            foreach (PlayerState player in sim.Players)
                Assert.True(Flat(world.PlayerViewOf(player.Id).transform.position, player.Position) < 0.5f);
            // The sorted id lists must match exactly: one view per enemy and no extra views.
            Assert.Equal(sim.Enemies.Select(e => e.Id).OrderBy(id => id), EnemyViews().Select(v => v.EnemyId).OrderBy(id => id));

            // The enemies close in: each view follows its body.
            EnemyState walker = sim.Enemies[0];
            Vector3 before = EnemyViews().Single(v => v.EnemyId == walker.Id).transform.position;
            Stage.Steps(30);
            Vector3 after = EnemyViews().Single(v => v.EnemyId == walker.Id).transform.position;
            Assert.True(Vector3.Distance(before, after) > 0.5f);
            Assert.True(Flat(after, walker.Position) < 0.5f);

            // The bots kill one; its body goes once the corpse has shown.
            int[] standing = sim.Enemies.Select(e => e.Id).ToArray();
            // Allows up to 3000 steps for the bots to kill one enemy.
            Assert.True(Stage.StepUntil(() => sim.Enemies.Count < standing.Length, 3000));
            int dead = standing.Except(sim.Enemies.Select(e => e.Id)).First();
            // The dead enemy's view can outlive its body while the corpse shows, so the test waits
            // up to 600 steps for it to go.
            Assert.True(Stage.StepUntil(() => EnemyViews().All(v => v.EnemyId != dead), 600));
        }

        [Fact]
        public void HazardViewShowsAHazardAndEndsIt()
        {
            var (runner, _) = Stage.Run();
            Stage.Steps(10);
            SimWorld sim = runner.Loop.World;
            // A fire elite's slam leaves a burning patch that lives three seconds.
            EnemyState bruiser = sim.SpawnEnemy(EnemyKind.Bruiser, sim.Players[0].Position + new Vec2((SimScalar)2, SimScalar.Zero));
            bruiser.ElementalAffinity = Element.Fire;
            Assert.True(Stage.StepUntil(() => sim.Hazards.Any(h => h.Kind == HazardKind.EliteFirePatch), 1200));
            HazardState patch = sim.Hazards.First(h => h.Kind == HazardKind.EliteFirePatch);
            // Two steps give the hazard view time to appear.
            Stage.Steps(2);
            HazardView shown = Object.FindObjectsByType<HazardView>(FindObjectsSortMode.None).Single(v => v.Kind == HazardKind.EliteFirePatch);
            Assert.True(Flat(shown.transform.position, patch.Position) < 0.01f);
            Assert.True(Stage.StepUntil(() => !sim.Hazards.Contains(patch), 600));
            // A hazard's view is deactivated rather than required to be destroyed, so activeSelf
            // is checked.
            Assert.True(Stage.StepUntil(() => !shown.gameObject.activeSelf, 60));
        }

        [Fact]
        public void AnEventOfTheSimPlaysItsCueThroughAudioViewAndItsVoices()
        {
            AudioView audio = null;
            var (runner, _) = Stage.Run((runner, world) =>
            {
                // Every catalog cue gets a one-second clip named by its key, so a playing source's
                // clip name shows which cue it plays.
                var bank = ScriptableObject.CreateInstance<SoundBank>().Wire("_entries", CueCatalog.All
                    .Select(cue => new SoundBank.Entry { Key = cue.Key, Clips = new[] { AudioClip.Create(cue.Key, 44100, 1, 44100, false) } })
                    .ToArray());
                audio = new GameObject("Audio").AddComponent<AudioView>()
                    .Wire("_runner", runner).Wire("_world", world).Wire("_bank", bank);
            });
            SimWorld sim = runner.Loop.World;
            Assert.True(Stage.StepUntil(() => sim.Enemies.Count > 0));
            int enemies = sim.Enemies.Count;
            Assert.True(Stage.StepUntil(() => sim.Enemies.Count < enemies, 3000));
            Stage.Steps(1);
            // The kill must leave a source playing an enemy.death clip.
            Assert.Contains(audio.Pool.GetComponents<AudioSource>(), source => source.isPlaying && source.clip.name.StartsWith("enemy.death"));
        }

        [Fact]
        public void LosingTheWindowsFocusMutesTheMasterAsTheProfileAsksAndRegainingItRestoresIt()
        {
            var mixer = new AudioMixer("Master");
            // A fresh start: the view of an earlier test is no longer the bound one.
            AudioView.ForgetInstance();
            Stage.Run((runner, world) => new GameObject("Audio").AddComponent<AudioView>()
                .Wire("_runner", runner).Wire("_world", world).Wire("_mixer", mixer));
            // The finally block restores focus, so later tests start with the window focused.
            Preferences.Change(d => d.muteWhenUnfocused = true);
            try
            {
                EngineHost.SetFocus(false);
                Assert.True(mixer.GetFloat(AudioVolumes.Master, out float unfocused));
                // -80 dB is the muted master level.
                Assert.Equal(-80f, unfocused);
                EngineHost.SetFocus(true);
                Assert.True(mixer.GetFloat(AudioVolumes.Master, out float focused));
                // Regaining focus restores the dB value derived from the saved master volume.
                Assert.Equal(AudioVolumes.ToDb(Preferences.Current.masterVolume), focused);
            }
            finally { EngineHost.SetFocus(true); }
        }

        [Fact]
        public void RoomViewBuildsTheRoomWithItsDoorsAndDoorViewOpensThemWhenItClears()
        {
            RoomView room = null;
            var (runner, _) = Stage.Run((runner, world) =>
            {
                var go = new GameObject("Room");
                room = go.AddComponent<RoomView>().Wire("_runner", runner).Wire("_kits", Stage.Kits());
                // The door view sits on the same object and is fed the room view.
                go.AddComponent<DoorView>().Wire("_runner", runner).Wire("_room", room);
            });
            Stage.Steps(1);
            RoomLayout layout = runner.Layout;
            // The room view holds the runner's own layout object, not a copy.
            Assert.Same(layout, room.Layout);
            Assert.Equal(Stage.Cells(layout), Stage.Tiles(room));
            Assert.NotEmpty(layout.Doors);
            for (int slot = 0; slot < layout.Doors.Count; slot++)
                Assert.True(Flat(room.DoorAnchor(slot).position, layout.Doors[slot].Position) < 0.01f);
            Assert.All(Portals(room, layout), portal => Assert.False(portal.gameObject.activeSelf));

            // The bots clear the room; the doors open.
            RunState run = runner.Loop.World.Run;
            Assert.True(Stage.StepUntil(() => run.Phase == RoomPhase.Cleared, 6000));
            // Clearing the room alone does not open the portals.
            Assert.All(Portals(room, layout), portal => Assert.False(portal.gameObject.activeSelf));
            // The level's card, which holds the doors, picked as the card screen does.
            Assert.True(runner.Queue(PlayerAction.PickCard(run.For(runner.PlayerId).HandLevel, 0)));
            // The portals open within 300 steps of the pick.
            Assert.True(Stage.StepUntil(() => Portals(room, layout).All(portal => portal.gameObject.activeSelf), 300));
        }

        /// <summary>
        /// Finds the child named "Rift Portal" under each door anchor, in slot order.
        /// </summary>
        private static Transform[] Portals(RoomView room, RoomLayout layout)
            => Enumerable.Range(0, layout.Doors.Count).Select(slot => room.DoorAnchor(slot).Find("Rift Portal")).ToArray();
    }
}
