/*
 * Builds small made-up grounds and dams, meshes the water bodies and spilled sheets over them, and
 * reports one PASS or FAIL line per case. RoundGround is a basin at 30 m behind a 33 m sill, with
 * either an east slope down to a river or a closed hollow. RoundCases and SeamCase turn that
 * ground into a byte record, build a body piece per chunk, and then check the way round over the
 * land or the seams between chunks. SideCase checks the body and drape beside a wall whose top
 * changes thickness, and RampCase checks where a falling column ends over different water.
 * WallTopDrawn measures a drape for wall cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    static partial class BodyTests
    {
        /// <summary>
        /// Measures a drape: how far downstream its points stay at crest height (Across), where
        /// they first drop clear of it (Falls), its lowest height, the longest face stretch's
        /// width, the count of pour columns with a positive share (orifice pours skipped), and how
        /// many of the given steps it lands on.
        /// </summary>
        internal static TopDrawn WallTopDrawn(SpillResult r, float crest, params (float A, float B, float Y)[] steps)
        {
            // These start at infinities so the Max and Min below can only tighten them; a field
            // with no matching point keeps its infinity.
            var drawn = new TopDrawn { Across = float.NegativeInfinity, Falls = float.PositiveInfinity, Lowest = float.PositiveInfinity };
            TestDam T = r.T;
            SheetMesh.Stretch top = r.Face?.Stretches.OrderByDescending(x => x.Length).FirstOrDefault();
            drawn.Width = top is null ? float.NaN : top.Width;
            drawn.Columns = r.Pours.Where(o => !o.Orifice).Sum(p => p.Columns.Count(c => c.Share > 0));
            // Without a drape or lips only Width and Columns are filled; Across, Falls and Lowest
            // keep their starting infinities and Landed stays 0.
            if (r.Drape is null || r.Lips is null || r.Lips.Count == 0) return drawn;
            Vector3 origin = r.Lips[0].Top;
            var distances = new HashSet<int>();
            List<(float A, float B, float Y)> stepped = steps is null ? new List<(float, float, float)>() : steps.ToList();
            // A positive Falls in r.Drawn limits the walk to that many leading points; otherwise
            // every drape point is read.
            int edge = r.Drawn.Falls > 0 ? r.Drawn.Falls : r.Drape.Points.Length;
            for (int i = 0; i < edge; i++)
            {
                Vector3 p = origin + r.Drape.Points[i];
                // Signed distance downstream of T.C along T.Down, on the horizontal plane.
                float along = Vector2.Dot(new Vector2(p.x, p.z) - T.C, T.Down);
                drawn.Lowest = Math.Min(drawn.Lowest, p.y);
                // A point of a column reads on the crest or the river's step below it; at the easing or on the wall between, it is neither.
                if (p.y >= crest - 0.05f) drawn.Across = Math.Max(drawn.Across, along);
                else if (p.y < crest - 0.15f) drawn.Falls = Math.Min(drawn.Falls, along);
                // A step counts when a point lies more than 0.05 inside both of its ends and
                // within 0.3 m of its height; the set counts each step once, however many points
                // land on it.
                for (int s = 0; s < stepped.Count; s++)
                    if (along > stepped[s].A + 0.05f && along < stepped[s].B - 0.05f && Math.Abs(p.y - stepped[s].Y) < 0.3f) distances.Add(s);
            }
            drawn.Landed = distances.Count;
            return drawn;
        }

        /// <summary>
        /// Ground height in m. E lifts both sides by 1 m per m beyond |z| = 4. Past x = -6 lies a
        /// 30 m floor, rising to the west and far to the sides, which eases up to a flat 33 m sill
        /// from x = -2 to 4. East of it the ground slopes down 0.25 per m, so x = 20 gives 29 at z
        /// = 0. A hollow instead dips to 31 at x = 10 and is back at 33 by x = 16, then falls to
        /// ValleyLevel.
        /// </summary>
        internal static float RoundGround(float x, float z, bool hollow)
        {
            float E = Math.Max(0, Math.Abs(z) - 4f);
            float west = 30f + 0.5f * Math.Max(0, Math.Abs(z) - 12) + 0.5f * Math.Max(0, -x - 28);
            if (x < -6f) return west;
            if (x < -2f) return Mathf.Lerp(west, 33f + E, (x + 6f) / 4f);
            if (x < 4f) return 33f + E;
            if (!hollow) return 33f - 0.25f * (x - 4f) + E;
            if (x < 16f) return 33f - 2f * (1f - (x - 10f) * (x - 10f) / 36f) + E;
            return ValleyLevel + E;
        }

        internal static IEnumerable<(string Line, bool Pass)> RoundCases()
        {
            foreach (var (name, hollow, held, holds) in new[]
            {
                ("(a) into the river below", false, 2f, false),
                ("(b) into a dead-end hollow", true, 2f, false),
                ("(c) the record passing nothing that way", false, 0f, false),
                ("(d) the record's way round 200 m off (its pass and where it comes into other water)", false, 2f, true),
            })
            {
                // A 12 by 12 record of 4 m cells starting at (-48, -24), heights kept as whole
                // steps of 0.05 m above 29 m.
                var r = new BodyMesh.Record { X0 = -48f, Z0 = -24f, W = 12, H = 12, H0 = 29f, Dh = 0.05f };
                var bytes = new byte[12 * 12];
                for (int z = 0; z < bytes.Length; z++)
                {
                    float rx = -48f + 4f * (z % 12), rz = -24f + 4f * (z / 12);
                    float g = float.MaxValue;
                    // Takes the lowest of 25 samples 1 m apart, both edges included, so a cell
                    // reads as low as any ground within it.
                    for (int i = 0; i <= 4; i++)
                        for (int j = 0; j <= 4; j++) g = Math.Min(g, RoundGround(rx + j, rz + i, hollow));
                    // Ground at 30 gives (30 - 29) / 0.05 = 20, and Ceil(20 - 0.0001) = 20; the
                    // small subtraction keeps an exact multiple from rounding up one step through
                    // float error.
                    float q = Mathf.Ceil((g - r.H0) / r.Dh - 0.0001f);
                    // 255 marks a cell as absent: any cell from x = 0 eastward, or one too high
                    // for the byte. Heights below 29 clamp to 0.
                    bytes[z] = rx >= 0f || q > 254 ? (byte)255 : (byte)Math.Max(0, q);
                }
                r.E = bytes;
                var round = new RoundWater { r = r, round = new RoundField { hollow = hollow } };
                SheetMesh.Height water = round.Top;
                var pieces = new List<BodyMesh.Piece>();
                // The four chunks that meet at the origin, built for a pond at 33.4 with no
                // natural water (NaN).
                foreach (var (ci, cj) in new[] { (-1, 0), (0, 0), (-1, -1), (0, -1) })
                {
                    var c = DamBody.Build(BodyMesh.Inputs(r, ci, cj, 33.4f, 33.5f, (x, z) => RoundGround(x, z, hollow), (x, z) => float.NaN));
                    if (c.Piece != null) pieces.Add(c.Piece);
                }
                Vector3 origin = new(0, 33.4f, 0);
                // The first vector is where the way out starts and the second where it is aimed:
                // the hollow's floor, the river side, or 200 m off when the flow should be held.
                var rays = BodyMesh.Rounds(pieces, 33.4f, held, new Vector2(holds ? 200 : 2, 0), new Vector2(holds ? 220 : hollow ? 10 : BowlZ0, 0), (x, z) => RoundGround(x, z, hollow), round.Covers, water, origin, out BodyMesh.RoundDrawn decided);
                int strayed = 0, clear = 0, airborne = 0, above = 0;
                float extent = float.NegativeInfinity;
                string sample = "";
                var points = rays is null ? Array.Empty<Vector3>() : rays.Points.Select(p => p + origin).ToArray();
                foreach (BodyMesh.Piece p in pieces)
                    foreach (BodyMesh.Rim rim in p.Rims)
                    {
                        Vector3 v = p.Points[rim.Point];
                        Vector3 w = new(p.X0 + v.x, 33.4f + v.y, p.Z0 + v.z);
                        // Only rim points with Bound 4 that stand 0.3 m or more above the ground
                        // are checked; any of these with no sheet point within 1 m counts as
                        // stray.
                        if (rim.Bound != 4 || w.y - RoundGround(w.x, w.z, hollow) < 0.3f) continue;
                        airborne++;
                        if (!points.Any(point => (point - w).sqrMagnitude <= 1f * 1f)) { strayed++; if (strayed <= 4) sample += FormattableString.Invariant($" ({w.x:0.00}, {w.y:0.00}, {w.z:0.00}) over {RoundGround(w.x, w.z, hollow):0.00} bound {rim.Bound}"); }
                    }
                foreach (Vector3 p in points)
                {
                    float g = RoundGround(p.x, p.z, hollow), l = water(p.x, p.z);
                    if (p.y > 33.401f) above++;
                    // Points lying at 33.368 inside the pond's own cover count as on its level,
                    // not as clear of the ground.
                    bool onLevel = Math.Abs(p.y - 33.368f) < 0.01f && DamBody.Covers(r, p.x, p.z, 33.4f);
                    // Written as !(l >= p.y) so that a NaN water height counts as no water, and
                    // the point is then judged against the ground alone.
                    if (!onLevel && p.y > g + 0.1f && !(l >= p.y)) { clear++; if (clear <= 3) sample += FormattableString.Invariant($" clear ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}) over {g:0.00}"); }
                    extent = Math.Max(extent, p.x);
                }
                bool ok;
                string detail;
                if (holds)
                {
                    // When held, nothing may be drawn, and the whole flow must be reported as
                    // held.
                    ok = rays is null && decided.Sheets == 0 && Math.Abs(decided.Held - held) < 1e-3f;
                    detail = rays is null ? FormattableString.Invariant($"nothing drawn from the edge over the sill here ({decided.Held:0.000} m3/s held)") : FormattableString.Invariant($"{decided.Sheets} sheets drawn");
                }
                else if (held > 0)
                {
                    // Into the hollow, the sheet must end near its floor, at x 8.5 to 11, and
                    // reach no water. On the slope it must get to x 20 or beyond and reach the
                    // river.
                    bool given = hollow ? extent <= 11 && extent >= 8.5 && decided.Reached == 0 : extent >= 20 && decided.Reached == 1;
                    ok = airborne > 0 && strayed == 0 && decided.Sheets == 1 && Math.Abs(decided.Flow - held) < 1e-3f && decided.Held < 1e-3f && above == 0 && clear == 0 && given;
                    detail = FormattableString.Invariant($"{decided.Spouts} stretch(es) of edge over the sill, {decided.Sheets} sheet(s) carrying {decided.Flow:0.000} of {held:0.000} m3/s ({decided.Held:0.000} held), ") +
                        FormattableString.Invariant($"{(decided.Reached > 0 ? "into the river" : "reaching no water")}, its farthest point x {extent:0.0} (the hollow's floor x 10, the river from x 20); ") +
                        FormattableString.Invariant($"the body's edge points over the ground by 0.3 m or more where its water's reach bounds it (the cut): {airborne}, {strayed} in mid-air{sample}; the sheet's points over the level {above}, clear of the ground {clear}");
                }
                else
                {
                    // With no flow, no sheet may be drawn at all.
                    ok = rays is null && decided.Sheets == 0;
                    detail = rays is null ? "nothing drawn" : FormattableString.Invariant($"{decided.Sheets} sheets drawn");
                }
                yield return (FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (aj) the way round over the land, {name}, the pond at {33.4f:0.00} over a sill at 33.00: ") + detail, ok);
            }
        }

        internal static string SeamCase(out bool ok)
        {
            var bytes = new byte[12 * 12];
            for (int z = 0; z < bytes.Length; z++)
            {
                float rx = -48f + 4f * (z % 12), rz = -24f + 4f * (z / 12);
                float g = float.MaxValue;
                for (int i = 0; i <= 4; i++)
                    for (int j = 0; j <= 4; j++) g = Math.Min(g, RoundGround(rx + j, rz + i, false));
                // The same byte build as in RoundCases, with the slope ground and the same 29 m
                // base and 0.05 m step.
                float q = Mathf.Ceil((g - 29f) / 0.05f - 0.0001f);
                bytes[z] = rx >= 0f || q > 254 ? (byte)255 : (byte)Math.Max(0, q);
            }
            BodyMesh.Record r = new BodyMesh.Record { X0 = -48f, Z0 = -24f, W = 12, H = 12, E = bytes, H0 = 29f, Dh = 0.05f };
            // One stone box 2 m square at x = -32, on the border between the chunks, standing from
            // 28 to 36 m.
            BodyMesh.Stone stone = new BodyMesh.Stone(new[] { new BodyMesh.Stone.Box { X = -32, Z = 0, AX = 1, AZ = 0, HalfLength = 1, HalfWidth = 1, Y0 = 28, Y1 = 36 } });
            var keys = new[] { DamBody.Key(-1, -1), DamBody.Key(-1, 0), DamBody.Key(0, -1), DamBody.Key(0, 0) };
            var round = new RoundChunks { r = r, ground = (px, pz) => RoundGround(px, pz, false) };
            // Every chunk worked out without the stone: its border points should all be shared.
            Dictionary<long, BodyMesh.Piece> alone = keys.ToDictionary(z => z, z => round.Piece(z));
            long pillar = DamBody.Key(-1, 0);
            // Only the chunk listed first sees the stone, which should leave unshared points along
            // the seam.
            var saw = new Dictionary<long, BodyMesh.Piece>(alone) { [pillar] = round.Piece(pillar, stone) };
            // The case expects three chunks back from DamBody.Beside for this pillar; rebuilding
            // them with the stone should close the seam again.
            long[] beside = DamBody.Beside(new[] { pillar }, keys);
            var swapped = new Dictionary<long, BodyMesh.Piece>(saw);
            foreach (long z in beside) swapped[z] = round.Piece(z, stone);
            var (aloneAll, aloneFree) = Borders(alone.Values.Where(p => p != null).ToList());
            var (sawAll, sawFree) = Borders(saw.Values.Where(p => p != null).ToList());
            var (swapAll, swapFree) = Borders(swapped.Values.Where(p => p != null).ToList());
            // Each of the five conditions must hold, and swapAll > 0 keeps an empty border from
            // passing as seamless.
            ok = aloneFree == 0 && sawFree > 0 && beside.Length == 3 && swapFree == 0 && swapAll > 0;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (ak) a pillar placed in a pond across its chunks' border (x -32): before it, {aloneFree} of {aloneAll} border points unshared; ") +
                FormattableString.Invariant($"the chunk that saw it first worked out alone (the old rule): {sawFree} of {sawAll} unshared (the seam); with the {beside.Length} beside it (DamBody.Beside) swapped in together: {swapFree} of {swapAll}");
        }

        internal static string SideCase(out bool ok)
        {
            const float crest = 34.39f;
            var t = RowWall(ValleyLevel, 6, new[] { 36.39f, crest, crest, 32.39f, 32.39f, 30.39f },
                37f, 30.39f, DamBody.Weir(37f, 30.39f, 36.39f, 30f), float.NaN, null, null,
                new[] { (-15f, -11f, 1, 3, 36.39f) }, 1340f, -224.13f);
            DamBody.Dam D = t.D;
            SheetMesh.Face face = DamBody.Fit(D, 37f, new SheetMesh.Ray(t.Ray), new SheetMesh.Height(t.Solid));
            SheetMesh.Stretch top = face.Stretches.OrderByDescending(x => x.Length).FirstOrDefault();
            if (top is null) { ok = false; return "  FAIL  (al) no face found"; }
            // a0 is where the longest stretch starts, measured along the wall from t.C.
            float a0 = Vector2.Dot(top.A - t.C, t.Along);
            // The face's stretch cut into slices, and where points lie along and across the wall.
            var cut = new WallCut { t = t, a0 = a0, st = top, s = D.Record };
            SheetMesh.Stretch Mk(float from, float to, float width) => cut.Slice(from, to, width);
            float Pa(float x, float z) => cut.Along(x, z);
            float Be(float x, float z) => cut.Across(x, z);
            // A zone's piece of the body at level h, the natural water at `valley`.
            BodyMesh.Piece Pass(long zone, BodyMesh.WallLine l, float h, float valley) =>
                DamBody.DamChunk(D.Record, (int)(zone >> 32), (int)(uint)zone, h, h + 0.1f, t.Ground, (x, z) => valley, null, l, null, null).Piece;
            // The face is recut into three stretches: 1 m wide up to -15.4, 4 m wide from -15 to
            // -11, and 1 m wide from -10.6 to the stretch's end.
            SheetMesh.Face placed = new SheetMesh.Face
            {
                Stretches = new[] { Mk(Math.Max(-17f, a0), -15.4f, 1f), Mk(-15f, -11f, 4f), Mk(-10.6f, a0 + top.Length, 1f) },
                Cells = face.Cells, Rays = face.Rays, Hits = face.Hits,
            };
            List<SheetMesh.Pour> deepest = DamBody.Pours(D, placed, 37f, t.Width, (at, down, width) => 30.39f, out DamBody.Sums sums);
            BodyMesh.WallLine line = BodyMesh.WallLine.Make(placed, 37f, deepest, null);
            BodyMesh.Record s = D.Record;
            var zones = new SortedSet<long>();
            // Every present cell adds the zones covering 8 m before it to 12 m past its start, in
            // x and z; the SortedSet removes duplicates and fixes the order.
            for (int z = 0; z < s.E.Length; z++)
            {
                if (s.E[z] == 255) continue;
                float rx = s.X0 + 4f * (z % s.W), rz = s.Z0 + 4f * (z / s.W);
                for (int i = DamBody.ZoneOf(rx - 8f); i <= DamBody.ZoneOf(rx + 12f); i++)
                    for (int j = DamBody.ZoneOf(rz - 8f); j <= DamBody.ZoneOf(rz + 12f); j++)
                        zones.Add(DamBody.Key(i, j));
            }
            var pieces = zones.Select(z => Pass(z, line, 37f, ValleyLevel)).Where(p => p != null).ToList();
            int strayed = 0;
            float extent = 0f;
            foreach (BodyMesh.Piece p in pieces)
                for (int i = 0; i < p.Triangles.Length; i += 3)
                {
                    Vector3 C = (p.Points[p.Triangles[i]] + p.Points[p.Triangles[i + 1]] + p.Points[p.Triangles[i + 2]]) / 3f;
                    float x = p.X0 + C.x, z = p.Z0 + C.z, y = 37f + C.y;
                    float a = Pa(x, z);
                    // Only triangles whose centres lie behind the thin top just past the thick
                    // part are checked. Those standing 0.3 m or more over the solid below count as
                    // stray, and extent keeps the worst gap.
                    if (!(a > -10.5f && a < -9f && Be(x, z) > 1.05f)) continue;
                    if (!(t.Solid(x, z) < y - .3f)) continue;
                    strayed++;
                    extent = Math.Max(extent, y - t.Solid(x, z));
                }
            int port = 0;
            // Samples that same band on a 0.25 m grid and counts the points where the wall's cut
            // still reaches.
            for (float rx = -10.6f; rx <= -9f; rx += .25f)
                for (float rz = 1.05f; rz <= 2f; rz += .25f)
                {
                    Vector2 p = t.C + t.Along * rx + t.Down * rz;
                    if (BodyMesh.WallAt(line, 37f, p.x, p.y, out _, out _, out _) > 0) port++;
                }
            var lips = BodyMesh.Lips(pieces, line, 37f, t.Solid);
            if (lips.Count >= 2) BodyMesh.Drape(lips, t.Solid, lips[0].Top, out _);
            // Keeps the lips whose bottom comes within 0.5 m of the valley level, and drapes them
            // only when at least two remain.
            var columns = lips.Where(l => l.Span.LowerEdge + l.Point[2] < ValleyLevel + 0.5f).ToList();
            int density = 0;
            var full = columns.Count >= 2 ? BodyMesh.Drape(columns, t.Solid, columns[0].Top, out _) : null;
            if (full is not null)
                foreach (Vector3 v in full.Points)
                {
                    Vector3 w = columns[0].Top + v;
                    float a = Pa(w.x, w.z), rl = Be(w.x, w.z);
                    // Counts the drape points beside the thick top, at along -11 to -10 and across
                    // 1.05 to 2.95, that lie within 0.3 m of the crest height.
                    if (a > -11f && a < -10f && rl > 1.05f && rl < 2.95f && Math.Abs(w.y - crest) < .3f) density++;
                }
            ok = strayed == 0 && port == 0 && columns.Count >= 2 && density > 0;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (al) a top 4 m thick between two a piece thick on one face, the pond {35f - crest:0.00} m over the crest (the user's dam 9, user15-w2-232146): ") +
                FormattableString.Invariant($"{strayed} body triangles past the thin part's back standing over what's under them by 0.3 m or more (the worst {extent:0.00} m), the wall's cut past it at {port} points; ") +
                FormattableString.Invariant($"{columns.Count} drape columns off the thick top's side{(columns.Count > 0 ? FormattableString.Invariant($" (along {columns.Min(l => l.At):0.00}..{columns.Max(l => l.At):0.00} m of it)") : "")}, {density} of their points on the step 2 m under the crest beside it");
        }

        internal static string RampCase(out bool ok)
        {
            SheetMesh.Height level = (x, z) => x < 1f ? 38.34f : 31.4f;
            var at = new Vector2(0, 0);
            // Speed is the flow over the depth: 1.539 / 0.45 = 3.42.
            float held = 1.539f, depth = 0.45f, speed = held / depth;
            float End(SheetMesh.Height water)
            {
                List<SheetMesh.Point> fall = SheetMesh.Fall(at, Vector2.right, 1f, 38.34f, depth, speed, held, 33.9f, level, out _, false, 0f, water);
                return fall[fall.Count - 1].Y;
            }
            float bare = End(null);
            // Water at 30.2 lies under the 31.4 ground where the column falls, so its end must be
            // read at the ground.
            float read = End((_, _) => 30.2f);
            // Water standing at 33.9, the same level passed to Fall, must leave the end where it
            // is with no water given.
            float through = End((_, _) => 33.9f);
            // The bare end must stay above 32.4, the end over low water within 0.05 of the ground,
            // and the end over 33.9 water within 1e-4 of the bare one.
            ok = bare > 32.4f && Math.Abs(read - 31.4f) < 0.05f && Math.Abs(through - bare) < 1e-4f;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (am) a column off a crest at {38.34f:0.00} over ground at {31.4f:0.00}, its water below read at a ramp's {33.9f:0.00}: ") +
                FormattableString.Invariant($"its end at {bare:0.00} with no water known where it falls (as before), {read:0.00} with the river at 30.20 there (under the ground: it lands), ") +
                FormattableString.Invariant($"{through:0.00} with water at {33.9f:0.00} standing there (it goes in)");
        }
    }
}
