using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        /// <summary>
        /// The river point nearest (x, z) within reach, measured to the stretch from each point to
        /// the next live one: the distance, the point (-1 for none) and how far along that stretch
        /// the nearest spot lies (0 at the point, 1 at the next). Points another river's water
        /// holds count only when all is set; take, when given, picks the points that may answer.
        /// </summary>
        static (float, int, float) Nearest(Field f, float x, float z, float reach, Func<int, bool> take, bool all)
        {
            Point[] points = f.Points;
            float best = reach * reach, bestT = 0f;
            int at = -1;
            int gx0 = (int)Math.Floor((x - reach) / GridCell), gx1 = (int)Math.Floor((x + reach) / GridCell);
            int gz0 = (int)Math.Floor((z - reach) / GridCell), gz1 = (int)Math.Floor((z + reach) / GridCell);
            for (int gx = gx0; gx <= gx1; gx++)
                for (int gz = gz0; gz <= gz1; gz++)
                {
                    if (!f.Grid.TryGetValue(Key(gx, gz), out List<int> cell)) continue;
                    foreach (int k in cell)
                    {
                        Point p = points[k];
                        if (!all && p.Shadowed || take != null && !take(k)) continue;
                        float px = p.X, pz = p.Z, t = 0f;
                        int next = NextLive(points, p);
                        if (next >= 0)
                        {
                            float sx = points[next].X - p.X, sz = points[next].Z - p.Z, len2 = sx * sx + sz * sz;
                            t = len2 > 1e-6f ? Mathf.Clamp01(((x - p.X) * sx + (z - p.Z) * sz) / len2) : 0f;
                            px += sx * t;
                            pz += sz * t;
                        }
                        float d2 = (x - px) * (x - px) + (z - pz) * (z - pz);
                        // Within reach counts inclusive; a tie keeps the lower point index.
                        if (d2 < best || d2 == best && (at < 0 || k < at)) { best = d2; at = k; bestT = t; }
                    }
                }
            return at >= 0 ? (Mathf.Sqrt(best), at, bestT) : (float.PositiveInfinity, -1, 0f);
        }

        /// <summary>
        /// The next point down the river's own line, or -1 at its mouth and where the next point
        /// lies in water another river holds.
        /// </summary>
        static int NextLive(Point[] points, Point p)
        {
            int next = p.Next;
            return next >= 0 && !points[next].Shadowed ? next : -1;
        }

        /// <summary>
        /// Whether a point's stretch without a source's water has a divide in it (kind 1 of the
        /// splits' solve).
        /// </summary>
        static bool Divides(Point[] points, int line) => line >= 0 && line < points.Length && points[line].Split == 1;

        /// <summary>
        /// One river's speeds with single-point spikes taken out: each flowing point gets the
        /// median of itself and its two neighbours, so a point hemmed in by the bank for one
        /// sample doesn't stand out.
        /// </summary>
        static void Occlusion(Point[] points, int from, int count)
        {
            if (count < 3) return;
            float[] was = new float[count];
            for (int k = 0; k < count; k++) was[k] = points[from + k].Speed;
            for (int k = 1; k < count - 1; k++)
            {
                int i = from + k;
                if (points[i].Dry || points[i].Lake || points[i - 1].Dry || points[i + 1].Dry) continue;
                float a = was[k - 1], b = was[k], c = was[k + 1];
                points[i].Speed = Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), c));
            }
        }

        /// <summary>
        /// Ground standing over a level: a zone left at the sea's level.
        /// </summary>
        static bool Elevated(float ground, float level) => ground > level;

        /// <summary>
        /// On the river with this anchor, the two points either side of the line's nearest spot to
        /// (x, z): the upstream one and the next one down; both -1 when none.
        /// </summary>
        static void CutPointsOf(long anchor, float x, float z, out int above, out int below)
        {
            above = below = -1;
            Field f = Live;
            if (f == null || !f.Ready || f.Points == null || f.First == null || anchor == 0) return;
            float best = float.MaxValue;
            for (int river = 0; river < f.First.Length; river++)
            {
                if (AnchorOf(f, river) != anchor) continue;
                for (int k = f.First[river]; k < f.First[river] + f.Count[river]; k++)
                {
                    Point p = f.Points[k];
                    if (p.Next < 0) continue;
                    Point q = f.Points[p.Next];
                    float sx = q.X - p.X, sz = q.Z - p.Z, len2 = sx * sx + sz * sz;
                    float t = len2 > 1e-6f ? Mathf.Clamp01(((x - p.X) * sx + (z - p.Z) * sz) / len2) : 0f;
                    float dx = p.X + sx * t - x, dz = p.Z + sz * t - z;
                    if (dx * dx + dz * dz < best) { best = dx * dx + dz * dz; above = k; below = p.Next; }
                }
            }
        }

        /// <summary>
        /// The lines the edited ground cuts in a window: where a point and the next one down, in
        /// ground that was dug or built on, no longer lie in the same wet area.
        /// </summary>
        static HashSet<int> Dammed(Field f, Window w, int[] area)
        {
            var dammed = new HashSet<int>();
            Point[] points = f.Points;
            int AreaOf(float x, float z)
            {
                int col = (int)Math.Floor(x / 4f) - w.X0, row = (int)Math.Floor(z / 4f) - w.Z0;
                // -2 is outside the window, -1 dry.
                if (col < 0 || row < 0 || col >= WindowCells || row >= WindowCells) return -2;
                int o = row * WindowCells + col;
                return w.Depth[o] > 0.05f ? area[o] : -1;
            }
            bool Edited(float x, float z) => f.Edited.ContainsKey(Key((int)Math.Floor((x + 32f) / CoreCells), (int)Math.Floor((z + 32f) / CoreCells)));
            float x0 = w.X0 * 4f, z0 = w.Z0 * 4f, side = WindowCells * 4f;
            for (int gx = (int)Math.Floor(x0 / GridCell); gx <= (int)Math.Floor((x0 + side) / GridCell); gx++)
                for (int gz = (int)Math.Floor(z0 / GridCell); gz <= (int)Math.Floor((z0 + side) / GridCell); gz++)
                {
                    if (!f.Grid.TryGetValue(Key(gx, gz), out List<int> cell)) continue;
                    foreach (int k in cell)
                    {
                        Point p = points[k];
                        int next = NextLive(points, p);
                        if (p.Dry || next < 0 || points[next].Dry) continue;
                        Point q = points[next];
                        if (!Edited(p.X, p.Z) && !Edited(q.X, q.Z)) continue;
                        int a = AreaOf(p.X, p.Z), b = AreaOf(q.X, q.Z);
                        if (a == -2 || b == -2) continue;
                        if (a < 0 || b < 0 || a != b) dammed.Add(k);
                    }
                }
            return dammed;
        }

        /// <summary>
        /// A window cell's flow, in shares of the river's pace: down the solved head (along the
        /// line itself close to it), at the line's speed where a source's water runs through and
        /// its drift where none does; fastest mid-channel, slower to the banks and fading past
        /// them. NaN on dry cells and outside the window; zero on water no line reaches.
        /// </summary>
        static Vector2 Current(Field f, Window w, int col, int row)
        {
            if (col < 0 || row < 0 || col >= WindowCells || row >= WindowCells) return new Vector2(float.NaN, float.NaN);
            int o = row * WindowCells + col;
            if (w.Depth[o] <= 0.05f) return new Vector2(float.NaN, float.NaN);
            int line = w.Near[o];
            if (line < 0) return Vector2.zero;
            Point[] points = f.Points;
            Point p = points[line];
            int after = NextLive(points, p);
            Point q = after >= 0 ? points[after] : p;
            float t = w.T[o];
            float Share(Point a) => a.Dry ? 0f : a.Fed ? 1f : a.Drift * a.DriftShare;
            float speed = Mathf.Lerp(p.Speed, q.Speed, t) * Mathf.Lerp(Share(p), Share(q), t);
            if (speed <= 0f) return Vector2.zero;
            float half = Math.Max(1f, Mathf.Lerp(p.HalfWidth, q.HalfWidth, t));
            float u = w.Dist[o] / half;
            // 1.2 on the line and 0.8 at the bank, so the width's mean is about the river's pace;
            // past the bank it falls away by e every half-width.
            float profile = u <= 1f ? 1.2f - 0.4f * u * u : 0.8f * Mathf.Exp(1f - u);
            Vector2 dir = new Vector2(Mathf.Lerp(p.DX, q.DX, t), Mathf.Lerp(p.DZ, q.DZ, t));
            if (dir.sqrMagnitude < 0.25f) dir = new Vector2(p.DX, p.DZ);
            dir.Normalize();
            if (w.Dist[o] > LineHold)
            {
                // The head falls the way the water goes; where it is level the line's way stands.
                float Slope(int back, int ahead, bool okBack, bool okAhead)
                {
                    bool wetBack = okBack && w.Depth[back] > 0.05f, wetAhead = okAhead && w.Depth[ahead] > 0.05f;
                    if (wetBack && wetAhead) return (w.Phi[ahead] - w.Phi[back]) / 8f;
                    if (wetAhead) return (w.Phi[ahead] - w.Phi[o]) / 4f;
                    if (wetBack) return (w.Phi[o] - w.Phi[back]) / 4f;
                    return 0f;
                }
                var down = -new Vector2(Slope(o - 1, o + 1, col > 0, col < WindowCells - 1),
                    Slope(o - WindowCells, o + WindowCells, row > 0, row < WindowCells - 1));
                if (down.sqrMagnitude > 1e-8f) dir = down.normalized;
            }
            return dir * (speed * profile);
        }

        /// <summary>
        /// Writes BepInEx/config/Dalvavo-flowmap.json for the flow-map viewer, on a worker: the
        /// live field when it is ready, else one built for these rivers. Each line said goes to
        /// the log and to say; polarStar centres the level tables.
        /// </summary>
        internal static void ExportFlowMap(Channel[] rivers, float oceanLevel, Action<string> say = null, Vector2? polarStar = null)
        {
            void Tell(string line)
            {
                Status.Write(line);
                say?.Invoke(line);
            }
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || rivers == null) { Tell("flow map: no world loaded"); return; }
            // What belongs to the game is read here, on the calling thread.
            Vector3? you = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : null;
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            float day = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
            double days = TideTime.Days;
            double moon = TideTime.MoonNow(out double monthDays);
            string from = RiverSources.Name;
            WaterView water = WaterNow();
            Field live = Live;
            _ = Task.Run(() =>
            {
                try
                {
                    var clock = Stopwatch.StartNew();
                    Field f = live != null && live.Ready && live.Points != null ? live : null;
                    if (f == null)
                    {
                        f = new Field { Ocean = oceanLevel, Generated = wg.GetHeight, World = wg, Extent = WorldExtent.Of(wg), Settings = Settings(), Seed = wg.GetSeed() };
                        Tell("flow map: " + BuildPoints(f, rivers));
                        f.Ready = true;
                        // The levels the server worked out at its start (built here where none were).
                        f.Levels = LevelsFor(wg, rivers, oceanLevel);
                        if (SeaWanted())
                        {
                            OceanCurrents sea = OceanCurrents.Solve(f.Generated, f.Ocean, f.Extent.Edge, f.Seed);
                            f.Pools = Whirlpools.Find(sea, f.Generated, f.Ocean, f.World);
                            f.Sea = sea;
                        }
                        f.SeaDone = true;
                    }
                    string json = FlowMapJson(f, world, from, day, you, null, null, true, days, moon, monthDays, polarStar, water);
                    string path = Path.Combine(Paths.ConfigPath, "Dalvavo-flowmap.json");
                    File.WriteAllText(path, json);
                    Tell(FormattableString.Invariant($"flow map written: {path} ({json.Length / 1024} KB, {clock.ElapsedMilliseconds} ms)"));
                }
                catch (Exception e) { Tell("flow map failed: " + e.GetBaseException().Message); }
            });
        }

        /// <summary>
        /// A binary min-heap of ints by a float key; equal keys come out lowest int first, so
        /// every walk runs the same way each time.
        /// </summary>
        private sealed class Heap
        {
            private float[] keys = new float[64];
            private int[] items = new int[64];

            public int Count { get; private set; }

            public void Push(float key, int item)
            {
                if (Count == keys.Length)
                {
                    Array.Resize(ref keys, Count * 2);
                    Array.Resize(ref items, Count * 2);
                }
                int a = Count++;
                while (a > 0)
                {
                    int up = (a - 1) >> 1;
                    if (!Less(key, item, keys[up], items[up])) break;
                    keys[a] = keys[up];
                    items[a] = items[up];
                    a = up;
                }
                keys[a] = key;
                items[a] = item;
            }

            /// <summary>
            /// The caller checks Count first.
            /// </summary>
            public int Pop(out float key)
            {
                key = keys[0];
                int top = items[0];
                Count--;
                if (Count == 0) return top;
                float lastKey = keys[Count];
                int lastItem = items[Count];
                int a = 0;
                while (true)
                {
                    int child = 2 * a + 1;
                    if (child >= Count) break;
                    if (child + 1 < Count && Less(keys[child + 1], items[child + 1], keys[child], items[child])) child++;
                    if (!Less(keys[child], items[child], lastKey, lastItem)) break;
                    keys[a] = keys[child];
                    items[a] = items[child];
                    a = child;
                }
                keys[a] = lastKey;
                items[a] = lastItem;
                return top;
            }

            private static bool Less(float ka, int ia, float kb, int ib) => ka < kb || ka == kb && ia < ib;
        }

        /// <summary>
        /// The pool a "damflood" lab run worked out, kept for the flow map: where the dam stands,
        /// its line and crest, the flood and, for a breach, the surge's frames down the river.
        /// </summary>
        internal sealed class LabPool
        {
            public WorldGenerator World;
            public float X;
            public float Z;
            public int River;
            public float Q;
            public float Natural;
            public float Crest;
            public (float, float, float, float) Line;
            public Storage Pool;
            public Storage.Flooded Flood;
            public bool Bypassed;
            public bool TooBig;
            public float Gap;
            public float Sill;
            public float Soffit;
            public float From;
            public Front Front;
            public readonly List<(double t, float level, float outH, float[] shape)> Frames = new List<(double t, float level, float outH, float[] shape)>();
        }

        /// <summary>
        /// The water players build, read on the main thread for the flow map.
        /// </summary>
        internal sealed class WaterView
        {
            public string Head;
            public LabPool Lab;
            public readonly List<(string head, Storage s)> DamsNow = new List<(string head, Storage s)>();
            public readonly List<(string head, Cofferdams.Enclosure e, bool[] path, bool[] brim)> PoolsNow = new List<(string head, Cofferdams.Enclosure e, bool[] path, bool[] brim)>();
            public readonly List<(string head, Cofferdams.Enclosure e)> CofferdamsNow = new List<(string head, Cofferdams.Enclosure e)>();
            public readonly List<string> Below = new List<string>();
        }

        /// <summary>
        /// What is kept per field for the rivers' facts: the lake water per point and each
        /// river's tidal reach for the sea it was measured against.
        /// </summary>
        private sealed class TypeFacts
        {
            public float[] LakeWater;
            public OceanCurrents Sea;
            public readonly ConcurrentDictionary<int, float> Tidal = new ConcurrentDictionary<int, float>();
        }

        /// <summary>
        /// The lee eddies found so far: every 64 m square's own, and per tile those that reach it.
        /// </summary>
        private sealed class LeeStore
        {
            public readonly Dictionary<long, Lee[]> Squares = new Dictionary<long, Lee[]>();
            public readonly ConcurrentDictionary<long, Lee[]> Tiles = new ConcurrentDictionary<long, Lee[]>();
        }

        /// <summary>
        /// A bar, island or point in a river: its shape as measured from the ground, and what the
        /// water over and round it is doing, refreshed as it is read.
        /// </summary>
        private sealed class Lee
        {
            public float X, Z, AX, AZ;
            public float HalfLength, HalfWidth;
            public float Crest, CrestX, CrestZ;
            public float Around;
            public bool Attached;
            public float Wet;
            public float Sea;
            public float[] Circles;
            public Vector2[] Probes;
            public float Reach;
            public int Frame = -1;
            public float NextProbe;
            public float Tide, River, Wave, Cover, Bare;
            public Vector2 U;
            public float Speed;
            public float HalfAcross, HalfAlong, Wake;

            /// <summary>
            /// A point reaches out from the bank; an island stands out of the sea's usual level;
            /// anything else is a bar.
            /// </summary>
            public string Name => Attached ? "a point" : Crest > 0f ? "an island" : "a bar";
        }

        /// <summary>
        /// The fords' measure: per river point, the deepest water across it at the river's usual
        /// level, from bank to bank and a margin past them.
        /// </summary>
        private sealed class FordMeasure
        {
            public Field f;
            public RiverLevels.Plan plan;
            public Point[] points;
            public float limit;
            public float[] deepest;

            internal void Measure(int i)
            {
                Point p = points[i];
                // Dry ground is no ford.
                if (p.Dry) { deepest[i] = float.PositiveInfinity; return; }
                float level = f.Ocean + (plan != null ? RiverLevels.Usual(plan, p.X, p.Z) : 0f);
                Vector2 across = new Vector2(-p.DZ, p.DX);
                if (across.sqrMagnitude < 1e-6f) across = Vector2.right;
                across.Normalize();
                float reach = p.HalfWidth + FordMargin, most = 0f;
                for (float s = -reach; s <= reach; s += SectionStep)
                    most = Math.Max(most, level - f.Ground(p.X + across.x * s, p.Z + across.y * s));
                deepest[i] = most;
            }
        }

        /// <summary>
        /// How far each bit of water lies from the sea or wide water, going through any water: a
        /// 32 m grid walked out from the cells the sea map reaches, through ground more than
        /// 0.3 m under the sea's level. +INF where no water way leads.
        /// </summary>
        private sealed class WaterReach
        {
            private const float Cell = 32f;
            private readonly float extent;
            private readonly int n;
            private readonly float[] dist;

            private WaterReach(float extent, int n, float[] dist)
            {
                this.extent = extent;
                this.n = n;
                this.dist = dist;
            }

            internal static WaterReach Build(Field f, SeaReach sea)
            {
                float extent = f.Extent.Edge + 60f;
                int n = (int)(2f * extent / Cell);
                bool[] water = new bool[n * n];
                float[] dist = new float[n * n];
                Parallel.For(0, n, row =>
                {
                    for (int col = 0; col < n; col++)
                    {
                        float x = -extent + (col + 0.5f) * Cell, z = -extent + (row + 0.5f) * Cell;
                        int o = row * n + col;
                        water[o] = f.Generated(x, z) < f.Ocean - 0.3f;
                        dist[o] = water[o] ? sea.At(x, z) : float.PositiveInfinity;
                    }
                });
                Heap heap = new Heap();
                for (int o = 0; o < dist.Length; o++)
                    if (!float.IsInfinity(dist[o])) heap.Push(dist[o], o);
                while (heap.Count > 0)
                {
                    int at = heap.Pop(out float d);
                    if (d > dist[at]) continue;
                    int col = at % n, row = at / n;
                    for (int dr = -1; dr <= 1; dr++)
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            int c = col + dc, r = row + dr;
                            if (dc == 0 && dr == 0 || c < 0 || r < 0 || c >= n || r >= n || !water[r * n + c]) continue;
                            float next = d + (dc != 0 && dr != 0 ? Cell * 1.4142f : Cell);
                            if (next < dist[r * n + c]) { dist[r * n + c] = next; heap.Push(next, r * n + c); }
                        }
                }
                return new WaterReach(extent, n, dist);
            }

            /// <summary>
            /// The best of the nine cells round the point, each its own distance plus the way to
            /// its centre.
            /// </summary>
            internal float At(float x, float z)
            {
                int col = (int)Math.Floor((x + extent) / Cell), row = (int)Math.Floor((z + extent) / Cell);
                float best = float.PositiveInfinity;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int c = col + dc, r = row + dr;
                        if (c < 0 || r < 0 || c >= n || r >= n || float.IsInfinity(dist[r * n + c])) continue;
                        float cx = -extent + (c + 0.5f) * Cell, cz = -extent + (r + 0.5f) * Cell;
                        best = Math.Min(best, dist[r * n + c] + Mathf.Sqrt((cx - x) * (cx - x) + (cz - z) * (cz - z)));
                    }
                return best;
            }
        }

        /// <summary>
        /// The rivers' lines of one world, as the dams and the test kit walk them: each point's
        /// place, the next point down, its river, width, head and flow, and the walks down and
        /// up from it. Null until that world's points are worked out.
        /// </summary>
        internal sealed class Lines
        {
            private readonly Field f;
            private readonly Point[] points;
            private readonly object upLock = new object();
            private int upFrom = -1;
            private byte[] up;

            private Lines(Field f)
            {
                this.f = f;
                points = f.Points;
            }

            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Field, Lines> made = new System.Runtime.CompilerServices.ConditionalWeakTable<Field, Lines>();

            internal static Lines For(WorldGenerator world)
            {
                if (world == null) return null;
                Field f = Live;
                if (f == null || f.World != world || !f.Ready || f.Points == null)
                {
                    f = serverField;
                    if (f == null || f.World != world || !f.Ready || f.Points == null) return null;
                }
                return made.GetValue(f, g => new Lines(g));
            }

            /// <summary>
            /// What the lines were read from: the same for as long as the same points stand.
            /// </summary>
            internal object Source => f;

            internal long Seed => f.Seed;

            internal int Count => points.Length;

            internal float X(int i) => points[i].X;

            internal float Z(int i) => points[i].Z;

            internal int Next(int i) => points[i].Next;

            internal int River(int i) => points[i].River;

            internal bool Lake(int i) => points[i].Lake;

            internal bool Seaward(int i) => points[i].Seaward;

            internal float HalfWidth(int i) => points[i].HalfWidth;

            internal float Head(int i) => points[i].Head;

            internal float Flow(int i) => points[i].Flow;

            internal float Speed(int i) => points[i].Speed;

            /// <summary>
            /// Points no line runs through: dry ground, and water another river holds.
            /// </summary>
            internal bool Skip(int i) => points[i].Dry || points[i].Shadowed;

            internal long Anchor(int river) => AnchorOf(f, river);

            internal Front Walk(int from) => MakeFront(f, from);

            /// <summary>
            /// Every point within the box, added to into.
            /// </summary>
            internal void In(float x0, float z0, float x1, float z1, List<int> into)
            {
                for (int gx = (int)Math.Floor(x0 / GridCell); gx <= (int)Math.Floor(x1 / GridCell); gx++)
                    for (int gz = (int)Math.Floor(z0 / GridCell); gz <= (int)Math.Floor(z1 / GridCell); gz++)
                    {
                        if (!f.Grid.TryGetValue(Key(gx, gz), out List<int> cell)) continue;
                        foreach (int k in cell)
                            if (points[k].X >= x0 && points[k].X <= x1 && points[k].Z >= z0 && points[k].Z <= z1) into.Add(k);
                    }
            }

            /// <summary>
            /// The stretch from a point to the next one down nearest (x, z) within reach, over
            /// points a line runs through: its upper point (-1 for none) and how far along it.
            /// </summary>
            internal int Segment(float x, float z, float reach, out float t)
            {
                t = 0f;
                float best = reach * reach;
                int at = -1;
                for (int gx = (int)Math.Floor((x - reach) / GridCell); gx <= (int)Math.Floor((x + reach) / GridCell); gx++)
                    for (int gz = (int)Math.Floor((z - reach) / GridCell); gz <= (int)Math.Floor((z + reach) / GridCell); gz++)
                    {
                        if (!f.Grid.TryGetValue(Key(gx, gz), out List<int> cell)) continue;
                        foreach (int k in cell)
                        {
                            Point p = points[k];
                            if (p.Next < 0 || Skip(k)) continue;
                            Point q = points[p.Next];
                            float sx = q.X - p.X, sz = q.Z - p.Z, len2 = sx * sx + sz * sz;
                            float u = len2 > 1e-6f ? Mathf.Clamp01(((x - p.X) * sx + (z - p.Z) * sz) / len2) : 0f;
                            float dx = p.X + sx * u - x, dz = p.Z + sz * u - z;
                            if (dx * dx + dz * dz <= best && (dx * dx + dz * dz < best || at < 0 || k < at)) { best = dx * dx + dz * dz; at = k; t = u; }
                        }
                    }
                return at;
            }

            /// <summary>
            /// The river point whose water (x, z) is, the nearest wet line within NearReach, and
            /// how far along its stretch; -1 for none.
            /// </summary>
            internal int Owner(float x, float z, out float along)
            {
                var (_, i, t) = Nearest(f, x, z, NearReach, k => !points[k].Dry, false);
                along = t;
                return i;
            }

            /// <summary>
            /// The river's usual level at a point's stretch, along of the way to the next point.
            /// </summary>
            internal float LevelAt(int i, float along)
            {
                int next = NextLive(points, points[i]);
                return f.Ocean + Mathf.Lerp(Rise(i), Rise(next >= 0 ? next : i), along);
            }

            private float Rise(int i)
            {
                RiverLevels.Plan plan = f.Levels;
                return plan != null && plan.PointRise != null && i < plan.PointRise.Length
                    ? plan.PointRise[i] : Math.Max(0f, points[i].Rise) * RiverLevels.ScaleNow;
            }

            /// <summary>
            /// The first point at or above i, up its river, that a line runs through.
            /// </summary>
            internal int UpstreamFrom(int i)
            {
                for (int n = 0; i >= 0 && Skip(i) && n < points.Length; n++)
                    i = i + 1 < points.Length && points[i + 1].Next == i ? i + 1 : -1;
                return i;
            }

            /// <summary>
            /// Whether the water at v passes from on its way down (v is from or above it).
            /// </summary>
            internal bool Upstream(int from, int v)
            {
                if (from < 0 || v < 0 || v >= points.Length) return false;
                lock (upLock)
                {
                    if (upFrom != from || up == null)
                    {
                        // 0 unknown, 1 reaches from, 2 doesn't.
                        up = new byte[points.Length];
                        up[from] = 1;
                        upFrom = from;
                    }
                    var path = new List<int>();
                    int i = v;
                    byte found = 2;
                    for (int n = 0; i >= 0 && n <= points.Length; n++)
                    {
                        if (up[i] != 0) { found = up[i]; break; }
                        // A point met twice on one walk is a loop that never reaches from.
                        up[i] = 2;
                        path.Add(i);
                        i = Down(f, i);
                    }
                    foreach (int k in path) up[k] = found;
                    return found == 1;
                }
            }

            /// <summary>
            /// Per river, whether its water joins below a point: the rivers the walk down from it
            /// runs along, and every river joining that walk or a river that joins it.
            /// </summary>
            internal bool[] JoinsBelow(int above)
            {
                int rivers = f.First.Length;
                var family = new bool[rivers];
                var joined = new bool[rivers];
                var onWalk = new HashSet<int>();
                for (int i = above, n = 0; i >= 0 && n < points.Length; i = Down(f, i), n++)
                {
                    onWalk.Add(i);
                    family[points[i].River] = true;
                }
                for (bool more = true; more;)
                {
                    more = false;
                    for (int r = 0; r < rivers; r++)
                    {
                        if (family[r] || f.Count[r] == 0) continue;
                        int j = f.Joins[r];
                        if (j >= 0 && (onWalk.Contains(j) || joined[points[j].River])) { family[r] = joined[r] = more = true; }
                    }
                }
                return family;
            }
        }
    }
}
