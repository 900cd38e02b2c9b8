// Stands in for the game's zone and scene classes: ZoneSystem (+ ZoneLocation, LocationInstance), ZNetView, ZNetScene, ZSyncTransform, ObjectDB.
// Zones (64 m) load around the reference position as frames run: each gets a Heightmap, a TerrainComp and
// a sea sheet (a WaterVolume and its Water surface); ZNetScene makes an object for every ZDO in a loaded zone and drops the rest.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Zones load each frame around the reference position, and on a server around every ready peer's
/// position too, while zones outside that area are destroyed; locations are placed once in Awake,
/// and only if a WorldGenerator already exists. ZNetScene builds the objects: before instantiating
/// a prefab it puts the ZDO in the static ZNetView.m_initZDO, so the new view's Awake adopts that
/// ZDO instead of creating its own, and then clears it. The views register and unregister
/// themselves in ZNetScene's map of ZDOs to views. ZSyncTransform copies the transform into the
/// ZDO, or back out of it, depending on ownership, and ObjectDB keeps lookups of prefabs by their
/// names' stable hash codes.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public LocationPrefab m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity = 1;
        public bool m_prioritized;
        public bool m_inForest;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minTerrainDelta, m_maxTerrainDelta = 2f;
        public float m_exteriorRadius = 10f;
        public float m_minDistance, m_maxDistance;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public float m_minimumVegetation, m_maximumVegetation = 1f;
    }

    // A location's prefab reference: its name.
    public struct LocationPrefab
    {
        public string Name { get; }
        public LocationPrefab(string name) { Name = name; }
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();

    private void Awake()
    {
        m_instance = this;
        m_locations.Add(new ZoneLocation { m_prefabName = "StartTemple", m_prefab = new LocationPrefab("StartTemple"), m_prioritized = true, m_maxDistance = 1000f, m_minAltitude = 3f, m_maxTerrainDelta = 3f });
        m_locations.Add(new ZoneLocation { m_prefabName = "Eikthyrnir", m_prefab = new LocationPrefab("Eikthyrnir"), m_prioritized = true, m_quantity = 3, m_minDistance = 150f, m_maxDistance = 1000f, m_minAltitude = 1f, m_maxTerrainDelta = 4f, m_exteriorRadius = 20f });
        m_locations.Add(new ZoneLocation { m_prefabName = "GDKing", m_prefab = new LocationPrefab("GDKing"), m_biome = Heightmap.Biome.BlackForest, m_prioritized = true, m_quantity = 4, m_minDistance = 1000f, m_maxDistance = 6000f, m_minAltitude = 1f, m_maxTerrainDelta = 4f, m_exteriorRadius = 20f });
        m_locations.Add(new ZoneLocation { m_prefabName = "Bonemass", m_prefab = new LocationPrefab("Bonemass"), m_biome = Heightmap.Biome.Swamp, m_prioritized = true, m_quantity = 4, m_minDistance = 2000f, m_maxDistance = 8000f, m_minAltitude = -4f, m_maxAltitude = 6f, m_maxTerrainDelta = 4f, m_exteriorRadius = 20f });
        m_locations.Add(new ZoneLocation { m_prefabName = "Dragonqueen", m_prefab = new LocationPrefab("Dragonqueen"), m_biome = Heightmap.Biome.Mountain, m_prioritized = true, m_quantity = 3, m_minDistance = 1000f, m_maxDistance = 8000f, m_minAltitude = 50f, m_maxTerrainDelta = 8f, m_exteriorRadius = 30f });
        m_locations.Add(new ZoneLocation { m_prefabName = "GoblinKing", m_prefab = new LocationPrefab("GoblinKing"), m_biome = Heightmap.Biome.Plains, m_prioritized = true, m_quantity = 4, m_minDistance = 3000f, m_maxDistance = 8000f, m_minAltitude = 1f, m_maxTerrainDelta = 4f, m_exteriorRadius = 30f });
        m_locations.Add(new ZoneLocation { m_prefabName = "Vendor_BlackForest", m_prefab = new LocationPrefab("Vendor_BlackForest"), m_biome = Heightmap.Biome.BlackForest, m_prioritized = true, m_quantity = 10, m_minDistance = 1500f, m_maxDistance = 5000f, m_minAltitude = 2f, m_maxTerrainDelta = 3f, m_exteriorRadius = 12f });
        PlaceLocations();
    }

    // The zones go with the zone system.
    private void OnDestroy()
    {
        foreach (GameObject zone in m_zones.Values) UnityEngine.Object.Destroy(zone);
        m_zones.Clear();
        if (m_instance == this) m_instance = null;
    }

    // Each location goes where its rules first hold, looking outward zone by zone from the centre.
    private void PlaceLocations()
    {
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null) return;
        foreach (ZoneLocation loc in m_locations)
        {
            int placed = 0;
            // The game places locations at seeded random spots across the world over many tries,
            // and also checks the area, forest, vegetation and distance-from-centre settings. This
            // stub walks a fixed ring pattern outward from the origin and tests only distance,
            // biome, altitude and terrain delta, so it ignores m_biomeArea, m_inForest, the forest
            // and vegetation bounds and m_minDistanceFromCenter.
            for (int r = 0; r < 120 && placed < loc.m_quantity; r++)
                for (int k = 0; k < 8 * Math.Max(1, r) && placed < loc.m_quantity; k++)
                {
                    float a = k * Mathf.PI * 2f / (8 * Math.Max(1, r)) + r * 0.37f;
                    var p = new Vector3(Mathf.Cos(a) * r * c_ZoneSize, 0f, Mathf.Sin(a) * r * c_ZoneSize);
                    float dist = new Vector2(p.x, p.z).magnitude;
                    if (dist < loc.m_minDistance || (loc.m_maxDistance > 0f && dist > loc.m_maxDistance)) continue;
                    Vector2s zone = GetZone(p);
                    if (m_locationInstances.ContainsKey(zone) || (wg.GetBiome(p) & loc.m_biome) == 0) continue;
                    p.y = wg.GetHeight(p.x, p.z);
                    float alt = p.y - m_waterLevel;
                    if (alt < loc.m_minAltitude || alt > loc.m_maxAltitude) continue;
                    wg.GetTerrainDelta(p, loc.m_exteriorRadius, out float delta, out _);
                    if (delta < loc.m_minTerrainDelta || delta > loc.m_maxTerrainDelta) continue;
                    m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = p };
                    placed++;
                }
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s id) { return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize); }

    public bool IsZoneLoaded(Vector3 point) { return IsZoneLoaded(GetZone(point)); }
    public bool IsZoneLoaded(Vector2s zoneID) { return m_zones.ContainsKey(zoneID); }

    private void Update()
    {
        Vector3 at = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        UpdateZones(at);
    }

    // Zones within the active area of the reference position (and of each peer's) are loaded; the others are dropped.
    internal void UpdateZones(Vector3 at)
    {
        var wanted = new HashSet<Vector2s>();
        Want(wanted, GetZone(at));
        if (ZNet.instance != null && ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) Want(wanted, GetZone(peer.m_refPos));
        foreach (Vector2s z in wanted) if (!m_zones.ContainsKey(z)) m_zones[z] = MakeZone(z);
        var gone = new List<Vector2s>();
        foreach (var kv in m_zones) if (!wanted.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (Vector2s z in gone) { UnityEngine.Object.Destroy(m_zones[z]); m_zones.Remove(z); }
    }

    private void Want(HashSet<Vector2s> wanted, Vector2s c)
    {
        for (int y = c.y - m_activeArea; y <= c.y + m_activeArea; y++)
            for (int x = c.x - m_activeArea; x <= c.x + m_activeArea; x++) wanted.Add(new Vector2s(x, y));
    }

    private GameObject MakeZone(Vector2s zone)
    {
        // Built asleep and woken whole, so each part wakes with its fields already set, as a prefab's do.
        var root = new GameObject("Zone " + zone.x + "," + zone.y);
        root.SetActive(false);
        root.transform.position = GetZonePos(zone);
        Heightmap hm = root.AddComponent<Heightmap>();
        root.AddComponent<TerrainComp>();
        var water = new GameObject("WaterVolume");
        water.transform.SetParent(root.transform, false);
        water.transform.localPosition = new Vector3(0f, m_waterLevel, 0f);
        water.AddComponent<MeshFilter>().sharedMesh = SheetMesh();
        MeshRenderer surface = water.AddComponent<MeshRenderer>();
        surface.sharedMaterial = new Material(Shader.Find("Custom/Water"));
        WaterVolume volume = water.AddComponent<WaterVolume>();
        volume.m_waterSurface = surface;
        volume.m_heightmap = hm;
        water.AddComponent<Water>();
        root.SetActive(true);
        return root;
    }

    // The sea sheet every zone shares: a flat grid over the zone, 4 m between its points.
    private static Mesh s_sheet;
    private static Mesh SheetMesh()
    {
        if (s_sheet != null) return s_sheet;
        const int n = 16;
        float half = c_ZoneSize / 2f, step = c_ZoneSize / n;
        var points = new Vector3[(n + 1) * (n + 1)];
        for (int y = 0; y <= n; y++)
            for (int x = 0; x <= n; x++) points[y * (n + 1) + x] = new Vector3(-half + x * step, 0f, -half + y * step);
        var triangles = new int[n * n * 6];
        int t = 0;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int a = y * (n + 1) + x;
                triangles[t++] = a; triangles[t++] = a + n + 1; triangles[t++] = a + 1;
                triangles[t++] = a + 1; triangles[t++] = a + n + 1; triangles[t++] = a + n + 2;
            }
        s_sheet = new Mesh { name = "water sheet" };
        s_sheet.vertices = points;
        s_sheet.triangles = triangles;
        return s_sheet;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        return Heightmap.GetHeight(p, out height);
    }

    public float GetGroundHeight(Vector3 p)
    {
        if (GetGroundHeight(p, out float h)) return h;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    // The top of what stands at a point (the ground, or a piece on it), looked for up to heightMargin over the point.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetSolidHeight(p);
        return IsZoneLoaded(p) && height <= p.y + heightMargin;
    }

    /// <summary>
    /// The game finds this height by casting a physics ray down onto solid colliders. This stub
    /// instead takes the ground height and raises it to one metre above the origin of any piece
    /// within one metre sideways, so no other collider is seen.
    /// </summary>
    public float GetSolidHeight(Vector3 p)
    {
        float h = GetGroundHeight(p);
        foreach (Piece piece in Piece.s_allPieces)
        {
            if (piece == null) continue;
            Vector3 q = piece.transform.position;
            if (Mathf.Abs(q.x - p.x) < 1f && Mathf.Abs(q.z - p.z) < 1f) h = Mathf.Max(h, q.y + 1f);
        }
        return h;
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type = ZDO.ObjectType.Default;
    public bool m_syncInitialScale;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public bool HasOwner() { return m_zdo != null && m_zdo.HasOwner(); }
    public void ClaimOwnership() { if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    internal void ResetZDO() { m_zdo = null; }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncBodyVelocity;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // The owner writes its place into the ZDO; others take it from there.
    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            // Here the transform jumps straight to the ZDO's position and rotation. The game's
            // class eases toward them over frames and also syncs rigidbody velocity, which this
            // stub never does even though it keeps m_syncBodyVelocity.
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // Leaving a world takes every networked object of it away with the scene.
    private void OnDestroy() { foreach (ZNetView view in new List<ZNetView>(m_instances.Values)) if (view != null) Destroy(view.gameObject); if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null; }
    public int GetPrefabHash(GameObject go) { return go.name.GetStableHashCode(); }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) { return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null; }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) { return m_instances.ContainsKey(zdo); }

    // The networked object goes, and with it its ZDO when this peer owns it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Update() { CreateDestroyObjects(); }

    // An object for each ZDO of a loaded zone; objects whose ZDO is gone or out of the loaded zones go.
    private void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null || ZoneSystem.instance == null) return;
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.Objects()))
        {
            if (m_instances.ContainsKey(zdo) || !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) continue;
            CreateObject(zdo);
        }
        var gone = new List<ZNetView>();
        foreach (var kv in m_instances)
            if (kv.Value == null || !kv.Key.IsValid() || (!ZoneSystem.instance.IsZoneLoaded(kv.Key.GetSector()) && !IsLocalPlayer(kv.Value))) gone.Add(kv.Value);
        foreach (ZNetView view in gone)
        {
            if (view == null) continue;
            ZDO zdo = view.GetZDO();
            if (zdo != null) m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        var dead = new List<ZDO>();
        foreach (var kv in m_instances) if (kv.Value == null) dead.Add(kv.Key);
        foreach (ZDO zdo in dead) m_instances.Remove(zdo);
    }

    // The local player stays whatever is loaded around it.
    private static bool IsLocalPlayer(ZNetView view) { return Player.m_localPlayer != null && view.gameObject == Player.m_localPlayer.gameObject; }

    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        go.SetActive(true);
        ZNetView.m_initZDO = null;
        return go;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // The lookups by name hash: items, and terrain ops among the scene's prefabs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
        if (ZNetScene.instance == null) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            TerrainOp op = prefab.GetComponent<TerrainOp>();
            if (op != null) m_terrainOpsByHash[prefab.name.GetStableHashCode()] = op;
        }
    }

    public int GetPrefabHash(GameObject prefab) { return prefab.name.GetStableHashCode(); }
    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null; }
}
