// Stands in for the game's networking classes: ZPackage, ZDOID, ZDO, ZDOVars, ZDOMan, SimulationDistance, ZRpc, ISocket, ZNetPeer, ZRoutedRpc, ZNet.
// No sockets: a peer's ZRpc is linked to its other end in the same process, and what one end invokes
// is delivered to the handlers registered on the other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(sbyte data) { m_writer.Write(data); }
    public void Write(char data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public ZPackage ReadPackage() { return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32())); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

// A networked object's record: its place, prefab, owner and values kept by key.
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private Vector2s m_sector;
    internal bool m_valid = true;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() { return m_valid; }
    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; }
    public Vector3 GetPosition() { return m_position; }
    public Vector2s GetSector() { return m_sector; }
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector) { Vector2s was = m_sector; m_sector = sector; ZDOMan.instance?.SectorChanged(this, was); }
    }
    internal void InitSector() { m_sector = ZoneSystem.GetZone(m_position); }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    private T Get<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(hash, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }

    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(int hash, Vector3 value) { m_values[hash] = value; }
    public void Set(int hash, Quaternion value) { m_values[hash] = value; }
    public void Set(int hash, byte[] value) { m_values[hash] = value; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
}

public static class ZDOVars
{
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

// Every ZDO of the world, by id and by sector (a zone).
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.InitSector();
        zdo.SetPrefab(prefabHashIn);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[uid] = zdo;
        Sector(zdo.GetSector()).Add(zdo);
        return zdo;
    }

    private List<ZDO> Sector(Vector2s s)
    {
        if (!m_objectsBySector.TryGetValue(s, out List<ZDO> list)) m_objectsBySector[s] = list = new List<ZDO>();
        return list;
    }

    internal void SectorChanged(ZDO zdo, Vector2s was)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(was, out List<ZDO> old)) old.Remove(zdo);
        Sector(zdo.GetSector()).Add(zdo);
    }

    public ZDO GetZDO(ZDOID id)
    {
        return id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list)) list.Remove(zdo);
        zdo.m_valid = false;
    }

    // The ZDOs in the sectors within dist.m_area of sector; with a distant list, those a little further out too.
    public void FindSectorObjects(Vector2s sector, SimulationDistance dist, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = dist.m_area, far = dist.m_area + dist.m_distantArea;
        for (int y = sector.y - far; y <= sector.y + far; y++)
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(x, y), out List<ZDO> list)) continue;
                bool near = Math.Abs(x - sector.x) <= area && Math.Abs(y - sector.y) <= area;
                foreach (ZDO zdo in list)
                {
                    if (near) sectorObjects.Add(zdo);
                    else if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
                }
            }
    }

    internal IEnumerable<ZDO> Objects() { return m_objectsByID.Values; }
}

public interface ISocket
{
    string GetHostName();
    int GetSendQueueSize();
    bool IsConnected();
}

// One end of an in-process connection: a host name and nothing queued.
public class LoopbackSocket : ISocket
{
    private readonly string m_host;
    public LoopbackSocket(string host) { m_host = host; }
    public string GetHostName() { return m_host; }
    public int GetSendQueueSize() { return 0; }
    public bool IsConnected() { return true; }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    internal ZRpc m_remote;

    public ZRpc(ISocket socket) { m_socket = socket; }

    // Two linked ends: what one invokes runs the other's handlers.
    public static void Link(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }

    public ISocket GetSocket() { return m_socket; }

    public void Register(string name, Action<ZRpc> f) { m_functions[name] = (r, a) => f(r); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = (r, a) => f(r, (T)a[0]); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name] = (r, a) => f(r, (T)a[0], (U)a[1]); }
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) { m_functions[name] = (r, a) => f(r, (T)a[0], (U)a[1], (V)a[2]); }
    public void Unregister(string name) { m_functions.Remove(name); }

    public void Invoke(string method, params object[] parameters)
    {
        ZRpc to = m_remote;
        if (to == null || !to.m_functions.TryGetValue(method, out Action<ZRpc, object[]> f)) return;
        // A package arrives as a fresh package over the same bytes, read from the start.
        var copy = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++) copy[i] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        f(to, copy);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }
    public Vector3 GetRefPos() { return m_refPos; }
}

