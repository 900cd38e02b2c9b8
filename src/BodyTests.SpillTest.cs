/*
 * Runs a set of dam spill scenarios and builds a PASS/FAIL text report from them. SpillTest makes
 * test dams with MakeTestDam, varying crest, pond, water below, gaps, holes and ground. It passes
 * each dam to SpillCase or hands it to one of the other case methods, folds every case's Ok into
 * one flag, and joins the said lines. Borders counts the seam points shared, or not shared,
 * between neighbouring mesh pieces. SharedCase, BesideCase, GapSeamCase and NotchCase each build
 * fitted faces or pours directly, check the DamBody and BodyMesh answers against expected ones,
 * and return one line with an out flag.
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
        /// This returns how many seam points the pieces have on their +x and +z sides, and how many
        /// of them have no partner on the other side, counted from both sides.
        /// </summary>
        internal static (int edge, int unshared) Borders(List<BodyMesh.Piece> pieces)
        {
            // edge counts only this piece's points on each seam, so a seam is counted once.
            // borders sums the points without a partner from both pieces and is returned as the
            // unshared count.
            int edge = 0, borders = 0;
            // ToDictionary throws ArgumentException if two pieces share the same ZX, ZZ key, so
            // the pieces must lie in distinct cells.
            var by = pieces.ToDictionary(p => DamBody.Key(p.ZX, p.ZZ));
            foreach (var p in pieces)
            {
                // Side 0 looks at the neighbour at ZX + 1 and side 1 at ZZ + 1. Only the forward
                // neighbours are looked at, so each shared line is visited from one piece only.
                for (var side = 0; side < 2; side++)
                {
                    // With no neighbour in that direction the seam is skipped entirely, so points
                    // on the outer boundary add to neither count.
                    if (!by.TryGetValue(DamBody.Key(p.ZX + (side == 0 ? 1 : 0), p.ZZ + (side == 1 ? 1 : 0)), out var n))
                    {
                        continue;
                    }

                    // Only points lying exactly on the one line the two cells share are compared:
                    // this piece's far side (64) against the neighbour's near side (0), keyed on
                    // the position along the line and the height.
                    var seam = new Seam { side = side };
                    // The keys go into hash sets, so several points with the same key count once
                    // on each side.
                    var sets = new SeamSets
                    {
                        mine = p.Points.Where(seam.OnFar).Select(seam.FarKey).ToHashSet(),
                        theirs = n.Points.Where(seam.OnNear).Select(seam.NearKey).ToHashSet(),
                    };
                    edge += sets.mine.Count;
                    // A point with no partner on the other side is counted, from both sides.
                    borders += sets.mine.Count(sets.NotTheirs) + sets.theirs.Count(sets.NotMine);
                }
            }

            // If this side holds 5 keys and the neighbour's side 5, with 4 of them matching, edge
            // grows by 5 and the unshared count by 1 + 1 = 2.
            return (edge, borders);
        }

        /// <summary>
        /// results is optional. When it is null only the text is built. The return value is every
        /// case's line, joined with newlines.
        /// </summary>
        internal static string SpillTest(List<SpillResult> results = null)
        {
            var lines = new List<string> { "spilltest: a dam's pond as a body at its wall: its edge, its pours and its drape (DamBody, BodyMesh, SheetMesh; arrays only)" };
            var ok = true;

            // A failing case lowers ok but doesn't stop the run, so every later case still reports
            // its line.
            void Run(SpillResult result)
            {
                results?.Add(result);
                lines.Add(result.Said);
                ok &= result.Ok;
            }

            // An exception thrown inside any case ends the run at that point: the cases after it
            // don't run, and the catch below marks the whole run failed.
            try
            {
                // The 6th argument, 34.57, is the crest and the 7th, 35.55, is the pond: 35.55 −
                // 34.57 = 0.98, which matches the case's text. The pond and the water below,
                // 31.25, are passed again to SpillCase.
                var diagonal = MakeTestDam(5.3f, 3.1f, 33f, 49.2f, 1f, 34.57f, 35.55f, 31.25f, 52f, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                // FormattableString.Invariant keeps the decimal point independent of the machine's
                // culture when RunWidth[0] is printed.
                Run(SpillCase(FormattableString.Invariant($"(a) a diagonal wall at 33 degrees, {diagonal.RunWidth[0]:0.0} m of crest on the raster, the pond 0.98 m over it"), diagonal, 35.55f, 31.25f, false, true, null, null));

                // The pond at 35.38 over the crest at 35.33 gives the 5 cm in the text.
                var dam1 = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.33f, 35.38f, 30.77f, 0.7f, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                Run(SpillCase("(b) a straight wall at dam 1's numbers, the pond 5 cm over its crest", dam1, 35.38f, 30.77f, false, true, null, null));

                // The pond at 33.24 lies under the 35.33 crest and the spill is 0. The 10th and
                // 11th arguments, 6 and 30.56, match the text's 6 m gap down to 30.56.
                var breached = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.33f, 33.24f, 31.6f, 0f, 6f, 30.56f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                Run(SpillCase("(c) dam 1 breached: a 6 m gap down to 30.56, the pond at 33.24, the water below at 31.60", breached, 33.24f, 31.6f, false, true, null, null));

                var uneven = MakeTestDam(1330f, -234f, 0f, 55f, 1f, ValleyLevel, 35f, 31.33f, 26.9f, 0f, 0f,
                    new[] { 3f, 4f, 3.5f, 3f, 3f, 2.5f, 3f, 4f, 3.5f, 3f, 3.5f, 2.5f, 3.5f, 4f, 3f, 3f, 3f },
                    new[] { 35.25f, 34.5f, ValleyLevel, 34.25f, 34.75f, 36f, 35.5f, ValleyLevel, 34.5f, 34.25f, 35f, 35.75f, 34.5f, ValleyLevel, 34.75f, 35.25f, 36f },
                    29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                Run(SpillCase("(d) an uneven wall, 17 stretches of top from 34.00 to 36.00, the pond at 35.00, 26.9 m³/s", uneven, 35f, 31.33f, false, true, null, null));

                // One weir fall, from a pond at 34.3 over a crest at 33.61 (0.69 m, as in the
                // text), serves both (e) and (f).
                var breachFall = DamBody.Weir(34.3f, 31.64f, 33.61f, 30.5f);
                var overBreach = MakeTestDam(1335f, -240f, 0f, 36f, 1f, 33.61f, 34.3f, 31.64f, breachFall, 5.5f, 27.5f, null, null, 27.4f, 4f, 25.61f, float.NaN, 0f, false, null, false);
                Run(SpillCase("(e) dam 1 breached with its pond 0.69 m over its crest: a 5.5 m gap down to 27.50, the pond at 34.30, the water below at 31.64", overBreach, 34.3f, 31.64f, false, true, null, null));

                // A second dam with the same numbers, so the pieces added to its Left list touch
                // this case alone.
                var stumps = MakeTestDam(1335f, -240f, 0f, 36f, 1f, 33.61f, 34.3f, 31.64f, breachFall, 5.5f, 27.5f, null, null, 27.4f, 4f, 25.61f, float.NaN, 0f, false, null, false);
                // Each tuple's third value is the height the text gives: 29.61 for the stump,
                // 31.61 for the piece, and 33.61, the crest, for the sliver.
                stumps.Left.Add((-2f, 0f, 29.61f));
                stumps.Left.Add((0.6f, 1.2f, 31.61f));
                stumps.Left.Add((1.6f, 1.9f, 33.61f));
                // The fifth SpillCase argument is false only here.
                Run(SpillCase("(f) the same gap with pieces left standing in it: a stump to 29.61, a piece to 31.61, a sliver to the crest", stumps, 34.3f, 31.64f, false, false, null, null));

                // Here the 16th argument is 30.7 where most cases pass NaN. The pond at 35.7 over
                // the 35.33 crest gives the 0.37 m in the text.
                var banked = MakeTestDam(1340f, -260f, 0f, BowlZ0, 1f, 35.33f, 35.7f, 30.77f, DamBody.Weir(35.7f, 30.77f, 35.33f, 18.4f), 0f, 0f, null, null, 29.9f, 4f, 29.6f, 30.7f, 0f, false, null, false);
                Run(SpillCase("(g) a wall's ends in its banks, its record's wall in the river's water only, the pond 0.37 m over its crest and the banks by its ends", banked, 35.7f, 30.77f, false, true, null, null));

                var ledge = MakeTestDam(700f, -1055f, 0f, 30f, 1f, 34.9f, 35.65f, 29.9f, 39.41f, 0f, 0f, null, null, 27.4f, 3.75f, 26.9f, 29.8f, 0f, false, null, false);
                // The original bed function is captured before BedAt is replaced. A lambda reading
                // ledge.BedAt itself would call itself without end.
                var valley = ledge.BedAt;
                ledge.BedAt = (x, z) => LedgeBed(valley, x, z);
                // Ground reads the ledge dam through the closure, so it sees the replaced BedAt.
                ledge.Ground = (zx, zz) => LedgeGround(ledge, zx, zz);
                // The fourth SpillCase argument is true only in this case. The pond at 35.65 over
                // the 34.9 crest gives the 0.75 m in the text.
                Run(SpillCase("(h) the gap at the face: a kit wall, the pond 0.75 m over its crest, a ledge behind its end that the columns land on", ledge, 35.65f, 29.9f, true, true, null, null));

                // Ponds on both sides of the 34.90 crest: 34.85 and 34.88 are 0.05 and 0.02 m
                // under it, 34.92 and 35.30 are 0.02 and 0.40 m over it.
                foreach (var pond in new[] { 34.85f, 34.92f, 35.3f, 34.88f })
                {
                    // A pond at or under the crest gets no weir flow at all.
                    var spill = pond > 34.9f ? DamBody.Weir(pond, 30.77f, 34.9f, 20f) : 0f;
                    var crested = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 34.9f, pond, 30.77f, spill, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                    var against = pond > 34.9f
                        ? FormattableString.Invariant($"{pond - 34.9f:0.00} m over it")
                        : FormattableString.Invariant($"{34.9f - pond:0.00} m under it");
                    Run(SpillCase(FormattableString.Invariant($"(i) a pond at {pond:0.00} against a crest at 34.90 ({against})"), crested, pond, 30.77f, false, true, null, null));
                }

                // The third argument, 40, and the 18th, 5, stand where the other cases pass 0, and
                // they match the text's 40 degrees and last 5 m. Case (a) likewise passes 33 for
                // its 33 degrees.
                var skew = MakeTestDam(1340f, -224.13f, 40f, BowlZ0, 1f, 35.33f, 35.38f, 30.77f, 0.7f, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 5f, false, null, false);
                Run(SpillCase("(j) a wall at 40 degrees whose last 5 m the record's raster misses, the pond 5 cm over its crest, the river below over its bed", skew, 35.38f, 30.77f, false, true, null, null));

                // The 19th argument is true only in the two (k) cases, both described as holding
                // nothing past the wall's end.
                var bare = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.33f, 35.38f, 30.77f, 0.7f, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, true, null, false);
                Run(SpillCase("(k) dam 1's wall whose record holds nothing past its end, the pond 5 cm over its crest", bare, 35.38f, 30.77f, false, true, null, null));

                var bareDiagonal = MakeTestDam(5.3f, 3.1f, 33f, 49.2f, 1f, 34.57f, 35.55f, 31.25f, 52f, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, true, null, false);
                Run(SpillCase("(k) the diagonal wall whose record holds nothing past its end, the pond 0.98 m over its crest", bareDiagonal, 35.55f, 31.25f, false, true, null, null));

                // Series results go into the text and the flag only, not into the results list.
                foreach (var series in SeriesScenes())
                {
                    var seriesResult = SeriesCase(series);
                    lines.Add(seriesResult.Said);
                    ok &= seriesResult.Ok;
                }

                lines.Add(SharedCase(out var sharedOk));
                ok &= sharedOk;
                lines.Add(BesideCase(out var besideOk));
                ok &= besideOk;
                lines.Add(GapSeamCase(out var gapSeamOk));
                ok &= gapSeamOk;
                lines.Add(NotchCase(out var notchOk));
                ok &= notchOk;

                // One weir fall, for a pond at 35.7 over a crest at 35.33, serves both (m) and
                // (n).
                var crestFall = DamBody.Weir(35.7f, 30.77f, 35.33f, 18.4f);
                var hump = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.33f, 35.7f, 30.77f, crestFall, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                // As in (h), the plain bed is captured first so that the new BedAt wraps it
                // instead of calling itself.
                var plain = hump.BedAt;
                hump.BedAt = (x, z) => HumpBed(plain, x, z);
                hump.Ground = (zx, zz) => HumpGround(hump, zx, zz);
                var record = hump.D.Record;
                // Walks every cell of E. Cell i sits at column i % W and row i / W, with centres 4
                // m apart and offset by 2 m. For example, with W = 3, cell 5 is column 2 and row
                // 1, at X0 + 10 and Z0 + 6.
                for (var cell = 0; cell < record.E.Length; cell++)
                {
                    var cx = record.X0 + 4f * (cell % record.W) + 2f;
                    var cz = record.Z0 + 4f * (cell / record.W) + 2f;
                    var along = cx - 1340f;
                    // along is measured from x = 1340, and into is the negated offset from z =
                    // −224.13, both taken from the dam's own first two arguments.
                    var into = -(cz + 224.13f);
                    var bed = HumpBed(plain, cx, cz);
                    // 35.7 is the pond level passed to SpillCase, so only cells inside the box
                    // whose hump or saddle lies under the pond are rewritten.
                    if (along >= 11f && along <= 21f && into >= -8f && into <= 6f && bed < 35.7f)
                    {
                        // The bed height is stored as a count of Dh steps above H0, rounded up and
                        // clamped at 0. The −0.0001 keeps an exact multiple from rounding one step
                        // too high: 3 steps stays 3, and 2.5 steps becomes 3.
                        record.E[cell] = (byte)Math.Max(0f, Mathf.Ceil((bed - record.H0) / record.Dh - 0.0001f));
                    }
                }

                Run(SpillCase("(m) past a wall's end a hump over the pond, then a saddle under it, its record's flood over it past the wall's line", hump, 35.7f, 30.77f, false, true, null, null));

                var shelf = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.33f, 35.7f, 30.77f, crestFall, 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 0f, false, null, false);
                var flat = shelf.BedAt;
                shelf.BedAt = (x, z) => ShelfBed(flat, x, z);
                shelf.Ground = (zx, zz) => ShelfGround(shelf, zx, zz);
                Run(SpillCase("(n) a ledge 0.1 m over the crest behind 4 m of it, the pond 0.37 m over the crest", shelf, 35.7f, 30.77f, false, true, null, null));

                // Each tuple is sill, soffit, pond level, water below, flow and text. In the
                // first, the soffit at 33.9 lies over the 31.98 pond. In the second, the soffit at
                // 29.69 lies under the 31.00 water below.
                foreach (var (sill, soffit, level, below, q, what) in new[]
                         {
                             (27.33f, 33.9f, 31.98f, 31.7f, 22.57f, "under a lintel over the pond: a notch in the crest"),
                             (27.69f, 29.69f, 31.87f, 31f, 8.44f, "under the water below")
                         })
                {
                    // The crest at 35.9 stands over both ponds and the spill is 0, so the hole is
                    // the dam's only outlet here.
                    var hole = MakeTestDam(1340f, -224.13f, 0f, BowlZ0, 1f, 35.9f, level, below, 0f, 0f, 0f, null, null, 27.4f, 4f, 25.61f, float.NaN, 0f, false, null, false);
                    // The hole's ends at −1.75 and 1.75 span the 3.5 m width set on d below.
                    hole.HoleA0 = -1.75f;
                    hole.HoleA1 = 1.75f;
                    hole.HoleSill = sill;
                    hole.HoleSoffit = soffit;
                    var d = hole.D;
                    d.Whole = false;
                    d.HoleWidth = 3.5f;
                    d.HoleSill = sill;
                    d.HoleSoffit = soffit;
                    d.HoleX = hole.C.x;
                    d.HoleZ = hole.C.y;
                    // The jet speed is worked out from the same level, water below, sill and
                    // soffit as the dam's hole.
                    d.HoleSpeed = DamBody.JetSpeed(level, below, sill, soffit);
                    // Concat keeps the existing outlets and adds the hole's outlet, with its flow,
                    // into a new array.
                    d.Outlets = d.Outlets.Concat(new[] { new DamBody.Outlet { Q = q, Sill = sill, Soffit = soffit } }).ToArray();
                    Run(SpillCase(FormattableString.Invariant($"(o) a hole 3.5 m wide {what}, the pond at {level:0.00}, the water below at {below:0.00}"), hole, level, below, false, true, null, null));
                }

                // Two rim heights, each run as its own case.
                foreach (var rim in new[] { 33.583f, 33.7f })
                {
                    lines.Add(RimCase(rim, out var rimOk));
                    ok &= rimOk;
                }

                lines.Add(RelayCase(out var relayOk));
                ok &= relayOk;
                lines.Add(JetCase(out var jetOk));
                ok &= jetOk;
                // StoneCase runs once with true and once with false.
                foreach (var stone in new[] { true, false })
                {
                    lines.Add(StoneCase(stone, out var stoneOk));
                    ok &= stoneOk;
                }

                lines.Add(WayRoundCase(out var wayRoundOk));
                ok &= wayRoundOk;
                lines.Add(ChuteCase(out var chuteOk));
                ok &= chuteOk;
                lines.Add(GoneCase(out var goneOk));
                ok &= goneOk;
                lines.Add(WingCase(out var wingOk));
                ok &= wingOk;
                lines.Add(BackCase(out var backOk));
                ok &= backOk;
                lines.Add(UnloadedCase(out var unloadedOk));
                ok &= unloadedOk;
                foreach (var (said, passed) in ScaleCases())
                {
                    lines.Add(said);
                    ok &= passed;
                }

                foreach (var (said, passed) in WallTopCases())
                {
                    lines.Add(said);
                    ok &= passed;
                }

                foreach (var (said, passed) in RoundCases())
                {
                    lines.Add(said);
                    ok &= passed;
                }

                lines.Add(SeamCase(out var seamOk));
                ok &= seamOk;
                lines.Add(SideCase(out var sideOk));
                ok &= sideOk;
                lines.Add(RampCase(out var rampOk));
                ok &= rampOk;
                lines.Add(ZoneWaterCase(out var zoneWaterOk));
                ok &= zoneWaterOk;
                lines.Add(SplitCase(out var splitOk));
                ok &= splitOk;
                lines.Add(FootCase(out var footOk));
                ok &= footOk;
                lines.Add(StubCase(out var stubOk));
                ok &= stubOk;
                lines.Add(RunCase(out var runOk));
                ok &= runOk;
                foreach (var land in new[] { false, true })
                {
                    lines.Add(LandCase(land, out var landOk));
                    ok &= landOk;
                }
            }
            catch (Exception ex)
            {
                ok = false;
                // Exception.ToString includes the type, the message and the stack trace in the
                // report.
                lines.Add("  FAIL  " + ex);
            }

            // The last line says whether any case lowered ok.
            lines.Add(ok ? "spilltest: nothing failed" : "spilltest: something FAILED");
            return string.Join("\n", lines);
        }

        internal static string SharedCase(out bool ok)
        {
            // Down is Along turned a quarter turn clockwise, (az, −ax): for Along (1, 0), Down is
            // (0, −1).
            SheetMesh.Stretch S(float x, float z, float ax, float az, float length, float width, float ext0, float ext1, int hits) =>
                new SheetMesh.Stretch { A = new Vector2(x, z), Along = new Vector2(ax, az), Down = new Vector2(az, -ax), Length = length, Width = width, Ext0 = ext0, Ext1 = ext1, Hits = hits };

            var dam1 = new SheetMesh.Face
            {
                Stretches = new[]
                {
                    S(1317.8596f, -230.6649f, 0.777613f, 0.628744f, 15.4156f, 1.1302f, 6f, 8f, 24),
                    S(1332f, -218.0774f, 1f, 0f, 1f, 1.4142f, 0f, 0f, 2)
                }
            };
            var dam2 = new SheetMesh.Face
            {
                Stretches = new[]
                {
                    S(1332.0443f, -245.3948f, 0.749073f, 0.662487f, 17.8566f, 0.9999f, 2.5f, 8f, 27),
                    S(1329.4225f, -222.569f, -0.707107f, -0.707107f, 1.2071f, 0.9999f, 6.5f, 4f, 2)
                }
            };
            // Each wall line is made from its face and its level, with no pours or other inputs.
            var line1 = BodyMesh.WallLine.Make(dam1, 33.958f, null, null, null);
            var line2 = BodyMesh.WallLine.Make(dam2, 33.651f, null, null, null);
            // Upper is asked in both orders. Passing needs exactly one answer: dam 1 over dam 2
            // true, and dam 2 over dam 1 false.
            var oneOverTwo = DamBody.Upper(line1, line2);
            var twoOverOne = DamBody.Upper(line2, line1);
            // Shared must hold for dam 2's short stretch and fail for its long one.
            var shortShared = DamBody.Shared(line1, dam2.Stretches[1]);
            var longApart = !DamBody.Shared(line1, dam2.Stretches[0]);
            // The non-short-circuit & is harmless here, since every value has already been worked
            // out.
            ok = (oneOverTwo && !twoOverOne) & shortShared & longApart;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (u) x49o's dams 1 and 2 as fitted at 10:40:19 (user4): dam 2's 1.2 m stretch in dam 1's stone: {shortShared}, its 17.9 m one: {!longApart}; ")
                   + FormattableString.Invariant($"dam 1 upstream of dam 2: {oneOverTwo} (x49o: False), dam 2 upstream of dam 1: {twoOverOne}");
        }

        internal static string BesideCase(out bool ok)
        {
            SheetMesh.Stretch S(float x, float z, float ax, float az, float length, float width, float ext0, float ext1, int hits) =>
                new SheetMesh.Stretch { A = new Vector2(x, z), Along = new Vector2(ax, az), Down = new Vector2(az, -ax), Length = length, Width = width, Ext0 = ext0, Ext1 = ext1, Hits = hits };

            var dam1 = new SheetMesh.Face
            {
                Stretches = new[] { S(1312.9734f, -222.8269f, 0.707117f, 0.707097f, 13.935f, 0.9999f, 8f, 2.5f, 20) }
            };
            var dam2 = new SheetMesh.Face
            {
                Stretches = new[]
                {
                    S(1334.7839f, -251.5347f, 0.382691f, 0.923876f, 17.9609f, 0.9999f, 1.75f, 0f, 33),
                    S(1341.8196f, -234.5494f, 0.3827f, 0.923873f, 3.8457f, 0.9998f, 0f, 0f, 7)
                }
            };
            var line1 = BodyMesh.WallLine.Make(dam1, 35.385f, null, null, null);
            var line2 = BodyMesh.WallLine.Make(dam2, 33.84f, null, null, null);
            var oneOverTwo = DamBody.Upper(line1, line2);
            var twoOverOne = DamBody.Upper(line2, line1);
            // The midpoint of dam 1's single stretch is A plus half its length along Along.
            var mid = dam1.Stretches[0].A + dam1.Stretches[0].Along * (0.5f * dam1.Stretches[0].Length);
            // PastFace is asked with float.MaxValue as its last argument. A NaN answer counts as
            // not reached, and the case needs it not reached.
            var reached = !float.IsNaN(BodyMesh.PastFace(line2, mid.x, mid.y, float.MaxValue));
            // The first three points are expected inside dam 1's pond and the fourth outside it,
            // in the river below, as the text says.
            var points = new[] { new Vector2(1312.25f, -210f), new Vector2(1315f, -205f), new Vector2(1320f, -212f), new Vector2(1325f, -222f) };
            var owned = new[] { true, true, true, false };
            // When Upper fails for dam 1, upper stays null and every point counts as not owned, so
            // the three owned points are counted wrong.
            var upper = oneOverTwo ? new[] { line1 } : null;
            var wrong = 0;
            for (var i = 0; i < points.Length; i++)
            {
                // The && short-circuits, so UpperAt is only called when a line list exists.
                if ((upper != null && BodyMesh.UpperAt(upper, null, points[i].x, points[i].y)) != owned[i])
                {
                    wrong++;
                }
            }

            ok = oneOverTwo && !twoOverOne && !reached && wrong == 0;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (v) x49r's dams 1 and 2 as fitted at 14:35:22 (user6): dam 1's wall past the reach of dam 2's ends: {!reached}; ")
                   + FormattableString.Invariant($"dam 1 upstream of dam 2: {oneOverTwo} (x49t: False), dam 2 upstream of dam 1: {twoOverOne}; dam 1's pond owned wrongly at {wrong} of {points.Length} points (its pond's three, the river below its wall)");
        }

        internal static string GapSeamCase(out bool ok)
        {
            // The column's Tail at 33.72 stands over its Top at 32.36, and Drowned is expected to
            // say so.
            var drownedColumn = new SheetMesh.Column { At = 10.04f, Top = 32.3614f, Q = 3.26086f, Share = 0.4898f, Tail = 33.7199f };
            var pour = new SheetMesh.Pour { Name = "pour", Level = 33.867f, Columns = { drownedColumn } };
            var freeColumn = new SheetMesh.Column { At = 10.04f, Top = 33.3f, Q = 0.55f, Share = 0.5f, Tail = 31.72f };
            var drowned = BodyMesh.Drowned(drownedColumn);
            // The water below moves from the laid 33.72 to 33.804, a change of 0.084 m, and
            // TailMoved is expected to ask for the pour to be laid again.
            var laidAgain = DamBody.TailMoved(DamBody.Seam(pour, drownedColumn), 33.804f, drownedColumn.Tail);
            // A free column's water below moves by the same 0.084 m, and this one is expected not
            // to need laying again.
            var freeMoved = DamBody.TailMoved(DamBody.Seam(pour, freeColumn), freeColumn.Tail + 0.084f, freeColumn.Tail);
            var before = BodyMesh.Brink(33.867f, drownedColumn) - 33.804f;
            // The same column with its water below at the new height, so the brink can be compared
            // before and after.
            var moved = new SheetMesh.Column { At = drownedColumn.At, Top = drownedColumn.Top, Q = drownedColumn.Q, Share = drownedColumn.Share, Tail = 33.804f };
            var after = BodyMesh.Brink(33.867f, moved) - 33.804f;
            // After the move the brink must lie within 3 cm of the new water below.
            ok = drowned & laidAgain && !freeMoved && Math.Abs(after) <= 0.03f;
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (w) a drowned pour through a breach, laid with the water below at 33.72, that water at 33.80 now (x49p's dam 1 into dam 2, 12:09:49): ")
                   + FormattableString.Invariant($"drowned: {drowned}; laid again: {laidAgain} (x49t: False); its brink {before:+0.00;-0.00} m from the water below before, {after:+0.00;-0.00} after; a free pour's water below moved as far: {(freeMoved ? "AGAIN" : "not again")}");
        }

        internal static string NotchCase(out bool ok)
        {
            // The direction is normalised, so Along has unit length before Down is made from it.
            var along = new Vector2(0.8433f, 0.5374f).normalized;
            var stretch = new SheetMesh.Stretch
            {
                A = new Vector2(1313.555f, -223.41f),
                Along = along,
                Down = new Vector2(along.y, -along.x),
                Length = 14.65f,
                Width = 1f,
                Ext0 = 3.75f,
                Ext1 = 1.25f,
                Hits = 13
            };
            var face = new SheetMesh.Face { Stretches = new[] { stretch } };
            var tails = new[]
            {
                31.663f, 31.663f, 31.708f, 31.798f, 31.906f, 31.874f, 31.77f, 31.668f, 31.568f, 31.496f, 31.513f, 31.574f, 31.677f, 31.768f, 31.76f, 31.723f,
                31.73f, 31.78f, 31.873f, 31.922f, 31.914f, 31.809f, 31.703f, 31.598f, 31.559f, 31.58f, 31.645f, 31.752f, 31.859f, 31.797f, 31.765f, 31.765f
            };
            // The pour takes its origin, axes and width from the stretch, so its columns line up
            // with the wall.
            var pour = new SheetMesh.Pour { Name = "pour", Origin = stretch.A, Along = stretch.Along, Down = stretch.Down, Level = 34.729f, Width = stretch.Width };
            for (var i = 0; i < tails.Length; i++)
            {
                // The first column sits at 0 and the last at the full 14.65 m. The rest are
                // 0.48834 m apart from 0.244: i = 1 is at 0.244 and i = 30 at 14.406. The two end
                // columns get Share 0.
                var at = i == 0 ? 0f : i == tails.Length - 1 ? stretch.Length : 0.244f + 0.48834f * (i - 1);
                pour.Columns.Add(new SheetMesh.Column { At = at, Top = 31.1348f, Q = 7.829f, Share = i == 0 || i == tails.Length - 1 ? 0f : 0.488f, Tail = tails[i] });
            }

            var line = BodyMesh.WallLine.Make(face, 34.729f, new[] { pour }, null, null);

            // Samples the surface 7 m along the stretch, near its middle, at a distance into
            // across the face. It returns the pond level plus WallAt's drop.
            float Surface(float into)
            {
                var at = stretch.A + stretch.Along * 7f + stretch.Down * into;
                BodyMesh.WallAt(line, 34.729f, at.x, at.y, out _, out var drop, out _);
                return 34.729f + drop;
            }

            var steepest = 0f;
            var last = 34.729f;
            var falling = true;
            // Walks from 7 m upstream to just short of 1 in 0.05 m steps. Any rise over 1e-05 m
            // clears falling, and steepest keeps the largest drop per metre. last starts at the
            // pond level, so the first sample is measured against still water.
            for (var into = -7f; into <= 0.999f; into += 0.05f)
            {
                var surface = Surface(into);
                falling &= surface <= last + 1e-05f;
                steepest = Math.Max(steepest, (last - surface) / 0.05f);
                last = surface;
            }

            // The critical depth and the brink depth for 7.829 m³/s a metre, each added to the
            // sill at 31.1348, give heights to compare with Surface.
            var critical = 31.1348f + BodyMesh.CriticalDepth(7.829f);
            var brink = 31.1348f + BodyMesh.BrinkDepth(7.829f);
            var overMiddle = Surface(0.5f);
            var atEdge = Surface(0.999f);
            // Lead is expected to be exactly twice the head over the brink; the check below
            // compares it with 2 × (34.729 − brink).
            var lead = BodyMesh.Lead(34.729f - brink, stretch.Width);
            // Just upstream of the lead the surface must still be exactly the pond level. A metre
            // past the start of the lead it must be more than 5 mm down.
            var beforeLead = Surface(-lead - 0.05f);
            var metreOn = Surface(-lead + 1f);
            // The flow over case (i)'s 20 m crest at a pond of 35.30, divided by 20, gives the
            // flow per metre.
            var q = DamBody.Weir(35.3f, 30.77f, 34.9f, 20f) / 20f;
            var column = new SheetMesh.Column { At = 1f, Top = 34.9f, Q = q, Share = 0.5f, Tail = 30.77f };
            var depth = 35.3f - BodyMesh.Brink(35.3f, column);
            var pourLead = BodyMesh.Lead(depth, 1f);
            // DrawPower must come out exactly 2, and the pour's lead exactly twice its depth.
            var power = BodyMesh.DrawPower(35.3f, 35.3f - depth, column, pourLead, 1f);
            ok = falling
                 && Math.Abs(overMiddle - critical) <= 0.01f
                 && Math.Abs(atEdge - brink) <= 0.01f
                 && Math.Abs(lead - 2f * (34.729f - brink)) < 0.0001f
                 && beforeLead == 34.729f
                 && metreOn < 34.724f
                 && power == 2f
                 && Math.Abs(pourLead - 2f * depth) < 1e-06f;
            // Atan of the steepest slope, times Rad2Deg, reports the steepest fall of the surface
            // in degrees.
            return FormattableString.Invariant($"  {(ok ? "PASS" : "FAIL")}  (x) a notch 14.65 m wide cut to {31.1348f:0.00} with the pond at {34.729f:0.00} over it (x49u's dam 1, user7 16:42:43, {7.829f:0.00} m³/s a metre): ")
                   + FormattableString.Invariant($"its surface starts down {lead:0.00} m upstream of the face (x49u: 3 m whatever the fall; {34.729f - metreOn:0.00} m down a metre on), stands {overMiddle:0.00} over the wall's middle plane (the critical depth over the sill: {critical:0.00}) ")
                   + FormattableString.Invariant($"and {atEdge:0.00} at the crest's downstream edge (the brink: {brink:0.00}), {(falling ? "falling all the way" : "RISING somewhere")}, at most {Mathf.Atan(steepest) * Mathf.Rad2Deg:0} degrees; ")
                   + FormattableString.Invariant($"a pour {35.3f - 34.9f:0.00} m deep (spilltest (i) at 35.30): down over {pourLead:0.00} m, as the square ({power:0.0})");
        }
    }
}
