/*
 * Builds fixed synthetic terrain, storages, dams and sites for exercising the dam and pool logic,
 * and formats levels as text. The ground and level functions give closed-form heights for a
 * straight channel along x, with an enclosure ring between x 10 and 31. Wet, SpecOf, Place and
 * MakeSite assemble footprints, fine grids, curves and dams from those numbers. Breach drives two
 * placed dams through a run of time steps and then merges the lower pool, working on the shared
 * static sites list. The nested Site, Built, Waters and Openings types hold per-dam state, cached
 * results, water-body labels and opening measurements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        internal static List<(int side, float x, float z, bool height)?> Outfalls()
        {
            // The first entry is null. The other two both sit at z 5 with height false, at x 10.5
            // and 32.5.
            return new List<(int side, float x, float z, bool height)?>
            {
                null, (5, 10.5f, 5f, false), (6, 32.5f, 5f, false),
            };
        }

        /// <summary>
        /// The bed is flat at 27 from x -40 upward and climbs 0.4 per metre below that. For
        /// example, x -50 gives 27 + 0.4 * 10 = 31.
        /// </summary>
        internal static float Bed(float x)
        {
            if (x < -40f)
            {
                return 27f + 0.4f * (-40f - x);
            }

            return 27f;
        }

        /// <summary>
        /// Upstream of x 0 the level is the larger of 31.67 and the bed plus 0.3. At x -50 the bed
        /// is 31, so 31.3 loses to 31.67. At x -60 the bed is 35, so the level is 35.3.
        /// </summary>
        internal static float LevelAt(float x)
        {
            if (x < 0f)
            {
                return Math.Max(31.67f, Bed(x) + 0.3f);
            }

            if (x < 15f)
            {
                return 31.67f;
            }

            return 31.66f;
        }

        /// <summary>
        /// The channel is 16 m wide, centred on z 0.
        /// </summary>
        internal static bool InChannel(float z)
        {
            return Math.Abs(z) < 8f;
        }

        /// <summary>
        /// Lays a 40 by 8 grid of 4 m cells from (-120, -16), covering x -120 to 40 and z -16 to
        /// 16. Channel cells take the bed as floor and all others a 38 floor. The storage is made
        /// between Start, which is 31.05 - 0.5 = 30.55, and Stop 36.
        /// </summary>
        private static Storage Wet(Fine fine)
        {
            const int cols = 40, rows = 8, cells = cols * rows;
            var f = new Storage.Footprint
            {
                X0 = -120f, Z0 = -16f, W = cols, H = rows,
                Route = new float[cells], Floor = new float[cells], Other = new float[cells],
                OtherKind = new byte[cells], OtherKey = new long[cells],
                Start = Math.Min(31.05f, 31.67f) - .5f, Stop = 36f,
            };
            for (int c = 0; c < cells; c++)
            {
                // Cell centres: c 0 is (-118, -14), and c 41 is column 1, row 1, at (-114, -10).
                float wx = f.X0 + (c % cols + 0.5f) * 4f, wz = f.Z0 + (c / cols + 0.5f) * 4f;
                f.Floor[c] = InChannel(wz) ? Bed(wx) : 38f;
                f.Route[c] = f.Floor[c];
                f.Other[c] = float.NaN;
                int cell = fine.CellAt(wx, wz);

                if (cell >= 0)
                {
                    // The Side array is allocated on the first cell the fine grid covers. It stays
                    // null if the fine grid covers none.
                    f.Route[c] = fine.RouteAt(cell, f.Floor[c]);
                    (f.Side ?? (f.Side = new byte[cells]))[c] = fine.SideAt(cell);
                }
                else if (InChannel(wz) && wx > 15f)
                {
                    // Channel cells past x 15 that lie outside the fine grid have no route. They
                    // hold a kind-3 other level of 31.66, which matches LevelAt there.
                    f.Route[c] = float.NaN; f.Other[c] = 31.66f; f.OtherKind[c] = 3;
                }
            }
            fine.Seed(f);
            return Storage.Make(f, Storage.Flood(f, true), f.Start, f.Stop);
        }

        /// <summary>
        /// Steps down from x 14.75 in 0.5 m steps and returns the first x where the pool does not
        /// cover z 0.25 at level 32.19. The last x tried is -119.25. If every tried x is covered,
        /// the result is negative infinity.
        /// </summary>
        internal static float EndX(Storage pool)
        {
            for (float x = 14.75f; x > -120f; x -= .5f)
                if (!pool.Covers(x, .25f, 32.19f)) return x;
            return float.NegativeInfinity;
        }

        /// <summary>
        /// Uses invariant formatting. For x -50 and water 31.9 it gives "-50.00 (the river 31.90
        /// there, 0.29 under it; the bed 31.00)".
        /// </summary>
        internal static string Place(float x, float water)
        {
            return FormattableString.Invariant($"{x:0.00} (the river {water:0.00} there, {Math.Abs(32.19f - water):0.00} {(water < 32.19f ? "under" : "over")} it; the bed {Bed(x):0.00})");
        }

        /// <summary>
        /// Builds a 40 by 24 fine grid anchored at (1300, -240). Columns 30 and 31 are wall,
        /// columns past 31 are side 2 and the rest side 1. Columns 11 to 29 are seeded. Seen maps
        /// key 2 to the given hash.
        /// </summary>
        private static Spec SpecOf(float upperTop, ulong hash)
        {
            var fine = new Fine
            {
                X0 = 1300f, Z0 = -240f, W = 40, H = 24,
                Route = new float[960], Side = new sbyte[960], Wall = new bool[960],
            };

            for (int c = 0; c < 960; c++)
            {
                int cx = c % 40;
                fine.Wall[c] = 30 <= cx && cx <= 31;
                // Columns 0 to 9 take upperTop. From column 10 the route starts at 30.62 and rises
                // by TailMoved per column, so column 12 is 30.62 + 2 * TailMoved.
                fine.Route[c] = cx < 8 ? upperTop : cx < 10 ? upperTop
                    : 30.62f + TailMoved * (cx - 10);
                fine.Side[c] = (sbyte)(cx > 31 ? 2 : 1);
                if (cx > 10 && cx < 30) fine.Seeds.Add(c);
            }

            return new Spec
            {
                X = 1316f, Z = -229f, H0 = 30.62f, Top = 36.12f, Crest = 33.12f, Above = 7, River = 369, Along = .5f, Reach = 512f, Ocean = 30f,
                Lakes = new List<RiversAndLakes.Lake>(), Fine = fine,
                Seen = new Dictionary<long, ulong> { [1L] = 11, [2L] = hash },
            };
        }

        /// <summary>
        /// Returns the lowest CrestPass among crest positions whose cell is wall, or positive
        /// infinity when none is wall.
        /// </summary>
        internal static float WallTop(Dams.Dam d)
        {
            float g = float.PositiveInfinity;

            for (int t = 0; t < d.CrestCell.Length; t++)
                if (d.Wall[d.CrestCell[t]]) g = Math.Min(g, d.CrestPass[t]);

            return g;
        }

        /// <summary>
        /// Always two decimals with a dot, whatever the machine culture.
        /// </summary>
        internal static string Level(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives "none" for an empty sequence, otherwise entries such as "dam 3, dam 4".
        /// </summary>
        private static string Names(IEnumerable<Site> some)
        {
            return !some.Any() ? "none" : string.Join(", ", some.Select(s => "dam " + s.Dam.Id));
        }

        internal static float FirstGround(float x, float z)
        {
            // Inside |z| < 6 the ground is 27.5, rising 0.4 per metre upstream of x -4; x -14
            // gives 31.5. Outside, the banks start at 35 and rise 0.3 per metre, so z 10 gives
            // 36.2.
            return Math.Abs(z) < 6f ? 27.5f + .4f * Math.Max(0f, -4f - x) : 35f + .3f * (Math.Abs(z) - 6f);
        }

        internal static float FirstTop(float x, float z)
        {
            // Structure tops exist only in the 1 m bands at x 10 (34.1) and x 30 (33.09), within
            // |z| < 7. Negative infinity elsewhere means no top.
            return Math.Abs(z) < 7f && x >= 10f && x < 11f ? 34.1f
                : Math.Abs(z) < 7f && x >= 30f && x < 31f ? 33.09f
                : float.NegativeInfinity;
        }

        internal static string AsLevel(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static bool PoolReaches(Dams.Dam d, float x)
        {
            // The pool is tested at z 0.25, at the crest's low point lowered by TailMoved.
            return d.Pool.Covers(x, .25f, d.CrestLow - TailMoved);
        }

        internal static float RingGround(float x, float z)
        {
            // The ground is 27.5 in the channel (|z| < 5), a 30 shelf out to |z| 9, then banks
            // from 35 rising 0.3 per metre. z 12 gives 35.9.
            if (Math.Abs(z) < 5f) return 27.5f;
            return Math.Abs(z) < 9f ? 30f : 35f + .3f * (Math.Abs(z) - 9f);
        }

        internal static bool RingUpstream(float x, float z)
        {
            return 10f <= x && x < 11f && Math.Abs(z) < 10f;
        }

        internal static bool OnRing(float x, float z)
        {
            // && binds tighter than ||, so this is three alternatives. The first is the upstream
            // band. The second is the downstream band, x 30 to 31 with |z| < 6. The third is the
            // side strips, 5 ≤ |z| < 6 between x 10 and 31. Together they close a rectangle around
            // the channel.
            return RingUpstream(x, z) || 30f <= x && x < 31f && Math.Abs(z) < 6f || 10f <= x && x < 31f && Math.Abs(z) >= 5f && Math.Abs(z) < 6f;
        }

        internal static string Metres(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static int WallCells(bool[] cells)
        {
            return cells.Count(v => v);
        }

        /// <summary>
        /// Maps index (a, b) on a 0.5 m grid centred on index 50 to metres, so (50, 50) becomes
        /// (0.25, 0.25). It then rotates by rad. At rad π/2 the point (1, 0) goes to (0, -1), so +x
        /// turns toward -z.
        /// </summary>
        private static (float x, float z) Turned(int a, int b, float rad)
        {
            float x = (a - 50 + .5f) * .5f, z = (b - 50 + .5f) * .5f;
            return (x * Mathf.Cos(rad) + z * Mathf.Sin(rad), z * Mathf.Cos(rad) - x * Mathf.Sin(rad));
        }

        /// <summary>
        /// Wraps the run arrays in a bare dam whose run positions are all zero. It returns the
        /// connection's flow at head h, with the level callback answering 31.05 everywhere.
        /// </summary>
        internal static float PassedAt(float[] level, float[] width, float h)
        {
            var run = ConnectionOf(new Dams.Dam { RunLevel = level, RunWidth = width, RunX = new float[level.Length], RunZ = new float[level.Length] });
            return run.Flow(h, _ => 31.05f, default(WaterKey));
        }

        internal static float PondLevel(float[] level, float[] width)
        {
            // Bisects for the head at which the run passes 26.9, which assumes PassedAt rises with
            // h. Fifty halvings of the 6 m interval go past float resolution. If 26.9 is never
            // reached the result settles at 40; if it is always exceeded, at 34.
            float lo = 34f, hi = 40f;

            for (int i = 0; i < 50; i++)
            {
                float m = .5f * (lo + hi);
                if (PassedAt(level, width, m) < 26.9f) lo = m;
                else hi = m;
            }
            // Returns the midpoint of the final bracket.
            return .5f * (lo + hi);
        }

        internal static string CrestText(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a 100-column raster with 0.5 m cells, a datum of 31.09 and bank ground. It raises
        /// the ring to at least 33.09 and needs exactly two cuts; any other count returns all NaN
        /// and false. It then places an upper dam (flow 26.9, area 100000) and a lower dam (28.3,
        /// area 200), steps them, and merges the lower pool. The tuple holds: the largest
        /// lower-minus-upper gap, the largest absolute gap, both end levels, join without prior
        /// hand-off, whether the upper dam is gone, the merged level, and the area-weighted level.
        /// </summary>
        internal static (float, float, float, float, bool, bool, float, float) Breach(bool hand, bool own)
        {
            var a = new TwoDamScene();
            // sites is shared static state, and Place adds both sites to it, so the scenario
            // starts from an empty list.
            sites.Clear();
            a.g = new Cofferdams.Raster { X0 = -10f, Z0 = -16f, W = 100, H = ReconciledKept };
            a.w = a.g.W;
            int h = a.g.H, cells = a.w * h;
            a.g.Datum = new float[cells];
            a.g.Ground = new float[cells];
            a.g.Made = new float[cells];
            a.g.Shut = new float[cells];

            for (int c = 0; c < cells; c++)
            {
                a.g.Datum[c] = 31.09f;
                a.g.Ground[c] = a.g.Made[c] = BankGround(a.X(c), a.Z(c));
                a.g.Shut[c] = Closed(a.X(c), a.Z(c)) ? Math.Max(33.09f, a.g.Ground[c]) : a.g.Ground[c];
            }

            var lines = new List<List<Step>> { LineAcross(a.g, .25f) };
            Waters waters = WatersOf(a.g);
            var cuts = Cuts(lines, a.Cut, waters.Body, waters.Barrier, waters.Natural, Claimed(a.g), Edges(waters.Body, waters.Bodies, a.w, h));
            if (cuts.Count != 2)
                return (float.NaN, float.NaN, float.NaN, float.NaN, false, false, float.NaN, float.NaN);

            Site first = Judged(a.g, waters, 1, cuts[0], null).Item1;
            Site second = Judged(a.g, waters, 2, cuts[1], null).Item1;
            Place(first, 26.9f, 100000f, -190f, 50);
            Place(second, 28.3f, 200f, 10f, 5);
            a.d1 = first.Dam;
            a.d2 = second.Dam;

            if (own)
            {
                // First throws if no cell lies beside the wall. The chosen cell is turned into
                // wall, stamped at 33.09 and shut on the raster at its world position.
                int y = Enumerable.Range(0, a.d1.Wall.Length).First(a.BesideWall);
                a.d1.Wall[y] = true;
                first.Stamp[y] = 33.09f;
                a.g.Shut[a.g.CellAt(a.d1.BX0 + (y % a.d1.BW + .5f) * .5f, a.d1.BZ0 + (y / a.d1.BW + .5f) * .5f)] = 33.09f;
            }

            // Reopens the channel part of the upstream band to ground, while its ends at 5 ≤ |z| <
            // 10 stay shut.
            for (int c = 0; c < cells; c++)
                if (Sluice(a.X(c), a.Z(c)) && Math.Abs(a.Z(c)) < 5f) a.g.Shut[c] = a.g.Ground[c];

            Check(first, a.g, 1000d);
            Check(second, a.g, 1000d);
            Checkpoint(a.d1, 1000d, 26.9f, null, a.d1.Pool.VolumeAt(32.1f));
            Checkpoint(a.d2, 1000d, 28.3f, a.FeedSecond, a.d2.Pool.VolumeAt(33.45f));

            float most = float.NegativeInfinity, swing = 0f;
            bool joined = false;
            // Runs 60 steps, t 1001 through 1060; the small excess on the bound keeps 1060 inside.
            for (double t = 1001d; t <= 1060.000001; t++)
            {
                Check(first, a.g, t);
                Check(second, a.g, t);
                // Without hand, any join target is dropped each step, so Join never runs.
                if (!hand) first.Into = null;
                if (first.Into != null) { joined = true; Join(first, t); }
                Coffered(t);
                Dams.StoredOnGrid(a.d1, t);
                float arriving = Arriving(a.d1.History, t, 0f) - first.HeldBack;
                // Coming is Q plus the arriving flow, but never below 0. With Q 28.3 and arriving
                // -40 it is 28.3 - 28.3 = 0.
                second.Coming = a.d2.Pool.Q + Math.Max(arriving, -a.d2.Pool.Q);
                if (second.Coffer < 0 && !Joining(second)) Refeed(a.d2, t, arriving, 0f);
                float upper = LevelNow(a.d1, t), lower = LevelNow(a.d2, t);
                // The first step is left out of the extremes.
                if (t >= 1002d)
                {
                    most = Math.Max(most, lower - upper);
                    swing = Math.Max(swing, Math.Abs(lower - upper));
                }
            }

            double end = 1061d;
            float l1 = LevelNow(a.d1, end), l2 = LevelNow(a.d2, end);
            var curve = new StorageCurve { H0 = 30.59f, Dh = .05f, V = new float[200], A = new float[200], Out = new float[200] };
            // The merged curve has a constant area of 100200, the two pool areas together. Volume
            // grows linearly from 30.59 in 0.05 m rows.
            for (int i = 0; i < 200; i++) { curve.V[i] = 100200f * (i * .05f); curve.A[i] = 100200f; }
            var merged = new Storage { X0 = -190f, Z0 = -8f, W = 55, H = 4, E = new byte[220], Curve = curve };
            // Area-weighted level: for l1 32 and l2 31 it is 30.59 + (100000 * 1.41 + 200 * 0.41)
            // / 100200 ≈ 32.00.
            float mixed = 30.59f + (100000f * (l1 - 30.59f) + 200f * (l2 - 30.59f)) / 100200f;
            Site taker = Handed(second, merged, a.d2, end, out float taken);
            // Tries the hand-off against the unmerged pool. The reported join counts only when
            // this finds no taker.
            bool old = Handed(second, a.d2.Pool, a.d2, end, out _) != null;
            Dams.Dam moved = Clone(a.d2);
            moved.Pool = merged;
            merged.T = end;
            merged.Q = 28.3f;
            // Starts from the taken volume when there is a taker, otherwise from the volume at the
            // lower dam's current level.
            merged.V = taker != null ? taken : merged.VolumeAt(LevelNow(a.d2, end));
            Tables(moved);
            Replace(second, a.d2, moved);
            if (taker != null) TookIn(taker, moved, end);
            float after = LevelNow(moved, end);
            // The upper dam counts as gone only when it is out of both sites and the dam records.
            bool gone = !sites.Contains(first) && !Dams.Records.Contains(a.d1);
            return (most, swing, l1, l2, joined && !old, gone, after, mixed);
        }

        internal static float BankGround(float x, float z)
        {
            // Gives the same profile as RingGround.
            if (Math.Abs(z) < 5f) return 27.5f;
            return Math.Abs(z) < 9f ? 30f : 35f + .3f * (Math.Abs(z) - 9f);
        }

        internal static bool Sluice(float x, float z)
        {
            // Covers the same band as RingUpstream.
            return 10f <= x && x < 11f && Math.Abs(z) < 10f;
        }

        internal static bool Closed(float x, float z)
        {
            // Same ring as OnRing: sluice, lower wall and side strips.
            return Sluice(x, z) || 30f <= x && x < 31f && Math.Abs(z) < 6f || 10f <= x && x < 31f && Math.Abs(z) >= 5f && Math.Abs(z) < 6f;
        }

        /// <summary>
        /// Points the dam downstream along +x and builds its keys from river 369 and its position
        /// on 8 m cells. It sets floor and tail to 31.09. The pool is pw by 4 cells from (px, -8)
        /// with a flat-area curve of 200 rows from 30.59, a 10 m range. History, tables and derived
        /// values are set up at t 1000 before the site joins sites.
        /// </summary>
        private static Site Place(Site s, float q, float area, float px, int pw)
        {
            var d = s.Dam;

            d.DownX = 1f;
            d.DownZ = 0f;
            d.Key = d.WallKey = WaterKey.Of("DM", new long[] { 7, 369, WaterKey.Cell(d.X, 8f), WaterKey.Cell(d.Z, 8f) });
            d.ReachKey = WaterKey.Of("RV", new long[] { 7, 369, WaterKey.Cell(d.X + 8f, 8f), d.Id });
            d.Walls = 1;
            d.River = 369;
            d.Anchor = 369L;
            d.Floor = d.Tail = 31.09f;
            d.Q0 = q;
            d.Size = 7f;

            const int cols = 200;
            var c = new StorageCurve
            {
                H0 = 30.59f, Dh = .05f, V = new float[cols], A = new float[cols], Out = new float[cols],
            };
            // Volume is linear in height: with area 200, row 20 (level 31.59) holds 200.
            for (int i = 0; i < cols; i++) { c.V[i] = area * (i * .05f); c.A[i] = area; }
            d.Pool = new Storage
            {
                Key = d.Key, Kind = StorageKind.Reservoir,
                X0 = px, Z0 = -8f, W = pw, H = 4, E = new byte[pw * 4],
                Curve = c, Q = q, T = 1000d,
            };

            d.History.Start(1000d, new float[1], new float[1]);
            Tables(d);
            Dams.Derive(d);
            sites.Add(s);
            return s;
        }

        internal static string SillText(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static float CellX(Cofferdams.Raster p, int c)
        {
            // Cell index runs row by row. With W 100, c 205 is column 5, row 2, so its centre is
            // X0 + 2.75.
            return p.X0 + (c % p.W + .5f) * .5f;
        }

        internal static float CellZ(Cofferdams.Raster p, int c)
        {
            // Row is c / W; c 205 on a 100-wide raster gives Z0 + 1.25.
            return p.Z0 + (c / p.W + .5f) * .5f;
        }

        internal static string LevelText(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static float XOf(Cofferdams.Raster p, int c)
        {
            // Computes the same centre as CellX.
            return p.X0 + (c % p.W + .5f) * .5f;
        }

        internal static float ZOf(Cofferdams.Raster p, int c)
        {
            // Computes the same centre as CellZ.
            return p.Z0 + (c / p.W + .5f) * .5f;
        }

        internal static string AsPrint(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Places a dam at x 1330 facing +z, inside a 40 by 16 box of 0.5 m cells from (1320, z0 -
        /// 4). It has one run with the given crest and width. The pool curve starts at 30.55, and
        /// each 4 m pool cell's byte comes from e at that cell's centre.
        /// </summary>
        private static Site MakeSite(int id, float z0, float crest, float width, float area, float floor, float tail, float px, float pz, int pw, int ph, Func<float, float, byte> e)
        {
            var key = WaterKey.Of("DM", new long[] { 7, 369, WaterKey.Cell(1330f, 8f), WaterKey.Cell(z0, 8f) });
            var d = new Dams.Dam
            {
                Key = key, WallKey = key, Walls = 1, Id = id, X = 1330f, Z = z0, River = 369, Anchor = 369L, DownX = 0f, DownZ = 1f,
                ReachKey = WaterKey.Of("RV", new long[] { 7, 369, 166, id }),
                BX0 = 1320f, BZ0 = z0 - 4f, BW = 40, BH = 16,
                Wall = new bool[640], Below = new bool[640],
                RunLevel = new[] { crest }, RunWidth = new[] { width }, RunX = new[] { 1330f }, RunZ = new[] { z0 },
                Natural = 31.05f, Floor = floor, Tail = tail, State = Dams.Verdict.Judged, Q0 = 26.9f, Size = 7f,
            };

            for (int i = 0; i < 16; i++)
            {
                for (int j = 0; j < 40; j++)
                {
                    // Row i sits at z0 - 3.75 + 0.5 * i. Rows 7 and 8 (z0 ± 0.25) are wall, 80
                    // cells in all. Rows 9 to 15 are below it.
                    float wz = d.BZ0 + (i + .5f) * .5f;
                    d.Wall[i * 40 + j] = Math.Abs(wz - z0) < .5f;
                    d.Below[i * 40 + j] = wz > z0 + .5f;
                }
            }
            const int cols = 200;
            var c = new StorageCurve
            {
                H0 = 30.55f, Dh = .05f, V = new float[cols], A = new float[cols], Out = new float[cols],
            };
            for (int i = 0; i < cols; i++) { c.V[i] = area * (i * .05f); c.A[i] = area; }
            var pool = new Storage
            {
                Key = key, Kind = StorageKind.Reservoir, X0 = px, Z0 = pz, W = pw, H = ph,
                E = new byte[pw * ph], Curve = c, Q = 26.9f,
            };
            for (int i = 0; i < pool.E.Length; i++)
            {
                pool.E[i] = e(px + (i % pw + .5f) * 4f, pz + (i / pw + .5f) * 4f);
            }

            d.Pool = pool;
            // Stamp matches the 640-cell box.
            return new Site { Dam = d, Stamp = new float[640], Instant = 0 };
        }

        /// <summary>
        /// Hands the upper dam's outflow to the lower site as Breach's loop does, but refeeds
        /// without checking Joining.
        /// </summary>
        private static void PassOn(Site u, Site l, double t)
        {
            Dams.StoredOnGrid(u.Dam, t);
            float arriving = Arriving(u.Dam.History, t, 0f) - u.HeldBack;
            l.Coming = l.Dam.Pool.Q + Math.Max(arriving, -l.Dam.Pool.Q);
            if (l.Coffer < 0) Refeed(l.Dam, t, arriving, 0f);
        }

        internal static void Breach(Dams.Dam d2, double t)
        {
            // Opens a fixed 9.5 m gap with sill 27.55 at (1336, -222) and checkpoints at the
            // pool's current flow.
            d2.BrokenAt = t; d2.Gap = 9.5f; d2.Sill = 27.55f; d2.GapX = 1336f; d2.GapZ = -222f;
            Checkpoint(d2, t, d2.Pool.Q, null, float.NaN);
        }

        internal static float DeficitOf(Cofferdams.Enclosure r, double at)
        {
            // A null enclosure gives NaN rather than a deficit.
            return r == null ? float.NaN : Cofferdams.Deficit(r, at, out _);
        }

        internal static float Outrush(float pond, float below)
        {
            // The tail level is floored at 28.1. Pond 30.1 with below 27 gives a 2 m head, so 3 *
            // √39.24 ≈ 18.8. A pond under the floor gives NaN.
            return 3f * Mathf.Sqrt(2 * 9.81f * (pond - Math.Max(below, 28.1f)));
        }

        internal static float Overflow(float pond)
        {
            // Pond 28.1 gives 13.6 * 1 = 13.6. A pond below 27.1 gives NaN.
            return 13.6f * Mathf.Pow(pond - 27.1f, 1.5f);
        }

        private static void AddZone(int a, int b, ref ZoneGrid c)
        {
            // Indices off the grid add nothing; others add the zone of that 4 m cell's centre.
            if (a < 0 || b < 0 || a >= c.w || b >= c.h) return;
            c.zones.Add(CurrentField.Key(ZoneOf(c.f.X0 + (a + .5f) * 4f), ZoneOf(c.f.Z0 + (b + .5f) * 4f)));
        }

        private static void AddZones(int c, ref ZoneGrid a)
        {
            // Adds the cell and its four neighbours. At column 0 the left neighbour becomes -1 and
            // is skipped.
            int x = c % a.w, y = c / a.w;
            AddZone(x, y, ref a); AddZone(x - 1, y, ref a); AddZone(x + 1, y, ref a); AddZone(x, y - 1, ref a); AddZone(x, y + 1, ref a);
        }

        internal sealed class FileLines
        {
            /// <summary>
            /// Saved stays NaN until a time is stored.
            /// </summary>
            public double Saved = double.NaN;
            public readonly List<string> Dams = new List<string>(), Coffers = new List<string>(), Others = new List<string>();
        }

        /// <summary>
        /// The postfix runs after each ZNet.SaveWorld call returns.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        internal static class Saved
        {
            private static void Postfix()
            {
                Save();
            }
        }

        /// <summary>
        /// Holds one dam's working state. Above, Below, Coffer and WalkFrom start at -1, and Breach
        /// and PassOn test Coffer &lt; 0 before refeeding. Coming and RiverTail start as NaN.
        /// </summary>
        private sealed class Site
        {
            public Dams.Dam Dam;
            public float[] Stamp;
            public float Along;
            public Task<Built> Flood;
            public double Instant;
            public bool Down, Reshape;
            public int Neighbour;
            public float[] Patch;
            public bool Fenced;
            public List<Site> HeldBy;
            public Dams.Dam Pending;
            public Spec Spec;
            public HashSet<long> Want;
            public Dictionary<long, ulong> Watched;
            public bool Again;
            public bool Rejudging;
            public HashSet<long> Depends;
            public bool StaleRiver;
            public float CofferOver;
            public Transfer Moving;
            public float FedAbove;
            public float HeldBack;
            public Spec Started;
            public Spec LastFirst, LastSpec;
            /// <summary>
            /// A site counts as busy while a flood task or a wanted set is present.
            /// </summary>
            public bool Busy => Flood != null || Want != null;
            public Built LastBuilt;
            public Front Walk;
            public Dictionary<int, int> WalkAt;
            public object WalkSource;
            public float WalkScale, WalkSpeed, WalkMost;
            public bool FromFile, Unchecked, ReadBack;
            public bool Lost;
            public Site Into;
            public int Above = -1;
            public int Below = -1;
            public int Coffer = -1;
            public float Coming = float.NaN;
            public float RiverTail = float.NaN;
            public float Drowned = float.NegativeInfinity;
            public int WalkFrom = -1;
            public readonly Dictionary<(long, uint), float> Held = new Dictionary<(long, uint), float>();
            public double IntoAt = double.NaN;
            public float Paid;
            public bool Round, Relaid, SayFlooded;
        }

        private sealed class Built
        {
            public Storage Pool;
            public Storage.Flooded Flood;
            public Dams.Detour Detour;
            public long Ms;
            public string Failed;
            public float Reach, Grow;
            public HashSet<long> Depends;
            public bool Again;
            public readonly List<Tried> Tried = new List<Tried>();

            internal Built Copy()
            {
                // MemberwiseClone shares Tried, Depends, Flood and Detour with the original. The
                // pool is copied and its curve rebuilt: V and A stay shared, while Out is cloned
                // so outflow writes on the copy leave the original alone.
                var c = (Built)MemberwiseClone();
                if (Pool != null)
                {
                    c.Pool = Pool.Copy();
                    c.Pool.Curve = new StorageCurve
                    {
                        H0 = Pool.Curve.H0, Dh = Pool.Curve.Dh,
                        V = Pool.Curve.V, A = Pool.Curve.A, Out = (float[])Pool.Curve.Out.Clone(),
                    };
                }

                return c;
            }
        }

        internal sealed class Waters
        {
            public bool[] Natural;
            public bool[] Barrier;
            public int[] Body;
            public int[] First;
            public int Bodies;
            public int W, H;
            private int[] open;

            public bool Bar(int up, int down)
            {
                // Labels the Natural cells once, on the first call, and caches the result. W, H,
                // Natural and First must be set by then, and later edits to Natural are not seen.
                // Two points are barred when the upstream label is negative or the labels differ.
                if (open == null) { open = new int[W * H]; Label(W, H, c => Natural[c], open); }
                int a = open[First[up]];
                return a < 0 || a != open[First[down]];
            }
        }

        internal partial struct Openings
        {
            public int Gap, Hole;
            public float GapWidth, HoleWidth, Sill, X, Z, HoleSill, Soffit, HoleX, HoleZ;

            internal static Openings Of(Dams.Dam d, List<int> broken, float[] pass, float[] roof, float[] stamp, int face = -1, float[] above = null)
            {
                // Sills start at positive infinity, so no gap or hole leaves them infinite. face
                // defaults past the end, so the early stop never fires.
                var o = new Openings { Sill = float.PositiveInfinity, HoleSill = float.PositiveInfinity };
                if (face < 0) face = broken.Count;
                bool[] crest = CrestMask(d);
                var onCrest = new List<int>();
                foreach (int c in broken) if (crest != null && crest[c]) onCrest.Add(c);
                float[] runs = Dams.AlongWall(d.BW, broken, onCrest.Count > 0 ? onCrest : broken);
                // When any broken cell lies on the crest, widths are measured along crest cells
                // and off-crest cells get zero width.
                if (onCrest.Count > 0)
                    for (int i = 0; i < broken.Count; i++)
                        if (!crest[broken[i]]) runs[i] = 0f;
                for (int i = 0; i < broken.Count; i++)
                {
                    if (i == face && d.Whole && o.Gap == 0 && o.Hole == 0) break;
                    int c = broken[i];
                    float top = pass[i], bottom = roof[i];
                    // Skips cells whose pass comes within 0.05 of the stamp or the crest, and
                    // cells whose roof is not more than 0.05 above the pass.
                    if (top >= stamp[c] - .05f || top >= d.CrestLow - .05f || bottom <= top + .05f) continue;
                    float wx = d.BX0 + (c % d.BW + .5f) * .5f, wz = d.BZ0 + (c / d.BW + .5f) * .5f;
                    // A roof below the stamp makes a hole. With stamp and CrestLow at 33.09, pass
                    // 31 and roof 32, the cell becomes a hole with sill 31 and soffit 32. With
                    // above null, top becomes infinity and it is not also a gap. A roof at 33.09
                    // makes it a gap with sill 31 instead.
                    if (bottom < stamp[c] - .05f)
                    {
                        o.Hole++; o.HoleWidth += runs[i]; o.HoleSill = Math.Min(o.HoleSill, top);
                        o.Soffit += bottom; o.HoleX += wx; o.HoleZ += wz;
                        top = above != null ? above[i] : float.PositiveInfinity;
                        if (!(top < stamp[c] - .05f && top < d.CrestLow - .05f)) continue;
                    }

                    o.Gap++; o.GapWidth += runs[i]; o.Sill = Math.Min(o.Sill, top);
                    o.X += wx; o.Z += wz;
                }
                // Positions and soffit are averaged over the counted cells; with none they stay 0.
                if (o.Gap > 0) { o.X /= o.Gap; o.Z /= o.Gap; }
                if (o.Hole > 0) { o.Soffit /= o.Hole; o.HoleX /= o.Hole; o.HoleZ /= o.Hole; }
                return o;
            }

            internal bool Moved(Dams.Dam d)
            {
                // Widths may drift by 0.25 and levels by 0.05. Sills are compared only when that
                // kind of opening exists.
                return Math.Abs(GapWidth - d.Gap) > .25f || Gap > 0 && Math.Abs(Sill - d.Sill) > .05f
                    || Math.Abs(HoleWidth - d.HoleWidth) > .25f
                    || Hole > 0 && (Math.Abs(HoleSill - d.HoleSill) > .05f || Math.Abs(Soffit - d.HoleSoffit) > .05f);
            }
        }
    }
}
