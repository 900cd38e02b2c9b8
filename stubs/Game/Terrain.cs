// Stands in for the game's world and terrain classes: World, WorldGenerator (+ River), BiomeSector, AltBiomeList, Heightmap, HeightmapBuilder, TerrainComp, TerrainOp, Vector2s.
// The terrain is made from the seed: a land mass rising inland from a wavy coast, a few islands off it, seeded sine octaves
// for hills and mountains, sea beyond the coast, and rivers and streams carved below the water level (30).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public bool m_menu;
    public WorldBiomeData m_biomeData = new WorldBiomeData();

    public World() { }
    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = string.IsNullOrEmpty(seedName) ? GenerateSeed() : seedName;
        m_seed = m_seedName.GetStableHashCode();
        m_uid = ((long)m_seed << 20) ^ name.GetStableHashCode();
    }

    // A new world's random seed: ten letters and digits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        var rng = new System.Random();
        var text = new char[10];
        for (int i = 0; i < text.Length; i++) text[i] = chars[rng.Next(chars.Length)];
        return new string(text);
    }
}

// The world's biome regions, as the alt-biome placement reads them.
public class WorldBiomeData
{
    public bool IsReady;
    public Dictionary<Heightmap.Biome, BiomeRegions> Biomes = new Dictionary<Heightmap.Biome, BiomeRegions>();
}

public class BiomeRegions
{
    public List<BiomeSector> Sectors = new List<BiomeSector>();
}

public class BiomeSector
{
    public static readonly BiomeSector EmptyMeadows = new BiomeSector(null, Heightmap.Biome.Meadows);
    public static readonly BiomeSector EmptyBlackForest = new BiomeSector(null, Heightmap.Biome.BlackForest);
    public Heightmap.Biome Biome;
    public List<Vector2> Cells;
    public List<AltBiomeList.AltBiome> AltBiomes = new List<AltBiomeList.AltBiome>();
    public float DistanceFromCenter;
    public int EdgeCount;
    public float HeightAvg;

    public BiomeSector(List<Vector2> cells, Heightmap.Biome biome)
    {
        Cells = cells ?? new List<Vector2>();
        Biome = biome;
    }

    public bool CanAddModifier(AltBiomeList.AltBiome alt)
    {
        return alt.m_enabled && (Biome & alt.m_biome) != 0 && !AltBiomes.Contains(alt)
            && DistanceFromCenter >= alt.m_minDistanceFromCenter && EdgeCount >= alt.m_minEdgeSize && EdgeCount < alt.m_maxEdgeSize
            && HeightAvg >= alt.m_minAvgHeight && HeightAvg < alt.m_maxAvgHeight;
    }
}

public static class AltBiomeList
{
    public class AltBiome
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public Heightmap.Biome m_requireNeighbor;
        public Heightmap.Biome m_notNeighbor;
        public int m_minAmountSpawned, m_maxAmountSpawned;
        public float m_minDistanceFromCenter, m_minAvgHeight, m_maxAvgHeight;
        public int m_minEdgeSize, m_maxEdgeSize;
        public List<BiomeSector> Sectors = new List<BiomeSector>();
    }

    public static List<AltBiome> m_altBiomes = new List<AltBiome>
    {
        new AltBiome { m_name = "Marsh", m_biome = Heightmap.Biome.Swamp, m_minAmountSpawned = 1, m_maxAmountSpawned = 4, m_minDistanceFromCenter = 1500f,
                       m_minEdgeSize = 1, m_maxEdgeSize = 6, m_minAvgHeight = 30f, m_maxAvgHeight = 50f },
    };
}

public class WorldGenerator
{
    public class River
    {
        public Vector2 p0, p1, center;
        public float widthMin, widthMax, curveWidth, curveWavelength;
    }

    public static WorldGenerator instance;
    // Swamps lie no farther than this from the centre.
    private static float maxMarshDistance = 6000f;
    public const float worldSize = 10000f;

