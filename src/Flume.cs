/*
 * Answers the flume console verbs: three verbs run checks and report PASS or FAIL with one line
 * per finding, and state writes the server's dam, kept-pool and cofferdam records to a JSON file.
 * Command splits the argument string, dispatches on the first word, and falls back to the usage
 * text. LateJoin builds the package ConfigSync would send a joining client and reads it back
 * through ConfigSync.Read. It then hands each block to a comparer that matches it against the
 * server's live records by key or id. Every check reports through one callback that appends a line
 * and clears a shared pass flag, so one failing line fails the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Flume verbs: the server's state as a file; ConfigSync's round-trips on demand.
    /// </summary>
    static class Flume
    {
        /// <summary>
        /// Returned for an empty or unknown verb. The verb is matched lowercased, while a file
        /// argument keeps its case.
        /// </summary>
        internal const string Usage =
            "flume configsync | flume net | flume latejoin | flume state [file]: " +
            "the late-join check (the package a joining player gets, read back and " +
            "compared), ConfigSync's self-tests (pure: the settings held and given back; " +
            "the package's blocks, older readers, the peers, the hello, unsent keys, " +
            "sizes), the records as a state file";

        internal static string Command(string args)
        {
            // Runs of spaces count as one separator, so a null or blank argument gives an empty
            // argv and an empty verb, which ends at Usage.
            string[] argv = (args ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = argv.Length > 0 ? argv[0].ToLowerInvariant() : "";
            if (verb == "configsync")
            {
                List<string> lines = new List<string>();
                // SelfTest appends its own report lines; the header's verdict comes only from its
                // return value. The net and latejoin branches follow the same pattern.
                bool pass = ConfigSync.SelfTest(lines);
                return "flume configsync: " + (pass ? "PASS" : "FAIL") +
                    "\n" + string.Join("\n", lines);
            }
            if (verb == "net")
            {
                List<string> lines = new List<string>();
                bool pass = ConfigSync.NetTest(lines);
                return "flume net: " + (pass ? "PASS" : "FAIL") +
                    "\n" + string.Join("\n", lines);
            }
            if (verb == "latejoin")
            {
                List<string> lines = new List<string>();
                bool pass = LateJoin(lines);
                return "flume latejoin: " + (pass ? "PASS" : "FAIL") +
                    "\n" + string.Join("\n", lines);
            }
            // Anything other than the four verbs, including no verb at all, gets the usage text
            // and writes no file.
            if (verb != "state")
            {
                return Usage;
            }
            // Only the second word is taken as the path, so a path containing a space is cut
            // there. Without a second word the file goes to BepInEx's config folder.
            string path = argv.Length > 1
                ? argv[1]
                : Path.Combine(Paths.ConfigPath, "Dalvavo-state.json");

            int dams;
            int judged;
            int pools;
            int coffers;
            // NaN for t and no extra writer: from the console the dump is tagged now and carries
            // only the standard blocks.
            WriteState(path, "now", double.NaN, null,
                out dams, out judged, out pools, out coffers);
            return string.Format(
                "flume state: {0} dams ({1} judged), {2} kept pools, {3} cofferdams written to {4}",
                dams, judged, pools, coffers, path);
        }

        /// <summary>
        /// The server's state as JSON: the live dams in key order, each with its fields
        /// (levels read at the clock's "now", the crest, the runs, the gap, the hole and
        /// the gates' openings; a pool's figures where the dam holds one), then the kept
        /// pools and the cofferdams the same way. "tag" names which command wrote
        /// this; "more" writes any further fields inside the top object before it closes.
        /// </summary>
        internal static void WriteState(string path, string tag, double t,
            Action<SceneDump.Json> more, out int dams, out int judged, out int pools, out int coffers)
        {
            // The clock is read once, so every stored volume, level, flow and gate opening in the
            // file is taken at the same instant.
            double now = HydrologyClock.Now;
            // Overwrites any existing file, in UTF-8 without a byte-order mark.
            using (StreamWriter w = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                // The header carries the caller's t, the hydrology clock and the network time. The
                // network time is NaN when there is no ZNet instance.
                SceneDump.Json j = new SceneDump.Json(w)
                    .Obj().Pair("format", "dalvavo-state/1").Pair("tag", tag)
                    .Pair("t", t, 3).Pair("clock", now, 3)
                    .Pair("net", ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN, 3);
                // Sorted by key so two dumps of the same world list dams in the same order and can
                // be compared line by line.
                Dams.Dam[] allDams = Dams.Live.Where(d => d != null).OrderBy(d => d.Key.Value).ToArray();
                dams = allDams.Length;
                judged = allDams.Count(d => d.State == Dams.Verdict.Judged);
                j.Key("dams").Arr();
                foreach (Dams.Dam d in allDams)
                {
                    // The level at the clock comes from the stored volume run through the pool's
                    // level curve; it is NaN for a dam that holds no pool.
                    float levelNow = d.Holds && d.Pool != null
                        ? d.Pool.Curve.LevelOf(Dams.Stored(d, now))
                        : float.NaN;
                    j.Obj()
                        .Pair("key", d.Key.ToString()).Pair("wall", d.WallOrKey.ToString()).Pair("id", d.Id)
                        .Pair("state", d.State.ToString()).Pair("whole", d.Whole)
                        .Pair("spilling", d.Spilling).Pair("holds", d.Holds).Pair("found", d.Found);
                    // The cut position as an [x, z] pair to two decimals.
                    j.Key("cut").Nums(new[] { d.X, d.Z }, 2);
                    j.Pair("level", d.Level, 3).Pair("levelNow", levelNow, 3)
                        .Pair("natural", d.Natural, 3)
                        .Pair("brokenAt", d.BrokenAt, 2).Pair("sealedAt", d.SealedAt, 2);
                    j.Key("crest").Nums(d.RunLevel, 3);
                    j.Key("gap").Obj().Pair("width", d.Gap, 2).Pair("sill", d.Sill, 3)
                        .Pair("x", d.GapX, 2).Pair("z", d.GapZ, 2).EndObj();
                    j.Key("hole").Obj().Pair("width", d.HoleWidth, 2).Pair("sill", d.HoleSill, 3)
                        .Pair("x", d.HoleX, 2).Pair("z", d.HoleZ, 2).EndObj();
                    // Counts only the set cells of the wall mask, not its length. A missing mask
                    // or a missing gate list counts as zero.
                    j.Pair("wallCells", d.Wall == null ? 0 : d.Wall.Count(c => c))
                        .Pair("gates", d.Gates == null ? 0 : d.Gates.Length);
                    // Only dams that hold water get the pool figures: the volume stored now, the
                    // steady volume and its level, inflow, outflow now with OutNow's last flag off
                    // (out) and on (outReach), and the area at the current volume.
                    if (d.Holds)
                    {
                        float stored = Dams.Stored(d, now);
                        j.Pair("h0", d.Pool.Curve.H0, 3)
                            .Pair("top", d.Pool.Top, 3).Pair("stored", stored, 1)
                            .Pair("steady", d.Pool.Curve.LevelOf(Dams.Steady(d)), 3)
                            .Pair("steadyStored", Dams.Steady(d), 1)
                            .Pair("in", Dams.InflowOf(d), 3)
                            .Pair("out", Dams.OutNow(d, stored, now, false), 3)
                            .Pair("outReach", Dams.OutNow(d, stored, now, true), 3)
                            .Pair("area", d.Pool.Curve.AreaOf(stored), 1);
                    }
                    // A missing run-width array is written as an empty list, so the key is present
                    // on every dam object.
                    j.Key("runWidths").Nums(d.RunWidth ?? new float[0], 2);
                    // Two arrays in the same gate order. gateOpen holds what OpeningAt gives for
                    // the clock, and gateTo holds each gate's Opening field.
                    j.Key("gateOpen").Nums(d.GateControls.Select(g => g.OpeningAt(now)).ToArray(), 3);
                    j.Key("gateTo").Nums(d.GateControls.Select(g => g.Opening).ToArray(), 3);
                    j.Pair("wayRound", d.WayRound, 3).EndObj();
                }
                j.EndArr();
                // Kept pools are sorted by key, like the dams.
                KeptPools.Pool[] allPools = KeptPools.Live.Where(p => p != null).OrderBy(p => p.Key.Value)
                    .ToArray();
                pools = allPools.Length;
                j.Key("pools").Arr();
                foreach (KeptPools.Pool p in allPools)
                {
                    float levelNow = float.NaN;
                    // If a pool's level can't be computed, the exception is swallowed and the pool
                    // is still written, with NaN as its level, instead of the whole dump failing.
                    try { levelNow = KeptPools.LevelNow(p, now); }
                    catch (Exception) { }
                    j.Obj()
                        .Pair("key", p.Key.ToString()).Pair("id", p.Id).Pair("state", p.State.ToString())
                        .Pair("level", levelNow, 3).Pair("rim", p.Rim, 3).Pair("bed", p.Bed, 3)
                        .Pair("area", p.Area, 1)
                        .Pair("capped", p.Capped).Pair("dammed", p.Dammed);
                    j.Key("mid").Nums(new[] { p.MidX, p.MidZ }, 2);
                    j.Key("gap").Obj().Pair("width", p.Gap, 2).Pair("sill", p.Sill, 3)
                        .Pair("x", p.GapX, 2).Pair("z", p.GapZ, 2).EndObj();
                    j.EndObj();
                }
                j.EndArr();
                // Cofferdams are written by id.
                Cofferdams.Enclosure[] allCoffers = Cofferdams.Live.Where(e => e != null)
                    .OrderBy(e => e.Id).ToArray();
                coffers = allCoffers.Length;
                j.Key("cofferdams").Arr();
                foreach (Cofferdams.Enclosure e in allCoffers)
                {
                    bool full;
                    // Deficit also reports through full whether the enclosure is full. The written
                    // level is the usual level less the deficit; for example, usual 30.5 and
                    // deficit 0.25 give level 30.25.
                    float deficit = Cofferdams.Deficit(e, now, out full);
                    j.Obj()
                        .Pair("id", e.Id).Pair("sealed", e.Sealed).Pair("found", e.Found)
                        .Key("mid").Nums(new[] { e.MidX, e.MidZ }, 2);
                    j.Pair("area", e.Area, 1).Pair("bed", e.Bed, 3)
                        .Pair("crest", e.Crest, 3).Pair("usual", e.Usual, 3).Pair("high", e.High, 3)
                        .Pair("sealedAt", e.SealedAt, 2).Pair("brokenAt", e.BrokenAt, 2)
                        .Pair("start", e.Start, 3).Pair("rate", e.Rate, 5)
                        .Pair("from", e.From, 3).Pair("fill", e.Fill, 3).Pair("pond", e.Pond, 3);
                    j.Key("gap").Obj().Pair("width", e.Gap, 2).Pair("sill", e.Sill, 3)
                        .Pair("x", e.GapX, 2).Pair("z", e.GapZ, 2).EndObj();
                    j.Pair("deficit", deficit, 3).Pair("full", full)
                        .Pair("level", e.Usual - deficit, 3).EndObj();
                }
                j.EndArr();
                // The caller's extra fields go inside the top object, after the three arrays and
                // before it closes.
                more?.Invoke(j);
                j.EndObj();
            }
        }

        /// <summary>
        /// True on exact equality, on two NaNs, or within tol. Two NaNs pass, so a field unset on
        /// both sides matches. One NaN against a number fails, because the difference is NaN and
        /// the comparison is false. For example, 1.000 against 1.008 passes at tol 0.01 and fails
        /// at 0.001. Equal infinities pass through the first test.
        /// </summary>
        private static bool Same(float a, float b, float tol)
        {
            return a == b || float.IsNaN(a) && float.IsNaN(b) || Math.Abs(a - b) <= tol;
        }

        /// <summary>
        /// The late-join check: build the package ConfigSync sends a joining client
        /// (the settings, the weather, the test rain, the cofferdams, the water, the
        /// barriers), read it back the way a client does at the handshake, and compare
        /// against what the server says it holds. Spawns nothing, touches no live object's state.
        /// </summary>
        internal static bool LateJoin(List<string> lines)
        {
            // F clears this on any failing line and nothing sets it back, so the result is the AND
            // of every check.
            bool pass = true;
            // Every check reports through F, which adds one indented PASS or FAIL line and updates
            // the flag.
            void F(bool ok, string text) { pass &= ok; lines.Add("  " + (ok ? "PASS" : "FAIL") + "  " + text); }
            ZPackage pkg;
            // Rebuilt from its byte array, so the read starts at the beginning, as a client's
            // would.
            try { pkg = new ZPackage(ConfigSync.Package(true).GetArray()); }
            catch (Exception e)
            {
                // Without a package nothing else can be checked, so the run stops with this one
                // failure.
                F(false, "the package couldn't be built (" + e.GetBaseException().Message + ")");
                return false;
            }
            // Read once, so both sides of every level comparison below use the same clock.
            double now = HydrologyClock.Now;
            // The total length is taken before reading, so check (f) can confirm the reader
            // consumed exactly every byte.
            int byteSize = pkg.Size();
            ConfigSync.Word w;
            // A read failure stops the run, since no later block would be reached.
            try { w = ConfigSync.Read(pkg); }
            catch (Exception e)
            {
                F(false, "(a) settings: couldn't be read (" + e.GetBaseException().Message + ")");
                return false;
            }

            // Each shared setting as (section, key, value), as the server holds it.
            List<(string, string, string)> pairs = ConfigSync.SharedPairs();
            // Names the settings that are missing from the read package or were read with a
            // different string. At most six are named.
            string wrong = string.Join(", ", pairs
                .Where(s => !w.Settings.TryGetValue(new ConfigDefinition(s.Item1, s.Item2), out string v)
                    || v != s.Item3)
                .Select(s => "[" + s.Item1 + "] " + s.Item2).Take(6));
            // The counts must also match, so an extra setting in the package fails even when every
            // server value is found.
            F(w.Settings.Count == pairs.Count && wrong.Length == 0,
                string.Format("(a) settings: {0} of the server's {1} shared values, each as the server has it",
                    w.Settings.Count, pairs.Count) + (wrong.Length > 0 ? "; DIFFER: " + wrong : ""));
            // Requires envelope shape 1, the exact version string in the condition, and no broken
            // or skipped blocks. Only broken blocks are listed in the text, so a skipped block
            // fails without being named.
            F(w.Shape == 1
                && w.Version == "0.1.6" && w.Broken.Count == 0 && w.Skipped.Count == 0,
                string.Format("(a) the blocks: envelopes shape {0}, {1}; the server's version {2}",
                    w.Shape, string.Join(", ", w.Tags), w.Version ?? "MISSING")
                + (w.Broken.Count > 0 ? "; UNREADABLE: " + string.Join(", ", w.Broken) : ""));
            // The weather signature must equal Rain.Signature() exactly; a missing signature
            // prints a length of -1.
            F(w.Weather != null && w.Weather == Rain.Signature(),
                string.Format("(b) weather: the signature is the server's ({0} chars)",
                    w.Weather?.Length ?? -1));
            // Test rain must be on, and its range and pulse must match TestRain's exactly.
            F(w.Rain && w.RainFrom == TestRain.From && w.RainTo == TestRain.To
                && w.RainPulse == TestRain.Pulse,
                string.Format("(b) test rain: from {0} to {1}, pulse {2:0.##}: the server's",
                    w.RainFrom, w.RainTo, w.RainPulse));

            List<Cofferdams.Enclosure> coffers = w.Coffers;
            // A missing cofferdam block or water block ends the run, because the comparisons below
            // need both.
            if (coffers == null)
            {
                F(false, "(c) cofferdams: the block didn't read");
                return false;
            }
            if (w.Water == null)
            {
                F(false, "(d) water block: couldn't be read");
                return false;
            }
            // Flattened to (kind, key, id, payload) tuples. Kind 1 entries go to the dam comparer
            // and kind 10 entries to the pool comparer; any other kind is not compared.
            List<(byte, WaterKey, int, byte[])> water = w.Water
                .Select(e => (e.Kind, e.Key, e.Id, e.Payload)).ToList();
            // -1 marks a missing barrier block, which fails check (e).
            int barriers = w.Barriers?.Length ?? -1;
            // Reading has already finished, so the position is final. A position short of the size
            // means trailing bytes that no block consumed.
            F(pkg.GetPos() == byteSize,
                string.Format("(f) the whole package read, to its last byte ({0} of {1})",
                    pkg.GetPos(), byteSize));

            // Cofferdams, dams and kept pools against the server's records.
            CompareCofferdams(coffers, F);
            CompareDams(water.Where(e => e.Item1 == 1).ToList(), now, F);
            ComparePools(water.Where(e => e.Item1 == 10).ToList(), now, F);
            F(barriers >= 0,
                string.Format("(e) log drive: {0} barriers, the block reads to its end", barriers));
            return pass;
        }

        /// <summary>
        /// Matches each enclosure the server sends, by id, against the one read back. The server's
        /// list comes from Cofferdams' non-public Sent method through reflection. If that call
        /// throws, every non-null live enclosure is used instead, and the line says so.
        /// </summary>
        private static void CompareCofferdams(List<Cofferdams.Enclosure> got, Action<bool, string> line)
        {
            List<Cofferdams.Enclosure> sent;
            string basis = "";
            try
            {
                sent = (List<Cofferdams.Enclosure>)typeof(Cofferdams)
                    .GetMethod("Sent", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            }
            catch (Exception) { sent = Cofferdams.Live.Where(e => e != null).ToList(); basis = " (the server's every live one: Sent() couldn't be called)"; }
            List<string> wrong = new List<string>();
            // A count mismatch is reported on its own. Read enclosures whose id the server doesn't
            // send are counted but never named, because the loop walks only the sent list.
            if (got.Count != sent.Count)
            {
                wrong.Add(string.Format("{0} read, the server sends {1}", got.Count, sent.Count));
            }
            foreach (Cofferdams.Enclosure s in sent)
            {
                Cofferdams.Enclosure g = got.FirstOrDefault(e => e.Id == s.Id);
                if (g == null)
                {
                    wrong.Add(string.Format("cofferdam {0} not in the package", s.Id));
                    continue;
                }
                List<string> bad = new List<string>();
                // Area is allowed 0.01 and the heights 0.001.
                if (!Same(g.Area, s.Area, 0.01f) || !Same(g.Bed, s.Bed, 0.001f)
                    || !Same(g.Crest, s.Crest, 0.001f) || !Same(g.Usual, s.Usual, 0.001f)
                    || !Same(g.High, s.High, 0.001f))
                {
                    bad.Add("shape");
                }
                // The seal and break times are compared exactly, with no tolerance.
                if (g.Sealed != s.Sealed || g.Found != s.Found
                    || g.SealedAt != s.SealedAt || g.BrokenAt != s.BrokenAt)
                {
                    bad.Add(string.Format("state (sealed {0}/{1}, found {2}/{3})",
                        g.Sealed, s.Sealed, g.Found, s.Found));
                }
                // Rate is held to 1e-6, and the other drain, gap and fill fields to 0.001.
                if (!Same(g.Start, s.Start, 0.001f) || !Same(g.Rate, s.Rate, 1e-6f)
                    || !Same(g.From, s.From, 0.001f) || !Same(g.Gap, s.Gap, 0.001f)
                    || !Same(g.Sill, s.Sill, 0.001f) || !Same(g.Fill, s.Fill, 0.001f)
                    || !Same(g.Pond, s.Pond, 0.001f))
                {
                    bad.Add("drain, gap or fill");
                }
                // Grid size, origin and the inside mask must match exactly; a missing mask on the
                // read side fails.
                if (g.W != s.W || g.H != s.H || g.X0 != s.X0 || g.Z0 != s.Z0
                    || g.Inside == null || !g.Inside.SequenceEqual(s.Inside))
                {
                    bad.Add("cells");
                }
                if (bad.Count > 0) wrong.Add(string.Format("cofferdam {0}: {1} differ", s.Id, string.Join(", ", bad)));
            }
            line(wrong.Count == 0, string.Format("(c) cofferdams: {0} read, each as the server has it (shape, state, gap, fill, every cell){1}", got.Count, basis) + (wrong.Count > 0 ? "; " + string.Join("; ", wrong) : ""));
        }

        /// <summary>
        /// Parses each kind 1 payload with Dams.Parse, with both flags false, and compares it with
        /// the live dam of the same key. Afterwards it reports live dams that have no entry in the
        /// package.
        /// </summary>
        private static void CompareDams(List<(byte, WaterKey, int, byte[])> entries, double now, Action<bool, string> line)
        {
            List<string> wrong = new List<string>();
            // Grouped so duplicate keys don't make ToDictionary throw; the first dam for each key
            // is the one compared.
            Dictionary<long, Dams.Dam> sent = Dams.Live.Where(d => d != null)
                .GroupBy(d => d.Key.Value).ToDictionary(g => g.Key, g => g.First());
            int read = 0;
            int same = 0;
            foreach ((byte, WaterKey, int, byte[]) e in entries)
            {
                Dams.Dam g;
                // A parse that throws is reported and skipped, so one bad entry doesn't stop the
                // rest.
                try { g = Dams.Parse(e.Item2, e.Item3, e.Item4, false, false); }
                catch (Exception ex) { wrong.Add(string.Format("dam {0}: didn't read ({1})", e.Item3, ex.GetBaseException().Message)); continue; }
                if (g == null || !sent.TryGetValue(e.Item2.Value, out Dams.Dam s))
                {
                    wrong.Add(string.Format("dam {0} ({1}): {2}", e.Item3, e.Item2, g == null ? "didn't read" : "not one the server holds"));
                    continue;
                }
                read++;
                List<string> bad = new List<string>();
                if (g.Id != s.Id || g.WallOrKey.Value != s.WallOrKey.Value)
                {
                    bad.Add("identity");
                }
                if (!Same(g.X, s.X, 0.01f) || !Same(g.Z, s.Z, 0.01f)
                    || g.State != s.State || g.Whole != s.Whole
                    || !Same(g.Gap, s.Gap, 0.01f) || !Same(g.Sill, s.Sill, 0.001f))
                {
                    bad.Add(string.Format("state or gap (state {0}/{1}, whole {2}/{3})",
                        g.State, s.State, g.Whole, s.Whole));
                }
                // The wall masks must be both missing or both present. When present, every cell
                // and the grid origin must match.
                if ((g.Wall == null) != (s.Wall == null)
                    || (g.Wall != null && (!g.Wall.SequenceEqual(s.Wall)
                        || g.BX0 != s.BX0 || g.BZ0 != s.BZ0)))
                {
                    bad.Add("wall cells");
                }
                if ((g.RunLevel == null) != (s.RunLevel == null)
                    || (g.RunLevel != null && !g.RunLevel.SequenceEqual(s.RunLevel)))
                {
                    bad.Add("crest");
                }
                // Levels are compared at the shared clock to within 0.01, and T and V must match
                // exactly. A pool on only one side is reported as pool.
                if (g.Pool != null && s.Pool != null)
                {
                    float a = g.Pool.Curve.LevelOf(Dams.Stored(g, now));
                    float b = s.Pool.Curve.LevelOf(Dams.Stored(s, now));
                    if (!Same(a, b, 0.01f) || g.Pool.T != s.Pool.T || g.Pool.V != s.Pool.V)
                    {
                        bad.Add(string.Format("water (level at the clock {0:0.000} against {1:0.000})", a, b));
                    }
                }
                else if ((g.Pool == null) != (s.Pool == null))
                {
                    bad.Add("pool");
                }
                // Re-encoding the parsed dam and matching the sent bytes only adds to the count in
                // the report; a mismatch never fails the check.
                if (Dams.Payload(g).SequenceEqual(e.Item4))
                {
                    same++;
                }
                if (bad.Count > 0) wrong.Add(string.Format("dam {0}: {1} differ", s.Id, string.Join(", ", bad)));
            }
            // Server dams whose key appears in no entry. Each dam scans every entry.
            foreach (Dams.Dam s in sent.Values.Where(d => !entries.Any(e => e.Item2.Value == d.Key.Value)))
            {
                wrong.Add(string.Format("dam {0} ({1}) isn't in the package", s.Id, s.Key));
            }
            line(wrong.Count == 0, string.Format("(d) dams: {0} of the server's {1} read, each as the server has it (identity, state, gap, every wall cell, crest, its water at the clock; {2} of them written again byte for byte, which isn't judged)", read, sent.Count, same) + (wrong.Count > 0 ? "; " + string.Join("; ", wrong) : ""));
        }

        /// <summary>
        /// Same scheme as CompareDams for kind 10 entries, with KeptPools.Parse and a first-per-key
        /// map of the live pools.
        /// </summary>
        private static void ComparePools(List<(byte, WaterKey, int, byte[])> entries, double now, Action<bool, string> line)
        {
            List<string> wrong = new List<string>();
            Dictionary<long, KeptPools.Pool> sent = KeptPools.Live.Where(p => p != null)
                .GroupBy(p => p.Key.Value).ToDictionary(g => g.Key, g => g.First());
            int read = 0;
            foreach ((byte, WaterKey, int, byte[]) e in entries)
            {
                KeptPools.Pool g;
                try { g = KeptPools.Parse(e.Item2, e.Item3, e.Item4); }
                catch (Exception ex) { wrong.Add(string.Format("pool {0}: didn't read ({1})", e.Item3, ex.GetBaseException().Message)); continue; }
                if (g == null || !sent.TryGetValue(e.Item2.Value, out KeptPools.Pool s))
                {
                    wrong.Add(string.Format("pool {0} ({1}): {2}", e.Item3, e.Item2, g == null ? "didn't read" : "not one the server holds"));
                    continue;
                }
                read++;
                // KeptPools.Same decides whether the fields agree. The level at the clock is
                // compared, to within 0.01, only when the fields agree, so each pool reports at
                // most one of the two mismatches.
                if (!KeptPools.Same(g, s))
                {
                    wrong.Add(string.Format("pool {0}: differs from the server's record", s.Id));
                }
                else if (!Same(KeptPools.LevelNow(g, now), KeptPools.LevelNow(s, now), 0.01f))
                {
                    wrong.Add(string.Format("pool {0}: its level at the clock differs", s.Id));
                }
            }
            // Live pools whose key appears in no entry are reported as missing from the package.
            foreach (KeptPools.Pool s in sent.Values.Where(p => !entries.Any(e => e.Item2.Value == p.Key.Value)))
            {
                wrong.Add(string.Format("pool {0} ({1}) isn't in the package", s.Id, s.Key));
            }
            line(wrong.Count == 0, string.Format("(d) kept pools: {0} of the server's {1} read, each as the server has it (every field, its level at the clock)", read, sent.Count) + (wrong.Count > 0 ? "; " + string.Join("; ", wrong) : ""));
        }
    }
}
