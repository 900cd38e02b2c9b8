/*
 * Holds the per-dam record with its outlet and detour types, the static tables the dam code
 * shares, and builders and checks that set up fixed channels, ponds, gates and dams for tests.
 * Forked and Straight build river fronts, Flat builds storage curves, and Pond and Gated build
 * dams on those curves and pass each one to Rig. RoundTrip writes a dam with Payload and reads it
 * back through Parse. Received decides how much cached state an earlier copy of a dam passes on to
 * a newly received payload. CheckPondSurface measures a sampled water mesh against the valley that
 * TestGround defines, and Reset clears the shared tables between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
#nullable disable
namespace Dalvavo;

internal static partial class Dams
{
    /// <summary>
    /// One dam and everything known about it. The Wall and Below grids are BW by BH cells stored
    /// row by row, so cell (x, z) sits at z * BW + x, as BelowAt reads them.
    /// </summary>
    internal sealed class Dam
    {
        public WaterKey Key, WallKey;
        public double WallSince;
        public int Id;
        public float X, Z;
        public long Anchor;
        public float DownX, DownZ;
        public WaterKey ReachKey;
        public int Walls = 1;
        public int River = -1;
        public float BX0, BZ0;
        public int BW, BH;
        public bool[] Wall, Below;
        public float[] RunLevel, RunWidth, RunX, RunZ;
        public float Natural;
        public float Floor;
        public float Tail;
        public float Searched = 512f;
        public Verdict State;
        public float WayRound = float.NaN;
        public float WayRoundX, WayRoundZ;
        public float WayRoundPassX = float.NaN, WayRoundPassZ = float.NaN;
        public float WayRoundWidth, WayRoundPassWidth;
        public float[] RoundLevel, RoundWidth;
        public byte WayRoundKind;
        public WaterKey WayRoundKey;
        public Detour Detour;
        /// <summary>
        /// A negative value means the dam has not broken, which is what Whole tests.
        /// </summary>
        public double BrokenAt = -1;
        public double SealedAt;
        public bool Found;
        public float Gap;
        public float Sill;
        public float GapX, GapZ;
        public float HoleWidth, HoleSill, HoleSoffit, HoleX, HoleZ;
        /// <summary>
        /// NaN until a level has been worked out.
        /// </summary>
        public volatile float Level = float.NaN;
        public float Drawn = float.NaN;
        public float Ticked = float.NaN;
        public long Done = -1;
        public float Q0;
        public float Size;
        public float Melt;
        public Storage Pool;
        public int Above = -1, BelowPoint = -1;
        public float[] Reach;
        public float OutletsAt = float.NaN;
        public volatile Outlet[] Outlets;
        public FlowHistory History = new FlowHistory();
        public float FastUntil;
        public byte[] Sent;
        public double SpillFor = double.NaN;
        public float SpillGap = float.NaN, SpillSill = float.NaN;
        public int[] CrestCell;
        public float[] CrestPass;
        public float[] SpillPass;
        public float[] SpillFrom;
        public byte[] NearE;
        public float VDone, VNext;
        /// <summary>
        /// Gates and their matching control and flow arrays start empty rather than null, so loops
        /// over them need no null check.
        /// </summary>
        public Gate[] Gates = new Gate[0];
        public Control[] GateControls = new Control[0];
        public float[][] GateFlows = new float[0][];
        public float BMaxX, BMaxZ;
        public bool[] Face;
        public readonly Dictionary<long, float> GroundRead = new Dictionary<long, float>();
        public Dictionary<long, float> ZoneLow;
        public volatile Dictionary<long, float[]> Natural33;
        public volatile Dictionary<long, float[]> Ground33;
        public float Along;
        public object PointsFor;
        public object WalkFor;
        public Dictionary<int, int> WalkAt;
        public bool Spilling;
        public float JetX, JetZ, JetWidth, JetHead;
        public float HoleJet;
        public volatile (float, float, float, float)[] GateJets;
        public float FootX, FootZ;
        public float FootAX, FootAZ, FootLength, FootWidth;

        /// <summary>
        /// True while BrokenAt keeps its starting value of -1 or any other negative value.
        /// </summary>
        public bool Whole { get { return BrokenAt < 0; } }
        public WaterKey WallOrKey { get { return WallKey.Value == 0L ? Key : WallKey; } }
        /// <summary>
        /// A dam holds water only when its verdict is the default and both a storage pool and a
        /// reach table are attached.
        /// </summary>
        public bool Holds { get { return State == default(Verdict) && Pool != null && Reach != null; } }
        /// <summary>
        /// The first run level counts as the crest's lowest point. With no runs the crest counts as
        /// infinitely high, so nothing spills over it.
        /// </summary>
        public float CrestLow { get { return RunLevel == null || RunLevel.Length == 0 ? float.PositiveInfinity : RunLevel[0]; } }
    }

    internal sealed class Detour
    {
        public float X, Z;
        public float High, HighX, HighZ;
        public float ToX, ToZ;
        public float Length;
    }

    internal struct Outlet
    {
        public float X, Z, AX, AZ, Half;
        public float Drift, Toe, Jump, Plunge, Radius;
        public float Q, Depth, Speed;
        public float Sill, Soffit;
        public float BoilX, BoilZ, Boil, BoilRadius;
        public float Eye, EyeX, EyeZ;
        public float Core, Spin;
        /// <summary>
        /// A lintel exists only when the soffit is above the sill and finite. A soffit set to
        /// positive infinity marks an opening with no top.
        /// </summary>
        public bool Lintel { get { return Soffit > Sill && Soffit < float.PositiveInfinity; } }
    }

    /// <summary>
    /// Shared empty result, so callers with no outlets get an array and not null.
    /// </summary>
    private static readonly Outlet[] none = new Outlet[0];
    private static readonly List<Dam> records = new List<Dam>();
    private static Dam[] live = new Dam[0];
    private static readonly HashSet<long> bend = new HashSet<long>();
    private static readonly Provider provider = new Provider();
    /// <summary>
    /// Set once at load, from whether the plugin loader lists a plugin under this id.
    /// </summary>
    private static readonly bool crest = Chainloader.PluginInfos.ContainsKey("com.someauthor.valheim.water");
    internal static readonly Queue<Dalvavo.Api.DamArgs> Changes = new Queue<Dalvavo.Api.DamArgs>();
    internal static readonly Dictionary<WaterKey, string> GoneAs = new Dictionary<WaterKey, string>();
    private static readonly Dictionary<long, NaturalZone> naturals = new Dictionary<long, NaturalZone>();
    private static readonly float[] naturalScratch = new float[1089];
    private static float naturalBudget = 1f;
    private static float lastTick = float.NegativeInfinity;
    private static readonly List<Dam> holding = new List<Dam>();
    private static readonly List<(int, float)> pools = new List<(int, float)>();
    private static readonly List<int> walkList = new List<int>();

    /// <summary>
    /// Builds a straight line of 130 points, 8 apart at first. The third array given to Front.Make
    /// stays 0 up to x 200. It rises in seven steps to 40 by x 240, stays at 40 until 280, falls
    /// back to 0 by 320, and stays at 0 out to x 1000.
    /// </summary>
    private static Front Forked()
    {
        var xs = new List<float>();
        var levels = new List<float>();
        for (int i = 0; i <= 25; i++) { xs.Add(8 * i); levels.Add(0f); }
        for (int i = 1; i <= 7; i++) { xs.Add(200f + 40f * i / 7f); levels.Add(40f * i / 7f); }
        for (int i = 1; i <= 5; i++) { xs.Add(240f + 8 * i); levels.Add(40f); }
        for (int i = 1; i <= 7; i++) { xs.Add(280f + 40f * i / 7f); levels.Add(40f - 40f * i / 7f); }
        for (int i = 1; i <= 85; i++) { xs.Add(320f + 8 * i); levels.Add(0f); }
        int n = xs.Count;
        int[] points = new int[n];
        float[] lvl = new float[n], bottom = new float[n], slope = new float[n], top = new float[n], stands = new float[n];
        for (int i = 0; i < n; i++)
        {
            points[i] = i;
            lvl[i] = 1.2f;
            bottom[i] = 3.2f;
            // Slope falls slightly along the line. At the last point, i = 129, it is 1.1 - 0.0516
            // = 1.0484.
            slope[i] = 1.1f - 0.0004f * i;
            top[i] = 7f;
            stands[i] = 26.9f;
        }
        return Front.Make(points, xs.ToArray(), levels.ToArray(), lvl, bottom, slope, top, stands, new float[n], new bool[n], n - 1);
    }
    /// <summary>
    /// Wraps a front in a river plan with fixed flooding values and a cap of 2.25 for every field
    /// cell. The cells run cx -2..18 and cz -2..3, which makes 21 × 6 = 126 slots.
    /// </summary>
    private static RiverLevels.Plan Channel(Front f, Func<float, float, float> ground)
    {
        var plan = new RiverLevels.Plan
        {
            Flooding = 0.5f,
            SpringFlooding = 4f,
            PointRise = f.Rise,
            Ground = ground,
        };
        var cap = new List<float>();
        for (int cx = -2; cx <= 18; cx++)
            for (int cz = -2; cz <= 3; cz++)
            {
                plan.Index[CurrentField.Key(cx, cz)] = cap.Count;
                cap.Add(2.25f);
            }
        // Cap and CapSpring are the same array, so a change to one shows in the other.
        plan.Cap = plan.CapSpring = cap.ToArray();
        float[] px = f.X, pz = f.Z;
        // Returns the nearest front point that is strictly closer than 64 units, or -1 when there
        // is none. A point exactly 64 away is not chosen, because d2 starts at 64² and only a
        // strictly smaller distance replaces it.
        plan.OwnerAt = (x, z) =>
        {
            int best = -1;
            float d2 = 64f * 64f;
            for (int i = 0; i < px.Length; i++)
            {
                float dx = px[i] - x, dz = pz[i] - z;
                // Cheap early skip: a point more than 64 away in x can never beat the starting
                // bound.
                if (Mathf.Abs(dx) > 64f) continue;
                float d = dx * dx + dz * dz;
                if (d < d2) { d2 = d; best = i; }
            }
            return best;
        };
        return plan;
    }
    // How far a point is off a segment
    private static float Off(float x, float z, float ax, float az, float bx, float bz)
    {
        float dx = bx - ax, dz = bz - az;
        // t is where the point projects onto the segment, clamped so the nearest point stays
        // between the ends. For point (5, 3) and segment (0, 0)-(10, 0), t = 0.5 and the distance
        // is 3. For (-4, 3), t clamps to 0 and the distance is 5.
        float t = Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / (dx * dx + dz * dz));
        float rx = ax + dx * t - x, rz = az + dz * t - z;
        return Mathf.Sqrt(rx * rx + rz * rz);
    }
    /// <summary>
    /// The change is the dam's outflow at its stored level at time t, minus the pool's inflow Q. It
    /// is logged in the dam's own history, so the returned FlowChange shares that history object.
    /// </summary>
    private static FlowChange Reported(Dam d, double t)
    {
        float dq = OutNow(d, Stored(d, t), t, true) - d.Pool.Q;
        d.History.Report(t, dq);
        return new FlowChange { DQ = dq, Stage = 1f, History = d.History };
    }
    /// <summary>
    /// A straight run of the points from..n-1, each at x = 8 * p, with its flow taken from the flow
    /// function. The stands array is never filled, so it passes zeros to Front.Make.
    /// </summary>
    private static Front Straight(int n, Func<int, float> flow, int from = 0)
    {
        int m = n - from;
        var pts = new int[m];
        float[] xs = new float[m], lvl = new float[m], bottom = new float[m], slope = new float[m], top = new float[m], stands = new float[m], q = new float[m];
        for (int i = 0; i < m; i++)
        {
            int p = from + i;
            pts[i] = p;
            xs[i] = 8 * p;
            lvl[i] = 1.2f;
            bottom[i] = 3.2f;
            slope[i] = 1.1f - 0.0004f * p;
            top[i] = 7f;
            q[i] = flow(p);
        }
        return Front.Make(pts, xs, stands, lvl, bottom, slope, top, q, new float[m], new bool[m], m - 1);
    }
    /// <summary>
    /// Collects the points and flows from index at to the end and hands them to WaterNet.Credit.
    /// The reference flow comes from eight points upstream, clamped to the first point when at &lt;
    /// 8.
    /// </summary>
    private static float[] Poured(Front river, int at, float q)
    {
        var f = new float[river.Points.Length];
        var pts = new List<int>();
        var qx = new List<float>();
        for (int i = at; i < river.Points.Length; i++) { pts.Add(river.Points[i]); qx.Add(river.Flow[i]); }
        WaterNet.Credit(f, pts, qx, river.Flow[Math.Max(0, at - 8)], q);
        return f;
    }
    /// <summary>
    /// A synthetic history that starts at before and holds 151 samples, where sample i counts as
    /// time 2 * i. With lasts = 100, samples 0..49 are after and 50..150 fall back to before. The
    /// report at at + 300 uses after only while lasts is beyond 300.
    /// </summary>
    private static FlowChange Stepped(double at, float before, float after, double lasts = double.PositiveInfinity)
    {
        var h = new FlowHistory();
        h.Start(at, new float[1], new[] { before });
        for (int i = 0; i <= 150; i++) h.Add(2 * i < lasts ? after : before);
        float dq = 300 < lasts ? after : before;
        h.Report(at + 300, dq);
        return new FlowChange { DQ = dq, Stage = 1f, History = h };
    }
    /// <summary>
    /// A pond whose flat curve starts at 30.55. At each grid level the outflow is the sum of two
    /// Element.Weir terms. The same table serves as both the curve's Out and the dam's Reach, and
    /// the pool starts filled to level full.
    /// </summary>
    private static Dam Pond(float area, float q, float full)
    {
        var curve = Flat(area, 30.55f, 0f, 0f, float.NegativeInfinity);
        var reach = new float[curve.V.Length];
        for (int i = 0; i < curve.V.Length; i++)
            reach[i] = curve.Out[i] = Element.Weir(curve.H0 + i * curve.Dh, 31.05f, 30.13f, 17.5f) + Element.Weir(curve.H0 + i * curve.Dh, 31.05f, 33f, 12.5f);
        var d = new Dam { State = Verdict.Judged, Pool = new Storage { Curve = curve, T = 0, Q = q }, Reach = reach };
        d.Pool.V = d.Pool.VolumeAt(full);
        d.History.Start(0, new float[1], new float[1]);
        Rig(d);
        return d;
    }

    /// <summary>
    /// Writes the knot count, then each Ago and Was pair in order, which lets two histories be
    /// compared byte for byte.
    /// </summary>
    private static byte[] KnotBlock(FlowHistory h)
    {
        var p = new ZPackage();
        p.Write(h.Ago.Length);
        for (int i = 0; i < h.Ago.Length; i++) { p.Write(h.Ago[i]); p.Write(h.Was[i]); }
        return p.GetArray();
    }
    /// <summary>
    /// A 200-step curve from level upward in steps of MinDrift. Volume grows as length × depth and
    /// area stays at length. Outflow comes from a gap element when soffit is above sill and from a
    /// crest otherwise, and it is clamped at zero. A width of zero or less gives no outflow at all.
    /// </summary>
    private static StorageCurve Flat(float length, float level, float width, float sill, float tail, float soffit = 0f)
    {
        const int N = 200;
        var c = new StorageCurve { H0 = level, Dh = MinDrift, V = new float[N], A = new float[N], Out = new float[N] };
        var el = soffit > sill ? new Element { Kind = ElementKind.Gap, Sill = sill, Soffit = soffit, Width = width, Opening = 1 } : new Element { Kind = ElementKind.Crest, Sill = sill, Width = width };
        for (int i = 0; i < N; i++)
        {
            c.V[i] = length * (i * MinDrift);
            c.A[i] = length;
            c.Out[i] = width > 0 ? Math.Max(0, el.Flow(level + i * MinDrift, tail)) : 0;
        }
        return c;
    }
    /// <summary>
    /// A dam with one 2-wide gate between 28.9 and 30.9. Its control ramps from from to to over
    /// ramp, starting at time 0. Without an outlets curve, the pool uses a flat curve that lets
    /// nothing out by itself.
    /// </summary>
    private static Dam Gated(float area, float h0, float q, float from, float to, double ramp, StorageCurve outlets = null)
    {
        var curve = outlets ?? Flat(area, h0, 0f, 0f, float.NegativeInfinity);
        var gate = new Gate
        {
            Sill = 28.9f,
            Soffit = 30.9f,
            Width = 2f,
            Control = new Control { At = 0, From = from, Opening = to, Ramp = ramp },
            Flow = new float[curve.V.Length],
        };
        var door = new Element { Kind = ElementKind.Door, Sill = gate.Sill, Soffit = gate.Soffit, Width = gate.Width, Opening = 1 };
        // The gate's flow table is filled at h0 + i * MinDrift with a tail level of 30.77, which
        // matches the step that Flat uses.
        for (int i = 0; i < curve.V.Length; i++)
            gate.Flow[i] = door.Flow(h0 + i * MinDrift, 30.77f);
        var d = new Dam
        {
            State = Verdict.Judged,
            Pool = new Storage { Curve = curve, T = 0, Q = q },
            Reach = new float[curve.V.Length],
            Gates = new[] { gate },
        };
        // The pool starts at level 33.47, above the gate's soffit.
        d.Pool.V = d.Pool.VolumeAt(33.47f);
        Rig(d);
        return d;
    }
    /// <summary>
    /// Raw bit pattern of a float, for exact comparisons that NaN would otherwise defeat.
    /// </summary>
    private static int Bits(float f) { return BitConverter.ToInt32(BitConverter.GetBytes(f), 0); }

    private static bool RoundTrip(out string said)
    {
        var d = new Dam
        {
            Key = WaterKey.Of("DM", new long[] { 7, 8, 9 }),
            Id = 3,
            X = 1356f,
            Z = -239f,
            Anchor = 42,
            River = 369,
            DownX = 1f,
            BX0 = 1350f,
            BZ0 = -245f,
            BW = 4,
            BH = 4,
            Wall = new bool[MaxDams],
            Below = new bool[MaxDams],
            RunLevel = new[] { 32.77f },
            RunWidth = new[] { 30f },
            RunX = new[] { 1356f },
            RunZ = new[] { -239f },
            Natural = 30.77f,
            Q0 = 28.3f,
        };
        d.Wall[5] = d.Below[10] = true;
        // Before any gate is added, the payload's first int must be 1. The check at the end
        // expects 2 once a gate is added.
        bool head = new ZPackage(Payload(d)).ReadInt() == 1;
        d.Gates = new[]
        {
            new Gate
            {
                Key = GateKey(7, 5, 6),
                Owner = 5,
                Piece = 6,
                X = 1356f,
                Z = -239f,
                Sill = 28.9f,
                Soffit = float.PositiveInfinity,
                Width = 2f,
                Top = 30.9f,
                Control = new Control { At = 1.5, From = 0, Opening = 1, Ramp = 6.25 },
            },
        };
        // Builds a block with the header "water" and 1, then two entries. The first is a dummy of
        // kind 99 with a three-byte payload. The second is kind 1 and carries the dam, so the
        // reader has to skip over an entry it does not parse.
        var block = new ZPackage();
        block.Write("water");
        block.Write(1);
        block.Write(2);
        block.Write(99);
        block.Write(1L);
        block.Write(1);
        block.Write(new byte[] { 1, 2, 3 });
        block.Write(1);
        block.Write(d.Key.Value);
        block.Write(d.Id);
        block.Write(Payload(d));
        var data = new ZPackage(block.GetArray());
        if (data.ReadString() != "water" || data.ReadInt() != 1)
        {
            said = "the block's head didn't read back";
            return false;
        }
        int n = data.ReadInt();
        Dam alone = null;
        int others = 0;
        for (int i = 0; i < n; i++)
        {
            byte kind = (byte)data.ReadInt();
            var key = new WaterKey(data.ReadLong());
            int id = data.ReadInt();
            var payload = data.ReadByteArray();
            // Only kind 1 is parsed. Every other kind is just counted, and the check needs exactly
            // one such entry.
            if (kind == 1) alone = Parse(key, id, payload, false, false);
            else others++;
        }
        // The check covers identity, one set and one clear cell in each grid, the run level, Q0
        // and each gate field set above. That includes an infinite soffit, which has to survive
        // the round trip.
        bool common = alone != null && alone.Key.Equals(d.Key) && alone.Id == 3
            && alone.Wall[5] && alone.Below[10] && !alone.Wall[6]
            && alone.RunLevel[0] == 32.77f && alone.Q0 == 28.3f
            && alone.Gates.Length == 1 && alone.Gates[0].Piece == 6u && alone.Gates[0].Owner == 5 && float.IsPositiveInfinity(alone.Gates[0].Soffit) && alone.Gates[0].Top == 30.9f
            && alone.Gates[0].Control.Ramp == 6.25 && alone.Gates[0].Control.Opening == 1;
        bool ok = common && head && new ZPackage(Payload(d)).ReadInt() == 2;
        said = ok && others == 1 ? "read back whole" : alone == null ? "the dam didn't read back" : "the dam read back changed";
        return ok && others == 1;
    }

    /// <summary>
    /// Clears the dam tables, queues and flags listed here and resets the server side, so the next
    /// test starts empty.
    /// </summary>
    internal static void Reset()
    {
        records.Clear();
        live = new Dam[0];
        bend.Clear();
        Changes.Clear();
        GoneAs.Clear();
        moving = false;
        naturals.Clear();
        ServerShares = false;
        DamsServer.Reset();
    }
    /// <summary>
    /// An unchanged payload for the same id returns the old object, with all its caches. Otherwise
    /// the payload is parsed again, and a null from Parse is passed back as null.
    /// </summary>
    internal static Dam Received(Dam was, WaterKey key, int id, byte[] payload)
    {
        if (was != null && was.Id == id && Same(was.Sent, payload)) return was;
        var d = Parse(key, id, payload, false, false);
        if (d == null) return null;
        // Kept so the next call can spot an identical payload.
        d.Sent = payload;
        if (was == null || was.Pool == null || d.Pool == null) return d;
        // Same pool grid and same level table means the ground under the pool is unchanged, so the
        // cached channel and ground readings can be reused.
        if (was.Pool.X0 == d.Pool.X0 && was.Pool.Z0 == d.Pool.Z0 && was.Pool.W == d.Pool.W && was.Pool.H == d.Pool.H
            && was.Pool.Curve.H0 == d.Pool.Curve.H0 && was.Pool.Curve.Dh == d.Pool.Curve.Dh && was.Pool.E.SequenceEqual(d.Pool.E))
        {
            d.Natural33 = was.Natural33;  // What the channels stood at, read off the same land
            d.Ground33 = was.Ground33;
            foreach (var z in was.GroundRead) d.GroundRead[z.Key] = z.Value;
        }
        // Identical pool state means no time has passed for this dam, so the step counters and the
        // history carry over as they are.
        if (was.Pool.T == d.Pool.T && was.Pool.V == d.Pool.V && was.Pool.Q == d.Pool.Q && was.Pool.Fed == d.Pool.Fed && was.Pool.Curve.Out.SequenceEqual(d.Pool.Curve.Out))
        {
            d.Done = was.Done;
            d.VDone = was.VDone;
            d.VNext = was.VNext;
            d.History = was.History;
        }
        else if (d.History.Ago.Length == 0 && was.Reach != null && d.Pool.T >= was.Pool.T)
        {
            float start = StoredOnGrid(was, d.Pool.T);
            float q0 = (was.Holds ? OutNow(was, start, d.Pool.T, true) : 0) - was.Pool.Q;
            was.History.Knots(d.Pool.T, q0, out var knot, out var qh);
            d.History.Start(d.Pool.T, knot, qh);
        }
        return d;
    }
    /// <summary>
    /// Byte-wise equality. A null on either side counts as different, so a first receipt is always
    /// parsed.
    /// </summary>
    private static bool Same(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }

    /// <summary>
    /// Keeps only outlets that drift or have a positive toe. The list is created on the first kept
    /// outlet, so it stays null when none qualify.
    /// </summary>
    private static void KeepOutlet(Outlet o, ref List<Outlet> list)
    {
        if (o.Drift != 0f || o.Toe > 0f)
            (list ?? (list = new List<Outlet>())).Add(o);
    }
    private static bool BelowAt(Dam d, int x, int z)
    {
        // Cells outside the grid count as not below.
        return x >= 0 && z >= 0 && x < d.BW && z < d.BH && d.Below[z * d.BW + x];
    }
    internal static float TestGround(float x, float z)
    {
        // A synthetic valley: flat at 26.4 within 16 of x 1330, then rising 1 per unit. At x 1350
        // the ground is 26.4 + 4 = 30.4.
        return 26.4f + Math.Max(0f, Math.Abs(x - 1330f) - 16f);
    }
    /// <summary>
    /// Builds an n by n mesh starting at (1305.37, -15.21), with a spacing of 2.064516. It then
    /// samples the mesh's triangles. It counts samples that stand over the pool more than MinDrift
    /// above the ground, and samples past the wall that sit below the expected water level.
    /// </summary>
    private static string CheckPondSurface(int below, bool snap, out int under0, out int dips, Dam dam, int n, Func<float, float, bool> inBand)
    {
        // With below == 1 the water level inside the band is 21.06. Everywhere else it is 31.16.
        float mouth = below == 1 ? 21.06f : 31.16f;
        var p = new Vector3[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float px = 1305.37f + x * 2.064516f, pz = -15.21f + z * 2.064516f;
                bool covered = true;
                // A vertex counts as covered only if every point of the 13 × 13 sample square
                // around it is in the pool or on ground at least 31.21 high.
                for (float f = -3f; f <= 3f && covered; f += 0.5f)
                    for (float l = -3f; l <= 3f && covered; l += 0.5f)
                        covered = InTestPool(dam, px + l, pz + f) || TestGround(px + l, pz + f) >= 31.21f;
                float high = float.PositiveInfinity;
                for (float fz = -2f; fz <= 2f; fz += 0.5f)
                    for (float ex = -2f; ex <= 2f; ex += 0.5f)
                        high = Math.Min(high, TestGround(px + ex, pz + fz));
                // Covered vertices sink to the lowest ground within ±2, pushed IntoWall below it.
                // The rest sit at the water level of their area.
                p[z * n + x] = new Vector3(px, covered ? high - IntoWall : inBand(px, pz) ? mouth : 31.16f, pz);
            }
        if (below > 0)
            for (int k = 0; k < p.Length; k++)
            {
                float px = 1305.37f + k % n * 2.064516f, pz = -15.21f + k / n * 2.064516f;
                bool inB = inBand(px, pz);
                bool edge = false;
                for (int dz = -1; dz <= 1 && !edge; dz++)
                    for (int dx = -1; dx <= 1 && !edge; dx++)
                        edge = (dx != 0 || dz != 0) && inBand(px + dx * 2.064516f, pz + dz * 2.064516f) != inB;
                // Near the wall, vertices on the band's boundary are pulled onto z = 0.75, so the
                // mesh edge follows the band.
                if (edge && Math.Abs(px - 1330f) < 12f && pz > -3.5f && pz < 3.5f) p[k] = new Vector3(px, p[k].y, 0.75f);
            }
        if (snap)
            for (int k = 0; k < p.Length; k++)
            {
                float px = 1305.37f + k % n * 2.064516f, pz = -15.21f + k / n * 2.064516f;
                // BodyStep's result picks the move. Cases 1 and 3 move the vertex and lower it to
                // no more than the lowest ground within ±1, minus IntoWall. Case 2 only moves it
                // sideways. Any other result leaves the vertex alone.
                int sense = BodyStep(dam, px, pz, 2.064516f, inBand, out float fx, out float fz);
                if (sense == 1 || sense == 3)
                {
                    float high = float.PositiveInfinity;
                    for (float dz = -1f; dz <= 1f; dz += 0.5f)
                        for (float dx = -1f; dx <= 1f; dx += 0.5f)
                            high = Math.Min(high, TestGround(fx + dx, fz + dz));
                    p[k] = new Vector3(fx, Math.Min(p[k].y, high - IntoWall), fz);
                }
                else if (sense == 2) p[k] = new Vector3(fx, p[k].y, fz);
            }
        under0 = 0;
        dips = 0;
        float worst = 0;
        var at = default(Vector3);
        for (int z = 0; z + 1 < n; z++)
            for (int x = 0; x + 1 < n; x++)
            {
                var c00 = p[z * n + x];
                var c10 = p[z * n + x + 1];
                var c01 = p[(z + 1) * n + x];
                var c11 = p[(z + 1) * n + x + 1];
                // Each cell is split into two triangles.
                var ts = new[] { (c00, c10, c01), (c10, c11, c01) };
                foreach (var (a0, b, c) in ts)
                {
                    // Barycentric samples with i, j ≥ 1 and i + j < 8 stay inside the triangle.
                    // That gives 6 + 5 + 4 + 3 + 2 + 1 = 21 samples for each triangle.
                    for (int i = 1; i < 8; i++)
                        for (int j = 1; i + j < 8; j++)
                        {
                            float u = i / 8f, v = j / 8f;
                            var s = a0 * (1 - u - v) + b * u + c * v;
                            float g0 = TestGround(s.x, s.z);
                            if (InTestPool(dam, s.x, s.z) && s.y > g0 + MinDrift)
                            {
                                under0++;
                                if (s.y - g0 > worst) { worst = s.y - g0; at = s; }
                            }
                            float level = inBand(s.x, s.z) ? mouth : 31.16f;
                            // Only samples with z above 1 count. With below == 1, anything within
                            // 14.064516 of x 1330 is also left out.
                            if (s.z > 1f && g0 < level - MinDrift && s.y < level - MinDrift && (below != 1 || Math.Abs(s.x - 1330f) > 14.064516f)) dips++;
                        }
                }
            }
        string where = under0 > 0 ? FormattableString.Invariant($" at ({at.x - 1330f:0.0}, {at.z:0.0})") : "";
        return FormattableString.Invariant($"{under0} over the ground under the pond (up to {worst:0.00} m{where}), {dips} under the water past the wall");
    }
    private static bool InTestPool(Dam d, float x, float z)
    {
        return InPool(d, x, z);
    }
    internal static Dam TestDam(float[] runs, (float, float)[] middles, List<(int, int, float)> crest, float way = float.NaN)
    {
        // A 36 × 32 grid at the origin. The wall fills columns 8 and 9 in rows 4 to 23, every cell
        // from column 10 on is below the wall, and each run is 1 wide.
        var d = new Dam { Id = 1, BX0 = 0, BZ0 = 0, BW = 36, BH = 32, WayRound = way, WayRoundX = 300, WayRoundZ = 5 };
        d.Wall = new bool[d.BW * d.BH];
        d.Below = new bool[d.BW * d.BH];
        for (int i = 0; i < d.Wall.Length; i++)
        {
            int x = i % d.BW, z = i / d.BW;
            d.Wall[i] = x >= 8 && x < 10 && z >= 4 && z < 24;
            d.Below[i] = x >= 10;
        }
        d.RunLevel = runs;
        d.RunWidth = runs.Select(r => 1f).ToArray();
        d.RunX = middles.Select(m => m.Item1).ToArray();
        d.RunZ = middles.Select(m => m.Item2).ToArray();
        // Crest cells are stored as row-major indexes into the grid, with their pass levels kept
        // alongside in the same order.
        d.CrestCell = crest.Select(c => c.Item2 * d.BW + c.Item1).ToArray();
        d.CrestPass = crest.Select(c => c.Item3).ToArray();
        return d;
    }
    internal static List<(int, int, float)> Open(int low = -1)
    {
        var crest = new List<(int, int, float)>();
        // Twenty crest cells along column 8. Row low is set 2 lower, at 34.36. The default of -1
        // matches no row, so the whole crest stays at 36.36.
        for (int gz = 4; gz < 24; gz++) crest.Add((8, gz, gz == low ? 34.36f : 36.36f));
        return crest;
    }
    /// <summary>
    /// Steps the curve with no inflow, one tick at a time, and returns the first step whose level
    /// is at or below 31.2. It returns -1 if that has not happened within 4800 steps.
    /// </summary>
    private static int HalfwaySteps(StorageCurve c, float start)
    {
        float h = start;
        for (int s = 1; s <= 4800; s++)
        {
            if (c.LevelOf(h = StorageClock.Advance(c, h, 0f, 1L)) <= 31.2f) return s;
        }
        return -1;
    }
    private static double SealSqueeze(double r, double leaves, double q3, double d3)
    {
        // For r = 0 the bound is q3 / (3 × d3). A larger r widens the divisor, and the result
        // never goes above leaves.
        return Math.Min(leaves, q3 / ((3 + Math.PI * r) * d3));
    }
    internal static bool Draws(Dam d, Vector3 at, out Draw got)
    {
        // Starting best at MaxValue lets the first candidate win.
        float best = float.MaxValue;
        got = default(Draw);
        return Draws(d, at, ref best, ref got);
    }
    private static double HoleDraw(double r, double qh, double most)
    {
        // For non-negative qh the second term is never larger than the first. With qh = 10 and r =
        // 1 it gives 10 / 7.14 ≈ 1.40, and the result is then capped at most.
        return Math.Min(Math.Min(qh / 4, qh / (4 + Math.PI * r * r)), most);
    }
    internal static double Smoothstep(double t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        // The clamped cubic 3t² - 2t³. For example, 0.25 gives 0.15625 and 0.5 gives 0.5.
        return t * t * (3 - 2 * t);
    }
    private static double BoilPush(double r, double boil, double reach)
    {
        // The push is zero at the centre and rises up to r = 1.5, then fades to zero by reach.
        // With r = 0.75 and reach = 6 it is boil × 0.5 × (1 - 0.043) ≈ 0.479 × boil.
        return boil * Smoothstep(r / 1.5) * (1 - Smoothstep(r / reach));
    }
}
