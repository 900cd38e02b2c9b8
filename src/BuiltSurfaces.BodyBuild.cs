using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dalvavo;

// The bodies' bookkeeping: their state by water, the shown bodies, the zones' ground, pieces and other mods'
// water read for them, the build off the main thread and its meshes put and swapped in, and the water volumes
// laid under them.
internal static partial class BuiltSurfaces
{
    private static readonly int ReflectId = Shader.PropertyToID("_Reflect");

    /// <summary>Every dam's pond and kept pool judged here, by its water's key. SceneDump reads it by name.</summary>
    private static readonly Dictionary<WaterKey, Pond> pondState = new Dictionary<WaterKey, Pond>();
    /// <summary>The bodies on and shown, swapped whole when one changes.</summary>
    private static BodyOwned[] ponds = new BodyOwned[0];
    private static readonly Dams.Dam[] noDams = new Dams.Dam[0];
    private static readonly KeptPools.Pool[] noPools = new KeptPools.Pool[0];

    /// <summary>Zones whose sheet is to be bent again now a body there has come or gone.</summary>
    private static readonly HashSet<long> bend = new HashSet<long>();
    /// <summary>Zones a lay or a drape wanted to read but were not loaded.</summary>
    private static readonly HashSet<long> unread = new HashSet<long>();
    /// <summary>The tops of what stands at a spot, by centimetre key.</summary>
    private static readonly Dictionary<long, float> solids = new Dictionary<long, float>();
    private static readonly RaycastHit[] crestHits = new RaycastHit[16];
    private static readonly Collider[] hits = new Collider[16];
    private static readonly Collider[] pieceHits = new Collider[512];

    /// <summary>Each zone's ground on its 65 x 65 whole-metre grid, and how often it was read.</summary>
    private sealed class ZoneGround
    {
        public float[] H;
        public int Version;
    }
    private static readonly Dictionary<long, ZoneGround> grounds = new Dictionary<long, ZoneGround>();

    // How the zone's water sheet is dressed, taken by Copy.
    private static string dress = "";
    private static Vector3 normal = Vector3.up;
    private static Vector4 tangent = new Vector4(1f, 0f, 0f, -1f);
    private static float sheetSX = 1f, sheetSZ = 1f;
    private static ShadowCastingMode shadows = ShadowCastingMode.Off;
    private static LightProbeUsage lightProbes = LightProbeUsage.BlendProbes;
    private static ReflectionProbeUsage reflections = ReflectionProbeUsage.BlendProbes;

    // The water volumes laid under the bodies.
    private static int volumeLayer = -2;
    private static readonly HashSet<WaterVolume> mine = new HashSet<WaterVolume>();
    private static readonly Dictionary<int, WaterVolume> volumeOf = new Dictionary<int, WaterVolume>();
    private static readonly Dictionary<long, Want> wants = new Dictionary<long, Want>();
    private static readonly Dictionary<long, ZoneBoxes> zoneBoxes = new Dictionary<long, ZoneBoxes>();
    private static readonly Dictionary<object, Tiled> tilesOf = new Dictionary<object, Tiled>();

    /// <summary>Whether two arrays hold the same: the same array, or both there and equal item by item.</summary>
    private static bool amy<T>(T[] a, T[] b) => a == b || a != null && b != null && a.SequenceEqual(b);

    // =================================================== the bodies

    private static void ClearPonds()
    {
        foreach (Pond p in pondState.Values)
        {
            Let(p);
            DropSpill(p);
        }
        pondState.Clear();
        ponds = new BodyOwned[0];
        grounds.Clear();
        unread.Clear();
    }

    private static void LetPonds()
    {
        foreach (Pond p in pondState.Values)
        {
            Let(p);
            DropSpill(p);
        }
        ponds = new BodyOwned[0];
    }

