using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// A stamp's sections and the mirror maps between them. A rectangle's or an L's fold
    /// axes are their own sides; a Latin cross has several, so a run may only claim what it reaches
    /// across ONE: <c>Orbit</c> works that axis and carries a run to its mirror images.
    /// <c>Side</c> tells which side of the main fold an opening run lies on.
    /// </summary>
    internal sealed class StampSections
    {
        public enum Axis
        {
            Vertical,
            Horizontal,
            Diagonal,
            AntiDiagonal,
            Square
        }

        private readonly Axis _mainAxis;
        private readonly int _mainSum;
        private readonly Section _mainConnector;
        private readonly List<Section> _sections = new List<Section>();

        private StampSections(Axis mainAxis, int mainSum, Section connector)
        {
            _mainAxis = mainAxis;
            _mainSum = mainSum;
            _mainConnector = connector;
        }

        public IReadOnlyList<Section> Sections => _sections;

        /// <summary>No sections; every run sits on the fold.</summary>
        public static StampSections None() => new StampSections(Axis.Vertical, int.MinValue, default);

        /// <summary>
        /// A rectangle's fold axis: a near-square one folds vertically, any other across its
        /// long side.
        /// </summary>
        public static Axis RectAxis(int w, int h)
        {
            int max = SimMath.Max(w, h), min = SimMath.Min(w, h);
            // Integer test for max/min < 1.25, so no division and no rounding: 5x4 gives 16 < 20
            // (vertical), 5x3 gives 20 < 15 false (long side).
            if (4 * max < 5 * min) return Axis.Vertical;                 // within 25%: compact
            // A tie can't reach here, because equal sides always pass the compact test, so a wide
            // stamp folds horizontally and a tall one vertically.
            return h <= w ? Axis.Horizontal : Axis.Vertical;             // the long side
        }

        public static StampSections Rectangle(int c0, int r0, int c1, int r1)
        {
            Axis axis = RectAxis(c1 - c0 + 1, r1 - r0 + 1);
            // The main sum is twice the fold line, c0 + c1 or r0 + r1, so Side can compare a run's
            // own endpoint sum to it without halving.
            var sections = new StampSections(axis, axis == Axis.Vertical ? c0 + c1 : r0 + r1, default);
            sections._sections.Add(new Section(c0, r0, c1, r1, axis));
            return sections;
        }

        /// <summary>
        /// An L — horizontal <paramref name="dx"/> and vertical <paramref name="dy"/> arms off a
        /// square at the anchor corner — diverges at the square, so its reach measures from it.
        /// </summary>
        public static StampSections L(int c0, int r0, int a, int dx, int lx, int dy, int ly)
        {
            // The arms point the same way when dx and dy share a sign, and then the square mirrors
            // across its main diagonal; otherwise it mirrors across the anti-diagonal.
            var square = new Section(c0, r0, c0 + a - 1, r0 + a - 1, dx * dy > 0 ? Axis.Diagonal : Axis.AntiDiagonal);
            // The main sum is unused for diagonal axes, since Side measures from the connector
            // square's corners instead.
            var sections = new StampSections(square.Axis, 0, square);
            sections._sections.Add(square);
            if (lx > 0)
            {
                // A positive dx puts the arm right after the square's last column; a negative one
                // ends it just before c0.
                int a0 = dx > 0 ? c0 + a : c0 - lx;
                sections._sections.Add(new Section(a0, r0, a0 + lx - 1, r0 + a - 1, Axis.Horizontal));
            }
            if (ly > 0)
            {
                int r1 = dy > 0 ? r0 + a : r0 - ly;
                sections._sections.Add(new Section(c0, r1, c0 + a - 1, r1 + ly - 1, Axis.Vertical));
            }
            return sections;
        }

        /// <summary>
        /// A Latin cross: the square and its arms, each its own section (the west and east arms
        /// fold horizontally, the south and north ones vertically).
        /// </summary>
        public static StampSections Cross(int c0, int r0, int a, int west, int east, int south, int north)
        {
            // The main fold is the square's vertical centre line, stored doubled: c0 + (c0 + a -
            // 1).
            var sections = new StampSections(Axis.Vertical, 2 * c0 + a - 1, default);
            sections._sections.Add(new Section(c0, r0, c0 + a - 1, r0 + a - 1, Axis.Square));
            sections._sections.Add(new Section(c0 - west, r0, c0 - 1, r0 + a - 1, Axis.Horizontal));
            sections._sections.Add(new Section(c0 + a, r0, c0 + a + east - 1, r0 + a - 1, Axis.Horizontal));
            sections._sections.Add(new Section(c0, r0 - south, c0 + a - 1, r0 - 1, Axis.Vertical));
            sections._sections.Add(new Section(c0, r0 + a, c0 + a - 1, r0 + a + north - 1, Axis.Vertical));
            return sections;
        }

        /// <summary>The section a run lies in, or -1.</summary>
        public int SectionOf(int c0, int r0, int c1, int r1)
        {
            for (int i = 0; i < _sections.Count; i++)
            {
                Section s = _sections[i];
                // The first section that fully contains the run wins, so in an L or a cross the
                // square, added first, takes precedence.
                if (c0 >= s.C0 && c1 <= s.C1 && r0 >= s.R0 && r1 <= s.R1) return i;
            }
            return -1;
        }

        /// <summary>
        /// The run's image set: its own position first, then its twin across the section's
        /// axis — or, in a square section, every distinct image under the square's symmetries.
        /// </summary>
        public void Orbit(int section, StampKind kind, bool vertical, int c0, int r0, int c1, int r1, List<(int Col, int Row, bool Vertical)> images)
        {
            images.Clear();
            // Dais positions are reported one cell in from their raw corner, and every image uses
            // the same offset so they compare alike.
            int o = kind == StampKind.Dais ? 1 : 0;
            images.Add((c0 + o, r0 + o, vertical));
            Section s = _sections[section];
            if (s.Axis != Axis.Square)
            {
                Twin(section, kind, vertical, c0, r0, c1, r1, out int tc, out int tr, out bool tv);
                // A twin that matches the run's own position is left out, so the list holds only
                // distinct images.
                if (tc != c0 + o || tr != r0 + o || tv != vertical) images.Add((tc, tr, tv));
                return;
            }
            // m is the square's side minus one; it mirrors a coordinate x to m - x.
            int m = s.C1 - s.C0, sq = c1 - c0, ru = r1 - r0;
            bool square = sq == ru;
            // The values e = 1..7 cover the square's seven non-identity symmetries. Bit 0 flips
            // west/east, bit 1 flips south/north, and e >= 4 swaps rows and columns first.
            for (int e = 1; e < 8; e++)
            {
                bool diag = e >= 4, decW = (e & 1) == 1, decS = (e & 2) == 2;
                int u = diag ? r0 - s.R0 : c0 - s.C0, v = diag ? r1 - s.R0 : c1 - s.C0;
                int t = diag ? c0 - s.C0 : r0 - s.R0, q = diag ? c1 - s.C0 : r1 - s.R0;
                int nc = decW ? m - v : u, nr = decS ? m - q : t;
                var image = (s.C0 + nc + o, s.R0 + nr + o,
                             square ? vertical : vertical != diag);
                // Symmetric runs map onto themselves under several symmetries, so duplicates are
                // dropped.
                if (!images.Contains(image))
                    images.Add(image);
            }
        }

        private void Twin(int section, StampKind kind, bool vertical, int c0, int r0, int c1, int r1, out int tc, out int tr, out bool tv)
        {
            Section s = _sections[section];
            tv = vertical;
            int cnew, rnew;     // the twin's new raw corner
            switch (s.Axis)
            {
                // Mirroring uses the far edge: the new left column is C0 + C1 - c1, so the run
                // keeps its width.
                case Axis.Vertical: cnew = s.C0 + s.C1 - c1; rnew = r0; break;
                case Axis.Horizontal: cnew = c0; rnew = s.R0 + s.R1 - r1; break;
                case Axis.Diagonal: cnew = s.C0 + (r0 - s.R0); rnew = s.R0 + (c0 - s.C0); tv = !vertical; break;
                // The anti-diagonal reflection maps column to row through the opposite corners,
                // which also turns the orientation.
                default: cnew = s.C0 + (s.R1 - r1); rnew = s.R0 + (s.C1 - c1); tv = !vertical; break;
            }
            // A dais twin reports its corner offset by one, like the run itself; a square run
            // whose twin lands on its own corner keeps its orientation.
            tc = kind == StampKind.Dais ? cnew + 1 : cnew;
            tr = kind == StampKind.Dais ? rnew + 1 : rnew;
            // A square-footprint run whose twin lands on its own corner keeps its orientation, so
            // it never shows up as a turned copy of itself.
            if (c1 - c0 == r1 - r0 && tc == (kind == StampKind.Dais ? c0 + 1 : c0)
                && tr == (kind == StampKind.Dais ? r0 + 1 : r0)) tv = vertical;
        }

        /// <summary>The fold side of an opening run: +1 beyond the main fold, -1 before it, 0 on it.</summary>
        public int Side(int c0, int r0, int c1, int r1)
        {
            // int.MinValue marks the None stamp, which has no fold.
            if (_mainSum == int.MinValue) return 0;
            switch (_mainAxis)
            {
                case Axis.Vertical: return SimMath.Sign(c0 + c1 - _mainSum);
                case Axis.Horizontal: return SimMath.Sign(r0 + r1 - _mainSum);
                // Sign of (column offset - row offset) from the connector square's corner, in
                // doubled units: positive lies below the main diagonal.
                case Axis.Diagonal: return SimMath.Sign((c0 + c1) - 2 * _mainConnector.C0 - ((r0 + r1) - 2 * _mainConnector.R0));
                default: return SimMath.Sign((c0 + c1) - 2 * _mainConnector.C0 - (2 * _mainConnector.R1 - r0 - r1));
            }
        }

        public readonly struct Section
        {
            public readonly int C0, R0, C1, R1;
            public readonly Axis Axis;
            public Section(int c0, int r0, int c1, int r1, Axis axis) { C0 = c0; R0 = r0; C1 = c1; R1 = r1; Axis = axis; }
        }
    }
}
