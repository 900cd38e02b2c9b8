// Stand-in of Riverheim's river network: basins drained over the terrain, the polyline index of its rivers, and their splines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Riverheim.Configuration;
using Riverheim.Util.Splines;
using Riverheim.Util.Tilings;

namespace Riverheim.World.Rivers
{
    /// <summary>What drains through one land tile.</summary>
    public sealed class RiverBasinTile
    {
        /// <summary>The area draining through the tile, in square metres (its own included).</summary>
        public double catchment;
        /// <summary>The width a river carrying that catchment has, in metres.</summary>
        public double width;
        /// <summary>The Strahler number of the river through the tile; 0 off the river network.</summary>
        public int strahlerNumber;
        public double elevation;
        /// <summary>The tile it drains into.</summary>
        public Tile downstream;
    }

    /// <summary>A tile a river runs through.</summary>
    public sealed class RiverTile
    {
        public int riverId;
    }

    public struct RiverVertexData
    {
        public double width, depth;

        public RiverVertexData(double width, double depth) { this.width = width; this.depth = depth; }

        public static RiverVertexData Lerp(RiverVertexData a, RiverVertexData b, double t) =>
            new RiverVertexData(a.width + (b.width - a.width) * t, a.depth + (b.depth - a.depth) * t);
    }

    /// <summary>One river of the index: its vertices from its mouth (or the point it joins its parent) upstream.</summary>
    public sealed class RiverData
    {
        public sealed class Tributary
        {
            public readonly int riverId;
            /// <summary>The vertex of the parent river the tributary joins at.</summary>
            public readonly int vertex;

            public Tributary(int riverId, int vertex) { this.riverId = riverId; this.vertex = vertex; }
        }

        public readonly int id;
        public readonly List<int> vertices = new List<int>();
        private readonly List<Tributary> tributaries = new List<Tributary>();

        public RiverData(int id) { this.id = id; }

        public IEnumerable<Tributary> Tributaries() => tributaries;

        internal void Add(Tributary tributary) => tributaries.Add(tributary);
    }

    public sealed class RiverPolylineIndex
    {
        private readonly List<Rfloat2> vertices = new List<Rfloat2>();
        private readonly List<RiverVertexData> vertexData = new List<RiverVertexData>();
        private readonly List<RiverData> rivers = new List<RiverData>();
        private readonly List<int> principals = new List<int>();

        public IEnumerable<Rfloat2> Vertices() => vertices;
        /// <summary>The rivers that reach the sea, largest first.</summary>
        public IEnumerable<int> Principals() => principals;
        public RiverData GetRiverData(int riverId) => rivers[riverId];
        public int RiverCount => rivers.Count;
        public Rfloat2 Vertex(int vertex) => vertices[vertex];
        public RiverVertexData VertexData(int vertex) => vertexData[vertex];

        internal int AddVertex(Rfloat2 at, RiverVertexData data)
        {
            vertices.Add(at);
            vertexData.Add(data);
            return vertices.Count - 1;
        }

        internal RiverData AddRiver(bool principal)
        {
            var data = new RiverData(rivers.Count);
            rivers.Add(data);
            if (principal) principals.Add(data.id);
            return data;
        }
    }

    /// <summary>
    /// Drains the terrain tile by tile: every land tile is routed to the sea (hollows are filled to
    /// their spill point), catchments are summed downstream, and the tiles that drain enough land
    /// become rivers, each traced from its mouth up its largest branch, the other branches becoming
    /// its tributaries.
    /// </summary>
    public sealed class RiverPolylineIndexBuilder
    {
        public readonly SquareTiling tiling;
        public readonly TileMap<RiverBasinTile> basins;
        public readonly TileMap<RiverTile> rivers;

        private readonly int seed;
        private readonly WorldSettings settings;
        private readonly Func<float, float, float> height;
        private readonly double waterLevel, radius;
        private readonly CancellationToken cancel;

        public const double TileSize = 64.0;

        public RiverPolylineIndexBuilder(int seed, WorldSettings settings, Func<float, float, float> height,
            double waterLevel, double radius, CancellationToken cancel)
        {
            this.seed = seed;
            this.settings = settings;
            this.height = height;
            this.waterLevel = waterLevel;
            this.radius = radius;
            this.cancel = cancel;
            // Four tiles past the radius, so the border is open sea.
            tiling = new SquareTiling(TileSize, radius + 4 * TileSize);
            basins = new TileMap<RiverBasinTile>(tiling);
            rivers = new TileMap<RiverTile>(tiling);
        }

