using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.Game
{
    /// <summary>
    /// Whether a screen point lands on a VISIBLE UI control, so the test is
    /// about what is drawn there, not about what is laid out there.<para/>
    /// Screen-space documents are picked at the point; a pick only counts
    /// where it lands on shown, painted UI. A world-space document counts
    /// only where the camera's ray hits one of its colliders.</summary>
    public static class PointerOverUi
    {
        static readonly HashSet<IPanel> Seen = new HashSet<IPanel>();

        /// <summary>True if some drawn UI overlaps the screen point
        /// <b>and</b> could have picked it.</summary>
        public static bool At(Vector2 screen, Camera camera)
        {
            // Seen stops two documents that share one panel from being picked twice.
            Seen.Clear();
            try
            {
                foreach (UIDocument document in Object.FindObjectsByType<UIDocument>())
                {
                    if (document == null || !document.isActiveAndEnabled) continue;
                    if (document.panelSettings != null && document.panelSettings.renderMode == PanelRenderMode.WorldSpace)
                    {
                        // A world-space panel is in the game, not over it: it
                        // counts only where the ray physically lands on it.
                        if (!HitsWorldDocument(document, screen, camera)) continue;
                        // A world-space hit ends the search; a miss moves on to the next document.
                        return true;
                    }
                    IPanel panel = document.rootVisualElement?.panel;
                    if (panel == null || !Seen.Add(panel)) continue;
                    // Unity's screen origin is bottom-left while panels use top-left, so y is
                    // flipped.
                    Vector2 local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
                    if (Blocks(panel.Pick(local), panel))
                        return true;
                }
                return false;
            }
            finally { Seen.Clear(); }
        }

        /// <summary>True when a picked element is shown UI: pickable, not
        /// hidden, not faded below 0.05 opacity, not inside a
        /// <see cref="CombatPassthrough"/> element, and — when it spans the
        /// whole panel — actually painting something.</summary>
        public static bool Blocks(VisualElement picked, IPanel panel)
        {
            // The panel root counts as empty space, not UI.
            if (picked == null || panel == null || picked == panel.visualTree) return false;
            if (picked.pickingMode == PickingMode.Ignore) return false;
            IResolvedStyle style = picked.resolvedStyle;
            if (style.visibility == Visibility.Hidden || style.display == DisplayStyle.None) return false;

            float opacity = 1f;
            for (VisualElement e = picked; e != null; e = e.hierarchy.parent)
            {
                // Opacity multiplies up the parent chain: 0.5 under 0.08 gives 0.04, which is
                // below the cutoff.
                if (e.ClassListContains(CombatPassthrough)) return false;
                opacity *= e.resolvedStyle.opacity;
            }
            if (opacity < 0.05f) return false;

            Rect screen = panel.visualTree.worldBound;
            Rect hit = picked.worldBound;
            // Within one pixel of every panel edge counts as spanning the whole screen.
            bool spansScreen = hit.xMin <= screen.xMin + 1f && hit.yMin <= screen.yMin + 1f && hit.xMax >= screen.xMax - 1f && hit.yMax >= screen.yMax - 1f;
            // A full-screen element only blocks when it actually paints something.
            return !spansScreen || !Paintless(picked);
        }

        public const string CombatPassthrough = "combat-passthrough";

        /// <summary>True when this element draws no pixel: no painted
        /// background, and no text when it is a label. A border or margin
        /// is deliberately NOT visible, so a transparent shell stretching
        /// the panel gets no say over the game's controls.</summary>
        static bool Paintless(VisualElement element)
        {
            IResolvedStyle shown = element.resolvedStyle;
            Background background = shown.backgroundImage;
            // Background alpha below 0.01 counts as unpainted.
            if (shown.backgroundColor.a >= 0.01f
                || background.texture != null || background.sprite != null
                || background.renderTexture != null || background.vectorImage != null)
                return false;
            return !(element is TextElement label) || string.IsNullOrEmpty(label.text);
        }

        /// <summary>True when the camera's ray through the screen point hits
        /// any enabled collider on the document.</summary>
        static bool HitsWorldDocument(UIDocument document, Vector2 screen, Camera camera)
        {
            if (camera == null) return false;
            Ray ray = camera.ScreenPointToRay(screen);
            foreach (Collider collider in document.GetComponents<Collider>())
                if (collider != null && collider.enabled && collider.Raycast(ray, out _, float.MaxValue))
                    return true;
            return false;
        }
    }
}