// Routed calls by name: the handlers registered here run for calls meant for this peer or for everybody.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    public const long Everybody = 0L;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]); }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(Everybody, methodName, parameters); }

    // Meant for this peer or everybody: run here. Meant for another peer: that peer's end prints it.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZNetPeer peer = targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID() ? ZNet.instance?.GetPeer(targetPeerID) : null;
        if (peer != null)
        {
            System.Console.WriteLine("[" + peer.m_playerName + "] " + methodName + ": " + string.Join(", ", parameters));
            return;
        }
        // In this stub a call for everybody runs only on this end, unlike the game, which also
        // routes it to the other peers.
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> f)) f(ZDOMan.GetSessionID(), parameters);
    }
}

// The session: server or client as the host set it, the peers, the world's name and the clock.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal static bool m_isServer = true;
    internal static bool m_isDedicated;
    internal static World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    /// <summary>
    /// In this stub the clock starts at a fixed value, unlike the game, which reads the time from
    /// the saved world when it loads it.
    /// </summary>
    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition = Vector3.zero;
    private bool m_saving;
    private float m_saveTimer;
    public float m_autoSaveInterval = 1800f;
    internal bool m_localAdmin;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_saveTimer += Time.unscaledDeltaTime;
        if (m_saveTimer >= m_autoSaveInterval) { m_saveTimer = 0f; Save(false); }
    }

    // The world is saved as the game shuts down.
    private void OnApplicationQuit() { Save(true); }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public int GetNrOfPlayers() { int n = 0; foreach (ZNetPeer p in m_peers) if (p.IsReady()) n++; return n; }
    public string GetWorldName() { return m_world != null ? m_world.m_name : ""; }
    public long GetWorldUID() { return m_world != null ? m_world.m_uid : 0L; }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double time) { m_netTime = time; }
    public float GetWrappedDayTimeSeconds()
    {
        double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
        return (float)(m_netTime % day);
    }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }
    public void AddAdmin(string hostName) { if (!m_adminList.Contains(hostName)) m_adminList.Add(hostName); }
    public bool LocalPlayerIsAdminOrHost() { return m_isServer || m_localAdmin; }
    public bool IsSaving() { return m_saving; }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p;
        return null;
    }

    public ZRpc GetServerRPC() { return GetServerPeer()?.m_rpc; }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    // The game's console line on the other end of rpc.
    public void RemotePrint(ZRpc rpc, string text)
    {
        if (rpc == null) Console.instance?.Print(text);
        else rpc.Invoke("RemotePrint", text);
    }

    // A player joins this server: a linked pair of ends, the server's side registered by
    // OnNewConnection, then the player's PeerInfo. The player's end prints what the server sends it.
    public ZNetPeer Connect(string playerName, Vector3 refPos, long uid)
    {
        var peer = new ZNetPeer(new LoopbackSocket(playerName.ToLowerInvariant() + ".local"), false);
        var client = new ZRpc(new LoopbackSocket("server.local"));
        ZRpc.Link(peer.m_rpc, client);
        client.Register<string>("RemotePrint", (r, text) => System.Console.WriteLine("[" + playerName + "] " + text));
        m_peers.Add(peer);
        OnNewConnection(peer);
        var info = new ZPackage();
        info.Write(uid);
        info.Write(playerName);
        info.Write(refPos);
        info.Write(ZDOID.None);
        client.Invoke("PeerInfo", info);
        return peer;
    }

    // This client's server: the far end answers nothing, and its prints come out here.
    public ZNetPeer ConnectToServer(string host)
    {
        var peer = new ZNetPeer(new LoopbackSocket(host), true) { m_uid = 1L, m_playerName = "server" };
        var server = new ZRpc(new LoopbackSocket("client.local"));
        ZRpc.Link(peer.m_rpc, server);
        peer.m_rpc.Register<string>("RemotePrint", (r, text) => Console.instance?.Print(text));
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<Vector3, bool>("RefPos", (rpc, pos, pub) => { ZNetPeer p = Find(rpc); if (p != null) { p.m_refPos = pos; p.m_publicRefPos = pub; } });
    }

    private ZNetPeer Find(ZRpc rpc)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_rpc == rpc) return p;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = Find(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
    }

    public void Disconnect(ZNetPeer peer) { m_peers.Remove(peer); }

    // Saving: the world's save runs on the server only.
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // Of the three arguments only sync is passed on, and SaveWorld ignores it as well, so
        // saveOtherPlayerProfiles and waitForNextFrame make no difference in this stub.
        if (!m_isServer) return;
        SaveWorld(sync);
    }

    /// <summary>
    /// SaveWorld writes nothing in this stub, unlike the game, which writes the world's files.
    /// m_saving is set and cleared within the same call, so other code never sees IsSaving return
    /// true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorld(bool sync)
    {
        m_saving = true;
        m_saving = false;
    }
}
