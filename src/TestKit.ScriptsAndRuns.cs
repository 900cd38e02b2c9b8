/*
 * Turns a scenario name into a checked script and drives a scenario run from start to end. The
 * name is looked up as a text file in the scripts folder, then as a built-in, then as a generated
 * fuzz or mutation case, and Parse reads it into settings and steps, refusing the whole script at
 * the first bad line. Begin makes the run's folder, its scenario.txt and its events.jsonl writer
 * (appending to both on a resume), makes the run the shared `running` one and starts its steps.
 * Frames is the per-frame loop: it books heard status lines, polls checks, assertions and the
 * ledger, and takes gzipped dumps on a gap that narrows to the full rate while something changes.
 * Frames' finally calls Ended, which the Closed flag lets act only once: it books the findings,
 * clears what the run built, closes the event book and releases `running`, which LabEye,
 * LabWaterFailed and ScenarioTick read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dalvavo
{
    // The scenario kit: a run is a short script of steps (a text file in the
    // scripts folder, a built-in one or a generated fuzz case). While it runs it
    // writes one dump a frame, every few seconds, next to an event book and what
    // it has found, and when it is over it clears what it built.
    internal static partial class TestKit
    {
        // A script by name: a file in the scripts folder first, then a built-in one, then a fuzz case.
        private static Script Load(string name, out string why)
        {
            // Each branch fills text and source for the common parse at the end, except the plain
            // fuzz branch, which returns on its own because it sets fuzz fields on the parsed
            // script.
            string text, source;
            var path = Path.Combine(ScriptFolder, name + ".txt");
            // A name holding a character that can't be in a file name skips the file lookup and
            // goes on to the built-ins and the fuzz forms.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(path))
            {
                text = File.ReadAllText(path);
                source = path;
            }
            else if (Builtins.TryGetValue(name, out text))
            {
                source = "built in";
            }
            else
            {
                // "fuzz-mut-7-3" splits into four parts and "fuzz-7-3" into three; a negative
                // seed's minus sign splits off too, so "fuzz--5-2" gives an empty part that won't
                // parse and matches neither form.
                var parts = name.Split('-');
                if (name.StartsWith("fuzz-mut-", StringComparison.OrdinalIgnoreCase) && parts.Length == 4
                    && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mutSeed)
                    && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mutCase) && mutCase >= 0)
                {
                    // The mutated text goes through the common parse below like a file's, with no
                    // fuzz seed, case or height set on it.
                    text = MutText(mutSeed, mutCase);
                    source = "fuzz-mut";
                }
                else if (name.StartsWith("fuzz-", StringComparison.OrdinalIgnoreCase) && parts.Length == 3
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed)
                    && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var fuzzCase) && fuzzCase >= 0)
                {
                    // FuzzText also gives back a height, kept on the script with the seed and case
                    // when the text parses.
                    var fuzz = Parse(name, FuzzText(seed, fuzzCase, out var height), out why);
                    if (fuzz != null)
                    {
                        fuzz.Source = "fuzz";
                        fuzz.FuzzSeed = seed;
                        fuzz.FuzzCase = fuzzCase;
                        fuzz.FuzzHeight = height;
                    }
                    return fuzz;
                }
                else
                {
                    // The refusal lists every built-in name and both fuzz forms, so a mistyped
                    // name shows what would have been accepted.
                    why = "no such scenario (built in: " + string.Join(", ", Builtins.Keys) + "; fuzz-<seed>-<case>; fuzz-mut-<seed>-<case>; or a file "
                        + name + ".txt in " + ScriptFolder + ")";
                    return null;
                }
            }
            // The file, built-in and mutation texts all end here; a null script leaves why set by
            // Parse.
            var script = Parse(name, text, out why);
            if (script != null) script.Source = source;
            return script;
        }

        // A script's lines into steps; the first line that doesn't read says why and nothing runs.
        private static Script Parse(string name, string text, out string why)
        {
            why = null;
            var inv = CultureInfo.InvariantCulture;
            var script = new Script { Name = name, Text = text };
            // Names of walls seen so far, matched without case, so later lines can only refer to a
            // wall made on an earlier line, and "A" and "a" count as the same name.
            var built = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // the names built so far
            // Carriage returns are dropped so a file saved with CRLF line ends splits the same way
            // as one with LF.
            var lines = text.Replace("\r", "").Split('\n');
            for (var n = 0; n < lines.Length; n++)
            {
                var line = lines[n];
                // A '#' starts a comment that runs to the line's end; there's no escape, so a '#'
                // anywhere cuts the line there.
                var hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Only the verb is lowered; names keep their case in the step's words and rely on
                // the set's comparer for matching.
                var verb = words[0].ToLowerInvariant();
                var rest = words.Skip(1).ToArray();

                // a number at i, or nothing there when it isn't needed
                bool Number(int i, bool need) { return i >= rest.Length ? !need : float.TryParse(rest[i], NumberStyles.Float, inv, out _); }
                string Word(int i) { return i < rest.Length ? rest[i].ToLowerInvariant() : null; }

                // Stays null while the line reads; any case that sets it ends the parse with that
                // text as the reason.
                string bad = null;
                switch (verb)
                {
                    case "place":
                        // Words after Z aren't checked.
                        if (!Number(0, true) || !Number(1, true)) { bad = "place X Z"; break; }
                        script.X = float.Parse(rest[0], inv);
                        script.Z = float.Parse(rest[1], inv);
                        break;
                    case "every":
                    case "radius":
                        // One number is needed; a second word is allowed only for "every", and
                        // only as exactly "weighted": "every 2 weighted" passes, "every 2 x" and
                        // "radius 8 x" fail.
                        if (!Number(0, true) || rest.Length > 1 && (verb == "radius" || rest.Length > 2 || Word(1) != "weighted"))
                        {
                            bad = verb == "every" ? "every S [weighted]" : "radius R";
                            break;
                        }
                        if (verb == "every")
                        {
                            // "every 0.1" becomes 0.25 and "every 90" becomes 60; the plain form
                            // without "weighted" sets EveryForced.
                            script.Every = Mathf.Clamp(float.Parse(rest[0], inv), 0.25f, 60f);
                            script.EveryForced = rest.Length == 1;
                            break;
                        }
                        // "radius 200" becomes 128 and "radius 1" becomes 4.
                        script.Radius = Mathf.Clamp(float.Parse(rest[0], inv), 4f, 128f);
                        break;
                    case "clock":
                        if (rest.Length != 1 || Word(0) != "run" && Word(0) != "still") { bad = "clock run|still"; break; }
                        script.Clock = Word(0) == "run";
                        break;
                    case "water":
                        if (rest.Length != 1 || Word(0) != "game" && Word(0) != "server") { bad = "water game|server"; break; }
                        script.Water = Word(0) == "game";
                        break;
                    case "dam":
                    case "ring":
                        // A ring needs NAME and HALF, a dam only NAME; the later numbers are
                        // optional, and words after the fourth aren't checked.
                        if (rest.Length < (verb == "ring" ? 2 : 1) || !Number(1, verb == "ring") || !Number(2, false) || !Number(3, false))
                            bad = verb == "dam" ? "dam NAME [DOWN] [HEIGHT]" : "ring NAME HALF [DOWN] [HEIGHT]";
                        else if (!built.Add(rest[0]) || rest[0].Equals("ring", StringComparison.OrdinalIgnoreCase))
                            bad = "'" + rest[0] + "' is built already (or is the word ring)";
                        break;
                    case "corner":
                    case "end":
                        // The side word is required and the number optional, with at most three
                        // words in all.
                        if (rest.Length < 2 || Word(1) != "left" && Word(1) != "right" || !Number(2, false) || rest.Length > 3)
                            bad = verb + " NAME left|right" + (verb == "corner" ? " [COURSES]" : " [WIDTH]");
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "dig":
                        // NAME with up to four optional numbers.
                        if (rest.Length < 1 || rest.Length > 5 || !Number(1, false) || !Number(2, false) || !Number(3, false) || !Number(4, false))
                            bad = "dig NAME [ALONG] [UP] [DEPTH] [RADIUS]";
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "thick":
                    case "step":
                        // "thick" takes exactly NAME N, "step" may add a DROP; the number check on
                        // DROP runs before its Parse, so Parse can't throw, and the !(x > 0) form
                        // turns away zero, negatives and NaN alike.
                        if (rest.Length < 2 || rest.Length > (verb == "thick" ? 2 : 3) || !Number(1, true) || !Number(2, false)
                            || rest.Length > 2 && !(float.Parse(rest[2], inv) > 0f))
                        {
                            bad = verb == "thick" ? "thick NAME N" : "step NAME N [DROP]";
                            break;
                        }
                        var rows = float.Parse(rest[1], inv);
                        // N must be whole and 2 to 10: "thick A 3.5" and "thick A 1" are refused,
                        // and NaN fails the whole-number test since NaN never equals itself.
                        if (rows != Math.Floor(rows) || rows < 2f || rows > 10f)
                            bad = string.Format("{0} NAME N: N is a whole number of rows, 2 to {1} (the wall's own is the first)", verb, 10);
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "fill":
                        if (rest.Length < 1 || rest.Length > 2 || !Number(1, false))
                            bad = "fill NAME [S]";
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "raise":
                    case "breach":
                    case "remove":
                    case "follow":
                    case "hole":
                    case "rebuild":
                        // NAME plus up to two optional numbers; words after the third aren't
                        // checked.
                        if (rest.Length < 1 || !Number(1, false) || !Number(2, false))
                            bad = verb + " NAME" + (verb == "raise" ? " [COURSES]" : verb == "breach" ? " [WIDTH] [AT]" : verb == "follow" ? " [PACE] [REACH]" : "");
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "wait":
                        if (!Number(0, true)) bad = "wait S";
                        break;
                    case "until":
                        var walls = new[] { "holds", "spills", "breached", "gone" };
                        var rings = new[] { "closed", "open", "gone" };
                        var isRing = rest.Length > 0 && rest[0].Equals("ring", StringComparison.OrdinalIgnoreCase);
                        // For "until ring" the state comes from the ring list and no built name is
                        // needed; for a wall the state comes from the wall list, and the seconds
                        // are optional.
                        if (rest.Length < 2 || !Number(2, false) || !(isRing ? rings : walls).Contains(rest[1].ToLowerInvariant()))
                            bad = "until NAME holds|spills|breached|gone [S], or until ring closed|open|gone [S]";
                        else if (!isRing && !built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "checkpoint":
                        // The word may be missing, "fresh" or "late", and each form is allowed
                        // once: an earlier checkpoint's word (null when bare) is compared with
                        // this one's, so two bare checkpoints clash too.
                        if (rest.Length > 1 || rest.Length == 1 && Word(0) != "fresh" && Word(0) != "late"
                            || script.Steps.Any(s => s.Verb == "checkpoint" && (s.Words.Length == 1 ? s.Words[0].ToLowerInvariant() : null) == Word(0)))
                            bad = "checkpoint [fresh|late] (each once: a restart, a fresh look)";
                        break;
                    case "ledger":
                        // Takes no words and only sets a flag; it becomes no step.
                        if (rest.Length != 0) { bad = "ledger"; break; }
                        script.Ledger = true;
                        break;
                    case "settle":
                        if (rest.Length > 1 || !Number(0, false)) bad = "settle [S]";
                        break;
                    case "gate":
                    case "pool":
                        if (rest.Length != 1)
                            bad = verb + " NAME";
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "open":
                        // F must be 0 to 1 inclusive; the negated comparisons also turn away NaN.
                        if (rest.Length != 2 || !Number(1, true) || !(float.Parse(rest[1], inv) >= 0f) || !(float.Parse(rest[1], inv) <= 1f))
                            bad = "open NAME F (0 to 1)";
                        else if (!built.Contains(rest[0]))
                            bad = "'" + rest[0] + "' isn't built before this line";
                        break;
                    case "latejoin":
                        if (rest.Length != 0) bad = "latejoin";
                        break;
                    case "repair":
                    case "twin":
                        // The second name must already be built and the first must be new, so
                        // "twin B A" makes B from A.
                        if (rest.Length != 2)
                            bad = verb + " NAME2 NAME";
                        else if (!built.Contains(rest[1]))
                            bad = "'" + rest[1] + "' isn't built before this line";
                        else if (!built.Add(rest[0]) || rest[0].Equals("ring", StringComparison.OrdinalIgnoreCase))
                            bad = "'" + rest[0] + "' is built already (or is the word ring)";
                        break;
                    case "audit":
                        // "audit one NAME [S]" needs a built NAME; "audit none [S]" takes at most
                        // one number.
                        var fits = Word(0) == "one"
                            ? rest.Length >= 2 && rest.Length <= 3 && Number(2, false) && built.Contains(rest[1])
                            : Word(0) == "none" && rest.Length <= 2 && Number(1, false);
                        if (!fits) bad = "audit one NAME [S] | audit none [S] (NAME built before this line)";
                        break;
                    case "check":
                    // These take any words, unchecked.
                    case "mark":
                        break;
                    default:
                        bad = "'" + verb + "' isn't a step";
                        break;
                }
                if (bad != null)
                {
                    // The reason gives the 1-based line and the line as written, comment included,
                    // trimmed.
                    why = FormattableString.Invariant($"line {n + 1} ({lines[n].Trim()}): {bad}");
                    return null;
                }
                // the settings lines set the run up; the rest are its steps, a fill waiting until the wall spills
                if (verb == "place" || verb == "every" || verb == "radius" || verb == "clock" || verb == "water" || verb == "ledger") continue;
                // "fill A 30" is stored as the step "until A spills 30", while Text keeps "fill A
                // 30" for findings and notes.
                script.Steps.Add(verb == "fill"
                    ? new Step { Line = n + 1, Verb = "until", Words = new[] { rest[0], "spills" }.Concat(rest.Skip(1)).ToArray(), Text = string.Join(" ", words) }
                    : new Step { Line = n + 1, Verb = verb, Words = rest, Text = string.Join(" ", words) });
            }
            // A script of only settings, comments or blank lines is refused.
            if (script.Steps.Count == 0)
            {
                why = "no steps";
                return null;
            }
            return script;
        }

        // The parts a wall lost, each noted once with where it stood
        private static void TookOff(Walled w, IEnumerable<Part> gone)
        {
            // Each part is noted once, keyed by Id, Course and Index.
            foreach (var p in gone)
            {
                // Position and rotation are read from the part's Zdo at the time it's noted.
                if (!w.Taken.Any(o => o.Id == p.Id && o.Course == p.Course && o.Index == p.Index))
                    w.Taken.Add(new Gone { Id = p.Id, Course = p.Course, Index = p.Index, Along = p.Along, Position = p.Zdo.GetPosition(), Rotation = p.Zdo.GetRotation() });
            }
        }

        /// <summary>
        /// A step that did its work and says so.
        /// </summary>
        private static Outcome Did(string said) { return new Outcome { Done = true, Said = said }; }

        /// <summary>
        /// The same, also carrying a Counts writer for the dump's JSON and an Assertion to follow.
        /// </summary>
        private static Outcome Did(string said, Action<SceneDump.Json> counts, Assertion then)
        {
            return new Outcome { Done = true, Said = said, Counts = counts, Then = then };
        }

        /// <summary>
        /// A step that didn't do its work: Done stays false, and Stops marks whether the run should
        /// end on it.
        /// </summary>
        private static Outcome Refused(string said, bool stops = false) { return new Outcome { Said = said, Stops = stops }; }

        // The spot a headless run with the game's water stands over, while it runs
        internal static Vector3? LabEye
        {
            // Read once into a local, so every check and the Seen value come from the same run;
            // null for any other kind of run.
            get { var r = running; return r != null && r.Headless && r.Water && r.Ready && !r.Closed ? r.Seen : null; }
        }

        // The game's water failed on the server: off for the rest of the run, and said so
        internal static void LabWaterFailed(Exception e)
        {
            // No run, or its water already off, returns early, so the finding is booked once per
            // run.
            var r = running;
            if (r == null || !r.Water) return;
            // From here WaterWord says "server" for the frames and notes that follow.
            r.Water = false;
            var said = "the game's water round the centre failed on this server (" + e.GetBaseException().GetType().Name + ": "
                + e.GetBaseException().Message + "); off for the rest of the run: its frames carry no current or surge from here";
            Finding(r, null, "water", said);
            Tell(r, said);
        }

        // A headless run with a running clock moves the server's time on while no player is there
        private static void ScenarioTick()
        {
            // Only a headless run with a running clock, ready and not closed.
            var r = running;
            if (r == null || !r.Headless || !r.Clock || !r.Ready || r.Closed) return;
            var net = ZNet.instance;
            // Only on a server with no players connected; with a player there the time is left
            // alone.
            if (net == null || !net.IsServer() || net.GetNrOfPlayers() > 0) return;
            var dt = Time.deltaTime;
            // Adds the frame's delta each tick: at 60 frames a second about 0.0167 s a tick,
            // tallied in ClockAdded.
            net.SetNetTime(net.GetTimeSeconds() + dt);
            r.ClockAdded += dt;
        }

        private static string Begin(Run r, bool lab)
        {
            // A fresh run's id is "run-" plus the script's name plus a local yyyyMMdd-HHmmss
            // stamp.
            var resume = r.Resume; // a run picking up after a restart: same id, same folder
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            r.Id = resume?.Id ?? "run-" + r.Script.Name + "-" + stamp;
            r.Folder = resume?.Folder ?? Path.Combine(Path.Combine(Paths.ConfigPath, "Dalvavo-scenes"), r.Id);
            try
            {
                Directory.CreateDirectory(r.Folder);
                // Slot 5 is the event-weighted note, empty for a fixed-rate run; slot 7 is the
                // headless clock and water settings.
                const string note = "# {0} ({1}) round ({2:0.#}, {3:0.#}), a dump every {4:0.##} s{5}, {6:0} m each way{7}\n";
                var header = string.Format(CultureInfo.InvariantCulture, note, r.Script.Name, r.Script.Source, r.At.x, r.At.z,
                    r.Every, r.Fixed ? "" : string.Format(CultureInfo.InvariantCulture, " (event-weighted: every {0:0.##} s while nothing changes)", 5f), r.Radius,
                    Settings(r));
                // A fresh run writes the header and the script's text; a resumed one appends a
                // line naming the 1-based step after which its steps go on.
                if (resume == null) File.WriteAllText(Path.Combine(r.Folder, "scenario.txt"), header + r.Script.Text + "\n");
                else File.AppendAllText(Path.Combine(r.Folder, "scenario.txt"), string.Format(CultureInfo.InvariantCulture,
                    "# resumed after a restart (the server saved and started again) at the run's {0:0.#} s, frame {1}: the steps after step {2} go on here\n",
                    resume.T, resume.Frames, resume.Step + 1));
                // The second argument appends on a resume; UTF-8 without a byte-order mark, and
                // AutoFlush writes each line to disk as it's noted.
                r.Events = new StreamWriter(Path.Combine(r.Folder, "events.jsonl"), resume != null, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception e)
            {
                // On failure only the message comes back: running isn't set and no steps start.
                return "scenario " + r.Script.Name + ": couldn't make " + r.Folder + " (" + e.GetBaseException().Message + ")";
            }
            r.Began = Stopwatch.GetTimestamp();
            if (resume != null)
            {
                // For example, resume.T of 120 s moves Began back by 120 seconds' worth of
                // Stopwatch ticks.
                r.Began -= (long)(resume.T * Stopwatch.Frequency); // the run's clock going on where it left off
                r.Frames = resume.Frames;
                r.ClockAdded = resume.ClockAdded;
                // Walls and ids built before the restart are carried in, so Ended's clearing also
                // takes what was built before it.
                foreach (var pair in resume.Walls) r.Walls[pair.Key] = pair.Value;
                r.Ids.UnionWith(resume.Ids);
            }
            // From here LabEye, ScenarioTick and LabWaterFailed act on this run.
            running = r;
            // Lines are only queued with the run's time, to be booked by Drain; each is cut at
            // 2000 characters, and the run's own "scenario " lines stay out.
            Status.Tap = line =>
            {
                // the status lines the mod says while the run goes, bar the run's own
                if (!line.StartsWith("scenario ", StringComparison.Ordinal))
                    r.Heard.Enqueue((r.Seconds, line.Length > 2000 ? line.Substring(0, 2000) : line));
            };
            // Only a fresh run writes the begin event; a resumed book already holds one.
            if (resume == null) Note(r, "begin", j => j.Pair("name", r.Script.Name).Pair("source", r.Script.Source).Key("at").Nums(new[] { r.At.x, r.At.z }, 2)
                .Pair("every", r.Every, 3).Pair("weighted", !r.Fixed).Pair("radius", r.Radius, 1).Pair("role", r.Headless ? "server" : "player")
                .Pair("clock", ClockWord(r)).Pair("water", WaterWord(r)).Pair("build", SceneDump.BuildId()).Pair("version", "0.1.6"));
            Start("scenario " + r.Script.Name, Steps(r, lab), lab);
            // The reply names the step count, centre, rate, radius, settings and folder, and on a
            // resume the checkpoint it picks up from.
            return "scenario " + r.Script.Name + ": " + r.Script.Steps.Count + " steps round ("
                + r.At.x.ToString("0", CultureInfo.InvariantCulture) + ", " + r.At.z.ToString("0", CultureInfo.InvariantCulture) + "), a dump every "
                + r.Every.ToString("0.##", CultureInfo.InvariantCulture) + " s"
                + (r.Fixed ? "" : ", every " + 5f.ToString("0.##", CultureInfo.InvariantCulture) + " s while nothing changes") + " ("
                + r.Radius.ToString("0", CultureInfo.InvariantCulture) + " m each way)"
                + Settings(r) + " into " + r.Folder
                + (resume != null ? "; resumed after the checkpoint at step " + (resume.Step + 1) + ", frame " + resume.Frames + ", t " + resume.T.ToString("0") + " s" : "")
                + (lab ? "; the server stands there first (its zones loaded, looked at)" : "")
                + "; it says when it's over";
        }

        // The run's settings the way its files and notes name them
        private static string ClockWord(Run r) { return r.Headless ? (r.Clock ? "run" : "still") : "game"; }

        /// <summary>
        /// A step whose only word is exactly "fresh", as in "checkpoint fresh".
        /// </summary>
        private static bool Fresh(Step s) { return s.Words.Length == 1 && s.Words[0] == "fresh"; }

        // When a dams file was last written, or never
        private static DateTime DamsFileWritten()
        {
            // Last-write times are in UTC; DateTime.MinValue when the folder is missing or holds
            // no dams files, since DefaultIfEmpty keeps Max from throwing on an empty list.
            var dir = Path.Combine(Paths.ConfigPath, "Dalvavo-water");
            if (!Directory.Exists(dir)) return DateTime.MinValue;
            return Directory.GetFiles(dir, "*.dams.txt").Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max();
        }

        /// <summary>
        /// A run with a player always reports "game".
        /// </summary>
        private static string WaterWord(Run r) { return r.Headless ? (r.Water ? "game" : "server") : "game"; }

        /// <summary>
        /// Empty for a run with a player; the headless settings appear in the header and the reply.
        /// </summary>
        private static string Settings(Run r)
        {
            return r.Headless ? ", clock " + ClockWord(r) + ", water " + WaterWord(r) : "";
        }

        // A line may have changed what the run stands over: dump at the run's full rate for a while
        private static void Wake(Run r, double dense = DenseAfter)
        {
            // Max keeps a longer window already open from being cut short; Woke lets Frames bring
            // the next dump forward.
            r.DenseUntil = Math.Max(r.DenseUntil, r.Seconds + dense);
            r.Woke = true;
        }

        // The next dump's gap: the run's full rate while something changes (a fixed-rate or looked at run always), else at least five seconds
        private static float Gap(Run r, double t)
        {
            // With Every 2 on a weighted run that's idle, the gap is 5; with Every 8 it stays 8,
            // since the full rate is never slowed below itself.
            return r.Fixed || r.View != null || t < r.DenseUntil ? r.Every : Math.Max(r.Every, 5f);
        }

        // The run, a pass a frame: poll, then take a dump when one is due
        private static IEnumerator<float> Frames(Run r)
        {
            try
            {
                // Next starts at now, so the first pass takes a dump; last starts at minus
                // infinity, so a wake before any dump leaves next at t.
                var next = r.Seconds;
                var last = double.NegativeInfinity;
                // The run opens with a full-rate window.
                r.DenseUntil = next + DenseAfter;
                while (true)
                {
                    // Heard lines are booked first, so a dams or pools line can wake this same
                    // pass.
                    Drain(r);
                    var t = r.Seconds;
                    PollCheck(r);
                    PollAsserts(r);
                    PollLedger(r);
                    // Finishing latches the moment the run is over, and the wake pulls a last dump
                    // in soon after.
                    if (r.Over && !r.Finishing) { r.Finishing = true; r.Woke = true; }
                    if (r.Woke) // something changed: the next dump comes no later than one full-rate gap after the last
                    {
                        r.Woke = false;
                        // With Every 1, last 10 and next 15 from an idle 5 s gap, a wake at 10.4
                        // gives min(15, max(10.4, 11)) = 11; a fixed-rate run keeps its own next.
                        if (!r.Fixed) next = Math.Min(next, Math.Max(t, last + r.Every));
                    }
                    // The loop ends one full gap past OverAt, with no dump being written, nothing
                    // pending and no assertions waiting.
                    if (r.Over && t >= r.OverAt + r.Every && !SceneDump.Busy && r.Pending == null && r.Asserts.Count == 0) break; // checked, one more gap on, nothing still being written: the run is over
                    // One dump at a time: while one is still being written, this pass takes none.
                    if (t >= next && !SceneDump.Busy)
                    {
                        // A view may move the centre each dump; the new spot is kept in Seen and
                        // labView.
                        if (r.View != null) { var v = r.View(t); if (v != null) labView = r.Seen = v.Value; }
                        var index = r.Frames + 1;
                        // Files are numbered from Frames + 1 as 0001.json.gz and on, so a resumed
                        // run goes on with the numbering.
                        var file = Path.Combine(r.Folder, index.ToString("0000", CultureInfo.InvariantCulture) + ".json.gz");
                        var every = Gap(r, t);
                        var frame = new SceneDump.Frame { Run = r.Id, Name = r.Script.Name, Index = index, T = (float)t, Every = every, Clock = ClockWord(r), Water = WaterWord(r), ClockAdded = r.ClockAdded };
                        var seen = r.Seen; var late = t - next;
                        // A null return means the dump was taken; the callback books a "written"
                        // event with what was said when writing is done.
                        var note = SceneDump.Take(seen.x, seen.z, r.Radius, r.Headless, file, frame, said =>
                        {
                            Note(r, "written", j => j.Pair("frame", index).Pair("said", said));
                        });
                        if (note == null)
                        {
                            // Next steps past t by whole gaps, so a late pass skips missed slots:
                            // next 10, gap 2 and t 13.1 give 14, not a burst of dumps.
                            r.Frames = index;
                            Note(r, "frame", j => j.Pair("frame", index).Pair("file", Path.GetFileName(file)).Key("centre").Nums(new[] { seen.x, seen.z }, 2).Pair("late", late, 3));
                            last = t;
                            while (next <= t) next += every;
                        }
                        else
                        {
                            // The frame count and next stay as they are, so the next pass tries
                            // again.
                            Note(r, "note", j => j.Pair("text", "frame not taken: " + note));
                        }
                    }
                    yield return 0f;
                }
                // After the loop it yields 0.5 and drains once more for status lines heard at the
                // very end.
                yield return 0.5f; Drain(r);
            }
            finally { Ended(r, r.Why ?? (r.Over ? "its steps are done" : "stopped")); }
        }

        // The run's end, once: book what it found, clear what it built, close its files and say so
        private static void Ended(Run r, string why)
        {
            // The Closed flag makes a second call a no-op.
            if (r == null || r.Closed) return;
            r.Closed = true;
            Drain(r);
            TakeCheck(r, null, false);
            Book(r, null);
            // The tap is dropped only if this run still holds it, so a newer run's tap stays.
            if (running == r) Status.Tap = null;
            var cleared = "";
            // A kept run clears nothing; otherwise only this run's ids within 400 m of its centre
            // are cleared, and a failure is said in the summary instead of thrown.
            if (!r.Keep && r.Ids.Count > 0)
                try { cleared = "; " + Clear(r.At, 400f, false, true, r.Ids); }
                catch (Exception e) { cleared = "; couldn't clear what it built (" + e.GetBaseException().Message + ")"; }
            var field = "";
            // Only for a headless run that built a current field, with no local player.
            if (r.Headless && r.Watered && Player.m_localPlayer == null)
                try { CurrentField.Stop(); field = "; the current field the run built stopped (the server's levels keep their last state: restart it before other tests)"; }
                catch (Exception e) { field = "; couldn't stop the current field the run built (" + e.GetBaseException().Message + ")"; }
            // The end event goes in before the writer is closed below.
            Note(r, "end", j =>
            {
                j.Pair("why", why).Pair("frames", r.Frames).Pair("seconds", r.Seconds, 2).Pair("clockAdded", r.ClockAdded, 2).Pair("cleared", cleared + field).Key("findings").Arr();
                foreach (var f in r.Findings) j.Str(f);
                j.EndArr();
            });
            // Errors on closing are swallowed; with Events null, any later Note returns at once.
            try { r.Events?.Dispose(); } catch (Exception) { }
            r.Events = null;
            if (running == r) running = null;
            // A run with a player only drops the view; a headless one calls Leave.
            if (!r.Headless) labView = null;
            else Leave();
            // Two findings read "; 2 findings: a | b".
            var found = r.Findings.Count == 0 ? "; no findings" : "; " + r.Findings.Count + " finding" + (r.Findings.Count == 1 ? "" : "s") + ": " + string.Join(" | ", r.Findings);
            Say("scenario " + r.Script.Name + ": over (" + why + "): " + r.Frames + " frames in " + r.Folder
                + (r.Headless && r.Clock ? "; the clock moved on " + r.ClockAdded.ToString("0", CultureInfo.InvariantCulture) + " s" : "") + cleared + field + found, r.Headless);
        }

        private static void Finding(Run r, Step step, string what, string said)
        {
            // Booked as "what: line N (step text): said", or "what: said" with no step.
            var from = step != null ? "line " + step.Line + " (" + step.Text + "): " + said : said;
            r.Findings.Add(what + ": " + from);
            Note(r, "finding", j =>
            {
                j.Pair("what", what);
                if (step != null) j.Pair("line", step.Line).Pair("step", step.Text);
                j.Pair("said", said);
            });
        }

        // The status lines heard into the run's book at their own time; a dams or pools line wakes the run
        private static void Drain(Run r)
        {
            // Each line is booked at the time it was heard, not when drained.
            while (r.Heard.TryDequeue(out var h))
            {
                Note(r, "status", j => j.Pair("text", h.Item2), h.Item1);
                // A dams, cofferdams or pools line opens a full-rate window counted from when it
                // was heard, and wakes the run.
                if (h.Item2.StartsWith("dams:", StringComparison.Ordinal)
                    || h.Item2.StartsWith("cofferdams:", StringComparison.Ordinal)
                    || h.Item2.StartsWith("pools:", StringComparison.Ordinal)) { r.DenseUntil = Math.Max(r.DenseUntil, h.Item1 + DenseAfter); r.Woke = true; }
            }
        }

        // One line in the run's event book
        private static void Note(Run r, string kind, Action<SceneDump.Json> more, double t = double.NaN)
        {
            // With no event writer nothing is noted.
            var events = r?.Events; if (events == null) return;
            try
            {
                // The whole object is built in memory first, so each event goes out as one
                // complete line.
                var text = new StringWriter(CultureInfo.InvariantCulture);
                var j = new SceneDump.Json(text);
                // Each line carries the run's time (now unless given), the hydrology clock, the
                // network time (NaN without a ZNet) and the frame count.
                j.Obj().Pair("t", double.IsNaN(t) ? r.Seconds : t, 3).Pair("clock", HydrologyClock.Now, 3)
                    .Pair("net", ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN, 3)
                    .Pair("frames", r.Frames).Pair("kind", kind);
                more?.Invoke(j);
                j.EndObj();
                events.WriteLine(text.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Said with the run's prefix; Headless goes to Say with the text.
        /// </summary>
        private static void Tell(Run r, string text)
        {
            Say("scenario " + r.Script.Name + ": " + text, r.Headless);
        }

        // A wall by its label: what the run built for it and, for a dam, its record as it stands
        private static void Record(Run r, string label, SceneDump.Json j)
        {
            // An unknown or null label writes nothing.
            if (label == null || !r.Walls.TryGetValue(label, out var w)) return;
            j.Pair("wall", w.Label).Key("kit").Ints(w.Ids);
            // A ring, or a wall with no plans, gets no dam record; otherwise the dam comes from
            // the first plan and the wall's Before.
            var dam = w.Ring || w.Plans.Count == 0 ? null : DamFor(w.Plans[0], w.Before);
            if (dam != null) j.Key("record").Obj().Pair("id", dam.Id).Pair("key", dam.Key.ToString()).Pair("state", dam.State.ToString())
                .Pair("whole", dam.Whole).Pair("spilling", dam.Spilling).Pair("level", dam.Level, 3).Pair("crest", dam.CrestLow, 3).EndObj();
        }

        // Whether a wall is in the state asked; a read that throws says so and counts as not yet
        private static bool Until(Run r, string label, string state, out string read)
        { try { return Met(r, label, state, out read); } catch (Exception e) { read = "couldn't be read (" + e.GetBaseException().Message + ")"; return false; } }
    }
}
