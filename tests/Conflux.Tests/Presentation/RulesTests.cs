using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using Xunit;

namespace Conflux.Tests.Presentation
{
    /// <summary>The rules the views' jobs rest on.</summary>
    [Collection("Engine")]
    public sealed class RulesTests
    {
        [Fact]
        public void VoicePoolCapsAKeyGivesTheWeakestWayAndFreesWhatEnded()
        {
            VoicePool pool = null;
            Stage.Load(() => pool = new GameObject("Voices").AddComponent<VoicePool>());
            pool.Build(3);
            var clip = AudioClip.Create("one second", 44100, 1, 44100, false);
            var hit = new CueSpec("hit", CueGroup.Sfx, CueMix.Shared, 2, 10);
            Voice Play(in CueSpec spec)
            {
                Voice voice = pool.Play(spec, clip, null, 1f, 1f, 0f);
                Stage.Steps(1);
                return voice;
            }

            // A key at its cap gives up its oldest.
            Voice first = Play(hit), second = Play(hit), third = Play(hit);
            Assert.False(pool.Owns(first));
            Assert.True(pool.Owns(second) && pool.Owns(third));

            // A full pool refuses a lesser sound and gives its weakest, oldest first, to a greater.
            Voice sting = Play(new CueSpec("sting", CueGroup.Sting, CueMix.Centred, 0, 50));
            Assert.False(Play(new CueSpec("step", CueGroup.Sfx, CueMix.Shared, 0, 5)).Valid);
            Voice boss = Play(new CueSpec("boss", CueGroup.Sfx, CueMix.Shared, 0, 40));
            Assert.True(pool.Owns(boss) && pool.Owns(sting) && pool.Owns(third));
            Assert.False(pool.Owns(second));

            // A fade frees its voice after its seconds; a sound that ran its course frees its own.
            pool.FadeOut(boss, 0.1f);
            Stage.Steps(8);
            Assert.False(pool.Owns(boss));
            Assert.True(pool.Owns(sting));
            Stage.Steps(60);
            Assert.False(pool.Owns(sting) || pool.Owns(third));
        }

        [Fact]
        public void RoomViewRebuildsANewLayoutFromItsPool()
        {
            RoomView room = null;
            Stage.Load(() => room = new GameObject("Room").AddComponent<RoomView>().Wire("_kits", Stage.Kits()));
            RoomLayout big = RoomGen.Build(7, 1, 1, new RoomSpec(RoomReward.Gold), RoomArchetype.Arena);
            RoomLayout other = RoomGen.Build(8, 1, 2, new RoomSpec(RoomReward.Gold), RoomArchetype.Round);
            Assert.NotEqual(Stage.Cells(big), Stage.Cells(other));
            room.Build(big, null);
            room.Build(other, null);
            Assert.Equal(Stage.Cells(other), Stage.Tiles(room));
            room.Build(big, null);
            Assert.Equal(Stage.Cells(big), Stage.Tiles(room));
        }
    }
}
