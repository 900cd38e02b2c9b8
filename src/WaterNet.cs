/*
 * Merges every registered water provider into one set of queries for level, current and mesh
 * snapping, and turns the flow changes those providers report into a travelling surge drawn over
 * the river. Each Tick gathers the changes, ties each one to a cached Reach (the front walked
 * below its point) and decides whether it is still running. It then rebuilds the per-point flow
 * factors and levels the fronts. Draw turns those levels into 33×33 node sheets per zone,
 * published through the volatile surge dictionary that other threads read. Zone patches are laid
 * on a background task (Find, Patched, Arms), and jumps in a change's history become bores whose
 * nearest zones Glide redraws every frame. The class also packs and unpacks the water records of
 * IWaterRecords into a ZPackage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    internal static class WaterNet
    {
        /// <summary>
        /// Per-point flow multiplier read by FlowFactor; null reads as 1 everywhere. Rebuild
        /// publishes a new array, while Delayed can also write into the published one in place.
        /// </summary>
        private static volatile float[] factors;
        /// <summary>
        /// Running totals for the status line written when a surge settles; Cost adds to them each
        /// surging tick and resets them once it reports.
        /// </summary>
        private static long costTicks, costMost, costTicked, costBent;
        private static int costDams;
        /// <summary>
        /// NaN while no surge is being timed; Cost sets it to the tick time on the first surging
        /// tick.
        /// </summary>
        private static double costFrom = double.NaN;

        /// <summary>
        /// Share of a point's own flow that a change's history must spread by (Running) or jump by
        /// (JumpsOf, State) to count as a moving front.
        /// </summary>
        internal const float FrontStep = 0.1f;
        /// <summary>
        /// Share of own flow that Quiet treats as no change, and the floor OwnOf never goes below,
        /// so divisions by own flow stay finite.
        /// </summary>
        internal const float Still = 0.01f;
        /// <summary>
        /// Nodes per side of a zone sheet: 33 × 33 = 1089 nodes, 2 units apart, spanning the
        /// 64-unit zone plus one shared edge.
        /// </summary>
        private const int Side = 33;

        /// <summary>
        /// One Work per thread for the standalone entries (BoreAlong, BoresAt, ArmsAlong,
        /// LevelsAlong, SharesAlong), kept apart from the shared work that Tick uses.
        /// </summary>
        [ThreadStatic]
        private static Work scratch;

        /// <summary>
        /// Zone key to 1089 node offsets. Draw swaps in a new dictionary whenever keys are added or
        /// removed, so readers copy the reference into a local before use; node arrays of kept
        /// zones are overwritten in place by Draw and Glide.
        /// </summary>
        private static volatile Dictionary<long, float[]> surge;
        /// <summary>
        /// Field token the inflow Extra array was built for; with extraBuilt it lets Extras skip
        /// rebuilding when neither has changed.
        /// </summary>
        private static object extraFor;
        /// <summary>
        /// Set by Draw when fronts ran or levels moved; Tick reads the value from before Draw so
        /// the tick on which a surge stops is still timed and reported.
        /// </summary>
        private static bool surging;
        /// <summary>
        /// Set while factors come from Delayed, so the first tick without running fronts does a
        /// Rebuild back to instant factors.
        /// </summary>
        private static bool delayed;
        private static bool saidZones;
        private static bool saidArms;
        /// <summary>
        /// Keeps Moving true while any sheet was bent or any bore is out, even when no provider
        /// reports movement.
        /// </summary>
        private static bool visibly;

        /// <summary>
        /// Seconds past a front's latest arrival at the mouth for which JumpsOf still looks back
        /// for jumps in a change's history.
        /// </summary>
        internal const float BoreTime = 60f;
        /// <summary>
        /// Most zones Glides picks, nearest to the camera first, for per-frame redrawing.
        /// </summary>
        internal const int MostGliding = 6;
        /// <summary>
        /// The per-frame cost figure quoted in the slow-glide status lines.
        /// </summary>
        internal const float GlideBudget = 1.5f;
        private static long glideTicks;
        private static long glideMost;
        private static long glideFrames;
        private static long glideSheets;
        private static long glideSlow;
        private static bool saidGlide;

        /// <summary>
        /// The constants from here to ArmQuiet are shared with other parts of the river code; the
        /// ones used below are ArmJoin (zone size) and ArmPart (relative change that counts).
        /// </summary>
        internal const float ArmMargin = 0.25f;
        internal const float ArmCore = 3f;
        internal const float ArmBand = 2f;
        internal const float ArmLeast = 1f;
        internal const int ArmFew = 4;
        /// <summary>
        /// Zone edge length: zone (zx, zz) covers x from zx*64-32 to zx*64+32, so the zone of x is
        /// floor((x + 32) / 64); e.g. x = 10 gives zone 0.
        /// </summary>
        internal const float ArmJoin = 64f;
        internal const float ArmBack = 8f;
        internal const float ArmTie = 0.25f;
        internal const float ArmCross = 1f;
        /// <summary>
        /// Relative flow change Moved treats as a move, and the least share of water an island's
        /// arm must carry before Arms splits the front.
        /// </summary>
        internal const float ArmPart = 0.02f;
        internal const int MostWays = 4;
        internal const float ArmQuiet = 0.5f;
        internal const float ArmFull = 1.5f;
        /// <summary>
        /// Least depth used when shaping a bore and when working out how fast water spreads over
        /// shallow ground in Arms.
        /// </summary>
        private const float ArmShallow = 0.3f;
        private const float Node = 2f;
        /// <summary>
        /// Factor SurgeRoom applies to the next flood cap above a zone's spring cap when the plan
        /// has no flood cap of its own.
        /// </summary>
        private const float Overflood = 1.7777778f;

        private static readonly List<IWaterProvider> providers = new List<IWaterProvider>();
        private static readonly List<IWaterRecords> recorders = new List<IWaterRecords>();
        /// <summary>
        /// Changes that survived this tick's filter in Tick, in the same order as walks; compared
        /// with applied to decide whether instant factors must be rebuilt.
        /// </summary>
        private static readonly List<FlowChange> changes = new List<FlowChange>();
        /// <summary>
        /// Changes the last Rebuild used. Clearing it (in ReachOf, Extras and StateNow) makes Moved
        /// report a change, which forces the next Rebuild.
        /// </summary>
        private static readonly List<FlowChange> applied = new List<FlowChange>();
        /// <summary>
        /// Everything sent last tick, so Leave can spot changes a provider has stopped reporting.
        /// </summary>
        private static readonly List<FlowChange> last = new List<FlowChange>();
        /// <summary>
        /// Changes no longer reported but whose front is still on its way down; Leave zeroes them
        /// and feeds them back into sent until they stop running.
        /// </summary>
        private static readonly List<FlowChange> leaving = new List<FlowChange>();

        /// <summary>
        /// One Reach per (point, key); Draw removes entries that no change used during the tick.
        /// </summary>
        private static readonly Dictionary<(int point, long key), Reach> reaches =
            new Dictionary<(int point, long key), Reach>();

        /// <summary>
        /// This tick's changes: those the providers reported, plus the leaving ones Leave appends.
        /// </summary>
        private static readonly List<FlowChange> sent = new List<FlowChange>();
        /// <summary>
        /// One entry per kept change, with its Reach and whether it runs; Jump.Walk and
        /// SurgeZone.Walk index into this list.
        /// </summary>
        private static readonly List<Walk> walks = new List<Walk>();
        /// <summary>
        /// Reaches that Delayed's current factor array was built for; when it no longer matches
        /// walks, Delayed starts a fresh array.
        /// </summary>
        private static readonly List<Reach> walked = new List<Reach>();
        private static Work work = new Work();
        /// <summary>
        /// Zones whose drawn sheet changed since the last BentAll, reported through NeedsBend and
        /// SurgeBends.
        /// </summary>
        private static readonly HashSet<long> surgeBend = new HashSet<long>();
        /// <summary>
        /// Zones Draw must rebuild this tick, gathered from moved points, newly laid patches, bore
        /// zones and full redraws.
        /// </summary>
        private static readonly HashSet<long> touched = new HashSet<long>();
        private static readonly List<(int, long)> unused = new List<(int, long)>();
        private static readonly List<(float, float, float)> streams = new List<(float, float, float)>();
        private static readonly List<int> streamWalk = new List<int>();
        private static readonly List<float> streamFlow = new List<float>();
        /// <summary>
        /// Reused buffer that Nodes fills for one zone before Draw compares it with the published
        /// sheet.
        /// </summary>
        private static readonly float[] nodes = new float[1089];
        /// <summary>
        /// Per node, the bank height of the reach that claimed it in Nodes; a value above zero
        /// marks the node as taken, so the first reach to reach a node wins.
        /// </summary>
        private static readonly float[] banks = new float[1089];
        private static readonly float[] spreads = new float[1089];
        /// <summary>
        /// Inflows.Built value the Extra array was built for; -1 forces the first build.
        /// </summary>
        private static int extraBuilt = -1;
        private static int levelStamp = int.MinValue;
        /// <summary>
        /// Level instant the work State was taken at; NaN forces the first read.
        /// </summary>
        private static double stateAt = double.NaN;
        /// <summary>
        /// Real time of the last full-front refresh in Delayed; points more than 300 s down a front
        /// are refreshed at most once a second.
        /// </summary>
        private static float allAt = float.NegativeInfinity;
        /// <summary>
        /// Real time of the last full redraw caused by a river level stamp change, limiting those
        /// to one a second.
        /// </summary>
        private static float boundsAt = float.NegativeInfinity;
        /// <summary>
        /// Jumps found this tick across all walks, rebuilt by Bores.
        /// </summary>
        private static readonly List<Jump> bores = new List<Jump>();
        /// <summary>
        /// Nothing is ever added to this list; it is passed to BandLevel where a level is wanted
        /// without any bore terms.
        /// </summary>
        private static readonly List<Jump> unbored = new List<Jump>();
        [ThreadStatic]
        private static List<(double, float, float, float)> jumped;
        /// <summary>
        /// Zones a bore is crossing this tick; only these are banded, glide and can show foam.
        /// </summary>
        private static readonly HashSet<long> train = new HashSet<long>();
        /// <summary>
        /// Zones a bore crossed last tick and has now left; Draw redraws them once so their banded
        /// levels settle.
        /// </summary>
        private static readonly HashSet<long> trained = new HashSet<long>();
        /// <summary>
        /// Per zone, the nodes whose level depends on a bore, with their bounds, so Glide can
        /// recompute just those every frame.
        /// </summary>
        private static readonly Dictionary<long, List<BandNode>> bandOf = new Dictionary<long, List<BandNode>>();
        /// <summary>
        /// Zones Glide redraws each frame; glidingWas holds last tick's choice so newly picked
        /// zones are marked bent once.
        /// </summary>
        private static readonly List<long> gliding = new List<long>();
        private static readonly List<long> glidingWas = new List<long>();
        private static readonly List<(float, long)> nearest = new List<(float, long)>();
        private static readonly List<long> unbanded = new List<long>();
        /// <summary>
        /// Real time before which GlideZones returns null, set one second ahead after a slow frame.
        /// </summary>
        private static float glideAgain = float.NegativeInfinity;

        internal static readonly Perf.Meter GlideMeter =
            Perf.Frame("a surge's fronts drawn every frame (WaterNet.Glide, TideLevels.Glide)", "sheets");

        /// <summary>
        /// Game seconds per real day stretch: a day length of 1800 s gives 86400 / 1800 = 48.
        /// </summary>
        internal static double ModelSpeed { get { return 86400.0 / TideTime.DayLength; } }

        internal static void Register(IWaterProvider provider)
        {
            // Registering the same provider twice has no effect, so every loop below calls it
            // once.
            if (!providers.Contains(provider)) providers.Add(provider);
        }

        internal static void Register(IWaterRecords records)
        {
            if (!recorders.Contains(records)) recorders.Add(records);
        }

        internal static bool Any
        {
            // True as soon as any provider has water; an empty list gives false.
            get { foreach (IWaterProvider p in providers) if (p.Any) return true; return false; }
        }

        internal static bool Moving
        {
            get
            {
                // Visible surge motion alone keeps this true, before any provider is asked.
                if (visibly) return true;
                foreach (IWaterProvider p in providers) if (p.Any && p.Moving) return true;
                return false;
            }
        }

        /// <summary>
        /// Water height with no dam influence: the tide sheet plus the river level at that spot.
        /// </summary>
        internal static float Natural(Vector3 at) { return TideLevels.SheetAt(at) + RiverLevels.Here(at.x, at.z); }

        /// <summary>Whose rivers the world's lengths and levels are measured by.</summary>
        internal enum Lengths { Valheim, Riverheim }

        /// <summary>Riverheim's where it made this world's rivers, Valheim's otherwise.</summary>
        internal static Lengths DefinitionNow
        {
            get { return RiverSources.MadeByRiverheim(WorldGenerator.instance) ? Lengths.Riverheim : Lengths.Valheim; }
        }

        /// <summary>The open sea's level: what a cell's sea reads where no river rises over it.</summary>
        internal static float OpenSea
        {
            // Falls back to 30 when no zone system exists yet, such as before a world loads.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// The share of a river's speed its water drifts at over a sill: how far its top stands
        /// over the higher of its bed and the sill, against the reach it has to drift over, 0..1.
        /// </summary>
        internal static float DriftShare(float bed, float sill, float top, float reach)
        {
            // The negated test also turns a NaN or zero reach into 0. Example: bed 1, sill 2, top
            // 3, reach 4 gives (3 - 2) / 4 = 0.25.
            if (!(reach > 0f)) return 0f;
            return Mathf.Clamp01((top - Math.Max(bed, sill)) / reach);
        }

        /// <summary>
        /// Where a provider holds a pool above zero, the higher of pool and surge wins; elsewhere
        /// the surge offset is returned alone and may be negative.
        /// </summary>
        internal static float Up(float x, float z)
        {
            float pool = Pool(x, z);
            // Read once into a local, since Draw can swap the dictionary from the main thread
            // while this runs elsewhere.
            Dictionary<long, float[]> s = surge;
            if (s == null) return pool;
            float wave = SurgeAt(s, x, z);
            return pool > 0f ? Math.Max(pool, wave) : wave;
        }


        internal static float Pool(float x, float z)
        {
            float up = 0f;
            // Starts at 0 and takes the maximum, so the result is never negative and is 0 with no
            // providers.
            foreach (IWaterProvider p in providers) if (p.Any) up = Math.Max(up, p.Up(x, z));
            return up;
        }

        internal static float Surge(float x, float z)
        {
            Dictionary<long, float[]> s = surge;
            return s == null ? 0f : SurgeAt(s, x, z);
        }

        internal static bool NeedsBend(long zone)
        {
            // The surge's own bent zones are checked first, then each active provider.
            if (SurgeBends(zone)) return true;
            foreach (IWaterProvider p in providers) if (p.Any && p.NeedsBend(zone)) return true;
            return false;
        }

        internal static bool SurgeBends(long zone) { return surgeBend.Count > 0 && surgeBend.Contains(zone); }

        internal static bool Near(long zone)
        {
            foreach (IWaterProvider p in providers) if (p.Any && p.Near(zone)) return true;
            return false;
        }

        /// <summary>
        /// Clears the surge's bent set as well as every provider's, active or not.
        /// </summary>
        internal static void BentAll()
        {
            surgeBend.Clear();
            foreach (IWaterProvider p in providers) p.BentAll();
        }

        internal static bool Snap(Vector3[] points, Vector3[] plane, float[] wx, float[] wz, Matrix4x4 toLocal)
        {
            bool any = false;
            // The |= keeps calling every active provider even after one has snapped, so each one
            // gets to move the points.
            foreach (IWaterProvider p in providers) if (p.Any) any |= p.Snap(points, plane, wx, wz, toLocal);
            return any;
        }

        internal static Vector2 Jet(float x, float z)
        {
            Vector2 net = Vector2.zero;
            // Currents from all active providers add up as vectors.
            foreach (IWaterProvider p in providers) if (p.Any) net += p.Jet(x, z);
            return net;
        }

        internal static float FlowFactor(int point)
        {
            float[] f = factors;
            // No factor array, or a point outside it, reads as 1: the river's own flow unchanged.
            if (f == null || point < 0 || point >= f.Length) return 1f;
            return f[point];
        }

        /// <summary>
        /// Order matters: providers tick first, then their changes are collected, Leave adds fading
        /// ones, each change is tied to a Reach and filtered, factors are rebuilt, and Draw turns
        /// levels into sheets.
        /// </summary>
        internal static void Tick(double now)
        {
            foreach (IWaterProvider p in providers)
            {
                long from = Stopwatch.GetTimestamp();
                p.Tick(now);
                // Times each provider's tick into its own meter.
                Perf.Tick(p).Add(Stopwatch.GetTimestamp() - from, -1L, 1);
            }

            sent.Clear();
            foreach (IWaterProvider p in providers) if (p.Any) p.FlowChanges(sent);
            long start = Stopwatch.GetTimestamp();
            // Must run after sent is filled and before the filter loop, since it both appends
            // leaving changes and records this tick's sent list for the next Leave.
            Leave(now);
            changes.Clear();
            walks.Clear();
            bores.Clear();
            bool fronts = false;
            if (sent.Count > 0)
            {
                // Inflow extras and the river state are refreshed only when there are changes to
                // walk, since both can clear applied and force a Rebuild.
                Extras();
                StateNow(now);
                foreach (FlowChange c in sent)
                {
                    Reach r = ReachOf(c);
                    if (r == null) continue;
                    bool runs = Running(c, r, now);
                    // A change that is not running and whose size is within Still of the flow at
                    // its first point is dropped. Example: own flow 50 gives a threshold of 0.5,
                    // so DQ 0.4 is skipped.
                    if (!runs && Quiet(c.DQ, work.OwnOf(r.Front, 0))) continue;
                    changes.Add(c);
                    walks.Add(new Walk { Change = c, Reach = r, Runs = runs });
                    fronts |= runs;
                }
            }

            // The factor array as it was before this tick, used to spot a change in point count.
            float[] had = factors;
            long built = Stopwatch.GetTimestamp();
            // While any front runs, factors follow the delays every tick. Otherwise they are
            // rebuilt only after fronts stop, when the kept changes moved, or when the point count
            // changed.
            if (fronts)
            {
                Delayed(now);
                delayed = true;
            }
            else if (delayed || Moved() || had != null && had.Length != CurrentField.PointCount)
            {
                Rebuild();
                delayed = false;
            }

            // Captured before Draw updates surging, so the tick on which a surge settles is still
            // timed and Cost gets done = true.
            bool was = surging;
            if (sent.Count > 0 || was) Perf.SurgeFactors.Add(Stopwatch.GetTimestamp() - built, -1L, 1);
            Draw(now, fronts);
            if (was || surging) Cost(now, Stopwatch.GetTimestamp() - start, !surging);
            if (sent.Count > 0 || was || surging) Perf.Surge.Add(Stopwatch.GetTimestamp() - start, -1L, 1);
        }

        private static void Leave(double now)
        {
            // Changes a provider is sending again are no longer treated as leaving.
            leaving.RemoveAll(c => Sends(c));
            foreach (FlowChange c in last)
            {
                // Only changes with a History can fade out; others simply vanish. Ones already
                // leaving are not added twice.
                if (c.History == null || Sends(c) || leaving.Exists(l => Same(l, c))) continue;
                FlowChange gone = c;
                gone.DQ = 0f;
                // Records the drop to zero in the history, so delayed reads below the dam see the
                // flow return to normal as the front travels.
                gone.History.Report(now, 0f);
                leaving.Add(gone);
            }

            last.Clear();
            last.AddRange(sent);
            for (int i = 0; i < leaving.Count; i++)
            {
                Reach r = ReachOf(leaving[i]);
                // A leaving change is kept until its reach is gone or its history no longer
                // spreads enough to run; i-- keeps the loop on the entry that slid into this slot.
                if (r == null || !Running(leaving[i], r, now)) leaving.RemoveAt(i--);
                else sent.Add(leaving[i]);
            }
        }

        private static bool Sends(FlowChange c)
        {
            return sent.Exists(s => Same(s, c));
        }

        private static bool Same(FlowChange a, FlowChange b)
        {
            // Two changes match when they share a non-zero key, when both keys are 0 and they sit
            // at the same point, or when they share one History object.
            return a.Key == b.Key && (a.Key != 0L || a.Point == b.Point)
                || a.History != null && ReferenceEquals(a.History, b.History);
        }

        internal static int Fronts
        {
            get
            {
                int count = 0;
                // Counts the walks whose front is running this tick.
                foreach (Walk w in walks) if (w.Runs) count++;
                return count;
            }
        }

        /// <summary>
        /// Fills into with one row per sent change: its front (null if it has no reach), whether
        /// its walk runs, and the level at each front point from the last leveling (0 for points
        /// left unleveled). Jumps are reported with the key of their walk's change.
        /// </summary>
        internal static void Changes(List<(FlowChange, Front, bool, float[])> into, List<(long, double, float, float)> jumps)
        {
            into.Clear();
            jumps.Clear();
            foreach (FlowChange c in sent)
            {
                Front f = reaches.TryGetValue((c.Point, c.Key), out Reach r) ? r.Front : null;
                float[] levels = f != null ? new float[f.Points.Length] : null;
                for (int k = 0; levels != null && k < levels.Length; k++)
                {
                    int p = f.Points[k];
                    // A point counts as leveled only when its Leveled stamp matches the current
                    // Level0 generation.
                    levels[k] = p < work.Leveled.Length && work.Leveled[p] == work.Level0 ? work.Level[p] : 0f;
                }

                bool runs = false;
                // Leaving changes appended by Leave are matched by point and key, so they report
                // running only if their own walk runs.
                foreach (Walk w in walks) runs |= w.Runs && w.Change.Point == c.Point && w.Change.Key == c.Key;
                into.Add((c, f, runs, levels));
            }

            foreach (Jump j in bores)
                if (j.Walk < walks.Count) jumps.Add((walks[j.Walk].Change.Key, j.At, j.Before, j.By));
        }

        /// <summary>
        /// Builds a detached snapshot for inspection: one SurgeWalk per reach with copies of its
        /// front arrays and levels, plus one SurgeZone for each laid zone whose 64-unit square
        /// overlaps the box x0..x1, z0..z1.
        /// </summary>
        internal static SurgeState State(float x0, float x1, float z0, float z1)
        {
            SurgeState state = new SurgeState { Now = HydrologyClock.Now };
            RiverLevels.Plan plan = CurrentField.LevelPlan;
            state.Drawn = plan != null && plan.OwnerAt != null && RiverLevels.Wanted;
            // Order of reaches as the dictionary lists them; SurgeZone.Walk indexes into it, and
            // the first reach owning a node there wins, as in Nodes.
            List<Reach> order = new List<Reach>();
            SortedSet<long> zones = new SortedSet<long>();
            foreach (KeyValuePair<(int, long), Reach> entry in reaches)
            {
                Reach r = entry.Value;
                order.Add(r);
                Front f = r.Front;
                int mouth = f.Mouth;
                SurgeWalk walk = new SurgeWalk
                {
                    Key = entry.Key.Item2, Point = entry.Key.Item1, Ends = r.Ends, Mouth = mouth,
                    X = r.Change.X, Z = r.Change.Z, DQ = r.Change.DQ, Found = r.Zones != null
                };
                // Walk stays -1 for a reach that no walk uses this tick.
                for (int i = 0; i < walks.Count; i++)
                {
                    if (walks[i].Reach != r) continue;
                    walk.Walk = i;
                    walk.Runs = walks[i].Runs;
                }

                walk.Leaving = leaving.Exists(l => Same(l, r.Change));
                Patches patches = r.Zones;
                if (patches != null)
                {
                    walk.Islands = patches.Islands;
                    walk.Shifted = patches.Shifted;
                    walk.Caught = patches.Caught;
                    walk.Waited = patches.Waited;
                    foreach (long key in patches.Zones.Keys)
                    {
                        int zx = (int)(key >> 32);
                        int zz = (int)(uint)key;
                        // A zone is included when its square, centre zx*64 and half-size 32,
                        // overlaps the box on both axes.
                        if (zx * ArmJoin + 32f >= x0 && zx * ArmJoin - 32f <= x1 && zz * ArmJoin + 32f >= z0 &&
                            zz * ArmJoin - 32f <= z1)
                            zones.Add(key);
                    }
                }

                // Points from the dam down to the mouth, inclusive.
                int count = mouth + 1;
                float[] soonest = f.Soonest;
                walk.Points = new int[count];
                walk.PX = new float[count];
                walk.PZ = new float[count];
                walk.Along = new float[count];
                walk.Delay = new float[count];
                walk.Soonest = new float[count];
                walk.Level = new float[count];
                for (int k = 0; k < count; k++)
                {
                    int p = f.Points[k];
                    walk.Points[k] = p;
                    walk.PX[k] = f.X[k];
                    walk.PZ[k] = f.Z[k];
                    walk.Along[k] = f.Along[k];
                    walk.Delay[k] = f.Delay[k];
                    walk.Soonest[k] = soonest[k];
                    walk.Level[k] = p < work.Leveled.Length && work.Leveled[p] == work.Level0 ? work.Level[p] : 0f;
                }

                if (f.Ways != null)
                {
                    walk.Ways = new float[f.Ways.Length][];
                    walk.Parts = new float[f.Ways.Length][];
                    for (int w = 0; w < f.Ways.Length; w++)
                    {
                        walk.Ways[w] = new float[count];
                        walk.Parts[w] = new float[count];
                        Array.Copy(f.Ways[w], walk.Ways[w], count);
                        Array.Copy(f.Parts[w], walk.Parts[w], count);
                    }
                }

                // Only running walks with a history report jumps and a toe; jumps are taken from
                // the last 300 s.
                if (walk.Walk >= 0 && walk.Runs && r.Change.History != null)
                {
                    List<(double, float, float, float)> got = new List<(double, float, float, float)>();
                    r.Change.History.Jumps(state.Now - 300.0, FrontStep * work.OwnOf(f, 0), got);
                    foreach ((double, float, float, float) j in got)
                        walk.Jumps.Add(new[] { (float)(state.Now - j.Item1), j.Item3, j.Item4 });
                    if (got.Count > 0)
                    {
                        // Seconds since the newest jump; the toe is placed where the soonest
                        // arrival time equals this.
                        float since = (float)(state.Now - got[got.Count - 1].Item1);
                        int k = -1;
                        while (k + 1 < count && soonest[k + 1] <= since) k++;
                        if (k >= 0)
                        {
                            // Interpolates between point k and the next by time. Example: soonest
                            // 10 and 20, since 14 gives t = 0.4, 40% of the way along that
                            // segment.
                            float t = k + 1 < count && soonest[k + 1] > soonest[k]
                                ? (since - soonest[k]) / (soonest[k + 1] - soonest[k])
                                : 0f;
                            int k1 = Math.Min(k + 1, count - 1);
                            walk.Toe = f.Along[k] + (f.Along[k1] - f.Along[k]) * t;
                            walk.ToeX = f.X[k] + (f.X[k1] - f.X[k]) * t;
                            walk.ToeZ = f.Z[k] + (f.Z[k1] - f.Z[k]) * t;
                            walk.ToeLevel = walk.Level[k];
                        }
                    }
                }

                state.Walks.Add(walk);
            }

            Dictionary<long, float[]> s = surge;
            double now = state.Now;
            foreach (long key in zones)
            {
                SurgeZone zone = new SurgeZone
                {
                    ZX = (int)(key >> 32), ZZ = (int)(uint)key, Drawn = new float[1089], Target = new float[1089],
                    Time = new float[1089], Shift = new float[1089], Owner = new int[1089], Walk = new int[1089]
                };
                if (s != null && s.TryGetValue(key, out float[] drawn)) Array.Copy(drawn, zone.Drawn, drawn.Length);
                // probe = true leaves the shared band lists alone and only reports the target
                // sheet.
                Nodes(key, state.Drawn, zone.Target, now, out bool _, true);
                // Each node starts with NaN times and owners of -1, filled from the first reach
                // whose patch owns it.
                for (int m = 0; m < 1089; m++)
                {
                    zone.Time[m] = zone.Shift[m] = float.NaN;
                    zone.Owner[m] = zone.Walk[m] = -1;
                    for (int i = 0; i < order.Count; i++)
                    {
                        Reach r = order[i];
                        Patches patches = r.Zones;
                        if (patches == null || !patches.Zones.TryGetValue(key, out Patch patch) || patch.Owner[m] < 0)
                            continue;
                        float shift = ShiftOf(patches, r, patch, m);
                        zone.Owner[m] = patch.Owner[m];
                        zone.Walk[m] = i;
                        zone.Shift[m] = shift;
                        // The node's arrival time: the front's soonest time at its place on the
                        // walk plus any shift round an island.
                        zone.Time[m] = SoonestOn(r.Front, patch.Seg[m], patch.Frac[m]) + shift;
                        break;
                    }
                }

                state.Zones.Add(zone);
            }

            return state;
        }

        /// <summary>
        /// Adds one surging tick to the totals; once done, writes one status line with averages,
        /// then resets the totals and the glide statistics.
        /// </summary>
        private static void Cost(double now, long ticks, bool done)
        {
            if (double.IsNaN(costFrom)) costFrom = now;
            costTicks += ticks;
            costMost = Math.Max(costMost, ticks);
            costTicked++;
            costBent += surgeBend.Count;
            costDams = Math.Max(costDams, reaches.Count);
            if (!done) return;
            // Milliseconds per Stopwatch tick, to turn tick counts into times.
            double ms = 1000.0 / Stopwatch.Frequency;
            string glide = glideFrames > 0
                ? string.Format(CultureInfo.InvariantCulture,
                    "; its fronts drawn every frame between: {0:0.00} ms a frame over {1} frames (at most {2:0.00}), {3:0.0} sheets a frame, {4} frames over {5:0.0} ms",
                    glideTicks * ms / glideFrames, glideFrames, glideMost * ms, (double)glideSheets / glideFrames,
                    glideSlow, GlideBudget)
                : "";
            Status.Write(string.Format(CultureInfo.InvariantCulture,
                "water: a surge ran {0:0} s below {1} dam{2} and settled: {3:0.00} ms a tick on the main thread over {4} ticks (at most {5:0.00}), {6} zone sheets bent again for it",
                now - costFrom, costDams, costDams == 1 ? "" : "s", costTicks * ms / costTicked, costTicked,
                costMost * ms, costBent) + glide);
            costFrom = double.NaN;
            costBent = costTicked = costMost = costTicks = 0;
            costDams = 0;
            glideSlow = glideSheets = glideFrames = glideMost = glideTicks = 0;
        }

        private static bool Moved()
        {
            // A different number of kept changes always counts as a move.
            if (changes.Count != applied.Count) return true;
            for (int i = 0; i < changes.Count; i++)
            {
                FlowChange now = changes[i];
                FlowChange was = applied[i];
                // A change moves when its point differs or its DQ shifts by more than 2% of the
                // point's flow times its stage, with Still as the floor. Example: flow 100, stage
                // 1 gives a threshold of 2.
                if (now.Point != was.Point || Math.Abs(now.DQ - was.DQ) >
                    ArmPart * Math.Max(CurrentField.FlowOf(now.Point) * now.Stage, Still))
                    return true;
            }

            return false;
        }

        private static void Rebuild()
        {
            // Records what this build used, so Moved compares later ticks against it.
            applied.Clear();
            applied.AddRange(changes);
            walked.Clear();
            int count = CurrentField.PointCount;
            // With nothing to walk or no points the factors drop to null, which FlowFactor reads
            // as 1.
            if (walks.Count == 0 || count <= 0)
            {
                factors = null;
                return;
            }

            float[] f = new float[count];
            for (int i = 0; i < count; i++) f[i] = 1f;
            work.Size(count);
            // Instant factors: each change's full DQ is added at every point of its front, with no
            // travel time.
            Summed(f, walks, work);
            factors = f;
        }

        /// <summary>
        /// Returns the cached Reach for a change, or builds a new one when the field, the river
        /// scale, the speed settings or the change's end point differ from the cached one. Returns
        /// null when there is no field or the change has no valid point or end.
        /// </summary>
        private static Reach ReachOf(FlowChange c)
        {
            object token = CurrentField.Token;
            if (token == null || c.Point < 0 || c.Ends < 0) return null;
            float scale = RiverLevels.ScaleNow;
            float speed = CurrentField.Speed.Value;
            float most = CurrentField.MaxSpeed.Value;
            (int, long) key = (c.Point, c.Key);
            // Any field token, scale, speed, max speed or end mismatch throws the cached front
            // away.
            if (!reaches.TryGetValue(key, out Reach r) || r.Field != token || r.Scale != scale || r.Speed != speed ||
                r.Most != most || r.Ends != c.Ends)
            {
                Front f = CurrentField.FrontOf(c.Point)?.Until(c.Ends);
                if (f == null) return null;
                Reach fresh = new Reach
                {
                    Front = f, Line = f, Ends = c.Ends, Field = token, Scale = scale, Speed = speed, Most = most
                };
                // Zones laid for the same field and end are kept, since they were laid on the same
                // line; Draw drops them if the level plan has changed.
                if (r != null && r.Field == token && r.Ends == c.Ends && r.Zones != null) fresh.Zones = r.Zones;
                reaches[key] = r = fresh;
                // A new front invalidates the last Rebuild.
                applied.Clear();
            }

            Patches zones = r.Zones;
            // Once Arms has split this reach's line into ways round islands, the reach switches to
            // the split front. Step is reset to NaN so JumpsOf measures it again.
            if (zones != null && zones.Front != null && ReferenceEquals(zones.Base, r.Line) &&
                !ReferenceEquals(r.Front, zones.Front))
            {
                r.Front = zones.Front;
                r.Step = float.NaN;
            }

            // Marks the reach as used this tick, so Draw keeps it.
            r.Used = true;
            r.Change = c;
            return r;
        }

        private static void Extras()
        {
            object token = CurrentField.Token;
            int built = Inflows.Built;
            // Rebuilt only when the field or the inflow build count changes.
            if (extraFor == token && extraBuilt == built) return;
            extraFor = token;
            extraBuilt = built;
            // New inflow extras change own flows, so instant factors must be rebuilt.
            applied.Clear();
            float[] extra = null;
            int count = CurrentField.PointCount;
            if (token != null && count > 0)
            {
                streams.Clear();
                Inflows.Streams(streams);
                foreach ((float x, float z, float q) in streams)
                {
                    // Streams whose walk onto the field fails add nothing.
                    if (!CurrentField.StreamWalk(x, z, q, streamWalk, streamFlow, out float from)) continue;
                    if (extra == null) extra = new float[count];
                    // The array is created only once some stream lands, so with no inflows Extra
                    // stays null and adds nothing.
                    Credit(extra, streamWalk, streamFlow, from, q);
                }
            }

            work.Extra = extra;
        }

        /// <summary>
        /// Spreads a stream's flow q down its walk, fading it as the walk's flow rises past the
        /// flow at the join. Example: q 5, from 10: flows 10, 13, 15 credit 5, 2, then stop at 0.
        /// </summary>
        internal static void Credit(float[] extra, IList<int> walk, IList<float> flow, float from, float q)
        {
            for (int i = 0; i < walk.Count; i++)
            {
                float left = q - Math.Max(0f, flow[i] - from);
                // Stops at the first point where the stream's share is used up, since flow is
                // taken to rise along the walk.
                if (left <= 0f) break;
                extra[walk[i]] += left;
            }
        }

        private static void StateNow(double now)
        {
            double instant = HydrologyClock.LevelInstant(now);
            // Only a new level instant reads the river state again.
            if (instant == stateAt) return;
            stateAt = instant;
            RiverLevels.State state = RiverLevels.StateAt(now);
            // A state equal to the current one is kept, so only a real change clears applied and
            // forces a Rebuild.
            if (work.State == null || !work.State.Equals(state))
            {
                work.State = state;
                applied.Clear();
            }
        }

        private static bool Running(FlowChange c, Reach r, double now)
        {
            // Changes without a history never run: they are applied at their full DQ at once.
            if (c.History == null || r == null) return false;
            Front f = r.Front;
            // Looks back over the longer of the last point's latest arrival and twice the mouth's
            // latest arrival, capped at 300 s. Example: latest 40 at the last point and 30 at the
            // mouth gives 60 s.
            double span = Math.Min(300.0, (double)Math.Max(f.Latest(f.Points.Length - 1), 2f * f.Latest(f.Mouth)));
            // Runs when the history's spread over that window exceeds FrontStep of the first
            // point's own flow. Example: own flow 50 needs a spread above 5.
            return c.History.Spread(now - span) > FrontStep * work.OwnOf(f, 0);
        }

        private static float Sent(FlowChange c, double now, float delay)
        {
            // Reads the dam's flow as it was delay seconds ago, capped at 300 s; without a history
            // the current DQ is used.
            if (c.History != null) return c.History.At(now - Math.Min((double)delay, 300.0));
            return c.DQ;
        }

        /// <summary>
        /// Flow reaching front point k now: a non-running walk gives its DQ at once, one way reads
        /// the history at the point's delay, and several ways add their shares, each at its own
        /// delay.
        /// </summary>
        private static float Arriving(Walk w, double now, int k)
        {
            if (!w.Runs) return w.Change.DQ;
            Front f = w.Reach.Front;
            if (f.Ways == null) return Sent(w.Change, now, f.Delay[k]);
            float sum = 0f;
            for (int v = 0; v < f.Ways.Length; v++)
            {
                float part = f.Parts[v][k];
                if (part > 0f) sum += part * Sent(w.Change, now, f.Ways[v][k]);
            }

            return sum;
        }

        /// <summary>
        /// The flow the front will carry back from the mouth: it reads the history at 2 × mouth
        /// delay − own delay. Example: mouth delay 100 and point delay 30 look back 170 s (capped
        /// at 300).
        /// </summary>
        private static float Due(Walk w, double now, int k)
        {
            if (!w.Runs) return w.Change.DQ;
            Front f = w.Reach.Front;
            if (f.Ways == null) return Sent(w.Change, now, 2f * f.Delay[f.Mouth] - f.Delay[k]);
            float sum = 0f;
            for (int v = 0; v < f.Ways.Length; v++)
            {
                float part = f.Parts[v][k];
                if (part > 0f) sum += part * Sent(w.Change, now, 2f * f.Ways[v][f.Mouth] - f.Ways[v][k]);
            }

            return sum;
        }

        private static void Shares(float[] into, List<Walk> list, Work on, double now, bool all)
        {
            // A new stamp marks the points touched this call without clearing the arrays.
            on.Stamp++;
            foreach (Walk w in list)
            {
                Front f = w.Reach.Front;
                float[] soonest = f.Soonest;
                // Without all, only points the front reaches within 300 s are refreshed; farther
                // points keep their previous factor.
                for (int k = 0; k < f.Points.Length && (all || soonest[k] <= 300.0); k++)
                {
                    int p = f.Points[k];
                    on.Mark[p] = on.Stamp;
                    on.Sums[p] = 0f;
                    // Own flow is taken from the first front to mark a point, so shared points use
                    // one own flow.
                    on.Own[p] = on.OwnOf(f, k);
                }
            }

            foreach (Walk w in list)
            {
                Front f = w.Reach.Front;
                for (int k = 0; k < f.Points.Length; k++)
                    if (on.Mark[f.Points[k]] == on.Stamp) on.Sums[f.Points[k]] += Arriving(w, now, k);
            }

            foreach (Walk w in list)
            {
                Front f = w.Reach.Front;
                float[] soonest = f.Soonest;
                for (int k = 0; k < f.Points.Length && (all || soonest[k] <= 300.0); k++)
                {
                    int p = f.Points[k];
                    // Factor is 1 plus summed flow over own flow, clamped 0..3. Example: own 40,
                    // sum 20 gives 1.5; sum -60 gives -0.5, clamped to 0.
                    into[p] = Mathf.Clamp(1f + on.Sums[p] / on.Own[p], 0f, 3f);
                }
            }
        }

        private static void Summed(float[] into, List<Walk> list, Work on)
        {
            // Same scheme as Shares but with each change's full DQ, counted once per walk at every
            // front point.
            on.Stamp++;
            foreach (Walk w in list)
            {
                Front f = w.Reach.Front;
                for (int k = 0; k < f.Points.Length; k++)
                {
                    int p = f.Points[k];
                    if (on.Mark[p] != on.Stamp)
                    {
                        on.Mark[p] = on.Stamp;
                        on.Sums[p] = 0f;
                        on.Own[p] = on.OwnOf(f, k);
                    }

                    on.Sums[p] += w.Change.DQ;
                }
            }

            foreach (Walk w in list)
                foreach (int p in w.Reach.Front.Points)
                    into[p] = Mathf.Clamp(1f + on.Sums[p] / on.Own[p], 0f, 3f);
        }

        internal static bool Quiet(float dq, float own)
        {
            // Example: own flow 50 makes |dq| up to 0.5 quiet.
            return Math.Abs(dq) <= Still * own;
        }

        /// <summary>
        /// Builds delayed factors while fronts run: it reuses the published array when the walks
        /// still use the same reaches, and otherwise starts a fresh one filled with 1.
        /// </summary>
        private static void Delayed(double now)
        {
            int count = CurrentField.PointCount;
            if (count <= 0)
            {
                factors = null;
                return;
            }

            float[] f = factors;
            bool fresh = f == null || f.Length != count || walked.Count != walks.Count;
            // Any reach that differs at any position forces a fresh array.
            for (int i = 0; i < walks.Count && !fresh; i++) fresh = walked[i] != walks[i].Reach;
            if (fresh)
            {
                f = new float[count];
                for (int i = 0; i < count; i++) f[i] = 1f;
                walked.Clear();
                foreach (Walk w in walks) walked.Add(w.Reach);
            }

            work.Size(count);
            float clock = Time.realtimeSinceStartup;
            // A fresh array is always filled in full; after that, far points are refreshed at most
            // once a real second.
            bool all = fresh || clock - allAt >= 1f;
            if (all) allAt = clock;
            Shares(f, walks, work, now, all);
            // A fresh array is published only after it is filled; a reused one was already updated
            // in place.
            if (fresh) factors = f;
        }

        /// <summary>
        /// Levels every point from the dam to the mouth of each walk. It sums the flow arriving now
        /// (Front) and the flow due back (Back) over all walks, adds up upstream from the mouth the
        /// head each point holds over the one below (Held), then applies Rule.
        /// </summary>
        private static void Levels(List<Walk> list, Work on, double now)
        {
            // New generation: points whose Leveled stamp differs are treated as unleveled without
            // clearing the arrays.
            on.Level0++;
            on.Points.Clear();
            foreach (Walk w in list)
            {
                Front f = w.Reach.Front;
                for (int mouth = f.Mouth, k = 0; k <= mouth; k++)
                {
                    int p = f.Points[k];
                    if (on.Leveled[p] != on.Level0)
                    {
                        // The first walk to reach a point sets its height, own flow, stage, fall
                        // and downstream neighbour; later walks only add their flows.
                        on.Leveled[p] = on.Level0;
                        on.Front[p] = on.Back[p] = 0f;
                        on.Next[p] = k < mouth ? f.Points[k + 1] : -1;
                        on.Height[p] = f.Height[k];
                        on.Own[p] = on.OwnOf(f, k);
                        on.Stage[p] = on.StageOf(f, k);
                        // Fall is the drop in rise to the next point; the mouth has none.
                        on.Fall[p] = k < mouth ? f.Rise[k] - f.Rise[k + 1] : 0f;
                        on.Points.Add(p);
                    }

                    on.Front[p] += Arriving(w, now, k);
                    on.Back[p] += Due(w, now, k);
                }
            }

            // Settled marks points done in the upstream pass, so a shared point is only settled
            // once.
            on.Settled++;
            foreach (Walk w in list)
            {
                Front f = w.Reach.Front;
                // Walks from the mouth up, so the point below is settled before the point above
                // adds onto it.
                for (int k = f.Mouth; k >= 0; k--)
                {
                    int p = f.Points[k];
                    if (on.Seen[p] == on.Settled) continue;
                    on.Seen[p] = on.Settled;
                    int below = on.Next[p];
                    // Flow ratio held over both arrival and return: 1 + Lasted / own, with flows
                    // floored at -own so no point loses more than its own flow.
                    double rise = 1.0 + (double)Lasted(Math.Max(on.Front[p], -on.Own[p]),
                        Math.Max(on.Back[p], -on.Own[p])) / on.Own[p];
                    // Head held: the head below plus stage² × fall × (rise² − 1). Example: stage
                    // 1, fall 0.5, own 100, lasted 20 gives rise 1.2 and 0.5 × 0.44 = 0.22.
                    on.Held[p] = (below >= 0 ? on.Held[below] : 0f) +
                                 (float)((double)on.Stage[p] * on.Stage[p] * on.Fall[p] * (rise * rise - 1.0));
                }
            }

            foreach (int p in on.Points) on.Level[p] = Rule(on, p, on.Front[p], on.Back[p]);
        }

        /// <summary>
        /// Level offset at one point: the held head, with its sign matched to the arriving flow,
        /// plus the change between arriving and due flow times height, kept between 0 and what is
        /// still needed to reach the full level.
        /// </summary>
        private static float Rule(Work on, int i, float arriving, float due)
        {
            // Flows below -own are floored, as a point cannot lose more water than it carries.
            float a = Math.Max(arriving, -on.Own[i]);
            float b = Math.Max(due, -on.Own[i]);
            // Held head only counts in the direction of the arriving flow; it is dropped when it
            // points the other way.
            float held = a > 0f ? Math.Max(0f, on.Held[i]) : a < 0f ? Math.Min(0f, on.Held[i]) : on.Held[i];
            float full = a * on.Height[i] - held;
            float change = (a - b) * on.Height[i];
            // Example: height 0.01, a 50, b 20, held 0.1: full 0.4, change 0.3 lies within 0..0.4,
            // so level = 0.4.
            float level = held + Mathf.Clamp(change, Math.Min(0f, full), Math.Max(0f, full));
            // Offsets within 0.5 mm snap to 0, so still water draws nothing.
            return Math.Abs(level) <= 0.0005f ? 0f : level;
        }

        /// <summary>
        /// Delay of the first way at a place on r's front, as seen from walk w's front.
        /// </summary>
        private static float DelayOn(Reach w, Reach r, int seg, float frac)
        {
            return WayOn(w, r, seg, frac, 0, out float _);
        }

        /// <summary>
        /// Time w's water takes to reach a place given as a segment and fraction on r's front. It
        /// finds that point in w's front through a lazily built index, and returns NaN when w's
        /// front does not pass there. With ways, part gives the share carried on way v.
        /// </summary>
        private static float WayOn(Reach w, Reach r, int seg, float frac, int v, out float part)
        {
            Front line = r.Front;
            Front own = w.Front;
            part = 1f;
            int at = seg;
            if (w != r)
            {
                if (w.Index == null)
                {
                    // The index maps each point to its first position in w's front, built once per
                    // reach.
                    w.Index = new Dictionary<int, int>();
                    for (int g = 0; g < own.Points.Length; g++)
                        if (!w.Index.ContainsKey(own.Points[g])) w.Index[own.Points[g]] = g;
                }

                if (!w.Index.TryGetValue(line.Points[seg], out at)) return float.NaN;
            }

            if (own.Ways == null)
            {
                // Without ways, the step along the segment is taken from r's own delays.
                float step = seg + 1 < line.Points.Length ? (line.Delay[seg + 1] - line.Delay[seg]) * frac : 0f;
                return own.Delay[at] + step;
            }

            float[] way = own.Ways[v];
            float[] parts = own.Parts[v];
            // The way is interpolated only when w's next point is also r's next point; otherwise
            // the step is taken from r's line.
            bool follows = at + 1 < own.Points.Length && seg + 1 < line.Points.Length &&
                           own.Points[at + 1] == line.Points[seg + 1];
            part = follows ? parts[at] + (parts[at + 1] - parts[at]) * frac : parts[at];
            if (follows) return way[at] + (way[at + 1] - way[at]) * frac;
            return way[at] + (seg + 1 < line.Points.Length ? (line.Delay[seg + 1] - line.Delay[seg]) * frac : 0f);
        }

        /// <summary>
        /// Returns seconds since the jump, as seen from a point delay tau downstream (capped at 300
        /// s). Held ramps 0..1 over the jump's width and reaches 1 at the jump time; a zero width
        /// makes it a step.
        /// </summary>
        private static float Since(Jump j, double now, float tau, out float held)
        {
            double from = now - Math.Min((double)tau, 300.0);
            held = j.Width > 0f
                ? Mathf.Clamp01((float)((from - j.At) / j.Width) + 1f)
                : from >= j.At ? 1f : 0f;
            return (float)(from - j.At);
        }

        /// <summary>
        /// Level at a place on r's front, summing every walk's arriving and due flow at its own
        /// delay (plus shift), then reshaping each jump's step as a bore. The result is taken from
        /// Rule at both ends of the segment and interpolated.
        /// </summary>
        private static float BandLevel(List<Walk> list, List<Jump> jumps, Work on, Reach r, int seg, float frac,
            double now, float shift = 0f)
        {
            Front a = r.Front;
            int next = seg + 1 < a.Points.Length ? seg + 1 : seg;
            int p0 = a.Points[seg];
            int p1 = a.Points[next];
            // Falls back to whichever end was leveled; if neither was, the place draws nothing.
            if (on.Leveled[p1] != on.Level0) p1 = p0;
            else if (on.Leveled[p0] != on.Level0) p0 = p1;
            if (on.Leveled[p0] != on.Level0) return 0f;
            float t = p1 == p0 ? 0f : frac;
            float arriving = 0f;
            float due = 0f;
            // With one single-way walk, the flow ahead of a jump is simply its pre-jump flow and
            // need not be summed.
            bool alone = list.Count == 1;
            for (int j = 0; j < list.Count; j++)
            {
                Walk w = list[j];
                Front f = w.Reach.Front;
                if (f.Ways == null)
                {
                    float delay = DelayOn(w.Reach, r, seg, frac) + shift;
                    // A walk whose front does not pass this place adds nothing.
                    if (float.IsNaN(delay)) continue;
                    arriving += w.Runs ? Sent(w.Change, now, delay) : w.Change.DQ;
                    due += w.Runs ? Sent(w.Change, now, 2f * f.Delay[f.Mouth] - delay) : w.Change.DQ;
                }
                else
                {
                    alone = false;
                    for (int v = 0; v < f.Ways.Length; v++)
                    {
                        float delay = WayOn(w.Reach, r, seg, frac, v, out float part) + shift;
                        // Once one way misses this place the walk has no more to add, so the
                        // remaining ways are skipped.
                        if (float.IsNaN(delay)) break;
                        if (part <= 0f) continue;
                        arriving += part * (w.Runs ? Sent(w.Change, now, delay) : w.Change.DQ);
                        due += part * (w.Runs ? Sent(w.Change, now, 2f * f.Ways[v][f.Mouth] - delay) : w.Change.DQ);
                    }
                }
            }

            // Bores need the local height, depth and speed, interpolated like the flows.
            if (jumps.Count > 0)
            {
                float height = on.Height[p0] + (on.Height[p1] - on.Height[p0]) * t;
                float depth = a.Depth[seg] + (a.Depth[next] - a.Depth[seg]) * frac;
                float speed = a.Speed[seg] + (a.Speed[next] - a.Speed[seg]) * frac;
                foreach (Jump jump in jumps)
                {
                    if (jump.Walk >= list.Count) continue;
                    Walk w = list[jump.Walk];
                    Front f = w.Reach.Front;
                    for (int y = 0; y < f.WayCount; y++)
                    {
                        float delay = WayOn(w.Reach, r, seg, frac, y, out float part) + shift;
                        if (float.IsNaN(delay)) break;
                        if (part <= 0f) continue;
                        float since = Since(jump, now, delay, out float held);
                        // A jump counts from its lead before arrival until its span after.
                        if (since < -jump.Lead || since > jump.Span) continue;
                        // Depth ahead of the bore: the jump's own pre-jump flow plus, when several
                        // walks or ways overlap, their flow at the time the jump reached this
                        // place.
                        float ahead = alone
                            ? jump.Before
                            : part * jump.Before + Ahead(list, r, seg, frac,
                                Math.Min(now, jump.At + Math.Min((double)delay, 300.0)), shift, jump.Walk, y);
                        // Swaps the smooth held step for the bore's shape, scaled by the jump size
                        // and this way's share.
                        arriving += part * jump.By * (Bore.Shape(since * speed, part * jump.By * height,
                            Math.Max(ArmShallow, depth + ahead * height), delay, out float _) - held);
                    }
                }
            }

            float level = Rule(on, p0, arriving, due);
            // Interpolates between the two end levels by the same t used for heights.
            return p1 != p0 ? level + (Rule(on, p1, arriving, due) - level) * t : level;
        }

        /// <summary>
        /// Foam at a place: the highest foam any current bore's shape gives there, read from the
        /// shared work.
        /// </summary>
        private static float BandWhite(Reach r, int seg, float frac, double now, float shift)
        {
            Front a = r.Front;
            int next = seg + 1 < a.Points.Length ? seg + 1 : seg;
            int p0 = a.Points[seg];
            int p1 = a.Points[next];
            // Points outside the work arrays or unleveled give no foam.
            if (p0 >= work.Leveled.Length || p1 >= work.Leveled.Length || work.Leveled[p0] != work.Level0) return 0f;
            if (work.Leveled[p1] != work.Level0) p1 = p0;
            float height = work.Height[p0] + (work.Height[p1] - work.Height[p0]) * (p1 == p0 ? 0f : frac);
            float depth = a.Depth[seg] + (a.Depth[next] - a.Depth[seg]) * frac;
            float speed = a.Speed[seg] + (a.Speed[next] - a.Speed[seg]) * frac;
            float white = 0f;
            bool alone = walks.Count == 1 && walks[0].Reach.Front.Ways == null;
            foreach (Jump jump in bores)
            {
                // Only rising jumps (By > 0) make foam.
                if (jump.Walk >= walks.Count || jump.By <= 0f) continue;
                Walk w = walks[jump.Walk];
                Front f = w.Reach.Front;
                for (int y = 0; y < f.WayCount; y++)
                {
                    float delay = WayOn(w.Reach, r, seg, frac, y, out float part) + shift;
                    if (float.IsNaN(delay)) break;
                    if (part <= 0f) continue;
                    float since = Since(jump, now, delay, out float _);
                    // Foam starts at arrival, with no lead before it, unlike BandLevel.
                    if (since < 0f || since > jump.Span) continue;
                    float ahead = alone
                        ? jump.Before
                        : part * jump.Before + Ahead(walks, r, seg, frac,
                            Math.Min(now, jump.At + Math.Min((double)delay, 300.0)), shift, jump.Walk, y);
                    Bore.Shape(since * speed, part * jump.By * height, Math.Max(ArmShallow, depth + ahead * height),
                        delay, out float foam);
                    white = Math.Max(white, foam);
                }
            }

            return white;
        }

        /// <summary>
        /// Flow from every other walk and way at a place at time at, leaving out the jump's own
        /// walk and way: the water already standing ahead of that jump.
        /// </summary>
        private static float Ahead(List<Walk> list, Reach r, int seg, float frac, double at, float shift, int walk,
            int way)
        {
            float sum = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                Walk w = list[i];
                Front f = w.Reach.Front;
                for (int e = 0; e < f.WayCount; e++)
                {
                    if (i == walk && e == way) continue;
                    float delay = WayOn(w.Reach, r, seg, frac, e, out float part) + shift;
                    if (float.IsNaN(delay)) break;
                    if (part > 0f) sum += part * (w.Runs ? Sent(w.Change, at, delay) : w.Change.DQ);
                }
            }

            return sum;
        }

        /// <summary>
        /// Adds walk k's recent jumps as bores, at most the last eight, each with a lead before
        /// arrival and a span covering the bore's longest length along the front.
        /// </summary>
        private static void JumpsOf(List<Walk> list, int k, Work on, double now, List<Jump> into)
        {
            Walk w = list[k];
            Front f = w.Reach.Front;
            // Only running walks with a history and points can carry jumps.
            if (!w.Runs || w.Change.History == null || f.Points.Length == 0) return;
            float latest = f.Latest(f.Mouth);
            if (jumped == null) jumped = new List<(double, float, float, float)>();
            // Looks back to the front's latest mouth arrival plus BoreTime, capped at 300 s.
            w.Change.History.Jumps(now - Math.Min(300.0, (double)(latest + BoreTime)), FrontStep * on.OwnOf(f, 0),
                jumped);
            if (jumped.Count == 0) return;
            // Step, the largest delay gap between neighbouring points, is measured once per front
            // and gives the lead before arrival.
            if (float.IsNaN(w.Reach.Step))
            {
                float step = 0f;
                for (int e = 0; e < f.Mouth; e++) step = Math.Max(step, f.Delay[e + 1] - f.Delay[e]);
                w.Reach.Step = step;
            }

            for (int i = Math.Max(0, jumped.Count - 8); i < jumped.Count; i++)
            {
                (double at, float width, float before, float by) = jumped[i];
                float span = 0f;
                // Span is the longest time a bore of this size takes to pass any point: its length
                // over local speed, with speed floored at 0.5.
                for (int m = 0; m <= f.Mouth; m++)
                {
                    int p = f.Points[m];
                    float height = p < on.Leveled.Length && on.Leveled[p] == on.Level0 ? on.Height[p] : f.Height[m];
                    span = Math.Max(span,
                        Bore.Length(by * height, Math.Max(ArmShallow, f.Depth[m] + before * height), f.Delay[m]) /
                        Math.Max(f.Speed[m], 0.5f));
                }

                // Skips a jump whose tail has already passed the mouth's latest arrival, with half
                // a second's margin.
                if (now - at - span - 0.5 > latest) continue;
                into.Add(new Jump
                {
                    Walk = k, At = at, Width = width, Before = before, By = by, Lead = w.Reach.Step + 0.5f,
                    Span = span + 0.5f
                });
            }
        }

        /// <summary>
        /// Rebuilds this tick's bores and the zones they cross: a zone joins train when any point a
        /// bore is near lists it. Trained keeps last tick's zones the bores have left.
        /// </summary>
        private static void Bores(double now)
        {
            bores.Clear();
            trained.Clear();
            // Saves last tick's zones before train is rebuilt, so the difference can be taken at
            // the end.
            trained.UnionWith(train);
            train.Clear();
            for (int i = 0; i < walks.Count; i++) JumpsOf(walks, i, work, now, bores);
            foreach (Jump jump in bores)
            {
                Front f = walks[jump.Walk].Reach.Front;
                float since = (float)(now - jump.At);
                for (int w = 0; w < f.WayCount; w++)
                {
                    float[] delay = f.WayDelay(w);
                    for (int h = 0; h <= f.Mouth; h++)
                    {
                        // A point counts while the bore is within its span behind or lead ahead,
                        // plus a second either side.
                        if (delay[h] < since - jump.Span - 1f || delay[h] > since + jump.Lead + 1f) continue;
                        // Ways carrying no share at this point are skipped.
                        if (f.Parts != null && f.Parts[w][h] <= 0f) continue;
                        foreach (Reach r in reaches.Values)
                        {
                            Patches z = r.Zones;
                            if (z != null && z.ZonesOf.TryGetValue(f.Points[h], out long[] of)) train.UnionWith(of);
                        }
                    }
                }
            }

            trained.ExceptWith(train);
        }

        /// <summary>
        /// Picks up to MostGliding bore zones nearest the camera (else the local player, else the
        /// origin) that have both a sheet and banded nodes. Newly picked zones are marked bent so
        /// they get rebuilt once.
        /// </summary>
        private static void Glides()
        {
            glidingWas.Clear();
            glidingWas.AddRange(gliding);
            gliding.Clear();
            Dictionary<long, float[]> s = surge;
            if (train.Count == 0 || s == null) return;
            Camera camera = Utils.GetMainCamera();
            Vector3 eye = camera != null
                ? camera.transform.position
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            nearest.Clear();
            foreach (long zone in train)
            {
                if (!s.ContainsKey(zone) || !bandOf.TryGetValue(zone, out List<BandNode> band) || band.Count == 0)
                    continue;
                // Distance to the zone's centre, zone * 64 on each axis.
                float dx = (int)(zone >> 32) * ArmJoin - eye.x;
                float dz = (int)(uint)zone * ArmJoin - eye.z;
                nearest.Add((dx * dx + dz * dz, zone));
            }

            // Ties in distance are broken by zone key, so the pick does not change from tick to
            // tick at equal distances.
            nearest.Sort((p, q) => p.Item1 != q.Item1 ? p.Item1.CompareTo(q.Item1) : p.Item2.CompareTo(q.Item2));
            for (int i = 0; i < nearest.Count && i < MostGliding; i++)
            {
                gliding.Add(nearest[i].Item2);
                if (!glidingWas.Contains(nearest[i].Item2)) surgeBend.Add(nearest[i].Item2);
            }
        }

        internal static bool Gliding(long zone) { return gliding.Count > 0 && gliding.Contains(zone); }

        internal static List<long> GlideZones
        {
            // Null while backing off after a slow frame, so callers skip redrawing until the
            // second has passed.
            get { return gliding.Count > 0 && Time.realtimeSinceStartup >= glideAgain ? gliding : null; }
        }

        /// <summary>
        /// Recomputes only the banded nodes of gliding zones and writes them straight into the
        /// published sheets, using the bounds Nodes stored for each node.
        /// </summary>
        internal static void Glide(double now)
        {
            Dictionary<long, float[]> s = surge;
            if (s == null) return;
            foreach (long zone in gliding)
            {
                float[] value;
                List<BandNode> nodes;
                if (!s.TryGetValue(zone, out value) || !bandOf.TryGetValue(zone, out nodes)) continue;
                foreach (BandNode e in nodes)
                {
                    float level = Bound(BandLevel(walks, bores, work, e.Reach, e.Seg, e.Frac, now, e.Shift),
                        e.Low, e.High, e.Spread);
                    // Same 0.5 mm snap to zero as Nodes uses.
                    value[e.Index] = Math.Abs(level) <= 0.0005f ? 0f : level;
                }
            }
        }

        /// <summary>
        /// Records one frame's glide cost; a frame over 1.5 ms starts a one-second back-off, and
        /// the first such frame is reported once.
        /// </summary>
        internal static void Glided(long ticks, int sheets)
        {
            GlideMeter.Add(ticks, -1L, sheets);
            glideTicks += ticks; glideMost = Math.Max(glideMost, ticks); glideFrames++; glideSheets += sheets;
            double ms = ticks * Dalvavo.Perf.MsPerTick;
            if (ms <= 1.5) return;
            glideSlow++; glideAgain = Time.realtimeSinceStartup + 1f;
            if (!saidGlide)
            {
                saidGlide = true;
                Status.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "water: a surge's fronts took {0:0.00} ms in one frame ({1} sheets; over {2:0.0}): drawn ten times a second for a second, then every frame again (said once)",
                    ms, sheets, GlideBudget));
            }
        }

        internal static float White(float x, float z)
        {
            // Foam only exists where a bore is out and the zone is in train.
            if (bores.Count == 0 || train.Count == 0) return 0f;
            int zx = (int)Math.Floor((x + 32f) / ArmJoin);
            int zz = (int)Math.Floor((z + 32f) / ArmJoin);
            long zone = CurrentField.Key(zx, zz);
            if (!train.Contains(zone)) return 0f;
            // Nearest node on the 2-unit grid, clamped to 0..32. Example: x = 10 in zone 0 gives
            // (10 + 32) / 2 = 21.
            int node = Mathf.Clamp(Mathf.RoundToInt((z - (zz * ArmJoin - 32f)) / 2f), 0, 32) * Side
                       + Mathf.Clamp(Mathf.RoundToInt((x - (zx * ArmJoin - 32f)) / 2f), 0, 32);
            foreach (Reach r in reaches.Values)
            {
                Patches zones = r.Zones;
                // The first reach whose patch owns the node decides the foam, as in Nodes.
                if (zones != null && zones.Zones.TryGetValue(zone, out Patch patch) && patch.Owner[node] >= 0)
                    return BandWhite(r, patch.Seg[node], patch.Frac[node], HydrologyClock.Now,
                        ShiftOf(zones, r, patch, node));
            }

            return 0f;
        }

        /// <summary>
        /// Computes, apart from the live surge, the bore level a single running change gives at
        /// distance along on front. It also returns the first jump's time (NaN when none) and the
        /// point's height.
        /// </summary>
        internal static float BoreAlong(Front front, FlowChange change, double now, float along,
            out double at, out float height)
        {
            // Uses this thread's scratch Work, without inflow extras or river state, so the shared
            // work is left untouched.
            Work on = scratch ?? (scratch = new Work());
            on.Extra = null;
            on.State = null;
            Reach reach = new Reach { Front = front };
            List<Walk> walk = new List<Walk> { new Walk { Change = change, Reach = reach, Runs = true } };
            int size = 0;
            // Work arrays are sized to the highest point index the front uses.
            foreach (int p in front.Points) size = Math.Max(size, p + 1);
            on.Size(size);
            Levels(walk, on, now);
            List<Jump> jumps = new List<Jump>();
            JumpsOf(walk, 0, on, now, jumps);
            at = jumps.Count > 0 ? jumps[0].At : double.NaN;
            int seg = 0;
            for (int i = 1; i < front.Points.Length; i++)
                if (Math.Abs(front.Along[i] - along) < Math.Abs(front.Along[seg] - along)) seg = i;
            // The place is taken on the straight line between the front's first and last points,
            // at the same fraction of the front's length.
            float fraction = along / Math.Max(front.Along[front.Points.Length - 1], 1f);
            float x = front.X[0] + (front.X[front.Points.Length - 1] - front.X[0]) * fraction;
            float z = front.Z[0] + (front.Z[front.Points.Length - 1] - front.Z[0]) * fraction;
            front.Across(seg, x, z, out int across, out float frac);
            height = on.Height[front.Points[seg]];
            return BandLevel(walk, jumps, on, reach, across, frac, now, 0f);
        }

        /// <summary>
        /// Bore level at front point k of the first change, with every change walking and all their
        /// jumps.
        /// </summary>
        internal static float BoresAt(IList<(Front, FlowChange)> changes, double now, int k)
        {
            Work on = scratch ?? (scratch = new Work());
            on.Extra = null;
            on.State = null;
            List<Walk> walk = new List<Walk>();
            int size = 0;
            foreach ((Front f, FlowChange c) in changes)
            {
                walk.Add(new Walk { Change = c, Reach = new Reach { Front = f }, Runs = true });
                foreach (int p in f.Points) size = Math.Max(size, p + 1);
            }

            on.Size(size);
            Levels(walk, on, now);
            List<Jump> jumps = new List<Jump>();
            for (int i = 0; i < walk.Count; i++) JumpsOf(walk, i, on, now, jumps);
            Reach reach = walk[0].Reach;
            // The segment is clamped to the second-to-last point, with frac 1 standing for the
            // last point. Example: 10 points and k = 9 gives seg 8, frac 1.
            int seg = Math.Min(k, reach.Front.Points.Length - 2);
            return BandLevel(walk, jumps, on, reach, seg, k > seg ? 1f : 0f, now);
        }

        /// <summary>
        /// Lays a front's patches directly, without Find's background task, and for each time in
        /// nows gives the level at each sample (xs, zs). It also returns the sample's arrival time
        /// and its delay on the unsplit line; samples no patch owns give NaN.
        /// </summary>
        internal static float[] ArmsAlong(RiverLevels.Plan plan, Front f, FlowChange change, double[] nows,
            float[] xs, float[] zs, out float[] placed, out float[][] levels, out Front laid)
        {
            float along = f.X[1] - f.X[0], along2 = f.Z[1] - f.Z[0];
            float reach = Mathf.Sqrt(along * along + along2 * along2);
            // The downstream direction is the unit vector from the first to the second front
            // point.
            Patches zones = Patched(plan, f, f.X[0], f.Z[0], along / reach, along2 / reach);
            laid = zones.Front;
            Work on = scratch ?? (scratch = new Work());
            on.Extra = null;
            on.State = null;
            Reach fl = new Reach { Front = laid, Line = f };
            fl.Zones = zones;
            Reach reported = fl;
            Reach carried = new Reach { Front = f, Line = f };
            // The walk uses the laid front, which may be split round islands, while carried keeps
            // the unsplit line for placed.
            List<Walk> walk = new List<Walk> { new Walk { Change = change, Reach = reported, Runs = true } };
            int size = 0;
            foreach (int p in f.Points) size = Math.Max(size, p + 1);
            on.Size(size);
            float[] soon = new float[xs.Length];
            placed = new float[xs.Length];
            levels = new float[nows.Length][];
            for (int t = 0; t < nows.Length; t++)
            {
                Levels(walk, on, nows[t]);
                levels[t] = new float[xs.Length];
                for (int i = 0; i < xs.Length; i++)
                {
                    int key0 = (int)Math.Floor((xs[i] + 32f) / ArmJoin);
                    int key1 = (int)Math.Floor((zs[i] + 32f) / ArmJoin);
                    // Unlike White, the node index here is not clamped, so samples are taken as
                    // lying inside their zone.
                    int node = Mathf.RoundToInt((zs[i] - (key1 * ArmJoin - 32f)) / 2f) * Side
                        + Mathf.RoundToInt((xs[i] - (key0 * ArmJoin - 32f)) / 2f);
                    if (!zones.Zones.TryGetValue(CurrentField.Key(key0, key1), out Patch carrying) ||
                        carrying.Owner[node] < 0)
                    {
                        soon[i] = placed[i] = levels[t][i] = float.NaN;
                        continue;
                    }

                    float shift = ShiftOf(zones, reported, carrying, node);
                    soon[i] = SoonestOn(laid, carrying.Seg[node], carrying.Frac[node]) + shift;
                    placed[i] = DelayOn(carried, carried, carrying.Seg[node], carrying.Frac[node]);
                    // Shifted nodes need the full BandLevel at their own time; unshifted ones
                    // interpolate the point levels.
                    levels[t][i] = shift != 0f
                        ? BandLevel(walk, unbored, on, reported, carrying.Seg[node], carrying.Frac[node], nows[t],
                            shift)
                        : Between(on, laid, carrying.Seg[node], carrying.Frac[node], carrying.Owner[node]);
                }
            }

            return soon;
        }

        /// <summary>
        /// The part of a change that holds both now and on its way back: the smaller size when both
        /// have the same sign, else 0. Example: 30 and 10 give 10; -5 and -20 give -5; 10 and -3
        /// give 0.
        /// </summary>
        private static float Lasted(float front, float back)
        {
            if (front > 0f && back > 0f) return Math.Min(front, back);
            return front < 0f && back < 0f ? Math.Max(front, back) : 0f;
        }

        /// <summary>
        /// Levels a set of fronts together and returns each front's levels from its dam to its
        /// mouth, in the order given.
        /// </summary>
        internal static float[][] LevelsAlong(IList<(Front, FlowChange)> changes, double now,
            float[] extra = null, RiverLevels.State state = null)
        {
            Work on = scratch ?? (scratch = new Work());
            on.Extra = extra;
            on.State = state;
            List<Walk> walk = new List<Walk>();
            int size = 0;
            foreach ((Front f, FlowChange c) in changes)
            {
                walk.Add(new Walk { Change = c, Reach = new Reach { Front = f }, Runs = true });
                foreach (int p in f.Points) size = Math.Max(size, p + 1);
            }

            on.Size(size);
            Levels(walk, on, now);
            float[][] from = new float[changes.Count][];
            for (int i = 0; i < changes.Count; i++)
            {
                Front f = changes[i].Item1;
                from[i] = new float[f.Mouth + 1];
                for (int j = 0; j <= f.Mouth; j++) from[i][j] = on.Level[f.Points[j]];
            }

            return from;
        }

        /// <summary>
        /// Factors for a set of fronts, delayed when asked (only for changes flagged running), else
        /// instant; points no front touches read 1.
        /// </summary>
        internal static float[] SharesAlong(IList<(Front, FlowChange, bool)> changes, double now,
            bool delayed, float[] extra = null, RiverLevels.State state = null)
        {
            Work on = scratch ?? (scratch = new Work());
            on.Extra = extra;
            on.State = state;
            List<Walk> walk = new List<Walk>();
            int size = 0;
            foreach ((Front f, FlowChange c, bool runs) in changes)
            {
                walk.Add(new Walk { Change = c, Reach = new Reach { Front = f }, Runs = delayed && runs });
                foreach (int p in f.Points) size = Math.Max(size, p + 1);
            }

            on.Size(size);
            float[] quiet = new float[size];
            for (int i = 0; i < size; i++) quiet[i] = 1f;
            if (delayed) Shares(quiet, walk, on, now, true);
            else Summed(quiet, walk, on);
            return quiet;
        }

        /// <summary>
        /// Turns levels into zone sheets: it drops unused reaches, lays patches for new plans,
        /// levels the walks, gathers the zones to rebuild, rebuilds and publishes their sheets,
        /// then picks the gliding zones.
        /// </summary>
        private static void Draw(double now, bool fronts)
        {
            // With no walks, no reaches and no sheet there is nothing to clear, so the flags and
            // bore sets are simply reset.
            if (walks.Count == 0 && reaches.Count == 0 && surge == null)
            {
                surging = visibly = false;
                bores.Clear();
                train.Clear();
                gliding.Clear();
                return;
            }

            RiverLevels.Plan current = CurrentField.LevelPlan;
            // Sheets are only drawn when the current plan can tell which point owns a place and
            // river levels are wanted.
            bool wanted = current != null && current.OwnerAt != null && RiverLevels.Wanted;

            bool rebuild = false;
            unused.Clear();
            foreach (KeyValuePair<(int, long), Reach> reach in reaches)
                if (!reach.Value.Used) unused.Add(reach.Key);
            // Removing a reach forces a full redraw below, so its zones are cleared.
            foreach ((int, long) key in unused)
            {
                reaches.Remove(key);
                rebuild = true;
            }

            touched.Clear();
            bool moved = false;
            int points = CurrentField.PointCount;
            if (wanted && points > 0)
            {
                work.Size(points);
                // A reach first seen under this plan lays its patches in the background; patches
                // from another plan are dropped first, leaving the reach undrawn until Find
                // finishes.
                foreach (Reach r in reaches.Values)
                    if (r.Used && !ReferenceEquals(r.Plan, current))
                    {
                        r.Plan = current;
                        if (r.Zones != null && !ReferenceEquals(r.Zones.Plan, current)) r.Zones = null;
                        Find(r, current, r.Change);
                    }

                long started = Stopwatch.GetTimestamp();
                // Before holds the points leveled last pass. Any not leveled again are set to 0,
                // so their zones are touched and cleared.
                work.Before.Clear();
                work.Before.AddRange(work.Points);
                Levels(walks, work, now);
                foreach (int p in work.Before)
                    if (work.Leveled[p] != work.Level0) work.Level[p] = 0f;

                // Every point whose level moved touches the zones that list it.
                foreach (int p in work.Points) moved |= Touch(p);
                foreach (int p in work.Before)
                    if (work.Leveled[p] != work.Level0) moved |= Touch(p);
                foreach (Walk w in walks)
                {
                    Patches z = w.Reach.Zones;
                    // Patches laid since the last Draw are drawn in full once.
                    if (z == null || z == w.Reach.Laid) continue;
                    w.Reach.Laid = z;
                    touched.UnionWith(z.Zones.Keys);
                }

                Bores(now);
                touched.UnionWith(train);
                touched.UnionWith(trained);
                Perf.SurgeLevels.Add(Stopwatch.GetTimestamp() - started, -1L, 1);
            }
            else { bores.Clear(); train.Clear(); }

            Dictionary<long, float[]> s = surge;
            float now0 = Time.realtimeSinceStartup;
            // Full redraw when reaches were removed, when drawing is off (which clears every
            // sheet), or when river levels changed, at most once a second.
            if (s != null && (rebuild || !wanted || (levelStamp != RiverLevels.Stamp && now0 - boundsAt >= 1f)))
            {
                touched.UnionWith(s.Keys);
                levelStamp = RiverLevels.Stamp;
                boundsAt = now0;
            }

            if (touched.Count > 0)
            {
                long started = Stopwatch.GetTimestamp();
                Dictionary<long, float[]> edit = s;
                foreach (long key in touched)
                {
                    // Rebuilds the zone into the shared nodes buffer; a zone keeps its sheet while
                    // it is wet or banded.
                    bool moving = Nodes(key, wanted, nodes, now, out bool banded) | banded;
                    float[] had, value;
                    had = s != null && s.TryGetValue(key, out value) ? value : null;
                    bool changed = false;
                    // Any node that moved 2 mm or more counts as a change.
                    for (int i = 0; i < nodes.Length && !changed; i++)
                        changed = Math.Abs(nodes[i] - (had != null ? had[i] : 0f)) >= 0.002f;
                    // Skips a kept sheet that did not change, and a zone that had no sheet, stays
                    // unbanded and is still all zero.
                    if (!changed && (had != null ? moving : !banded)) continue;
                    if (changed) surgeBend.Add(key);
                    // A kept sheet is overwritten in place. Adding or removing a sheet copies the
                    // dictionary once per Draw, so readers never see a half-edited one.
                    if (moving && had != null) Array.Copy(nodes, had, nodes.Length);
                    else
                    {
                        if (edit == s) edit = s != null ? new Dictionary<long, float[]>(s) : new Dictionary<long, float[]>();
                        if (moving) edit[key] = (float[])nodes.Clone(); else edit.Remove(key);
                    }
                }

                // Publishes the new dictionary, or null when no sheet is left, which Up and Surge
                // read as no surge.
                if (!ReferenceEquals(edit, s)) surge = edit.Count > 0 ? edit : null;
                Perf.SurgeNodes.Add(Stopwatch.GetTimestamp() - started, -1L, touched.Count);
            }

            // Band lists are kept only for zones a bore still crosses.
            if (bandOf.Count > 0)
            {
                unbanded.Clear();
                foreach (long key in bandOf.Keys) if (!train.Contains(key)) unbanded.Add(key);
                foreach (long key in unbanded) bandOf.Remove(key);
            }

            Glides();
            surging = fronts || moved;
            visibly = surgeBend.Count > 0 || bores.Count > 0;
            // Clears the used marks, so the next tick's ReachOf calls decide which reaches
            // survive.
            foreach (Reach r in reaches.Values) r.Used = false;
        }

        /// <summary>
        /// True when point i's level differs from what was last drawn there by 0.5 mm or more. It
        /// touches every zone listing the point, and stores the drawn level only once every reach
        /// has its patches laid.
        /// </summary>
        private static bool Touch(int i)
        {
            if (Math.Abs(work.Level[i] - work.Drawn[i]) < 0.0005f) return false;
            bool covered = false;
            foreach (Reach r in reaches.Values)
            {
                Patches z = r.Zones;
                // A reach still waiting for its patches leaves Drawn unchanged, so the point keeps
                // reporting until the patches arrive.
                if (z == null) { covered = true; continue; }
                if (z.ZonesOf.TryGetValue(i, out long[] of)) touched.UnionWith(of);
            }

            if (!covered) work.Drawn[i] = work.Level[i];
            return true;
        }

        /// <summary>
        /// Fills value with one zone's node offsets and reports whether any is non-zero. Each node
        /// goes to the first reach whose patch owns it with a leveled owner; it is banded when a
        /// bore is near, shifted when it lies round an island, and otherwise interpolated. Unless
        /// probing, banded nodes are recorded for Glide.
        /// </summary>
        private static bool Nodes(long zone, bool draw, float[] value, double now, out bool banded, bool probe = false)
        {
            Array.Clear(value, 0, value.Length);
            banded = false;
            List<BandNode> band = null;
            if (!probe && bandOf.TryGetValue(zone, out band)) band.Clear();
            // With drawing off the cleared buffer means the sheet is removed.
            if (!draw) return false;
            Array.Clear(banks, 0, banks.Length);
            bool any = false;
            bool bored = bores.Count > 0 && train.Contains(zone);
            float[] here = null;
            float clock = Time.realtimeSinceStartup;
            foreach (Reach r in reaches.Values)
            {
                Patches zones = r.Zones;
                if (zones == null || !zones.Zones.TryGetValue(zone, out Patch patch)) continue;
                // A patch's river levels are read again when the level stamp changed, at most once
                // a second per patch.
                if (patch.Stamp != RiverLevels.Stamp && clock - patch.At >= 1f)
                {
                    RiverLevels.HereAll((int)(zone >> 32), (int)(uint)zone, patch.Here);
                    patch.Stamp = RiverLevels.Stamp;
                    patch.At = clock;
                }

                here = here ?? patch.Here;
                Front f = r.Front;
                bool shifted = patch.Shift != null && ReferenceEquals(zones.Front, f);
                for (int m = 0; m < value.Length; m++)
                {
                    int owner = patch.Owner[m];
                    // Nodes whose owner is outside the leveled set, or already claimed by an
                    // earlier reach, are skipped.
                    if (owner < 0 || owner >= work.Leveled.Length || work.Leveled[owner] != work.Level0 ||
                        banks[m] > 0f)
                        continue;
                    int seg = patch.Seg[m];
                    float shift = shifted ? patch.Shift[m] : 0f;
                    // Dry nodes are never banded, even when a bore is near.
                    if (bored && !patch.Dry[m] && Banded(r, seg, patch.Frac[m], now, shift))
                    {
                        value[m] = BandLevel(walks, bores, work, r, seg, patch.Frac[m], now, shift);
                        if (probe) banded = true;
                        else
                        {
                            if (band == null) bandOf[zone] = band = new List<BandNode>();
                            band.Add(new BandNode
                            {
                                Index = m, Reach = r, Seg = seg, Frac = patch.Frac[m], Shift = shift
                            });
                        }
                    }
                    else if (shift != 0f)
                        value[m] = BandLevel(walks, unbored, work, r, seg, patch.Frac[m], now, shift);
                    else
                        value[m] = Between(work, f, seg, patch.Frac[m], owner);

                    // Bank is floored above zero so a claimed node is always marked taken.
                    banks[m] = Math.Max(patch.Bank[m], 1e-06f);
                    spreads[m] = patch.Spread;
                    any = true;
                }
            }

            if (!any) return false;
            bool wet = false;
            for (int m = 0; m < value.Length; m++)
            {
                // Offsets are kept between minus the river level there (so the water cannot drop
                // below zero) and the bank above that level, with any excess scaled by spread;
                // unclaimed nodes draw 0.
                float v = banks[m] > 0f
                    ? Bound(value[m], -here[m], Math.Max(0f, banks[m] - here[m]), spreads[m])
                    : 0f;
                value[m] = Math.Abs(v) <= 0.0005f ? 0f : v;
                wet |= value[m] != 0f;
            }

            if (band != null && band.Count > 0)
            {
                banded = true;
                // Stores each banded node's final bounds, so Glide can apply the same Bound
                // without reading the patch again.
                for (int t = 0; t < band.Count; t++)
                {
                    BandNode node = band[t];
                    node.Low = -here[node.Index];
                    node.High = Math.Max(0f, banks[node.Index] - here[node.Index]);
                    node.Spread = spreads[node.Index];
                    band[t] = node;
                }
            }

            return wet;
        }

        internal static float Bound(float v, float low, float high, float spread)
        {
            // Above the bank only a spread share of the excess shows. Example: v 3, high 2, spread
            // 0.25 gives 2.25; below low the value is clamped.
            if (v > high) return high + (v - high) * spread;
            return Mathf.Clamp(v, low, high);
        }

        private static float Between(Work on, Front f, int seg, float frac, int owner)
        {
            int a = f.Points[seg];
            int b = seg + 1 < f.Points.Length ? f.Points[seg + 1] : a;
            // An unleveled first point falls back to the node's own owner level.
            if (on.Leveled[a] != on.Level0) return on.Level[owner];
            // At a segment end, or when the next point is unleveled, the first point's level is
            // used alone.
            if (b == a || frac <= 0f || b >= on.Leveled.Length || on.Leveled[b] != on.Level0) return on.Level[a];
            return on.Level[a] + (on.Level[b] - on.Level[a]) * frac;
        }

        private static float SoonestOn(Front f, int seg, float frac)
        {
            float[] soonest = f.Soonest;
            // At the last point there is nothing to interpolate towards.
            if (seg + 1 >= soonest.Length) return soonest[seg];
            return soonest[seg] + (soonest[seg + 1] - soonest[seg]) * frac;
        }

        private static float ShiftOf(Patches zones, Reach r, Patch p, int i)
        {
            // Shifts were measured against the patches' own front and only apply while the reach
            // uses that front.
            if (p.Shift == null || !ReferenceEquals(zones.Front, r.Front)) return 0f;
            return p.Shift[i];
        }

        /// <summary>
        /// True when any current bore is within its lead before or span after this place on any way
        /// with a share here.
        /// </summary>
        private static bool Banded(Reach r, int seg, float frac, double now, float shift)
        {
            foreach (Jump jump in bores)
            {
                if (jump.Walk >= walks.Count) continue;
                Reach w = walks[jump.Walk].Reach;
                for (int y = 0; y < w.Front.WayCount; y++)
                {
                    float delay = WayOn(w, r, seg, frac, y, out float part) + shift;
                    if (float.IsNaN(delay)) break;
                    float since = (float)(now - jump.At) - delay;
                    if (part > 0f && since >= -jump.Lead && since <= jump.Span) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lays the patches for r on a background task, from values copied before the task starts.
        /// A failure gives empty patches for the plan, so nothing is drawn there and Find is not
        /// retried under that plan.
        /// </summary>
        private static void Find(Reach r, RiverLevels.Plan plan, FlowChange c)
        {
            Front f = r.Line;
            float cx = c.X;
            float cz = c.Z;
            float dx = c.DownX;
            float dz = c.DownZ;
            Task.Run(() =>
            {
                Patches made;
                try
                {
                    made = Patched(plan, f, cx, cz, dx, dz);
                }
                catch (Exception failed)
                {
                    made = new Patches { Plan = plan };
                    if (!saidZones)
                    {
                        saidZones = true;
                        Status.Write("water: the river below a dam couldn't be laid on its zones (" +
                                     failed.GetBaseException().Message + "); no surge is drawn there");
                    }
                }

                if (made.Shifted > 0 || made.Islands > 0)
                {
                    Status.Write(string.Format(CultureInfo.InvariantCulture,
                                     "water: the river below the dam at ({0:0}, {1:0}): {2} of its nodes drawn at their own front's time off the walk (an arm round an island, water away from the walk's own; up to {3:0.0} s later, {4:0.0} s sooner than their place on it)",
                                     cx, cz, made.Shifted, made.Latest, made.Soonest)
                                 + (made.Islands > 0
                                     ? string.Format(CultureInfo.InvariantCulture,
                                         "; {0} island{1} split its water, each arm's share arriving below its rejoin at its own time, and adding (an arm's up to {2:0.0} s sooner, {3:0.0} s later than the walk's own front; the most even split {4:0}%)",
                                         made.Islands, made.Islands == 1 ? "" : "s", made.Sooner, made.Later,
                                         made.Part * 100f)
                                     : "")
                                 + (made.Caught > 0
                                     ? string.Format(CultureInfo.InvariantCulture,
                                         "; {0} of them drawn sooner, where they'd have stood still beside water a front had already raised (up to {1:0.0} s)",
                                         made.Caught, made.Waited)
                                     : ""));
                }

                // The result is kept only if the reach is still on the same plan, since Draw may
                // have moved it on to a newer one meanwhile.
                if (ReferenceEquals(r.Plan, plan)) r.Zones = made;
            });
        }

        /// <summary>
        /// Builds the zone patches for a front: every zone within 64 units of a front point (160
        /// for lake points), with each node that the plan assigns to one of the front's points, its
        /// bank, its place on the front and whether it is dry. Arms then adds shifts round islands,
        /// and ZonesOf maps points to the zones they affect.
        /// </summary>
        private static Patches Patched(RiverLevels.Plan plan, Front f, float cx, float cz, float dx, float dz)
        {
            Dictionary<int, int> indexOf = new Dictionary<int, int>();
            SortedSet<long> keys = new SortedSet<long>();
            for (int h = 0; h <= f.Mouth; h++)
            {
                // The first position of each point on the front is what a node owned by that point
                // maps to.
                if (!indexOf.ContainsKey(f.Points[h])) indexOf[f.Points[h]] = h;
                float reach = f.Lake[h] ? 160f : ArmJoin;
                for (int zx = (int)Math.Floor((f.X[h] - reach + 32f) / ArmJoin);
                     zx <= (int)Math.Floor((f.X[h] + reach + 32f) / ArmJoin);
                     zx++)
                for (int zz = (int)Math.Floor((f.Z[h] - reach + 32f) / ArmJoin);
                     zz <= (int)Math.Floor((f.Z[h] + reach + 32f) / ArmJoin);
                     zz++)
                    keys.Add(CurrentField.Key(zx, zz));
            }

            Patches made = new Patches { Plan = plan, Base = f, Front = f };
            Dictionary<int, List<long>> of = new Dictionary<int, List<long>>();
            Dictionary<long, float> ground = plan.Ground != null ? new Dictionary<long, float>() : null;
            float spread = Spread(plan);
            foreach (long key in keys)
            {
                // Zones outside the plan's index are skipped.
                if (!plan.Index.TryGetValue(key, out int index)) continue;
                float room = SurgeRoom(plan, index);
                int zx = (int)(key >> 32);
                int zz = (int)(uint)key;
                Patch patch = new Patch
                {
                    Owner = new int[1089], Bank = new float[1089], Here = new float[1089], Seg = new int[1089],
                    Frac = new float[1089], Dry = new bool[1089], Spread = spread
                };
                HashSet<int> points = new HashSet<int>();
                for (int t = 0; t < 1089; t++)
                {
                    // Node t sits at column t % 33 and row t / 33 on the 2-unit grid from the
                    // zone's corner at zone * 64 - 32.
                    float u = zx * ArmJoin - 32f + 2f * (t % Side);
                    float v = zz * ArmJoin - 32f + 2f * (t / Side);
                    int w = plan.OwnerAt(u, v);
                    patch.Owner[t] = -1;
                    if (w < 0 || !indexOf.TryGetValue(w, out int k)) continue;
                    // Near the dam (first two points) nodes upstream of the dam, with a negative
                    // dot product against the downstream direction, are left out.
                    if (k <= 1 && (u - cx) * dx + (v - cz) * dz < 0f) continue;
                    patch.Owner[t] = w;
                    // Bank height is the zone's surge room, interpolated at the node, times the
                    // owner's rise, capped at 7.5.
                    patch.Bank[t] = Math.Min(RoomAt(plan, u, v, room) * plan.PointRise[w], 7.5f);
                    f.Across(k, u, v, out patch.Seg[t], out patch.Frac[t]);
                    if (plan.Ground != null)
                    {
                        float y = plan.Ground(u, v);
                        ground[Grid(u, v)] = y;
                        // A node counts as dry when the ground stands more than 0.25 above its
                        // bank.
                        patch.Dry[t] = y > patch.Bank[t] + 0.25f;
                    }

                    points.Add(w);
                    // Both segment ends are recorded, so a level change at either end touches this
                    // zone.
                    points.Add(f.Points[patch.Seg[t]]);
                    points.Add(f.Points[Math.Min(patch.Seg[t] + 1, f.Points.Length - 1)]);
                }

                if (points.Count == 0) continue;
                made.Zones[key] = patch;
                foreach (int p in points)
                {
                    if (!of.TryGetValue(p, out List<long> list)) of[p] = list = new List<long>();
                    list.Add(key);
                }
            }

            // Island arms need ground heights, so Arms runs only when the plan gives ground.
            if (ground != null && made.Zones.Count > 0)
            {
                try
                {
                    Arms(plan, f, made, ground, of);
                }
                catch (Exception failed)
                {
                    // On failure all shift work is undone, so every node is drawn at its place on
                    // the unsplit walk.
                    made.Front = f;
                    made.Shifted = made.Islands = made.Caught = 0;
                    made.Sooner = made.Later = made.Part = made.Waited = 0f;
                    foreach (Patch patch in made.Zones.Values) patch.Shift = null;
                    if (!saidArms)
                    {
                        saidArms = true;
                        Status.Write("water: the fronts round a river's islands couldn't be worked out (" +
                                     failed.GetBaseException().Message + "); its nodes are drawn at their places on the walk");
                    }
                }
            }

            foreach (KeyValuePair<int, List<long>> entry in of) made.ZonesOf[entry.Key] = entry.Value.ToArray();
            return made;
        }

        private static long Grid(float x, float z)
        {
            // Key of the 2-unit cell nearest (x, z). Example: x = 10.2 rounds 5.1 to 5.
            return ((long)Mathf.RoundToInt(x * 0.5f) << 32) | (uint)Mathf.RoundToInt(z * 0.5f);
        }

        /// <summary>
        /// Works out the arrival time round islands. It groups wet nodes into 2-unit cells and
        /// classes each as on the walk, beside it or apart from it, then flood-fills the walled-off
        /// cells into arms. Each arm is timed with a marching pass to see how much sooner or later
        /// water leaving it rejoins the walk, and where enough water takes that way the front is
        /// split into timed ways. Cells reached at a time far off their place on the walk get a
        /// shift.
        /// </summary>
        private static void Arms(RiverLevels.Plan plan, Front f, Patches made, Dictionary<long, float> ground,
            Dictionary<int, List<long>> of)
        {
            int last = f.Points.Length - 1;
            Dictionary<long, int> cellOf = new Dictionary<long, int>();
            List<List<(long, int)>> members = new List<List<(long, int)>>();
            List<int> gxs = new List<int>();
            List<int> gzs = new List<int>();
            List<int> segs = new List<int>();
            List<float> fracs = new List<float>();
            List<float> heights = new List<float>();
            List<float> rises = new List<float>();
            List<long> keys = new List<long>(made.Zones.Keys);
            keys.Sort();
            foreach (long key in keys)
            {
                Patch patch = made.Zones[key];
                int zx = (int)(key >> 32);
                int zz = (int)(uint)key;
                for (int t = 0; t < 1089; t++)
                {
                    int owner = patch.Owner[t];
                    if (owner < 0 || patch.Dry[t]) continue;
                    float x = zx * ArmJoin - 32f + 2f * (t % Side);
                    float z = zz * ArmJoin - 32f + 2f * (t / Side);
                    long cell = Grid(x, z);
                    // Nodes from overlapping zones that fall in the same cell share one cell, with
                    // all of them listed in members.
                    if (cellOf.TryGetValue(cell, out int at))
                    {
                        members[at].Add((key, t));
                        continue;
                    }

                    cellOf[cell] = gxs.Count;
                    members.Add(new List<(long, int)> { (key, t) });
                    gxs.Add(Mathf.RoundToInt(x * 0.5f));
                    gzs.Add(Mathf.RoundToInt(z * 0.5f));
                    segs.Add(patch.Seg[t]);
                    fracs.Add(patch.Frac[t]);
                    heights.Add(ground[cell]);
                    rises.Add(plan.PointRise[owner]);
                }
            }

            int n = gxs.Count;
            if (n == 0) return;
            byte[] kind = new byte[n];
            bool[] parted = new bool[n];
            bool[] wet = new bool[n];
            float[] speed = new float[n];
            float[] across = new float[n];
            bool any = false;
            for (int q = 0; q < n; q++)
            {
                int seg = segs[q];
                int next1 = Math.Min(seg + 1, last);
                float frac = fracs[q];
                float x = 2f * gxs[q];
                float z = 2f * gzs[q];
                float height = heights[q];
                float rise = rises[q];
                float wx = f.X[seg] + (f.X[next1] - f.X[seg]) * frac;
                float wz = f.Z[seg] + (f.Z[next1] - f.Z[seg]) * frac;
                float flow = f.Speed[seg] + (f.Speed[next1] - f.Speed[seg]) * frac;
                float depth = f.Depth[seg] + (f.Depth[next1] - f.Depth[seg]) * frac;
                float half = f.Half[seg] + (f.Half[next1] - f.Half[seg]) * frac;
                // A cell is wet when the ground lies below the owner's rise.
                wet[q] = height < rise;
                // Spreading speed: the walk's flow speed, with the wave speed of its depth swapped
                // for that of the local water depth (at least ArmShallow), and never above the
                // flow speed.
                speed[q] = Math.Min(flow - Mathf.Sqrt(9.81f * depth) +
                                    Mathf.Sqrt(9.81f * Math.Max(rise - height, ArmShallow)), flow);
                float dx = wx - x;
                float dz = wz - z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                float crest = Math.Max(rise, height) + 0.25f;
                across[q] = dist / speed[q];
                bool walled = false;
                // Samples the ground every 2 units towards the walk; ground above the crest walls
                // the cell off.
                for (float s = 2f; s < dist - 1f && !walled; s += 2f)
                    walled = GroundAt(Mathf.RoundToInt((x + dx * s / dist) * 0.5f),
                        Mathf.RoundToInt((z + dz * s / dist) * 0.5f)) > crest;
                bool end = seg == 0 && frac <= 0.001f || seg >= last - 1 && frac >= 0.999f;
                parted[q] = walled;
                // Kind 0 is on the walk (within 3 units or at either end), 1 within half the width
                // plus 2, 2 beyond that or walled off.
                kind[q] = (byte)(walled ? 2 : dist <= 3f || end ? 0 : dist <= Math.Max(half, 1f) + 2f ? 1 : 2);
                any |= kind[q] != 0 && wet[q];
            }

            if (!any) return;
            // Four neighbours per cell: 0 is -x, 1 is +x, 2 is -z, 3 is +z; -1 when there is no
            // cell there.
            int[] next = new int[n * 4];
            for (int q = 0; q < n; q++)
            for (int d = 0; d < 4; d++)
            {
                long cell = ((long)(gxs[q] + (d == 0 ? -1 : d == 1 ? 1 : 0)) << 32)
                            | (uint)(gzs[q] + (d == 2 ? -1 : d == 3 ? 1 : 0));
                next[q * 4 + d] = cellOf.TryGetValue(cell, out int c) ? c : -1;
            }

            float[] delay = f.Delay;
            float[] proj = new float[n];
            float[] proj0 = new float[n];
            float[] tau = new float[n];
            bool[] done = new bool[n];
            bool[] round = new bool[n];
            MinHeap heap = new MinHeap(n);
            // A cell's time on the unsplit walk at its segment and fraction.
            for (int q = 0; q < n; q++) proj0[q] = Project(delay, q);
            int[] comp = new int[n];
            List<float> lows = new List<float>();
            List<float> highs = new List<float>();
            List<int> sizes = new List<int>();
            List<int> stack = new List<int>();
            for (int q = 0; q < n; q++) comp[q] = -1;
            // Flood-fills the wet walled-off cells into separate arms, recording each arm's size
            // and range of walk times.
            for (int q = 0; q < n; q++)
            {
                if (!wet[q] || !parted[q] || comp[q] >= 0) continue;
                int id = lows.Count;
                int size = 0;
                float low = proj0[q];
                float high = proj0[q];
                comp[q] = id;
                stack.Add(q);
                while (stack.Count > 0)
                {
                    int c = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    size++;
                    low = Math.Min(low, proj0[c]);
                    high = Math.Max(high, proj0[c]);
                    for (int d = 0; d < 4; d++)
                    {
                        int e = next[c * 4 + d];
                        if (e >= 0 && wet[e] && parted[e] && comp[e] < 0)
                        {
                            comp[e] = id;
                            stack.Add(e);
                        }
                    }
                }

                lows.Add(low);
                highs.Add(high);
                sizes.Add(size);
            }

            List<(int, int, float, float, float, float)> splits = new List<(int, int, float, float, float, float)>();
            float[] arm = null;
            int[] fin = null;
            float[] alone = null;
            int[] seen = null;
            int armIndex = 0;
            float hi = 0f;
            float mid = 0f;
            if (lows.Count > 0)
            {
                bool[] unparted = new bool[n];
                for (int q = 0; q < n; q++) unparted[q] = wet[q] && !parted[q];
                // Times the water that stays in the open channel (wet, unwalled cells) and keeps
                // them in alone for comparison.
                March(proj0, unparted);
                alone = (float[])tau.Clone();
                arm = new float[n];
                seen = new int[n];
                fin = new int[n];
                List<int> reached = new List<int>();
                for (int q = 0; q < n; q++) fin[q] = seen[q] = -1;
                for (armIndex = 0; armIndex < lows.Count; armIndex++)
                {
                    // Arms under four cells are ignored.
                    if (sizes[armIndex] < 4) continue;
                    float lo = lows[armIndex];
                    hi = highs[armIndex];
                    mid = 0.5f * (lo + hi);
                    reached.Clear();
                    for (int q = 0; q < n; q++)
                        if (comp[q] == armIndex && proj0[q] <= mid) Visit(q);
                    while (heap.Count > 0)
                    {
                        int c = heap.Pop(out float t);
                        // Skips stale heap entries and cells not seen in this arm.
                        if (fin[c] == armIndex || seen[c] != armIndex || t > arm[c]) continue;
                        fin[c] = armIndex;
                        reached.Add(c);
                        for (int d = 0; d < 4; d++)
                        {
                            int e = next[c * 4 + d];
                            if (e >= 0) Visit(e);
                        }
                    }

                    float soonest = float.PositiveInfinity;
                    float soonestProj = lo;
                    float latest = float.NegativeInfinity;
                    float best = float.NegativeInfinity;
                    int count = 0;
                    int exit = -1;
                    // Soonest and latest arrivals over the arm's own walled cells, and the walk
                    // time where water first enters it.
                    foreach (int c in reached)
                    {
                        if (!parted[c]) continue;
                        count++;
                        latest = Math.Max(latest, arm[c]);
                        if (arm[c] < soonest)
                        {
                            soonest = arm[c];
                            soonestProj = proj0[c];
                        }
                    }

                    // Two passes over the on-walk wet cells beside the arm, at least half the
                    // arm's range below its entry: the first finds the largest gain (walk time
                    // minus arm time), the second takes the most upstream exit within 0.25 of it.
                    float bound = float.NegativeInfinity;
                    for (int pass = 0; pass < 2; pass++)
                        foreach (int c in reached)
                            for (int d = 0; d < 4; d++)
                            {
                                int e = next[c * 4 + d];
                                if (e < 0 || kind[e] != 0 || !wet[e] || segs[e] + 1 > last ||
                                    proj0[e] - soonestProj < 0.5f * (hi - lo))
                                    continue;
                                float gain = proj0[e] - (arm[c] + 2f / (0.5f * (speed[c] + speed[e])) + across[e]);
                                if (pass == 0) bound = Math.Max(bound, gain);
                                else if (gain >= bound - 0.25f &&
                                         (exit < 0 || proj0[e] < proj0[exit] || proj0[e] == proj0[exit] && gain > best))
                                {
                                    best = gain;
                                    exit = e;
                                }
                            }

                    // An arm needs a clear exit, at least a second of gain, four reached cells and
                    // half a second of spread in both times.
                    if (exit < 0 || Math.Abs(best) < 1f || count < 4 || latest - soonest < 0.5f || hi - lo < 0.5f)
                        continue;
                    // The arm's share of the water: its cells near its mid arrival against
                    // open-channel cells near the mid of its walk times, within the tie window.
                    float tie = Math.Min(1f, 0.25f * (latest - soonest));
                    float armMid = 0.5f * (soonest + latest);
                    float aloneMid = 0.5f * (lo + hi);
                    int onArm = 0;
                    int offArm = 0;
                    foreach (int c in reached)
                        if (parted[c] && Math.Abs(arm[c] - armMid) <= tie) onArm++;
                    for (int q = 0; q < n; q++)
                        if (wet[q] && !parted[q] && Math.Abs(alone[q] - aloneMid) <= tie) offArm++;
                    if (onArm == 0 || offArm == 0) continue;
                    float part = (float)onArm / (onArm + offArm);
                    // A split is kept at the point after the exit, with its gain, share, fraction
                    // and the exit's walk time minus the gain.
                    if (part >= ArmPart)
                        splits.Add((segs[exit] + 1, armIndex, best, part, fracs[exit], proj0[exit] - best));
                }
            }

            // Splits are applied from upstream down, ties by arm.
            splits.Sort((p, q) => p.Item1 != q.Item1 ? p.Item1.CompareTo(q.Item1) : p.Item2.CompareTo(q.Item2));
            float[] least = delay;
            // Each split copies every existing way: the copy arrives by seconds sooner from the
            // rejoin down and takes the arm's share, while the original keeps the rest. Example:
            // by 3, part 0.3 turns a whole way into 0.7 on time and 0.3 arriving 3 s sooner.
            if (splits.Count > 0)
            {
                float[] whole = new float[last + 1];
                for (int i = 0; i <= last; i++) whole[i] = 1f;
                List<float[]> ways = new List<float[]> { delay };
                List<float[]> parts = new List<float[]> { whole };
                foreach ((int, int, float, float, float, float) split in splits)
                {
                    int at = split.Item1;
                    float by = split.Item3;
                    float part = split.Item4;
                    float frac = split.Item5;
                    // An arm carrying over 98% moves the whole way rather than splitting it.
                    bool all = part > 0.98f;
                    // The point just above the rejoin moves by less, reduced by twice the exit's
                    // fraction of that segment's delay, and never below 0.
                    float before = by > 0f ? Math.Max(0f, by - 2f * frac * (delay[at] - delay[at - 1])) : by;
                    for (int count = ways.Count, w = 0; w < count; w++)
                    {
                        float[] way = ways[w];
                        float[] share = parts[w];
                        float[] moved = (float[])way.Clone();
                        float[] taken = new float[last + 1];
                        moved[at - 1] = way[at - 1] - before;
                        for (int i = at; i <= last; i++) moved[i] = way[i] - by;
                        if (all)
                        {
                            ways[w] = moved;
                            continue;
                        }

                        float[] kept = (float[])share.Clone();
                        for (int i = at; i <= last; i++)
                        {
                            taken[i] = part * share[i];
                            kept[i] = (1f - part) * share[i];
                        }

                        parts[w] = kept;
                        ways.Add(moved);
                        parts.Add(taken);
                    }

                    // Above four ways, the two with the closest mouth delays are merged into one
                    // with share-weighted delays.
                    while (ways.Count > 4)
                    {
                        int p = 0;
                        int q = 1;
                        for (int i = 0; i < ways.Count; i++)
                        for (int j = i + 1; j < ways.Count; j++)
                            if (Math.Abs(ways[i][last] - ways[j][last]) < Math.Abs(ways[p][last] - ways[q][last]))
                            {
                                p = i;
                                q = j;
                            }

                        float[] wa = ways[p];
                        float[] wb = ways[q];
                        float[] sa = parts[p];
                        float[] sb = parts[q];
                        float[] joined = new float[last + 1];
                        float[] sum = new float[last + 1];
                        for (int i = 0; i <= last; i++)
                        {
                            sum[i] = sa[i] + sb[i];
                            joined[i] = sum[i] > 0f ? (sa[i] * wa[i] + sb[i] * wb[i]) / sum[i] : wa[i];
                        }

                        ways[p] = joined;
                        parts[p] = sum;
                        ways.RemoveAt(q);
                        parts.RemoveAt(q);
                    }
                }

                // Least is the soonest delay at each point among ways carrying water there or at
                // the next point.
                least = new float[last + 1];
                for (int i = 0; i <= last; i++)
                {
                    least[i] = float.PositiveInfinity;
                    for (int w = 0; w < ways.Count; w++)
                        if (parts[w][i] > 0f || i < last && parts[w][i + 1] > 0f)
                            least[i] = Math.Min(least[i], ways[w][i]);
                }

                made.Front = f.Split(ways.ToArray(), parts.ToArray(), least);
                made.Islands = splits.Count;
                foreach ((int, int, float, float, float, float) split in splits)
                {
                    made.Sooner = Math.Max(made.Sooner, split.Item3);
                    made.Later = Math.Max(made.Later, -split.Item3);
                    made.Part = Math.Max(made.Part, Math.Min(split.Item4, 1f - split.Item4));
                }
            }

            // Marches every wet cell from its time on the soonest way.
            for (int q = 0; q < n; q++) proj[q] = least == delay ? proj0[q] : Project(least, q);
            March(proj, wet);
            bool[] fixedCell = new bool[n];
            // Cells an arm reaches later than the open march are held at the arm's time, and fixed
            // so the later pass cannot move them.
            foreach ((int, int, float, float, float, float) split in splits)
            {
                int at = split.Item1;
                int id = split.Item2;
                float gate = split.Item6;
                for (int q = 0; q < n; q++)
                {
                    if (fin[q] != id || !(arm[q] > tau[q])) continue;
                    // Beyond the arm's own cells, only unwalled cells apart from the walk that the
                    // arm reaches before its exit gate, above the rejoin, take the arm's time.
                    if (comp[q] != id && !(kind[q] == 2 && !parted[q] && arm[q] < gate && segs[q] + 1 < at)) continue;
                    tau[q] = arm[q];
                    round[q] = true;
                    fixedCell[q] = true;
                }
            }

            // A dry cell apart from the walk takes the time of its soonest wet neighbour plus one
            // step.
            for (int q = 0; q < n; q++)
            {
                if (kind[q] != 2 || wet[q]) continue;
                for (int d = 0; d < 4; d++)
                {
                    int e = next[q * 4 + d];
                    if (e >= 0 && wet[e] && !float.IsInfinity(tau[e]) && tau[e] + 2f / speed[e] < tau[q])
                    {
                        tau[q] = tau[e] + 2f / speed[e];
                        round[q] = round[e] || parted[q];
                    }
                }
            }

            float[] shift = new float[n];
            for (int q = 0; q < n; q++)
            {
                // Cells on the walk and cells never reached keep their place.
                if (kind[q] == 0 || float.IsInfinity(tau[q])) continue;
                float by = tau[q] - proj[q];
                float size = Math.Abs(by);
                // Shifts up to half a second are dropped.
                if (size <= 0.5f) continue;
                // Cells beside the walk are shifted only when reached round an arm and sooner;
                // cells apart from it always are.
                if (kind[q] != 1 || round[q] && by < 0f)
                {
                    // Shifts between 0.5 and 1.5 s are blended in. Example: a size of 1.0 gives
                    // smoothstep 0.5, halving the shift.
                    if (size < 1.5f) by *= Mathf.SmoothStep(0f, 1f, (size - 0.5f) / 1f);
                    shift[q] = by;
                }
            }

            // Lets water spread between neighbours, so no cell waits more than a step plus half a
            // second after a wet neighbour; such cells are caught sooner below.
            float[] arrive = new float[n];
            for (int q = 0; q < n; q++)
            {
                arrive[q] = proj[q] + shift[q];
                if (wet[q]) heap.Push(arrive[q], q);
            }

            while (heap.Count > 0)
            {
                int c = heap.Pop(out float t);
                if (t > arrive[c]) continue;
                for (int d = 0; d < 4; d++)
                {
                    int e = next[c * 4 + d];
                    if (e < 0 || fixedCell[e]) continue;
                    float step = 2f / (wet[e] ? speed[e] : speed[c]);
                    if (arrive[e] > arrive[c] + step + 0.5f)
                    {
                        arrive[e] = arrive[c] + step;
                        if (wet[e]) heap.Push(arrive[e], e);
                    }
                }
            }

            Front laid = made.Front;
            Dictionary<long, SortedSet<int>> pointsOf = new Dictionary<long, SortedSet<int>>();
            for (int q = 0; q < n; q++)
            {
                float by = shift[q];
                // A cell the spreading reaches before its shifted time takes that arrival instead
                // and is counted as caught.
                if (arrive[q] < proj[q] + by)
                {
                    made.Caught += members[q].Count;
                    made.Waited = Math.Max(made.Waited, proj[q] + by - arrive[q]);
                    by = arrive[q] - proj[q];
                }

                if (by == 0f) continue;
                List<int> near = new List<int>();
                // Finds the points on each way whose delays bracket the cell's time, so changes at
                // those points touch this cell's zones.
                for (int w = 0; w < laid.WayCount; w++)
                {
                    float[] way = laid.Ways != null ? laid.Ways[w] : least;
                    float t = (laid.Ways != null ? Project(way, q) : proj[q]) + by;
                    for (int i = 0; i < f.Mouth; i++)
                    {
                        if (Math.Min(way[i], way[i + 1]) <= t && t <= Math.Max(way[i], way[i + 1]))
                        {
                            near.Add(f.Points[i]);
                            near.Add(f.Points[i + 1]);
                        }
                    }
                }

                // A time outside every way maps to the first point if before the soonest delay,
                // else to the mouth.
                if (near.Count == 0) near.Add(f.Points[proj[q] + by < least[0] ? 0 : f.Mouth]);
                foreach ((long key, int node) in members[q])
                {
                    Patch patch = made.Zones[key];
                    if (patch.Shift == null) patch.Shift = new float[1089];
                    patch.Shift[node] = by;
                    made.Shifted++;
                    made.Latest = Math.Max(made.Latest, by);
                    made.Soonest = Math.Max(made.Soonest, -by);
                    if (!pointsOf.TryGetValue(key, out SortedSet<int> set)) pointsOf[key] = set = new SortedSet<int>();
                    set.UnionWith(near);
                }
            }

            // Adds the found points to ZonesOf, keeping each zone once per point.
            foreach (long key in keys)
            {
                if (!pointsOf.TryGetValue(key, out SortedSet<int> set)) continue;
                foreach (int p in set)
                {
                    if (!of.TryGetValue(p, out List<long> list)) of[p] = list = new List<long>();
                    if (!list.Contains(key)) list.Add(key);
                }
            }

            float GroundAt(int gx, int gz)
            {
                long cell = ((long)gx << 32) | (uint)gz;
                if (!ground.TryGetValue(cell, out float level)) ground[cell] = level = plan.Ground(2f * gx, 2f * gz);
                return level;
            }

            // Time at cell k's place along a delay array, interpolated by its fraction.
            float Project(float[] from, int k)
            {
                int at = segs[k];
                if (at + 1 >= from.Length) return from[at];
                return from[at] + (from[at + 1] - from[at]) * fracs[k];
            }

            // First-order fast-marching update on the 2-unit grid from the soonest finished
            // neighbour on each axis. Example: ex 10, ez 10.5, step 2 gives 0.5 × (20.5 + √7.75) ≈
            // 11.64.
            float Eikonal(int k, out bool viaRound)
            {
                float ex = float.PositiveInfinity;
                float ez = float.PositiveInfinity;
                bool rx = false;
                bool rz = false;
                for (int d = 0; d < 4; d++)
                {
                    int e = next[k * 4 + d];
                    if (e < 0 || !done[e] || !wet[e]) continue;
                    if (d < 2 && tau[e] < ex)
                    {
                        ex = tau[e];
                        rx = round[e];
                    }
                    else if (d >= 2 && tau[e] < ez)
                    {
                        ez = tau[e];
                        rz = round[e];
                    }
                }

                float step = 2f / speed[k];
                // When one axis is missing, or the two differ by a step or more, the time comes
                // from the nearer one alone.
                if (float.IsInfinity(ex) || float.IsInfinity(ez) || Math.Abs(ex - ez) >= step)
                {
                    // A cell counts as reached round an island if its source was, or it is walled
                    // off itself.
                    viaRound = (ex <= ez ? rx : rz) || parted[k];
                    return Math.Min(ex, ez) + step;
                }

                viaRound = rx || rz || parted[k];
                return 0.5f * (ex + ez + Mathf.Sqrt(2f * step * step - (ex - ez) * (ex - ez)));
            }

            void Relax(int k)
            {
                // Only a sooner time is kept, and the cell is pushed again.
                float t = Eikonal(k, out bool viaRound);
                if (t < tau[k])
                {
                    tau[k] = t;
                    round[k] = viaRound;
                    heap.Push(t, k);
                }
            }

            // Fast-marching pass over the open cells, seeded at the on-walk wet cells with their
            // times from the given array.
            void March(float[] from, bool[] open)
            {
                for (int i = 0; i < n; i++)
                {
                    done[i] = kind[i] == 0 && wet[i];
                    tau[i] = done[i] ? from[i] : float.PositiveInfinity;
                    round[i] = false;
                }

                for (int i = 0; i < n; i++)
                {
                    if (!done[i]) continue;
                    for (int d = 0; d < 4; d++)
                    {
                        int e = next[i * 4 + d];
                        if (e >= 0 && !done[e] && open[e]) Relax(e);
                    }
                }

                // Stale heap entries with a later time than the cell's best are skipped.
                while (heap.Count > 0)
                {
                    int c = heap.Pop(out float t);
                    if (done[c] || t > tau[c]) continue;
                    done[c] = true;
                    for (int d = 0; d < 4; d++)
                    {
                        int e = next[c * 4 + d];
                        if (e >= 0 && !done[e] && open[e]) Relax(e);
                    }
                }
            }

            // Cells taking part in one arm's march: its own walled cells, plus open cells whose
            // walk time lies from 8 units' travel before the arm's end to 64 units' travel after
            // it.
            bool InArm(int k)
            {
                if (!wet[k] || kind[k] == 0) return false;
                if (!parted[k]) return proj0[k] >= hi - 8f / speed[k] && proj0[k] <= hi + ArmJoin / speed[k];
                return comp[k] == armIndex;
            }

            // Arm arrival from finished neighbours in this arm; walled cells in the upstream half
            // may also start from open-channel times.
            float ArmArrival(int k)
            {
                float ex = float.PositiveInfinity;
                float ez = float.PositiveInfinity;
                bool fromAlone = parted[k] && proj0[k] <= mid;
                for (int d = 0; d < 4; d++)
                {
                    int e = next[k * 4 + d];
                    if (e < 0 || !wet[e]) continue;
                    float t = fin[e] == armIndex ? arm[e] : fromAlone && !parted[e] ? alone[e] : float.PositiveInfinity;
                    if (d < 2) ex = Math.Min(ex, t);
                    else ez = Math.Min(ez, t);
                }

                float step = 2f / speed[k];
                // No source neighbour leaves the cell unreached.
                if (float.IsInfinity(ex) && float.IsInfinity(ez)) return float.PositiveInfinity;
                if (float.IsInfinity(ex) || float.IsInfinity(ez) || Math.Abs(ex - ez) >= step)
                    return Math.Min(ex, ez) + step;
                return 0.5f * (ex + ez + Mathf.Sqrt(2f * step * step - (ex - ez) * (ex - ez)));
            }

            void Visit(int k)
            {
                // Cells already finished for this arm, or outside it, are skipped.
                if (fin[k] == armIndex || !InArm(k)) return;
                float t = ArmArrival(k);
                if (float.IsInfinity(t)) return;
                if (seen[k] != armIndex || t < arm[k])
                {
                    seen[k] = armIndex;
                    arm[k] = t;
                    heap.Push(t, k);
                }
            }
        }

        /// <summary>
        /// Room a zone leaves for a surge: its plan flood cap if one exists, else the next flood
        /// cap above its spring cap times Overflood, capped at the top cap and never below the
        /// spring cap. Example: caps 1, 2, 4 and spring 1.5 give 2 × 1.78 = 3.56.
        /// </summary>
        internal static float SurgeRoom(RiverLevels.Plan plan, int k)
        {
            float spring = plan.CapSpring[k];
            if (plan.CapFlood != null && k < plan.CapFlood.Length) return Math.Max(plan.CapFlood[k], spring);
            float[] caps = RiverLevels.FloodCaps;
            float above = caps[caps.Length - 1];
            foreach (float cap in caps)
            {
                if (cap > spring)
                {
                    above = cap;
                    break;
                }
            }

            return Math.Max(spring, Math.Min(above * Overflood, caps[caps.Length - 1]));
        }

        /// <summary>
        /// Room at (x, z), bilinearly interpolated between the four zone cells around it; cells
        /// outside the plan use own.
        /// </summary>
        internal static float RoomAt(RiverLevels.Plan plan, float x, float z, float own)
        {
            float Of(int zx, int zz)
            {
                if (!plan.Index.TryGetValue(CurrentField.Key(zx, zz), out int k)) return own;
                return SurgeRoom(plan, k);
            }

            float gx = x / ArmJoin;
            float gz = z / ArmJoin;
            int cx = (int)Math.Floor(gx);
            int cz = (int)Math.Floor(gz);
            float tx = gx - cx;
            float tz = gz - cz;
            return Mathf.Lerp(Mathf.Lerp(Of(cx, cz), Of(cx + 1, cz), tx),
                Mathf.Lerp(Of(cx, cz + 1), Of(cx + 1, cz + 1), tx), tz);
        }

        internal static float Spread(RiverLevels.Plan plan)
        {
            // Share of height above a bank that still shows. Example: flooding 2, no flood room
            // and spring flooding 1 give 1 / (1 + 2) = 0.33; the max floors the result at 0.5.
            return 1f / (1f + Math.Max(plan.Flooding * (plan.FloodRoom > 0f ? plan.FloodRoom : plan.SpringFlooding), 1f));
        }

        /// <summary>
        /// Banks along one row z at each x for a front laid directly; NaN where no patch owns the
        /// node.
        /// </summary>
        internal static float[] BanksAlong(RiverLevels.Plan plan, Front f, float[] xs, float z, out float spread)
        {
            float dx = f.X[1] - f.X[0];
            float dz = f.Z[1] - f.Z[0];
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            Patches zones = Patched(plan, f, f.X[0], f.Z[0], dx / length, dz / length);
            spread = Spread(plan);
            float[] banksAt = new float[xs.Length];
            for (int i = 0; i < xs.Length; i++)
            {
                int zx = (int)Math.Floor((xs[i] + 32f) / ArmJoin);
                int zz = (int)Math.Floor((z + 32f) / ArmJoin);
                int node = Mathf.RoundToInt((z - (zz * ArmJoin - 32f)) / 2f) * Side
                           + Mathf.RoundToInt((xs[i] - (zx * ArmJoin - 32f)) / 2f);
                banksAt[i] = zones.Zones.TryGetValue(CurrentField.Key(zx, zz), out Patch patch) && patch.Owner[node] >= 0
                    ? patch.Bank[node]
                    : float.NaN;
            }

            return banksAt;
        }

        private static float SurgeAt(Dictionary<long, float[]> s, float x, float z)
        {
            int zx = (int)Math.Floor((x + 32f) / ArmJoin);
            int zz = (int)Math.Floor((z + 32f) / ArmJoin);
            // Places outside any sheet, or sealed by a cofferdam, read 0.
            if (!s.TryGetValue(CurrentField.Key(zx, zz), out float[] value) || Cofferdams.SealedAt(x, z)) return 0f;
            float gx = Mathf.Clamp((x - (zx * ArmJoin - 32f)) / 2f, 0f, 32f);
            float gz = Mathf.Clamp((z - (zz * ArmJoin - 32f)) / 2f, 0f, 32f);
            // Cell indices are capped at 31, so i + 1 and i + Side stay inside the 1089 nodes.
            // Example: local x 63.9 gives gx 31.95, ix 31, tx 0.95.
            int ix = Math.Min((int)gx, 31);
            int iz = Math.Min((int)gz, 31);
            float tx = gx - ix;
            float tz = gz - iz;
            int i = iz * Side + ix;
            // Bilinear between the four nodes, then scaled by river presence.
            return Mathf.Lerp(Mathf.Lerp(value[i], value[i + 1], tx),
                Mathf.Lerp(value[i + Side], value[i + Side + 1], tx), tz) * RiverLevels.Presence;
        }

        /// <summary>
        /// Adds one row per front point from dam to mouth: point, distance along, soonest time and
        /// current level, 0 when unleveled.
        /// </summary>
        internal static bool Along(int point, long key, List<(int, float, float, float)> into)
        {
            if (!reaches.TryGetValue((point, key), out Reach r)) return false;
            Front f = r.Front;
            float[] soon = f.Soonest;
            for (int i = 0; i <= f.Mouth; i++)
            {
                int p = f.Points[i];
                into.Add((p, f.Along[i], soon[i], p < work.Leveled.Length && work.Leveled[p] == work.Level0
                    ? work.Level[p]
                    : 0f));
            }

            return true;
        }

        internal static bool Reaches(int point, long key, int at, out float along, out float delay, out float first,
            out float last)
        {
            along = delay = last = 0f;
            first = 1f;
            if (!reaches.TryGetValue((point, key), out Reach r)) return false;
            Front f = r.Front;
            int i = Array.IndexOf(f.Points, at);
            if (i < 0) return false;
            along = f.Along[i];
            delay = f.Soonest[i];
            // first is the share of water arriving within a second of the soonest time; it stays 1
            // for an unsplit front.
            last = f.Latest(i);
            if (f.Ways != null)
            {
                first = 0f;
                for (int w = 0; w < f.Ways.Length; w++)
                    if (f.Parts[w][i] > 0f && f.Ways[w][i] - delay < 1f) first += f.Parts[w][i];
            }

            return true;
        }

        internal static void WriteBody(ZPackage body)
        {
            List<WaterEntry> sending = new List<WaterEntry>();
            foreach (IWaterRecords r in recorders) r.Write(sending);
            WriteBody(body, sending);
        }

        internal static void WriteBody(ZPackage body, List<WaterEntry> entries)
        {
            // Format version 1: the count, then for each entry its kind, key, id and payload, with
            // a null payload written as empty.
            body.Write(1);
            body.Write(entries.Count);
            foreach (WaterEntry e in entries)
            {
                WaterEntry entry = e;
                body.Write((int)entry.Kind);
                body.Write(entry.Key.Value);
                body.Write(entry.Id);
                body.Write(entry.Payload ?? Array.Empty<byte>());
            }
        }

        internal static void Write(ZPackage pkg)
        {
            pkg.Write("water");
            WriteBody(pkg);
        }

        internal static List<WaterEntry> ParseBody(ZPackage body)
        {
            List<WaterEntry> got = new List<WaterEntry>();
            try
            {
                // Any other version, or any read failure, gives null and discards the entries read
                // so far.
                if (body.ReadInt() != 1) return null;
                int entries = body.ReadInt();
                for (int i = 0; i < entries; i++)
                    got.Add(new WaterEntry { Kind = (byte)body.ReadInt(), Key = new WaterKey(body.ReadLong()),
                        Id = body.ReadInt(), Payload = body.ReadByteArray() });
            }
            catch (Exception) { return null; }
            return got;
        }

        internal static List<WaterEntry> Parse(ZPackage pkg)
        {
            // An empty package, or one whose tag is not the water tag, gives null.
            try { if (pkg.GetPos() >= pkg.Size() || pkg.ReadString() != "water") return null; }
            catch (Exception) { return null; }
            return ParseBody(pkg);
        }

        internal static void Take(List<WaterEntry> got)
        {
            foreach (IWaterRecords r in recorders)
            {
                try
                {
                    // Each recorder gets only the entries of its own kind, and one that throws is
                    // reported while the others still read.
                    List<WaterEntry> of = got.FindAll(e => e.Kind == r.Kind);
                    r.Read(of);
                }
                catch (Exception cannot)
                {
                    Status.Write(string.Format("water: the server's word on kind {0} couldn't be taken ({1})",
                        r.Kind, cannot.GetBaseException().Message));
                }
            }
        }

        internal static void Read(ZPackage pkg)
        {
            List<WaterEntry> got = Parse(pkg);
            if (got != null) Take(got);
        }

        /// <summary>
        /// Drops all surge state and starts a new shared Work, so the next Tick rebuilds everything
        /// from scratch.
        /// </summary>
        internal static void Reset()
        {
            foreach (IWaterProvider p in providers) p.Reset();
            changes.Clear();
            applied.Clear();
            factors = null;
            reaches.Clear();
            walked.Clear();
            walks.Clear();
            sent.Clear();
            work = new Work();
            extraFor = null;
            extraBuilt = -1;
            stateAt = double.NaN;
            surge = null;
            surgeBend.Clear();
            surging = delayed = false;
            costFrom = double.NaN;
            costBent = costTicked = costMost = costTicks = 0;
            costDams = 0;
            visibly = false;
            last.Clear();
            leaving.Clear();
            bores.Clear();
            train.Clear();
            trained.Clear();
            bandOf.Clear();
            gliding.Clear(); glideAgain = float.NegativeInfinity;
            glideSlow = glideSheets = glideFrames = glideMost = glideTicks = 0;
        }

        /// <summary>
        /// Detached copy of one reach for State: its front arrays from dam to mouth, its levels,
        /// island counts and, while running, recent jumps and where the newest one's toe is.
        /// </summary>
        internal sealed class SurgeWalk
        {
            public long Key;
            public int Point;
            public int Ends;
            public int Mouth;
            public int Islands;
            public int Shifted;
            public int Caught;
            public float X;
            public float Z;
            public float DQ;
            public float Waited;
            public bool Runs;
            public bool Leaving;
            public bool Found;
            public int[] Points;
            public float[] PX;
            public float[] PZ;
            public float[] Along;
            public float[] Delay;
            public float[] Soonest;
            public float[] Level;
            public float[][] Ways;
            public float[][] Parts;

            /// <summary>
            /// -1 when no walk uses the reach this tick.
            /// </summary>
            public int Walk = -1;

            public readonly List<float[]> Jumps = new List<float[]>();
            public float Toe = float.NaN;
            public float ToeX = float.NaN;
            public float ToeZ = float.NaN;
            public float ToeLevel = float.NaN;
        }

        /// <summary>
        /// Detached copy of one zone for State: the drawn and target sheets and, per node, its
        /// arrival time, shift, owner point and owning reach index (NaN or -1 when unowned).
        /// </summary>
        internal sealed class SurgeZone
        {
            public int ZX;
            public int ZZ;
            public float[] Drawn;
            public float[] Target;
            public float[] Time;
            public float[] Shift;
            public int[] Owner;
            public int[] Walk;
        }

        internal sealed class SurgeState
        {
            public double Now;
            public bool Drawn;
            public readonly List<SurgeWalk> Walks = new List<SurgeWalk>();
            public readonly List<SurgeZone> Zones = new List<SurgeZone>();
        }

        /// <summary>
        /// Cached front below one change's point: Front may be the split front round islands, while
        /// Line stays the unsplit walk that patches are laid on.
        /// </summary>
        private sealed class Reach
        {
            public Front Front;
            public Front Line;
            public int Ends;
            public object Field;
            public float Scale;
            public float Speed;
            public float Most;
            public RiverLevels.Plan Plan;
            /// <summary>
            /// Volatile because Find's background task sets it while the main thread reads it.
            /// </summary>
            public volatile Patches Zones;
            /// <summary>
            /// Patches Draw has already drawn in full; new patches differ, so their zones are drawn
            /// once.
            /// </summary>
            public Patches Laid;
            public bool Used;
            public FlowChange Change;
            /// <summary>
            /// Point to first position on Front, built lazily by WayOn.
            /// </summary>
            public Dictionary<int, int> Index;
            public float Step = float.NaN;
        }

        /// <summary>
        /// One reach's laid zones under one plan: Base is the line they were laid on, Front is the
        /// line or its split. The counts and times feed the status line, and ZonesOf maps a point
        /// to the zones it affects.
        /// </summary>
        private sealed class Patches
        {
            public RiverLevels.Plan Plan;
            public Front Base;
            public Front Front;
            public int Shifted;
            public float Latest;
            public float Soonest;
            public int Islands;
            public float Sooner;
            public float Later;
            public float Part;
            public int Caught;
            public float Waited;
            public readonly Dictionary<long, Patch> Zones = new Dictionary<long, Patch>();
            public readonly Dictionary<int, long[]> ZonesOf = new Dictionary<int, long[]>();
        }

        /// <summary>
        /// One zone's 1089 nodes for a reach: owner point (-1 when none), bank, cached river level,
        /// place on the front, dryness and optional shift. Stamp and At limit how often Here is
        /// read again.
        /// </summary>
        private sealed class Patch
        {
            public int[] Owner;
            public float[] Bank;
            public float[] Here;
            public float Spread;
            public int[] Seg;
            public float[] Frac;
            public bool[] Dry;
            public float[] Shift;
            public int Stamp = int.MinValue;
            public float At = float.NegativeInfinity;
        }

        /// <summary>
        /// Point-indexed buffers for leveling and factors. Stamp, Level0 and Settled are generation
        /// counters that mark entries valid without clearing arrays.
        /// </summary>
        private sealed class Work
        {
            public float[] Extra;
            public RiverLevels.State State;
            public int Stamp;
            public int Level0;
            public int Settled;

            public void Size(int n)
            {
                // Grows only: new arrays start at 0 while the counters are already above 0, so no
                // stale mark matches; old point lists are cleared with them.
                if (Mark.Length >= n) return;
                Mark = new int[n]; Leveled = new int[n]; Next = new int[n]; Seen = new int[n];
                Sums = new float[n];
                Front = new float[n]; Back = new float[n]; Height = new float[n]; Own = new float[n];
                Stage = new float[n]; Fall = new float[n]; Level = new float[n];
                Drawn = new float[n];
                Held = new float[n];
                Points.Clear(); Before.Clear();
            }

            /// <summary>
            /// Own flow at front point k: river flow plus any inflow extra, times the stage,
            /// floored at Still. Example: flow 20, extra 5, stage 0.8 gives 20.
            /// </summary>
            public float OwnOf(Front f, int k)
            {
                int p = f.Points[k];
                float extra = Extra != null && p < Extra.Length ? Extra[p] : 0f;
                return Math.Max((f.Flow[k] + extra) * StageOf(f, k), Still);
            }

            public float StageOf(Front f, int k)
            {
                // With no river state the stage is 1.
                return State == null ? 1f : State.Flow(f.Half[k], f.Melt[k]);
            }

            public int[] Mark = Array.Empty<int>(), Leveled = Array.Empty<int>(), Next = Array.Empty<int>(),
                Seen = Array.Empty<int>();

            public float[] Sums = Array.Empty<float>(), Front = Array.Empty<float>(), Back = Array.Empty<float>(),
                Height = Array.Empty<float>(), Own = Array.Empty<float>(), Stage = Array.Empty<float>(),
                Fall = Array.Empty<float>(), Level = Array.Empty<float>(), Drawn = Array.Empty<float>(),
                Held = Array.Empty<float>();

            public readonly List<int> Points = new List<int>(), Before = new List<int>();
        }

        /// <summary>
        /// One bore-dependent node saved by Nodes: its index, place on a reach, shift, and the
        /// bounds Glide passes to Bound.
        /// </summary>
        private struct BandNode
        {
            public int Index;
            public Reach Reach;
            public int Seg;
            public float Frac;
            public float Shift;
            public float Low;
            public float High;
            public float Spread;
        }

        /// <summary>
        /// One jump on a walk: when it happened, its ramp width, the flow share before and its
        /// size, with Lead seconds before arrival and Span after during which it shapes levels.
        /// </summary>
        private struct Jump
        {
            public int Walk;
            public double At;
            public float Width;
            public float Before;
            public float By;
            public float Lead;
            public float Span;
        }

        /// <summary>
        /// One kept change of this tick, its reach, and whether its front runs or applies at once.
        /// </summary>
        private struct Walk
        {
            public FlowChange Change;
            public Reach Reach;
            public bool Runs;
        }
    }
}