    /// <summary>The zones a body reaches at the level wet: a dam's pool cells under it and its wall's
    /// box, or a kept pool's cells and brim. Kept while the level stays where it was asked.</summary>
    private static HashSet<long> Region(Pond p, float wet)
    {
        if (p.Region != null && Math.Abs(p.RegionFor - wet) < Calm) return p.Region;
        var region = new HashSet<long>();
        void Box(float x0, float z0, float x1, float z1)
        {
            for (int zx = DamBody.ZoneOf(x0); zx <= DamBody.ZoneOf(x1); zx++)
                for (int zz = DamBody.ZoneOf(z0); zz <= DamBody.ZoneOf(z1); zz++)
                    region.Add(CurrentField.Key(zx, zz));
        }
        if (p.D != null)
        {
            var d = p.D;
            var pool = d.Pool;
            if (pool != null && pool.E != null)
                for (int r = 0; r < pool.H; r++)
                    for (int c = 0; c < pool.W; c++)
                    {
                        byte e = pool.E[r * pool.W + c];
                        if (e == Storage.Never || !(pool.Curve.H0 + e * pool.Curve.Dh < wet)) continue;
                        float x = pool.X0 + c * Storage.Cell, z = pool.Z0 + r * Storage.Cell;
                        // A cell's water reaches its neighbours' edges: a cell's width round it.
                        Box(x - Storage.Cell, z - Storage.Cell, x + 2f * Storage.Cell, z + 2f * Storage.Cell);
                    }
            if (d.Wall != null) Box(d.BX0 - WallBand, d.BZ0 - WallBand, d.BMaxX + WallBand, d.BMaxZ + WallBand);
        }
        else if (p.P != null && p.P.Cells != null)
        {
            var cells = p.P.Cells;
            for (int r = 0; r < cells.H; r++)
                for (int c = 0; c < cells.W; c++)
                {
                    int i = r * cells.W + c;
                    if (!cells.Inside[i] && (p.P.Brim == null || !p.P.Brim[i])) continue;
                    float x = cells.X0 + (c + 0.5f) * CellSize, z = cells.Z0 + (r + 0.5f) * CellSize;
                    Box(x - 2f, z - 2f, x + 2f, z + 2f);
                }
        }
        p.Region = region;
        p.RegionFor = wet;
        return region;
    }

    /// <summary>Reads the ground of every loaded zone of the region not read yet, in the ground budget;
    /// false (and why) while some is still to read. Zones that went away are dropped, to be read again.</summary>
    private static bool Grounds(HashSet<long> region, out string waiting)
    {
        waiting = null;
        var zones = ZoneSystem.instance;
        if (zones == null)
        {
            waiting = "no world";
            return false;
        }
        foreach (long gone in grounds.Keys.Where(k => !Loaded(k)).ToList()) grounds.Remove(gone);
        foreach (long zone in region)
        {
            if (grounds.ContainsKey(zone) || !Loaded(zone)) continue;
            if (groundSpent * Perf.MsPerTick > GroundBudget)
            {
                waiting = "the ground round it still to read";
                return false;
            }
            long t0 = Stopwatch.GetTimestamp();
            int gx = (int)(zone >> 32), gz = (int)zone;
            var h = new float[65 * 65];
            for (int j = 0; j < 65; j++)
                for (int i = 0; i < 65; i++)
                {
                    var at = new Vector3(gx * 64 - 32 + i, 0f, gz * 64 - 32 + j);
                    h[j * 65 + i] = zones.GetGroundHeight(at, out float g) ? g : float.NaN;
                }
            grounds[zone] = new ZoneGround { H = h, Version = ++groundVersions };
            groundSpent += Stopwatch.GetTimestamp() - t0;
        }
        return true;
    }

