// Stands in for the Unity engine: a small flexbox layout (sizes, padding, margins, grow/shrink, alignment,
// absolute insets, measured text) so that layout, worldBound, resolvedStyle sizes and GeometryChangedEvent read back.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    static class LayoutEngine
    {
        /// <summary>
        /// Text is sized by fixed ratios of the font size, 0.55 of it per character and 1.3 of it
        /// per line. Unity instead measures the font's actual glyphs, so widths and heights here
        /// only approximate the engine's.
        /// </summary>
        const float CharWidth = 0.55f, LineHeight = 1.3f;

        // Lays out the panel; sends GeometryChangedEvent for each changed element and tells whether any changed.
        internal static bool Run(Panel panel)
        {
            var changed = new List<VisualElement>();
            Vector2 size = panel.Size;
            if (panel.WorldSpace)
            {
                // A world-space document is as large as its content.
                Set(panel.visualTree, new Rect(0f, 0f, size.x, size.y), changed);
                foreach (VisualElement root in panel.visualTree.ChildList.ToArray())
                {
                    Vector2 natural = Measure(root, new Vector2(float.NaN, float.NaN));
                    Place(root, new Rect(0f, 0f, natural.x, natural.y), changed);
                }
            }
            else Place(panel.visualTree, new Rect(0f, 0f, size.x, size.y), changed);

            foreach (VisualElement element in changed)
            {
                if (element.Panel != panel) continue;
                using (var e = GeometryChangedEvent.GetPooled())
                {
                    e.newRect = element.layout;
                    VisualElement.Dispatch(e, element);
                }
            }
            return changed.Count > 0;
        }

        static void Set(VisualElement element, Rect rect, List<VisualElement> changed)
        {
            if (element._laidOut && element._layout == rect) return;
            changed.Add(element);
            element._layout = rect;
            element._laidOut = true;
            element._repaint = true;
        }

        static void Place(VisualElement element, Rect rect, List<VisualElement> changed)
        {
            Set(element, rect, changed);
            Arrange(element, changed);
        }

        static bool Shown(VisualElement e) => e.resolvedStyle.display != DisplayStyle.None;
        static bool Absolute(VisualElement e) => e.style.position.keyword == StyleKeyword.Undefined && e.style.position.value == Position.Absolute;
        /// <summary>
        /// Only Row counts as a row here. RowReverse lays out as a column, and ColumnReverse as a
        /// plain top-down column. Unity lays out both reverse directions from the far end.
        /// </summary>
        static bool Row(VisualElement e) => e.style.flexDirection.keyword == StyleKeyword.Undefined && e.style.flexDirection.value == FlexDirection.Row;

        static bool Has(StyleLength l) => l.keyword == StyleKeyword.Undefined;
        static float Px(StyleLength l, float of) => Has(l) ? l.value.Resolve(float.IsNaN(of) ? 0f : of) : 0f;
        static float Num(StyleFloat f, float fallback) => f.keyword == StyleKeyword.Undefined ? f.value : fallback;

        // A length that can be known: a pixel value, or a percentage of a known size.
        static bool Known(StyleLength l, float of, out float px)
        {
            px = 0f;
            if (!Has(l) || (l.value.unit == LengthUnit.Percent && float.IsNaN(of))) return false;
            px = l.value.Resolve(of);
            return true;
        }

        static float Clamp(float v, StyleLength min, StyleLength max, float of)
        {
            if (Known(max, of, out float hi)) v = Mathf.Min(v, hi);
            if (Known(min, of, out float lo)) v = Mathf.Max(v, lo);
            return Mathf.Max(0f, v);
        }

        // Padding plus border on each side: left, top, right, bottom.
        internal static Vector4 Inset(VisualElement e, float of)
        {
            InlineStyle s = e.style;
            return new Vector4(Px(s.paddingLeft, of) + Num(s.borderLeftWidth, 0f), Px(s.paddingTop, of) + Num(s.borderTopWidth, 0f),
                Px(s.paddingRight, of) + Num(s.borderRightWidth, 0f), Px(s.paddingBottom, of) + Num(s.borderBottomWidth, 0f));
        }

        static Vector4 Margin(VisualElement e, float of)
        {
            InlineStyle s = e.style;
            return new Vector4(Px(s.marginLeft, of), Px(s.marginTop, of), Px(s.marginRight, of), Px(s.marginBottom, of));
        }

        // The element's border-box size when nothing stretches it.
        static Vector2 Measure(VisualElement e, Vector2 available)
        {
            InlineStyle s = e.style;
            Vector4 inset = Inset(e, available.x);
            bool hasW = Known(s.width, available.x, out float w);
            bool hasH = Known(s.height, available.y, out float h);
            if (!hasW || !hasH)
            {
                float innerW = (hasW ? w : available.x) - inset.x - inset.z;
                Vector2 content = Vector2.zero;
                string text = e.MeasuredText;
                if (!string.IsNullOrEmpty(text)) content = MeasureText(e, text, innerW);
                bool row = Row(e);
                foreach (VisualElement child in e.ChildList)
                {
                    if (!Shown(child) || Absolute(child)) continue;
                    Vector4 m = Margin(child, innerW);
                    Vector2 c = Measure(child, new Vector2(innerW - m.x - m.z, float.NaN));
                    c += new Vector2(m.x + m.z, m.y + m.w);
                    content = row ? new Vector2(content.x + c.x, Mathf.Max(content.y, c.y)) : new Vector2(Mathf.Max(content.x, c.x), content.y + c.y);
                }
                if (!hasW) w = content.x + inset.x + inset.z;
                if (!hasH) h = content.y + inset.y + inset.w;
            }
            return new Vector2(Clamp(w, s.minWidth, s.maxWidth, available.x), Clamp(h, s.minHeight, s.maxHeight, available.y));
        }

        static Vector2 MeasureText(VisualElement e, string text, float width)
        {
            float size = e.resolvedStyle.fontSize;
            // Text wraps whenever the width is known and positive, whatever whiteSpace or
            // letterSpacing say. In Unity, NoWrap keeps each line whole and letter spacing widens
            // the text.
            bool wrap = !float.IsNaN(width) && width > 0f;
            float widest = 0f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                float lineWidth = line.Length * size * CharWidth;
                int rows = wrap && lineWidth > width ? Mathf.CeilToInt(lineWidth / width) : 1;
                widest = Mathf.Max(widest, wrap ? Mathf.Min(lineWidth, width) : lineWidth);
                lines += rows;
            }
            return new Vector2(widest, lines * size * LineHeight);
        }

        // Places the children inside an element already placed.
        static void Arrange(VisualElement e, List<VisualElement> changed)
        {
            Rect box = e.layout;
            Vector4 inset = Inset(e, e.parent != null ? e.parent.layout.width : box.width);
            var content = new Rect(inset.x, inset.y, Mathf.Max(0f, box.width - inset.x - inset.z), Mathf.Max(0f, box.height - inset.y - inset.w));
            bool row = Row(e);
            var flow = new List<VisualElement>();
            foreach (VisualElement child in e.ChildList.ToArray())
            {
                if (!Shown(child)) Set(child, new Rect(0f, 0f, 0f, 0f), changed);
                else if (Absolute(child)) PlaceAbsolute(child, e, box, content, changed);
                else flow.Add(child);
            }
            if (flow.Count == 0) return;

            float mainSize = row ? content.width : content.height, crossSize = row ? content.height : content.width;
            int n = flow.Count;
            var main = new float[n];
            var cross = new float[n];
            var margins = new Vector4[n];
            float used = 0f, grow = 0f, shrink = 0f;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = flow[i];
                Vector4 m = margins[i] = Margin(c, content.width);
                Vector2 natural = Measure(c, new Vector2(row ? content.width : content.width - m.x - m.z, content.height));
                main[i] = row ? natural.x : natural.y;
                cross[i] = row ? natural.y : natural.x;
                used += main[i] + (row ? m.x + m.z : m.y + m.w);
                grow += Num(c.style.flexGrow, 0f);
                shrink += Num(c.style.flexShrink, 1f) * main[i];
            }
            float free = mainSize - used;
            for (int i = 0; i < n; i++)
            {
                InlineStyle s = flow[i].style;
                if (free > 0f && grow > 0f) main[i] += free * Num(s.flexGrow, 0f) / grow;
                else if (free < 0f && shrink > 0f) main[i] += free * Num(s.flexShrink, 1f) * main[i] / shrink;
                main[i] = row ? Clamp(main[i], s.minWidth, s.maxWidth, content.width) : Clamp(main[i], s.minHeight, s.maxHeight, content.height);
            }
            float total = 0f;
            for (int i = 0; i < n; i++) total += main[i] + (row ? margins[i].x + margins[i].z : margins[i].y + margins[i].w);
            float left = Mathf.Max(0f, mainSize - total), at = 0f;
            Justify justify = e.style.justifyContent.keyword == StyleKeyword.Undefined ? e.style.justifyContent.value : Justify.FlexStart;
            // Only Center moves the children here; FlexEnd, SpaceBetween and the other spacings
            // place them as FlexStart does. Unity applies each justification.
            if (justify == Justify.Center) at = left * 0.5f;

            Align items = e.style.alignItems.keyword == StyleKeyword.Undefined ? e.style.alignItems.value : Align.Stretch;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = flow[i];
                Vector4 m = margins[i];
                float before = row ? m.x : m.y, after = row ? m.z : m.w;
                float crossBefore = row ? m.y : m.x, crossAfter = row ? m.w : m.z;
                Align align = c.style.alignSelf.keyword == StyleKeyword.Undefined && c.style.alignSelf.value != Align.Auto ? c.style.alignSelf.value : items;
                bool explicitCross = row ? Has(c.style.height) : Has(c.style.width);
                float crossLength = align == Align.Stretch && !explicitCross ? Mathf.Max(0f, crossSize - crossBefore - crossAfter) : cross[i];
                // Any alignment but Center or Stretch, FlexEnd included, puts the child at the
                // start of the cross axis here. Unity puts a FlexEnd child against the far edge.
                float crossAt = align == Align.Center ? (crossSize - crossLength) * 0.5f : crossBefore;
                at += before;
                Vector2 position = row ? new Vector2(content.x + at, content.y + crossAt) : new Vector2(content.x + crossAt, content.y + at);
                position += RelativeShift(c, content);
                Vector2 size = row ? new Vector2(main[i], crossLength) : new Vector2(crossLength, main[i]);
                Place(c, new Rect(position, size), changed);
                at += main[i] + after;
            }
        }

        // A relatively positioned element moves by its insets.
        static Vector2 RelativeShift(VisualElement c, Rect content)
        {
            InlineStyle s = c.style;
            float x = Has(s.left) ? Px(s.left, content.width) : Has(s.right) ? -Px(s.right, content.width) : 0f;
            float y = Has(s.top) ? Px(s.top, content.height) : Has(s.bottom) ? -Px(s.bottom, content.height) : 0f;
            return new Vector2(x, y);
        }

        // An absolutely positioned element: by its insets within the parent's padding box, else by the parent's alignment.
        static void PlaceAbsolute(VisualElement c, VisualElement parent, Rect box, Rect content, List<VisualElement> changed)
        {
            InlineStyle s = c.style, ps = parent.style;
            float bl = Num(ps.borderLeftWidth, 0f), bt = Num(ps.borderTopWidth, 0f);
            float pw = Mathf.Max(0f, box.width - bl - Num(ps.borderRightWidth, 0f)), ph = Mathf.Max(0f, box.height - bt - Num(ps.borderBottomWidth, 0f));
            Vector4 m = Margin(c, pw);
            Vector2 natural = Measure(c, new Vector2(pw, ph));
            float w = natural.x, h = natural.y;
            if (!Has(s.width) && Has(s.left) && Has(s.right)) w = Clamp(pw - Px(s.left, pw) - Px(s.right, pw) - m.x - m.z, s.minWidth, s.maxWidth, pw);
            if (!Has(s.height) && Has(s.top) && Has(s.bottom)) h = Clamp(ph - Px(s.top, ph) - Px(s.bottom, ph) - m.y - m.w, s.minHeight, s.maxHeight, ph);
            bool row = Row(parent);
            Align items = ps.alignItems.keyword == StyleKeyword.Undefined ? ps.alignItems.value : Align.Stretch;
            Justify justify = ps.justifyContent.keyword == StyleKeyword.Undefined ? ps.justifyContent.value : Justify.FlexStart;
            float x = Has(s.left) ? bl + Px(s.left, pw) + m.x
                : Has(s.right) ? bl + pw - Px(s.right, pw) - w - m.z
                : content.x + Static(row ? justify == Justify.Center : items == Align.Center, content.width, w, m.x);
            float y = Has(s.top) ? bt + Px(s.top, ph) + m.y
                : Has(s.bottom) ? bt + ph - Px(s.bottom, ph) - h - m.w
                : content.y + Static(row ? items == Align.Center : justify == Justify.Center, content.height, h, m.y);
            Place(c, new Rect(x, y, w, h), changed);
        }

        static float Static(bool centre, float space, float size, float before) => centre ? (space - size) * 0.5f : before;
    }
}
