/*
 * Checks that the server's dams' file gives back what was written: dams, rings, lines of unknown
 * kinds, a later-shaped server block, a file written for another world, and a world that has only
 * the kept pools' file. Each test builds sites with Body or DropBody and rings with Ring, formats
 * them with Format, and reads them back with ReadFile or LoadFile. SitesOf and EnclosuresOf turn
 * the read lines into sites and rings, and the results are compared with what was written. All
 * tests but the drain test run their work inside Isolated, fill a local with the sentence to
 * report, and hand it out through said after Isolated returns. Tests that touch disk use a fresh
 * temporary folder and delete it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvavo
{
    /// <summary>
    /// What the server keeps of the dams, and the checks that a kept file
    /// reads back as it was written: dams, rings, the lines of a later kind,
    /// and a file from another world or from before the dams were kept.
    /// </summary>
    internal static partial class DamsServer
    {
        // two sites the same: the dam's payload, its cut, its ring and its stamp
        private static bool SameSite(Site a, Site b)
        {
            // Compares each kept field, including the payload bytes, the cut points, the flags,
            // the clock fields and the float fields through Bits. Patch matches when both are null
            // or both hold the same values. Stamp must be non-null on both sides, so two sites
            // without a stamp are never the same.
            return Dams.Payload(a.Dam).SequenceEqual(Dams.Payload(b.Dam)) &&
                   a.Dam.Id == b.Dam.Id &&
                   a.Above == b.Above &&
                   a.Below == b.Below &&
                   Bits(a.Along) == Bits(b.Along) &&
                   a.Fenced == b.Fenced &&
                   a.Down == b.Down &&
                   a.StaleRiver == b.StaleRiver &&
                   a.Instant == b.Instant &&
                   a.Coffer == b.Coffer &&
                   Bits(a.CofferOver) == Bits(b.CofferOver) &&
                   Bits(a.Coming) == Bits(b.Coming) &&
                   Bits(a.RiverTail) == Bits(b.RiverTail) &&
                   Bits(a.Drowned) == Bits(b.Drowned) &&
                   (a.Patch == null
                        ? b.Patch == null
                        : b.Patch != null &&
                          a.Patch.Select(v => Bits(v))
                                 .SequenceEqual(b.Patch.Select(v => Bits(v)))) &&
                   a.Stamp != null && b.Stamp != null &&
                   a.Stamp.Select(v => Bits(v))
                          .SequenceEqual(b.Stamp.Select(v => Bits(v)));
        }

        // two dams and a ring written down and read back, from the text and
        // from disk, and through a .new a save left behind
        internal static bool KeptFileTest(out string said)
        {
            // The lambda writes the report into this local, and said takes whatever it holds once
            // Isolated has returned.
            string words = "";

            // Isolated's result, not passed directly, is what the test returns.
            bool ok = Isolated(() =>
            {
                // Two sites: one from Kept3 and a breached one from Body that is given an id and a
                // hole below.
                Site kept = Kept3();
                Site breached = Body(-180f, 34.42f, true, 33.58f);
                Dams.Dam dam = breached.Dam;

                // The hole's id and fields are set before Tables and Dams.Derive run on the dam.
                dam.Id = 5;
                dam.HoleWidth = 3f;
                dam.HoleSill = 28f;
                dam.HoleSoffit = 31f;
                dam.HoleX = 1329f;
                dam.HoleZ = -180f;
                // Tables and then Derive follow the hole's settings, in that order.
                Tables(dam);
                Dams.Derive(dam);

                // Wall cells get 35 and the rest 27, so a stamp read back with its cells out of
                // place fails SameSite's Bits comparison.
                for (int i = 0; i < breached.Stamp.Length; i++)
                {
                    breached.Stamp[i] = dam.Wall[i] ? 35f : 27f;
                }

                // The fill fields are set so they are part of what RingBytes compares after the
                // read.
                Cofferdams.Enclosure ring = Ring(1048.3, 1058.3);
                ring.FillAt = 1060.3;
                ring.FillFrom = 1.9f;

                // A line of a kind this reader does not handle, left as an opaque string. It must
                // come back unchanged as the single entry of read.Others.
                string later = "9 0000000000000001 AAEC # a kind from a later version";
                // The ring is written with the hold (5, 1, true), which heldAsWas checks after
                // reading. The file is saved at 1234.5 s for world 77, the same number passed to
                // ReadFile below.
                string text = Format(new[] { DamLine(kept), DamLine(breached) },
                                     new[] { CofferLine(ring, (5, 1, true)) },
                                     "damtest", 77L, 1234.5, new[] { later });

                string at;
                bool refused;
                // The text is split on '\n' so ReadFile sees it line by line, as if read from a
                // file.
                FileLines read = ReadFile(text.Split('\n'), 77L, out at, out refused);

                int damsLeft;
                // The clock given equals the saved time, so no time passes between save and read;
                // damsLeft counts dam lines left out and must be 0.
                List<Site> back = SitesOf(read.Dams, 1234.5, read.Saved, out damsLeft);

                Dictionary<int, (int, int, bool)> held;
                int ringsLeft;
                // held maps each ring's id to the hold written on its line; ringsLeft must be 0.
                List<Cofferdams.Enclosure> rings =
                    EnclosuresOf(read.Coffers, 1234.5, read.Saved, out held, out ringsLeft);

                (int, int, bool) hold;
                // The hold passes only if the ring's id is present and all three parts come back
                // as written.
                bool heldAsWas = held.TryGetValue(ring.Id, out hold) &&
                                 hold.Item1 == 5 && hold.Item2 == 1 && hold.Item3;

                // A Guid in the folder name keeps each run's files apart from any other run's.
                string folder = Path.Combine(Path.GetTempPath(),
                                             "dalvavo-damtest-" + Guid.NewGuid().ToString("N"));
                string path = Path.Combine(folder, "damtest.dams.txt");
                FileLines fromDisk = null;
                FileLines fromNew = null;
                bool usedNew = false;

                try
                {
                    // The second write replaces a file that already exists, so the load reads a
                    // file replaced in place.
                    KeptPoolsServer.WriteFile(path, text);
                    KeptPoolsServer.WriteFile(path, text);

                    bool ignored;
                    fromDisk = LoadFile(path, 77L, out at, out ignored);

                    // With the main file deleted and only path + ".new" on disk, LoadFile has to
                    // read the .new. source names the file it read, and usedNew checks that it
                    // names the .new.
                    File.Delete(path);
                    File.WriteAllText(path + ".new", text);

                    // ignored is overwritten by the second load; neither refusal flag is checked
                    // here.
                    string source;
                    fromNew = LoadFile(path, 77L, out source, out ignored);
                    usedNew = source.Contains(".new");
                }
                finally
                {
                    // Only an IOException while deleting is swallowed, so a cleanup failure of
                    // that kind does not replace the test's result.
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (IOException)
                    {
                    }
                }

                // Disk reads are compared line by line with the read from text. From the .new only
                // the dam lines and the source name are checked.
                bool onDisk = fromDisk != null &&
                              fromDisk.Dams.SequenceEqual(read.Dams) &&
                              fromDisk.Coffers.SequenceEqual(read.Coffers) &&
                              fromDisk.Others.SequenceEqual(read.Others) &&
                              fromDisk.Saved == read.Saved &&
                              fromNew != null &&
                              fromNew.Dams.SequenceEqual(read.Dams) &&
                              usedNew;

                // Every site read back must be marked FromFile and Unchecked. Reshape must equal
                // Whole: the whole dam is stamped again, the breached one is not.
                bool toCheck = back.Count == 2 &&
                               back.All(s => s.FromFile && s.Unchecked &&
                                             s.Reshape == s.Dam.Whole);

                // SameSite is checked in written order: kept first, breached second. Any
                // reordering on read fails the test.
                bool passed = !refused && damsLeft == 0 && ringsLeft == 0 &&
                              back.Count == 2 &&
                              SameSite(kept, back[0]) && SameSite(breached, back[1]) &&
                              toCheck &&
                              rings.Count == 1 &&
                              RingBytes(ring).SequenceEqual(RingBytes(rings[0])) &&
                              heldAsWas &&
                              read.Others.Count == 1 && read.Others[0] == later &&
                              read.Saved == 1234.5 &&
                              onDisk;

                // first is null when nothing came back; it is only used inside the two-dam branch
                // below.
                Dams.Dam first = back.Count > 0 ? back[0].Dam : null;

                string counts = FormattableString.Invariant(
                    $"two dams and a ring written; read back {back.Count} dams, {rings.Count} ring, {damsLeft + ringsLeft} lines left out: ");

                string dams = "";

                if (back.Count == 2)
                {
                    // A dam without gates leaves gate null, and the ?. accesses then format as
                    // empty text instead of throwing.
                    Dams.Gate gate = first.Gates.FirstOrDefault();

                    dams = FormattableString.Invariant(
                               $"dam {back[0].Dam.Id} {(SameSite(kept, back[0]) ? "the same" : "NOT THE SAME")} (a gate opening to {gate?.Control.Opening:0.00} from {gate?.Control.At:0.0} s over {gate?.Control.Ramp:0.00} s, fed {first.Pool.Fed:0.0} m³/s, its wall's {Dams.Nth(first.Walls)}, ") +
                           FormattableString.Invariant(
                               $"its cut at points {back[0].Above}-{back[0].Below}, {back[0].Along:0.00} along, its stamp's {back[0].Stamp?.Length ?? 0} cells, held by ring {back[0].Coffer}), dam {back[1].Dam.Id} {(SameSite(breached, back[1]) ? "the same" : "NOT THE SAME")} (breached, a {back[1].Dam.HoleWidth:0.0} m hole under its wall, none of it standing: {back[1].Down}); ");
                }

                // The ring's part of the report is empty unless exactly one ring came back.
                string ringText = rings.Count == 1
                    ? FormattableString.Invariant(
                          $"ring {rings[0].Id} {(RingBytes(ring).SequenceEqual(RingBytes(rings[0])) ? "the same" : "NOT THE SAME")} (breached at {rings[0].BrokenAt:0.0}, filling with {rings[0].Fill:0.0} m³/s; held against flapping as it was: {heldAsWas}); ")
                    : "";

                // The report repeats each checked condition in words, so a failing run shows which
                // part went wrong.
                words = counts + dams + ringText + FormattableString.Invariant(
                    $"read back each one to be checked at its first look ({toCheck}), a whole one stamped again from its cut; the later kind's line kept ({read.Others.Count == 1 && read.Others[0] == later}); written at {read.Saved:0.0} s; through a file replaced in place and from the .new a save left: {onDisk}. x50a: none of this written (the kept pools' file alone)");

                return passed;
            });

            // Assigned after Isolated returns, from the local the lambda filled.
            said = words;

            return ok;
        }

        // a filling dam read back where it was, on a world saved before the
        // file, and on one gone on five spells past it
        internal static bool KeptFillTest(out string said)
        {
            string words = "";

            // Checks a filling dam's level against three world clocks: the saved one, one 15 s
            // earlier, and one five spells later.
            bool ok = Isolated(() =>
            {
                // A site from Body, built as a filling dam, serves as the reference.
                Site site = Body(-238f, 34.42f, false, 32.5f);
                Dams.Dam dam = site.Dam;
                // The original's level at the saved second (20 s) and 20 s later, so the rise
                // between them can be matched after reading.
                float saved = LevelNow(dam, 20d);
                float later = LevelNow(dam, 40d);

                string at;
                bool refused;
                // Written with a saved time of 20 s and read back for world 77.
                FileLines read = ReadFile(
                    Format(new[] { DamLine(site) }, new string[0], "damtest", 77L, 20d,
                           new string[0]).Split('\n'),
                    77L, out at, out refused);

                int left;
                // Read with the world's clock equal to the file's saved time.
                Site same = SitesOf(read.Dams, 20d, read.Saved, out left).FirstOrDefault();
                // Read on a world whose clock is 5 s, 15 s before the file was saved.
                Site earlier = SitesOf(read.Dams, 5d, read.Saved, out left).FirstOrDefault();
                // past is 20 s plus five spells, a world that has run far beyond the file.
                double past = 20d + 5d * HydrologyClock.Spell;
                Site gone = SitesOf(read.Dams, past, read.Saved, out left).FirstOrDefault();

                // A missing site at any clock ends the test with a failure.
                if (same == null || earlier == null || gone == null)
                {
                    words = "the dam didn't read back";
                    return false;
                }

                // Each copy is sampled at its own world's clock and 20 s later. The earlier world
                // uses 5 s and 25 s.
                float back = LevelNow(same.Dam, 20d);
                float backLater = LevelNow(same.Dam, 40d);
                float onEarlier = LevelNow(earlier.Dam, 5d);
                float onEarlierLater = LevelNow(earlier.Dam, 25d);
                float steady = dam.Pool.Curve.LevelOf(Dams.Steady(dam));
                float onGone = LevelNow(gone.Dam, past);

                // The read-back level must sit within TailMoved of the saved one and must rise by
                // the same amount as the original, within 1 mm. For example, with saved 31.000 and
                // later 31.200, a read-back at 31.001 must reach 31.201 ± 0.001 at 40 s. The
                // earlier world must show the saved level at its own 5 s, so the level follows the
                // time since the save and not the absolute clock. The five-spells world must be at
                // steady, and the dam must not be marked Found.
                bool passed = Math.Abs(back - saved) < TailMoved &&
                              Math.Abs(backLater - back - (later - saved)) < 0.001f &&
                              later > saved + Margin &&
                              later < dam.CrestLow &&
                              Math.Abs(onEarlier - saved) < TailMoved &&
                              Math.Abs(onEarlierLater - later) < 0.001f &&
                              Math.Abs(onGone - steady) < TailMoved &&
                              !same.Dam.Found;

                // oldWay holds when jumping straight to steady lands within 0.25 m of the saved
                // level. The test then cannot tell the two apart, so a pass also requires oldWay
                // to be false.
                bool oldWay = Math.Abs(steady - saved) < 0.25f;

                words = FormattableString.Invariant(
                            $"saved filling at {saved:0.000} (20 s on: {later:0.000}); read back {back:0.000} ({(back - saved) * 1000f:+0.0;-0.0} mm), 20 s on {backLater:0.000} ({(backLater - back - (later - saved)) * 1000f:+0.0;-0.0} mm against the rise had it gone on), not taken as found ({!same.Dam.Found}); ") +
                        FormattableString.Invariant(
                            $"on a world saved 15 s before the file: {onEarlier:0.000} at the world's clock, {onEarlierLater:0.000} 20 s on; on a world gone on five spells past it: at its steady {onGone:0.000} ({steady:0.000}). ") +
                        FormattableString.Invariant(
                            $"x50a's way, found standing and taken as long closed: {steady:0.000} at once, {steady - saved:+0.00;-0.00} m ({(oldWay ? "within" : "past")} the lab's 0.25 m: {(oldWay ? "passes" : "fails there, as it should")})");

                // Both the read-back checks and the failure of the jump to steady are needed.
                return passed && !oldWay;
            });

            said = words;

            return ok;
        }

        // a draining ring read back where it was, closed and not taken as found
        internal static bool KeptDrainTest(out string said)
        {
            // Runs without Isolated. The ring's level at a moment is its Usual minus the Deficit
            // at that second.
            Cofferdams.Enclosure ring = Ring(100d, -1d);
            bool unused;
            // Deficit's flag output is discarded throughout the test.
            float saved = ring.Usual - Cofferdams.Deficit(ring, 130d, out unused);
            float minuteOn = ring.Usual - Cofferdams.Deficit(ring, 190d, out unused);

            string at;
            // Written with no dam lines, the ring without a hold, and a saved time of 130 s.
            FileLines read = ReadFile(
                Format(new string[0], new[] { CofferLine(ring, null) }, "damtest", 77L, 130d,
                       new string[0]).Split('\n'),
                77L, out at, out unused);

            Dictionary<int, (int, int, bool)> held;
            int left;
            // Read back at the saved second, 130 s.
            Cofferdams.Enclosure same =
                EnclosuresOf(read.Coffers, 130d, read.Saved, out held, out left).FirstOrDefault();
            // Read back on a world 15 s behind the file, at 115 s.
            Cofferdams.Enclosure earlier =
                EnclosuresOf(read.Coffers, 115d, read.Saved, out held, out left).FirstOrDefault();

            if (same == null || earlier == null)
            {
                said = "the ring didn't read back";
                return false;
            }

            float back = same.Usual - Cofferdams.Deficit(same, 130d, out unused);
            float backLater = same.Usual - Cofferdams.Deficit(same, 190d, out unused);
            float onEarlier = earlier.Usual - Cofferdams.Deficit(earlier, 115d, out unused);
            float onEarlierLater = earlier.Usual - Cofferdams.Deficit(earlier, 175d, out unused);

            // A copy set to look as if it were found closed at 130 s, with its Start recomputed,
            // gives the level of the other way. oldFails requires that level to be more than 0.25
            // m off the saved one.
            Cofferdams.Enclosure found = ring.Copy();
            found.SealedAt = 130d;
            found.Found = true;
            found.Start = Cofferdams.StartOf(found, null, false, 130d);
            float oldWay = found.Usual - Cofferdams.Deficit(found, 130d, out unused);

            // A minute after 130 s the original must sit more than Margin below its saved level,
            // so it is really draining. The read-back must track it within 1 mm, be Sealed and not
            // Found, and the 115 s world must match at 115 s and 175 s.
            bool passed = Math.Abs(back - saved) < TailMoved &&
                          Math.Abs(backLater - minuteOn) < 0.001f &&
                          minuteOn < saved - Margin &&
                          same.Sealed && !same.Found &&
                          Math.Abs(onEarlier - saved) < TailMoved &&
                          Math.Abs(onEarlierLater - minuteOn) < 0.001f;

            // The test needs this other way to be visibly wrong, not just different.
            bool oldFails = Math.Abs(oldWay - saved) > 0.25f;

            said = FormattableString.Invariant(
                       $"saved draining at {saved:0.000} (a minute on: {minuteOn:0.000}); read back {back:0.000}, a minute on {backLater:0.000}, closed and not taken as found ({same.Sealed && !same.Found}); on a world saved 15 s before the file: {onEarlier:0.000} at the world's clock, {onEarlierLater:0.000} a minute on. ") +
                   FormattableString.Invariant(
                       $"x50a's way, found closed and taken as long drained: {oldWay:0.000} at once (its bed {ring.Bed:0.00}), {oldWay - saved:+0.00;-0.00} m ({(oldFails ? "fails there, as it should" : "passes")})");

            // Both the read-back checks and the failure of the found-closed way are required.
            return passed && oldFails;
        }

        // a breached dam read back falling, checked against its saved stamp,
        // and down to its gap at the same second as the one saved
        internal static bool KeptBreachTest(out string said)
        {
            string words = "";

            bool ok = Isolated(() =>
            {
                Site site = Body(-238f, 34.42f, true, 33.58f);
                // Down is cleared so the dam counts as still falling when saved.
                site.Down = false;
                Dams.Dam dam = site.Dam;

                // Same two-height stamp as in KeptFileTest. It must come back bit for bit, since a
                // breached dam is not stamped again.
                for (int i = 0; i < site.Stamp.Length; i++)
                {
                    site.Stamp[i] = dam.Wall[i] ? 35f : 27f;
                }

                // Levels at the saved second (1 s) and two seconds on.
                float saved = LevelNow(dam, 1d);
                float twoOn = LevelNow(dam, 3d);

                int left;
                string at;
                bool refused;
                // Read at clock 1 s with a file saved at 1 s, so no time has passed.
                Site back = SitesOf(
                    ReadFile(Format(new[] { DamLine(site) }, new string[0], "damtest", 77L, 1d,
                                    new string[0]).Split('\n'),
                             77L, out at, out refused).Dams,
                    1d, 1d, out left).FirstOrDefault();

                if (back == null)
                {
                    words = "the dam didn't read back";
                    return false;
                }

                float readBack = LevelNow(back.Dam, 1d);
                float readTwoOn = LevelNow(back.Dam, 3d);
                float gapAlone = dam.Pool.Curve.LevelOf(Dams.Steady(dam));
                // NaN marks a second not yet found. The loop below stops once both are set, or
                // after 601 s.
                double down = double.NaN;
                double downBack = double.NaN;

                // Steps one second at a time and records the first second each dam is within
                // TailMoved of the level its gap alone holds. If either never gets there by 601 s,
                // it stays NaN and the test fails.
                for (double t = 1d;
                     t <= 601d && (double.IsNaN(down) || double.IsNaN(downBack));
                     t++)
                {
                    if (double.IsNaN(down) && LevelNow(dam, t) <= gapAlone + TailMoved)
                    {
                        down = t;
                    }

                    if (double.IsNaN(downBack) && LevelNow(back.Dam, t) <= gapAlone + TailMoved)
                    {
                        downBack = t;
                    }
                }

                // A Split call with one entry (0, no cut, 40, one false flag) must yield no cuts;
                // the count appears in the report as the other way's result.
                int cuts = Split(new List<int> { 0 },
                                 new List<(int, float, float, bool)?> { null },
                                 new List<int> { 40 },
                                 new bool[1]).Count;

                // The level must fall more than 5 cm in the first two seconds. The read-back must
                // be breached, neither restamped nor down, carry the saved stamp, and reach its
                // gap level in the same second as the original. Both must still agree within 1 mm
                // JoinWait seconds after that.
                bool passed = Math.Abs(readBack - saved) < TailMoved &&
                              Math.Abs(readTwoOn - twoOn) < 0.001f &&
                              twoOn < saved - 0.05f &&
                              !back.Dam.Whole && !back.Reshape && !back.Down &&
                              back.Stamp != null &&
                              back.Stamp.Select(v => Bits(v))
                                  .SequenceEqual(site.Stamp.Select(v => Bits(v))) &&
                              !double.IsNaN(down) && down == downBack &&
                              Math.Abs(LevelNow(back.Dam, down + JoinWait) -
                                       LevelNow(dam, down + JoinWait)) < 0.001f;

                words = FormattableString.Invariant(
                            $"saved falling at {saved:0.000} (2 s on: {twoOn:0.000}); read back {readBack:0.000}, 2 s on {readTwoOn:0.000}, breached ({!back.Dam.Whole}), checked against its saved stamp, not stamped again ({!back.Reshape}); ") +
                        FormattableString.Invariant(
                            $"down to where its gap alone holds it ({gapAlone:0.000}, within 1 cm) at {down:0} s, read back at {downBack:0} s. x50a's way: a line through its gap stays in one water, {cuts} cuts: no record ({(cuts == 0 ? "fails there, as it should" : "found")})");

                // Passing also needs Split to find no cuts.
                return passed && cuts == 0;
            });

            said = words;

            return ok;
        }

        // a look's raster over a dam's frame: its wall standing or none of it
        private static Cofferdams.Raster Over(Dams.Dam dam, bool wall)
        {
            // The raster starts 2 m before the dam's frame and is larger than the frame, so the
            // whole wall fits with room around it.
            Cofferdams.Raster raster = new Cofferdams.Raster
            {
                X0 = dam.BX0 - 2f,
                Z0 = dam.BZ0 - 2f,
                W = dam.BW + 8,
                H = dam.BH + 8
            };
            // Cells run row by row: i % W is the column and i / W the row.
            int cells = raster.W * raster.H;

            raster.Shut = new float[cells];
            raster.Datum = new float[cells];
            raster.Covered = new bool[cells];

            // Each cell is tested at its centre on a 0.5 m step. For i = 0 that is (X0 + 0.25, Z0
            // + 0.25).
            for (int i = 0; i < cells; i++)
            {
                // The 0.5f inside the bracket moves to the cell's centre; the 0.5f factor is the
                // cell size.
                float x = raster.X0 + (i % raster.W + 0.5f) * 0.5f;
                float z = raster.Z0 + (i / raster.W + 0.5f) * 0.5f;

                // With wall false no cell is covered, which gives a look where none of the wall
                // stands. Covered cells get 35, the rest 27, and every datum is 30.5.
                raster.Covered[i] = wall && Dams.WallAt(dam, x, z);
                raster.Shut[i] = raster.Covered[i] ? 35f : 27f;
                raster.Datum[i] = 30.5f;
            }

            return raster;
        }

        // the first look at dams and a ring read back: kept while their walls
        // stand, dropped with their record when none does
        internal static bool KeptDropTest(out string said)
        {
            string words = "";

            bool ok = Isolated(() =>
            {
                // Four sites play four parts: whole, lost, draining (built with both flags true),
                // and stamped this session.
                Site whole = DropBody(false, false);
                Site lost = DropBody(false, false);
                Site draining = DropBody(true, true);
                Site stamped = DropBody(false, false);

                // Clearing FromFile and Unchecked makes this site one stamped this session rather
                // than read back.
                stamped.FromFile = stamped.Unchecked = false;

                // Only the whole dam is looked at with its wall standing; the other three see none
                // of it. Each look is at 1 s.
                Check(whole, Over(whole.Dam, true), 1d);
                Check(lost, Over(lost.Dam, false), 1d);
                Check(draining, Over(draining.Dam, false), 1d);
                Check(stamped, Over(stamped.Dam, false), 1d);

                // A snapshot of Records is taken so the finally block can put it back after Drop
                // changes it.
                List<Dams.Dam> records = Dams.Records.ToList();
                bool dropped;

                // lost is added to sites and Records first, so dropped can show that Drop removes
                // it from both and records its key in GoneAs.
                try
                {
                    sites.Add(lost);
                    Dams.Records.Add(lost.Dam);
                    Drop(lost, "dropped (damtest)");

                    dropped = !sites.Contains(lost) &&
                              !Dams.Records.Contains(lost.Dam) &&
                              Dams.GoneAs.ContainsKey(lost.Dam.Key);
                }
                finally
                {
                    // Records goes back to the snapshot and GoneAs is emptied, even if Drop
                    // throws.
                    Dams.Records.Clear();
                    Dams.Records.AddRange(records);
                    Dams.GoneAs.Clear();
                }

                // The ring's raster is 4 m wider on each side and 16 cells larger than the ring.
                Cofferdams.Enclosure ring = Ring(100d, -1d);
                Cofferdams.Raster standing = new Cofferdams.Raster
                {
                    X0 = ring.X0 - 4f,
                    Z0 = ring.Z0 - 4f,
                    W = ring.W + 16,
                    H = ring.H + 16
                };
                // Starts all false; the loop below marks the ring's cells.
                standing.Covered = new bool[standing.W * standing.H];

                Cofferdams.Raster none = new Cofferdams.Raster
                {
                    X0 = standing.X0,
                    Z0 = standing.Z0,
                    W = standing.W,
                    H = standing.H,
                    Covered = new bool[standing.W * standing.H]
                };

                // Each ring cell's centre, at the 0.5 m step, is mapped through CellAt into the
                // larger raster and marked as covered.
                for (int row = 0; row < ring.H; row++)
                {
                    for (int col = 0; col < ring.W; col++)
                    {
                        if (ring.Ring[row * ring.W + col])
                        {
                            standing.Covered[standing.CellAt(ring.X0 + (col + 0.5f) * 0.5f,
                                                             ring.Z0 + (row + 0.5f) * 0.5f)] = true;
                        }
                    }
                }

                // With its walls covered, the ring must count as standing; with nothing covered,
                // it must not.
                bool kept = Cofferdams.Standing(ring, standing);
                bool gone = !Cofferdams.Standing(ring, none);

                // The whole dam must stay and be stamped again, and the lost one must go. The two
                // with no wall at the look must stay down and keep draining, whether read back or
                // stamped this session.
                bool passed = !whole.Lost && !whole.Down && whole.Reshape && !whole.Unchecked &&
                              lost.Lost && dropped &&
                              !draining.Lost && draining.Down &&
                              !stamped.Lost && stamped.Down &&
                              kept && gone;

                words = FormattableString.Invariant(
                            $"dam 3 read back whole: its wall standing at the first look, kept ({!whole.Lost}, to be stamped again: {whole.Reshape}); none of it standing, lost ({lost.Lost}) and dropped with its record ({dropped}); ") +
                        FormattableString.Invariant(
                            $"read back with none of its wall standing when saved (draining): kept, draining on ({!draining.Lost && draining.Down}); stamped this session, its wall gone: kept, draining as before ({!stamped.Lost && stamped.Down}); ") +
                        FormattableString.Invariant(
                            $"a ring read back closed: its walls standing, kept ({kept}); none standing, dropped ({gone}). x50a: nothing read back, nothing to drop");

                return passed;
            });

            said = words;

            return ok;
        }

        // a world with the kept pools' file alone, an empty dams' file, and a
        // dam whose server block is of a later shape
        internal static bool KeptOldTest(out string said)
        {
            string words = "";

            bool ok = Isolated(() =>
            {
                // The pools' file and the dams' file share one fresh folder.
                string folder = Path.Combine(Path.GetTempPath(),
                                             "dalvavo-damtest-" + Guid.NewGuid().ToString("N"));
                string poolsPath = Path.Combine(folder, "damtest.txt");
                string damsPath = Path.Combine(folder, "damtest.dams.txt");
                // One held pool to read back and compare, and to check that its file stays byte
                // for byte the same.
                KeptPools.Pool pool = KeptPools.SampleFor(KeptPools.Phase.Held, 31.2f, 31.6f);
                string poolsText = KeptPoolsServer.Format(new[] { pool }, "damtest", 77L, 1000d,
                                                          new string[0]);

                FileLines alone;
                List<KeptPools.Pool> poolsBack;
                bool untouched;
                bool emptyRead;
                int left;
                List<Site> read;

                try
                {
                    KeptPoolsServer.WriteFile(poolsPath, poolsText);

                    string at;
                    bool refused;
                    // The dams' file does not exist yet, so this load must return null. refused is
                    // later used by emptyRead.
                    alone = LoadFile(damsPath, 77L, out at, out refused);

                    List<string> others;
                    bool otherRefused;
                    poolsBack = KeptPoolsServer.LoadFile(poolsPath, 77L, out at, out others,
                                                         out otherRefused);

                    // An empty dams' file, written through the same writer, must read back with no
                    // dams and no rings.
                    KeptPoolsServer.WriteFile(damsPath,
                                              Format(new string[0], new string[0], "damtest",
                                                     77L, 1000d, new string[0]));
                    FileLines empty = LoadFile(damsPath, 77L, out at, out otherRefused);

                    emptyRead = empty != null && empty.Dams.Count == 0 &&
                                empty.Coffers.Count == 0 && !refused;

                    // Two dams: one written with a hand-built line whose server block is a
                    // ZPackage holding only 2, and id 5 through DamLine.
                    Site later = Body(-238f, 34.42f, false, 32.5f);
                    Site other = Body(-180f, 34.42f, false, 32.5f);
                    other.Dam.Id = 5;

                    // The block holds only the number 2 and is base64-encoded into the line.
                    ZPackage block = new ZPackage();
                    block.Write(2);

                    // The line is built by hand: 1, the dam's key, the payload, then the block.
                    string laterLine = FormattableString.Invariant(
                        $"1 {later.Dam.Key} {Convert.ToBase64String(Dams.Payload(later.Dam))} {Convert.ToBase64String(block.GetArray())} # a later version's");

                    KeptPoolsServer.WriteFile(damsPath,
                                              Format(new[] { laterLine, DamLine(other) },
                                                     new string[0], "damtest", 77L, 1000d,
                                                     new string[0]));
                    FileLines mixed = LoadFile(damsPath, 77L, out at, out otherRefused);

                    // A null load sets left to -1, which fails the check that left is 1.
                    if (mixed != null)
                    {
                        read = SitesOf(mixed.Dams, 1000d, mixed.Saved, out left);
                    }
                    else
                    {
                        read = new List<Site>();
                        left = -1;
                    }

                    // The pools' file is read again after the dams' file was written three times
                    // beside it.
                    untouched = File.ReadAllText(poolsPath) == poolsText;
                }
                finally
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (IOException)
                    {
                    }
                }

                bool poolSame = poolsBack != null && poolsBack.Count == 1 &&
                                KeptPools.Same(pool, poolsBack[0]);

                // Exactly one dam line must be left out, and the one read must be id 5.
                bool passed = alone == null && poolSame && untouched && emptyRead &&
                              left == 1 && read.Count == 1 && read[0].Dam.Id == 5;

                words = FormattableString.Invariant(
                            $"a world with the kept pools' file alone: no dams' file, nothing read back ({alone == null}: the first look finds a dam standing and takes it as long closed, a ring closed as long drained, as x50a); ") +
                        FormattableString.Invariant(
                            $"its kept pool read back as before ({poolsBack?.Count ?? 0}, the same: {poolSame}), its file byte for byte as it was with the dams' beside it ({untouched}); ") +
                        FormattableString.Invariant(
                            $"a dams' file with nothing in it: none ({emptyRead}); a dam whose server block is a later shape left out ({left}), the other read ({read.Count}, dam {read.FirstOrDefault()?.Dam.Id})");

                return passed;
            });

            said = words;

            return ok;
        }

        // a file read by its own world, refused by another, and put aside on
        // disk rather than written over
        internal static bool KeptWorldTest(out string said)
        {
            string words = "";

            bool ok = Isolated(() =>
            {
                string temp = Path.GetTempPath();
                string prefix = "dalvavo-damtest-";
                Guid id = Guid.NewGuid();
                string folder = Path.Combine(temp, prefix + id.ToString("N"));
                string path = Path.Combine(folder, "damtest.dams.txt");
                // The file is written for world 78, a different world from the 77 used on disk
                // below.
                string text = Format(new[] { DamLine(Body(-238f, 34.42f, false, 32.5f)) },
                                     new[] { CofferLine(Ring(100d, -1d), null) },
                                     "damtest", 78L, 1000d, new string[0]);

                string at;
                bool ownRefused;
                // Its own world reads one dam and one ring without refusing.
                FileLines own = ReadFile(text.Split('\n'), 78L, out at, out ownRefused);

                string why;
                bool otherRefused;
                // Another world is refused, gets the reason in why, and reads no dams or rings.
                FileLines other = ReadFile(text.Split('\n'), 77L, out why, out otherRefused);

                FileLines fromDisk;
                bool diskRefused;
                bool putAside;

                try
                {
                    KeptPoolsServer.WriteFile(path, text);
                    // Loading from disk as world 77 returns null without setting the refusal flag.
                    fromDisk = LoadFile(path, 77L, out at, out diskRefused);
                    // The file must be gone from its name, and exactly one damtest.dams.txt.kept-*
                    // must sit beside it, so it was put aside rather than written over.
                    putAside = !File.Exists(path) &&
                               Directory.GetFiles(folder, "damtest.dams.txt.kept-*").Length == 1;
                }
                finally
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (IOException)
                    {
                    }
                }

                // own and other are used without null checks, so a null from ReadFile would throw
                // here.
                bool passed = !ownRefused && own.Dams.Count == 1 && own.Coffers.Count == 1 &&
                              otherRefused && other.Dams.Count == 0 && other.Coffers.Count == 0 &&
                              fromDisk == null && putAside && !diskRefused;

                words = FormattableString.Invariant(
                            $"read by its own world: {own.Dams.Count} dam and {own.Coffers.Count} ring; by another: refused ({otherRefused}: {why}), nothing read back ({other.Dams.Count + other.Coffers.Count}); ") +
                        FormattableString.Invariant(
                            $"from disk: nothing read back ({fromDisk == null}), the file put aside, not written over ({putAside && !diskRefused}). x50a: no dams' file read");

                return passed;
            });

            said = words;

            return ok;
        }

        // what each step of the work after a look is called
        private static string Named(After after)
        {
            // Maps each named step to its label; any other value, including one not listed here,
            // is called "look".
            switch (after)
            {
            case After.Reshape:
                return "reshape";
            case After.Closed:
                return "closing";
            case After.Reclosed:
                return "closing again by a new wall";
            case After.Rejudge:
                return "re-judge";
            case After.ReadBack:
                return "read-back";
            case After.Breach:
                return "breach";
            case After.Widened:
                return "breach changed";
            case After.Mended:
                return "closed again";
            case After.Join:
                return "hand-over";
            case After.TookOver:
                return "take-over";
            case After.HandBack:
                return "hand-back";
            case After.Transfer:
                return "transfer";
            case After.Ring:
                return "ring";
            default:
                return "look";
            }
        }
    }
}
