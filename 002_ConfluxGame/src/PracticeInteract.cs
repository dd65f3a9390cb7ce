using System.Runtime.CompilerServices;
using Conflux.Sim;

namespace Conflux.Game;

/// <summary>
/// Everything the practice room can be asked to do, in the one place its labels and
/// its geometry live. The simulation decides what a round may change; this class is
/// only the map between "the local player pressed Interact" and an action the host
/// already runs.
/// </summary>
public static class PracticeInteract
{
    public const string ShrineText = "Skill Reset";
    public const string SpawnerText = "Spawner";
    public const string RackText = "Equipment Rack";
    public const string CooldownOnText = "Cooldown ON";
    public const string CooldownOffText = "Cooldown OFF";
    public const string ShrinePrompt = "Reset Tree";
    public const string SpawnerPrompt = "Spawn Enemies";
    public const string LeverPrompt = "Toggle Cooldown";
    public const string RackPrompt = "Equipment Rack";

    /// <summary>Built once per layout rather than on every prompt lookup.</summary>
    static readonly ConditionalWeakTable<RoomLayout, Geometry> Geometries = new();

    /// <summary>
    /// The table holds each layout weakly, so a layout that goes out of use takes its cached
    /// geometry with it instead of pinning it in memory.
    /// </summary>
    public static Geometry GeometryFor(RoomLayout layout) =>
        Geometries.GetValue(layout, static key => new Geometry(key));

    /// <summary>The lever's word: OFF while cooldowns are switched off, ON otherwise.</summary>
    public static string LeverText(bool noCooldowns) => noCooldowns ? CooldownOffText : CooldownOnText;

    /// <summary>
    /// Order matters: entry i pairs with Geometry.Bounds(i), so the first three geometry slots are
    /// these classes' pedestals in this order.
    /// </summary>
    public static readonly ClassId[] PedestalClasses = { ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller };

    /// <summary>
    /// The nearest practice prop within <see cref="Tuning.InteractRange"/> of
    /// <paramref name="player"/>, or nothing. The pedestal of the member's own class
    /// is not offered.
    /// </summary>
    public static PracticePrompt PromptFor(RunState? run, PlayerState? player, RunPlayer? member)
    {
        // A finished run, a dead player or a room that is not the practice room offers no prompt
        // at all.
        if (run?.Practice is null || run.Over || run.Layout is null || player is null || !player.Alive)
            return PracticePrompt.None;

        var geometry = GeometryFor(run.Layout);
        var best = PracticePrompt.None;
        var bestDistance = float.MaxValue;
        // Strictly nearer wins; on an exact tie the prop considered first keeps the prompt, so the
        // call order below breaks ties.
        void Consider(in Footprint prop, PracticePrompt prompt)
        {
            var d = prop.DistanceTo(player.Position);
            // A prop at exactly InteractRange still counts; only a greater distance is out of
            // reach.
            if (d > (float)Tuning.InteractRange || d >= bestDistance) return;
            best = prompt;
            bestDistance = d;
        }

        // Geometry indices: 0..2 pedestals, 3 shrine, 4 lever, 5 spawner, 6 rack, matching the
        // arrays built in Geometry.
        Consider(Footprint.Rect(geometry.Bounds(3)), new PracticePrompt(PracticeProp.Shrine));
        Consider(Footprint.Rect(geometry.Bounds(5)), new PracticePrompt(PracticeProp.Spawner));
        Consider(Footprint.Rect(geometry.Bounds(4)), new PracticePrompt(PracticeProp.Lever));
        Consider(Footprint.Rect(geometry.Bounds(6)), new PracticePrompt(PracticeProp.Rack));
        for (var i = 0; i < PedestalClasses.Length; i++)
        {
            // With no member, every pedestal is offered, including one that may match the player's
            // class.
            if (member is not null && member.Class == PedestalClasses[i]) continue;
            Consider(Footprint.Rect(geometry.Bounds(i)), new PracticePrompt(PracticeProp.Pedestal, PedestalClasses[i]));
        }
        return best;
    }

    /// <summary>
    /// An unknown prop reads as an empty label rather than throwing.
    /// </summary>
    public static string Label(PracticePrompt prompt) => prompt.Prop switch
    {
        PracticeProp.Shrine => ShrinePrompt,
        PracticeProp.Spawner => SpawnerPrompt,
        PracticeProp.Lever => LeverPrompt,
        PracticeProp.Rack => RackPrompt,
        PracticeProp.Pedestal => prompt.Class.ToString(),
        _ => string.Empty,
    };

    /// <summary>
    /// Positions and bounds share one index scheme; a new prop must be added to both arrays at the
    /// same index.
    /// </summary>
    public sealed class Geometry
    {
        readonly Vec2[] _positions;
        readonly Box[] _bounds;

        internal Geometry(RoomLayout layout)
        {
            _positions = new[]
            {
                PracticeArena.Pedestal(layout, 0),
                PracticeArena.Pedestal(layout, 1),
                PracticeArena.Pedestal(layout, 2),
                PracticeArena.Shrine(layout),
                PracticeArena.Lever(layout),
                PracticeArena.Spawner(layout),
                PracticeArena.Rack(layout),
            };
            _bounds = new[]
            {
                PracticeArena.PedestalBox(layout, 0),
                PracticeArena.PedestalBox(layout, 1),
                PracticeArena.PedestalBox(layout, 2),
                PracticeArena.ShrineBox(layout),
                PracticeArena.LeverBox(layout),
                PracticeArena.SpawnerBox(layout),
                PracticeArena.RackBox(layout),
            };
        }

        public Vec2 Position(int index) => _positions[index];
        public Box Bounds(int index) => _bounds[index];
    }
}
