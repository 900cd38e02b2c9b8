// Stands in for the game's own start-up (what its menu and loading do): GameStart makes a world to play in.
//
//   GameStart.Setup(seed, server: true, dedicated: false, player: new Vector2(x, z))
//     - what the engine's project settings give: a graphics device (none in batch mode), the layer names,
//       TextMesh Pro's default font;
//     - World from the seed (an empty seed takes World.GenerateSeed(), as a new world does), with what the
//       world menu chose for it (`chosen`, e.g. another mod's generator), then WorldGenerator.Initialize(world), ZDOMan (session id 1 on a server, 2 on a client), ZRoutedRpc;
//     - one root object "_NetworkRoot" with ZNet (server or client, dedicated flag), ZNetScene (the basic
//       prefabs, by name: Player, FirTree_log, Wood, Pickable_*, stone_wall_*, wood_gate, wood_door, Karve
//       (with its hull's water mask), Raft, Fish1..Fish11, rock1), ObjectDB, ZoneSystem, EnvMan, Game, MessageHud, Minimap, AudioMan, and under it the
//       far water plane (a FollowPlayer carrying a Water surface at the water level);
//     - a camera with GameCamera, and with `player` the local Player standing on the ground at (x, z),
//       with the zones around it loaded.
//   GameStart.Terminal() makes the Console (its Awake runs Terminal.InitTerminal); a line then runs with
//   Console.instance.TryRunCommand("dalvavo here"), and replies are printed to standard output.
//   GameStart.Join(name, x, z) connects a player to this server in-process (ZNet.OnNewConnection, PeerInfo).
//   GameStart.Forget() destroys everything made here.
// Frames are run by the host with UnityEngine.Loop.Frame(seconds).
using UnityEngine;

public static class GameStart
{
    public static GameObject Root;
    private static GameObject s_prefabs;

    public static World Setup(string seed, bool server = true, bool dedicated = false, Vector2? player = null, string worldName = "Dalvavo", System.Action<World> chosen = null)
    {
        Engine();
        var world = new World(worldName, seed);
        chosen?.Invoke(world);
        WorldGenerator.Initialize(world);
        TerrainComp.ForgetAll();
        ZNet.m_isServer = server;
        ZNet.m_isDedicated = dedicated;
        ZNet.m_world = world;
        new ZDOMan(server ? 1L : 2L);
        new ZRoutedRpc(server);

        Root = new GameObject("_NetworkRoot");
        Object.DontDestroyOnLoad(Root);
        ZNet net = Root.AddComponent<ZNet>();
        ZNetScene scene = Root.AddComponent<ZNetScene>();
        MakePrefabs(scene);
        Root.AddComponent<ObjectDB>();
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<EnvMan>();
        Game game = Root.AddComponent<Game>();
        game.m_playerPrefab = scene.GetPrefab("Player");
        Root.AddComponent<MessageHud>();
        Root.AddComponent<Minimap>();
        Root.AddComponent<AudioMan>();
        if (!server) net.ConnectToServer("server.local");
        MakeFarPlane();

        var camera = new GameObject("Main Camera");
        camera.transform.SetParent(Root.transform);
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        if (player is Vector2 at) SpawnPlayer(at.x, at.y);
        return world;
    }

    // What the engine and the game's project settings give: a graphics device that runs shaders unless the
    // game runs in batch mode (a dedicated server), the game's named layers, and TextMesh Pro's default font.
    private static void Engine()
    {
        SystemInfo.graphicsDeviceType = Application.isBatchMode ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        foreach (var (layer, name) in new[] { (10, "piece"), (11, "terrain"), (12, "item"), (15, "static_solid"), (16, "piece_nonsolid"), (20, "Default_small"), (21, "WaterVolume") })
            LayerMask.SetLayerName(layer, name);
        if (TMPro.TMP_Settings.defaultFontAsset == null) TMPro.TMP_Settings.defaultFontAsset = new TMPro.TMP_FontAsset { name = "LiberationSans SDF" };
    }

    // The sea beyond the loaded zones: one wide sheet at the water level that keeps over the player.
    private static void MakeFarPlane()
    {
        var plane = new GameObject("WaterPlane");
        plane.transform.SetParent(Root.transform);
        plane.transform.position = new Vector3(0f, ZoneSystem.instance.m_waterLevel, 0f);
        plane.AddComponent<FollowPlayer>();
        var surface = new GameObject("watersurface");
        surface.SetActive(false);
        surface.transform.SetParent(plane.transform, false);
        surface.transform.localScale = new Vector3(4000f, 1f, 4000f);
        var mesh = new Mesh { name = "far plane" };
        mesh.vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        surface.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Water"));
        surface.AddComponent<Water>();
        surface.SetActive(true);
    }

    public static Player SpawnPlayer(float x, float z)
    {
        var at = new Vector3(x, 0f, z);
        ZNet.instance.SetReferencePosition(at);
        ZoneSystem.instance.UpdateZones(at);
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
        go.SetActive(true);
        Player p = go.GetComponent<Player>();
        p.SetPlayerID(ZDOMan.GetSessionID() * 1000 + 1);
        Player.m_localPlayer = p;
        return p;
    }

    public static Console Terminal()
    {
        var go = new GameObject("Console");
        if (Root != null) go.transform.SetParent(Root.transform);
        return go.AddComponent<Console>();
    }

    public static ZNetPeer Join(string name, float x, float z)
    {
        var at = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
        return ZNet.instance.Connect(name, at, ZNet.instance.GetPeers().Count + 100L);
    }

