/*
 * Builds test walls, runs the dam body's face fitting, pouring, chunk meshing and draping over
 * them, and turns each result into a PASS or FAIL caption line. RowWall assembles a stepped wall
 * whose rows can be cut down in stretches. BackCase rebuilds one wall from per-piece boxes and a
 * stored raster and elevation record, then samples a grid of points around it. UnloadedCase lays
 * pours while part of the world reads as not loaded, marks it loaded and asks for the pours to be
 * laid again. Columns grades a spill's drape per column, and ScaleCases runs a table of walls
 * through SpillCase and Columns. BackCase's PieceWalls shares its chunk list by reference, and
 * UnloadedCase's local functions share a loaded flag and a set of booked zones, so the order of
 * calls there matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class BodyTests
    {
        /// <summary>
        /// Rows 1 to rows-1 each take a top from tops, reusing the last entry when tops is shorter.
        /// Each cut is (x0, x1, first row, last row, top). It splits the rows it covers at x0 and
        /// x1 and gives the part between them that top. Every piece taller than 29.6 goes into the
        /// drawn list. Row 0 uses first, or tops[0] when first is NaN, and is passed to MakeTestDam
        /// separately.
        /// </summary>
        internal static BodyTests.TestDam RowWall(float length, int rows, float[] tops, float h, float tail, float q,
            float first = float.NaN, float[] lengths = null, float[] firstTops = null,
            IEnumerable<ValueTuple<float, float, int, int, float>> cut = null,
            float cx = 1340f, float cz = -224.13f)
        {
            float half = 0.5f * length;
            List<ValueTuple<float, float, float, float, float, float>> drawn = new List<ValueTuple<float, float, float, float, float, float>>();
            // Copied into a list once, so the cuts are enumerated only once however many rows read
            // them.
            List<ValueTuple<float, float, int, int, float>> lost = cut?.ToList() ?? new List<ValueTuple<float, float, int, int, float>>();
            for (int row = 1; row < rows; row++)
            {
                // With tops of length 2 and rows = 5, rows 1 to 4 all read tops[1].
                float d = tops[Math.Min(row, tops.Length - 1)];
                // The set sorts edges and drops duplicates. A cut edge equal to a wall end or to
                // another edge adds no zero-width piece. A cut lying wholly past one end clamps
                // both edges onto that end and splits nothing.
                SortedSet<float> edges = new SortedSet<float> { -half, half };
                foreach (var c in lost) if (row >= c.Item3 && row <= c.Item4)
                {
                    edges.Add(Mathf.Clamp(c.Item1, -half, half));
                    edges.Add(Mathf.Clamp(c.Item2, -half, half));
                }
                float[] xs = edges.ToArray();
                for (int i = 0; i + 1 < xs.Length; i++)
                {
                    // Testing the midpoint finds which cuts cover the whole piece, since no edge
                    // lies strictly inside a piece. For example, with length 10 and a cut (-2, 3,
                    // 1, 2, 31), row 1 splits at -5, -2, 3 and 5. Only the middle piece, with
                    // midpoint 0.5, takes the top 31.
                    float mid = 0.5f * (xs[i] + xs[i + 1]);
                    float full = d;
                    // When several cuts cover the same piece, the last one in the list sets its
                    // top.
                    foreach (var c in lost) if (row >= c.Item3 && row <= c.Item4 && mid >= c.Item1 && mid <= c.Item2) full = c.Item5;
                    // Each drawn piece spans one row step, from row to row+1, and rises from 29.6
                    // up to its top.
                    if (full > 29.6f) drawn.Add(new ValueTuple<float, float, float, float, float, float>(xs[i], xs[i + 1], row, row + 1f, 29.6f, full));
                }
            }
            // NaN is the "not given" default, and it can only be detected with IsNaN, never with
            // ==.
            float f = float.IsNaN(first) ? tops[0] : first;
            return MakeTestDam(cx, cz, 0f, length, 1f, f, h, tail, q, 0f, 0f,
                lengths, firstTops, 29.9f, 2f, 29.6f, float.NaN, 0f, false, drawn);
        }

        internal static string BackCase(out bool ok)
        {
            // Fills a 91 × 50 grid, matching the record's BW and BH, from triples of (row, first
            // column, count). The triple (2, 5, 3) would set cells 187, 188 and 189. A trailing
            // incomplete triple is ignored by the d + 2 < Length test.
            static bool[] Cells(int[] runs)
            {
                bool[] e = new bool[4550];
                for (int d = 0; d + 2 < runs.Length; d += 3)
                    for (int c = 0; c < runs[d + 2]; c++) e[runs[d] * 91 + runs[d + 1] + c] = true;
                return e;
            }
            Vector2 a = new Vector2(-476.5f, 2350.61f);
            Vector2 along = new Vector2(-0.92388f, 0.38268f);
            // Perpendicular to along and of the same length. Pieces are offset across the wall
            // along this vector, and points are sampled across the wall by it.
            Vector2 d2 = new Vector2(along.y, -along.x);
            Vector2 axis = -along;
            (float X, float Z, float Bot)[] Low =
            {
                (-500.99f, 2360.72f, 30.15f), (-497.3f, 2359.19f, 28.15f), (-493.6f, 2357.66f, 26.15f), (-489.9f, 2356.13f, 26.15f),
                (-486.21f, 2354.6f, 24.15f), (-482.51f, 2353.07f, 22.15f), (-478.82f, 2351.54f, 22.15f), (-475.12f, 2350.01f, 22.15f),
                (-471.43f, 2348.47f, 22.15f), (-467.73f, 2346.94f, 24.15f), (-464.04f, 2345.41f, 24.15f), (-460.34f, 2343.88f, 26.15f),
                (-456.65f, 2342.35f, 28.15f), (-452.95f, 2340.82f, 30.15f),
            };
            var walls = new List<TestDam>();
            var boxes = new List<BodyMesh.Stone.Box>();
            foreach ((float rx, float rz, float bot) in Low)
            {
                Vector2 p = new Vector2(rx, rz);
                // The wall record's C sits half a thickness back along -d2 from the piece centre,
                // while the box stays centred. The box's half sizes, 2 by 0.5, match the wall's
                // length of 4 and thickness of 1.
                walls.Add(new TestDam { C = p - d2 * 0.5f, Along = along, Down = d2, Length = 4f, Thick = 1f,
                    Top = 32.152f, Base = bot });
                boxes.Add(new BodyMesh.Stone.Box { X = rx, Z = rz, AX = along.x, AZ = along.y,
                    HalfLength = 2f, HalfWidth = 0.5f, Y0 = bot, Y1 = 32.152f });
            }
            bool[] wall = Cells(new[] { 8, 81, 2, 9, 79, 4, 10, 76, 7, 11, 74, 7, 12, 71, 8, 13, 69, 7, 14, 67, 7, 15, 64, 8, 16, 62, 7,
                17, 59, 8, 18, 57, 7, 19, 55, 7, 20, 52, 7, 21, 50, 7, 22, 47, 8, 23, 45, 7, 24, 42, 8, 25, 40, 7, 26, 38, 7, 27, 35,
                8, 28, 33, 7, 29, 30, 8, 30, 28, 7, 31, 26, 7, 32, 23, 8, 33, 21, 7, 34, 18, 8, 35, 16, 7, 36, 14, 7, 37, 11, 7, 38, 9,
                7, 39, 8, 6, 40, 8, 3, 41, 8, 1 });
            bool[] below = Cells(new[] { 8, 88, 3, 9, 86, 5, 10, 84, 7, 11, 81, 10, 12, 79, 12, 13, 76, 15, 14, 74, 17, 15, 72, 19,
                16, 69, 22, 17, 67, 24, 18, 64, 27, 19, 62, 29, 20, 59, 32, 21, 57, 34, 22, 55, 36, 23, 52, 39, 24, 50, 41, 25, 47, 44,
                26, 45, 46, 27, 43, 48, 28, 40, 51, 29, 38, 53, 30, 35, 56, 31, 33, 58, 32, 31, 60, 33, 28, 63, 34, 26, 65, 35, 23, 68,
                36, 21, 70, 37, 18, 73, 38, 16, 75, 39, 14, 77, 40, 11, 80, 41, 9, 82, 42, 6, 85, 43, 4, 87, 44, 2, 89, 45, 1, 90, 46,
                2, 89, 47, 2, 89, 48, 1, 90, 49, 1, 90 });
            int[] crest = { 543, 544, 545, 632, 633, 721, 722, 809, 810, 811, 898, 899, 986, 987, 988, 1075, 1076, 1163, 1164, 1165,
                1252, 1253, 1341, 1342, 1429, 1430, 1431, 1518, 1519, 1606, 1607, 1608, 1695, 1696, 1784, 1785, 1872, 1873, 1874, 1961,
                1962, 2049, 2050, 2051, 2138, 2139, 2226, 2227, 2228, 2315, 2316, 2404, 2405, 2492, 2493, 2494, 2581, 2582, 2669, 2670,
                2671, 2758, 2759, 2847, 2848, 2935, 2936, 2937, 3024, 3025, 3112, 3113, 3114, 3201, 3202, 3290, 3291, 3378, 3379, 3380,
                3467, 3468, 3555, 3556, 3557, 3644, 3645, 3732, 3733, 3734, 3822 };
            // One pass height per crest cell, in the same order and count as crest.
            float[] pass = crest.Select(_ => 32.152f).ToArray();
            string[] rows =
            {
                "ffffffffffffffffffffffffffffffffffffffffffffffffffff", "ffffffffffffffffffffffffffffffffffffffffffffffffffff",
                "ffffffffffffffff6962ffffffffffffffffffffffffffffffff", "ffffffffffffff595b5959421bffffffffffffffffffffffffff",
                "ffffffffffffff52514e4727080808ffffffffffffffffffffff", "ffffffffffffff313e3a371f080808080808ffffffffffffffff",
                "ffffffffffff3131313b2d0a0808080808080808ffffffffffff", "ffffffffffffff3131372a080808080808080808080833ffffff",
                "ffffffffffffffff25161108080808080808080808081240ff40", "ffffffffffffff2b2614080808080808080808080808303b3f40",
                "ffffffffffff2323211408080808080808080808081438484141", "ffffffffffff2e25100908080808080808080808081340464c40",
                "ffffffffffff3a271108080808080808080808080f1c3f535a53", "ffffffffffff33190a080808080808080808080821354c515656",
                "ffffffffff31220f08080808080808080808080823384344505b", "ffffffff3b3314080808080808080808080808080e2d3445555d",
                "ffffffff4131180808080808080808080808080812243842575c", "404040413f24190808080808080808080808080813212a4159ff",
                "404040454c3208080808080808080808080808080c17273c5267", "40404041421a08080808080808080808080808080c0b242c4469",
                "41433e332919080808080808080808080808080808080a22365c", "4d47382c1b140808080808080808080808080808080808082738",
            };
            // 26 × 22 cells, matching the record's W and H.
            byte[] elev = new byte[26 * 22];
            for (int j = 0; j < 22; j++)
                for (int i = 0; i < 26; i++)
                    elev[j * 26 + i] = Convert.ToByte(rows[21 - j].Substring(2 * i, 2), 16);
            var record = new BodyMesh.Record
            {
                X0 = -548f, Z0 = 2284f, W = 26, H = 22, E = elev, H0 = 29.609f, Dh = 0.05f,
                BX0 = -500f, BZ0 = 2338.5f, BW = 91, BH = 50, Wall = wall, Below = below,
            };
            // The raster and the record share the same wall and below arrays, over the same origin
            // and size.
            var dam = new DamBody.Dam
            {
                Raster = new SheetMesh.Raster { X0 = -500f, Z0 = 2338.5f, W = 91, H = 50, Wall = wall, Below = below, Crest = crest, Pass = pass },
                Record = record,
                Outlets = new[] { new DamBody.Outlet { Q = 66.11f, Sill = 32.15f } },
                CrestLow = 32.15f,
            };
            // What the case reads of its walls, their stones and the river under them.
            var river = new PieceWalls { walls = walls, boxes = boxes, cut = a, axis = axis, wallDown = d2, record = record };
            // These local functions adapt the PieceWalls methods to the delegate shapes that
            // DamBody and BodyMesh take.
            bool PondToNorth(Vector3 from, Vector3 way, float reach, out Vector3 point, out Vector3 normal) => river.Ray(from, way, reach, out point, out normal);
            float PondDepth(float x, float z) => river.Floor(x, z);
            float PondSurfaceAt(Vector2 at) => river.SolidAt(at);
            bool Below(float x, float z, float margin) => river.InBox(x, z, margin);
            bool AgainstTheWest(Vector2 p) => river.Covered(p);
            bool Shut(float x, float z) => river.InField(x, z);
            float HeightOf(float x, float z) => river.Top(x, z);
            SheetMesh.Face face = DamBody.Fit(dam, 33.03f, new SheetMesh.Ray(PondToNorth), PondDepth);
            // The tail callback ignores its arguments and always gives 30.11.
            List<SheetMesh.Pour> moved = DamBody.Pours(dam, face, 33.03f, PondSurfaceAt, (at, way, width) => 30.11f, out DamBody.Sums sums, null);
            BodyMesh.WallLine saw = BodyMesh.WallLine.Make(face, 33.03f, moved);
            // Counts the stretches that have at least one run with an end that is not buried. The
            // case needs this to be zero.
            int turned = face.Stretches.Count(st => st.Runs.Any(r => !r.EndBurried));
            // This is the longest stretch, or null when the face has none. A null value fails the
            // case and drops that part of the caption.
            SheetMesh.Stretch back = face.Stretches.OrderByDescending(st => st.Length).FirstOrDefault();
            var stone = new BodyMesh.Stone(boxes);
            var chunks = new List<DamBody.Chunk>();
            // The river holds this same list object, so it sees the chunks the loop below adds.
            river.chunks = chunks;
            // Meshes four neighbouring chunks at the pond level 33.03, with an upper level 0.1
            // higher.
            foreach ((int cx, int cz) in new[] { (-8, 36), (-7, 36), (-8, 37), (-7, 37) })
                chunks.Add(DamBody.DamChunk(record, cx, cz, 33.03f, 33.03f + 0.1f, (x, z) => PondSurfaceAt(new Vector2(x, z)),
                    (x, z) => float.NaN, null, saw, null, stone));
            int opened = 0, stayed = 0, shut = 0, shutWrong = 0;
            float worstDrop = 0f, biggestGap = 0f;
            // The step 0.25 is exact in binary floating point, so s and t land exactly on -18 and
            // 6. That gives 113 × 205 samples.
            for (float s = -46; s <= -18f; s += 0.25f)
                for (float t = -45; t <= 6f; t += 0.25f)
                {
                    // s runs along axis, which is the reverse of along, and t runs across the wall
                    // by d2, both measured from a.
                    Vector2 p = a + axis * s + d2 * t;
                    float sur = PondSurfaceAt(p);
                    // Points within 0.6 of any stone box are skipped, because the wall itself
                    // stands there.
                    if (Below(p.x, p.y, 0.6f)) continue;
                    // Water on the west bank must fall inside the field. A point that does not is
                    // counted in stayed, and its depth under the pond is kept. A surface of 31.5
                    // gives 33.03 - 31.5 = 1.53.
                    if (t < -1.6f && s <= -22f && sur < 32.73f && AgainstTheWest(p))
                    {
                        opened++;
                        if (!Shut(p.x, p.y)) { stayed++; worstDrop = Math.Max(worstDrop, 33.03f - sur); }
                    }
                    else if (t >= 1.5f && s >= -32f && s <= -18f && sur < 32.93f)
                    {
                        shut++;
                        // Points past the face near its west end must stay outside the field. For
                        // each wrong one, t - 0.5 is kept as how far out the field reached.
                        if (Shut(p.x, p.y)) { shutWrong++; biggestGap = Math.Max(biggestGap, t - 0.5f); }
                    }
                }
            // Only chunks that produced a piece contribute lips.
            var lips = BodyMesh.Lips(chunks.Where(c => c.Piece != null).Select(c => c.Piece), saw, 33.03f, HeightOf);
            int beside = 0, overWall = 0;
            // The drape is built only from two or more lips.
            if (lips.Count >= 2)
            {
                SheetMesh.Arrays beheaded = BodyMesh.Drape(lips, PondDepth, lips[0].Top, out BodyMesh.Drawn bladed);
                if (beheaded != null)
                    foreach (Vector3 v in beheaded.Points)
                    {
                        // Drape points are offsets from the first lip's top, so that top is added
                        // back to place them.
                        Vector3 w = lips[0].Top + v;
                        overWall++;
                        // A point more than 0.65 behind a along d2 counts as beside; the caption
                        // calls these the drape's points on the pond's side.
                        if (Vector2.Dot(new Vector2(w.x, w.z) - a, d2) < -0.65f) beside++;
                    }
            }
            // The case passes only when no stretch turns toward the pond and a longest stretch
            // exists. It also needs some west-bank water to be checked with none of it left
            // undrawn, some drape points to be laid with none of them beside, and some points past
            // the face to be checked with none drawn.
            ok = turned == 0 && back != null && opened > 0 && overWall > 0 && stayed == 0 && beside == 0 && shut > 0 && shutWrong == 0;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (af) a wall 56 m long whose record's box ends 3 m short of its west end, the pond 0.88 m ")
                + "over its 32.15 crest (user11 21:03:03, player2's dam 2 on river 13): "
                + FormattableString.Invariant($"the face {face.Stretches.Length} stretch{(face.Stretches.Length == 1 ? "" : "es")}, {turned} looking into the pond ")
                + "(player2: 2, 1: 1.6 m on the wall's back past its face's west end)"
                + (back != null ? FormattableString.Invariant($", the longest {back.Length:0.0} m, its pieces followed {back.Ext0:0.00} and {back.Ext1:0.00} m past its ends") : "") + "; "
                + FormattableString.Invariant($"of {opened} points of the pond on the west bank, {stayed} not drawn")
                + (stayed > 0 ? FormattableString.Invariant($" (water up to {worstDrop:0.00} m deep)") : "")
                + FormattableString.Invariant($"; past the wall's face by its west end drawn {shutWrong} of {shut}")
                + (shutWrong > 0 ? FormattableString.Invariant($" (out to {biggestGap:0.00} m)") : "") + "; "
                + FormattableString.Invariant($"the drape's points on the pond's side of the wall {beside} of {overWall}");
        }

        internal static string UnloadedCase(out bool ok)
        {
            TestDam t = MakeTestDam(-476.69f, 2350.15f, 157.5f, 50f, 1f, 32.15f, 33.03f, 30.11f, 66.11f, 0f, 0f, null, null, 23.6f, 2f, 22.15f);
            bool westLoaded = false;
            HashSet<long> unread = new HashSet<long>();
            // A zone counts as loaded once the west has loaded, or if no read ever booked it.
            bool Loaded(long zone) => westLoaded || !unread.Contains(zone);
            // Everything east of -480 is loaded; a read west of it, before it loads, books its zone.
            bool LoadedAt(float x, float z)
            {
                // Reads at x of -480 or more are never booked. After westLoaded is set, no read
                // books anything.
                if (westLoaded || x >= -480f) return true;
                unread.Add(DamBody.Key(DamBody.ZoneOf(x), DamBody.ZoneOf(z)));
                return false;
            }
            // The water below where the pours land, and what is solid, each unknown where not loaded.
            float SurfAfterLay(Vector2 at, Vector2 down, float width)
            {
                Vector2 p = DamBody.TailPoint(at, down, width);
                // A tail point in an unloaded zone yields NaN, so the column laid there has no
                // known water below.
                return LoadedAt(p.x, p.y) ? DamBody.TailOver(30.11f, t.BedAt(p.x, p.y)) : float.NaN;
            }
            float LayDepth(float x, float z) => LoadedAt(x, z) ? t.Solid(x, z) : float.NaN;
            // The first spill runs with the west unloaded, so its reads fill unread.
            SpillResult off = SpillCase("(ag) laid", t, 33.03f, 30.11f, true, true, SurfAfterLay, LayDepth);
            // The booked zones are taken before loading, because LayAgain gets this list rather
            // than the live set.
            long[] owed = unread.ToArray();
            // Columns whose tail is NaN are the ones laid without any known water below.
            int deadColumns = off.Pours.Sum(o => o.Columns.Count(c => float.IsNaN(c.Tail)));
            int columns = off.Pours.Sum(o => o.Columns.Count);
            Judged said = Columns(off, 30.11f);
            // This must come before LayAgain. From here on, Loaded and LoadedAt both report
            // everything as loaded.
            westLoaded = true;
            bool again = DamBody.LayAgain(off.Pours, SurfAfterLay, owed, Loaded);
            // When nothing is laid again, the second judgement just repeats the first.
            Judged showed = again
                ? Columns(SpillCase("(ag) again", t, 33.03f, 30.11f, true, true, SurfAfterLay, LayDepth), 30.11f)
                : said;
            // The case needs the first drape to show at least one fault, a relay to happen, and
            // the second drape to have columns and be clean.
            ok = said.Undrawn + said.InAir + said.Deep > 0 && again && showed.Columns > 0 && showed.Undrawn == 0 && showed.InAir == 0 && showed.Deep == 0;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ag) a wall 50 m long across a zone line, the pond 0.88 m over its 32.15 crest, its pours laid while the ")
                + "zone west of the line isn't loaded (user11 21:03:03, player2's dam 2 on river 13): "
                + FormattableString.Invariant($"{deadColumns} of {columns} columns laid with no water below known, {owed.Length} zone{(owed.Length == 1 ? "" : "s")} unread; ")
                + FormattableString.Invariant($"the drape then {said.Said(30.11f)}; ")
                + FormattableString.Invariant($"a second on, that zone loaded: laid again {again} (player2: False, its middle column's water below the same); the drape ")
                + FormattableString.Invariant($"{showed.Said(30.11f)}");
        }

        /// <summary>
        /// Grades a spill's drape. Points hanging more than 0.5 below the tail water and more than
        /// 0.1 off the ground count as Deep. Each lip column counts as OffTop when it sits off the
        /// crest. A column with no drape point within 0.2 m along the wall counts as Undrawn. A
        /// column whose lowest nearby point is more than 0.5 above water or ground counts as InAir.
        /// </summary>
        internal static Judged Columns(SpillResult r, float tail)
        {
            // Lowest starts at +infinity so the first point lowers it. With no lips or no points,
            // it stays at +infinity.
            Judged judged = new Judged { Lowest = float.PositiveInfinity };
            TestDam t = r.T;
            if (r.Lips == null || r.Lips.Count == 0) return judged;
            Vector3 origin = r.Lips[0].Top;
            // A missing drape yields no points, so every column is then Undrawn.
            Vector3[] points = r.Drape?.Points ?? new Vector3[0];
            // Each point's distance along the wall from t.C is worked out once here, rather than
            // once per column.
            float[] along = points.Select(v => Vector2.Dot(new Vector2(origin.x + v.x, origin.z + v.z) - t.C, t.Along)).ToArray();
            foreach (Vector3 v in points)
            {
                float x = origin.x + v.x;
                float z = origin.z + v.z;
                float y = origin.y + v.y;
                judged.Points++;
                judged.Lowest = Math.Min(judged.Lowest, y);
                if (y < tail - 0.5f && Math.Abs(y - Math.Max(t.Solid(x, z), t.BedAt(x, z))) > 0.1f) judged.Deep++;
            }
            // Only lips with Run under 1000 are graded as columns.
            foreach (BodyMesh.Lip lip in r.Lips.Where(l => l.Run < 1000))
            {
                judged.Columns++;
                Vector2 top = new Vector2(lip.Top.x, lip.Top.z);
                float s = Vector2.Dot(top - t.C, t.Along);
                float across = Vector2.Dot(top - t.C, t.Down);
                // The lip must reach the crest top at its place along the wall, within 0.01. It
                // must also lie one wall thickness across, within 0.05.
                if (lip.Top.y < t.TopAt(s) - 0.01f || across < t.Thick - 0.05f || across > t.Thick + 0.05f) judged.OffTop++;
                int lowest = -1;
                // For a lip at s = 10, points at 9.9 and 10.15 qualify but one at 10.3 does not.
                // The lower of the two qualifying points is taken.
                for (int i = 0; i < along.Length; i++)
                    if (Math.Abs(along[i] - s) <= 0.2f && (lowest < 0 || points[i].y < points[lowest].y)) lowest = i;
                if (lowest < 0)
                {
                    judged.Undrawn++;
                    continue;
                }
                Vector3 q = origin + points[lowest];
                float bed = t.BedAt(q.x, q.z);
                // Air is measured above the highest of ground, tail water and bed, so water
                // standing over the ground counts as support.
                float air = q.y - Math.Max(t.Solid(q.x, q.z), Math.Max(tail, bed));
                if (air > 0.5f)
                {
                    judged.InAir++;
                    judged.WorstAir = Math.Max(judged.WorstAir, air);
                }
            }
            return judged;
        }

        /// <summary>
        /// Each tuple holds a caption, a length, a thickness, a crest, a bed, a further level, a
        /// further value, the pond's height over the crest, a flow and the water below. The results
        /// are yielded lazily, so each case runs only when it is enumerated.
        /// </summary>
        internal static IEnumerable<(string Caption, bool Ok)> ScaleCases()
        {
            (string, float, float, float, float, float, float, float, float, float)[] cases =
            {
                ("a kit wall 22 m long, 2.1 m high", BowlZ0, 1f, 32f, 29.9f, 29.6f, 2f, 0.81f, 27f, 30.4f),
                ("the user's wall, 50 m long, into its river", 50f, 1f, 32.15f, 23.6f, 22.15f, 2f, 0.88f, 150f, 30.11f),
                ("the user's wall onto water 8 m under its crest", 50f, 1f, 32.15f, 23.6f, 22.15f, 2f, 0.88f, 150f, 24.15f),
                ("a wall 300 m long across a wide river", 300f, 1f, 32f, 26f, 25.5f, 2f, 0.6f, 240f, 30f),
                ("a drop of 17.5 m", 30f, 1f, 47f, 29f, 28.5f, 20f, 0.6f, 24f, 29.5f),
                ("a drop of 30 m", 30f, 1f, 59.5f, 29f, 28.5f, 40f, 0.6f, 24f, 29.5f),
                ("550 m³/s over 100 m", 100f, 1f, 32f, 26f, 25.5f, 2f, 2.2f, 550f, 30.5f),
                ("a wall three pieces deep", 40f, 3f, 32f, 27f, 26.5f, 2f, 0.7f, 40f, 30f),
            };
            foreach (var c in cases)
            {
                // The local tail is the pond level, passed where UnloadedCase passes 33.03. The
                // second case gives 32.15 + 0.88 = 33.03.
                float tail = c.Item4 + c.Item8;
                var t = MakeTestDam(0f, 0f, 0f, c.Item2, c.Item3, c.Item4, tail, c.Item10, c.Item9, 0f, 0f,
                    null, null, c.Item5, c.Item7, c.Item6);
                // No callbacks are passed, so SpillCase is left to supply its own surface and
                // depth reads.
                var r = SpillCase("(ah) " + c.Item1, t, tail, c.Item10, true, true, null, null);
                var j = Columns(r, c.Item10);
                // Only chunks that produced a piece are counted.
                int chunks = r.Chunks?.Count(z => z.Piece != null) ?? 0;
                // The drape's triangle list holds three indices per triangle.
                int triangles = r.Drape != null ? r.Drape.Triangles.Length / 3 : 0;
                // A case is good only when its own checks pass and its graded drape has columns
                // and no faults.
                bool good = r.Ok && j.Columns > 0 && j.Undrawn == 0 && j.OffTop == 0 && j.InAir == 0 && j.Deep == 0;
                // Dividing by Math.Max(1, ...) keeps the per-chunk time finite when there are no
                // chunks or the chunk list is null.
                yield return (FormattableString.Invariant($"  {(good ? "PASS" : "FAIL")}  (ah) {c.Item1}: crest {c.Item4:0.00} over a bed at {c.Item5:0.00}, ")
                    + FormattableString.Invariant($"{c.Item3:0} m thick, the pond {c.Item8:0.00} m over it passing {c.Item9:0} m³/s, the water below at ")
                    + FormattableString.Invariant($"{c.Item10:0.00} ({c.Item4 - c.Item10:0.0} m under the crest): ")
                    + FormattableString.Invariant($"its checks {(r.Ok ? "pass" : "FAIL")}; the drape {j.Said(c.Item10)}, {triangles} triangles; the body ")
                    + FormattableString.Invariant($"{r.Triangles} triangles in {chunks} chunks, {r.Ms / Math.Max(1, r.Chunks?.Count ?? 1):0.0} ms a chunk")
                    + (r.Ok ? "" : "\n      " + r.Said.Trim()), good);
            }
        }
    }
}