        /// <summary>A river's width for the land it drains (square metres).</summary>
        public double Width(double catchment) =>
            Math.Min(Math.Max(settings.WidthScale * 8.0 * Math.Pow(catchment * 1e-6, 0.45), 4.0), 160.0);

        public static double Depth(double width) => Math.Min(Math.Max(0.6 * Math.Sqrt(width), 1.0), 10.0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RiverPolylineIndex Compute()
        {
            int n = tiling.count, count = tiling.Length;
            double area = TileSize * TileSize;
            var h = new double[count];
            var open = new bool[count];
            Parallel.For(0, n, y =>
            {
                for (int x = 0; x < n; x++)
                {
                    Rfloat2 c = tiling.Center(new Tile(x, y));
                    h[y * n + x] = height((float)c.x, (float)c.y);
                    open[y * n + x] = c.Length > radius || x == 0 || y == 0 || x == n - 1 || y == n - 1;
                }
            });
            cancel.ThrowIfCancellationRequested();

            // Priority flood from the open sea: each tile drains into the one it was reached from,
            // and a hollow fills to the level it spills at.
            var fill = new double[count];
            var receiver = new int[count];
            var order = new int[count];
            var reached = new bool[count];
            var heap = new Heap(count);
            for (int i = 0; i < count; i++)
            {
                receiver[i] = -1;
                if (!open[i]) continue;
                fill[i] = h[i];
                reached[i] = true;
                heap.Push(h[i], i);
            }
            int popped = 0;
            while (heap.Count > 0)
            {
                int i = heap.Pop();
                order[popped++] = i;
                int x = i % n, y = i / n;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if ((dx == 0 && dy == 0) || !tiling.Contains(x + dx, y + dy)) continue;
                        int j = (y + dy) * n + x + dx;
                        if (reached[j]) continue;
                        reached[j] = true;
                        fill[j] = Math.Max(h[j], fill[i]);
                        receiver[j] = i;
                        heap.Push(fill[j], j);
                    }
            }
            cancel.ThrowIfCancellationRequested();

            // Land is what the sea doesn't reach below the water level.
            var land = new bool[count];
            var catchment = new double[count];
            for (int i = 0; i < count; i++)
            {
                land[i] = !open[i] && fill[i] >= waterLevel;
                if (land[i]) catchment[i] = area;
            }
            // Upstream tiles come later in the flood, so walking it backwards sums each catchment
            // before it is passed on.
            for (int k = count - 1; k >= 0; k--)
            {
                int i = order[k], r = receiver[i];
                if (land[i] && r >= 0 && land[r]) catchment[r] += catchment[i];
            }
            for (int i = 0; i < count; i++)
                if (land[i])
                    basins[i] = new RiverBasinTile
                    {
                        catchment = catchment[i],
                        width = Width(catchment[i]),
                        elevation = h[i],
                        downstream = tiling.At(receiver[i])
                    };

            // The river tiles and, for each, the river tiles draining into it, largest first.
            double least = settings.RiverCatchment * 1e6;
            var donors = new List<int>[count];
            var mouths = new List<int>();
            for (int i = 0; i < count; i++)
            {
                if (!land[i] || catchment[i] < least) continue;
                int r = receiver[i];
                if (land[r]) (donors[r] ?? (donors[r] = new List<int>())).Add(i);
                else mouths.Add(i);
            }
            foreach (var list in donors)
                list?.Sort((a, b) => catchment[b].CompareTo(catchment[a]));
            mouths.Sort((a, b) => catchment[b].CompareTo(catchment[a]));

            var index = new RiverPolylineIndex();
            var vertexOf = new Dictionary<int, int>();
            int Vertex(int i, int from)
            {
                if (vertexOf.TryGetValue(i, out int v)) return v;
                // A sea tile at a mouth takes the river's own width and depth.
                double width = basins[land[i] ? i : from].width;
                v = index.AddVertex(Jittered(i), new RiverVertexData(width, Depth(width)));
                vertexOf[i] = v;
                return v;
            }
            int Stem(int i)
            {
                int length = 1;
                for (; donors[i] != null; length++) i = donors[i][0];
                return length;
            }
            var pending = new Queue<(RiverData parent, int junction, int start)>();
            void Trace(RiverData river, int first, int start)
            {
                river.vertices.Add(Vertex(first, start));
                for (int t = start; ; t = donors[t][0])
                {
                    river.vertices.Add(Vertex(t, t));
                    rivers[t] = new RiverTile { riverId = river.id };
                    if (donors[t] == null) break;
                    for (int k = 1; k < donors[t].Count; k++) pending.Enqueue((river, t, donors[t][k]));
                }
            }

            foreach (int mouth in mouths)
                if (Stem(mouth) >= settings.MinimumTiles) Trace(index.AddRiver(true), receiver[mouth], mouth);
            while (pending.Count > 0)
            {
                var (parent, junction, start) = pending.Dequeue();
                if (Stem(start) < settings.MinimumTiles) continue;
                RiverData tributary = index.AddRiver(false);
                parent.Add(new RiverData.Tributary(tributary.id, vertexOf[junction]));
                Trace(tributary, junction, start);
            }
            cancel.ThrowIfCancellationRequested();

            // Strahler numbers over the traced network, upstream first.
            var strahler = new int[count];
            for (int k = count - 1; k >= 0; k--)
            {
                int i = order[k];
                if (rivers[i] == null) continue;
                int most = 0, times = 0;
                if (donors[i] != null)
                    foreach (int d in donors[i])
                    {
                        if (rivers[d] == null) continue;
                        if (strahler[d] > most) { most = strahler[d]; times = 1; }
                        else if (strahler[d] == most) times++;
                    }
                strahler[i] = most == 0 ? 1 : times >= 2 ? most + 1 : most;
                basins[i].strahlerNumber = strahler[i];
            }
            return index;
        }

