using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// A link's body. One past held the newest finished body cannot force a resting edge to cross unseen, and
    /// the water coming over an edge is the sheet's: nodes along the face and a band on each side of the sill,
    /// the lip's full thickness, so the chunk edge never shows.
    /// </summary>
    internal static class DamBody
    {
        // =================================================== discharge & columns

        /// <summary>A wall stops covering away from where it is (m). 2 wide cells hugging the real one.</summary>
        internal const float Ahead = 0.1f;
        /// <summary>Weir coefficient, a sharp crest with aeration (Rajaratnam & Muralidhar).</summary>
        internal const float WeirC = 1.6f;
        /// <summary>Our lattice (m), which is where a band can end.</summary>
        internal const float Cell4 = 4f;
        /// <summary>Sum drift that is rounding, not movement.</summary>
        internal const float Fine = 0.5f;
        /// <summary>A cell that never holds water.</summary>
        internal const byte Never = 255;

        // =================================================== immutable raster, live header, drawn body

        /// <summary>Gravity (m/s2).</summary>
        internal const float G = 9.81f;

        /// <summary>What the lip gets over the water. The sheet uses its closed banks across this much, where a
        /// short brink meets the half-thickness cover above the notch (m).</summary>
        internal const float SharedReach = 0.25f;

        /// <summary>How far a region gives a wall back as it rises, since a body can only grow (m).</summary>
        internal const float RiseAgain = 0.05f;

        /// <summary>What has to go still of a body's water before the body says what it meant, so the ground in
        /// the floor-seal never sees a level that still has waves (m).</summary>
        internal const float Calm = 0.05f;

        /// <summary>How far a seam's tail has to move for the stored sheet to stop saying what the water does,
        /// small because a seam sits on its own tail (m).</summary>
        internal const float FallAgain = 0.05f;

        /// <summary>How far a pour's tail has to move for the stored sheet to stop saying what the water does (m).</summary>
        internal const float PourTailMoved = 0.2f;

        /// <summary>So little that even a seam's own tail should not say otherwise anymore (m).</summary>
        internal const float InflowMoved = 0.03f;

        internal static float Weir(float up, float down, float sill, float width)
        {
            float head = up - sill;
            // No head over the sill, or no width, means nothing passes; this also keeps Sqrt off a
            // negative head.
            if (head <= 0 || width <= 0) return 0;
            float o = WeirC * width * head * Mathf.Sqrt(head);
            float over = down - sill;
            if (over > 0)
            {
                // Clamped to 1 so a tail at or above the upstream level gives a factor of 0
                // instead of a negative base, which Pow would turn into NaN.
                float f = Math.Min(1f, over / head);
                // Submergence scales free flow by (1 - f^1.5)^0.385, where f is tail depth over
                // head on the sill. With head 1 m and width 2 m, free flow is 1.6*2*1 = 3.2 m3/s;
                // a tail 0.5 m over the sill gives f = 0.5, a factor of about 0.845, so about 2.7
                // m3/s.
                o *= Mathf.Pow(1f - f * Mathf.Sqrt(f), 0.385f);
            }
            return o;
        }

        /// <summary>What an opening puts out at the level of its sill: what it cannot give in depth it gives
        /// in speed, so a drowned notch still carries Torricelli's sqrt(2g(head behind it))
        /// (Henderson 122.3). 0 when nothing falls.</summary>
        internal static float JetSpeed(float h, float tail, float sill, float soffit)
        {
            // Being within 2 cm of the tail or the sill counts as still, so tiny differences give
            // no jet.
            if (h <= tail + 0.02f || h <= sill + 0.02f) return 0;
            float opening = soffit - sill;
            if (h <= soffit)
                return Mathf.Sqrt(2f * G / 3f * (h - Math.Max(tail, sill)));
            // For a full opening, the drop is measured to the opening's mid-height unless the tail
            // is higher. With sill 0, soffit 1, h 3 and a low tail, the drop is 2.5 m and the
            // speed about 7.0 m/s.
            float drop = Math.Max(0, h - Math.Max(tail, sill + 0.5f * opening));
            return Mathf.Sqrt(2f * G * drop);
        }

        /// <summary>Whether something would start covering (x,z) if its water rose to h (m), for finding the
        /// cells a wall puts water on by itself and ground above a level has to open over (and the floor of a
        /// body, which it invents geometry against when it does).</summary>
        internal static bool Covers(float x0, float z0, int w, int hgt, byte[] e, float h0, float dh, float x, float z, float h)
        {
            if (e == null || x < x0 || z < z0 || x >= x0 + w * Cell4 || z >= z0 + hgt * Cell4) return false;
            int cx = (int)((x - x0) / Cell4), cz = (int)((z - z0) / Cell4);
            // The range test above is done in floats, and the division can still round up to w or
            // hgt at the far edge, so the index is checked again.
            if (cx >= w || cz >= hgt) return false;
            byte v = e[cz * w + cx];
            // 255 marks a cell that never holds water. A cell is covered only when its floor h0 +
            // v*dh lies strictly below h: with h0 = 10, dh = 0.1 and v = 20 the floor is 12,
            // covered from just above 12.
            return v != 255 && h0 + v * dh < h;
        }

        /// <summary>Covers over the whole sheet, false where it has not been measured (chunk edge, a pool away).</summary>
        internal static bool Covers(BodyMesh.Record r, float x, float z, float h) =>
            r != null && Covers(r.X0, r.Z0, r.W, r.H, r.E, r.H0, r.Dh, x, z, h);

        /// <summary>Whether the pool is near enough to x (m). A column that has none left is drowned, because
        /// a weir's drop is whatever the water had, not what its prediction was.</summary>
        internal static bool PoolNear(BodyMesh.Record r, float x, float z, float h)
        {
            // Checks the cell itself and its eight neighbours one lattice step away; any of them
            // covered counts as near.
            if (Covers(r, x, z, h)) return true;
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    if ((i != 0 || j != 0) && Covers(r, x + i * Cell4, z + j * Cell4, h)) return true;
            return false;
        }

        /// <summary>Where a thing stands, as it is, or NaN where that has not been measured.</summary>
        internal static SheetMesh.Face Fit(Dam d, float h, SheetMesh.Ray ray, SheetMesh.Height ground) =>
            SheetMesh.Fit(d.Raster, at => PoolNear(d.Record, at.x, at.y, h), h, ray, ground,
                at => Covers(d.Record, at.x, at.y, h));

        /// <summary>What each metre of a dam sees: the crest and the wall measured together off the file,
        /// because what the water passes must be what made the depth of it, and the ground under the footprint
        /// is where a sealed crest is below it.</summary>
        internal static List<SheetMesh.Pour> Pours(Dam d, SheetMesh.Face face, float h, Func<Vector2, float> top,
            Func<Vector2, Vector2, float, float> tail, out Sums result, List<float> measured = null)
        {
            result = new Sums();
            var o = new Sums();
            var poured = new List<SheetMesh.Pour>();

            var r = d.Raster;
            var outlets = d.Outlets;
            // Any missing input returns no pours together with the all-zero result set above.
            if (outlets == null || face == null || r == null || r.Crest == null || r.Pass == null ||
                r.Wall == null || r.Below == null || d.Record == null || d.Record.E == null || float.IsNaN(h))
                return poured;

            // The weir by its orifices alone: what the file let out, going where it was aimed (0 where the
            // lip sealed), and where over whose head, judged over what passes, this level is. The sheet
            // below is the same answer planned independently, so the two should agree where the weir lets
            // them, and what each element is about to do should be readable while both still sit where they did.
            var byC = new Dictionary<int, float>();
            float gapAt = 0, holeHeld = 0;
            foreach (var e in outlets)
            {
                if (e.Soffit == 0)
                {
                    // Open-crest outlets are grouped by sill rounded to centimetres (a sill of
                    // 12.345 gives key 1235), so they meet the crest cells' pass levels keyed the
                    // same way below. Only positive Q counts.
                    if (e.Q > 0) { int c = Mathf.RoundToInt(e.Sill * 100f); float g; byC[c] = (byC.TryGetValue(c, out g) ? g : 0) + e.Q; o.Crest += e.Q; }
                }
                else if (float.IsPositiveInfinity(e.Soffit) && !d.Whole && d.Gap > 0)
                    gapAt += Math.Max(0, e.Q);
                else if (e.Lintel && !d.Whole && d.HoleWidth > 0 &&
                    Math.Abs(e.Sill - d.HoleSill) < 1e-4f && Math.Abs(e.Soffit - d.HoleSoffit) < 1e-4f)
                    holeHeld += Math.Max(0, e.Q);
            }
            o.Gap = gapAt;
            o.Hole = holeHeld;

            // What the weir's discharge is scheduled over: the cells it goes over with the pool at its level
            // and the edges that are actually water boundary there, which diverging ground can cut it down to.
            var cells = new Dictionary<int, float>();
            // Counts a cell's four neighbours that are open water: not wall, not below, not a
            // crest cell themselves, and with pool near their centre. It reads cells, so it may
            // only run once cells is fully filled.
            int Edges(int cell)
            {
                int cx = cell % r.W, cz = cell / r.W, e = 0;
                for (int s = 0; s < 4; s++)
                {
                    // s = 0..3 steps to -x, +x, -z and +z respectively.
                    int nx = cx + (s == 0 ? -1 : s == 1 ? 1 : 0), nz = cz + (s == 2 ? -1 : s == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= r.W || nz >= r.H) continue;
                    int i = nz * r.W + nx;
                    // Raster cells are Cell4*0.125 = 0.5 m wide, so this is the neighbour's
                    // centre.
                    if (!r.Wall[i] && !r.Below[i] && !cells.ContainsKey(i) &&
                        PoolNear(d.Record, r.X0 + (nx + 0.5f) * Cell4 * 0.125f, r.Z0 + (nz + 0.5f) * Cell4 * 0.125f, h))
                        e++;
                }
                return e;
            }

            SheetMesh.Stretch On(float x, float z)
            {
                var p = new Vector2(x, z);
                SheetMesh.Stretch s = null;
                foreach (var t in face.Stretches)
                {
                    float along = t.AlongOf(p);
                    // A stretch is a candidate up to 1 m past either end and within 2.5 m across
                    // it; the one closest across wins.
                    if (along < -1 || along > t.Length + 1 || Math.Abs(t.Into(p)) >= 2.5f) continue;
                    if (s == null || Math.Abs(t.Into(p)) < Math.Abs(s.Into(p))) s = t;
                }
                return s;
            }

            // Independent cells behind the same polyline may overlap: open crest first, otherwise the deepest
            // open crossing fixes the pass level.
            for (int i = 0; i < r.Crest.Length && i < r.Pass.Length; i++)
            {
                float p;
                // A crest cell listed more than once keeps its lowest pass level.
                cells[r.Crest[i]] = cells.TryGetValue(r.Crest[i], out p) ? Math.Min(p, r.Pass[i]) : r.Pass[i];
            }
            var edgesByC = new Dictionary<int, int>();
            var edgeByC = new Dictionary<int, int>();
            int allEdges = 0, allEdge = 0;
            foreach (var k in cells)
            {
                int c = Mathf.RoundToInt(k.Value * 100f), e = Edges(k.Key);
                int t; edgesByC[c] = (edgesByC.TryGetValue(c, out t) ? t : 0) + e;
                allEdges += e;
            }
            var seenEdge = new HashSet<int>();
            foreach (var t in face.Stretches)
                for (int m = 0; m < t.CellIndex.Length; m++)
                {
                    float p;
                    // The set keeps a cell shared by two stretches from counting twice; non-crest
                    // cells add nothing.
                    if (!seenEdge.Add(t.CellIndex[m]) || !cells.TryGetValue(t.CellIndex[m], out p)) continue;
                    int c = Mathf.RoundToInt(p * 100f), e = Edges(t.CellIndex[m]);
                    int which; edgeByC[c] = (edgeByC.TryGetValue(c, out which) ? which : 0) + e;
                    allEdge += e;
                }
            // This is the share of all open-water edges that lie on the face. With no edges
            // anywhere it is 1 if the face touched any crest cell, else 0.
            float unclosed = allEdges > 0 ? (float)allEdge / allEdges : seenEdge.Count > 0 ? 1 : 0;

            foreach (var q in byC)
            {
                int whole, there;
                // Each crest level's discharge goes onto the face in proportion to its edges
                // there, capped at 1. For example, 2 m3/s at a level with 4 of its 10 edges on the
                // face adds 0.8. A level with no edges at all uses the overall share.
                o.Wall += q.Value * (edgesByC.TryGetValue(q.Key, out whole) && whole > 0
                    ? Math.Min(1f, (float)(edgeByC.TryGetValue(q.Key, out there) ? there : 0) / whole) : unclosed);
            }

            var gap = gapAt > 0 ? On(d.GapX, d.GapZ) : null;
            if (gap != null)
            {
                float at = gap.AlongOf(new Vector2(d.GapX, d.GapZ));
                // Gaps narrower than 0.5 m are probed as 0.5 m, so there is always at least one
                // sample.
                float halfReach = 0.5f * Math.Max(d.Gap, 0.5f);
                bool liquid = false;
                // Samples every 0.5 m, held SharedReach in from each end of the gap. The 1e-3
                // slack keeps the last sample despite accumulated float error.
                for (float u = at - halfReach + SharedReach; u <= at + halfReach - SharedReach + 1e-3f && !liquid; u += Cell4 * 0.125f)
                {
                    float s = top(gap.A + gap.Along * u + gap.Down * (0.5f * gap.Width));
                    // The gap counts as open water if any sample has no top, or a top more than
                    // Ahead below the dam's lowest crest.
                    liquid = float.IsNaN(s) || s < d.CrestLow - Ahead;
                }
                // A gap with no stretch near it is neither on nor shut: GapOn stays 0 and GapShut
                // stays false.
                if (liquid) o.GapOn = gapAt;
                else o.GapShut = true;
            }
            // Hole flow is not part of Aimed; it gets its own pour below.
            o.Aimed = o.Wall + o.GapOn;
            poured.AddRange(SheetMesh.Pours(face, h, o.Aimed, top, tail, out o.Columns, out o.Length, out o.Held, measured));

            var hole = !d.Whole && d.HoleWidth > 0 && holeHeld > 0 ? On(d.HoleX, d.HoleZ) : null;
            // With the level at or below the hole's soffit, the pour is not an orifice and carries
            // no jet speed.
            var drowned = hole != null && d.HoleSoffit >= h;
            if (hole != null)
            {
                float at = hole.AlongOf(new Vector2(d.HoleX, d.HoleZ));
                float speed = d.HoleSpeed;
                // The hole's span is clipped to the stretch, so it can come out shorter than
                // HoleWidth.
                float u0 = Math.Max(0, at - 0.5f * d.HoleWidth), u1 = Math.Min(hole.Length, at + 0.5f * d.HoleWidth);
                float holeTail = tail(hole.A + hole.Along * at, hole.Down, hole.Width);
                // The span must exceed Ahead, which also keeps the division below away from zero.
                // A jet additionally needs speed, and its top (the lower of h and the soffit) must
                // stand more than 5 cm over the tail.
                if (drowned ? u1 - u0 > Ahead && SheetMesh.Pouring(h, d.HoleSill, holeTail)
                    : speed > 0 && u1 - u0 > Ahead && (float.IsNaN(holeTail) || Math.Min(h, d.HoleSoffit) > holeTail + 0.05f))
                {
                    var first = new SheetMesh.Pour
                    {
                        Name = "hole", Origin = hole.A, Along = hole.Along, Down = hole.Down,
                        Level = h, Width = hole.Width, Orifice = !drowned,
                        Speed = drowned ? 0f : speed, Soffit = d.HoleSoffit
                    };
                    // Columns are at most 0.5 m apart and there are at least two: a 1.2 m span
                    // gives 4 columns at 0, 0.4, 0.8 and 1.2 m.
                    int n = Math.Max(2, Mathf.CeilToInt((u1 - u0) / 0.5f) + 1);
                    float q = holeHeld / (u1 - u0);
                    for (int i = 0; i < n; i++)
                    {
                        float at0 = u0 + (u1 - u0) * i / (n - 1);
                        // End columns get half a spacing, so the shares add up to the span (0.2 +
                        // 0.4 + 0.4 + 0.2 = 1.2) and Flow comes to holeHeld exactly.
                        float span = (u1 - u0) / (n - 1) * (i == 0 || i == n - 1 ? 0.5f : 1f);
                        first.Columns.Add(new SheetMesh.Column
                            { At = at0, Top = d.HoleSill, Q = q, Share = span, Tail = tail(hole.A + hole.Along * at0, hole.Down, hole.Width) });
                        first.Flow += q * span;
                    }
                    poured.Add(first);
                }
            }

            // result is set only here, so every early return leaves the zero Sums.
            result = o;
            return poured;
        }

        /// <summary>Water coming over the end of the south wall that joins this dam, onto exposed rock, like
        /// what the mouth made, but off the far side of the wall rather than into the pool. Deliberately
        /// outside the dam's measures: the corner is not a link and not something this dam holds (m3/s).</summary>
        internal static List<SheetMesh.Pour> Inflows(SheetMesh.Face face, float h, Func<Vector2, float> top,
            Func<Vector2, Vector2, float, float> tail)
        {
            var poured = new List<SheetMesh.Pour>();
            if (face == null || float.IsNaN(h)) return poured;
            foreach (var a in face.Stretches)
            {
                // Samples are at most 0.5 m apart, with both ends included.
                int n = Math.Max(2, Mathf.CeilToInt(a.Length / 0.5f) + 1);
                SheetMesh.Pour first = null;
                for (int i = 0; i < n; i++)
                {
                    float along = a.Length * i / (n - 1);
                    var at = a.A + a.Along * along;
                    float t = tail(at, a.Down, a.Width);
                    float s = float.NaN;
                    // A sample is wet only where the tail stands more than 2 cm above h and the
                    // top half a width downstream is unmeasured or more than 5 cm below the tail.
                    bool wet = !float.IsNaN(t) && t > h + 0.02f;
                    if (wet)
                    {
                        s = top(at + a.Down * (0.5f * a.Width));
                        wet = float.IsNaN(s) || s < t - 0.05f;
                    }
                    if (!wet)
                    {
                        // Consecutive wet samples make one pour, and a run of a single sample is
                        // dropped. These columns carry no flow (Q and Share are 0), and Top may be
                        // NaN.
                        if (first != null && first.Columns.Count >= 2) poured.Add(first);
                        first = null;
                        continue;
                    }
                    if (first == null)
                        first = new SheetMesh.Pour { Name = "inflow", Origin = a.A, Along = a.Along, Down = a.Down,
                            Level = h, Width = a.Width };
                    first.Columns.Add(new SheetMesh.Column { At = along, Top = s, Q = 0, Share = 0, Tail = t });
                }
                if (first != null && first.Columns.Count >= 2) poured.Add(first);
            }
            return poured;
        }

        /// <summary>What each stretch's ends settled to below it ([ends][stretch], NaN where they have not been
        /// measured), and the base of a wall. The gap always goes last: open water with nothing in it is not an
        /// end of a wall but of the wall along it, and only if something else stands there too, the weir
        /// notices it -- with no hole cut and no sheet in the way, the deeper of the two flows is the file's
        /// alone -- and puts out the water that was aimed at it over the common notch as well, so the water
        /// the connected group asks of the common edge is what the two get between them, without a second
        /// distribution pass (and how far the gap goes apart is what the common notch comes out right about).
        /// A link is in no state until its body is, so it drains a lake it has not measured yet by not
        /// dropping its lip.</summary>
        internal static float[][] EndsBelow(SheetMesh.Face face, Func<Vector2, Vector2, float, float> tail)
        {
            if (face == null) return null;
            var ends = new[] { new float[face.Stretches.Length], new float[face.Stretches.Length] };
            for (int i = 0; i < face.Stretches.Length; i++)
            {
                var s = face.Stretches[i];
                ends[0][i] = tail(s.A, s.Down, s.Width);
                ends[1][i] = tail(s.A + s.Along * s.Length, s.Down, s.Width);
            }
            return ends;
        }

        /// <summary>Whether a sits above b: from a the edges b lies along are off to one side, by the same signed
        /// test from both ends. What became a link couldn't answer it and read which dam measured first, so a
        /// chain that came round through a third built its faces the wrong way round.</summary>
        internal static bool Upper(BodyMesh.WallLine a, BodyMesh.WallLine b)
        {
            // Lines that share the same stretch array, or have no stretches, are never ordered.
            if (a == null || b == null || a.Stretches.Length == 0 || b.Stretches.Length == 0 || ReferenceEquals(a.Stretches, b.Stretches)) return false;
            int Side(BodyMesh.WallLine w, IEnumerable<SheetMesh.Stretch> of, bool behind)
            {
                int n = 0;
                foreach (var s in of)
                {
                    var at = s.A + s.Along * (0.5f * s.Length);
                    float t = BodyMesh.PastFace(w, at.x, at.y, float.MaxValue);
                    if (float.IsNaN(t)) continue;
                    // One midpoint on the wrong side fails the test outright. Unmeasured midpoints
                    // are skipped, and the count records how many agreed.
                    if (t < 0 != behind) return -1;
                    n++;
                }
                return n;
            }
            var aOwn = Own(a, b);
            var bOwn = Own(b, a);
            // Every measured midpoint of b must have t >= 0 against a, with at least one measured.
            // Every measured midpoint of a must have t < 0 against b, with none required.
            // Stretches lying on the other line are dropped first; if either line has none left,
            // the answer is false.
            return aOwn != null && bOwn != null && Side(aOwn, bOwn.Stretches, false) > 0 && Side(bOwn, aOwn.Stretches, true) >= 0;
        }

        /// <summary>Whether w is on the south line of s at its middle, which is where a lower sheet would start
        /// to repeat a higher one (m).</summary>
        internal static bool Shared(BodyMesh.WallLine w, SheetMesh.Stretch s)
        {
            var at = s.A + s.Along * (0.5f * s.Length);
            foreach (var t in w.Stretches)
            {
                float along = t.AlongOf(at), into = t.Into(at);
                // The midpoint counts as on the line when it lies within the stretch's length and
                // between SharedReach behind the face and SharedReach past the far side, with
                // width taken as at least 5 cm.
                if (along >= 0 && along <= t.Length && into >= -SharedReach && into <= Math.Max(t.Width, 0.05f) + SharedReach) return true;
            }
            return false;
        }

        static BodyMesh.WallLine Own(BodyMesh.WallLine w, BodyMesh.WallLine other)
        {
            var keep = new List<int>();
            for (int i = 0; i < w.Stretches.Length; i++) if (!Shared(other, w.Stretches[i])) keep.Add(i);
            // When nothing is shared, the same instance is returned rather than a copy.
            if (keep.Count == w.Stretches.Length) return w;
            if (keep.Count == 0) return null;
            // Every per-stretch array is filtered with the same indices, so they stay parallel to
            // Stretches; a null array stays null. A new per-stretch field has to be added here
            // too.
            T[] pick<T>(T[] all) => all == null ? null : keep.Select(i => all[i]).ToArray();
            return new BodyMesh.WallLine
            {
                Stretches = pick(w.Stretches), Free0 = pick(w.Free0), Free1 = pick(w.Free1), Stubs = pick(w.Stubs), Level = w.Level, Round0 = pick(w.Round0),
                Round1 = pick(w.Round1), Bank0 = pick(w.Bank0), Bank1 = pick(w.Bank1), Below0 = pick(w.Below0), Below1 = pick(w.Below1)
            };
        }

        /// <summary>Where a planned wall gives one level back to another: the rule range-propagates whenever
        /// the two level sets are ordered, and where they interleave it propagates the answer neither region
        /// gets (rock behind a step that is lower partway along --
        /// Coverage over rock whose gradient is going between its levels holds half of some of the pool in
        /// one closed region, however fine the macrocells or however many fixpoints. Dilated, because it is
        /// the brink: where one of these regions stands is where a column's own computation waits for the
        /// other, and by the time it is placed the wall is already in the file.</summary>
        internal static bool[] GiveWay(BodyMesh.Record r, float wet, BodyMesh.WallLine[] uppers)
        {
            if (r == null || r.E == null || uppers == null || uppers.Length == 0) return null;
            // Null entries stay null and count as unmeasured.
            uppers = uppers.Select(u => u?.AsUpper()).ToArray();
            int n = r.W * r.H;
            // What each cell's water answers: the low wall by being past the south line somewhere, the
            // upper where that is not the case anywhere.
            var tag = new byte[n];
            var q = new Queue<int>();
            for (int i = 0; i < n; i++)
            {
                if (r.E[i] == 255) continue;
                float h = r.H0 + r.E[i] * r.Dh;
                // Written negated so that a NaN wet excludes every cell.
                if (!(h < wet)) continue;
                float x = r.X0 + ((i % r.W) + 0.5f) * Cell4, z = r.Z0 + ((i / r.W) + 0.5f) * Cell4;
                bool isLow = false, isUp = false;
                foreach (var u in uppers)
                {
                    float t = u != null ? BodyMesh.PastFace(u, x, z, float.MaxValue) : float.NaN;
                    // A NaN from an unmeasured line sets neither flag. Being past any line's face
                    // wins, so a cell that is both is tagged low (1); otherwise it is tagged upper
                    // (2).
                    isLow |= t < 0; isUp |= t >= 0;
                }
                if (!(isLow || isUp)) continue;
                tag[i] = isLow ? (byte)1 : (byte)2;
                q.Enqueue(i);
            }
            var underneath = new bool[n];
            // This is the same wet test as the seeds, without the line test, so the seeds are a
            // subset of these cells.
            for (int i = 0; i < n; i++) underneath[i] = r.E[i] != 255 && r.H0 + r.E[i] * r.Dh < wet;
            while (q.Count > 0)
            {
                int i = q.Dequeue(), cx = i % r.W, cz = i / r.W;
                for (int s = 0; s < 4; s++)
                {
                    int nx = cx + (s == 0 ? -1 : s == 1 ? 1 : 0), nz = cz + (s == 2 ? -1 : s == 3 ? 1 : 0);
                    if (nx < 0 || nz < 0 || nx >= r.W || nz >= r.H) continue;
                    int j = nz * r.W + nx;
                    if (!underneath[j] || tag[j] != 0) continue;
                    // Flood fill through 4-neighbours under wet. Each cell takes the tag of
                    // whichever region reaches it first, with seeds enqueued in index order.
                    tag[j] = tag[i];
                    q.Enqueue(j);
                }
            }
            var give = new bool[n];
            bool any = false;
            // Only low-tagged cells give way; the result is null when there are none.
            for (int i = 0; i < n; i++) any |= give[i] = tag[i] == 1;
            return any ? give : null;
        }

        /// <summary>Whether a mesh stands for a lower column than what the body now wants: only that, so a
        /// body may change when its water or its ground does, and never lower as the column is compared with
        /// itself.</summary>
        internal static bool Rework(float h, float built) =>
            float.IsNaN(built) || h > built + RiseAgain || h < built - FallAgain;

        /// <summary>The settled zones that border another one's open ground, before what it had settled to
        /// stopped saying so.</summary>
        internal static long[] Beside(IEnumerable<long> todo, IEnumerable<long> zones)
        {
            var has = new HashSet<long>(todo);
            var beside = new List<long>();
            foreach (var k in zones)
            {
                if (has.Contains(k)) continue;
                // The arithmetic shift keeps the sign of the high half, and the int cast reads the
                // low 32 bits back as signed, undoing Key.
                int a = (int)(k >> 32), b = (int)k;
                bool hit = false;
                for (int da = -1; da <= 1 && !hit; da++)
                    for (int db = -1; db <= 1 && !hit; db++) hit = (da != 0 || db != 0) && has.Contains(Key(a + da, b + db));
                if (hit) beside.Add(k);
            }
            // Sorted so the result does not depend on set order.
            beside.Sort();
            return beside.ToArray();
        }

        /// <summary>Whether a dam's link changed shape past where its sheet was laid: its outlets are what the
        /// sheet was replanned from, so no planned column may be left to name another state (m).</summary>
        internal static bool MovedSinceLaid(bool pours, bool inflows, bool above, float laid, float h, float moves)
        {
            // A sheet that was never laid always counts as moved.
            if (float.IsNaN(laid)) return true;
            // What an intersection settles to, and where more is flowing in below than what the dam does:
            // a body that has to hold for them is not waiting in place when no pour moved, so it is the
            // shape that changed and not only sheets that stand apart (m).
            return pours && Math.Abs(h - laid) > moves || (inflows || above) && Math.Abs(h - laid) > InflowMoved;
        }

        /// <summary>The column's tail area moved, or stopped or started being water at all: what a dam's
        /// lower edge is set against, for finding out that the water under it has changed below where its
        /// stored sheet was measured (m).</summary>
        internal static bool TailMoved(bool seam, float below, float laid)
        {
            // Becoming water, or ceasing to be, counts as moved. Two NaNs compare false below and
            // so count as unchanged.
            if (float.IsNaN(below) != float.IsNaN(laid)) return true;
            // Seam tails react at 3 cm; other pours react at 20 cm.
            return Math.Abs(below - laid) > (seam ? InflowMoved : PourTailMoved);
        }

        /// <summary>A column over the edge of another link's wall, moving its water over the top like the
        /// planner priced. It is seam water, and this probes whether the body has moved since the level
        /// that is drawn, not what the drowned test that priced it says by flow: a shallow on-grid column
        /// falls as water where the prediction drowns it, and probing on the latter is how every carry over
        /// a submerged wall came to run the whole dam's width each frame and never let the comparison through.</summary>
        internal static bool Seam(SheetMesh.Pour pour, SheetMesh.Column c) =>
            pour.Name == "inflow" || BodyMesh.Drowned(c);

        /// <summary>Whether any sheet's real setting no longer answers what the link holds -- the same
        /// say-so the verification at body build enforces at the moment one is laid, including its
        /// amounts: a sheet not correct about how much always answers false (Storage ->
        /// MeasuredSetBelow). And whether any zone's stored setting moved beyond the body change limit --
        /// not at the grid: verification declines a far controller once for those limits, so the same probe
        /// would stay true until the keep walk runs (Storage -> MeasuredSetBelow).</summary>
        internal static bool LayAgain(IEnumerable<SheetMesh.Pour> pours, Func<Vector2, Vector2, float, float> tail,
            IEnumerable<long> unread, Func<long, bool> loaded)
        {
            foreach (var p in pours)
            {
                // The area and the level are both measured at the middle of a sheet, where the column whose
                // state is being asked for is: the verification measures the link's sheet there and the ends
                // are smoothed off each other, so an end that slid off where the tail was measured is not a
                // change that makes the stored sheet wrong.
                var c = p.Columns[p.Columns.Count / 2];
                if (TailMoved(Seam(p, c), tail(p.Origin + p.Along * c.At, p.Down, p.Width), c.Tail)) return true;
            }
            // Also true when any zone not yet read has since loaded.
            return unread != null && unread.Any(loaded);
        }

        /// <summary>What a column's tail is on open ground, NaN over ground or with none (m).</summary>
        internal static float TailOver(float water, float ground) =>
            float.IsNaN(ground) || !(water < ground + 0.02f) ? water : float.NaN;

        /// <summary>A point just past the face, where the step's own tail sits (m).</summary>
        internal static Vector2 TailPoint(Vector2 face, Vector2 down, float width) => face + down * (width + 1f);

        /// <summary>The highest crest among the hits, leaving out those that hang more than 4 m above h with
        /// their bottom at or above it; NaN when none counts (m).</summary>
        internal static float CrestTopOf(IEnumerable<(float top, float bottom)> hits, float h)
        {
            float best = float.NaN;
            foreach (var (top, bottom) in hits)
            {
                // A crest is left out only when it tops h by more than 4 m and also has its bottom
                // at or above h.
                if (!(top > h + 4f) || bottom < h)
                {
                    if (float.IsNaN(best) || top > best) best = top;
                }
            }
            return best;
        }

        /// <summary>Whether water belongs to nothing of ours: no sheet, not this body and not this zone.</summary>
        internal static bool OtherWater(bool sheet, bool mine, bool zone) => !sheet && !mine && !zone;

        /// <summary>A zone's key: its x in the high half, its z in the low.</summary>
        internal static long Key(int zx, int zz) => (long)zx << 32 | (uint)zz;

        /// <summary>A zone key's x, its high half.</summary>
        internal static int X(long key) => (int)(key >> 32);

        /// <summary>A zone key's z, its low half read back as signed.</summary>
        internal static int Z(long key) => (int)key;

        internal static int Kx(long key) => X(key);

        internal static int Kz(long key) => Z(key);

        /// <summary>The floor of a bowl, the test walls' base (m).</summary>
        internal const float BowlFloor = 29.6f;

        /// <summary>The ground of a bowl at d past its floor's edge: flat inside, rising 1 in 2 up to reach out (m).</summary>
        internal static float Bowl(float reach, float d) => BowlFloor + 0.5f * Mathf.Clamp(d, 0f, Math.Max(reach, 0f));

        /// <summary>The 64 m zone a coordinate falls in, zones centred on multiples of 64.</summary>
        internal static int ZoneOf(float v) => (int)Math.Floor((v + 32f) / 64f);

        /// <summary>Integer division rounding towards negative infinity.</summary>
        internal static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        /// <summary>The ground at a whole-metre point off its zone's 65x65 grid, NaN where the zone is not loaded (m).</summary>
        internal static float ZoneGround(Dictionary<long, float[]> ground, int x, int z)
        {
            // FloorDiv is needed because C# division truncates toward zero. For example, x = -33
            // gives FloorDiv(-1, 64) = -1, where plain division would give 0. Zone zx spans x from
            // 64*zx - 32 to 64*zx + 31.
            int zx = FloorDiv(x + 32, 64), zz = FloorDiv(z + 32, 64);
            float[] g;
            if (ground == null || !ground.TryGetValue(Key(zx, zz), out g)) return float.NaN;
            // Rows are 65 wide and local offsets run 0..63, so index 64 of a row or column is
            // never read here. For example, x = 40 falls in zone 1 at local offset 8.
            return g[(z - (zz * 64 - 32)) * 65 + x - (zx * 64 - 32)];
        }

        /// <summary>A zone's 33x33 node grid (2 m apart) read bilinearly at (x,z), NaN where the zone is not loaded.</summary>
        internal static float ZoneNode(Dictionary<long, float[]> zones, float x, float z)
        {
            int zx = ZoneOf(x), zz = ZoneOf(z);
            float[] g;
            if (zones == null || !zones.TryGetValue(Key(zx, zz), out g)) return float.NaN;
            float u = Mathf.Clamp((x - (zx * 64f - 32f)) / 2f, 0f, 32f);
            float v = Mathf.Clamp((z - (zz * 64f - 32f)) / 2f, 0f, 32f);
            // Capped at 31 so i + 1 and i + 33 stay inside the 33-node grid; on the far edge fu
            // becomes 1. For example, x = 10 falls in zone 0 at u = 21.
            int ix = Math.Min((int)u, 31), iz = Math.Min((int)v, 31);
            float fu = u - ix, fv = v - iz;
            int i = iz * 33 + ix;
            return Mathf.Lerp(Mathf.Lerp(g[i], g[i + 1], fu), Mathf.Lerp(g[i + 33], g[i + 34], fu), fv);
        }

        /// <summary>A pool's node grid (2 m apart) read bilinearly at (x,z), clamped to its edges; NaN when
        /// there is no grid to read.</summary>
        internal static float PoolNode(float[] nodes, float nx0, float nz0, int nw, int nh, float x, float z)
        {
            // With fewer than two nodes on a side there is nothing to interpolate between.
            if (nodes == null || nw < 2 || nh < 2) return float.NaN;
            float u = Mathf.Clamp((x - nx0) / 2f, 0f, nw - 1);
            float v = Mathf.Clamp((z - nz0) / 2f, 0f, nh - 1);
            int ix = Math.Min((int)u, nw - 2), iz = Math.Min((int)v, nh - 2);
            float fu = u - ix, fv = v - iz;
            int i = iz * nw + ix;
            return Mathf.Lerp(Mathf.Lerp(nodes[i], nodes[i + 1], fu), Mathf.Lerp(nodes[i + nw], nodes[i + nw + 1], fu), fv);
        }

        /// <summary>One opening of a dam: what it lets through (m3/s), its sill and its soffit (0 for an open
        /// crest, infinity for a gap).</summary>
        internal struct Outlet
        {
            public float Q;
            public float Sill;
            public float Soffit;
            /// <summary>
            /// True only for a finite soffit above the sill, so a gap (infinite soffit) never has a
            /// lintel.
            /// </summary>
            public bool Lintel => Soffit > Sill && Soffit < float.PositiveInfinity;
        }

        /// <summary>What a dam is measured from: its raster and record, its outlets, and its gap and hole.</summary>
        internal sealed class Dam
        {
            public SheetMesh.Raster Raster;
            public BodyMesh.Record Record;
            public Outlet[] Outlets;
            public float Gap;
            public float Sill;
            public float GapX;
            public float GapZ;
            public float HoleWidth;
            public float HoleSill;
            public float HoleSoffit;
            public float HoleX;
            public float HoleZ;
            public float HoleSpeed;
            /// <summary>
            /// Whole is set by default, so gap and hole are ignored until it is cleared. CrestLow
            /// at infinity lets any measured top count as open water in the gap probe.
            /// </summary>
            public bool Whole = true;
            public float CrestLow = float.PositiveInfinity;
            /// <summary>The wall's straight segment, end to end (m).</summary>
            public (float X0, float Z0, float X1, float Z1) Seg;
        }

        /// <summary>One level marching downstream into its crossings' own settings, and what it comes to:
        /// what a group's parts settle between themselves, which is what the one answer below them stands for
        /// -- the sheet is the planned part of it, and the body has a solid to hold at, unlike a pair
        /// standing apart where either would wear a sheet over the other (m).</summary>
        internal struct Sums
        {
            /// <summary>The crest over the cell itself, through its ends measured off the file: zero for a
            /// cell not yet over (m3/s).</summary>
            public float Crest, Wall, Gap, GapOn;

            /// <summary>Everything it plans, and what the files are let out where they were aimed (m3/s).</summary>
            public float Aimed, Held, Hole;

            /// <summary>Everything goes through an opening that has given it up the way its file said.</summary>
            public bool GapShut;

            /// <summary>The planned part of it besides the one the water was asked over (m).</summary>
            public float Length;
            public int Columns;
            /// <summary>
            /// Crest flow that was not routed onto the face.
            /// </summary>
            public float Rest => Crest - Wall;
        }

        /// <summary>A zone's worth of the body's immutable input and the motionless fallback mesh beside it.
        /// The build returns Pieces, never a finished body: the worker cannot touch Unity, and it sets no
        /// Hash -- the body has to adopt it and stamp it together with what it built from, or a stale one
        /// would read as current.</summary>
        internal sealed class Chunk
        {
            public BodyMesh.Field Field;
            public BodyMesh.Piece Piece;

            /// <summary>The drawn mesh, 0 if nothing stood over any cell of it. This can stay zero while the
            /// frame's chunk still holds rock and collider: the fallback mesh beside it is what said the
            /// topography had changed, and the wall says when a link needs it -- by swinging the column
            /// again, not by the version what has nothing to stop flowing falls to.</summary>
            public ulong Hash;

            /// <summary>The cells' levels alone, before the wet mask's: what stops the column ever being swung
            /// again once nothing flows through it, since those levels are only a dry link's bookkeeping.</summary>
            public ulong CellsHash;
        }

        /// <summary>FNV-1a over four-byte values: fold each one in a byte at a time, least significant first,
        /// on top of the offset basis.</summary>
        internal struct Fnv
        {
            ulong value;
            bool started;
            /// <summary>
            /// Before any Mix, the value is the 64-bit FNV offset basis, so default(Fnv) works
            /// without a constructor.
            /// </summary>
            public ulong Value => started ? value : 14695981039346656037ul;

            public void Mix(uint v)
            {
                if (!started) { value = 14695981039346656037ul; started = true; }
                for (int i = 0; i < 4; i++)
                {
                    // Folds in the four bytes from low to high; 1099511628211 is the 64-bit FNV
                    // prime.
                    value ^= (v >> (8 * i)) & 0xff;
                    value *= 1099511628211ul;
                }
            }
        }

        /// <summary>Everything a body's mesh is taken from, all of it off fields again because the worker may
        /// not touch Unity.</summary>
        internal static Chunk Build(BodyMesh.Ask inputs)
        {
            var f = BodyMesh.Compose(inputs);
            bool drawn = f.Drawn > 0;
            // Drawn if the field says so or any depth is positive; otherwise no piece is built and
            // Hash is 0.
            for (int i = 0; i < f.D.Length && !drawn; i++) if (f.D[i] > 0) drawn = true;
            var piece = drawn ? BodyMesh.Mesh(f) : null;
            var cells = new Fnv();
            // The uint casts keep the bits of negative zone coordinates. The order of the mixes
            // defines the hash, so stored CellsHash values only compare equal while this order
            // stays the same.
            cells.Mix((uint)inputs.ZX);
            cells.Mix((uint)inputs.ZZ);
            foreach (float v in f.Caps) cells.Mix(BodyMesh.Bits(v));
            for (int i = 0; i < f.D.Length; i++)
            {
                // Each cell adds its wet flag and its level bits, so a change in either changes
                // CellsHash.
                cells.Mix(f.D[i] > 0 ? 1u : 0u);
                cells.Mix(BodyMesh.Bits(f.Y[i]));
            }
            return new Chunk { Field = f, Piece = piece, Hash = (ulong)(piece != null ? (long)piece.Hash : 0), CellsHash = cells.Value };
        }

        /// <summary>A dam's zone, immutable normal files only: a retaining mark off the body that is in force
        /// (ground outside it in the dry case, and the floor seal inside wet ground) and the record it grows
        /// from. Lost evidence and a rejected record are the caller's mutable header. The call that placed it is
        /// their caller's, and it stamps the hash along with whatever it built from.</summary>
        internal static Chunk DamChunk(BodyMesh.Record r, int zx, int zz, float built, float wet, Func<int, int, float> ground,
            Func<float, float, float> natural, bool[] foreign, BodyMesh.WallLine line, BodyMesh.WallLine[] uppers = null,
            BodyMesh.Stone stone = null) =>
            Build(BodyMesh.Inputs(r, zx, zz, built, wet, ground, natural, foreign, line, uppers, stone));

        /// <summary>A pool with no dam: the grid as the lake left it over exposed rock.</summary>
        internal static Chunk PoolChunk(float cx0, float cz0, int cw, int ch, bool[] inside, bool[] brim,
            int zx, int zz, float built, float wet, Func<int, int, float> ground, Func<float, float, float> natural) =>
            Build(BodyMesh.Inputs(new BodyMesh.Record { CX0 = cx0, CZ0 = cz0, CW = cw, CH = ch, Inside = inside, Brim = brim },
                zx, zz, built, wet, ground, natural, null, null, null));

        // =================================================== drawn body

        /// <summary>What the face at (u,v) is, as depths (m): cover doesn't lie down over a lip, because the
        /// wall's own base goes across the notch too, so the sheet's nodes carry all of what gets there, and
        /// what rises above or out of the pool does not have a sheet at all. Wherever those say there is none,
        /// the wall's own topside band is what says what a link does, so a column under a link's wall keeps
        /// drawing once the sheet is gone. 0 where nothing is.</summary>
        internal static float SheetDepth(float[] c, float u, float v)
        {
            // Bilinear over the corners: c[3] to c[2] along u at v = 0, and c[0] to c[1] at v = 1.
            // For example, c = {2,2,0,0} at u = v = 0.5 gives 1. c needs at least four entries.
            float drop = c[3] + (c[2] - c[3]) * u;
            float crest = c[0] + (c[1] - c[0]) * u;
            return drop + (crest - drop) * v;
        }

        /// <summary>The face's own colour at (u,v): how deep the column is and how much of that the sheet put
        /// there. No sheet over it -- including a wall's own side, where the sheet only ever comes to or into
        /// its full thickness -- means only the base depth.</summary>
        internal static float WaveDepth(float share, float sheet) =>
            share <= 0 || float.IsNaN(sheet) ? 0.05f : 0.05f + (sheet - 0.05f) * Math.Min(1, share);

        /// <summary>What a drawn flow column's face says, per vertex: how much of the column's share is on it
        /// and how deep its core is, to drive the shader's moving water and waves.</summary>
        internal static readonly float[] BodyCorners = { 1, 1, 0, 0 };

        internal static UnityEngine.Vector2[] WaveUvs(BodyMesh.Piece p, Func<float, float, int, int, float> sheet)
        {
            var uvs = new UnityEngine.Vector2[p.Points.Length];
            for (int i = 0; i < uvs.Length; i++)
            {
                float w = p.Waves != null ? p.Waves[i] : 0;
                // Only v is set and u stays 0. The sheet is sampled only where the weight is
                // positive. Share 0.5 over a sheet of 0.45 gives 0.05 + 0.4*0.5 = 0.25.
                uvs[i] = new UnityEngine.Vector2(0, WaveDepth(w, w > 0 ? sheet(p.X0 + p.Points[i].x, p.Z0 + p.Points[i].z, p.ZX, p.ZZ) : float.NaN));
            }
            return uvs;
        }

        /// <summary>
        /// A null piece or missing weights read as not waved.
        /// </summary>
        internal static bool Waved(BodyMesh.Piece p) => p?.Waves != null && p.Waves.Any(w => w > 0);
    }
}