    /// <summary>The pieces standing in a zone round the level, as boxes, with a checksum of where they are.</summary>
    private static BodyMesh.Stone StoneIn(long zone, float built, out ulong sum)
    {
        if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "Default_small", "static_solid");
        int gx = (int)(zone >> 32), gz = (int)zone;
        var centre = new Vector3(gx * 64f, built - 0.5f * (StoneUnder - High), gz * 64f);
        var half = new Vector3(34f, 0.5f * (StoneUnder + High), 34f);
        int n = Physics.OverlapBoxNonAlloc(centre, half, pieceHits, Quaternion.identity, pieceMask, QueryTriggerInteraction.Ignore);
        var sums = new DamBody.Fnv();
        var boxes = new List<BodyMesh.Stone.Box>();
        for (int i = 0; i < n; i++)
        {
            var c = pieceHits[i];
            if (c == null) continue;
            var b = c.bounds;
            var box = new BodyMesh.Stone.Box
            {
                X = b.center.x, Z = b.center.z, AX = 1f, AZ = 0f,
                HalfLength = b.extents.x, HalfWidth = b.extents.z, Y0 = b.min.y, Y1 = b.max.y
            };
            boxes.Add(box);
            sums.Mix(BodyMesh.Bits(box.X));
            sums.Mix(BodyMesh.Bits(box.Z));
            sums.Mix(BodyMesh.Bits(box.Y0));
            sums.Mix(BodyMesh.Bits(box.Y1));
        }
        sum = sums.Value;
        return boxes.Count > 0 ? new BodyMesh.Stone(boxes) : null;
    }

    /// <summary>Where other mods' water stands over the level in a zone, on the body's whole-metre
    /// lattice; null where there is none.</summary>
    private static bool[] ForeignIn(long zone, float built)
    {
        int gx = (int)(zone >> 32), gz = (int)zone;
        float x0 = gx * 64f - BodyMesh.RoundNear - 4f, z0 = gz * 64f - BodyMesh.RoundNear - 4f;
        float x1 = x0 + BodyMesh.Points, z1 = z0 + BodyMesh.Points;
        var near = new List<WaterVolume>();
        foreach (WaterVolume v in WaterVolume.Instances)
        {
            if (v == null || mine.Contains(v) || TideLevels.IsSheet(v)) continue;
            var c = v.GetComponent<Collider>();
            if (c == null) continue;
            var b = c.bounds;
            if (b.max.x < x0 || b.min.x > x1 || b.max.z < z0 || b.min.z > z1 || b.max.y < built) continue;
            near.Add(v);
        }
        if (near.Count == 0) return null;
        var foreign = new bool[BodyMesh.Points * BodyMesh.Points];
        bool any = false;
        for (int j = 0; j < BodyMesh.Points; j++)
            for (int i = 0; i < BodyMesh.Points; i++)
            {
                var at = new Vector3(x0 + i, built, z0 + j);
                foreach (var v in near)
                {
                    var b = v.GetComponent<Collider>().bounds;
                    if (at.x < b.min.x || at.x > b.max.x || at.z < b.min.z || at.z > b.max.z) continue;
                    if (v.GetWaterSurface(at, 0f) >= built)
                    {
                        foreign[j * BodyMesh.Points + i] = any = true;
                        break;
                    }
                }
            }
        return any ? foreign : null;
    }

    /// <summary>The walls of other dams' ponds that stand above this one's.</summary>
    private static BodyMesh.WallLine[] Uppers(Pond p)
    {
        if (p.D == null || p.Wall == null) return new BodyMesh.WallLine[0];
        var uppers = new List<BodyMesh.WallLine>();
        foreach (Pond o in pondState.Values)
            if (!ReferenceEquals(o, p) && o.D != null && o.Wall != null && DamBody.Upper(o.Wall, p.Wall))
                uppers.Add(o.Wall);
        return uppers.ToArray();
    }

    private static bool SameUppers(BodyMesh.WallLine[] a, BodyMesh.WallLine[] b)
    {
        if (a == null || b == null) return (a == null || a.Length == 0) && (b == null || b.Length == 0);
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>The build, off the main thread: each asked zone's chunk, a dam's from its pool's record
    /// and raster, a kept pool's from its cells.</summary>
    private static Built Work(Ask ask)
    {
        long began = Stopwatch.GetTimestamp();
        var built = new Built { World = ask.World, Level = ask.Built, Line = ask.Line, Uppers = ask.Uppers, All = ask.All };
        float Ground(int x, int z) => DamBody.ZoneGround(ask.Ground, x, z);
        Func<float, float, float> natural = ask.Pool != null
            ? ((x, z) => DamBody.ZoneNode(ask.Natural, x, z))
            : (x, z) => DamBody.PoolNode(ask.PoolNodes, ask.NX0, ask.NZ0, ask.NW, ask.NH, x, z);
        BodyMesh.Record record = ask.Pool == null ? null : new BodyMesh.Record
        {
            X0 = ask.Pool.X0, Z0 = ask.Pool.Z0, W = ask.Pool.W, H = ask.Pool.H, E = ask.Pool.E,
            H0 = ask.Pool.Curve.H0, Dh = ask.Pool.Curve.Dh,
            BX0 = ask.BX0, BZ0 = ask.BZ0, BW = ask.BW, BH = ask.BH, Wall = ask.Wall, Below = ask.Below
        };
        foreach (long zone in ask.Zones)
        {
            int zx = DamBody.X(zone), zz = DamBody.Z(zone);
            DamBody.Chunk chunk;
            if (record != null)
            {
                bool[] foreign = ask.Foreign != null && ask.Foreign.TryGetValue(zone, out var f) ? f : null;
                BodyMesh.Stone stone = ask.Stone != null && ask.Stone.TryGetValue(zone, out var s) ? s : null;
                chunk = DamBody.DamChunk(record, zx, zz, ask.Built, ask.Wet, Ground, natural, foreign, ask.Line, ask.Uppers, stone);
            }
            else
            {
                var cells = ask.Cells;
                chunk = DamBody.PoolChunk(cells.X0, cells.Z0, cells.W, cells.H, cells.Inside, ask.Brim, zx, zz, ask.Built, ask.Wet, Ground, natural);
            }
            built.Zones[zone] = new BuiltZone { Field = chunk.Field, Piece = chunk.Piece, Hash = chunk.Hash, CellsHash = chunk.CellsHash };
        }
        built.Ms = (Stopwatch.GetTimestamp() - began) * Perf.MsPerTick;
        return built;
    }

    /// <summary>A finished build taken in: what it was made from is what the body now stands on.</summary>
    private static void Taken(Pond p, Built done)
    {
        if (done.Natural != null) p.Natural = done.Natural;
        if (done.PoolNodes != null) p.PoolNodes = done.PoolNodes;
        p.WallUsed = done.Line;
        p.UppersUsed = done.Uppers;
    }

    /// <summary>Puts the ready build's meshes on the card, within the put budget; true once all are.</summary>
    private static bool Put(Pond p)
    {
        long began = Stopwatch.GetTimestamp();
        foreach (var kv in p.Ready.Zones.OrderBy(kv => kv.Key))
        {
            var z = kv.Value;
            if (z.Piece == null || z.Mesh != null) continue;
            if ((Stopwatch.GetTimestamp() - began) * Perf.MsPerTick > PutBudget) return false;
            z.Mesh = Upload(z.Piece, "Dalvavo own water " + p.Name + " " + DamBody.X(kv.Key) + "," + DamBody.Z(kv.Key));
            made++;
        }
        return true;
    }

    /// <summary>Swaps the ready build in for the zones it made: the old zones' meshes go, the new ones
    /// are shown at the body's level, and the body answers for its cells from now on.</summary>
    private static bool Swap(Pond p)
    {
        var ready = p.Ready;
        p.Ready = null;
        if (ready.All)
            foreach (long gone in p.Zones.Keys.Where(k => !ready.Zones.ContainsKey(k)).ToList())
            {
                DropZone(p.Zones[gone]);
                p.Zones.Remove(gone);
                Bend9(gone);
            }
        foreach (var kv in ready.Zones)
        {
            if (p.Zones.TryGetValue(kv.Key, out var old)) DropZone(old);
            var z = kv.Value;
            var zone = new PondZone
            {
                Piece = z.Piece, Mesh = z.Mesh, Hash = z.Hash, Waved = DamBody.Waved(z.Piece),
                Cells = new BodyCells { Field = z.Field, Hash = z.CellsHash },
                Stamp = ready.Stamps != null && ready.Stamps.TryGetValue(kv.Key, out var s) ? s : 0
            };
            if (z.Mesh != null)
            {
                zone.Root = new GameObject(z.Mesh.name) { layer = layer };
                zone.Root.transform.position = new Vector3(z.Piece.X0, ready.Level, z.Piece.Z0);
                zone.Root.AddComponent<MeshFilter>().sharedMesh = z.Mesh;
                zone.Renderer = zone.Root.AddComponent<MeshRenderer>();
                zone.Renderer.sharedMaterial = water;
                zone.Renderer.shadowCastingMode = shadows;
                zone.Renderer.receiveShadows = receives;
                zone.Renderer.lightProbeUsage = lightProbes;
                zone.Renderer.reflectionProbeUsage = reflections;
                zone.Root.SetActive(false);
            }
            p.Zones[kv.Key] = zone;
            Bend9(kv.Key);
        }
        p.Built = ready.Level;
        var owned = new BodyOwned { Key = p.Key, Pool = p.P != null, Id = p.D != null ? p.D.Id : p.P.Id, Level = float.IsNaN(p.Level) ? ready.Level : p.Level };
        foreach (var kv in p.Zones) owned.Zones[kv.Key] = kv.Value.Cells;
        p.Owned = owned;
        if (p.Spill != null) p.Spill.Stale = true;
        TideLevels.Refresh();
        return true;
    }

    /// <summary>Keeps the shown zones at the body's level as it moves within what needs no rebuild.</summary>
    private static void Move(Pond p)
    {
        float level = p.Level;
        if (p.Owned == null || float.IsNaN(level)) return;
        p.Owned.Level = level;
        foreach (var z in p.Zones.Values)
        {
            if (z.Root == null || z.Piece == null) continue;
            var at = new Vector3(z.Piece.X0, level, z.Piece.Z0);
            if (z.Root.transform.position != at) z.Root.transform.position = at;
        }
    }

    /// <summary>Shows the body's zones above ground, in the water's look or tinted by zone, and keeps their waves.</summary>
    private static void ShowPond(Pond p, bool overworld)
    {
        if (p.Owned == null) return;
        foreach (var z in p.Zones.Values)
        {
            if (z.Root == null) continue;
            bool show = overworld && water != null;
            if (z.Root.activeSelf != show) z.Root.SetActive(show);
            if (!show) continue;
            shown++;
            var material = tint && tintA != null ? ((z.Piece.ZX + z.Piece.ZZ) & 1) == 0 ? tintA : tintB : water;
            if (z.Renderer.sharedMaterial != material) z.Renderer.sharedMaterial = material;
            Waves(z);
        }
    }

    /// <summary>Each body's line for the console: how it is drawn, why or what it waits for, and a dam's spill.</summary>
    private static void PondState(StringBuilder b, Vector3 at)
    {
        foreach (Pond p in pondState.Values.OrderBy(o => o.Name, StringComparer.Ordinal))
        {
            b.Append("\n  ").Append(p.Name).Append(": ");
            if (p.Why != null) b.Append("on the sheet: ").Append(p.Why);
            else if (p.Owned == null) b.Append("being built (").Append(p.Waiting ?? "worked out").Append(")");
            else b.Append(FormattableString.Invariant($"a body at {p.Built:0.00}, {p.Zones.Count} zones, {p.Over:0.00} m over its river"));
            if (p.Waiting != null && p.Owned != null) b.Append("; waiting for ").Append(p.Waiting);
            if (p.D != null) b.Append(SpillLine(p));
        }
        string here = PondHere(at);
        if (here != null) b.Append("\n  where you stand: ").Append(here);
    }

    // =================================================== the water volumes

    /// <summary>A zone's tiles wanted at a level in this pass, if the zone is loaded near the reference.</summary>
    private static void Add(ZoneSystem system, Vector2s reference, ZoneTiles tiles, float level)
    {
        if (tiles == null || tiles.Mask == 0UL || float.IsNaN(level)) return;
        int zx = (int)(tiles.Zone >> 32), zz = (int)tiles.Zone;
        if (Math.Abs(zx - reference.x) > 3 || Math.Abs(zz - reference.y) > 3 || !system.IsZoneLoaded(new Vector2s(zx, zz))) return;
        if (!wants.TryGetValue(tiles.Zone, out Want w)) wants[tiles.Zone] = w = new Want { Zone = tiles.Zone };
        if (!w.Used)
        {
            w.Used = true;
            w.Mask = 0UL;
            w.Level = float.NegativeInfinity;
            for (int i = 0; i < 64; i++) w.Bottom[i] = float.PositiveInfinity;
        }
        w.Mask |= tiles.Mask;
        w.Level = Math.Max(w.Level, level);
        for (int i = 0; i < 64; i++)
            if ((tiles.Mask & 1UL << i) != 0) w.Bottom[i] = Math.Min(w.Bottom[i], tiles.Bottom[i]);
    }

    /// <summary>Lays a zone's water volume as it is wanted, or keeps the one laid when it already is.</summary>
    private static void Lay(Want w)
    {
        float bottom = float.PositiveInfinity;
        for (int i = 0; i < 64; i++) if ((w.Mask & 1UL << i) != 0) bottom = Math.Min(bottom, w.Bottom[i]);
        if (float.IsInfinity(bottom)) bottom = w.Level - Deep;
        if (zoneBoxes.TryGetValue(w.Zone, out var had) && had.Box != null && had.Mask == w.Mask
            && Math.Abs(had.Level - w.Level) < 0.01f && Math.Abs(had.Bottom - bottom) < 0.01f) return;
        if (had?.Box != null) GiveBack(had.Box);
        int zx = (int)(w.Zone >> 32), zz = (int)w.Zone;
        var box = new GameObject("Dalvavo own water volume " + zx + "," + zz);
        if (volumeLayer >= 0) box.layer = volumeLayer;
        box.transform.position = new Vector3(zx * 64f, 0f, zz * 64f);
        // One trigger box per marked tile, from its bottom to a little over the level.
        for (int i = 0; i < 64; i++)
        {
            if ((w.Mask & 1UL << i) == 0) continue;
            int tx = i % 8, tz = i / 8;
            float lo = float.IsInfinity(w.Bottom[i]) ? bottom : w.Bottom[i];
            var collider = box.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.center = new Vector3(-32f + (tx + 0.5f) * Tile, 0.5f * (lo + w.Level + Lift), -32f + (tz + 0.5f) * Tile);
            collider.size = new Vector3(Tile, w.Level + Lift - lo, Tile);
        }
        var volume = box.AddComponent<WaterVolume>();
        volume.m_useGlobalWind = true;
        mine.Add(volume);
        zoneBoxes[w.Zone] = new ZoneBoxes { Zone = w.Zone, Box = box, Mask = w.Mask, Level = w.Level, Bottom = bottom };
    }

    /// <summary>Takes a laid volume away.</summary>
    private static void GiveBack(GameObject box)
    {
        var volume = box.GetComponent<WaterVolume>();
        if (volume != null) mine.Remove(volume);
        foreach (var c in box.GetComponents<Collider>()) volumeOf.Remove(c.GetInstanceID());
        UnityEngine.Object.Destroy(box);
    }

    private static void DropVolumes()
    {
        foreach (var z in zoneBoxes.Values) if (z.Box != null) GiveBack(z.Box);
        zoneBoxes.Clear();
        wants.Clear();
        tilesOf.Clear();
        mine.Clear();
        volumeOf.Clear();
        boxCount = 0;
        foreignNear = false;
    }

    /// <summary>Marks the tiles a box from (x0, z0) to (x1, z1) touches, each zone's, their bottoms at floor.</summary>
    private static void Mark(Dictionary<long, ZoneTiles> zones, float x0, float z0, float x1, float z1, float floor)
    {
        for (float z = z0; z < z1 + Tile; z += Tile)
            for (float x = x0; x < x1 + Tile; x += Tile)
            {
                float px = Math.Min(x, x1), pz = Math.Min(z, z1);
                int zx = ZoneOf(px), zz = ZoneOf(pz);
                long zone = CurrentField.Key(zx, zz);
                if (!zones.TryGetValue(zone, out ZoneTiles tiles)) zones[zone] = tiles = new ZoneTiles { Zone = zone };
                int tx = Mathf.Clamp((int)Math.Floor((px - (zx * 64f - 32f)) / Tile), 0, 7);
                int tz = Mathf.Clamp((int)Math.Floor((pz - (zz * 64f - 32f)) / Tile), 0, 7);
                int bit = tz * 8 + tx;
                tiles.Bottom[bit] = (tiles.Mask & 1UL << bit) != 0 ? Math.Min(tiles.Bottom[bit], floor) : floor;
                tiles.Mask |= 1UL << bit;
            }
    }

    /// <summary>A body's zone as tiles: those holding any of its drawn water, their bottoms under its
    /// lowest ground there, and how far over the level its surface stands at most.</summary>
    private static ZoneTiles BodyTiles(BodyMesh.Field f)
    {
        var tiles = new ZoneTiles { Zone = CurrentField.Key(f.ZX, f.ZZ) };
        float over = 0f;
        for (int i = 0; i < 64; i++) tiles.Bottom[i] = float.PositiveInfinity;
        for (int j = 0; j < BodyMesh.Side; j++)
            for (int i = 0; i < BodyMesh.Side; i++)
            {
                int k = j * BodyMesh.Side + i;
                if (!(f.D[k] > 0f)) continue;
                float x = f.X0 + (i - BodyMesh.Margin) * BodyMesh.Step, z = f.Z0 + (j - BodyMesh.Margin) * BodyMesh.Step;
                if (ZoneOf(x) != f.ZX || ZoneOf(z) != f.ZZ) continue;
                int tx = Mathf.Clamp((int)Math.Floor((x - (f.ZX * 64f - 32f)) / Tile), 0, 7);
                int tz = Mathf.Clamp((int)Math.Floor((z - (f.ZZ * 64f - 32f)) / Tile), 0, 7);
                int bit = tz * 8 + tx;
                tiles.Mask |= 1UL << bit;
                float g = float.IsNaN(f.G[k]) ? -Deep : f.G[k];
                tiles.Bottom[bit] = Math.Min(tiles.Bottom[bit], g - UnderFloor);
                over = Math.Max(over, f.Y[k]);
            }
        tiles.Over = over;
        return tiles;
    }

    /// <summary>Whether other mods' water stands in any zone a volume is laid in, so a body's felt level asks it too.</summary>
    private static void Foreign()
    {
        foreignNear = false;
        if (zoneBoxes.Count == 0) return;
        foreach (WaterVolume v in WaterVolume.Instances)
        {
            if (v == null || mine.Contains(v) || TideLevels.IsSheet(v)) continue;
            var at = v.transform.position;
            if (zoneBoxes.ContainsKey(CurrentField.Key(ZoneOf(at.x), ZoneOf(at.z))))
            {
                foreignNear = true;
                return;
            }
        }
    }

    /// <summary>The top of the own water volumes at a point, NaN where none is laid over it.</summary>
    internal static float VolumeTop(Vector3 at)
    {
        int zx = ZoneOf(at.x), zz = ZoneOf(at.z);
        if (!zoneBoxes.TryGetValue(CurrentField.Key(zx, zz), out var z) || z.Box == null) return float.NaN;
        int tx = Mathf.Clamp((int)Math.Floor((at.x - (zx * 64f - 32f)) / Tile), 0, 7);
        int tz = Mathf.Clamp((int)Math.Floor((at.z - (zz * 64f - 32f)) / Tile), 0, 7);
        return (z.Mask & 1UL << (tz * 8 + tx)) != 0 ? z.Level + Lift : float.NaN;
    }

    /// <summary>The own water volumes laid near you and what the one where you stand answers.</summary>
    private static string VolumesSaid(Vector3 at)
    {
        var b = new StringBuilder(FormattableString.Invariant($"  own water volumes: {boxCount} zones laid"));
        if (volumeLayer < 0) b.Append(" (no WaterVolume layer: felt only through the zone's sea water)");
        foreach (var z in zoneBoxes.Values.OrderBy(o => o.Zone))
        {
            int zx = (int)(z.Zone >> 32), zz = (int)z.Zone;
            float off = new Vector2(zx * 64f - at.x, zz * 64f - at.z).magnitude;
            if (off > 128f) continue;
            int tiles = 0;
            for (int i = 0; i < 64; i++) if ((z.Mask & 1UL << i) != 0) tiles++;
            b.Append(FormattableString.Invariant($"\n    zone ({zx}, {zz}), {off:0} m off: {tiles} tiles from {z.Bottom:0.00} up to {z.Level:0.00}"));
        }
        float top = VolumeTop(at);
        b.Append(float.IsNaN(top) ? "\n    none where you stand"
            : FormattableString.Invariant($"\n    where you stand: up to {top:0.00}, felt at {(TryLevel(at.x, at.z, out float level) ? level : float.NaN):0.00}"));
        return b.ToString();
    }

    /// <summary>A dam's pond standing high over the sea is laid its volumes: every cell it floods at
    /// its level, and its wall's box, are in a marked tile whose bottom lies under the water.</summary>
    internal static bool HighPondTest(out string said)
    {
        var curve = new StorageCurve { H0 = 60f, Dh = 0.5f };
        var pool = new Storage { Kind = StorageKind.Reservoir, X0 = 100f, Z0 = 100f, W = 6, H = 4, E = new byte[24], Curve = curve };
        for (int i = 0; i < pool.E.Length; i++) pool.E[i] = (byte)(i % 6 == 5 ? Storage.Never : i % 3);
        var dam = new Dams.Dam { Pool = pool, BX0 = 124f, BZ0 = 100f, BW = 8, BH = 32, Wall = new bool[8 * 32] };
        float level = curve.H0 + 1.5f * curve.Dh;
        int band = Mathf.Clamp(Mathf.CeilToInt((level - curve.H0) / curve.Dh), 0, 255);
        var zones = DamTiles(dam, band).ToDictionary(t => t.Zone);
        int cells = 0, missed = 0;
        bool In(float x, float z)
        {
            int zx = ZoneOf(x), zz = ZoneOf(z);
            if (!zones.TryGetValue(CurrentField.Key(zx, zz), out var t)) return false;
            int tx = Mathf.Clamp((int)Math.Floor((x - (zx * 64f - 32f)) / Tile), 0, 7);
            int tz = Mathf.Clamp((int)Math.Floor((z - (zz * 64f - 32f)) / Tile), 0, 7);
            int bit = tz * 8 + tx;
            return (t.Mask & 1UL << bit) != 0 && t.Bottom[bit] < curve.H0;
        }
        for (int r = 0; r < pool.H; r++)
            for (int c = 0; c < pool.W; c++)
            {
                byte e = pool.E[r * pool.W + c];
                if (e == Storage.Never || e > band) continue;
                cells++;
                if (!In(pool.X0 + (c + 0.5f) * Storage.Cell, pool.Z0 + (r + 0.5f) * Storage.Cell)) missed++;
            }
        bool wall = In(dam.BX0 + 2f, dam.BZ0 + 8f);
        bool ok = cells > 0 && missed == 0 && wall;
        said = FormattableString.Invariant($"a pond at {level:0.00}, far over the sea: {cells - missed} of its {cells} flooded cells under its volumes' tiles, its wall {(wall ? "in them" : "left out")}, over {zones.Count} zone(s)");
        return ok;
    }

    /// <summary>A kept pool held over high ground is laid its volumes: every cell inside and on its
    /// brim is in a marked tile under its bed, and it stands high enough over the sea to get them.</summary>
    internal static bool HighPoolTest(float over, out string said)
    {
        var pool = Sample();
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        float level = sea + over;
        float bed = level - 2f;
        var cells = pool.Cells;
        var zones = PoolTiles(cells.X0, cells.Z0, cells.W, cells.H, cells.Inside, pool.Brim, bed).ToDictionary(t => t.Zone);
        int wanted = 0, missed = 0;
        for (int r = 0; r < cells.H; r++)
            for (int c = 0; c < cells.W; c++)
            {
                int i = r * cells.W + c;
                if (!cells.Inside[i] && (pool.Brim == null || !pool.Brim[i])) continue;
                wanted++;
                float x = cells.X0 + (c + 0.5f) * 0.5f, z = cells.Z0 + (r + 0.5f) * 0.5f;
                int zx = ZoneOf(x), zz = ZoneOf(z);
                int tx = Mathf.Clamp((int)Math.Floor((x - (zx * 64f - 32f)) / Tile), 0, 7);
                int tz = Mathf.Clamp((int)Math.Floor((z - (zz * 64f - 32f)) / Tile), 0, 7);
                int bit = tz * 8 + tx;
                if (!zones.TryGetValue(CurrentField.Key(zx, zz), out var t) || (t.Mask & 1UL << bit) == 0 || !(t.Bottom[bit] < bed)) missed++;
            }
        bool laid = level > sea + High;
        bool ok = wanted > 0 && missed == 0 && laid;
        said = FormattableString.Invariant($"a kept pool held {over:0} m over the sea: {wanted - missed} of its {wanted} cells under its volumes' tiles, ") +
               (laid ? "high enough to be laid them" : FormattableString.Invariant($"not high enough to be laid them (over {High:0} m)"));
        return ok;
    }

    // =================================================== facts and patches

    /// <summary>A drape's facts for the scene dump: when and how it was made, and each lip's column with
    /// the ground read off its face, as kept and as read now.</summary>
    internal sealed class DrapeFacts
    {
        public float Made;
        public BodyMesh.Drawn Drawn;
        public int Kept, Clears, Lays, Drapes;
        public readonly List<Column> Columns = new List<Column>();

        internal sealed class Column
        {
            public float At, Top, Floor, Tail, Q;
            public int Run;
            public bool Flat;
            public float[] Cached, Now;
            public string[] Met;
        }
    }

    /// <summary>The own water volumes answer the body's felt level (or the sea sheet's) where the game asks them.</summary>
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    internal static class OwnVolumeSurface
    {
        private static bool Prefix(WaterVolume __instance, Vector3 point, float waveFactor, ref float __result)
        {
            if (!Owns(__instance)) return true;
            __result = Answer(__instance, point, waveFactor);
            return false;
        }
    }

    /// <summary>A piece placed or taken away near a dam's wall has its face found again.</summary>
    [HarmonyPatch]
    internal static class WallPieces
    {
        [HarmonyPatch(typeof(Piece), "Awake"), HarmonyPostfix]
        private static void Placed(Piece __instance)
        {
            if (__instance != null) PieceSeen(__instance.transform.position);
        }

        [HarmonyPatch(typeof(Piece), "OnDestroy"), HarmonyPrefix]
        private static void Removed(Piece __instance)
        {
            if (__instance != null) PieceSeen(__instance.transform.position);
        }
    }
}