        /// <summary>A tile's centre moved by up to 0.3 of a tile, the same for a seed every time.</summary>
        private Rfloat2 Jittered(int i)
        {
            uint hash = (uint)seed * 2654435761u ^ (uint)i * 2246822519u;
            hash ^= hash >> 15; hash *= 2246822519u; hash ^= hash >> 13; hash *= 3266489917u; hash ^= hash >> 16;
            double u = (hash & 0xFFFF) / 65535.0 - 0.5, v = (hash >> 16) / 65535.0 - 0.5;
            return tiling.Center(tiling.At(i)) + new Rfloat2(u, v) * (0.6 * TileSize);
        }

        /// <summary>A binary min-heap of tiles by level.</summary>
        private sealed class Heap
        {
            private readonly double[] keys;
            private readonly int[] items;
            public int Count;

            public Heap(int capacity) { keys = new double[capacity]; items = new int[capacity]; }

            public void Push(double key, int item)
            {
                int i = Count++;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (keys[parent] <= key) break;
                    keys[i] = keys[parent]; items[i] = items[parent]; i = parent;
                }
                keys[i] = key; items[i] = item;
            }

            public int Pop()
            {
                int top = items[0];
                double key = keys[--Count];
                int item = items[Count], i = 0;
                while (true)
                {
                    int child = 2 * i + 1;
                    if (child >= Count) break;
                    if (child + 1 < Count && keys[child + 1] < keys[child]) child++;
                    if (keys[child] >= key) break;
                    keys[i] = keys[child]; items[i] = items[child]; i = child;
                }
                keys[i] = key; items[i] = item;
                return top;
            }
        }
    }

    /// <summary>A river's width and depth along its spline, interpolated between its vertices.</summary>
    public sealed class RiverProfile
    {
        private readonly RiverVertexData[] vertices;

        public RiverProfile(RiverVertexData[] vertices) { this.vertices = vertices; }

        public RiverVertexData Evaluate(PolylineProgress at) =>
            RiverVertexData.Lerp(vertices[at.segment], vertices[at.segment + 1], at.t);
    }

    public sealed class River
    {
        public readonly int id;
        public readonly Spline spline;
        public readonly RiverProfile data;

        public River(int id, Spline spline, RiverProfile data)
        {
            this.id = id;
            this.spline = spline;
            this.data = data;
        }
    }

    /// <summary>Turns each river of an index into a spline through its vertices.</summary>
    public sealed class RiverSplineBuilder
    {
        public readonly RiverPolylineIndex index;

        public RiverSplineBuilder(RiverPolylineIndex index) { this.index = index; }

        /// <summary>The rivers in breadth-first order: the principals, then each river's tributaries in turn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public River[] Compute()
        {
            var result = new List<River>();
            var queue = new Queue<int>(index.Principals());
            while (queue.Count > 0)
            {
                RiverData river = index.GetRiverData(queue.Dequeue());
                foreach (RiverData.Tributary tributary in river.Tributaries()) queue.Enqueue(tributary.riverId);
                result.Add(new River(river.id,
                    new Spline(river.vertices.Select(index.Vertex).ToArray()),
                    new RiverProfile(river.vertices.Select(index.VertexData).ToArray())));
            }
            return result.ToArray();
        }
    }
}
