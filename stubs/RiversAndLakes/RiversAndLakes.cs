// Stand-in of the Rivers and Lakes mod: its plugin, and its API handing out the streams and lakes it plans above sea level for a world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace RiversAndLakes
{
    [BepInPlugin(Guid, "Rivers and Lakes", "1.4.0")]
    public sealed class RiversAndLakesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.bogey.riversandlakes";

        /// <summary>The plugin while it is loaded: the API shares the mod's water only then.</summary>
        internal static RiversAndLakesPlugin Loaded;

        private void Awake() => Loaded = this;

        private void OnDestroy()
        {
            if (ReferenceEquals(Loaded, this)) Loaded = null;
        }
    }
}

namespace RiversAndLakes.Api
{
    /// <summary>A body of water the mod planned: its identity, kept from plan to plan, and the revision of its shape.</summary>
    public abstract class BodyInfo
    {
        public Guid PlanId { get; }
        public int Revision { get; }

        protected BodyInfo(Guid planId, int revision)
        {
            PlanId = planId;
            Revision = revision;
        }
    }

    /// <summary>A stream: knots from its source down to its mouth, y the water's surface.</summary>
    public sealed class RiverInfo : BodyInfo
    {
        public IReadOnlyList<Vector3> Knots { get; }

        public RiverInfo(Guid planId, int revision, Vector3[] knots) : base(planId, revision) { Knots = knots; }
    }

    /// <summary>A lake: its shore as an outline (x, z) and its water level.</summary>
    public sealed class LakeInfo : BodyInfo
    {
        public IReadOnlyList<Vector2> Knots { get; }
        public float Level { get; }

        public LakeInfo(Guid planId, int revision, Vector2[] knots, float level) : base(planId, revision)
        {
            Knots = knots;
            Level = level;
        }
    }

    public static class RiversAndLakesApi
    {
        private static readonly ConditionalWeakTable<WorldGenerator, BodyInfo[]> planned = new ConditionalWeakTable<WorldGenerator, BodyInfo[]>();

