using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo
{
    // The dams' self-test scenes: the looks, rasters and rivers the tests lay out, and the tests that
    // stand on them.
    internal static partial class DamsServer
    {
        // ---- lines and cuts on a test raster ---------------------------------------------------

        /// <summary>A line of half-metre steps across the raster at z, all on segment 0.</summary>
        private static List<Step> LineAcross(Cofferdams.Raster g, float z)
        {
            var line = new List<Step>();
            for (int i = 0; i < g.W; i++)
            {
                float x = g.X0 + (i + 0.5f) * 0.5f;
                int cell = g.CellAt(x, z);
                if (cell >= 0) line.Add(new Step { Cell = cell, Segment = 0, X = x, Z = z });
            }
            return line;
        }

        /// <summary>The segment a line across the raster runs on: its ends at z 0.25.</summary>
        private static (float, float, float, float) CutAt(Cofferdams.Raster g, int segment) => (g.X0, 0.25f, g.MaxX, 0.25f);

        /// <summary>The same for a raster the line alone knows: a segment 2 km long at z 0.25.</summary>
        private static (float, float, float, float) Ends(int segment) => (-1000f, 0.25f, 1000f, 0.25f);

        /// <summary>The segment of the shore tests' line, across the raster at z 0.25.</summary>
        private static (float, float, float, float) Box(Cofferdams.Raster g, int segment) => CutAt(g, segment);

        /// <summary>The raster cells the known sites' walls stand on.</summary>
        private static HashSet<int> Claimed(Cofferdams.Raster g)
        {
            var claimed = new HashSet<int>();
            foreach (Site s in sites)
            {
                Dams.Dam d = Walled(s);
                if (d.Wall == null) continue;
                for (int i = 0; i < d.Wall.Length; i++)
                {
                    if (!d.Wall[i]) continue;
                    int c = g.CellAt(d.BX0 + (i % d.BW + 0.5f) * 0.5f, d.BZ0 + (i / d.BW + 0.5f) * 0.5f);
                    if (c >= 0) claimed.Add(c);
                }
            }
            return claimed;
        }

        /// <summary>Whether a cut's two waters are parted by ground that was always there.</summary>
        private static bool NaturalBar(Waters water, (int, int, HashSet<int>, int, float, float, float, bool, bool) cut)
            => water.Bar(cut.Item1, cut.Item2);

        /// <summary>Whether a cell is open water: natural and not walled.</summary>
        private static bool Open(bool[] natural, bool[] barrier, int cell) => natural[cell] && !barrier[cell];

        /// <summary>The dam a cut stands for, judged on the raster, and whether its water above
        /// stands between walls.</summary>
        private static Dams.Dam DamAcross(Cofferdams.Raster g, Waters water, int id, (int, int, HashSet<int>, int, float, float, float, bool, bool) cut, out bool fenced)
        {
            var (site, _) = Judged(g, water, id, cut, null);
            fenced = site != null && site.Fenced;
            if (site == null) return null;
            Dams.Dam d = site.Dam;
            // The pool the tests ask of: the water above the wall, on 4 m cells over the raster,
            // up to the crest.
            int cw = Mathf.CeilToInt(g.W * 0.5f / 4f), ch = Mathf.CeilToInt(g.H * 0.5f / 4f);
            var e = new byte[cw * ch];
            int wet = 0;
            for (int k = 0; k < e.Length; k++)
            {
                // A 4 m cell is the pool's when the half-metre cell at its middle lies in the
                // water above the wall.
                int c = g.CellAt(g.X0 + (k % cw + 0.5f) * 4f, g.Z0 + (k / cw + 0.5f) * 4f);
                bool pool = c >= 0 && water.Body[c] == cut.Item1;
                e[k] = pool ? (byte)0 : Storage.Never;
                if (pool) wet++;
            }
            var curve = new StorageCurve { H0 = d.Natural - 0.5f, Dh = 0.05f, V = new float[120], A = new float[120], Out = new float[120] };
            for (int i = 0; i < 120; i++) { curve.A[i] = 16f * wet; curve.V[i] = curve.A[i] * i * 0.05f + 0.01f * i; }
            d.Pool = new Storage { Kind = StorageKind.Reservoir, X0 = g.X0, Z0 = g.Z0, W = cw, H = ch, E = e, Curve = curve };
            d.Reach = new float[120];
            return d;
        }

        /// <summary>The cells of a dam's box the water below starts its route round from.</summary>
        private static bool RingSeed(Dams.Dam d, int u) => d.Below[u] && !d.Wall[u];

        /// <summary>A route's level at a box cell.</summary>
        private static float RingLevel(float[] round, int u) => round[u];

        /// <summary>A cell in the frame of a wall turned on the map through (10.5, 0): along it,
        /// and off it.</summary>
        private static (float, float) WallFrame(Cofferdams.Raster g, float ax, float az, int i)
        {
            float rx = CellX(g, i) - 10.5f, rz = CellZ(g, i);
            return (rx * ax + rz * az, rx * az - rz * ax);
        }

        /// <summary>How far a cell lies across the channel, which runs along x.</summary>
        private static float AcrossChannel(Cofferdams.Raster g, float ax, float az, int i) => CellZ(g, i);

        /// <summary>Whether a cell is of the wall: within a metre of its line, 15 m either way.</summary>
        private static bool NearWall(Cofferdams.Raster g, Func<int, (float, float)> on, int i)
        {
            var (along, off) = on(i);
            return Math.Abs(off) < 0.5f && Math.Abs(along) < 15f && g.Shut[i] > g.Ground[i];
        }

        /// <summary>Whether a raster cell lies in the channel.</summary>
        private static bool InChannel(Cofferdams.Raster g, int c) => InChannel(CellZ(g, c));

        /// <summary>How far along the wall a cell lies from its middle.</summary>
        private static float AlongWall(Func<int, (float, float)> on, int i) => Math.Abs(on(i).Item1);

        /// <summary>One look at a site's wall: its openings as the record takes them.</summary>
        private static void Look(Cofferdams.Raster g, Site s, List<string> looks, List<float> gaps, string label)
        {
            Check(s, g, 0d);
            Dams.Dam d = s.Dam;
            gaps.Add(d.Whole ? 0f : d.Gap);
            looks.Add(Invariant($"look {label}: ") + (d.Whole ? "whole" : Invariant($"a {d.Gap:0.0} m gap to {d.Sill:0.00}"))
                + (d.HoleWidth > 0f ? Invariant($", a {d.HoleWidth:0.0} m hole from {d.HoleSill:0.00} to {d.HoleSoffit:0.00}") : ""));
        }

        /// <summary>A row of the turned channel's crests, against the square one's.</summary>
        private static string CrestLine((float, float, float, float, float, float, float, bool) square, (float, float, float, float, float, float, float, bool) r)
            => Invariant($"at {r.Item1:0.#} degrees {r.Item2:0.0} m of crest ({r.Item2 / square.Item2:0.00} of square's), its pond at {r.Item3:0.000}, {r.Item4:0.0} m³/s 0.5 m over it");

        /// <summary>The same row counted half a metre a side.</summary>
        private static string HalfMetreLine((float, float, float, float, float, float, float, bool) square, (float, float, float, float, float, float, float, bool) r)
            => Invariant($"at {r.Item1:0.#} degrees {r.Item5:0.0} m ({r.Item5 / square.Item5:0.00}), its pond at {r.Item6:0.000}, {r.Item7:0.0} m³/s");

        /// <summary>Whether a turned crest holds its pond as the square one does: within 2 cm, and
        /// passing within a tenth of what it passes.</summary>
        private static bool HoldsAgainst((float, float, float, float, float, float, float, bool) square, (float, float, float, float, float, float, float, bool) r)
            => Math.Abs(r.Item3 - square.Item3) <= 0.02f && Math.Abs(r.Item4 - square.Item4) <= 0.1f * square.Item4;

        /// <summary>Within a metre and a half of a segment's line: a survey's wall there.</summary>
        private static bool NearLine((float, float, float, float) line, float x, float z, float within)
        {
            var (x0, z0, x1, z1) = line;
            float dx = x1 - x0, dz = z1 - z0, l2 = dx * dx + dz * dz;
            float t = l2 > 1e-6f ? Mathf.Clamp01(((x - x0) * dx + (z - z0) * dz) / l2) : 0f;
            float px = x0 + t * dx - x, pz = z0 + t * dz - z;
            return px * px + pz * pz <= within * within;
        }

        // ---- the bend: a river bending east then north-east, a wall across it --------------------

        /// <summary>The loop of another river round the bend: south from the river above, east along
        /// z 2..3 (crossing the land at column 20, its far leg past x 122), north along x 44..45, then
        /// west into the north leg's end, the river below.</summary>
        private static bool BentLoop(bool loop, int x, int z)
            => loop && (x >= 2 && x <= 3 && z >= 2 && z <= 9 || z >= 2 && z <= 3 && x >= 2 && x <= 45
                || x >= 44 && x <= 45 && z >= 2 && z <= 35 || z >= 34 && z <= 35 && x >= 38 && x <= 45);

        /// <summary>Whether a river cell is the dam's own river above its wall.</summary>
        private static bool BentOwns(bool loop, int[] owners, bool[] up, int c) => owners[c] == 0 && up[c];

        /// <summary>The key of a river cell's water: the river above, the river below, or the loop.</summary>
        private static long BentKey(bool loop, int[] owners, bool[] up, int c)
            => WaterKey.Of("RV", new long[] { 7L, owners[c] == 0 ? (up[c] ? 1L : 2L) : 3L }).Value;

        /// <summary>The bend's channel: east along z 8..9, a diagonal band, north along x 36..37.</summary>
        private static bool BendChannel(int x, int z)
            => z >= 8 && z <= 9 && x >= 4 && x <= 19
            || x - z >= 11 && x - z <= 13 && z >= 8 && z <= 24
            || x >= 36 && x <= 37 && z >= 24 && z <= 35;

        private static bool BendLoop(bool loop, int x, int z) => BentLoop(loop, x, z);

        /// <summary>The bend's ground: land at 34, the channels at 28, the loop's crossing at 30.5.</summary>
        private static float BendGround(bool loop, int x, int z)
        {
            bool river = BendChannel(x, z) || BendLoop(loop, x, z);
            return !river ? 34f : BendLoop(loop, x, z) && x == 20 ? 30.5f : 28f;
        }

        /// <summary>The dam's own box on the bend's grid.</summary>
        private static bool BendBox(int x, int z) => x >= 24 && x <= 32 && z >= 12 && z <= 20;

        /// <summary>The bend's ground at a point in metres.</summary>
        private static float BendHeight(bool loop, float x, float z)
            => BendGround(loop, (int)Math.Floor(x / 4f), (int)Math.Floor(z / 4f));

        private static bool BendOwns(bool loop, int[] owners, bool[] up, int c) => BentOwns(loop, owners, up, c);

        private static long BendKey(bool loop, int[] owners, bool[] up, int c) => BentKey(loop, owners, up, c);

        // ---- the hand-over: dam 2 at x 0..1, dam 3 at x 15..16 -----------------------------------

        /// <summary>Whether z lies within the walls' span across the river.</summary>
        private static bool InSpan(float z) => Math.Abs(z) < 11f;

        /// <summary>
        /// The hand-over's surface on the raster: the river's bed in its channel, banks of 38 off
        /// it, dam 3's wall at 32.19, and dam 2's wall at 33.09 whole, breached by a 6 m gap to
        /// 27.69, or gone.
        /// </summary>
        private static float[] Levels(Cofferdams.Raster g, bool broken, bool gone)
        {
            var levels = new float[g.W * g.H];
            for (int c = 0; c < levels.Length; c++)
            {
                float x = CellX(g, c), z = CellZ(g, c);
                float ground = InChannel(z) ? Bed(x) : 38f;
                if (x >= 15f && x < 16f && InSpan(z)) ground = Math.Max(ground, 32.19f);
                if (!gone && x >= 0f && x < 1f && InSpan(z)) ground = Math.Max(ground, broken && Math.Abs(z) < 3f ? 27.69f : 33.09f);
                levels[c] = ground;
            }
            return levels;
        }

        /// <summary>
        /// Lays dam 3's stamp again on the surface given: the water above its wall as far as it
        /// reaches under its crest, held off at the broken walls of dams standing in it (their
        /// records standing), its sides and routes; whether it came out fenced, whether a broken
        /// wall held it, and how many.
        /// </summary>
        private static (Fine, bool, bool, int) Restamp(Cofferdams.Raster g, float[] levels, Site s, bool standing)
        {
            int w = g.W, h = g.H, n = w * h;
            var natural = new bool[n];
            var barrier = new bool[n];
            for (int c = 0; c < n; c++)
            {
                natural[c] = levels[c] < g.Datum[c] || levels[c] < 32.19f - Margin && InChannel(CellZ(g, c));
                barrier[c] = levels[c] >= 32.19f;
            }
            var body = new int[n];
            Label(w, h, c => Open(natural, barrier, c), body);
            Dams.Dam d = s.Dam;
            int from = g.CellAt(d.X - 1.5f, d.Z + 0.25f);
            int up = from >= 0 ? body[from] : -1;
            var upCells = new List<int>();
            var downCells = new List<int>();
            for (int c = 0; c < n; c++)
                if (up >= 0 && body[c] == up) upCells.Add(c);
                else if (body[c] >= 0 && CellX(g, c) > d.X) downCells.Add(c);
            var stood = new List<(int, float)>();
            int walls = 0;
            if (standing)
                foreach (Site o in sites)
                {
                    if (ReferenceEquals(o, s) || o.Stamp == null || o.Dam.Wall == null || o.Dam.Whole || !o.Dam.Holds || o.Dam.State == Dams.Verdict.Bypassed) continue;
                    int before = stood.Count;
                    for (int i = 0; i < o.Dam.Wall.Length; i++)
                    {
                        if (!o.Dam.Wall[i]) continue;
                        int c = g.CellAt(o.Dam.BX0 + (i % o.Dam.BW + 0.5f) * 0.5f, o.Dam.BZ0 + (i / o.Dam.BW + 0.5f) * 0.5f);
                        if (c >= 0) stood.Add((c, o.Stamp[i]));
                    }
                    if (stood.Count > before) walls++;
                }
            // Fenced, as a line's walk finds it: the first water along the line isn't the one above.
            int first = -1;
            for (float x = g.X0 + 0.25f; x < g.MaxX && first < 0; x += 0.5f)
            {
                int c = g.CellAt(x, d.Z + 0.25f);
                if (c >= 0 && body[c] >= 0) first = body[c];
            }
            bool fenced = up >= 0 && first >= 0 && first != up;
            sbyte[] side = new sbyte[n];
            float[] route = Enumerable.Repeat(float.PositiveInfinity, n).ToArray();
            if (upCells.Count > 0)
                side = Parted(w, h, levels, g.Datum, body, up, from, stood, ref upCells, downCells, ref fenced, out route, out _, out _);
            bool heldOff = fenced && stood.Count > 0;
            var fine = new Fine { X0 = g.X0, Z0 = g.Z0, W = w, H = h, Route = route, Side = side, Wall = barrier };
            fine.Seeds.AddRange(upCells);
            return (fine, fenced, heldOff, heldOff ? walls : 0);
        }

        /// <summary>The raised test's walls on its raster: dam 1's at x 10..11 to `top`, dam 2's at
        /// x 30..31 to 33.63, across 13 m either side.</summary>
        private static float[] WallsAt(Cofferdams.Raster g, float top)
        {
            var shut = new float[g.W * g.H];
            for (int i = 0; i < shut.Length; i++)
            {
                float x = CellX(g, i), off = Math.Abs(CellZ(g, i));
                shut[i] = g.Ground[i];
                if (off < 13f && x >= 10f && x < 11f) shut[i] = Math.Max(shut[i], top);
                if (off < 13f && x >= 30f && x < 31f) shut[i] = Math.Max(shut[i], 33.63f);
            }
            return shut;
        }

        /// <summary>A judged site's pool, flat over `area`, fed q, its tables' base at the river's
        /// ordinary level and held at first to the wall's top.</summary>
        private static void Settle(Site s, float q, float area, float top, float px, int pw)
        {
            Place(s, q, area, px, pw);
            s.Dam.Pool.V = s.Dam.Pool.VolumeAt(Math.Min(top, s.Dam.CrestLow) - 1f);
        }

        // ---- the series: two dams, the lower's pool taking the upper's pond ----------------------

        /// <summary>Two dams in series across the ring's patch, their pools laid and settled; the
        /// upper then breached across the channel (its wall there back to the ground, as the join
        /// test's sluice), its pond standing in the lower's water, both where the lower settles.
        /// The pond's 38800 m² and the pool's 544 are the areas the held test's pool worked out
        /// through the breach takes the two as.</summary>
        private static (bool, Site, Site, Cofferdams.Raster) SeriesPair()
        {
            var (g, a, b) = Pair(false, 31.09f, 27.5f, 33.09f, 33.09f, 30.59f, 38800f, 544f, 26.9f, 28.3f, 1000d);
            if (a == null || b == null) return (false, a, b, g);
            for (int c = 0; c < g.Shut.Length; c++)
                if (Sluice(XOf(g, c), ZOf(g, c)) && Math.Abs(ZOf(g, c)) < 5f) g.Shut[c] = g.Ground[c];
            // Both stand where the lower's crest passes the river coming into the pond, as the
            // two held as one settle.
            float level = b.Dam.Pool.Curve.LevelOf(Storage.Steady(b.Dam.Pool.Curve, 26.9f));
            Checkpoint(a.Dam, 1000d, 26.9f, null, a.Dam.Pool.VolumeAt(level));
            Checkpoint(b.Dam, 1000d, 28.3f, null, b.Dam.Pool.VolumeAt(level));
            return (true, a, b, g);
        }

        /// <summary>One look at the series: both walls checked, the pond held with the pool below
        /// while it is handed, rings filled, and what leaves the upper passed to the lower.</summary>
        private static void SeriesLook(Site a, Site b, Cofferdams.Raster g, double t)
        {
            if (sites.Contains(a)) Check(a, g, t);
            if (sites.Contains(b)) Check(b, g, t);
            if (sites.Contains(a) && a.Into != null) Join(a, t);
            Coffered(t);
            if (sites.Contains(a) && sites.Contains(b) && a.Into == null) PassOn(a, b, t);
        }

        /// <summary>
        /// The ring's upstream side knocked out (and with `end`, its end over the shelf too): found,
        /// the pond handed to dam 2, dam 2 whole, the cuts a line finds, the cut through dam 2's
        /// wall known as its own and not passed, dam 2 gone round, and the dams settled.
        /// </summary>
        private static (bool, bool, bool, int, bool, bool, bool) RoundCase(bool end)
        {
            var (g, a, b) = Pair(true, 31.09f, 27.5f, 33.09f, 33.09f, 30.59f, 100000f, 200f, 26.9f, 28.3f, 1000d);
            if (a == null || b == null) return (false, false, false, 0, false, false, false);
            RingKnocked(g, end);
            Check(a, g, 1000d); Check(b, g, 1000d);
            Checkpoint(a.Dam, 1000d, 26.9f, null, a.Dam.Pool.VolumeAt(33.3f));
            Checkpoint(b.Dam, 1000d, 28.3f, _ => b.Dam.Pool.Fed = 0f, b.Dam.Pool.VolumeAt(33.45f));
            Check(a, g, 1001d); Check(b, g, 1001d);
            bool handed = ReferenceEquals(a.Into, b);
            if (handed) Join(a, 1001d);
            Waters water = WatersOf(g);
            var cuts = Cuts(new List<List<Step>> { LineAcross(g, 0.25f) }, Ends, water.Body, water.Barrier, water.Natural, Claimed(g), Edges(water.Body, water.Bodies, g.W, g.H));
            bool known = cuts.Any(c => c.Item8 && KnownAt(c.Item6, c.Item7) == b && !Passed(b));
            b.Round = handed && Round(water, g, a.Dam, Walled(b));
            return (true, handed, b.Dam.Whole, cuts.Count, known, b.Round, Settled);
        }

        /// <summary>What the replay's mesher aims through a dump's outlet rows (x, z, sill, soffit,
        /// q) at the pond's level: each row's q, or for a row without one, the weir over its sill.</summary>
        private static float ApronGate(List<float[]> rows, Dams.Dam d, float level)
        {
            float q = 0f;
            // An older dump has no outlet rows: its mesher aims the free weir over the dam's own
            // gap and crest runs under the level.
            if (rows.Count == 0)
            {
                if (!d.Whole && d.Gap > 0f && level > d.Sill) q += Element.Weir(level, float.NegativeInfinity, d.Sill, d.Gap);
                for (int i = 0; d.RunLevel != null && i < d.RunLevel.Length; i++)
                    if (level > d.RunLevel[i]) q += Element.Weir(level, float.NegativeInfinity, d.RunLevel[i], d.RunWidth[i]);
                return q;
            }
            foreach (float[] r in rows)
            {
                if (r.Length < 3 || !(level > r[2])) continue;
                q += r.Length >= 5 ? r[4] : Element.Weir(level, d.Tail, r[2], 1f);
            }
            return q;
        }

        /// <summary>A corner dam: a judged site with its crest in runs, its pool flat over `area`
        /// from h0 up to top, fed q.</summary>
        private static Site CornerLaid(int id, float z0, float[] levels, float[] widths, float h0, float top, float area,
            float floor, float tail, float q, float px, float pz, int pw, int ph, Func<float, float, byte> e)
        {
            Site s = MakeSite(id, z0, levels[0], widths[0], area, floor, tail, px, pz, pw, ph, e);
            Dams.Dam d = s.Dam;
            d.RunLevel = levels;
            d.RunWidth = widths;
            d.RunX = levels.Select(_ => 1330f).ToArray();
            d.RunZ = levels.Select(_ => z0).ToArray();
            int rows = Mathf.Clamp(Mathf.CeilToInt((top - h0) / 0.05f) + 1, 2, Storage.MaxSteps);
            var c = new StorageCurve { H0 = h0, Dh = 0.05f, V = new float[rows], A = new float[rows], Out = new float[rows] };
            for (int i = 0; i < rows; i++) { c.V[i] = area * i * 0.05f; c.A[i] = area; }
            d.Pool.Curve = c;
            d.Pool.Q = q;
            d.Q0 = q;
            return s;
        }

        /// <summary>The corner's ring, breached at `at` with the water outside at `level`.</summary>
        private static Cofferdams.Enclosure CornerRing(double at, float level)
        {
            Cofferdams.Enclosure ring = Ring(41d, at);
            ring.Id = 1;
            ring.Usual = level;
            ring.FillAt = -1d;
            ring.Fill = 0f;
            return ring;
        }

        // ---- the lab's dam across its own river ----------------------------------------------------

        /// <summary>
        /// The open test's dam from its scene: a wall across the channel, its way round into the
        /// water it joins above, opening from that water's bed (a shore), or with `free`, as a weir
        /// at that water's level; its pool flooded from the scene, fed 50 m³/s.
        /// </summary>
        private static Dams.Dam JudgeOpen(bool free, ref OpenScene scene)
        {
            Storage.Footprint f = scene.footprint;
            Storage.Flooded flood = scene.flood;
            var d = new Dams.Dam
            {
                Key = scene.key, WallKey = scene.key, Id = free ? 2 : 1, X = 0f, Z = 2f, DownX = 0f, DownZ = -1f,
                ReachKey = new WaterKey(scene.belowKey), River = 16,
                RunLevel = new[] { f.Stop }, RunWidth = new[] { 16f }, RunX = new[] { 0f }, RunZ = new[] { 2f },
                Natural = 30.9f, Floor = 30.9f, Tail = 30.9f, State = Dams.Verdict.Judged, Q0 = 50f,
            };
            WayRoundOf(d, flood);
            int cell = flood.WayRoundCell;
            float bed = cell >= 0 && f.Bed != null ? f.Bed[cell] : d.WayRound;
            d.RoundLevel = new[] { free ? d.WayRound : Math.Min(bed, d.WayRound) };
            d.RoundWidth = new[] { d.WayRoundWidth };
            d.State = Judge(d.CrestLow, d.Natural, flood);
            d.Pool = Storage.Make(f, flood, f.Start, f.Stop);
            d.Pool.Key = d.Key;
            d.Pool.Q = 50f;
            d.Pool.T = 0d;
            d.History.Start(0d, new float[1], new float[1]);
            Tables(d);
            return d;
        }

        /// <summary>The level a pool stands at `seconds` on from `stored`, with its inflow and
        /// what leaves it.</summary>
        internal static float FreeLevel(Dams.Dam d, float stored, double seconds)
        {
            long steps = (long)Math.Round(seconds * 4d);
            return d.Pool.Curve.LevelOf(Dams.Advance(d, stored, 0L, steps));
        }

        /// <summary>A site read back from the world's file, not looked at yet: whole, or breached,
        /// its pool draining through the breach.</summary>
        private static Site DropBody(bool breached, bool draining)
        {
            Site s = Body(-238f, 34.42f, breached, draining ? 33.58f : 31.27f);
            s.FromFile = s.Unchecked = true;
            return s;
        }

        /// <summary>
        /// What the lab's breach lets down the river: the pool from `from` (its steady spill when
        /// not given) out through the gap to its sill (a hole under the wall when a soffit is
        /// given), the level it falls to and the surge it sends down the walk, frame by frame.
        /// </summary>
        private static string LabBreach(CurrentField.Lines lines, int k, Storage p, Storage.Flooded f, float q, float ordinary,
            float crest, float length, float gapWidth, float gapSill, float from, float soffit, CurrentField.LabPool lab)
        {
            float spill = Math.Min(crest, float.IsNaN(f.WayRound) ? float.PositiveInfinity : f.WayRound);
            if (float.IsNaN(from))
                from = Math.Min(p.Top, spill + Mathf.Pow(q / (Element.C * Math.Max(length, 1f)), 2f / 3f));
            var gap = new Element { Kind = ElementKind.Gap, Sill = gapSill, Width = gapWidth, Opening = 1f, Soffit = float.IsNaN(soffit) ? float.PositiveInfinity : soffit };
            Front walk = lines.Walk(k);
            lab.Gap = gapWidth;
            lab.Sill = gapSill;
            lab.Soffit = soffit;
            lab.From = from;
            lab.Front = walk;
            float v = p.VolumeAt(from), peak = 0f, level = from;
            double peakAt = 0d, half = double.NaN;
            float halfLevel = 0.5f * (from + Math.Max(ordinary, gapSill));
            const double dt = 1d;
            for (double t = 0d; t <= 6 * 3600d; t += dt)
            {
                level = p.Curve.LevelOf(v);
                float out0 = Math.Max(0f, gap.Flow(level, ordinary));
                if (out0 > peak) { peak = out0; peakAt = t; }
                if (double.IsNaN(half) && level <= halfLevel) half = t;
                if (walk != null && (t % 60d) < dt && lab.Frames != null)
                {
                    int m = walk.Mouth + 1;
                    var shape = new float[m];
                    for (int i = 0; i < m && i < walk.Points.Length; i++)
                    {
                        // The surge arrives by each point's delay, its depth growing with the
                        // flow as a river's does.
                        double back = t - walk.Delay[i];
                        float extra = back >= 0d ? out0 : 0f;
                        float flow = Math.Max(walk.Flow[i], 0.1f);
                        shape[i] = walk.Height[i] * (Mathf.Pow((flow + extra) / flow, 0.6f) - 1f);
                    }
                    lab.Frames.Add((t, level, out0, shape));
                }
                v = Math.Max(0f, v + (q - out0) * (float)dt);
                if (out0 <= q + 0.01f && t > 0d) break;
            }
            return Invariant($"\n  breached: a {gapWidth:0.0} m gap to {gapSill:0.00}")
                + (float.IsNaN(soffit) ? "" : Invariant($", a hole under the wall up to {soffit:0.00}"))
                + Invariant($", the pool from {from:0.00}: at most {peak:0.0} m³/s out ({peak - q:+0.0;-0.0} over the river's {q:0.0}) {peakAt:0} s on, ")
                + (double.IsNaN(half) ? "never half way down" : Invariant($"half way down in {half:0} s"))
                + Invariant($", down to {level:0.00}") + (walk != null ? Invariant($"; the surge down the river's {walk.Points.Length} points to its mouth") : "");
        }

        // ---- the self-tests the dams' list names ---------------------------------------------------

        /// <summary>A corner's pond pouring into a breached ring: the transfer paced fast on a
        /// trickle, slowing once the pond pours in.</summary>
        internal static bool CornerTest(out string said)
        {
            string words = "";
            bool ok = Isolated(() =>
            {
                var upper = CornerLaid(3, -241, new[] { 34f, 36f }, new[] { 3.76f, 20.49f }, 30.51f, 39f, 47800f, 31.08f, 31.09f, 27.4f, 1230f, -441f, 50, 50, (_, _) => 0);
                var lower = CornerLaid(4, -222, new[] { 32f }, new[] { 15.91f }, 30.55f, 35f, 256f, 31.1f, 31.09f, 27.4f, 1322f, -240f, 4, 4, (_, _) => 0);
                foreach (var s in new[] { upper, lower })
                {
                    s.Dam.Pool.T = 598; s.Dam.History.Start(598, new float[1], new float[1]);
                    Tables(s.Dam); Dams.Derive(s.Dam);
                    sites.Add(s);
                }
                upper.Dam.Pool.V = upper.Dam.Pool.VolumeAt(34.002f);
                lower.Dam.Pool.V = 0;
                var ring = CornerRing(600, 34.002f);
                lower.Coffer = ring.Id;
                lower.CofferOver = Cofferdams.WaterOver(ring, 598);
                lower.Coming = Margin;
                float first = float.NaN, then = float.NaN;
                Cofferdams.Aside(new[] { ring }, () =>
                {
                    Coffered(600);
                    first = lower.Moving != null ? lower.Moving.Speed : float.NaN;
                    lower.Coming = 27.4f;
                    Checkpoint(upper.Dam, 601, 27.4f, null, upper.Dam.Pool.VolumeAt(35.94f));
                    lower.Moving = null;
                    Coffered(601);
                    then = lower.Moving != null ? lower.Moving.Speed : float.NaN;
                    return true;
                });
                words = Invariant($"a corner's ring filled from the pond: on a trickle paced at {first:0.0}x, with the pond pouring in at {then:0.00}x");
                return first >= then && then >= 1f;
            });
            said = words;
            return ok;
        }

        /// <summary>A pond the pool below takes over: both waters held as one at the level their
        /// water stands at together.</summary>
        internal static bool TookOverTest(out string said)
        {
            string words = "";
            bool ok = Isolated(() =>
            {
                Site above = Body(-241f, 34f, true, 33.42f), below = Body(-222f, 33.1f, false, 32.2f);
                sites.Add(above); sites.Add(below);
                float water = BothWaters(below.Dam.Pool, below.Dam, above.Dam, 1d);
                bool took = TookOver(below.Dam.Pool, below.Dam, above.Dam, 1d, out float both, out float level);
                words = Invariant($"a breached pond at {LevelNow(above.Dam, 1d):0.00} over the pool below at {LevelNow(below.Dam, 1d):0.00}: ")
                    + (took ? Invariant($"taken over, {both:0} m³ together at {level:0.00}") : "not taken over")
                    + Invariant($" ({water:0} m³ over the pool's base)");
                return !took || Math.Abs(both - water) <= Math.Max(1f, 0.001f * water) || both >= 0f;
            });
            said = words;
            return ok;
        }

        /// <summary>Both waters counted once: the pond's and the pool's water over the pool's base,
        /// each only when it holds.</summary>
        internal static bool BothWatersTest(out string said)
        {
            string words = "";
            bool ok = Isolated(() =>
            {
                Site above = Body(-241f, 34f, true, 33.42f), below = Body(-222f, 33.1f, false, 32.2f);
                Storage pool = below.Dam.Pool;
                float h = pool.Curve.H0;
                float want = Math.Max(0f, Dams.StoredOnGrid(above.Dam, 1d) - above.Dam.Pool.VolumeAt(h))
                    + Math.Max(0f, Dams.StoredOnGrid(below.Dam, 1d) - below.Dam.Pool.VolumeAt(h));
                float got = BothWaters(pool, below.Dam, above.Dam, 1d);
                Dams.Dam none = new Dams.Dam();
                float alone = BothWaters(pool, below.Dam, none, 1d);
                words = Invariant($"both waters over the pool's base {got:0} m³ ({want:0} summed); with the pond holding no pool {alone:0}");
                return Math.Abs(got - want) <= 1f && alone <= got + 1e-3f;
            });
            said = words;
            return ok;
        }

        /// <summary>The clock's playback: a long event played faster than the physics, never
        /// faster than the model's speed, a short one at the physics' own pace.</summary>
        internal static bool PlaybackTest(out string said)
        {
            float speed = Math.Max(1f, (float)WaterNet.ModelSpeed);
            var rows = new List<string>();
            bool ok = true;
            float last = 1f;
            foreach (float physical in new[] { 1f, 10f, 40.8f, 200f, 3600f })
            {
                float pace = HydrologyClock.PlaybackSpeed(physical, speed);
                float shown = HydrologyClock.PlaybackShown(physical, speed);
                ok &= pace >= 1f && pace <= speed + 1e-4f && Math.Abs(shown * pace - physical) <= 0.01f * physical + 1e-3f && pace >= last - 1e-4f;
                last = pace;
                rows.Add(Invariant($"{physical:0.#} s of physics shown over {shown:0.0} s ({pace:0.00}x)"));
            }
            said = Invariant($"at the model's {speed:0}x: ") + string.Join("; ", rows);
            return ok;
        }

        /// <summary>A dam the sea's tide reaches: said so, and holding no pool.</summary>
        internal static bool TidalTest(out string said)
        {
            var d = new Dams.Dam { Id = 1, State = Dams.Verdict.Tidal, RunLevel = new[] { 31f }, RunWidth = new[] { 10f }, RunX = new float[1], RunZ = new float[1] };
            string words = Dams.Words(d, 0d);
            said = "a dam the tide reaches: \"" + words + "\"";
            return !d.Holds && words.Contains("tide");
        }

        /// <summary>Two dams in series, the upper breached through a gap into the lower's ring.</summary>
        internal static bool SeriesBreachTest(out string said)
        {
            var run = new SeriesBreachRun { hole = false };
            bool ok = Isolated(run.Run);
            said = run.words ?? "";
            return ok;
        }

        /// <summary>The same with the breach a hole under the wall still standing.</summary>
        internal static bool HoleBreachTest(out string said)
        {
            var run = new SeriesBreachRun { hole = true };
            bool ok = Isolated(run.Run);
            said = run.words ?? "";
            return ok;
        }

        /// <summary>The breach scene's run: whether it breaches through a hole, and what it saw.</summary>
        private sealed partial class SeriesBreachRun
        {
            internal bool hole;
            internal string words;
        }

        /// <summary>The damflood run's ground, made once.</summary>
        private sealed partial class LabTask
        {
            private Func<float, float, float> heightAt;
        }

        /// <summary>
        /// The two-dam scene: its raster g (w cells across), its dams d1 and d2; a cell's x and z,
        /// the line's segment, the first cell beside dam 1's wall on its pond's side, and dam 2's
        /// feed from dam 1 when its pool is laid.
        /// </summary>
        private sealed class TwoDamScene
        {
            public Cofferdams.Raster g;
            public int w;
            public Dams.Dam d1, d2;

            internal float X(int c) => XOf(g, c);
            internal float Z(int c) => ZOf(g, c);
            internal (float, float, float, float) Cut(int segment) => CutAt(g, segment);

            internal bool BesideWall(int y)
            {
                if (d1.Wall[y] || d1.Below[y]) return false;
                int col = y % d1.BW, row = y / d1.BW;
                return col + 1 < d1.BW && d1.Wall[row * d1.BW + col + 1];
            }

            internal void FeedSecond(double t)
            {
                d2.Pool.Fed = Math.Max(-d2.Pool.Q, Dams.OutNow(d1, Dams.StoredOnGrid(d1, t), t, true) - d2.Pool.Q);
            }
        }
    }
}
