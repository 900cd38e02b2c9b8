/*
 * Builds small synthetic scenes and checks the dam server's results on them against worked
 * numbers: a straight channel shut by a dam, a pond whose water goes round a weir with a notch or
 * a smooth col, and two dams cut along one line across a ring. RoundWidthTest and JoinTest each
 * return a pass flag and a sentence describing what they measured. ChannelAt returns its dam
 * together with crest edges grouped by gap width. Pair, Flat, Worked, Looks and Finished build and
 * drive scenes of two neighbouring dams. Pair clears the shared `sites` list first, and JoinTest
 * copies Dams.Records and Dams.GoneAs and puts them back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // A straight channel at `angle`, shut across its middle by a dam `top` high: the dam it is
        // judged to be, and the crest's edges by gap width with their length and mean position.
        private static (Dams.Dam, List<(float W, float X, float Z, float Top)>) ChannelAt(float angle, float top)
        {
            // Cells are half a metre (see the centre formula below), so 120 cells span 60 m, from
            // -30 to 30 on each axis.
            var raster = new Cofferdams.Raster { X0 = -30, Z0 = -30, W = 120, H = 120 };
            int w = raster.W, h = raster.H;
            int n = w * h;
            // (dx, dz) is the unit vector along the channel; `across` below is the signed distance
            // from its centreline.
            float radians = angle * (Mathf.PI / 180f);
            float dx = Mathf.Cos(radians), dz = Mathf.Sin(radians);
            raster.Datum = new float[n];
            raster.Ground = new float[n];
            raster.Made = new float[n];
            raster.Shut = new float[n];
            raster.Roof = new float[n];
            raster.RoofTop = new float[n];
            for (int c = 0; c < n; c++)
            {
                float x = raster.X0 + (c % w + 0.5f) * 0.5f, z = raster.Z0 + (c / w + 0.5f) * 0.5f;
                float along = x * dx + z * dz, across = z * dx - x * dz;
                raster.Datum[c] = 31.05f;
                // The bed sits at 27.5 within 7.5 m of the centreline, a 15 m wide channel below
                // the 31.05 datum, with banks at 40 either side.
                raster.Ground[c] = raster.Made[c] = Math.Abs(across) < 7.5f ? 27.5f : 40f;
                // Only channel cells whose centres lie within half a metre of along = 0 are shut
                // to `top`. At 0 degrees that is the two columns centred at x = ±0.25.
                raster.Shut[c] = Math.Abs(across) < 7.5f && Math.Abs(along) < 0.5f ? top : raster.Ground[c];
                raster.Roof[c] = raster.RoofTop[c] = float.PositiveInfinity;
            }
            var waters = WatersOf(raster);
            var walk = new List<Step>();
            // 169 points from -42 to 42 in half-metre steps, longer than the raster reaches even
            // on its diagonal; points off the raster give a negative cell and are dropped.
            for (int i = 0; i <= (int)Math.Round((42.0 - -42.0) / 0.5); i++)
            {
                float along = (float)(-42.0 + i * 0.5), x = dx * along, z = dz * along;
                int cell = raster.CellAt(x, z);
                if (cell >= 0) walk.Add(new Step { Cell = cell, Segment = 0, X = x, Z = z });
            }
            var batches = new List<List<Step>> { walk };
            // Every batch is given the walk's own two ends as its ends.
            var cuts = Cuts(batches, _ => (-42f * dx, -42f * dz, 42f * dx, 42f * dz),
                waters.Body, waters.Barrier, waters.Natural, Claimed(raster), Edges(waters.Body, waters.Bodies, w, h));
            // Anything other than exactly one cut, or a cut that judges to no site, yields (null,
            // null).
            var first = cuts.Count == 1 ? Judged(raster, waters, 1, cuts[0], null).Site : null;
            if (first == null) return (null, null);
            var notch = cuts[0];
            var pond = new List<int>(); var lake = new List<int>();
            for (int c = 0; c < n; c++)
            {
                // Cells on the cut's ditch side form the pond; cells on its barrier side form the
                // lake.
                if (waters.Body[c] == notch.Ditch) pond.Add(c);
                else if (waters.Body[c] == notch.Barrier) lake.Add(c);
            }
            // Parted may rewrite `ponded` and `pond` through ref, so both start from the cut's own
            // values.
            bool ponded = notch.Rest.Item2;
            var parted = Parted(w, h, raster.Shut, raster.Datum, waters.Body, notch.Ditch,
                Nearest(raster, pond, notch.X, notch.Z), new List<(int Cell, float Height)>(), ref pond, lake, ref ponded,
                out var rs, out var rw, out bool overwhelmed);
            var crest = new SortedDictionary<int, (float W, float Top, float Weighted)>();
            foreach (var (ax, az, bx, bz, gap) in CrestEdges(w, h, parted, rs, rw))
            {
                // The key is the gap in hundredths: a gap of 0.234 gives key 23 and reads back as
                // 0.23, so gaps that round alike share one row.
                int w10 = Mathf.RoundToInt(gap * 100f);
                // Takes the midpoint of the edge's two cell indices and converts it to metres with
                // the same half-metre formula used for cell centres.
                float x = raster.X0 + (0.5f * (ax + bx) + 0.5f) * 0.5f, z = raster.Z0 + (0.5f * (az + bz) + 0.5f) * 0.5f;
                // Each edge adds 0.5 m of length; the Top and Weighted slots hold running sums of
                // x and z.
                crest[w10] = crest.TryGetValue(w10, out var s) ? (s.W + 0.5f, s.Top + x, s.Weighted + z) : (0.5f, x, z);
            }
            // Dividing by W / 0.5 turns the sums into means over the edge count: three edges give
            // W = 1.5 and a divisor of 3.
            return (first.Dam, crest.Select(r => (r.Key / 100f, r.Value.W, r.Value.Top / (r.Value.W / 0.5f), r.Value.Weighted / (r.Value.W / 0.5f))).ToList());
        }

        // A pond behind a ridge, all its water going round through a notch of each width and angle:
        // the level it stands at against the weir's own, and the smooth col's record written and
        // read back.
        internal static bool RoundWidthTest(out string said)
        {
            var words = new List<string>();
            bool ok = true;
            Dams.Dam overflowed = null;
            // Notches 10 and 100 m wide at several angles, then width 0 for the smooth col at 0
            // and 45 degrees.
            foreach (var (w, degrees) in new[] { (10f, 0f), (10f, 22.5f), (10f, 45f), (100f, 0f), (100f, 45f), (0f, 0f), (0f, 45f) })
            {
                float radians = degrees * (Mathf.PI / 180f);
                float dx = Mathf.Cos(radians), dz = Mathf.Sin(radians);
                var raster = new Storage.Footprint
                {
                    X0 = -362, Z0 = -362, W = 180, H = 180, Route = new float[32400], Floor = new float[32400],
                    Other = new float[32400], Start = 30, Stop = 50,
                };
                for (int c = 0; c < 32400; c++)
                {
                    // Four-metre cells from -362, so the 180 columns cover 720 m centred near the
                    // origin.
                    float x = raster.X0 + (c % 180 + 0.5f) * 4, z = raster.Z0 + (c / 180 + 0.5f) * 4;
                    float along = x * dx + z * dz, across = z * dx - x * dz;
                    // Ground stays at 45 outside the shapes below. The smooth col rises from 35 on
                    // its centreline to the 40 cap where 0.004·along² = 5, about 35.4 m either
                    // side.
                    float ground = 45f;
                    // NaN marks a cell with no other water; only the lip strip below gets a value.
                    raster.Other[c] = float.NaN;
                    if (across > -100 && across < 0 && Math.Abs(along) < 70) ground = 30; // the valley side of the dam's line
                    else if (across >= 0 && across < 8 && Math.Abs(along) < 70)
                        // the weir: full width, then a notch of the width under test, over its own
                        // sill and nothing under the 45 either side of it
                        ground = w > 0 ? Math.Abs(along) < 0.5f * w ? 35 : 40 : Math.Min(40f, 35f + 0.004f * along * along);
                    else if (across >= 8 && across < 108 && Math.Abs(along) < 240)
                    {   // the pond, then a lip and a wall over it
                        ground = 30;
                        // The last 8 m of the pond band carry other water at 30.5.
                        if (across >= 100) raster.Other[c] = 30.5f;
                    }
                    raster.Route[c] = raster.Floor[c] = ground;
                    // Seeds stay 8 m inside the valley's edges.
                    if (across > -92 && across < -8 && Math.Abs(along) < 62) raster.Seeds.Add(c);
                }
                // `flood` supplies the way round's level and section; `carve` supplies the
                // per-cell E read for the frontier below.
                var flood = Storage.Flood(raster, true);
                var carve = Storage.Flood(raster, false);
                var dam = new Dams.Dam { Key = WaterKey.Of("DM", 1, 2, 3), Id = 1, BW = 4, BH = 4, Wall = new bool[16], Below = new bool[16], RunLevel = new[] { 45f }, RunWidth = new[] { 10f }, RunX = new float[1], RunZ = new float[1] };
                WayRoundOf(dam, flood);
                // The smooth col at 0 degrees is kept for the record checks after the loop.
                if (w == 0 && degrees == 0) overflowed = dam;
                var sent = ConnectionOf(dam);
                // the frontier the backwater test reads: the cells by the route round's own water
                // holding under half a metre over its level
                var reachedCells = new HashSet<int>();
                for (int c = 0; c < 32400; c++)
                {
                    if (!float.IsInfinity(carve.E[c]) && !float.IsNaN(carve.E[c]))
                    {
                        int cx = c % 180, cz = c / 180;
                        // Looks at the four neighbours, using -1 past column or row 0 and 179. A
                        // neighbour counts when it has other water and both its level and the
                        // cell's E lie within JoinStep / 0.06 of the way round. The set counts a
                        // shore cell once even when it is reached from two sides.
                        foreach (int n in new[] { cx > 0 ? c - 1 : -1, cx < 179 ? c + 1 : -1, cz > 0 ? c - 180 : -1, cz < 179 ? c + 180 : -1 })
                            if (n >= 0 && !float.IsNaN(raster.Other[n]) && Math.Max(carve.E[c], raster.Other[n]) <= flood.WayRound + JoinStep / 0.06f)
                                reachedCells.Add(n);
                    }
                }
                // Each shore cell stands for 4 m of shore, one cell side.
                float frontier = reachedCells.Count * 4f;
                float Stands(Func<float, float> passes)
                {
                    float below = 30f, above = 45f;
                    // Bisects for the level whose flow reaches 26.90. Fifty halvings of the 15 m
                    // span go far below float resolution. If the flow never reaches 26.90 the
                    // result tends to 45; if it always exceeds it, to 30.
                    for (int i = 0; i < 50; i++) { float mid = 0.5f * (below + above); if (passes(mid) < 26.90f) below = mid; else above = mid; }
                    return 0.5f * (below + above);
                }
                // A tailwater of negative infinity gives the connection no backwater.
                float fromFloor = Stands(h => sent.Flow(h, _ => float.NegativeInfinity, default));
                float elemental = Stands(h => Element.Weir(h, float.NegativeInfinity, flood.WayRound, Math.Max(frontier, 4)));
                // One cell measured across the crest: 4 m at 0 degrees, 4·0.707 ≈ 2.83 m at 45
                // degrees.
                float step = 4 * Math.Max(Math.Abs(dz), Math.Abs(dx));
                if (w > 0)
                {
                    // For w = 10 at 0 degrees: Head(14) ≈ 1.13 gives 36.13 and Head(6) ≈ 1.99
                    // gives 37.99, around the weir's own 36.41.
                    float toRight = 35f + (float)Head(w + step), toLeft = 35f + (float)Head(w - step);
                    words.Add(FormattableString.Invariant($"a notch {w:0} m wide at {degrees:0.#} degrees: {dam.WayRoundWidth:0.0} m at its sill, the pond {fromFloor:0.00} (the weir over {w:0} m: {35 + Head(w):0.00}; {toRight:0.00} to {toLeft:0.00} for a strip either way; x50j over {frontier:0} m of shore: {elemental:0.00})"));
                    // The way round must sit on the 35 sill and the pond inside the one-cell band,
                    // widened by TailMoved.
                    ok &= Math.Abs(flood.WayRound - 35) < 1e-4f && fromFloor >= toRight - TailMoved && fromFloor <= toLeft + TailMoved;
                }
                else
                {
                    // the smooth col's own level, worked out and checked
                    float expected = 35 + (float)Math.Sqrt(26.9f * Math.Sqrt(0.004f) / (0.75 * 0.8f * Math.PI));
                    // The expected level works out as 35 + √(26.9·0.0632 / 1.885) ≈ 35 + 0.95 =
                    // 35.95.
                    words.Add(FormattableString.Invariant($"the smooth col at {degrees:0.#} degrees: {dam.WayRoundWidth:0.0} m at its sill, {Within(dam, 0.5f):0.0} m 0.5 m over it, the pond {fromFloor:0.00} (the elemental weirs: {expected:0.00}; x50j over {frontier:0} m of shore: {elemental:0.00})"));
                    // The col's sill may be found up to 5 cm above 35, and the pond must land
                    // within JoinStep of the worked level.
                    ok &= flood.WayRound - 35 <= 0.05f && Math.Abs(fromFloor - expected) <= JoinStep;
                }
            }
            // Inverts Q = 1.6·W·H^1.5 for the head H. With 26.9 m³/s over 10 m, (26.9 / 16)^(2/3)
            // ≈ 1.41.
            double Head(double width) => Math.Pow(26.9f / (1.6f * width), 2.0 / 3);
            // The smooth col's record: written and read back, and written as a build from before
            // its section would have.
            var resolution = overflowed.RoundLevel;
            var widths = overflowed.RoundWidth;
            var written = Dams.Payload(overflowed);
            // Nulling both arrays writes the record as it would be without the section; they are
            // restored straight after.
            overflowed.RoundLevel = overflowed.RoundWidth = null;
            var older = Dams.Payload(overflowed);
            overflowed.RoundLevel = resolution;
            overflowed.RoundWidth = widths;
            var read = Dams.Parse(overflowed.Key, overflowed.Id, written, false, false);
            var sentOnce = ConnectionOf(overflowed);
            var readFurther = read != null ? ConnectionOf(read) : null;
            // Arrays and flows are compared through Bits, exactly, at 60 levels from 35 in Margin
            // steps.
            bool fortyFour = resolution != null && read?.RoundLevel != null
                && read.RoundLevel.Select(Bits).SequenceEqual(resolution.Select(Bits))
                && read.RoundWidth.Select(Bits).SequenceEqual(widths.Select(Bits))
                && Enumerable.Range(0, 60).All(i => Bits(readFurther.Flow(35 + Margin * i, _ => float.NegativeInfinity, default)) == Bits(sentOnce.Flow(35 + Margin * i, _ => float.NegativeInfinity, default)));
            // The record without the section must be a strict prefix of the full one, so the
            // section's bytes come after everything else.
            bool older2 = written.Length > older.Length && written.Take(older.Length).SequenceEqual(older);

            said = FormattableString.Invariant($"a pond behind a ridge at 40.00, its col at 35.00, a valley past it to other water 480 m along; {26.9f:0.0} m³/s coming in, all of it round: ") + string.Join("; ", words)
                + FormattableString.Invariant($"; the smooth col's record: its section ({resolution?.Length ?? 0} steps) read back {(fortyFour ? "bit for bit, flowing the same" : "NOT the same")}, a game from before it reads the rest as before: {older2} ({written.Length - older.Length} bytes more)");
            return ok && fortyFour && older2;
        }

        // The width the route round passes `over` above its sill, from its section where it has one.
        private static float Within(Dams.Dam d, float over)
        {
            // Without a section, the single crest width is used whatever `over` is.
            if (d.RoundLevel == null || d.RoundWidth == null) return d.WayRoundWidth;
            float width = 0f;
            // Sums the widths of section steps at or below WayRound + over, over the shorter
            // array. Levels {35, 35.3, 35.6} with widths {2, 3, 4}, a way round at 35 and over =
            // 0.5 give 5.
            for (int i = 0; i < Math.Min(d.RoundLevel.Length, d.RoundWidth.Length); i++)
                if (d.RoundLevel[i] <= d.WayRound + over) width += d.RoundWidth[i];
            return width;
        }

        // Dam 1's pond and dam 2's pool inside a ring whose upstream side is knocked out: the pond
        // handed on to dam 2, against its keeping its own and against a cell of dam 1's wall still
        // standing. The dam records are put back afterwards.
        internal static bool JoinTest(out string said)
        {
            string words = "";
            bool ok = Isolated(() =>
            {
                // Copies are taken before any breach, since each Breach run changes the shared dam
                // records.
                var records = Dams.Records.ToList();
                var goneAs = new Dictionary<WaterKey, string>(Dams.GoneAs);
                (float, float, float, float, bool, bool, float, float) joined, ownWay, walled;
                try
                {
                    // The same breach is run three ways: handed on, kept its own way, and with a
                    // cell of dam 1's wall left standing.
                    joined = Breach(true, false);
                    ownWay = Breach(false, false);
                    walled = Breach(true, true);
                }
                finally
                {
                    // Runs even if a Breach throws. Clear and AddRange refill the same list object
                    // rather than replacing it.
                    Dams.Records.Clear();
                    Dams.Records.AddRange(records);
                    Dams.GoneAs.Clear();
                    foreach (var gone in goneAs) Dams.GoneAs[gone.Key] = gone.Value;
                }
                words = FormattableString.Invariant($"dam 1's pond (10 ha at 32.10) and dam 2's pool inside the ring (200 m² at 33.45, over its crest {Level(33.09f)}) after the ring's upstream side was knocked out: ")
                    + FormattableString.Invariant($"the pond handed to dam 2 ({joined.Item5}); over 60 s of looks dam 2 at most {joined.Item1 * 100f:0} cm over dam 1 and {joined.Item2 * 100f:0} cm from it (x50f's way, the pond its own: {ownWay.Item1 * 100f:0} cm over it, {Level(ownWay.Item4)} over {Level(ownWay.Item3)} at the end); ")
                    + FormattableString.Invariant($"dam 2's pool worked out again through the breach: dam 1's record gone ({joined.Item6}), dam 2 on from {Level(joined.Item7)}, both waters' level {Level(joined.Item8)} (x50f's way: dam 1 kept ({!ownWay.Item6}), dam 2 on at its own level {Level(ownWay.Item7)}, both waters' {Level(ownWay.Item8)}); ")
                    + FormattableString.Invariant($"with a cell of dam 1's own wall standing: the pond kept its own ({(!walled.Item5 && !walled.Item6)}), dam 2 {walled.Item1 * 100f:0} cm over it");
                // The join passes if the pond is handed on, dam 2 stays within JoinStep over dam 1
                // and within 3.5 cm of it, dam 1's record is gone, and dam 2's level matches both
                // waters'. The own way must stay over half a metre apart and unjoined. The walled
                // run must neither hand on nor drop a record.
                return joined.Item5 && joined.Item1 <= JoinStep && joined.Item2 <= 0.035f && joined.Item6 && Math.Abs(joined.Item7 - joined.Item8) < TailMoved
                    && ownWay.Item1 > 0.5f && !ownWay.Item5 && ownWay.Item7 - ownWay.Item8 > 0.5f
                    && !walled.Item5 && !walled.Item6;
            });
            said = words;
            return ok;
        }

        // Two dams cut along one line across a raster, their sites judged and settled; no sites
        // where the cut does not find both.
        private static (Cofferdams.Raster, Site, Site) Pair(bool ring, float datum, float bed, float top1, float top2, float h0, float pond, float inside, float q1, float q2, double t0)
        {
            // Clears sites left over from earlier scenes before new ones are judged.
            sites.Clear();
            var raster = new Cofferdams.Raster { X0 = -10, Z0 = -16, W = 130, H = 64 };
            int w = raster.W, h = raster.H;
            int n = w * h;
            raster.Datum = new float[n];
            raster.Ground = new float[n];
            raster.Made = new float[n];
            raster.Shut = new float[n];
            for (int c = 0; c < n; c++)
            {
                raster.Datum[c] = datum;
                raster.Ground[c] = raster.Made[c] = BankGround(XOf(raster, c), ZOf(raster, c));
                // Sluice cells take dam 1's top, or dam 2's on a ring; ring cells take dam 2's.
                // Max keeps a shut cell from ever falling below the ground.
                raster.Shut[c] = Sluice(XOf(raster, c), ZOf(raster, c)) ? Math.Max(ring ? top2 : top1, raster.Ground[c])
                    : OnRing(XOf(raster, c), ZOf(raster, c)) ? Math.Max(top2, raster.Ground[c]) : raster.Ground[c];
            }
            var batches = new List<List<Step>>();
            batches.Add(LineAcross(raster, 0.25f));
            var waters = WatersOf(raster);
            var cuts = Cuts(batches, Ends, waters.Body, waters.Barrier, waters.Natural, Claimed(raster), Edges(waters.Body, waters.Bodies, w, h));
            // Both cuts must be found and both must judge to sites; otherwise no sites are
            // returned.
            if (cuts.Count != 2) return (raster, null, null);
            var first = Judged(raster, waters, 1, cuts[0], null).Site;
            var second = Judged(raster, waters, 2, cuts[1], null).Site;
            if (first == null || second == null) return (raster, null, null);
            Settle(first, q1, pond, ring ? top2 : top1, -190, 50);
            Settle(second, q2, inside, top2, 10, 8);
            return (raster, first, second);
        }

        // A storage curve of one area up to `over` and another above it, kept strictly rising.
        private static StorageCurve Flat(float h0, float top, float area, float more, float over)
        {
            float dh = WaterCeiling.TableStep(top - h0);
            // At least 2 and at most 200 rows, the last at or past `top`.
            int rows = Mathf.Clamp(Mathf.CeilToInt((top - h0) / dh) + 1, 2, 200);
            var curve = new StorageCurve { H0 = h0, Dh = dh, V = new float[rows], A = new float[rows], Out = new float[rows] };
            for (int i = 0; i < rows; i++)
            {
                float a = h0 + i * dh > over ? more : area;
                // Volume is the row's area times its whole depth, not an integral. With dh 0.5,
                // area 200 up to 31 and 100 above, from 30: row 2 gives 200 and row 3 gives 150.
                curve.V[i] = a * (i * dh);
                curve.A[i] = a;
            }
            for (int i = 1; i < rows; i++)
                if (curve.V[i] <= curve.V[i - 1]) curve.V[i] = curve.V[i - 1] + 0.01f;
            return curve;
        }

        // A pool on that curve whose cells short of x = 10 are flooded up to `over`.
        private static Storage Worked(float h0, float top, float pond, float inside, float over)
        {
            var curve = Flat(h0, top, inside, pond + inside, over);
            int w = 58;
            // The small subtraction stops an exact multiple from rounding up a row: (31 - 30) /
            // 0.5 = 2 stays 2. The clamp keeps the level inside a byte, at most 254.
            int level = Math.Min(254, Math.Max(0, Mathf.CeilToInt((over - h0) / curve.Dh - 0.0001f)));
            var cells = new byte[w * 4];
            for (int c = 0; c < cells.Length; c++)
                cells[c] = (byte)(-190f + c % w * 4f < 10f ? level : 0);
            return new Storage { X0 = -190, Z0 = -8, W = w, H = 4, E = cells, Curve = curve };
        }

        // `looks` seconds of checks on two neighbouring sites: whether the first was joined on,
        // and how far the stored volume moved across the joins.
        private static (bool, float) Looks(Site s1, Site s2, Cofferdams.Raster g, double t0, int looks)
        {
            Dams.Dam a = s1.Dam, b = s2.Dam;
            bool rejudged = false;
            float drift = 0;
            for (int tick = 1; tick <= looks; tick++)
            {
                // One look per second after t0; both sites are checked at the same time, first
                // then second.
                double t = t0 + tick;
                Check(s1, g, t);
                Check(s2, g, t);
                if (s1.Into != null)
                {
                    rejudged = true;
                    // Drift is the signed change in total stored volume across each join, so gains
                    // and losses over the run can cancel.
                    float before = Dams.StoredOnGrid(a, t) + Dams.StoredOnGrid(b, t);
                    Join(s1, t);
                    drift += Dams.StoredOnGrid(a, t) + Dams.StoredOnGrid(b, t) - before;
                }
                Coffered(t);
                Dams.StoredOnGrid(a, t);
                // What reaches dam 2 is dam 1's arrivals less what it holds back.
                float arriving = Arriving(a.History, t, 0) - s1.HeldBack;
                // Coming never drops below zero: Q + max(arriving, -Q) is at least Q - Q.
                s2.Coming = b.Pool.Q + Math.Max(arriving, -b.Pool.Q);
                // Dam 2 is only refed while it has no coffer and is not mid-join.
                if (s2.Coffer < 0 && !Joining(s2)) Refeed(b, t, arriving, 0);
            }
            return (rejudged, drift);
        }

        // The pool a coffer settles on, and the dam it is settled on.
        private static Dams.Dam Finished(Site s2, Storage pool, float q, double clock, bool rejudging, out Site took)
        {
            var b = s2.Dam;
            // Reconcile works on a clone, leaving s2's own dam as the baseline it is compared
            // against.
            var made = Clone(b);
            // The flood carries no cells, only the way-round fields copied from the current dam.
            var worked = new Storage.Flooded
            {
                E = new float[0], WayRound = b.WayRound, WayRoundX = b.WayRoundX, WayRoundZ = b.WayRoundZ,
                WayRoundWidth = b.WayRoundWidth, PassX = b.WayRoundPassX, PassZ = b.WayRoundPassZ,
                PassWidth = b.WayRoundPassWidth, RoundLevel = b.RoundLevel, RoundWidth = b.RoundWidth,
                WayRoundKind = b.WayRoundKind, WayRoundKey = b.WayRoundKey.Value
            };
            took = Reconcile(s2, b, made, new Built { Pool = pool, Flood = worked, Detour = b.Detour, Reach = b.Searched }, q, rejudging, clock);
            return made;
        }
    }
}
