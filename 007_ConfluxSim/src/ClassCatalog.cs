/*
 * Defines the three classes, each pairing an element with the shared Bolt basic and its ultimate,
 * and looks a class up by id.
 */
using System;

namespace Conflux.Sim
{
    public sealed class ClassDef
    {
        public ClassId Id;
        public Element Element;
        public AbilityId Basic;
        public AbilityId Ultimate;
    }

    /// <summary>Immutable definitions of the three classes.</summary>
    public static class ClassCatalog
    {
        /// <summary>
        /// Other code bounds class ids by this array's Count and indexes per-class arrays by id, so
        /// ids must stay below Count.
        /// </summary>
        private static readonly ClassDef[] Defs =
        {
            new ClassDef { Id = ClassId.Pyromancer, Element = Element.Fire, Basic = AbilityId.Bolt, Ultimate = AbilityId.Inferno },
            new ClassDef { Id = ClassId.Cryomancer, Element = Element.Frost, Basic = AbilityId.Bolt, Ultimate = AbilityId.Whiteout },
            new ClassDef { Id = ClassId.Stormcaller, Element = Element.Storm, Basic = AbilityId.Bolt, Ultimate = AbilityId.Tempest },
        };

        public static System.Collections.Generic.IReadOnlyList<ClassDef> All
        {
            get { return Defs; }
        }

        public static ClassDef Get(ClassId id)
        {
            foreach (var def in Defs)
            {
                if (def.Id == id)
                {
                    return def;
                }
            }

            // Unknown ids throw ArgumentException; BotLoadout.Resolve calls Get only for this
            // check.
            throw new ArgumentException(string.Format("No class '{0}' in the catalog.", id), "id");
        }
    }
}