    public World m_world;
    private readonly int m_seed;
    private readonly float[] m_coast = new float[6];
    private readonly float[] m_hills = new float[16];
    private readonly List<River> m_rivers = new List<River>();
    private readonly List<River> m_streams = new List<River>();
    // The islands off the coast: x, z and radius.
    private readonly List<Vector3> m_islands = new List<Vector3>();
    private readonly Dictionary<(int, int), BiomeSector> m_sectors = new Dictionary<(int, int), BiomeSector>();
    private const float SectorSize = 512f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world.m_seed;
        var rng = new System.Random(m_seed);
        for (int i = 0; i < m_coast.Length; i++) m_coast[i] = (float)(rng.NextDouble() * Math.PI * 2.0);
        for (int i = 0; i < m_hills.Length; i++) m_hills[i] = (float)(rng.NextDouble() * Math.PI * 2.0);
        MakeRivers(rng);
        MakeIslands(rng);
        MakeSectors();
    }

    public static void Initialize(World world) { instance = new WorldGenerator(world); }
    public static void Deinitialize() { instance = null; }

    public int GetSeed() { return m_seed; }
    public List<River> GetRivers() { return m_rivers; }
    public List<River> GetStreams() { return m_streams; }

    // The coast's radius in the direction of (x, z): about 7000 m, waving by a few hundred.
    private float Coast(float x, float z)
    {
        float a = Mathf.Atan2(z, x);
        return 7000f + 450f * Mathf.Sin(3f * a + m_coast[0]) + 250f * Mathf.Sin(5f * a + m_coast[1]) + 120f * Mathf.Sin(11f * a + m_coast[2]);
    }

    // Metres inland from the coast or an island's shore (negative at sea); an island's shore
    // shelves three times as steeply, so the sound between it and the land runs deep.
    private float Inland(float x, float z)
    {
        float d = Coast(x, z) - Mathf.Sqrt(x * x + z * z);
        foreach (Vector3 i in m_islands)
        {
            float dx = x - i.x, dz = z - i.y;
            if (Math.Abs(dx) < i.z + 800f && Math.Abs(dz) < i.z + 800f) d = Mathf.Max(d, 3f * (i.z - Mathf.Sqrt(dx * dx + dz * dz)));
        }
        return d;
    }

    private float Octave(float x, float z, float wavelength, int k)
    {
        float f = 2f * Mathf.PI / wavelength;
        return Mathf.Sin(x * f + m_hills[k]) * Mathf.Sin(z * f * 0.87f + m_hills[k + 1]);
    }

    // The ground before the rivers are cut.
    private float Natural(float x, float z)
    {
        float d = Inland(x, z);
        if (d < 0f) return Mathf.Max(-60f, 30f + d * 0.03f);
        float hills = 0.5f + 0.3f * Octave(x, z, 1700f, 0) + 0.15f * Octave(x, z, 630f, 2) + 0.05f * Octave(x, z, 170f, 4);
        float mountains = Mathf.Max(0f, Octave(x, z, 3100f, 6) + 0.35f * Octave(x, z, 900f, 8) - 0.2f);
        float rise = Mathf.Clamp01(d / 400f);
        return 30f + rise * (4f + 22f * hills + 70f * mountains * mountains) + Mathf.Min(d, 600f) * 0.004f;
    }

    private static float Offset(River r, float t)
    {
        float wave = t / r.curveWavelength;
        return (float)(Math.Sin(wave) * Math.Sin(wave * 0.6341199874877930) * Math.Sin(wave * 0.3341200053691864) * r.curveWidth);
    }

    // The cut of one river at (x, z): the bed below 30 inside its width, banks rising 1 in 2 outside it,
    // but for their first 50 m only about 1 in 12 where they lie low (along the streams).
    private static float Cut(River r, float x, float z, bool low = false)
    {
        Vector2 along = r.p1 - r.p0;
        float length = along.magnitude;
        Vector2 dir = along / length, side = new Vector2(-dir.y, dir.x);
        float px = x - r.p0.x, pz = z - r.p0.y;
        float t = px * dir.x + pz * dir.y;
        float lateral = px * side.x + pz * side.y;
        float half = 0.25f * (r.widthMin + r.widthMax);
        float reach = half + 400f + r.curveWidth;
        if (t < -reach || t > length + reach || Math.Abs(lateral) > reach) return float.MaxValue;
        float tc = Mathf.Clamp(t, 0f, length);
        float a = Math.Abs(lateral - Offset(r, tc));
        if (t != tc) a = Mathf.Sqrt(a * a + (t - tc) * (t - tc));
        float depth = Mathf.Clamp(half * 0.16f, 1.2f, 6f);
        if (a < half) return 29.7f - depth * (1f - (a / half) * (a / half));
        return 29.7f + (a - half) * 0.5f - (low ? 0.42f * Mathf.Min(a - half, 50f) : 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float x, float z)
    {
        float h = Natural(x, z);
        foreach (River r in m_rivers) h = Mathf.Min(h, Cut(r, x, z));
        foreach (River r in m_streams) h = Mathf.Min(h, Cut(r, x, z, true));
        return h;
    }

    public float GetHeight(float x, float z, out Color mask)
    {
        float veg = Mathf.Clamp01(0.5f + 0.5f * Octave(x, z, 260f, 10));
        mask = new Color(0f, 0f, 0f, veg);
        return GetHeight(x, z);
    }

    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float low = float.MaxValue, high = float.MinValue;
        Vector3 lowAt = center, highAt = center;
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.PI * 0.2f, r = i % 2 == 0 ? radius : radius * 0.5f;
            float x = center.x + r * Mathf.Cos(a), z = center.z + r * Mathf.Sin(a);
            float h = GetHeight(x, z);
            if (h < low) { low = h; lowAt = new Vector3(x, h, z); }
            if (h > high) { high = h; highAt = new Vector3(x, h, z); }
        }
        delta = high - low;
        slopeDirection = (lowAt - highAt).normalized;
    }

    public static bool IsDeepnorth(float x, float z) { return z > 8000f + 350f * Mathf.Sin(x / 1100f); }
    private static bool IsAshlands(float x, float z) { return z < -6000f - 350f * Mathf.Sin(x / 1300f); }

    // Waves fade out over the 400 m past the Deep North line: 0 south of it, 1 well inside.
    public static float DeepNorthWaveFade(float x, float z)
    {
        return Mathf.Clamp01((z - (8000f + 350f * Mathf.Sin(x / 1100f))) / 400f);
    }

    public static float GetForestFactor(Vector3 pos)
    {
        float a = Mathf.Sin(pos.x * 0.0041f + 1.3f) * Mathf.Sin(pos.z * 0.0037f + 0.4f);
        float b = Mathf.Sin(pos.x * 0.013f + 2.1f) * Mathf.Sin(pos.z * 0.011f + 5.2f);
        return Mathf.Clamp(0.75f + 0.6f * a + 0.25f * b, 0f, 1.6f);
    }

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = Inland(wx, wy);
        if (d < 0f) return Heightmap.Biome.Ocean;
        float h = GetHeight(wx, wy);
        if (waterAlwaysOcean && h < 30f) return Heightmap.Biome.Ocean;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        if (h > 85f) return Heightmap.Biome.Mountain;
        float r = Mathf.Sqrt(wx * wx + wy * wy) + 500f * Octave(wx, wy, 2300f, 12);
        if (r < 1500f) return Heightmap.Biome.Meadows;
        if (r < maxMarshDistance && h < 37f && Octave(wx, wy, 1400f, 14) > 0.1f) return Heightmap.Biome.Swamp;
        if (r < 3200f) return Octave(wx, wy, 1900f, 1) > 0f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (r < 5000f) return Octave(wx, wy, 1600f, 3) > -0.2f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        return Octave(wx, wy, 1500f, 5) > 0f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    public Heightmap.BiomeArea GetBiomeArea(Vector3 point)
    {
        Heightmap.Biome b = GetBiome(point.x, point.z);
        for (int i = 0; i < 4; i++)
        {
            float a = i * Mathf.PI * 0.5f;
            if (GetBiome(point.x + 64f * Mathf.Cos(a), point.z + 64f * Mathf.Sin(a)) != b) return Heightmap.BiomeArea.Edge;
        }
        return Heightmap.BiomeArea.Median;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool includeAlt = false) { return GetBiomeSector(point.x, point.z, includeAlt); }

    public BiomeSector GetBiomeSector(float x, float z, bool includeAlt = false)
    {
        var key = (Mathf.FloorToInt(x / SectorSize), Mathf.FloorToInt(z / SectorSize));
        return m_sectors.TryGetValue(key, out BiomeSector s) ? s : GetBiome(x, z) == Heightmap.Biome.BlackForest ? BiomeSector.EmptyBlackForest : BiomeSector.EmptyMeadows;
    }

    // A handful of rivers from inland down to the coast, each with a stream joining it.
    private void MakeRivers(System.Random rng)
    {
        int count = 6;
        for (int i = 0; i < count; i++)
        {
            float angle = (i + 0.2f + 0.6f * (float)rng.NextDouble()) * 2f * Mathf.PI / count;
            Vector2 out1 = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            float coast = Coast(out1.x, out1.y);
            float start = coast - 1200f - 1500f * (float)rng.NextDouble();
            float w = 30f + 30f * (float)rng.NextDouble();
            var river = new River
            {
                p0 = out1 * start, p1 = out1 * (coast + 200f),
                widthMin = w * 0.8f, widthMax = w * 1.2f,
                curveWidth = 10f + 10f * (float)rng.NextDouble(), curveWavelength = 30f + 20f * (float)rng.NextDouble(),
            };
            river.center = (river.p0 + river.p1) * 0.5f;
            m_rivers.Add(river);
            // The stream joins the river a third of the way down, coming in from the side; as the game
            // lays a stream, its first point is its low end at the join, its last the head inland.
            float t = 0.33f * (river.p1 - river.p0).magnitude;
            Vector2 join = river.p0 + out1 * t + new Vector2(-out1.y, out1.x) * Offset(river, t);
            Vector2 side = new Vector2(-out1.y, out1.x) * (rng.NextDouble() < 0.5 ? -1f : 1f);
            float sw = 8f + 6f * (float)rng.NextDouble();
            var stream = new River
            {
                p0 = join, p1 = join + (side * 0.8f - out1 * 0.6f) * (500f + 300f * (float)rng.NextDouble()),
                widthMin = sw * 0.8f, widthMax = sw * 1.2f, curveWidth = 4f, curveWavelength = 20f,
            };
            stream.center = (stream.p0 + stream.p1) * 0.5f;
            m_streams.Add(stream);
        }
    }

    // A few islands off the coast, each midway between two rivers' mouths, a narrow sound between it and the land.
    private void MakeIslands(System.Random rng)
    {
        for (int i = 0; i + 1 < m_rivers.Count; i += 2)
        {
            Vector2 a = m_rivers[i].p1.normalized + m_rivers[i + 1].p1.normalized;
            float angle = Mathf.Atan2(a.y, a.x);
            float radius = 300f + 300f * (float)rng.NextDouble(), gap = 150f + 150f * (float)rng.NextDouble();
            float far = Coast(Mathf.Cos(angle), Mathf.Sin(angle)) + gap + radius;
            m_islands.Add(new Vector3(far * Mathf.Cos(angle), far * Mathf.Sin(angle), radius));
        }
    }

    // Biome regions on a 512 m grid over the land.
    private void MakeSectors()
    {
        var data = m_world.m_biomeData;
        int n = Mathf.CeilToInt(8000f / SectorSize);
        for (int i = -n; i < n; i++)
            for (int j = -n; j < n; j++)
            {
                float cx = (i + 0.5f) * SectorSize, cz = (j + 0.5f) * SectorSize;
                if (Inland(cx, cz) < 0f) continue;
                Heightmap.Biome b = GetBiome(cx, cz);
                float sum = 0f;
                for (int k = 0; k < 4; k++) sum += GetHeight(cx + (k % 2 - 0.5f) * 200f, cz + (k / 2 - 0.5f) * 200f);
                var s = new BiomeSector(new List<Vector2> { new Vector2(cx, cz) }, b)
                {
                    DistanceFromCenter = Mathf.Sqrt(cx * cx + cz * cz), HeightAvg = sum / 4f,
                };
                m_sectors[(i, j)] = s;
                if (!data.Biomes.TryGetValue(b, out BiomeRegions regions)) data.Biomes[b] = regions = new BiomeRegions();
                regions.Sectors.Add(s);
            }
        foreach (var kv in m_sectors)
        {
            int edges = 0;
            foreach (var (di, dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                if (!m_sectors.TryGetValue((kv.Key.Item1 + di, kv.Key.Item2 + dj), out BiomeSector o) || o.Biome != kv.Value.Biome) edges++;
            kv.Value.EdgeCount = edges;
        }
        foreach (var alt in AltBiomeList.m_altBiomes)
        {
            alt.Sectors.Clear();
            foreach (var s in m_sectors.Values)
                if (alt.Sectors.Count < alt.m_maxAmountSpawned && s.CanAddModifier(alt)) { s.AltBiomes.Add(alt); alt.Sectors.Add(s); }
        }
        data.IsReady = true;
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2s v && Equals(v); }
    public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.Equals(b); }
    public static bool operator !=(Vector2s a, Vector2s b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public static class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public List<float> m_baseHeights = new List<float>();
    }
}

