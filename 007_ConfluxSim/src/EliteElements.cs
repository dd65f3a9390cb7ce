/*
 * Gives elite enemies an elemental affinity that depends only on the run seed, floor, room, enemy
 * id, kind and room theme, so the same replay always yields the same element. Assign writes the
 * result onto the enemy, For makes the decision, and Mix hashes the inputs.
 */
namespace Conflux.Sim;

public static class EliteElements
{
    // Pure function of replay fields and immutable floor/theme tuning.
    public static void Assign(SimWorld world, EnemyState enemy)
    {
        var run = world.Run;
        // A run with no layout, or a practice run, always leaves the enemy without an element.
        enemy.ElementalAffinity = run?.Layout is null || run.Practice is not null
            ? Element.None
            : For(run.RunSeed, run.ScalingFloor, run.Room, enemy.Id, enemy.Kind, run.Layout.Theme);
    }

    public static Element For(int seed, int floor, int room, int enemyId, EnemyKind kind, RoomTheme theme)
    {
        if (!EnemyCatalog.IsElite(kind))
        {
            return Element.None;
        }
        var percent = Tuning.ElementalElitePercent(floor);
        if (percent <= 0)
        {
            return Element.None;
        }
        // With percent 25, a hash where hash % 100 is below 25 passes. The salt differs from the
        // Sanctum pick, so the two rolls are independent.
        if (Mix(seed, floor, room, enemyId, 0x454C4954 /* ELIT */) % 100 >= (uint)percent)
        {
            return Element.None;
        }
        // Sanctum casts a second hash % 3 to Element, choosing among the values 0, 1 and 2.
        return theme switch
        {
            RoomTheme.Forge => Element.Fire,
            RoomTheme.Catacomb => Element.Frost,
            RoomTheme.Library => Element.Storm,
            RoomTheme.Sanctum => (Element)(int)(Mix(seed, floor, room, enemyId, 0x454C454D /* ELEM */) % 3),
            _ => Element.None,
        };
    }

    private static uint Mix(int seed, int floor, int room, int id, int salt)
    {
        unchecked
        {
            // The multiplies wrap in unchecked arithmetic. The shift-and-multiply rounds below
            // spread the high bits into the low digits that % 100 reads.
            var h = (((((uint)seed ^ (uint)salt ^ (uint)floor) * 16777619U) ^ (uint)room) * 16777619U ^ (uint)id) * 16777619U;
            h = (h ^ (h >> 16)) * 0x7feb352dU;
            h = (h ^ (h >> 15)) * 0x846ca68bU;
            return h ^ (h >> 16);
        }
    }
}
