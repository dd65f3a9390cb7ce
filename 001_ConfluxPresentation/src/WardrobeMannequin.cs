using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>The wardrobe's standing figure: the player's character dressed in its class
    /// material and its equipped cosmetics. The class is the previewed one if set, else the
    /// claimed or stored one.</summary>
    public sealed class WardrobeMannequin : MonoBehaviour
    {
        [SerializeField]
        private Renderer[] _worn = System.Array.Empty<Renderer>();

        /// <summary>One material per playable class; the figure's body is painted in the
        /// selected class's one.</summary>
        [SerializeField]
        private Material[] _classMaterials = System.Array.Empty<Material>();

        /// <summary>When set, the class the figure is dressed in regardless of the stored pick.
        /// Null reads <see cref="Standing"/>.</summary>
        public static ClassId? Previewing;

        /// <summary>The figure's cosmetic wear component, cached.</summary>
        CosmeticWear _wear;
        /// <summary>
        /// Null means nothing is dressed yet, so the next Update dresses whichever class is
        /// current.
        /// </summary>
        ClassId? _dressed;

        /// <summary>The class claimed at this launch, else the stored pick.</summary>
        public static ClassId Standing => RunLaunch.Claimed ?? Preferences.Class ?? default;

        /// <summary>Hands in the renderers to paint and the class materials.</summary>
        public void Configure(Renderer[] worn, Material[] classMaterials)
        {
            _worn = worn;
            _classMaterials = classMaterials;
        }

        private void OnEnable()
        {
            _dressed = null; // re-dress on the next update
        }

        void Update()
        {
            // Dress the previewed class, else the standing one, when it changes.
            var cls = Previewing ?? Standing;
            // Comparing with the last dressed class means the body materials are repainted only
            // when the class changes, not every frame.
            if (_dressed != cls) Dress(cls);

            // Re-wear the cosmetics when an equipped slot no longer matches what is worn.
            var w = Wear;
            if (w != null)
            {
                var a0 = PlayerAchievements.Equipped(cls, CosmeticSlot.Cape);
                var a1 = PlayerAchievements.Equipped(cls, CosmeticSlot.Hat);
                var a2 = PlayerAchievements.Equipped(cls, CosmeticSlot.Staff);
                // Polled every frame, so equipping something elsewhere shows on the figure without
                // any event being raised.
                if (a0 != w.Worn(CosmeticSlot.Cape) || a1 != w.Worn(CosmeticSlot.Hat) || a2 != w.Worn(CosmeticSlot.Staff))
                    WearEquipped(cls);
            }
        }

        /// <summary>The figure's cosmetic wear, cached.</summary>
        CosmeticWear Wear => _wear != null ? _wear : (_wear = GetComponent<CosmeticWear>());

        /// <summary>Dress the cosmetics equipped for <paramref name="cls"/>.</summary>
        void WearEquipped(ClassId cls)
        {
            // The final true is passed on to CosmeticWear; its meaning is set there.
            if (Wear != null) Wear.Wear(cls, PlayerAchievements.Equipped(cls, CosmeticSlot.Cape), PlayerAchievements.Equipped(cls, CosmeticSlot.Hat), PlayerAchievements.Equipped(cls, CosmeticSlot.Staff), true);
        }

        /// <summary>Paint the body in <paramref name="cls"/>'s material and wear its cosmetics.
        /// Piece materials are left as they are.</summary>
        public void Dress(ClassId cls)
        {
            _dressed = cls;
            WearEquipped(cls);
            // The class's own material, found by name rather than by array order.
            var pick = System.Array.Find(_classMaterials, m => m != null && m.name == ClassLook.MaterialName(cls));
            if (pick == null) return;
            foreach (var r in _worn)
            {
                if (r == null) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (!PlayerView.IsPieceMaterial(mats[i])) mats[i] = pick;
                // The array is assigned back because changes made to the copy returned by
                // sharedMaterials do not reach the renderer.
                r.sharedMaterials = mats;
            }
        }
    }
}