// A zone's terrain: (m_width + 1)² vertices m_scale apart around its position, the generator's
// ground plus the zone's TerrainComp edits.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895,
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    private HeightmapBuilder.HMBuildData m_buildData;
    internal TerrainComp m_terrainComp;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake() { if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static List<Heightmap> GetAllHeightmaps() { return s_heightmaps; }
    /// <summary>
    /// A rebuild is never reported as queued in this stub, unlike the game's heightmap, which can
    /// have a rebuild waiting after its terrain is edited.
    /// </summary>
    public bool HaveQueuedRebuild() { return false; }

    private HeightmapBuilder.HMBuildData Build()
    {
        if (m_buildData != null) return m_buildData;
        var data = new HeightmapBuilder.HMBuildData { m_center = transform.position, m_width = m_width, m_scale = m_scale };
        WorldGenerator wg = WorldGenerator.instance;
        float half = m_width * m_scale * 0.5f;
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
                data.m_baseHeights.Add(wg != null ? wg.GetHeight(data.m_center.x - half + x * m_scale, data.m_center.z - half + y * m_scale) : 0f);
        return m_buildData = data;
    }

    // The height of vertex (x, y), counted from the zone's south-west corner.
    public float GetHeight(int x, int y)
    {
        var data = Build();
        int stride = m_width + 1;
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        float h = data.m_baseHeights[y * stride + x];
        return m_terrainComp != null ? m_terrainComp.Apply(x, y, h) : h;
    }

    internal bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && !hm.m_isDistantLod && hm.IsPointInside(point)) return hm;
        return null;
    }

    /// <summary>
    /// Always returns true in this stub: a point outside the zone is clamped to the nearest edge
    /// cell and gets that edge's height. The game's heightmap returns false for a point off its
    /// grid.
    /// </summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        float fx = (worldPos.x - (c.x - half)) / m_scale, fy = (worldPos.z - (c.z - half)) / m_scale;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
        float a = Mathf.Lerp(GetHeight(x0, y0), GetHeight(x0 + 1, y0), tx);
        float b = Mathf.Lerp(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), tx);
        height = Mathf.Lerp(a, b, ty);
        return true;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        if (hm != null) return hm.GetWorldHeight(worldPos, out height);
        height = 0f;
        return false;
    }

    public Biome GetBiome(Vector3 point)
    {
        // In this stub the biome comes straight from the world generator at the point, or is
        // Meadows when no generator is set. The game's heightmap reads the biomes stored at its
        // own corners.
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.Meadows;
    }
}