    public static void Forget()
    {
        if (Root != null) Object.Destroy(Root);
        if (s_prefabs != null) Object.Destroy(s_prefabs);
        Root = s_prefabs = null;
        Player.m_localPlayer = null;
        WorldGenerator.Deinitialize();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    // The prefabs are kept under one inactive holder, so none wakes until a copy is made.
    private static void MakePrefabs(ZNetScene scene)
    {
        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        Object.DontDestroyOnLoad(s_prefabs);

        GameObject player = Prefab(scene, "Player", ZDO.ObjectType.Default);
        player.AddComponent<Rigidbody>();
        CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f;
        capsule.height = 1.8f;
        player.AddComponent<Player>();
        player.AddComponent<ZSyncTransform>();

        // A felled log: a body, a capsule 6 m long lying level, and no Floating of its own.
        GameObject log = Prefab(scene, "FirTree_log", ZDO.ObjectType.Default);
        log.AddComponent<Rigidbody>();
        CapsuleCollider trunk = log.AddComponent<CapsuleCollider>();
        trunk.direction = 2;
        trunk.height = 6f;
        trunk.radius = 0.3f;
        log.AddComponent<TreeLog>();
        log.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        log.AddComponent<ImpactEffect>();

        GameObject wood = Prefab(scene, "Wood", ZDO.ObjectType.Default);
        wood.AddComponent<Rigidbody>();
        wood.AddComponent<BoxCollider>();
        wood.AddComponent<Floating>();
        wood.AddComponent<ItemDrop>().m_itemData.m_name = "$item_wood";
        wood.AddComponent<ZSyncTransform>();

        foreach (string name in new[] { "Pickable_Branch", "Pickable_Stone", "Pickable_Flint" })
        {
            GameObject pick = Prefab(scene, name, ZDO.ObjectType.Default);
            pick.AddComponent<Pickable>().m_itemPrefabName = name.Substring("Pickable_".Length);
        }

        // The walls and doors are of their size in the game (a 4x2 wall 4 m long and 2 m high), on the piece layer.
        foreach (var (name, size) in new[] { ("stone_wall_4x2", new Vector3(4f, 2f, 0.5f)), ("stone_wall_2x1", new Vector3(2f, 1f, 0.5f)), ("stone_wall_1x1", new Vector3(1f, 1f, 0.5f)) })
        {
            GameObject wall = Prefab(scene, name, ZDO.ObjectType.Solid);
            Built(wall, size);
            wall.AddComponent<Piece>().m_name = name;
            wall.AddComponent<WearNTear>().m_health = 1500f;
        }

        foreach (var (name, size) in new[] { ("wood_gate", new Vector3(4f, 2f, 0.5f)), ("darkwood_gate", new Vector3(4f, 4f, 0.3f)), ("wood_door", new Vector3(1.2f, 2f, 0.2f)) })
        {
            GameObject door = Prefab(scene, name, ZDO.ObjectType.Default);
            Built(door, size);
            door.AddComponent<Piece>().m_name = name;
            door.AddComponent<WearNTear>().m_health = 400f;
            door.AddComponent<Door>().m_name = name;
        }

        // The boats' hulls: a karve 8 m long, a raft 4 m.
        foreach (var (name, size) in new[] { ("Karve", new Vector3(2.5f, 1f, 8f)), ("Raft", new Vector3(2.5f, 0.5f, 4f)) })
        {
            GameObject ship = Prefab(scene, name, ZDO.ObjectType.Default);
            ship.AddComponent<Rigidbody>();
            ship.AddComponent<BoxCollider>().size = size;
            ship.AddComponent<Ship>();
            ship.AddComponent<Piece>().m_name = name;
            ship.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        }
        // The karve's hull keeps the sea's surface out of it with a mask drawn before the water.
        Transform hull = Part(Part(Part(scene.GetPrefab("Karve").transform, "ship"), "visual_new"), "watermask_waternmask");
        hull.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/WaterMask"));

        // The river and sea fish, one per kind the biomes keep.
        foreach (string name in new[] { "Fish1", "Fish2", "Fish4_cave", "Fish5", "Fish7", "Fish9", "Fish10", "Fish11" })
        {
            GameObject fish = Prefab(scene, name, ZDO.ObjectType.Default);
            fish.AddComponent<Rigidbody>();
            fish.AddComponent<Fish>();
        }

        // Boulders: standing meshes of their own size (the rocks' doorway takes them by name).
        foreach (var (name, size) in new[] { ("BigRock", new Vector3(4f, 3f, 4f)), ("widestone", new Vector3(6f, 1.5f, 3f)) })
        {
            GameObject boulder = Prefab(scene, name, ZDO.ObjectType.Default);
            boulder.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };
        }

        GameObject rock = Prefab(scene, "rock1", ZDO.ObjectType.Default);
        rock.GetComponent<ZNetView>().m_syncInitialScale = true;
        rock.AddComponent<BoxCollider>();
        rock.AddComponent<Destructible>();
    }

    // A built piece: a box of its size about its pivot, on the piece layer, with a snap point at each corner of
    // its face (in the middle of its thickness).
    private static void Built(GameObject piece, Vector3 size)
    {
        piece.layer = LayerMask.NameToLayer("piece");
        piece.AddComponent<BoxCollider>().size = size;
        foreach (var (x, y) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
        {
            Transform snap = Part(piece.transform, "_snappoint");
            snap.localPosition = new Vector3(x * size.x / 2f, y * size.y / 2f, 0f);
            snap.gameObject.tag = "snappoint";
        }
    }

    private static Transform Part(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static GameObject Prefab(ZNetScene scene, string name, ZDO.ObjectType type)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_type = type;
        scene.AddPrefab(go);
        return go;
    }
}
