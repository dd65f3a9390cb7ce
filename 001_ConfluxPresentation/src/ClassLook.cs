using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// What a class wears, carries and glows with, by the names of the pieces a rig is looked up by.
    /// </summary>
    public static class ClassLook
    {
        public const string StormName = "TempestClouds";
        public const string StaffName = "Staff";

        /// <summary>
        /// The class identifier's name is appended as is, for example the aura for the Cryomancer
        /// is looked up as "AuraCryomancer".
        /// </summary>
        public static string AuraName(ClassId id) => "Aura" + id;
        public static string MaterialName(ClassId id) => "Mage" + id;

        // Each class's robe colour.
        static readonly Color PyromancerRobe = new Color(0.76f, 0.353f, 0.118f);
        static readonly Color CryomancerRobe = new Color(0.176f, 0.498f, 0.659f);
        static readonly Color StormcallerRobe = new Color(0.357f, 0.204f, 0.659f);

        public readonly struct Look
        {
            public readonly Color Rim;
            public readonly string Prop;
            public readonly string OffHand;
            /// <summary>Null unless the class has a bespoke aura piece.</summary>
            public readonly string Aura;

            public Look(Color rim, string prop, string offHand, string aura)
            {
                Rim = rim; Prop = prop; OffHand = offHand; Aura = aura;
            }
        }

        /// <summary>
        /// Any class other than these two, including ones added later, falls back to the pyromancer
        /// robe.
        /// </summary>
        public static Color RobeColor(ClassId id) => id switch
        {
            ClassId.Cryomancer => CryomancerRobe,
            ClassId.Stormcaller => StormcallerRobe,
            _ => PyromancerRobe,
        };

        /// <summary>
        /// The rim colour is the class element's palette colour; every class gets the same staff
        /// and an aura name, so the aura is never null here.
        /// </summary>
        public static Look For(ClassId id) => new Look(
            ElementPalette.For(ClassCatalog.Get(id).Element),
            StaffName,
            null,                                   // no class carries anything off-hand
            AuraName(id));
    }
}