// A zone's kept terrain edits: the levelled height of each changed vertex of its heightmap. The
// edits outlive the zone's loading: a zone loaded again takes back what was done to it.
public class TerrainComp : MonoBehaviour
{
    private class Kept { public float[] Delta; public bool[] Modified; public int Operations; }

    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    /// <summary>
    /// In this stub, edits live in a static table keyed by zone for the life of the process. The
    /// game keeps a zone's terrain edits in that zone's networked object data.
    /// </summary>
    private static readonly Dictionary<Vector2s, Kept> s_kept = new Dictionary<Vector2s, Kept>();
    private int m_operations;
    internal Heightmap m_hmap;
    private float[] m_levelDelta;
    private bool[] m_modifiedHeight;
    private Vector2s m_zone;

    private void Awake()
    {
        s_instances.Add(this);
        m_hmap = GetComponent<Heightmap>();
        if (m_hmap != null) m_hmap.m_terrainComp = this;
        m_zone = ZoneSystem.GetZone(transform.position);
        if (s_kept.TryGetValue(m_zone, out Kept kept)) { m_levelDelta = kept.Delta; m_modifiedHeight = kept.Modified; m_operations = kept.Operations; }
    }

    // A new world starts with untouched ground.
    public static void ForgetAll() { s_kept.Clear(); }

