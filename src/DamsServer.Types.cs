/*
 * Holds the working types for dam checks. LabTask.Run takes a chosen point to the nearest river
 * line. It lays a dam axis across it and floods the pool behind it through Build. It then writes a
 * report of levels, volumes and fill times, and stores the result in CurrentField.Lab.
 * SeriesReadings steps a two-dam scenario through fixed times, reshaping the upper dam partway and
 * passing its outflow down to the lower site after each step. The small classes and structs bundle
 * state shared between these helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Riverheim;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        private sealed partial class LabTask
        {
            /// <summary>
            /// Every early exit and any exception ends with a single Status.Write message and
            /// leaves CurrentField.Lab as it was. Only a full run replaces it.
            /// </summary>
            internal void Run()
            {
                // The axis starts zeroed and is filled in step by step: centre, direction, then
                // crest. AxisLength reads it by ref, so the crest must be set before either side
                // is measured.
                var axis = default(Axis);
                try
                {
                    // A cached level plan is used when there is one, otherwise one is worked out
                    // from the world, rivers and ocean. Plan may still be null, and the ordinary
                    // level below allows for that.
                    var plan = CurrentField.LevelPlan
                        ?? CurrentField.LevelsFor(wg, rivers, ocean);
                    // The height delegate is made once and cached in heightAt.
                    var sea = known ?? OceanCurrents.Solve(heightAt ?? (heightAt = HeightAt),
                        ocean, edge, seed);
                    // A null lines object means no river points exist for this world, so nothing
                    // can be placed.
                    var lines = CurrentField.Lines.For(wg);
                    if (lines == null) { Status.Write("damflood: the rivers' points aren't worked out here (RiverLevels off?)"); return; }
                    // Segment returns the index of the nearest segment within 64 m, or a negative
                    // value, and gives the fraction t along it. The centre is then interpolated
                    // between that point and Next(k).
                    int k = lines.Segment(x, z, 64f, out float t);
                    if (k < 0) { Status.Write(FormattableString.Invariant($"damflood: no river line within 64 m of ({x:0}, {z:0})")); return; }
                    int kn = lines.Next(k), river = lines.River(k);
                    axis.cx = Mathf.Lerp(lines.X(k), lines.X(kn), t);
                    axis.cz = Mathf.Lerp(lines.Z(k), lines.Z(kn), t);
                    // along is the unit direction of the river segment. Zero-length segments are
                    // not guarded here.
                    var along = new Vector2(lines.X(kn) - lines.X(k), lines.Z(kn) - lines.Z(k)).normalized;
                    var datum = Cofferdams.DatumFor(plan);
                    // The datum's rise is clamped at 0, so the ordinary level is never below the
                    // ocean when a datum exists. With neither datum nor plan it is just the ocean
                    // level.
                    float ordinary = ocean + (datum != null
                        ? Mathf.Max(0f, datum.Rise(axis.cx, axis.cz))
                        : plan != null ? RiverLevels.Usual(plan, axis.cx, axis.cz) : 0f);
                    // Rotating along by 90 degrees, (x, z) to (-z, x), gives the horizontal
                    // direction of the dam line across the river.
                    axis.across = new Vector2(-along.y, along.x);
                    axis.crestLevel = ordinary + height;
                    // length is measured on the -across side and rightS on the +across side. The
                    // Line below runs from one end to the other, so its total is length + rightS.
                    float length = AxisLength(-1, ref axis), rightS = AxisLength(1, ref axis);
                    // Top caps the flood at the lower of ocean + Dams.Cap and 3 m above the crest.
                    var spec = new Spec
                    {
                        Net = lines, Plan = plan, Sea = sea, Lakes = lakes,
                        World = wg, Ocean = ocean, X = axis.cx, Z = axis.cz, H0 = ordinary, Top = Mathf.Min(ocean + Dams.Cap, axis.crestLevel + 3f),
                        Above = k, River = river, Along = t,
                        Line = (axis.cx - axis.across.x * length, axis.cz - axis.across.y * length,
                                axis.cx + axis.across.x * rightS, axis.cz + axis.across.y * rightS),
                        Crest = axis.crestLevel, Topology = topology, Datum = datum,
                    };
                    Built built = Build(spec);
                    // The box sizes are added to the failure message only when Build had tried at
                    // least one box.
                    if (built.Failed != null) { Status.Write("damflood: " + built.Failed + (built.Tried.Count > 0 ? " (" + Sizes(built) + ")" : "")); return; }
                    var p = built.Pool; var f = built.Flood;
                    float q = lines.Flow(k);
                    // Bypassed means water escapes round the dam within 5 cm of the river's own
                    // level. For example, with ordinary 10.00 a way round at 10.04 counts and one
                    // at 10.06 does not.
                    bool bypassed = !float.IsNaN(f.WayRound) && f.WayRound <= ordinary + 0.05f;
                    // tooBig compares the level at which the box edge is reached with the lower of
                    // the crest and the way round, less TailMoved. An infinite Edge, meaning the
                    // edge was never reached, is never too big.
                    bool tooBig = f.Edge < Mathf.Min(axis.crestLevel, float.IsNaN(f.WayRound) ? float.PositiveInfinity : f.WayRound) - TailMoved;
                    var sb = new StringBuilder(FormattableString.Invariant(
                        $"damflood at ({axis.cx:0}, {axis.cz:0}) across river {river}, a {length + rightS:0} m line {height:0.00} m over its ordinary level {ordinary:0.00} (crest {axis.crestLevel:0.00}); its usual flow {q:0.0} m³/s; "));
                    sb.Append(FormattableString.Invariant(
                        $"{f.Reached} cells of 4 m reached in {built.Ms} ms; the way round {(float.IsNaN(f.WayRound) ? FormattableString.Invariant($"none within {built.Reach:0} m") : FormattableString.Invariant($"{f.WayRound:0.00} (+{f.WayRound - ordinary:0.00}) at ({f.WayRoundX:0}, {f.WayRoundZ:0}) into {(f.WayRoundKind == 1 ? "the sea" : f.WayRoundKind == 2 ? "a Rivers and Lakes lake" : f.WayRoundKind == 3 ? "the river below" : "other water")}, {f.WayRoundWidth:0} m wide{(f.RoundLevel != null ? FormattableString.Invariant($" at its sill ({DamsServer.Within(new Dams.Dam { WayRound = f.WayRound, WayRoundWidth = f.WayRoundWidth, RoundLevel = f.RoundLevel, RoundWidth = f.RoundWidth }, 0.5f):0} m 0.5 m over it)") : "")}")) + (built.Detour != null ? " (where the river above it is joined round to the river below: " + Dams.Along(built.Detour) + ")" : "")}; "));
                    sb.Append(FormattableString.Invariant($"the box's edge {(float.IsInfinity(f.Edge) ? "not reached" : FormattableString.Invariant($"reached at +{f.Edge - ordinary:0.00}"))}") +
                        (bypassed ? "; BYPASSED: the water goes round at the river's own level" : tooBig ? FormattableString.Invariant($"; TOO BIG: the pool reaches the box's edge before it spills, {built.Reach:0} m round") : "") + ":");
                    sb.Append("\n  " + land + FormattableString.Invariant($"; the boxes flooded: {Sizes(built)}; the pool's footprint {p.W} x {p.H} cells ({Memory(built):0.0} MB of arrays at most while flooding the largest)"));
                    // The rises are in ascending order, so the first level above the pool's Top
                    // ends the table.
                    foreach (float r in new[] { 0.05f, 0.5f, 1f, 1.5f, 2f, 3f, 4f, 6f })
                    {
                        float h = ordinary + r;
                        if (h > p.Top) break;
                        float v = p.VolumeAt(h);
                        // With no flow the time is NaN and prints as such. For example, 1e6 m³ at
                        // 10 m³/s is 1e5 s, which is divided by JoinWait to give in-game minutes,
                        // then scaled back by JoinWait / speed to give real seconds.
                        double tm = q > 0f ? v / q / JoinWait : double.NaN;
                        // Area is divided by 10000 for hectares and volume by 1e6 for cubic
                        // hectometres.
                        sb.Append(FormattableString.Invariant($"\n  +{r:0.00} m: {p.Curve.AreaOf(v) / 10000f:0.00} ha, {v / 1e6f:0.0000} hm³ over the river's level; at {q:0.0} m³/s {tm:0} in-game min ({tm * JoinWait / speed:0} real s)"));
                    }
                    var lab = new CurrentField.LabPool
                    {
                        World = wg, X = axis.cx, Z = axis.cz, River = river, Q = q, Natural = ordinary, Crest = axis.crestLevel,
                        Line = spec.Line.Value, Pool = p, Flood = f, Bypassed = bypassed, TooBig = tooBig,
                    };
                    // The breach report is built with the same lab object, so anything LabBreach
                    // sets on it is kept when it is stored below.
                    if (breach) sb.Append(LabBreach(lines, k, p, f, q, ordinary, axis.crestLevel, length + rightS,
                        gapWidth, gapSill, from, soffit, lab));
                    CurrentField.Lab = lab;
                    Status.Write(sb.ToString());
                }
                catch (Exception e) { Status.Write("damflood: failed (" + e.GetBaseException().Message + ")"); }
            }

            /// <summary>
            /// Plain wrapper so a delegate over the world height can be made and cached.
            /// </summary>
            internal float HeightAt(float sx, float sz) { return wg.GetHeight(sx, sz); }

            /// <summary>
            /// Steps outward in 2 m steps up to 128 m until the ground is at or above the crest,
            /// and returns that distance plus 2 m. For example, ground reaching the crest at 10 m
            /// gives 12. If no ground does, it returns 128.
            /// </summary>
            internal float AxisLength(int sign, ref Axis axis)
            {
                for (float len = 2f; len <= 128f; len += 2f)
                    if (wg.GetHeight(axis.cx + axis.across.x * sign * len, axis.cz + axis.across.y * sign * len) >= axis.crestLevel)
                        return len + 2f;
                return 128f;
            }
        }
        /// <summary>
        /// Collects failure reports for one dam. after and d go with every report, and taken is the
        /// dam a site is checked against.
        /// </summary>
        private sealed class DamFailures
        {
            public int failed;
            public string after;
            public Dams.Dam d;
            public Dams.Dam taken;

            internal void Fail(int n, string why)
            {
                // The count is raised before the report is forwarded, so it includes the failure
                // being written.
                failed++;
                DamsServer.Failed(n, after, d, why);
            }

            /// <summary>
            /// Matches by reference, not by value, so a cloned dam with the same data does not
            /// count as taken.
            /// </summary>
            internal bool Took(Site o) { return ReferenceEquals(o.Dam, taken); }
        }
        /// <summary>
        /// Holds the readings of a fixed run from t = 600 to 640 in steps of 0.25. The upper site
        /// s1 is reshaped at 604, and the lower site s2 is watched while it takes the flow.
        /// </summary>
        private sealed class SeriesReadings
        {
            public Site s1;
            public Site s2;
            public float kept;
            public float carried;
            public Transfer tr;
            public float began;
            public float peak;
            public float round;
            public float speed;
            public float roundRate;
            public float on;
            public float onRate;
            public float atBroke;
            public float vBroke;
            public float deficit0;
            public float freeEnd;
            public float atEnd;
            public float vEnd;
            public float deficit1;
            public double full;
            public float fullAt;
            public float fullFree;
            public float fullEnd;

            /// <summary>
            /// Works out what reaches the lower site at time t. The upper dam's outflow, less what
            /// it holds back, is added to the lower pool's Q, floored so Coming never falls below 0
            /// when Q is not negative. For example, Q = 5 and arriving = -8 give 0.
            /// </summary>
            internal void PushDown(double t)
            {
                Dams.StoredOnGrid(s1.Dam, t);
                float arriving = DamsServer.Arriving(s1.Dam.History, t, 0f) - s1.HeldBack;
                s2.Coming = s2.Dam.Pool.Q + Math.Max(arriving, -s2.Dam.Pool.Q);
                // Refeed runs only when the lower site has no cofferdam, that is when Coffer is
                // negative.
                if (s2.Coffer < 0) DamsServer.Refeed(s2.Dam, t, arriving, 0f);
            }

            internal bool Run()
            {
                // The bound sits just past 640 so the last step runs. A step of 0.25 is exact in
                // binary, so t lands on 604 and 616 exactly.
                for (double t = 600d; t <= 640.000001; t += 0.25)
                {
                    // At 604 the upper dam is swapped for a reshaped clone with fixed run and
                    // way-round data. kept and carried record the stored water before and after
                    // Reconcile.
                    if (Math.Abs(t - 604d) < 1e-06)
                    {
                        Dams.Dam old = s1.Dam;
                        Dams.Dam reshaped = DamsServer.Clone(old);
                        reshaped.RunLevel = new[] { 32.69f, 35.41f, 36f };
                        reshaped.RunWidth = new[] { 3.46f, 0.77f, 18.89f };
                        reshaped.RunX = new[] { 1330f, 1330f, 1330f };
                        reshaped.RunZ = new[] { -241f, -241f, -241f };
                        Dams.Derive(reshaped);
                        var flood = new Storage.Flooded
                        {
                            E = new float[0],
                            WayRound = 33.917f,
                            WayRoundWidth = 5.66f,
                            RoundLevel = new[] { 33.917f, 35.22f, 35.489f, 35.566f, 36.039f, 37.335f, 38.471f },
                            RoundWidth = new[] { 5.66f, 2.83f, 2.83f, 2.83f, 5.66f, 2.83f, 2.83f },
                            WayRoundKey = old.WayRoundKey.Value,
                        };
                        StorageCurve curve = old.Pool.Curve;
                        // The pool's byte grid and curve arrays are copied so the reshaped pool
                        // does not share them with the old one. Out starts as a new zeroed array
                        // the length of V.
                        var pool = new Storage
                        {
                            X0 = old.Pool.X0, Z0 = old.Pool.Z0, W = old.Pool.W, H = old.Pool.H,
                            E = (byte[])old.Pool.E.Clone(),
                            Curve = new StorageCurve
                            {
                                H0 = curve.H0, Dh = curve.Dh,
                                V = (float[])curve.V.Clone(), A = (float[])curve.A.Clone(),
                                Out = new float[curve.V.Length],
                            },
                        };
                        kept = Dams.StoredOnGrid(old, t);
                        // Pending is set only while Reconcile runs and cleared straight after.
                        s1.Pending = reshaped;
                        DamsServer.Reconcile(s1, old, reshaped, new Built { Pool = pool, Flood = flood, Reach = 512f }, 27.4f, false, t);
                        s1.Pending = null;
                        carried = Dams.StoredOnGrid(reshaped, t);
                    }
                    DamsServer.Coffered(t);
                    Cofferdams.Enclosure held = Cofferdams.Holding(s2.Dam, t);
                    Dams.Dam dam = s1.Dam;
                    float stored = Dams.StoredOnGrid(dam, t);
                    float level = dam.Pool.Curve.LevelOf(stored);
                    // began is the level when the lower site first starts a move, and peak tracks
                    // the highest level before 604 once that has happened.
                    if (s2.Moving != null && tr == null)
                    {
                        tr = s2.Moving;
                        began = level;
                    }
                    if (tr != null && t < 604d) peak = Math.Max(peak, level);
                    // Volumes are summed over (604, 616] as step length times speed times rate.
                    // Because the rates are set later in the loop, for [604, 616), each step adds
                    // the previous step's rates.
                    if (t > 604.000001 && t <= 616.000001)
                    {
                        round += 0.25f * speed * roundRate;
                        on += 0.25f * speed * onRate;
                    }
                    if (Math.Abs(t - 604d) < 1e-06)
                    {
                        atBroke = level;
                        vBroke = stored;
                        // With no enclosure holding, deficit0 is NaN while deficit1 below is 0.
                        deficit0 = held != null ? Cofferdams.Deficit(held, t, out _) : float.NaN;
                        freeEnd = DamsServer.FreeLevel(dam, stored, 12d);
                    }
                    if (t >= 603.999999 && t < 615.999999)
                    {
                        // roundRate is the outflow with the flag off minus the outflow with it on.
                        roundRate = Dams.OutNow(dam, stored, t, false) - Dams.OutNow(dam, stored, t, true);
                        onRate = held != null
                            ? Dams.OutNow(dam, Math.Max(0f, stored - DamsServer.Remaining(held, 31.1f, t)), t, true)
                            : Dams.OutNow(dam, stored, t, true);
                    }
                    if (Math.Abs(t - 616d) < 1e-06)
                    {
                        atEnd = level;
                        vEnd = stored;
                        deficit1 = held != null ? Cofferdams.Deficit(held, t, out _) : 0f;
                    }
                    // The first step after 604 with no enclosure and no cofferdam is recorded
                    // once, as long as full is still NaN. fullEnd is then taken 8 later.
                    if (held == null && s2.Coffer < 0 && double.IsNaN(full) && t > 604d)
                    {
                        full = t;
                        fullAt = level;
                        fullFree = DamsServer.FreeLevel(dam, stored, 8d);
                    }
                    if (!double.IsNaN(full) && Math.Abs(t - (full + 8d)) < 1e-06) fullEnd = level;
                    PushDown(t);
                }
                // Returns true on every pass through the loop. Failures surface only as
                // exceptions.
                return true;
            }
        }
        /// <summary>
        /// Holds the inputs for asking RoundPast about one point with a fixed answer.
        /// </summary>
        private sealed class PastScene
        {
            public List<Site> feeders;
            public List<(int, float)> pools;
            public Dictionary<int, int[]> walks;

            internal float Past((int, float) back)
            {
                // RoundPast writes its answer into the one-element array. Every point query
                // returns the given back value, and a missing walk becomes an empty array.
                var result = new float[1];
                DamsServer.RoundPast(DamsServer.sites, feeders, pools, result,
                    (x, z) => back,
                    p => walks.TryGetValue(p, out int[] walk) ? walk : new int[0]);
                return result[0];
            }
        }
        /// <summary>
        /// Reshape is the first member, so default(After) is Reshape.
        /// </summary>
        internal enum After
        {
            Reshape,
            Closed, Reclosed, Rejudge,
            ReadBack,
            Breach, Widened, Mended, Join, TookOver, HandBack, Transfer, Ring, Look,
        }
        private struct Before
        {
            public bool Holds;
            public float Level;
            public float Water;
            public Storage Pool;
        }
        internal enum Owned
        {
            /// <summary>
            /// Own is the first member, so default(Owned) is Own.
            /// </summary>
            Own,
            Taken,
            Held,
            Given,
        }
        internal struct Step
        {
            public int Cell, Segment;
            public float X, Z;
            public bool Between;
        }
        private struct Tried
        {
            public float Reach;
            public float Edge, Spill;
            public long Ms;
            public int Cells, Reached, Laid, Solids, Points;
            public bool Grew;
        }
        /// <summary>
        /// Auto layout lets the runtime order these fields. These small structs are only used by
        /// value inside this class and never passed to native code.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] private struct RaisedCells
        {
            public float[] raised;
        }
        [StructLayout(LayoutKind.Auto)] private struct Seeding
        {
            public List<int> seeds;
            public bool[] elsewhere;
            public List<int> own;
        }
        [StructLayout(LayoutKind.Auto)] private struct OnFootprint
        {
            public Storage.Footprint f;
        }
        [StructLayout(LayoutKind.Auto)] private struct Radius
        {
            public float rad;
        }
        [StructLayout(LayoutKind.Auto)] private struct ZoneGrid
        {
            public int w, h;
            public HashSet<long> zones;
            public Storage.Footprint f;
        }
        /// <summary>
        /// Filled by LabTask.Run. across is a unit vector, and crestLevel must be set before
        /// AxisLength runs.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] private struct Axis
        {
            public float cx;
            public Vector2 across;
            public float cz;
            public float crestLevel;
        }
        [StructLayout(LayoutKind.Auto)] private struct OpenScene
        {
            public Storage.Flooded flood;
            public WaterKey key;
            public long belowKey;
            public Storage.Footprint footprint;
        }
    }
}
