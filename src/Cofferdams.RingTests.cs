/*
 * Self-checks for the ring (enclosure) code: each builds small synthetic terrain rasters, runs
 * Enclose, Hold, Breach, the package readers or the owner lookups on them, and returns a pass flag
 * along with a readable summary in said. Most tests share one layout: 96 by 40 cells of 0.5 m (48
 * by 20 m), a 12 m wet channel across z 4 to 16 with its bed at 28, a wall at x 12 to 13 topped at
 * 35, and a second wall at x 32 to 33 topped at 33.3. Tests that need Hold or a single known ring
 * swap the shared records list for just that ring and restore it in a finally block, so the list
 * comes back even if a call throws. The private helpers at the end build 24 by 12 rasters, a
 * ticked copy of a ring for SeriesRingTest, and overlap counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class Cofferdams
    {
        /// <summary>
        /// Passes only if exactly one ring forms and the three ProbeEdges cases come out as
        /// expected: the probe at (0, 0) is the ring's, the probe at (2, 5) is its own with a part
        /// of 10, and the probe at (1, 1) is the ring's with a part of 1.
        /// </summary>
        internal static bool BayTest(out string said)
        {
            // hx is the cell size. str and nth are how far the usual water rises above the river
            // at 31: str west of the first wall and nth between the walls (31 + 2.5 = 33.5 there).
            const float hx = 0.5f, gapX = 12f, str = 3.5f, nth = 2.5f;
            const float green = 28f, pond = 33.3f, wateryTop = 36.5f;

            // Every per-cell array has W * H = 96 * 40 = 3840 entries, and cell j sits at column j
            // % 96, row j / 96.
            Raster ground = new Raster
            {
                X0 = 0f, Z0 = 0f, W = 96, H = 40,
                Ground = new float[3840], Need = new float[3840], Usual = new float[3840], River = new float[3840],
                Top = new float[3840], Made = new float[3840], Low = new float[3840],
                Blocked = new bool[3840], Covered = new bool[3840], Open = new bool[3840],
            };
            for (int j = 0; j < 3840; j++)
            {
                // Cell centres: for example j = 1000 gives column 40 and row 10, so x = 40.5 * 0.5
                // = 20.25 and z = 10.5 * 0.5 = 5.25, which is in the channel between the walls.
                float x = (j % 96 + 0.5f) * hx, z = (j / 96 + 0.5f) * hx;
                bool wet = z > 4f && z < 16f, shore = x > 12f && x < 13f && z > 2f && z < 18f,
                    dam2 = x > 32f && x < 33f && z > 2f && z < 18f;
                float g = wet ? green : wateryTop;
                // Cells under either wall (x 12 to 13 and x 32 to 33) get no lift, so their Need
                // is 31 plus Margin, and Blocked below compares the wall top against that.
                float lift = wet && x < gapX ? str : (wet && x > gapX + 1f && x < 32f ? nth : 0f);

                ground.Ground[j] = ground.Made[j] = g;
                ground.River[j] = 31f;
                // Math.Max keeps Usual at or above the river level, even if a lift ever came out
                // negative.
                ground.Usual[j] = 31f + Math.Max(0f, lift);
                ground.Need[j] = ground.Usual[j] + Margin;
                ground.Covered[j] = shore || dam2;
                ground.Top[j] = shore ? 35f : (dam2 ? pond : g);
                // Low holds the ground under a covered cell. Uncovered cells get positive
                // infinity, so they never count as a low point.
                ground.Low[j] = ground.Covered[j] ? g : float.PositiveInfinity;
                // A cell blocks water when its top reaches the level needed, and counts as open
                // ground when its ground lies below that level.
                ground.Blocked[j] = ground.Top[j] >= ground.Need[j];
                ground.Open[j] = g < ground.Need[j];
            }

            var rings = new List<(Enclosure e, Raster r)>();
            Enclose(ground, rings);
            // Any count other than one ring is treated as a failure, and said reports NO RING.
            Enclosure ring = rings.Count == 1 ? rings[0].e : null;
            // A flat storage curve with 200 steps of Full from 30.5 and a constant 640 m² area;
            // the volumes and outflows are left at zero for the probes.
            StorageCurve rise = new StorageCurve
            {
                H0 = 30.5f, Dh = Full, V = new float[200], A = new float[200], Out = new float[200],
            };
            for (int i = 0; i < 200; i++) rise.A[i] = 640f;

            (bool own, int cells, int part) pool = ProbeEdges(0, 0, ring, rise);
            (bool own, int cells, int part) bay = ProbeEdges(2, 5, ring, rise);
            (bool own, int cells, int part) strip = ProbeEdges(1, 1, ring, rise);
            // bay.part == 10 and strip.part == 1 pin the exact probe shares that the message
            // reports as percentages of their cell counts.
            var win = ring != null && pool.own && !bay.own && strip.own && bay.part == 10 && strip.part == 1;
            said = ring == null
                ? "NO RING"
                : FormattableString.Invariant(
                    $"dam 2's pool all between the walls ({pool.cells} cells): {(pool.own ? "the ring's" : "ITS OWN")}; ") +
                  FormattableString.Invariant(
                    $"with bays past the ring, {bay.part} of its {bay.cells} cells ") +
                  FormattableString.Invariant(
                    $"({100f * bay.part / bay.cells:0} %): {(bay.own ? "THE RING'S" : "its own")} ") +
                  FormattableString.Invariant(
                    $"(x49v: the ring's, at half); a bay of {strip.part} of {strip.cells} ") +
                  FormattableString.Invariant(
                    $"({100f * strip.part / strip.cells:0} %): {(strip.own ? "the ring's" : "ITS OWN")}");
            // The message is built with invariant formatting so the numbers read the same in any
            // locale.
            return win;
        }

        /// <summary>
        /// Same two-wall layout as BayTest, but with no lift: Usual equals the river at 31
        /// everywhere and Need is a flat 31.1, so the ring should be laid at the river's level.
        /// </summary>
        internal static bool ShoreRingTest(out string said)
        {
            const float hx = 0.5f, green = 28f, wateryTop = 36.5f;

            Raster ground = new Raster
            {
                X0 = 0f, Z0 = 0f, W = 96, H = 40,
                Ground = new float[3840], Need = new float[3840], Usual = new float[3840], River = new float[3840],
                Top = new float[3840], Made = new float[3840], Low = new float[3840],
                Blocked = new bool[3840], Covered = new bool[3840], Open = new bool[3840],
            };
            for (int j = 0; j < 3840; j++)
            {
                float x = (j % 96 + 0.5f) * hx, z = (j / 96 + 0.5f) * hx;
                bool wet = z > 4f && z < 16f, shore = x > 12f && x < 13f && z > 2f && z < 18f,
                    dam2 = x > 32f && x < 33f && z > 2f && z < 18f;
                float g = wet ? green : wateryTop;

                ground.Ground[j] = ground.Made[j] = g;
                // Unlike the other layouts, Need is set directly to 31.1 here rather than derived
                // from Usual plus Margin.
                ground.River[j] = ground.Usual[j] = 31f;
                ground.Need[j] = 31.1f;
                ground.Covered[j] = shore || dam2;
                ground.Top[j] = shore ? 35f : (dam2 ? 33.3f : g);
                ground.Low[j] = ground.Covered[j] ? g : float.PositiveInfinity;
                ground.Blocked[j] = ground.Top[j] >= ground.Need[j];
                ground.Open[j] = g < ground.Need[j];
            }

            var rings = new List<(Enclosure e, Raster r)>();
            Enclose(ground, rings);
            Enclosure ring = rings.Count == 1 ? rings[0].e : null;
            StorageCurve rise = new StorageCurve
            {
                H0 = 30.5f, Dh = Full, V = new float[200], A = new float[200], Out = new float[200],
            };
            for (int i = 0; i < 200; i++) rise.A[i] = 640f;

            (bool own, int cells, int part) res = ProbeShore(true, false, ring, rise);
            (bool own, int cells, int part) bay = ProbeShore(true, true, ring, rise);
            // The ring's High must match the river level of 31 to within 0.0001.
            var win = ring != null && Math.Abs(ring.High - 31f) < 0.0001f &&
                res.own && !bay.own && res.cells == 20 && bay.cells == 30;
            said = ring == null
                ? "NO RING"
                : FormattableString.Invariant(
                    $"a ring laid at the river ({ring.High:0.00}) between the walls, dam 2's pool there and its ") +
                  FormattableString.Invariant(
                    $"shore at 32.50 up the bank beside it ({res.cells} cells): ") +
                  FormattableString.Invariant(
                    $"{(res.own ? "the ring's" : "ITS OWN")} (x50b: its own, {res.part} % of its ") +
                  FormattableString.Invariant(
                    $"cells in the ring); with 10 bays past the ring at the river's level as well ") +
                  FormattableString.Invariant(
                    $"({bay.cells} cells): {(bay.own ? "THE RING'S" : "its own")}");
            return win;
        }

        /// <summary>
        /// Breaches a ring three ways and checks where the gap lands and which way the inflow
        /// points: over the first wall alone, then with the north bank beside it lowered, then with
        /// both banks lowered.
        /// </summary>
        internal static bool InflowTest(out string said)
        {
            // l1 is the water level west of the first wall. Bank cells with x below north and z 16
            // to 20, or with x below 34 and z 0 to 4 when south is set, have their ground lowered
            // from 36.5 to 35.2.
            Raster Laid(float l1, float north, bool south)
            {
                Raster r = new Raster
                {
                    X0 = 0f, Z0 = 0f, W = 96, H = 40,
                    Ground = new float[3840], Need = new float[3840], Usual = new float[3840], River = new float[3840],
                    Top = new float[3840], Made = new float[3840], Low = new float[3840],
                    Blocked = new bool[3840], Covered = new bool[3840], Open = new bool[3840],
                };
                for (int j = 0; j < 3840; j++)
                {
                    float x = (j % 96 + 0.5f) * 0.5f, z = (j / 96 + 0.5f) * 0.5f;
                    bool wet = z > 4f && z < 16f, shore = x > 12f && x < 13f && z > 2f && z < 18f,
                        dam2 = x > 32f && x < 33f && z > 2f && z < 18f;
                    bool bank = (x < north && z > 16f && z < 20f) || (south && x < 34f && z > 0f && z < 4f);
                    float g = wet ? 28f : (bank ? 35.2f : 36.5f);
                    // Only the channel west of the first wall is lifted; for example l1 = 34.5
                    // gives Usual 34.5, just under the wall's 35 top.
                    float lift = wet && x < 12f ? l1 - 31f : 0f;

                    r.Ground[j] = r.Made[j] = g;
                    r.River[j] = 31f;
                    r.Usual[j] = 31f + Math.Max(0f, lift);
                    r.Need[j] = r.Usual[j] + Margin;
                    r.Covered[j] = shore || dam2;
                    r.Top[j] = shore ? 35f : (dam2 ? 33.3f : g);
                    r.Low[j] = r.Covered[j] ? g : float.PositiveInfinity;
                    r.Blocked[j] = r.Top[j] >= r.Need[j];
                    r.Open[j] = g < r.Need[j];
                }

                return r;
            }

            var parts = new List<string>();
            bool win = true;
            // north is the x up to which the north bank is lowered. A value of 0 lowers none of
            // it, and 34 also covers the second wall's reach.
            foreach (var (how, north, south) in new[]
            {
                ("over dam 1's wall alone", 0f, false),
                ("over it and the north bank by it", 24f, false),
                ("over it and both banks", 34f, true),
            })
            {
                var rings = new List<(Enclosure e, Raster r)>();
                // The ring is laid with the west water at 34.5, below the 35 wall top and below
                // the 35.2 banks, so no water crosses.
                Enclose(Laid(34.5f, north, south), rings);
                Enclosure ring = rings.Count == 1 ? rings[0].e : null;
                if (ring == null)
                {
                    win = false;
                    parts.Add(how + ": NO RING");
                    continue;
                }

                // Setting Id and SealedAt gives the ring a sealed state before Hold and Breach see
                // it.
                ring.Id = 1;
                ring.SealedAt = 0;
                // At 35.4 the west water tops the 35 wall, and also tops the lowered 35.2 banks in
                // the second and third cases.
                Raster over = Laid(35.4f, north, south);
                // Hold must see only this ring, so the shared records list is swapped out and
                // restored in the finally block.
                List<Enclosure> saved = records.ToList();
                records.Clear();
                records.Add(ring);
                try { Hold(over); }
                finally
                {
                    records.Clear();
                    records.AddRange(saved);
                }

                // Wet's result marks which raster cells are over water; a negative value is read
                // below as a dry cell.
                over.Over = Wet(over);
                // 60 is the clock time passed to Breach.
                Enclosure e = Breach(ring, over, 60);
                // Convert the gap position to a cell of the ring's own grid, which also uses 0.5 m
                // cells, offset from its X0 and Z0.
                int gx = (int)Math.Floor((e.GapX - e.X0) / 0.5f);
                int gz = (int)Math.Floor((e.GapZ - e.Z0) / 0.5f);
                int at = over.CellAt(e.GapX, e.GapZ);
                // The bounds checks come first so that the Ring lookup never indexes outside the
                // ring's grid, and at >= 0 guards the Over lookup the same way.
                bool atGap = gx >= 0 && gz >= 0 && gx < e.W && gz < e.H && e.Ring[gz * e.W + gx] && at >= 0 &&
                    !(over.Over[at] < 0);

                float reach = new Vector2(e.GapX - e.MidX, e.GapZ - e.MidZ).magnitude;
                // The dot product of the inflow direction with the vector from the gap to the
                // ring's middle; it is positive when the water enters heading toward the middle.
                float gapV = e.InX * (e.MidX - e.GapX) + e.InZ * (e.MidZ - e.GapZ);
                // The share of the jet pointing toward negative x, back at the first wall. It
                // counts as 0 when water comes in from all round.
                float inBack = AllRoundIn(e) ? 0f : Math.Max(0f, -e.InX);

                // The lowest Pour value over a 9 by 11 grid of points, x 15 to 23 and z 5 to 15,
                // which lies 2 to 10 m past the wall's east face at 13. The loop starts at 1, so 1
                // means no point came out lower.
                float slope = 1f;
                for (float px = 15f; px <= 23f; px++)
                for (float pz = 5f; pz <= 15f; pz++)
                    slope = Math.Min(slope, Pour(e, px, pz));

                // Wall only: the gap must sit on the wall (x 12 to 13.5), face east (InX above
                // 0.9) and span the channel's 12 m width. North bank lowered: the gap must lie
                // more than 5 m from the middle, with no share aimed back at the wall. Both banks
                // lowered: the water must come from all round, with no jet at (22, 10) and a slope
                // of 1 throughout.
                bool ok = north == 0f
                    ? atGap && e.GapX > 12f && e.GapX < 13.5f && e.InX > 0.9f && Math.Abs(e.Gap - 12f) < 0.001f
                    : !south
                        ? atGap && gapV > 0 && reach > 5 && inBack == 0 && !AllRoundIn(e)
                        : AllRoundIn(e) && Jet(e, 22f, 10f) == Vector2.zero && slope == 1f;

                win &= ok;
                parts.Add(FormattableString.Invariant(
                        $"{how}: a {e.Gap:0.0} m gap at ({e.GapX:0.00}, {e.GapZ:0.00}), {reach:0.0} m from the ") +
                    FormattableString.Invariant(
                        $"ring's middle, ") +
                    (AllRoundIn(e)
                        ? "from all round: no jet, no slope"
                        : FormattableString.Invariant(
                            $"{(atGap ? "on" : "NOT ON")} the ring, the way in ({e.InX:0.00}, {e.InZ:0.00})")) +
                    FormattableString.Invariant(
                        $", the jet's share back toward dam 1's wall {inBack:0.00}, the drawn slope 2-10 m past it ") +
                    FormattableString.Invariant(
                        $"{slope:0.00} at least"));
            }

            said = string.Join("; ", parts);
            return win;
        }

        /// <summary>
        /// Checks the ring package layout two ways. A reader that knows only the fields Write emits
        /// must find a marker block right after the records. A reader using Parse and then More
        /// must recover the whole record, including Fill and Pond, which WriteMore appends after
        /// that block.
        /// </summary>
        internal static bool WireTest(out string said)
        {
            Enclosure rec = new Enclosure
            {
                Id = 7, X0 = 1300f, Z0 = -240f, W = 4, H = 4, Inside = new bool[MinCells],
                Usual = 31f, High = 31.1f, Bed = 28f, Crest = 33.3f, Area = 228f,
                SealedAt = 12.5, Start = -2.5f, Rate = 1f / 120f, BrokenAt = 600, From = 2.5f,
                Gap = 12f, Sill = 35f, GapX = 1312f, GapZ = -230f, InX = 1320f, InZ = -230f,
                Fill = 26.9f, Pond = 2.5f,
            };
            // Marks the middle 2 by 2 cells (5, 6, 9 and 10) of the 4 by 4 grid as inside.
            rec.Inside[5] = rec.Inside[6] = rec.Inside[9] = rec.Inside[10] = true;
            var rings = new List<Enclosure> { rec };

            ZPackage pkg = new ZPackage();
            Write(pkg, rings);
            // The marker "water", 42 stands in for whatever block follows the rings in a package,
            // and WriteMore's data goes after it.
            pkg.Write("water");
            pkg.Write(42);
            WriteMore(pkg, rings);
            byte[] bytes = pkg.GetArray();

            ZPackage old = new ZPackage(bytes);
            // The layout the skip loop walks: a "cofferdams" tag, an int 1, a record count, then
            // for each record an int, two singles, two ints, a byte array, five singles, a double,
            // two singles, a bool, a double and seven singles.
            bool head = old.ReadString() == "cofferdams" && old.ReadInt() == 1;
            int count = head ? old.ReadInt() : 0;
            // If Write gains or reorders a field, these reads fall out of step and the marker
            // check below fails.
            for (int n = 0; n < count; n++)
            {
                old.ReadInt();
                old.ReadSingle();
                old.ReadSingle();
                old.ReadInt();
                old.ReadInt();
                old.ReadByteArray();
                for (int k = 0; k < 5; k++) old.ReadSingle();
                old.ReadDouble();
                old.ReadSingle();
                old.ReadSingle();
                old.ReadBool();
                old.ReadDouble();
                for (int k = 0; k < 7; k++) old.ReadSingle();
            }
            bool oldFound = head && old.ReadString() == "water" && old.ReadInt() == 42;

            ZPackage now = new ZPackage(bytes);
            // Parse reads only the records block, leaving the package at the marker, and More then
            // picks up the extra fields that follow it.
            List<Enclosure> read = Parse(now);
            bool nowFound = now.ReadString() == "water" && now.ReadInt() == 42;
            // More is skipped when Parse returns null, and then back stays null.
            if (read != null) More(now, read);
            Enclosure back = read != null && read.Count == 1 ? read[0] : null;
            bool whole = back != null && back.Id == 7 && back.Fill == rec.Fill && back.Pond == rec.Pond &&
                back.Gap == rec.Gap && back.InZ == rec.InZ && back.Inside.SequenceEqual(rec.Inside);

            said = FormattableString.Invariant(
                    $"a record breached and filling ({rec.Fill:0.0} m³/s, its pond {rec.Pond:0.00} m): read as ") +
                FormattableString.Invariant(
                    $"x49s did, the block after it {(oldFound ? "where it looks" : "LOST")}; ") +
                FormattableString.Invariant(
                    $"read now: {(whole ? "the record whole, its fill and pond from the package's end" : "NOT WHOLE")}, ") +
                FormattableString.Invariant(
                    $"the block after it {(nowFound ? "where it looks" : "LOST")}");
            // A non-short-circuit &, so all three flags are always evaluated; said has already
            // been built by this point.
            return oldFound & nowFound & whole;
        }

        /// <summary>
        /// Runs a ring held between two dams through closing, draining, being breached and filling,
        /// and through the ownership of the second dam's pool, checking timings against figures
        /// worked out by hand.
        /// </summary>
        internal static bool SeriesRingTest(out string said)
        {
            // y0 is the river and floor level, top is the second wall's crest, and q is the inflow
            // in m³/s used to fill a breached ring.
            const float y0 = 31f, top = 33.3f, q = 26.9f;
            const int w = 12, h = 5;

            // l1 lifts the water west of the first wall. l2 lifts the water between the walls, and
            // NaN leaves it at the river. With gap set, a 4 m opening is cut in the first wall at
            // z 8 to 12.
            Raster Laid(float l1, float l2, bool gap)
            {
                const int n = 3840;
                Raster r = new Raster
                {
                    X0 = 0f, Z0 = 0f, W = 96, H = 40,
                    Ground = new float[n], Need = new float[n], Usual = new float[n], River = new float[n],
                    Top = new float[n], Made = new float[n], Low = new float[n],
                    Blocked = new bool[n], Covered = new bool[n], Open = new bool[n],
                };
                for (int j = 0; j < n; j++)
                {
                    float x = (j % 96 + 0.5f) * 0.5f, z = (j / 96 + 0.5f) * 0.5f;
                    bool wet = z > 4f && z < 16f,
                        shore = x > 12f && x < 13f && z > 2f && z < 18f && !(gap && z > 8f && z < 12f),
                        dam2 = x > 32f && x < 33f && z > 2f && z < 18f;
                    float g = wet ? 28f : 36.5f;
                    float lift = wet && x < 12f
                        ? l1 - 31f
                        : (wet && x > 13f && x < 32f && !float.IsNaN(l2) ? l2 - 31f : 0f);

                    r.Ground[j] = r.Made[j] = g;
                    r.River[j] = 31f;
                    r.Usual[j] = 31f + Math.Max(0f, lift);
                    r.Need[j] = r.Usual[j] + Margin;
                    r.Covered[j] = shore || dam2;
                    r.Top[j] = shore ? 35f : (dam2 ? top : g);
                    r.Low[j] = r.Covered[j] ? g : float.PositiveInfinity;
                    r.Blocked[j] = r.Top[j] >= r.Need[j];
                    r.Open[j] = g < r.Need[j];
                }

                return r;
            }

            // Returns null when the point (22, 10), in the middle of the pool, is dry after Hold.
            // Breach is only called when water actually reaches the ring.
            Enclosure Broken(Enclosure ring, Raster over, double clock)
            {
                List<Enclosure> saved = records.ToList();
                records.Clear();
                records.Add(ring);
                try { Hold(over); }
                finally
                {
                    records.Clear();
                    records.AddRange(saved);
                }

                over.Over = Wet(over);
                if (over.Over[over.CellAt(22f, 10f)] < 0) return null;
                return Breach(ring, over, clock);
            }

            // Water level above the river, taken from the ring's state at the given time.
            float WaterAt(Enclosure e, double time) => 31f + WaterOver(e, time);

            // Seconds for the water to fall from its level at time 0 to the bed at 28 at the
            // ring's drain rate; for example, from 33.5 at 1 m a minute this is 5.5 * 60 = 330 s.
            double Bare(Enclosure e) => (WaterAt(e, 0) - 28f) / e.Rate;

            // DrainRate is clamped to 0.01 to 60 and divided by 60, turning a per-minute rate into
            // a per-second one.
            float rate = Mathf.Clamp(DrainRate.Value, 0.01f, 60f) / 60f;

            StorageCurve curve = new StorageCurve
            {
                H0 = 30.5f, Dh = Full, V = new float[200], A = new float[200], Out = new float[200],
            };
            Element crest = new Element { Kind = ElementKind.Crest, Sill = top, Width = 10 };
            // A prism of 640 m²: the volume grows by 640 * Full per step, and the outflow is the
            // 10 m wide crest's flow at each step's level against the 31 tailwater.
            for (int i = 0; i < 200; i++)
            {
                curve.V[i] = 640f * (i * Full);
                curve.A[i] = 640f;
                curve.Out[i] = Math.Max(0f, crest.Flow(curve.LevelAt(i), y0));
            }

            Storage pool = new Storage
            {
                X0 = 0f, Z0 = 0f, W = w, H = h, E = new byte[w * h], Curve = curve, Q = q,
            };
            Storage face = new Storage
            {
                X0 = 0f, Z0 = 0f, W = w, H = h, E = new byte[w * h], Curve = curve, Q = q,
            };
            // The storages use 4 m cells over the same 48 by 20 m field. Code 0 marks the cells
            // that belong to each pool (between the walls for pool, west of the first wall for
            // face), and 255 marks all others.
            for (int i = 0; i < pool.E.Length; i++)
            {
                float x = (i % w + 0.5f) * 4f, z = (i / w + 0.5f) * 4f;
                bool wet = z > 4f && z < 16f;
                pool.E[i] = wet && x > 13f && x < 32f ? (byte)0 : (byte)255;
                face.E[i] = wet && x < 12f ? (byte)0 : (byte)255;
            }

            Dams.Dam dam2 = new Dams.Dam { Id = 2, Pool = pool, RunLevel = new[] { top }, Floor = y0 };
            Dams.Dam dam1 = new Dams.Dam { Id = 1, Pool = face, RunLevel = new[] { y0 + 4f }, Floor = y0 };

            var parts = new List<string>();

            // Breaches the ring at time at and fills it with q. It passes only if the filling is
            // not capped, ends within 0.5 s of the area estimate, hands dam 2's pool back at about
            // the river level, and the pool then rises above 33.8.
            bool Fills(Enclosure ring, Raster over, double at, string how)
            {
                Enclosure e = Broken(ring, over, at);
                if (e == null)
                {
                    parts.Add(how + ": NOT BREACHED");
                    return false;
                }

                e.Fill = q;
                float from = WaterAt(e, at);
                Deficit(e, at, out bool capped);
                double full;
                // Steps in half seconds, for up to an hour, until Spent reports the ring full. The
                // empty body is intentional, and full is the first time found.
                for (full = at; full < at + 3600 && !Spent(e, full); full += 0.5) { }
                // The level used is from the half second before full, the last step that was not
                // yet spent.
                float back = DamsServer.Released(pool, y0, WaterOver(e, full - 0.5));
                float rising = curve.LevelOf(Storage.Steady(curve, q));
                // Expected fill time is depth times area over inflow. With the 228 m² ring and
                // 26.9 m³/s, each metre of depth takes 228 / 26.9, about 8.5 s.
                double byArea = (Math.Min(e.From, Math.Max(0f, e.Usual - e.Bed)) - Full) * e.Area / q;
                bool ok = !capped && Math.Abs(full - at - byArea) <= 0.5 && Math.Abs(back - 31f) < 0.15f &&
                    rising > 33.8f && DamsServer.Owner(1, null, pool) == DamsServer.Owned.Given;
                parts.Add(how + FormattableString.Invariant(
                        $": breached, a {e.Gap:0.0} m gap, its sill {e.Sill:0.00}, its water at {from:0.00} ") +
                    FormattableString.Invariant(
                        $"filling with {q:0.0} m³/s, full {full - at:0.0} s on ({byArea:0.0} by its area); ") +
                    FormattableString.Invariant(
                        $"dam 2's again from {back:0.00}, rising to {rising:0.00}, over its crest ({top:0.00})"));
                return ok;
            }

            bool Win = true;

            // The first wall holds with the water west of it at 34.5, and the pool between the
            // walls stands at 33.5. The ring should cover the channel between the walls: 12 m by
            // 19 m, or 228 m².
            var laid = EncloseOne(Laid(34.5f, 33.5f, false));
            if (laid != null) { laid.Id = 1; laid.SealedAt = 0; laid.Start = StartOf(laid, null, true, 0); }

            pool.V = curve.VolumeOf(33.5f);
            // Owner is asked three ways: with dam 2's pool full the ring should take it, dam 1's
            // own pool should stay its own, and once the pool is empty and losing q the ring
            // should hold it.
            DamsServer.Owned got = DamsServer.Owner(-1, laid, pool);
            DamsServer.Owned none = DamsServer.Owner(-1, laid != null && HoldsPool(laid, dam1) ? laid : null,
                face);

            pool.V = 0;
            pool.Fed = -q;
            DamsServer.Owned owned = DamsServer.Owner(1, laid, pool);
            // One second past the time the ring's water takes to drop by DryAt plus Pond at its
            // rate; the checks below expect it drained then, but not 5 s earlier.
            double link = laid != null ? (DryAt(laid) + laid.Pond) / laid.Rate + 1 : 0;

            bool win = laid != null && Math.Abs(laid.Area - 228f) < 0.01f && HoldsPool(laid, dam2) &&
                !HoldsPool(laid, dam1) && got == DamsServer.Owned.Taken && none == DamsServer.Owned.Own &&
                owned == DamsServer.Owned.Held && Math.Abs(WaterAt(laid, 0) - 33.5f) < 0.001f &&
                Math.Abs(WaterAt(laid, 60) - (33.5f - 60f * rate)) < 0.001f &&
                Drained(AsTicked(laid, link)) && !Drained(AsTicked(laid, link - 5)) &&
                Math.Abs(WaterAt(laid, link) - 27.5f) < 0.01f;
            Win &= win;
            parts.Add(laid == null
                ? "dam 1 under its top: NO RING"
                : FormattableString.Invariant(
                    $"dam 1 under its top, dam 2 full at 33.50: a ring of {laid.Area:0} m², dam 2's water ") +
                  FormattableString.Invariant(
                    $"({got}; dam 1's: {none}; then {owned}), from {WaterAt(laid, 0):0.00}, ") +
                  FormattableString.Invariant(
                    $"{WaterAt(laid, 60):0.00} a minute on, its bed bare {Bare(laid) / 60:0.0} min after it ") +
                  FormattableString.Invariant(
                    $"closed, the far water masked at {WaterAt(laid, link):0.00} ({link / 60:0.0} min)"));

            // Both breaches come at 600 s: once by topping the first wall at 35.4, and once
            // through the 4 m gap with the water at 34.5.
            Win &= laid != null && Fills(laid, Laid(35.4f, float.NaN, false), 600, "dam 1 over its top at 35.40");
            Win &= laid != null && Fills(laid, Laid(34.5f, float.NaN, true), 600, "dam 1 breached by a 4 m gap");

            // The level at which the pool settles with q flowing in, which is reused to lay a ring
            // that closes again on a full pool.
            float standing = curve.LevelOf(Storage.Steady(curve, q));
            var closed = EncloseOne(Laid(34.5f, standing, false));
            if (closed != null) { closed.SealedAt = 0; closed.Start = StartOf(closed, null, true, 0); }
            pool.V = curve.VolumeOf(standing);
            pool.Fed = 0;
            bool again = closed != null && DamsServer.Owner(-1, closed, pool) == DamsServer.Owned.Taken &&
                Math.Abs(WaterAt(closed, 0) - standing) < 0.001f;

            Win &= again;
            parts.Add(closed == null
                ? "dam 1 closed again: NO RING"
                : FormattableString.Invariant(
                    $"dam 1 closed again, nothing pouring in: a ring again, dam 2's water, draining from ") +
                  FormattableString.Invariant(
                    $"{WaterAt(closed, 0):0.00}, its bed bare {Bare(closed) / 60:0.0} min on"));

            // Reported only, not checked: the slope length is half the ring's area over its gap
            // width, capped at 16 m. That gives 0.5 * 708 / 103, about 3.4 m, for the larger ring
            // and 0.5 * 228 / 12 = 9.5 m for this one.
            float tapBig = 0.5f * 708f / 103f;
            float tapSmall = laid != null ? 0.5f * laid.Area / 12 : float.NaN;
            parts.Add(FormattableString.Invariant($"the slope in from a breach: {Math.Min(16f, tapBig):0.0} m ") +
                FormattableString.Invariant($"for x49r's 708 m² ring with its 103 m gap (16 before), {Math.Min(16f, tapSmall):0.0} m ") +
                FormattableString.Invariant($"for this one's 12 m"));

            said = string.Join("; ", parts);
            return Win;
        }

        /// <summary>
        /// Returns a copy with Now set from Deficit at the given time, so the ring passed in is
        /// left untouched for later checks.
        /// </summary>
        private static Enclosure AsTicked(Enclosure e, double time)
        {
            var copy = e.Copy();
            copy.Now = Deficit(copy, time, out _);
            return copy;
        }

        /// <summary>
        /// Runs a function with records replaced by the given rings and version bumped. Afterwards
        /// it restores the saved list and calls Changed with the records keyed by Id, which throws
        /// if two records share an Id.
        /// </summary>
        internal static T Aside<T>(IEnumerable<Enclosure> rings, Func<T> run)
        {
            List<Enclosure> saved = records.ToList();
            records.Clear();
            records.AddRange(rings);
            version++;
            try { return run(); }
            finally
            {
                records.Clear();
                records.AddRange(saved);
                Changed(records.ToDictionary(e => e.Id));
            }
        }

        /// <summary>
        /// A 24 by 12 raster with a box wall at x 6 to 13, z 2 to 9, topped at 35.5, with an
        /// opening at (13, 5) in its east side. Held cells carry usual water at 34.93, the others
        /// the river at 30.9. joined lowers the band north and south of the box to 32 and holds
        /// water there. sealedOld leaves the box's interior unheld.
        /// </summary>
        private static Raster Sample(bool joined, bool sealedOld)
        {
            const int n = 288;
            Raster r = new Raster
            {
                X0 = 0f, Z0 = 0f, W = 24, H = 12,
                Ground = new float[n], Need = new float[n], Usual = new float[n], River = new float[n],
                Top = new float[n], Made = new float[n], Low = new float[n],
                Blocked = new bool[n], Covered = new bool[n], Open = new bool[n],
            };
            for (int j = 0; j < n; j++)
            {
                int x = j % 24, z = j / 24;
                bool band = x >= 6 && x <= 13;
                bool box = band && z >= 2 && z <= 9;
                bool wall = box && (x == 6 || x == 13 || z == 2 || z == 9);
                bool inside = box && !wall;
                // Held cells are the strip at x 5 and below, the box west of its east wall (except
                // the interior when sealedOld is set), and, when joined, the band around the box.
                bool held = x <= 5 || (box && x < 13 && !(inside && sealedOld)) || (joined && band && !box);
                float g = x <= 5
                    ? 32f
                    : box
                        ? 32.67f
                        : band
                            ? (joined ? 32f : 36f)
                            : x <= 17 ? (joined && z <= 1 ? 32.5f : 32.67f) : 28f;

                r.Ground[j] = r.Made[j] = g;
                r.River[j] = 30.9f;
                r.Usual[j] = held ? 34.93f : 30.9f;
                r.Need[j] = r.Usual[j] + Margin;
                // Every wall cell is covered except (13, 5), which leaves a one-cell opening in
                // the east wall.
                r.Covered[j] = wall && !(x == 13 && z == 5);
                r.Top[j] = r.Covered[j] ? 35.5f : g;
                r.Low[j] = r.Covered[j] ? g : float.PositiveInfinity;
                r.Blocked[j] = r.Top[j] >= r.Need[j];
                r.Open[j] = g < r.Need[j];
            }

            return r;
        }

        /// <summary>
        /// A 24 by 12 raster with a closed box wall at x 6 to 13, z 2 to 9, topped at 31.2. The
        /// interior ground is 29 and the rest is 28. Since Need is 31, every wall cell blocks and
        /// every ground cell is open.
        /// </summary>
        private static Raster Ringed()
        {
            const int n = 288;
            Raster r = new Raster
            {
                X0 = 0f, Z0 = 0f, W = 24, H = 12,
                Ground = new float[n], Need = new float[n], Usual = new float[n], River = new float[n],
                Top = new float[n], Made = new float[n], Low = new float[n],
                Blocked = new bool[n], Covered = new bool[n], Open = new bool[n],
            };
            for (int j = 0; j < n; j++)
            {
                int x = j % 24, z = j / 24;
                bool box = x >= 6 && x <= 13 && z >= 2 && z <= 9;
                bool wall = box && (x == 6 || x == 13 || z == 2 || z == 9);

                r.Ground[j] = r.Made[j] = box && !wall ? 29f : 28f;
                r.River[j] = r.Usual[j] = 30.9f;
                r.Need[j] = 31f;
                r.Covered[j] = wall;
                r.Top[j] = wall ? 31.2f : r.Ground[j];
                r.Low[j] = wall ? r.Ground[j] : float.PositiveInfinity;
                r.Blocked[j] = r.Top[j] >= r.Need[j];
                r.Open[j] = r.Ground[j] < r.Need[j];
            }

            return r;
        }

        /// <summary>
        /// Length of a 0.5 m square cell crossed along the direction given by the balance of inside
        /// neighbours. West and north count -1, east and south +1, so opposite neighbours cancel.
        /// For example dx = 1, dz = 0 gives 0.5; dx = 1, dz = 1 gives 0.5 * 1.414, about 0.71; no
        /// net direction gives 0.5.
        /// </summary>
        internal static float AlongRing(Enclosure e, int x, int z)
        {
            int c = z * e.W + x;
            int dx = 0, dz = 0;
            // Each neighbour is read only when it lies within the ring's grid, so edge cells never
            // index outside it.
            if (x > 0 && e.Inside[c - 1]) dx--;
            if (x < e.W - 1 && e.Inside[c + 1]) dx++;
            if (z > 0 && e.Inside[c - e.W]) dz--;
            if (z < e.H - 1 && e.Inside[c + e.W]) dz++;
            int most = Math.Max(Math.Abs(dx), Math.Abs(dz));
            if (most != 0) return 0.5f * Mathf.Sqrt(dx * dx + dz * dz) / most;
            return 0.5f;
        }

        /// <summary>
        /// Counts one's inside cells whose 0.5 m cell centres, in world coordinates, are held by
        /// other. The count is not symmetric, since it walks only one's grid.
        /// </summary>
        private static int Overlap(Enclosure one, Enclosure other)
        {
            int count = 0;
            for (int z = 0; z < one.H; z++)
            for (int x = 0; x < one.W; x++)
            {
                if (one.Inside[z * one.W + x] &&
                    Holds(other, one.X0 + (x + 0.5f) * 0.5f, one.Z0 + (z + 0.5f) * 0.5f))
                    count++;
            }

            return count;
        }
    }
}