    private void OnDestroy() { s_instances.Remove(this); }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp comp in s_instances)
            if (comp != null && comp.m_hmap != null && comp.m_hmap.IsPointInside(pos)) return comp;
        return null;
    }

    internal float Apply(int x, int y, float height)
    {
        int i = y * (m_hmap.m_width + 1) + x;
        return m_modifiedHeight != null && m_modifiedHeight[i] ? height + m_levelDelta[i] : height;
    }

    // A levelling op: every vertex within the radius (a square or a circle) goes to the op's level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        // Only levelling is carried out in this stub. Any other kind of operation, and the
        // m_paintCleared setting, are ignored, unlike the game, whose operations can also raise,
        // smooth and paint the ground.
        if (m_hmap == null || !modifier.m_level) return;
        int stride = m_hmap.m_width + 1;
        if (m_levelDelta == null) { m_levelDelta = new float[stride * stride]; m_modifiedHeight = new bool[stride * stride]; }
        float half = m_hmap.m_width * m_hmap.m_scale * 0.5f;
        Vector3 c = m_hmap.transform.position;
        float level = pos.y + modifier.m_levelOffset;
        float radius = modifier.m_levelRadius;
        for (int y = 0; y < stride; y++)
            for (int x = 0; x < stride; x++)
            {
                float vx = c.x - half + x * m_hmap.m_scale, vz = c.z - half + y * m_hmap.m_scale;
                float dx = Math.Abs(vx - pos.x), dz = Math.Abs(vz - pos.z);
                bool inside = modifier.m_square ? dx <= radius && dz <= radius : dx * dx + dz * dz <= radius * radius;
                if (!inside) continue;
                int i = y * stride + x;
                m_modifiedHeight[i] = false;
                m_levelDelta[i] = level - m_hmap.GetHeight(x, y);
                m_modifiedHeight[i] = true;
            }
        m_operations++;
        s_kept[m_zone] = new Kept { Delta = m_levelDelta, Modified = m_modifiedHeight, Operations = m_operations };
    }
}

// A terrain edit placed in the world: on waking it changes the ground of every zone it touches, then goes.
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public float m_levelOffset;
        public bool m_paintCleared = true;
    }

    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        float r = m_settings.m_levelRadius;
        Vector3 pos = transform.position;
        var done = new HashSet<TerrainComp>();
        foreach (var (dx, dz) in new[] { (0f, 0f), (-r, -r), (r, -r), (-r, r), (r, r) })
        {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(new Vector3(pos.x + dx, 0f, pos.z + dz));
            if (comp != null && done.Add(comp)) comp.DoOperation(pos, m_settings);
        }
    }

    // The edit is kept by the zones' TerrainComps; the op itself goes once it has woken.
    private void Start() { Destroy(gameObject); }

    public float GetRadius() { return m_settings.m_levelRadius; }
}
