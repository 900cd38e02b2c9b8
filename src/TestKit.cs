/*
 * Generates fuzz scripts for kit dams, picks river points to run them on, and saves and reloads a
 * run's state. FuzzText turns a seed and case into a script, and FuzzSpots samples the river
 * network for up to twelve spaced points suited to that case's kind. Checkpoint writes a state
 * dump, saves the world and then writes checkpoint.txt with the run's walls, plans and slots.
 * ReadCheckpoint parses the newest such file back into a Resumed, and Restored checks the live
 * counts against the counts it recorded. PutTwin and PutRepair add a second kit id over an
 * existing straight wall's first plan and register it in the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>Testing kit.</summary>
    static partial class TestKit
    {
        const int MutEditsLeast = 6;
        const int MutEditsMost = 10;
        const float SettleTol = 0.05f;
        const float SettleCreep = 0.01f;
        const float LedgerTol = 1f;
        const double RecordsLeast = 10d;
        const double RecordsMost = 30d;
        const int LedgerShown = 8;
        const float RingStep = 0.1f;
        const float RingReach = 40f;
        const double RingKept = 30d;
        const double EmptyFor = 8d;
        const double OrphansEvery = 2d;
        const float ScenarioEvery = 1f;
        const float ScenarioRadius = 48f;
        const float UntilMost = 300f;
        const float RingNear = 150f;
        const float WatchedBox = 48f;
        const int WatchedMost = 60;
        /// <summary>
        /// Used below as the half-size in metres of the box searched for another river around a
        /// point, and as the time window passed to RiversAndLakes.Recent.
        /// </summary>
        const float AuditMost = 30f;
        const int RestoreMost = 120;
        const int FreshMost = 90;
        const int FreshLeast = 10;
        const int LateMost = 45;
        const double DenseAfter = 15d;
        const double DenseAfterRelease = 60d;
        const float SparseEvery = 5f;
        const int RowsMost = 10;
        const int RowStride = 100;
        const float ApartLeast = 10f;
        const string ScenarioUsage =
            "scenario <name> [x z] [every s] [radius r] [clock run|still] [water game|server] [keep] | " +
            "scenario resume <name> | scenario list | scenario stop: a lab scenario's steps round (x, z) " +
            "with a scene dump every s (notes/scenedump.md, section 7)";
        const double AssertLeast = 6d;
        const double AssertMost = 20d;
        const float WaterBefore = 3f;
        const float NearCorner = 10f;
        static Run running;
        const float CheckLeast = 2f;
        /// <summary>
        /// FuzzSpots uses this as the least Flat distance between any two of the spots it returns.
        /// </summary>
        const float CheckMost = 20f;
        const float EndIn = 3f;

        static int solidMask;
        const float SaveMargin = 0.01f;

        internal const float DefaultStep = 22.5f;
        const float StepTolerance = 0.05f;
        const int BaseZones = 2;
        const float BaseDry = 0.5f;
        const int MostCourses = 6;

        const string Usage =
            "dalvavo kit dam [height] [anyway] | breach [width] [any] | hole [any] | " +
            "gate | pool | logs [n] | clear [radius] [ground] | torture [keep] [minutes] | " +
            "stop | test";

        const int FoundWait = 90;

        /// <summary>
        /// Caps how many river points FuzzSpots samples, out of at most 6000 random tries.
        /// </summary>
        const int FoundWatch = 600;

        const float CutReach = 4f;

        const float WallReach = 1f;

        const float BasinSize = 8f;
        const float BankWidth = 4f;

        const string LevelName = "dalvavo_level";
        const string PointName = "dalvavo_level_point";
        static TerrainOp levelOp;
        static TerrainOp pointOp;

        const float LogReach = 1500f;

        static Measure measure;

        static Vector3? labAt;
        static Vector3? labView;
        static Vector3 labWas;

        static bool tortured;

        const int MaxLogs = 200;
        const int OpsPerFrame = 1;
        const int PointsPerFrame = 8;

        const float Near = 80f;
        const float TortureReach = 300f;
        const float MaxHalf = 48f;
        const float Tie = 1f;

        const float Embed = 0.3f;

        const int MaxCourses = 8;

        const int MaxPieces = 300;

        const int Wall = 1;
        const int Door = 2;
        const int Filler = 3;
        const int Log = 4;

        const string LogName = "FirTree_log";

        /// <summary>
        /// Returns a script for one fuzz case and gives its dam height through height. The Random
        /// seed mixes seed and case: seed 1, case 0 gives 36. Each case of a seed therefore draws
        /// its own height and breach width. The first line is a '#' note naming the case's kind,
        /// taken as k modulo the kind count. The step lines that follow are fixed apart from the
        /// height and the width.
        /// </summary>
        static string FuzzText(int seed, int k, out float height)
        {
            var rng = new System.Random(seed * 31 + k * 977 + 5);
            // Next(0, 4) gives 0 to 3, so the height is 1.5, 2.0, 2.5 or 3.0 m.
            height = 1.5f + 0.5f * rng.Next(0, 4);
            int width = new[] { 4, 6, 8, 12 }[rng.Next(4)];
            // Invariant formatting keeps '.' as the decimal point whatever the machine's culture
            // is.
            return FormattableString.Invariant(
                    $"# fuzz seed {seed}, case {k} ({FuzzKinds[k % FuzzKinds.Length]}): a kit dam {height:0.0} m over the water at a seeded spot on a river, filled until it spills, breached {width} m wide, taken away\n")
                + "every 2\ndam F 0 " + height.ToString("0.0", Inv)
                + "\nuntil F holds 300\nuntil F spills 420\nwait 8\nbreach F " + width.ToString()
                + "\nwait 40\nremove F\nwait 20\naudit none 60\n";
        }

        /// <summary>
        /// Picks up to twelve river points for the script's fuzz case and describes how they were
        /// found in how. The same seed and case always draw the same sample and the same shuffle.
        /// Points of the case's kind come first, and then every sampled point in turn as a
        /// fallback, so the result fills up even when no point of that kind was found.
        /// </summary>
        static List<Vector3> FuzzSpots(Script s, out string how)
        {
            var net = CurrentField.Lines.For(WorldGenerator.instance);
            string kind = FuzzKinds[s.FuzzCase % FuzzKinds.Length];
            var rng = new System.Random(s.FuzzSeed * 7919 + s.FuzzCase * 104729 + 17);
            var sampled = new List<int>();
            // Random indexes can repeat, so sampled may hold duplicates. Points are kept only if
            // they have a next point, are not a lake, are not skipped, are wider than 0.5 m
            // half-width, and are not more than 9000 m out on either axis.
            for (int tries = 0; tries < 6000 && sampled.Count < FoundWatch; tries++)
            {
                int j = rng.Next(net.Count);
                if (net.Next(j) >= 0 && !net.Lake(j) && !net.Skip(j) && net.HalfWidth(j) > 0.5f
                    && !(Math.Abs(net.X(j)) > 9000f) && !(Math.Abs(net.Z(j)) > 9000f))
                    sampled.Add(j);
            }

            var wg = WorldGenerator.instance;
            // Rivers and Lakes data is asked for only in the "rl" case. Elsewhere it stays null.
            RiversAndLakes.Water recent = kind == "rl" ? RiversAndLakes.Recent(Time.realtimeSinceStartup, AuditMost) : null;
            var chosen = new List<int>();
            string found;
            switch (kind)
            {
                case "wide":
                case "narrow":
                case "steep":
                {
                    Func<int, float> score;
                    if (kind == "steep")
                        score = i =>
                        {
                            int next = net.Next(i);
                            float run = Math.Max(1f, new Vector2(net.X(next) - net.X(i), net.Z(next) - net.Z(i)).magnitude);
                            return Math.Abs(wg.GetHeight(net.X(i), net.Z(i)) - wg.GetHeight(net.X(next), net.Z(next))) / run;
                        };
                    else
                        score = i => kind == "wide" ? net.HalfWidth(i) : -net.HalfWidth(i);
                    // Keeps a quarter of the sample, but at least 12 points: 600 sampled keeps
                    // 150, and 20 sampled keeps 12.
                    var top = sampled.OrderByDescending(score).Take(Math.Max(12, sampled.Count / 4)).ToList();
                    // Fisher–Yates shuffle using the same seeded rng, so the order of the top
                    // points is random but repeatable.
                    for (int t = top.Count - 1; t > 0; t--)
                    {
                        int u = rng.Next(t + 1);
                        int swap = top[u];
                        top[u] = top[t];
                        top[t] = swap;
                    }
                    chosen.AddRange(top);
                    found = string.Format("the top quarter of {0} sampled river points by {1}, shuffled by the seed",
                        sampled.Count,
                        kind == "steep" ? "the ground's slope along the line" : kind == "wide" ? "half-width" : "narrowness");
                    break;
                }
                case "confluence":
                {
                    // The near list is reused and cleared for each point. A point counts when the
                    // ±AuditMost box around it holds a point of a different river that is not a
                    // lake.
                    var near = new List<int>();
                    foreach (int i in sampled)
                    {
                        near.Clear();
                        net.In(net.X(i) - AuditMost, net.Z(i) - AuditMost, net.X(i) + AuditMost, net.Z(i) + AuditMost, near);
                        if (near.Any(o => net.River(o) != net.River(i) && !net.Lake(o))) chosen.Add(i);
                    }
                    found = string.Format("{0} of {1} sampled river points with another river's line within 30 m", chosen.Count, sampled.Count);
                    break;
                }
                case "mouth":
                    // Keeps sampled points marked seaward whose Head value is under 400.
                    chosen.AddRange(sampled.Where(i => net.Seaward(i) && net.Head(i) < 400f));
                    found = string.Format("{0} of {1} sampled river points within 400 m of the sea along the river", chosen.Count, sampled.Count);
                    break;
                case "rl":
                    // With no Rivers and Lakes data, chosen stays empty and the sampled points are
                    // used as they came.
                    if (recent == null)
                    {
                        found = "Rivers and Lakes isn't there: any";
                        break;
                    }
                    foreach (int i in sampled)
                    {
                        // A point matches when it is within 50 m on both axes of a river knot or a
                        // lake outline point. Lake outlines are Vector2, so their y is compared
                        // with the network's z.
                        if (recent.Rivers.Any(r => r.Knots.Any(q => Math.Abs(q.x - net.X(i)) < 50f && Math.Abs(q.z - net.Z(i)) < 50f))
                            || recent.Lakes.Any(l => l.Outline.Any(q => Math.Abs(q.x - net.X(i)) < 50f && Math.Abs(q.y - net.Z(i)) < 50f)))
                            chosen.Add(i);
                    }
                    found = string.Format("{0} of {1} sampled river points within 50 m of a Rivers and Lakes river or lake", chosen.Count, sampled.Count);
                    break;
                default:
                    found = string.Format("any of {0} sampled river points", sampled.Count);
                    break;
            }

            // Counted before the whole sample is appended, so ofKind tells whether any point of
            // the kind was found.
            int ofKind = chosen.Count;
            chosen.AddRange(sampled);
            var spots = new List<Vector3>();
            foreach (int i in chosen)
            {
                var p = new Vector3(net.X(i), 0f, net.Z(i));
                // A point is added only when Flat of its offset to every kept spot is at least
                // CheckMost. The duplicates added from sampled fail this check against themselves
                // and drop out.
                if (spots.All(o => Flat(new Vector2(o.x - p.x, o.z - p.z)) >= CheckMost)) spots.Add(p);
                if (spots.Count >= 12) break;
            }
            how = found + (ofKind == 0 ? "; none of that kind: sampled as they came" : "");
            return spots;
        }

        /// <summary>
        /// Same as FuzzSpots, but any exception becomes an empty list and a reason naming the base
        /// exception's type and message.
        /// </summary>
        static List<Vector3> FuzzSpotsSafe(Script s, out string how)
        {
            try
            {
                return FuzzSpots(s, out how);
            }
            catch (Exception e)
            {
                how = "the places couldn't be worked out (" + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message + ")";
                return new List<Vector3>();
            }
        }

        /// <summary>
        /// A run can be planned only when the game has a wall piece, River finds a river point for
        /// it, and Site returns a site for the script's fuzz height at the run's position. why
        /// carries the reason from whichever step failed.
        /// </summary>
        static bool Plannable(Run r, out string why)
        {
            why = null;
            var shape = FirstShape(WallNames);
            if (shape == null)
            {
                why = "no wall piece in this game";
                return false;
            }
            if (!River(r, 0f, out CurrentField.Lines net, out int point, out float along, out why)) return false;
            return Site(net, point, along, r.Script.FuzzHeight, shape, r.At, true, out why) != null;
        }

        /// <summary>
        /// The "R" round-trip format writes floats so that ReadCheckpoint's float.Parse gets back
        /// the same value.
        /// </summary>
        static string R(float v) => v.ToString("R", Inv);

        /// <summary>
        /// Writes the state dump first, which also yields the counts for the expect line. It then
        /// saves the world and only then writes checkpoint.txt. On a client, or when Save throws,
        /// it returns before checkpoint.txt is written, so a checkpoint file exists only where a
        /// save was made. saved is set only when the save had already finished when Save returned.
        /// </summary>
        static string Checkpoint(Run r, int step, bool fresh, out bool saved)
        {
            saved = false;
            var znet = ZNet.instance;
            Flume.WriteState(Path.Combine(r.Folder, fresh ? "state-fresh-before.json" : "state-before.json"),
                fresh ? "fresh-before" : "before", r.Seconds, j => KitCounts(r, j),
                out int dams, out int judged, out int pools, out int coffers);

            var text = new StringBuilder();
            // Each line is a key, a space and the rest. Plan and slot lines come after their wall
            // line because ReadCheckpoint looks them up by label and plan index.
            text.Append("flume-checkpoint 1\n");
            if (fresh) text.Append("fresh 1\n");
            string seconds = r.Seconds.ToString("R", Inv);
            string clockAdded = r.ClockAdded.ToString("R", Inv);
            text.Append(FormattableString.Invariant(
                $"name {r.Script.Name}\nid {r.Id}\nstep {step}\nt {seconds}\nframes {r.Frames}\nclockAdded {clockAdded}\nat {R(r.At.x)} {R(r.At.z)}\n"));
            // Stores the judged dam count rather than all dams, because Restored compares against
            // judged dams only.
            text.Append(FormattableString.Invariant($"expect {judged} {pools} {coffers}\nids {string.Join(",", r.Ids)}\n"));
            foreach (var walled in r.Walls.Values)
            {
                text.Append(FormattableString.Invariant(
                    $"wall {walled.Label}|{(walled.Ring ? 1 : 0)}|{R(walled.Centre.x)}|{R(walled.Centre.y)}|{string.Join(",", walled.Ids)}\n"));
                for (int i = 0; i < walled.Plans.Count; i++)
                {
                    var plan = walled.Plans[i];
                    // Field 1 is the plan's index within its wall. Slot lines refer back to it.
                    text.Append(string.Format(
                        "plan {0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}|{17}|{18}|{19}|{20}|{21}\n",
                        walled.Label, i, plan.River, plan.Point, R(plan.Along), R(plan.Mid.x), R(plan.Mid.y),
                        R(plan.Down.x), R(plan.Down.y), R(plan.Across.x), R(plan.Across.y), R(plan.Flow.x), R(plan.Flow.y),
                        R(plan.Step), R(plan.Ordinary), R(plan.Now), R(plan.Crest), R(plan.Left), R(plan.Right),
                        R(plan.Bed), R(plan.Bottom), plan.Courses));
                    foreach (var slot in plan.Slots)
                        text.Append(string.Format("slot {0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}\n",
                            walled.Label, i, slot.Course, slot.Index, R(slot.Along),
                            R(slot.Middle.x), R(slot.Middle.y), R(slot.Middle.z)));
                }
            }

            string summary = FormattableString.Invariant($"{dams} dams ({judged} judged), {pools} kept pools, {coffers} cofferdams");
            string result;
            try
            {
                // Returning here skips writing checkpoint.txt.
                if (znet == null || !znet.IsServer()) return "not a server: nothing to save";
                float started = Time.realtimeSinceStartup;
                znet.Save(true, false, false);
                saved = !znet.IsSaving();
                result = FormattableString.Invariant($"the world saved in {Time.realtimeSinceStartup - started:0.0} s ({summary})");
            }
            catch (Exception e)
            {
                return "the world couldn't be saved (" + e.GetBaseException().Message + ")";
            }
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(r.Folder, "checkpoint.txt"), text.ToString(), new UTF8Encoding(false));
            return result;
        }

        /// <summary>
        /// Counts the kit parts within 400 m of the run's position, grouped by kit id, and writes
        /// them as a "kit" object with its keys in ascending order.
        /// </summary>
        static void KitCounts(Run r, SceneDump.Json j)
        {
            var counts = Parts(r.At, 400f).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.Count());
            j.Key("kit").Obj();
            foreach (var kv in counts.OrderBy(e => e.Key))
                j.Pair(kv.Key.ToString(Inv), kv.Value);
            j.EndObj();
        }

        /// <summary>
        /// Chooses, among this name's run folders under the config path that hold a checkpoint.txt,
        /// the last one in ordinal order. For example, "run-a-2" sorts after "run-a-10". Returns
        /// null with a reason when there is no such folder, when any line fails to parse, or when
        /// the result is incomplete.
        /// </summary>
        static Resumed ReadCheckpoint(string name, out string why)
        {
            why = null;
            string root = Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-scenes");
            string folder = Directory.Exists(root)
                ? Directory.GetDirectories(root, "run-" + name + "-*")
                    .Where(d => File.Exists(Path.Combine(d, "checkpoint.txt")))
                    .OrderBy(d => d, StringComparer.Ordinal)
                    .LastOrDefault()
                : null;
            if (folder == null)
            {
                why = "no run of " + name + " with a checkpoint in " + root;
                return null;
            }

            var resumed = new Resumed { Folder = folder };
            var shape = FirstShape(WallNames);
            try
            {
                foreach (string line in File.ReadAllLines(Path.Combine(folder, "checkpoint.txt")))
                {
                    // Lines without a space are skipped. Keys the switch doesn't know, such as the
                    // header and name lines, fall through unused.
                    int space = line.IndexOf(' ');
                    if (space < 0) continue;
                    string key = line.Substring(0, space);
                    string rest = line.Substring(space + 1);
                    string[] f = rest.Split('|');
                    // Parses field x of a '|'-split line with the invariant culture.
                    float F(int x) => float.Parse(f[x], Inv);
                    switch (key)
                    {
                        case "id":
                            resumed.Id = rest;
                            break;
                        case "step":
                            resumed.Step = int.Parse(rest, Inv);
                            break;
                        case "fresh":
                            resumed.Fresh = rest.Trim() == "1";
                            break;
                        case "t":
                            resumed.T = double.Parse(rest, Inv);
                            break;
                        case "frames":
                            resumed.Frames = int.Parse(rest, Inv);
                            break;
                        case "clockAdded":
                            resumed.ClockAdded = double.Parse(rest, Inv);
                            break;
                        case "at":
                        {
                            var xz = rest.Split(' ');
                            resumed.At = new Vector3(float.Parse(xz[0], Inv), 0f, float.Parse(xz[1], Inv));
                            break;
                        }
                        case "expect":
                        {
                            var expected = rest.Split(' ');
                            resumed.ExpectDams = int.Parse(expected[0], Inv);
                            resumed.ExpectPools = int.Parse(expected[1], Inv);
                            resumed.ExpectCoffers = int.Parse(expected[2], Inv);
                            break;
                        }
                        case "ids":
                            foreach (string id in rest.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                resumed.Ids.Add(int.Parse(id, Inv));
                            break;
                        case "wall":
                        {
                            // The wall piece is not stored in the file. It is taken from the
                            // current game's first wall shape, and a null shape fails the
                            // completeness check below.
                            var walled = new Walled { Label = f[0], Ring = f[1] == "1", Centre = new Vector2(F(2), F(3)), Wall = shape };
                            foreach (string id in f[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                walled.Ids.Add(int.Parse(id, Inv));
                            resumed.Walls[walled.Label] = walled;
                            break;
                        }
                        case "plan":
                            // A plan line whose wall line hasn't appeared yet throws on the
                            // lookup. The catch below reports that as an unreadable file.
                            resumed.Walls[f[0]].Plans.Add(new DamPlan
                            {
                                River = int.Parse(f[2], Inv),
                                Point = int.Parse(f[3], Inv),
                                Along = F(4),
                                Mid = new Vector2(F(5), F(6)),
                                Down = new Vector2(F(7), F(8)),
                                Across = new Vector2(F(9), F(10)),
                                Flow = new Vector2(F(11), F(12)),
                                Step = F(13),
                                Ordinary = F(14),
                                Now = F(15),
                                Crest = F(16),
                                Left = F(17),
                                Right = F(18),
                                Bed = F(19),
                                Bottom = F(20),
                                Courses = int.Parse(f[21], Inv)
                            });
                            break;
                        case "slot":
                            // The slot goes to the plan at the index it names, which follows the
                            // order the plan lines were read in.
                            resumed.Walls[f[0]].Plans[int.Parse(f[1], Inv)].Slots.Add(new Slot
                            {
                                Course = int.Parse(f[2], Inv),
                                Index = int.Parse(f[3], Inv),
                                Along = F(4),
                                Middle = new Vector3(F(5), F(6), F(7))
                            });
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                why = folder + ": checkpoint.txt couldn't be read (" + e.GetBaseException().Message + ")";
                return null;
            }
            // A checkpoint counts as incomplete when it has no id, when any wall has no plans, or
            // when no wall piece exists. A checkpoint with an id and no walls passes.
            if (resumed.Id == null || resumed.Walls.Values.Any(w => w.Plans.Count == 0) || shape == null)
            {
                why = folder + ": checkpoint.txt is incomplete";
                return null;
            }
            return resumed;
        }

        /// <summary>
        /// Counts the live judged dams (skipping nulls), the kept pools and the cofferdams, and
        /// reports each against the checkpoint's expected count. Counts above the expected ones
        /// still pass.
        /// </summary>
        static bool Restored(Resumed c, out string read)
        {
            int dams = Dams.Live.Count(d => d != null && d.State == Dams.Verdict.Judged);
            int pools = KeptPools.Live.Length;
            int coffers = Cofferdams.Live.Length;
            read = FormattableString.Invariant(
                $"{dams}/{c.ExpectDams} dams judged, {pools}/{c.ExpectPools} kept pools, {coffers}/{c.ExpectCoffers} cofferdams");
            return dams >= c.ExpectDams && pools >= c.ExpectPools && !(coffers < c.ExpectCoffers);
        }

        /// <summary>
        /// Builds a straight wall again from its first plan under a new kit id and registers the
        /// copy under label. The twin shares the original's plan objects. The new id is the larger
        /// of NextId and one past the run's largest id: NextId 5 with run ids {3, 7} gives 8.
        /// </summary>
        static Outcome PutTwin(Run r, string label, Walled of)
        {
            if (of.Ring) return Refused(of.Label + " is a ring", false);
            var twin = new Walled { Label = label, Wall = of.Wall, Centre = of.Centre };
            twin.Plans.AddRange(of.Plans);
            int id = Math.Max(NextId(r.At), r.Ids.Count > 0 ? r.Ids.Max() + 1 : 1);
            // Only the first plan is built, even though the twin holds all of the original's
            // plans.
            Build(of.Plans[0], of.Wall, id);
            twin.Ids.Add(id);
            r.Ids.Add(id);
            r.Walls[label] = twin;
            return Did(FormattableString.Invariant(
                $"{label}: {of.Label}'s wall built again by a second caller at the same places: kit {id}, {of.Plans[0].Slots.Count} pieces"));
        }

        /// <summary>
        /// Puts back, under a new kit id, the first plan's wall pieces that no longer stand. A slot
        /// counts as standing when a wall part with its course and index is found among the wall's
        /// parts for plan 0. When nothing is missing, it refuses without registering anything.
        /// </summary>
        static Outcome PutRepair(Run r, string label, Walled of)
        {
            if (of.Ring) return Refused(of.Label + " is a ring", false);
            var plan = of.Plans[0];
            var standing = new HashSet<(int, int)>(KitParts(of, 0).Where(p => p.Kind == Wall).Select(p => (p.Course, p.Index)));
            var facing = Facing(plan.Across, of.Wall.AlongZ);
            int id = Math.Max(NextId(r.At), r.Ids.Count > 0 ? r.Ids.Max() + 1 : 1);
            int put = 0;
            foreach (var slot in plan.Slots)
            {
                if (standing.Contains((slot.Course, slot.Index))) continue;
                // Each piece is offset from the slot's middle by its anchor along the facing. Its
                // number is course × 1000 + index, so course 2, slot 5 gives 2005.
                Make(of.Wall, slot.Middle - facing * of.Wall.Anchor, facing, id, Wall, slot.Course * 1000 + slot.Index, slot.Along);
                put++;
            }
            if (put == 0) return Refused("nothing of " + of.Label + " is missing", false);
            // The repair entry holds only the first plan and the new id, so later lookups by label
            // see just the pieces put back here.
            var repair = new Walled { Label = label, Wall = of.Wall, Centre = of.Centre };
            repair.Plans.Add(plan);
            repair.Ids.Add(id);
            r.Ids.Add(id);
            r.Walls[label] = repair;
            return Did(FormattableString.Invariant(
                $"{label}: {put} missing pieces of {of.Label} put back by a second caller: kit {id}"));
        }
    }
}
