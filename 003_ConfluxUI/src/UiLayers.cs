using UnityEngine.UIElements;

namespace Conflux.UI
{
    // The named draw layers of the interface, so a layer never invents a magic order.
    public enum UiLayer
    {
        EnemyOverlay,
        PlayerBars,
        Hud,
        ReactionLabels,
        UltimateNames,
        Screens,
        Menu,
        Backdrop,
        StationLabels,
        Boot,
        TouchControls,
        ViewportMask,
    }

    public static class UiLayers
    {
        /// <summary>
        /// Inserts before the first child whose rank orders above this one, so equal ranks keep the
        /// order they were added in. Children with no rank are never a stopping point, and an empty
        /// root takes the layer at index 0.
        /// </summary>
        public static void Add(VisualElement root, VisualElement layer, UiLayer rank)
        {
            // Navigation keys belong to the layer that owns the focused item;
            // heavy effects and decorative layers have nothing to traverse.
            NoKeyNav.Install(root);
            layer.userData = new Rank(rank);
            int i = root.childCount;
            for (var c = 0; c < root.childCount; c++)
                if (root[c].userData is Rank r && Order(r.Layer) > Order(rank))
                {
                    i = c;
                    break;
                }
            root.Insert(i, layer);
        }

        /// <summary>
        /// Enum position is the default order; the exceptions sit between whole ranks. ViewportMask
        /// at -1 goes under EnemyOverlay (0), StationLabels 1.25 and Backdrop 1.5 fall between
        /// PlayerBars (1) and Hud (2), and TouchControls 5.5 between Screens (5) and Menu (6).
        /// </summary>
        public static float Order(UiLayer layer) => layer switch
        {
            UiLayer.ViewportMask => -1f,
            UiLayer.TouchControls => 5.5f,
            UiLayer.StationLabels => 1.25f,
            UiLayer.Backdrop => 1.5f,
            _ => (float) layer
        };

        // The world-space layers, shared by hiding the world while paused and the first seconds of the intro.
        public static bool IsWorld(UiLayer layer) => layer is UiLayer.EnemyOverlay or UiLayer.PlayerBars or UiLayer.ReactionLabels or UiLayer.UltimateNames or UiLayer.StationLabels;

        /// <summary>
        /// Affects only layers added through Add, since the Rank tag is what marks a child as
        /// world.
        /// </summary>
        public static void ShowWorld(VisualElement root, bool show)
        {
            if (root == null) return;
            for (var i = 0; i < root.childCount; i++)
                if (root[i].userData is Rank r && IsWorld(r.Layer)) root[i].style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Uses opacity rather than display, so the world layers keep their layout while invisible
        /// and can fade back in.
        /// </summary>
        public static void FadeWorldForIntro(VisualElement root, bool intro)
        {
            if (root == null) return;
            for (var i = 0; i < root.childCount; i++)
                if (root[i].userData is Rank r && IsWorld(r.Layer)) root[i].style.opacity = intro ? 0f : 1f;
        }

        /// <summary>
        /// Private tag type, so no other userData value can be taken for a layer rank.
        /// </summary>
        sealed class Rank
        {
            public readonly UiLayer Layer;
            public Rank(UiLayer layer) => Layer = layer;
        }
    }
}