        /// <summary>The streams and lakes of the world being played, planned once per world; none before a world exists or while the mod's plugin is not loaded.</summary>
        public static IReadOnlyList<BodyInfo> GetBodies()
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null || ReferenceEquals(RiversAndLakesPlugin.Loaded, null)) return new BodyInfo[0];
            lock (planned)
            {
                if (!planned.TryGetValue(world, out var bodies))
                {
                    float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                    bodies = Planner.Plan(world.m_world != null ? world.m_world.m_seed : 0, world.GetHeight, water);
                    planned.Add(world, bodies);
                }
                return bodies;
            }
        }
    }

    /// <summary>
    /// Plans the water on a grid over the terrain: every cell is routed to the sea, hollows filling
    /// to the level they spill at. A hollow above sea level deep enough becomes a lake; the cells
    /// draining enough land become streams, each traced from its mouth (the sea, a lake or the
    /// stream it joins) up its largest branch.
    /// </summary>
    internal static class Planner
    {
        private const float Cell = 48f;
        private const float Radius = 10000f;
        /// <summary>The least land a stream drains, in square metres.</summary>
        private const float StreamCatchment = 0.4e6f;
        /// <summary>How deep a stream runs over its bed.</summary>
        private const float StreamDepth = 0.3f;
        /// <summary>How far a lake is kept below the level it would spill at.</summary>
        private const float Freeboard = 0.3f;
        private const int Revision = 1;

        internal static BodyInfo[] Plan(int seed, Func<float, float, float> height, float water)
        {
            int n = (int)Math.Ceiling(2 * (Radius + 2 * Cell) / Cell), count = n * n;
            float origin = -0.5f * n * Cell;
            float X(int i) => origin + (i % n + 0.5f) * Cell;
            float Z(int i) => origin + (i / n + 0.5f) * Cell;
            var h = new float[count];
            var open = new bool[count];
            Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    h[i] = height(X(i), Z(i));
                    open[i] = X(i) * X(i) + Z(i) * Z(i) > Radius * Radius;
                }
            });

            // Priority flood from the open sea.
            var fill = new float[count];
            var receiver = new int[count];
            var order = new int[count];
            var reached = new bool[count];
            var heap = new SortedSet<(float level, int cell)>();
            for (int i = 0; i < count; i++)
            {
                receiver[i] = -1;
                if (!open[i]) continue;
                fill[i] = h[i];
                reached[i] = true;
                heap.Add((h[i], i));
            }
            int popped = 0;
            while (heap.Count > 0)
            {
                var top = heap.Min;
                heap.Remove(top);
                int i = top.cell;
                order[popped++] = i;
                foreach (int j in Around(i, n))
                {
                    if (reached[j]) continue;
                    reached[j] = true;
                    fill[j] = Math.Max(h[j], fill[i]);
                    receiver[j] = i;
                    heap.Add((fill[j], j));
                }
            }
            bool Sea(int i) => open[i] || fill[i] < water;

            // Lakes: hollows above sea level filled to a metre or more, each a run of cells at one level.
            var lakeOf = new int[count];
            var lakes = new List<(int deepest, float level, int cells)>();
            for (int i = 0; i < count; i++) lakeOf[i] = -1;
            for (int i = 0; i < count; i++)
            {
                if (lakeOf[i] >= 0 || Sea(i) || fill[i] - h[i] < 0.5f || fill[i] < water + 1f) continue;
                int id = lakes.Count, deepest = i, cells = 0;
                var stack = new Stack<int>();
                stack.Push(i);
                lakeOf[i] = id;
                while (stack.Count > 0)
                {
                    int c = stack.Pop();
                    cells++;
                    if (h[c] < h[deepest]) deepest = c;
                    foreach (int j in Around(c, n))
                        if (lakeOf[j] < 0 && !Sea(j) && fill[j] - h[j] >= 0.05f && Math.Abs(fill[j] - fill[i]) < 0.01f)
                        {
                            lakeOf[j] = id;
                            stack.Push(j);
                        }
                }
                lakes.Add((deepest, fill[i] - Freeboard, cells));
            }
            var kept = new bool[lakes.Count];
            var bodies = new List<BodyInfo>();
            for (int l = 0; l < lakes.Count; l++)
            {
                var (deepest, level, cells) = lakes[l];
                if (cells < 3 || level - h[deepest] < 1f) continue;
                kept[l] = true;
                float reach = Cell * (2f + (float)Math.Sqrt(cells));
                bodies.Add(new LakeInfo(Id(seed, 1, deepest), Revision, Shore(X(deepest), Z(deepest), level, reach, height), level));
            }
            bool Lake(int i) => lakeOf[i] >= 0 && kept[lakeOf[i]];

            // Catchments, upstream first, and the stream cells draining into each, largest first.
            var catchment = new float[count];
            for (int k = count - 1; k >= 0; k--)
            {
                int i = order[k];
                if (Sea(i)) continue;
                catchment[i] += Cell * Cell;
                if (receiver[i] >= 0 && !Sea(receiver[i])) catchment[receiver[i]] += catchment[i];
            }
            bool Stream(int i) => !Sea(i) && !Lake(i) && catchment[i] >= StreamCatchment;
            var donors = new List<int>[count];
            var mouths = new List<int>();
            for (int i = 0; i < count; i++)
            {
                if (!Stream(i)) continue;
                int r = receiver[i];
                if (Stream(r)) (donors[r] ?? (donors[r] = new List<int>())).Add(i);
                else mouths.Add(i);
            }
            foreach (var list in donors) list?.Sort((a, b) => catchment[b].CompareTo(catchment[a]));
            mouths.Sort((a, b) => catchment[b].CompareTo(catchment[a]));

            float Surface(int i) => Sea(i) ? water : Lake(i) ? lakes[lakeOf[i]].level : fill[i] + StreamDepth;
            var pending = new Queue<(int into, int start)>();
            foreach (int m in mouths) pending.Enqueue((receiver[m], m));
            while (pending.Count > 0)
            {
                var (into, start) = pending.Dequeue();
                // Up the largest branch from the mouth; the other branches are streams of their own
                // that end where they join this one.
                var course = new List<int> { into };
                for (int t = start; ; t = donors[t][0])
                {
                    course.Add(t);
                    if (donors[t] == null) break;
                }
                if (course.Count < 4) continue;
                foreach (int t in course.Skip(1))
                    if (donors[t] != null)
                        for (int k = 1; k < donors[t].Count; k++) pending.Enqueue((t, donors[t][k]));
                course.Reverse();
                bodies.Add(new RiverInfo(Id(seed, 2, start), Revision,
                    course.Select(c => new Vector3(X(c), Surface(c), Z(c))).ToArray()));
            }
            return bodies.ToArray();
        }

        private static IEnumerable<int> Around(int i, int n)
        {
            int x = i % n, y = i / n;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if ((dx != 0 || dy != 0) && x + dx >= 0 && y + dy >= 0 && x + dx < n && y + dy < n)
                        yield return (y + dy) * n + x + dx;
        }

        /// <summary>A lake's shore: along 24 rays from its deepest point, where the ground first rises to its level.</summary>
        private static Vector2[] Shore(float cx, float cz, float level, float reach, Func<float, float, float> height)
        {
            const int rays = 24;
            var shore = new Vector2[rays];
            for (int k = 0; k < rays; k++)
            {
                double angle = 2 * Math.PI * k / rays;
                float dx = (float)Math.Cos(angle), dz = (float)Math.Sin(angle), d = 4f;
                while (d < reach && height(cx + dx * d, cz + dz * d) < level) d += 4f;
                shore[k] = new Vector2(cx + dx * d, cz + dz * d);
            }
            return shore;
        }

        /// <summary>A body's identity from the world's seed, its kind and the cell it is planned from: the same every plan.</summary>
        private static Guid Id(int seed, int kind, int cell)
        {
            var bytes = new byte[16];
            ulong a = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL ^ (ulong)kind << 56 ^ (ulong)(uint)cell;
            for (int k = 0; k < 16; k++)
            {
                a ^= a >> 33; a *= 0xFF51AFD7ED558CCDUL; a ^= a >> 29;
                bytes[k] = (byte)a;
            }
            return new Guid(bytes);
        }
    }
}
