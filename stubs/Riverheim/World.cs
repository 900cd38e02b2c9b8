// Stand-in of Riverheim's world: its settings and presets, the generated world state, and the renderer that cuts its rivers into the terrain.
using System;
using System.Collections.Generic;
using System.Threading;
using Riverheim.Configuration;
using Riverheim.Util.Splines;
using Riverheim.World;
using Riverheim.World.Rivers;

namespace Riverheim.Configuration
{
    public sealed class WorldSettings
    {
        public string Preset { get; }
        public int PresetVersion { get; }
        /// <summary>The least land a river drains, in square kilometres.</summary>
        public double RiverCatchment { get; }
        public double WidthScale { get; }
        /// <summary>The fewest tiles a river or tributary runs through.</summary>
        public int MinimumTiles { get; }

        public WorldSettings(string preset, int presetVersion, double riverCatchment, double widthScale, int minimumTiles)
        {
            Preset = preset;
            PresetVersion = presetVersion;
            RiverCatchment = riverCatchment;
            WidthScale = widthScale;
            MinimumTiles = minimumTiles;
        }

        public static WorldSettings Default => new WorldSettings("Default", 3, 1.5, 1.0, 4);
        /// <summary>More and wider rivers.</summary>
        public static WorldSettings Wetlands => new WorldSettings("Wetlands", 2, 1.0, 1.3, 3);

        public static WorldSettings ForPreset(string preset) =>
            string.Equals(preset, "Wetlands", StringComparison.OrdinalIgnoreCase) ? Wetlands : Default;
    }
}

namespace Riverheim.World
{
    public sealed class WorldState
    {
        public readonly int seed;
        public readonly WorldSettings settings;
        public readonly RiverPolylineIndex index;
        public readonly River[] rivers;

        private WorldState(int seed, WorldSettings settings, RiverPolylineIndex index, River[] rivers)
        {
            this.seed = seed;
            this.settings = settings;
            this.index = index;
            this.rivers = rivers;
        }

        /// <summary>The game's world radius, past which lies open sea.</summary>
        public const double WorldRadius = 10000.0;

        /// <summary>Works out the river network on the terrain given.</summary>
        public static WorldState Generate(int seed, WorldSettings settings, Func<float, float, float> height,
            float waterLevel, IProgress<float> progress, CancellationToken cancel)
        {
            progress?.Report(0f);
            var indexBuilder = new RiverPolylineIndexBuilder(seed, settings, height, waterLevel, WorldRadius, cancel);
            RiverPolylineIndex index = indexBuilder.Compute();
            progress?.Report(0.8f);
            River[] rivers = new RiverSplineBuilder(index).Compute();
            progress?.Report(1f);
            return new WorldState(seed, settings, index, rivers);
        }
    }
}

namespace Riverheim.Rendering
{
    /// <summary>
    /// Renders the terrain of a world state: the ground is the game's, with each river's bed cut
    /// down below the water level and its banks eased back up to the land around.
    /// </summary>
    public sealed class WorldRenderer
    {
        private readonly WorldState state;
        private readonly float waterLevel;

        private struct Piece
        {
            public double ax, az, bx, bz, half, depth;
        }

        private const double Cell = 64.0;
        private readonly List<Piece> pieces = new List<Piece>();
        private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

        public WorldRenderer(WorldState state, float waterLevel)
        {
            this.state = state;
            this.waterLevel = waterLevel;
            foreach (River river in state.rivers)
            {
                Rfloat2 last = default;
                RiverVertexData lastData = default;
                bool first = true;
                foreach (PolylineProgress at in SplineWalk.Walk(river.spline, 8.0))
                {
                    Rfloat2 p = river.spline.EvaluatePosition(at);
                    RiverVertexData d = river.data.Evaluate(at);
                    if (!first) Add(last, p, 0.25 * (lastData.width + d.width), 0.5 * (lastData.depth + d.depth));
                    first = false;
                    last = p;
                    lastData = d;
                }
            }
        }

        /// <summary>How far past a river's edge its banks reach back up to the land.</summary>
        private static double Bank(double half) => Math.Max(30.0, 2.0 * half);

        private void Add(Rfloat2 a, Rfloat2 b, double half, double depth)
        {
            int id = pieces.Count;
            pieces.Add(new Piece { ax = a.x, az = a.y, bx = b.x, bz = b.y, half = half, depth = depth });
            double reach = half + Bank(half);
            int x0 = (int)Math.Floor((Math.Min(a.x, b.x) - reach) / Cell), x1 = (int)Math.Floor((Math.Max(a.x, b.x) + reach) / Cell);
            int z0 = (int)Math.Floor((Math.Min(a.y, b.y) - reach) / Cell), z1 = (int)Math.Floor((Math.Max(a.y, b.y) + reach) / Cell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long key = ((long)x << 32) ^ (uint)z;
                    if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
                    list.Add(id);
                }
        }

        /// <summary>The ground at a place, given the game's own ground there.</summary>
        public float GetHeight(float x, float z, float ground)
        {
            long key = ((long)(int)Math.Floor(x / Cell) << 32) ^ (uint)(int)Math.Floor(z / Cell);
            if (!cells.TryGetValue(key, out var list)) return ground;
            double best = ground;
            foreach (int id in list)
            {
                Piece p = pieces[id];
                double ex = p.bx - p.ax, ez = p.bz - p.az, len2 = ex * ex + ez * ez;
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - p.ax) * ex + (z - p.az) * ez) / len2)) : 0;
                double dx = x - (p.ax + ex * t), dz = z - (p.az + ez * t), d = Math.Sqrt(dx * dx + dz * dz);
                double bank = Bank(p.half);
                if (d >= p.half + bank) continue;
                double cut;
                if (d < p.half)
                {
                    // A rounded bed, its deepest along the middle.
                    double f = d / p.half;
                    cut = waterLevel - p.depth * (1 - f * f);
                }
                else
                {
                    // The bank rises gently from the water's edge and blends into the land by its
                    // outer edge.
                    double w = (d - p.half) / bank;
                    w = w * w * (3 - 2 * w);
                    double rising = waterLevel + 0.3 * (d - p.half);
                    cut = Math.Min(ground, rising) * (1 - w) + ground * w;
                }
                if (cut < best) best = cut;
            }
            return (float)best;
        }
    }
}

namespace RiverheimApi
{
    /// <summary>What other mods may ask of Riverheim about a world.</summary>
    public static class RiverheimWorlds
    {
        /// <summary>Riverheim's rivers of a generator, or null when the world isn't Riverheim's.</summary>
        public static River[] Rivers(WorldGenerator world) => Riverheim.Plugin.RiverheimPlugin.StateOf(world)?.rivers;
    }
}
