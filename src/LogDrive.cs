using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

/// <summary>
/// The log drive: timber floated down a river gets there even where nobody is near to see it float.
///
/// Near a player, a log's own physics carries it (LogDrift, CurrentPush, WaveDrift). Away from every
/// player nothing moves it, so the game hosting the world takes the logs and floating wood it finds in
/// the rivers round the players and steps them down their river's line at the surface's speed. A
/// barrier across the water stops them there: a wall, a dam, or a screen (a piece with gaps, see
/// Screens) whose gaps are narrower than the log is thick. The barriers are read from the server's
/// look at the pieces in the water (Cofferdams' rasters: what floating things meet, and the screens'
/// gaps) and sent to every player with the other records.
/// </summary>
internal static class LogDrive
{
    internal static ConfigEntry<bool> ServerDrive;
    internal static ConfigEntry<bool> Screens;
    internal static ConfigEntry<string> ScreenPieces;
    internal static ConfigEntry<string> WallPieces;
    internal static ConfigEntry<bool> DamApproach;

    /// <summary>A line across the water that floating things meet: its middle, the way it runs,
    /// half its length, the largest gap in it (0 for a wall), and whether it is a dam's wall.</summary>
    internal sealed class Barrier
    {
        public int Id;
        public float X, Z, DX, DZ, Half, Mesh;
        public bool Dam;
    }

    /// <summary>A drifting thing the drive follows.</summary>
    private sealed class Drift
    {
        public ZDOID Id;
        public bool Item;
        public float Thick;
        public int Caught = -1;
        public float Carried;
    }

    private static readonly bool crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");

    /// <summary>Whether the drive runs here: on, and the sea not drawn by NorgerWater.</summary>
    internal static bool Wanted => ServerDrive != null && ServerDrive.Value && !crest;

    // Marks an item the drive carries, so it doesn't despawn on its way (see Despawn).
    internal static readonly int DriveKey = "Dalvavo.drive".GetStableHashCode();

    private const float Step = 1f;          // the drive's beat, realtime seconds
    private const float FindEvery = 5f;     // how often the players' surroundings are looked through
    private const float AskedFor = 600f;    // how long a zone asked for stays looked in on
    private const float Reach = 24f;        // how far off a river's line a thing still floats in it
    private const float Surface = 1.1f;     // the surface runs this much faster than the mean
    private const int NearZones = 2;        // within this many zones of a player, its game carries them
    private const int MostBarriers = 4096;
    private const int MostDrifting = 20000;

    private static readonly Perf.Meter meter = Perf.Run("the log drive (LogDrive.ServerUpdate: finding drifting things, their steps)");

    // The server's own barriers, by id; the ones a client was sent.
    private static readonly Dictionary<int, Barrier> barriers = new Dictionary<int, Barrier>();
    private static readonly Dictionary<int, int> seenAt = new Dictionary<int, int>();
    private static Barrier[] shared = new Barrier[0];
    private static int nextId = 1, look;
    private static bool changed;

    private static readonly Dictionary<ZDOID, Drift> drifting = new Dictionary<ZDOID, Drift>();
    private static readonly Dictionary<long, float> asked = new Dictionary<long, float>();
    private static Dictionary<int, (float Thick, float Length, bool Item)> kinds;
    private static object linesFrom;
    private static float next, nextFind = -1f, last = -1f;
    private static string waiting;
    private static int caughtEver, outToSea;

    internal static void Bind(ConfigFile config)
    {
        ServerDrive = config.Bind("LogDrive", "ServerDrive", true,
            "The game hosting the world carries logs and floating wood down the rivers where no player is near to see them float, " +
            "at the surface's speed, until a wall, a dam or a screen across the river catches them or they reach the sea. Near a player, " +
            "the log's own floating carries it ([Currents] LogDrift). Off = a log nobody is near stays where it was left.");
        Screens = config.Bind("LogDrive", "Screens", true,
            "Pieces with gaps in them (fences, rails, grates) standing in the water are screens: the water runs through them, slowed, " +
            "and they catch logs thicker than their gaps. Off = every piece is a wall or nothing.");
        ScreenPieces = config.Bind("LogDrive", "ScreenPieces", "",
            "Pieces always taken for screens, by prefab name, separated by commas (e.g. wood_fence).");
        WallPieces = config.Bind("LogDrive", "WallPieces", "",
            "Pieces never taken for screens, by prefab name, separated by commas. A name in both lists is a wall.");
        DamApproach = config.Bind("LogDrive", "DamApproach", true,
            "In a dam's pool, and above a wall across the river, floating things keep crawling toward the dam instead of stopping " +
            "where the pool's water stands still, so the logs gather at the dam.");
    }

    internal static void Reset()
    {
        barriers.Clear();
        seenAt.Clear();
        shared = new Barrier[0];
        drifting.Clear();
        asked.Clear();
        kinds = null;
        linesFrom = null;
        next = 0f;
        nextFind = -1f;
        last = -1f;
        waiting = null;
        changed = false;
        look = 0;
        caughtEver = outToSea = 0;
    }

    // ---- The barriers: found by the server's look, shared with the players ----

    /// <summary>
    /// The barriers in one of the server's rasters: the cells where what floating things meet stands
    /// over the water in water deep enough to float in, joined into runs, each run a line through its
    /// cells. A run that matches one already known keeps its id.
    /// </summary>
    internal static void Catch(Cofferdams.Raster g)
    {
        if (g == null || g.Catch == null || g.Usual == null) return;
        int cells = g.W * g.H;
        var wall = new bool[cells];
        for (int at = 0; at < cells; at++)
            wall[at] = g.Catch[at] > g.Usual[at] + 0.1f && g.Ground[at] < g.Usual[at] - 0.2f;
        var seen = new bool[cells];
        var run = new List<int>();
        var stack = new Stack<int>();
        for (int start = 0; start < cells; start++)
        {
            if (!wall[start] || seen[start]) continue;
            run.Clear();
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int at = stack.Pop();
                run.Add(at);
                int i = at % g.W, j = at / g.W;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        int ni = i + di, nj = j + dj;
                        if (ni < 0 || nj < 0 || ni >= g.W || nj >= g.H) continue;
                        int n = nj * g.W + ni;
                        if (wall[n] && !seen[n]) { seen[n] = true; stack.Push(n); }
                    }
            }
            // Under a square metre is a post, not a barrier.
            if (run.Count < 4) continue;
            Found(g, run);
        }
    }

    private static void Found(Cofferdams.Raster g, List<int> run)
    {
        // The line through the run's cells: their middle and the way they spread most.
        double mx = 0, mz = 0;
        foreach (int at in run) { mx += g.X0 + (at % g.W + 0.5f) * 0.5f; mz += g.Z0 + (at / g.W + 0.5f) * 0.5f; }
        mx /= run.Count; mz /= run.Count;
        double sxx = 0, szz = 0, sxz = 0;
        float mesh = 0f;
        foreach (int at in run)
        {
            double x = g.X0 + (at % g.W + 0.5f) * 0.5f - mx, z = g.Z0 + (at / g.W + 0.5f) * 0.5f - mz;
            sxx += x * x; szz += z * z; sxz += x * z;
            if (g.Mesh != null) mesh = Math.Max(mesh, g.Mesh[at]);
        }
        float angle = 0.5f * (float)Math.Atan2(2 * sxz, sxx - szz);
        float dx = Mathf.Cos(angle), dz = Mathf.Sin(angle);
        float half = 0f;
        foreach (int at in run)
        {
            float x = g.X0 + (at % g.W + 0.5f) * 0.5f - (float)mx, z = g.Z0 + (at / g.W + 0.5f) * 0.5f - (float)mz;
            half = Math.Max(half, Math.Abs(x * dx + z * dz));
        }
        half += 0.25f;
        var centre = new Vector3((float)mx, g.Usual[run[0]], (float)mz);
        bool dam = Dams.OnWall(centre, 1f);
        // The same barrier as one already known: its middle within a metre, running the same way.
        Barrier b = barriers.Values.FirstOrDefault(o => Math.Abs(o.X - centre.x) < 1f && Math.Abs(o.Z - centre.z) < 1f && Math.Abs(o.DX * dx + o.DZ * dz) > 0.95f);
        if (b == null)
        {
            if (barriers.Count >= MostBarriers) return;
            b = new Barrier { Id = nextId++ };
            barriers[b.Id] = b;
            changed = true;
        }
        else if (Math.Abs(b.Half - half) > 0.25f || b.Mesh != mesh || b.Dam != dam) changed = true;
        b.X = centre.x; b.Z = centre.z; b.DX = dx; b.DZ = dz; b.Half = half; b.Mesh = mesh; b.Dam = dam;
        seenAt[b.Id] = look;
    }

    /// <summary>
    /// The look over these zones is done: a barrier in them that it didn't find again is gone.
    /// </summary>
    internal static void Looked(HashSet<long> zones)
    {
        foreach (Barrier b in barriers.Values.ToList())
        {
            if (!zones.Contains(ZoneKey(b.X, b.Z)) || (seenAt.TryGetValue(b.Id, out int at) && at == look)) continue;
            barriers.Remove(b.Id);
            seenAt.Remove(b.Id);
            changed = true;
        }
        look++;
    }

    /// <summary>The barriers this game knows: its own on the server, the server's on a client.</summary>
    private static Barrier[] Known()
    {
        return ZNet.instance != null && ZNet.instance.IsServer() ? barriers.Values.OrderBy(b => b.Id).ToArray() : shared;
    }

    internal static void WriteBody(ZPackage body)
    {
        WriteBody(body, barriers.Values.OrderBy(b => b.Id).ToArray());
    }

    /// <summary>
    /// Shape 1: the count, then each barrier's id, middle, way, half length, gap and whether it is a
    /// dam's. ParseBody reads them in the same order.
    /// </summary>
    internal static void WriteBody(ZPackage body, Barrier[] sent)
    {
        body.Write(1);
        body.Write(sent.Length);
        foreach (Barrier b in sent)
        {
            body.Write(b.Id);
            body.Write(b.X);
            body.Write(b.Z);
            body.Write(b.DX);
            body.Write(b.DZ);
            body.Write(b.Half);
            body.Write(b.Mesh);
            body.Write(b.Dam);
        }
    }

    /// <summary>The inline way: the tag, then the body.</summary>
    internal static void Write(ZPackage pkg, Barrier[] sent)
    {
        pkg.Write("logdrive");
        WriteBody(pkg, sent);
    }

    /// <summary>Null when there is no "logdrive" record here or it can't be read.</summary>
    internal static Barrier[] Parse(ZPackage pkg)
    {
        try { if (pkg.GetPos() >= pkg.Size() || pkg.ReadString() != "logdrive") return null; }
        catch (Exception) { return null; }
        return ParseBody(pkg);
    }

    /// <summary>Null for a shape this doesn't know or a body cut short: never a part taken as the whole.</summary>
    internal static Barrier[] ParseBody(ZPackage pkg)
    {
        try
        {
            if (pkg.ReadInt() != 1) return null;
            int count = pkg.ReadInt();
            if (count < 0 || count > MostBarriers) return null;
            var got = new Barrier[count];
            for (int i = 0; i < count; i++)
                got[i] = new Barrier { Id = pkg.ReadInt(), X = pkg.ReadSingle(), Z = pkg.ReadSingle(), DX = pkg.ReadSingle(), DZ = pkg.ReadSingle(), Half = pkg.ReadSingle(), Mesh = pkg.ReadSingle(), Dam = pkg.ReadBool() };
            return got;
        }
        catch (Exception) { return null; }
    }

    /// <summary>A client takes the server's barriers.</summary>
    internal static void Take(Barrier[] got)
    {
        shared = got ?? new Barrier[0];
    }

    /// <summary>
    /// Whether a thing this thick, going from a to b, meets a barrier that holds it, and where it
    /// stops: just short of the barrier on the side it came from.
    /// </summary>
    private static bool Meets(IEnumerable<Barrier> known, Vector2 a, Vector2 b, float thick, out Barrier by, out Vector2 stop)
    {
        by = null;
        stop = b;
        float best = float.PositiveInfinity;
        Vector2 d = b - a;
        foreach (Barrier bar in known)
        {
            if (!bar.Dam && bar.Mesh >= thick) continue;   // through its gaps
            var p = new Vector2(bar.X - bar.DX * bar.Half, bar.Z - bar.DZ * bar.Half);
            var e = new Vector2(bar.DX, bar.DZ) * (2f * bar.Half);
            float den = d.x * e.y - d.y * e.x;
            if (Math.Abs(den) < 1e-6f) continue;            // running along it
            Vector2 w = p - a;
            float t = (w.x * e.y - w.y * e.x) / den;        // along the thing's way
            float u = (w.x * d.y - w.y * d.x) / den;        // along the barrier
            if (t < 0f || t > 1f || u < 0f || u > 1f || t >= best) continue;
            best = t;
            by = bar;
        }
        if (by == null) return false;
        float length = d.magnitude;
        float back = length > 1e-4f ? Math.Min(best * length, 0.5f * thick + 0.3f) : 0f;
        stop = length > 1e-4f ? a + d * best - d / length * back : a;
        return true;
    }

    // ---- The drive: finding drifting things and stepping them ----

    internal static void ServerUpdate(float now)
    {
        if (now < next) return;
        next = now + Step;
        if (!Wanted || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            drifting.Clear();
            last = -1f;
            return;
        }
        using Perf.Timed _ = meter.Time();
        float dt = last < 0f ? Step : Mathf.Clamp(now - last, 0f, 5f);
        last = now;
        if (changed)
        {
            changed = false;
            ConfigSync.Broadcast();
        }
        var net = CurrentField.Lines.For(WorldGenerator.instance);
        if (net == null) { waiting = "the rivers' points (still being worked out)"; return; }
        waiting = null;
        if (net.Source != linesFrom) { drifting.Clear(); linesFrom = net.Source; }
        List<Vector2s> watchers = Watchers();
        if (now >= nextFind)
        {
            nextFind = now + FindEvery;
            Find(net, watchers);
        }
        if (Stage.Frozen) return;                       // the rivers are ice
        Barrier[] known = barriers.Values.ToArray();
        foreach (Drift d in drifting.Values.ToList())
        {
            ZDO z = ZDOMan.instance.GetZDO(d.Id);
            if (z == null || !z.IsValid()) { drifting.Remove(d.Id); continue; }
            Vector3 p = z.GetPosition();
            // Near a player, that player's game floats it.
            if (Near(watchers, p)) continue;
            if (d.Caught >= 0)
            {
                if (barriers.ContainsKey(d.Caught)) continue;
                d.Caught = -1;                          // its barrier is gone: on it goes
            }
            var at = new Vector2(p.x, p.z);
            switch (Walk(net, known, ref at, dt, d.Thick, out int caught, out float level, out float walked))
            {
                case Went.Ashore:
                    drifting.Remove(d.Id);              // no river here any more
                    continue;
                case Went.Sea:
                    outToSea++;
                    drifting.Remove(d.Id);              // the sea's drift takes it from here
                    break;
                case Went.Caught:
                    d.Caught = caught;
                    caughtEver++;
                    break;
            }
            d.Carried += walked;
            // About two-thirds under, as a log floats.
            z.SetPosition(new Vector3(at.x, level - d.Thick / 6f, at.y));
        }
        foreach (long key in asked.Where(k => k.Value < now).Select(k => k.Key).ToList()) asked.Remove(key);
    }

    private enum Went { On, Caught, Sea, Ashore }

    /// <summary>
    /// One step of a thing down its river for dt seconds at the surface's speed, from the line's
    /// stretch nearest it, keeping its place across the stream; it stops at a barrier that holds it
    /// or at the river's mouth.
    /// </summary>
    private static Went Walk(CurrentField.Lines net, Barrier[] known, ref Vector2 at, float dt, float thick, out int caught, out float level, out float walked)
    {
        caught = -1;
        level = 0f;
        walked = 0f;
        int i = net.Segment(at.x, at.y, Reach, out float t);
        if (i < 0) return Went.Ashore;
        int n = net.Next(i);
        level = net.LevelAt(i, t);
        if (n < 0) return net.Seaward(i) ? Went.Sea : Went.On;
        float left = net.Speed(i) * Stage.Factor * Surface * dt;
        var a = new Vector2(net.X(i), net.Z(i));
        var seg = new Vector2(net.X(n), net.Z(n)) - a;
        float length = seg.magnitude;
        Vector2 way = length > 1e-4f ? seg / length : Vector2.up;
        float across = Vector2.Dot(at - a, new Vector2(-way.y, way.x));
        for (int guard = 0; left > 1e-3f && guard < 256; guard++)
        {
            float room = Math.Max(net.HalfWidth(i) - 0.5f * thick - 0.5f, 0f);
            across = Mathf.Clamp(across, -room, room);
            float go = Math.Min(left, (1f - t) * length);
            float t2 = length > 1e-4f ? t + go / length : 1f;
            Vector2 to = a + seg * t2 + new Vector2(-way.y, way.x) * across;
            if (Meets(known, at, to, thick, out Barrier by, out Vector2 stop))
            {
                walked += (stop - at).magnitude;
                at = stop;
                caught = by.Id;
                level = net.LevelAt(i, Mathf.Clamp01(t2));
                return Went.Caught;
            }
            walked += (to - at).magnitude;
            at = to;
            left -= go;
            t = t2;
            level = net.LevelAt(i, Mathf.Clamp01(t));
            if (t < 1f - 1e-4f) break;
            // On to the next stretch down.
            float before = net.Speed(i);
            i = n;
            n = net.Next(i);
            t = 0f;
            // The line's end: the sea, or a closed lake it stays in.
            if (n < 0) { level = net.LevelAt(i, 0f); return net.Seaward(i) ? Went.Sea : Went.On; }
            a = new Vector2(net.X(i), net.Z(i));
            seg = new Vector2(net.X(n), net.Z(n)) - a;
            length = seg.magnitude;
            way = length > 1e-4f ? seg / length : Vector2.up;
            // Slower water further down slows what is left of the step.
            float here = net.Speed(i);
            if (here <= 0.01f) break;                   // still water: a lake or a pool
            left *= Math.Min(1f, here / Math.Max(before, 0.01f));
        }
        return Went.On;
    }

    /// <summary>The zones whose games carry their own floating things: each player's, and the test kit's place.</summary>
    private static List<Vector2s> Watchers()
    {
        var around = new List<Vector3>();
        if (Player.m_localPlayer != null) around.Add(Player.m_localPlayer.transform.position);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady()) around.Add(peer.GetRefPos());
        TestKit.Around(around);
        return around.Select(p => ZoneSystem.GetZone(p)).ToList();
    }

    private static bool Near(List<Vector2s> watchers, Vector3 p)
    {
        Vector2s zone = ZoneSystem.GetZone(p);
        foreach (Vector2s w in watchers)
            if (Math.Abs(w.x - zone.x) <= NearZones && Math.Abs(w.y - zone.y) <= NearZones) return true;
        return false;
    }

    /// <summary>
    /// Takes up the logs and floating wood in the rivers round the players, and in the zones asked
    /// for, that it doesn't follow yet.
    /// </summary>
    private static void Find(CurrentField.Lines net, List<Vector2s> watchers)
    {
        Dictionary<int, (float Thick, float Length, bool Item)> of = Kinds();
        var sectors = new HashSet<Vector2s>(watchers);
        foreach (long key in asked.Keys) sectors.Add(new Vector2s((int)(key >> 32), (int)key));
        var found = new List<ZDO>();
        var visited = new HashSet<ZDOID>();
        foreach (Vector2s sector in sectors)
        {
            found.Clear();
            ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(NearZones + 1, 0, false), found, null);
            foreach (ZDO z in found)
            {
                if (drifting.Count >= MostDrifting) return;
                if (!visited.Add(z.m_uid) || drifting.ContainsKey(z.m_uid) || !of.TryGetValue(z.GetPrefab(), out var kind)) continue;
                Vector3 p = z.GetPosition();
                int i = net.Segment(p.x, p.z, Reach, out float t);
                // In a river's water, floating: within a couple of metres of its level.
                if (i < 0 || Math.Abs(p.y - net.LevelAt(i, t)) > 2f) continue;
                Follow(z, kind);
            }
        }
    }

    private static void Follow(ZDO z, (float Thick, float Length, bool Item) kind)
    {
        drifting[z.m_uid] = new Drift { Id = z.m_uid, Item = kind.Item, Thick = kind.Thick };
        if (kind.Item) z.Set(DriveKey, true);
    }

    /// <summary>The prefabs the drive carries: logs, and items that float; each one's thickness and length.</summary>
    private static Dictionary<int, (float Thick, float Length, bool Item)> Kinds()
    {
        if (kinds != null) return kinds;
        kinds = new Dictionary<int, (float, float, bool)>();
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            if (go == null) continue;
            bool log = go.GetComponent<TreeLog>() != null;
            bool item = go.GetComponent<ItemDrop>() != null && go.GetComponent<Floating>() != null;
            if (!log && !item) continue;
            Measure(go, out float thick, out float length);
            kinds[go.name.GetStableHashCode()] = (thick, length, !log);
        }
        return kinds;
    }

    /// <summary>
    /// A floating thing's size from its solid colliders: its length the longest side of what they
    /// cover, its thickness the shortest (at least 5 cm).
    /// </summary>
    internal static void Measure(GameObject go, out float thick, out float length)
    {
        thick = length = 0f;
        Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
        Transform root = go.transform;
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger) continue;
            Transform t = c.transform;
            Vector3 centre, half;
            switch (c)
            {
                case BoxCollider box:
                    centre = box.center; half = box.size * 0.5f; break;
                case SphereCollider sphere:
                    centre = sphere.center; half = Vector3.one * sphere.radius; break;
                case CapsuleCollider capsule:
                    centre = capsule.center;
                    half = Vector3.one * capsule.radius;
                    half[capsule.direction] = Math.Max(capsule.radius, 0.5f * capsule.height);
                    break;
                case MeshCollider mesh when mesh.sharedMesh != null:
                    centre = mesh.sharedMesh.bounds.center; half = mesh.sharedMesh.bounds.extents; break;
                default:
                    continue;
            }
            // The collider's box in the root's own frame.
            for (int k = 0; k < 8; k++)
            {
                var corner = new Vector3((k & 1) == 0 ? -half.x : half.x, (k & 2) == 0 ? -half.y : half.y, (k & 4) == 0 ? -half.z : half.z);
                Vector3 p = root.InverseTransformPoint(t.TransformPoint(centre + corner));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
        }
        if (lo.x > hi.x) { thick = 0.3f; length = 1f; return; }
        Vector3 size = Vector3.Scale(hi - lo, root.lossyScale);
        float a = Math.Abs(size.x), b = Math.Abs(size.y), c2 = Math.Abs(size.z);
        length = Math.Max(a, Math.Max(b, c2));
        thick = Math.Max(0.05f, Math.Min(a, Math.Min(b, c2)));
    }

    /// <summary>The test kit asks the drive to look in on a zone nobody stands in, as it does where its logs drift.</summary>
    internal static void LabAsk(long zone)
    {
        asked[zone] = Time.realtimeSinceStartup + AskedFor;
    }

    private static long ZoneKey(float x, float z)
    {
        Vector2s zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
        return CurrentField.Key(zone.x, zone.y);
    }

    // ---- Spawning, the walk, the report and the self-test ----

    /// <summary>
    /// n logs (FirTree_log) or pieces of wood (Wood) made in the river by (x, z), side by side
    /// across it and up it, and followed by the drive at once.
    /// </summary>
    internal static string Spawn(float x, float z, int n, bool items)
    {
        string name = items ? "Wood" : "FirTree_log";
        if (ZNetScene.instance == null || ZDOMan.instance == null) return "drivespawn: no world loaded";
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) return "drivespawn: no " + name + " in this game";
        var net = CurrentField.Lines.For(WorldGenerator.instance);
        if (net == null) return "drivespawn: the rivers' points aren't worked out yet";
        int i = net.Segment(x, z, 200f, out float t);
        if (i < 0) return Invariant($"drivespawn: no river within 200 m of ({x:0}, {z:0})");
        int hash = name.GetStableHashCode();
        var kind = Kinds().TryGetValue(hash, out var k) ? k : (Thick: 0.3f, Length: 1f, Item: items);
        ZNetView view = prefab.GetComponent<ZNetView>();
        float spacing = Math.Max(kind.Thick, 0.2f) * 1.5f;
        int made = 0;
        Vector2 first = Vector2.zero;
        for (int cur = i; cur >= 0 && made < n;)
        {
            int down = net.Next(cur);
            var p = new Vector2(net.X(cur), net.Z(cur));
            Vector2 way = down >= 0 ? new Vector2(net.X(down), net.Z(down)) - p : Vector2.up;
            way = way.sqrMagnitude > 1e-4f ? way.normalized : Vector2.up;
            var side = new Vector2(-way.y, way.x);
            int across = Mathf.Clamp(1 + (int)(2f * Math.Max(0f, net.HalfWidth(cur) - 1f) / spacing), 1, 16);
            float level = net.LevelAt(cur, 0f);
            var rotation = Quaternion.LookRotation(new Vector3(way.x, 0f, way.y));
            for (int a = 0; a < across && made < n; a++)
            {
                Vector2 at = p + side * ((a - 0.5f * (across - 1)) * spacing);
                ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(at.x, level - kind.Thick / 6f, at.y), hash);
                if (view != null) { zdo.Persistent = view.m_persistent; zdo.Type = view.m_type; zdo.Distant = view.m_distant; }
                zdo.SetPrefab(hash);
                zdo.SetRotation(rotation);
                if (made == 0) first = at;
                Follow(zdo, kind);
                made++;
            }
            // The next row a log's length and a half up the river.
            for (float walked = 0f; walked < 1.5f * Math.Max(kind.Length, 1f);)
            {
                int up = cur + 1 < net.Count && net.Next(cur + 1) == cur ? cur + 1 : cur > 0 && net.Next(cur - 1) == cur ? cur - 1 : -1;
                if (up < 0) { cur = -1; break; }
                walked += new Vector2(net.X(up) - net.X(cur), net.Z(up) - net.Z(cur)).magnitude;
                cur = up;
            }
        }
        return Invariant($"drivespawn: {made} {name} made in river {net.River(i)} at ({first.x:0}, {first.y:0}) and up it") + (made < n ? Invariant($" (asked for {n}: the river ends upstream)") : "") + (Wanted ? "; the drive follows them" : "; [LogDrive] ServerDrive is off, so they stay where they are when nobody is near");
    }

    /// <summary>
    /// Where a log put in the river at (x, z) would be carried in so many minutes, with the barriers
    /// known now: the way it goes, step by step, as the drive would take it.
    /// </summary>
    internal static string Course(float x, float z, float minutes)
    {
        var net = CurrentField.Lines.For(WorldGenerator.instance);
        if (net == null) return "drivetest: the rivers' points aren't worked out yet";
        var at = new Vector2(x, z);
        int start = net.Segment(x, z, 200f, out _);
        if (start < 0) return Invariant($"drivetest: no river within 200 m of ({x:0}, {z:0})");
        // It starts on the river's line.
        int down = net.Next(start);
        at = new Vector2(net.X(start), net.Z(start));
        Barrier[] known = barriers.Values.ToArray();
        const float thick = 0.6f, dt = 5f;
        var lines = new List<string> { Invariant($"drivetest: a log {thick:0.0} m thick put in river {net.River(start)} at ({at.x:0}, {at.y:0}), carried for {minutes:0} min ({known.Length} barriers known)") };
        float carried = 0f, time = 0f, nextSay = 0f;
        string end = "still drifting";
        for (; time < minutes * 60f; time += dt)
        {
            Went went = Walk(net, known, ref at, dt * (Stage.Frozen ? 0f : 1f), thick, out int caught, out float level, out float walked);
            carried += walked;
            if (time >= nextSay)
            {
                nextSay += 300f;
                lines.Add(Invariant($"  {time / 60f:0} min: ({at.x:0}, {at.y:0}), level {level:0.00}, {carried:0} m carried"));
            }
            if (went == Went.Caught)
            {
                Barrier b = known.First(o => o.Id == caught);
                end = Invariant($"caught at ({at.x:0}, {at.y:0}) by barrier {b.Id}, {(b.Dam ? "a dam" : b.Mesh > 0f ? $"a screen with {b.Mesh:0.00} m gaps" : "a wall")} {2f * b.Half:0.0} m long");
                break;
            }
            if (went == Went.Sea) { end = Invariant($"out to sea at ({at.x:0}, {at.y:0})"); break; }
            if (went == Went.Ashore) { end = Invariant($"ashore at ({at.x:0}, {at.y:0}): no river's line within {Reach:0} m"); break; }
            if (walked < 0.01f && !Stage.Frozen) { end = Invariant($"standing in still water at ({at.x:0}, {at.y:0}) (a lake or a pool)"); break; }
        }
        lines.Add(Invariant($"  after {Math.Min(time, minutes * 60f) / 60f:0.0} min: {end}; {carried:0} m carried, {(time > 0f ? carried / Math.Max(time, dt) : 0f):0.00} m/s on average") + (Stage.Frozen ? " (the rivers are frozen)" : ""));
        return string.Join("\n", lines);
    }

    /// <summary>The log drive round a place: whether it runs, the barriers near, and what drifts.</summary>
    internal static string Describe(Vector3 at)
    {
        var text = new List<string>();
        text.Add(ServerDrive == null || !ServerDrive.Value ? "log drive: off ([LogDrive] ServerDrive)" :
            crest ? "log drive: off (NorgerWater draws the sea)" :
            "log drive: the game hosting the world carries logs down the rivers where nobody is near");
        Barrier[] known = Known();
        var near = known.Select(b => (B: b, D: new Vector2(b.X - at.x, b.Z - at.z).magnitude)).Where(p => p.D <= 200f).OrderBy(p => p.D).ToList();
        text.Add(near.Count == 0 ? Invariant($"  no barriers within 200 m ({known.Length} known)")
            : Invariant($"  {near.Count} barriers within 200 m ({known.Length} known): ") + string.Join("; ", near.Take(4).Select(p =>
                Invariant($"{(p.B.Dam ? "a dam's wall" : p.B.Mesh > 0f ? $"a screen ({p.B.Mesh:0.00} m gaps: catches logs thicker)" : "a wall")} {2f * p.B.Half:0.0} m long, {p.D:0} m off"))));
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            int caught = drifting.Values.Count(d => d.Caught >= 0);
            int close = 0;
            if (ZDOMan.instance != null)
                foreach (Drift d in drifting.Values)
                {
                    ZDO z = ZDOMan.instance.GetZDO(d.Id);
                    if (z != null && new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).magnitude <= 200f) close++;
                }
            text.Add(Invariant($"  following {drifting.Count} floating things ({drifting.Values.Count(d => d.Item)} items), {caught} held at barriers, {close} within 200 m, {drifting.Values.Sum(d => d.Carried):0} m carried by the drive; {caughtEver} caught and {outToSea} out to sea since the world loaded")
                + (waiting != null ? "; waiting for " + waiting : "") + (asked.Count > 0 ? Invariant($"; {asked.Count} zones looked in on for the test kit") : ""));
        }
        return string.Join("\n", text);
    }

    internal static string SelfTest()
    {
        var lines = new List<string> { "drivetest: the log drive's rules" };
        void Check(bool pass, string what) { lines.Add((pass ? "  PASS  " : "  FAIL  ") + what); }
        try
        {
            var sent = new[]
            {
                new Barrier { Id = 1, X = 0f, Z = 10f, DX = 1f, DZ = 0f, Half = 5f, Mesh = 0.2f },
                new Barrier { Id = 2, X = 0f, Z = 20f, DX = 1f, DZ = 0f, Half = 5f, Mesh = 0f, Dam = true },
            };
            var pkg = new ZPackage();
            Write(pkg, sent);
            var back = new ZPackage(pkg.GetArray());
            Barrier[] got = Parse(back);
            Check(got != null && got.Length == 2 && got[0].Mesh == 0.2f && got[1].Dam && got[1].Z == 20f && back.GetPos() == back.Size(),
                "the barriers through their writer and back, to the last byte");
            var cut = new ZPackage(pkg.GetArray().Take(pkg.Size() - 3).ToArray());
            Check(Parse(cut) == null, "a record cut short reads as none, not a part of it");

            bool thin = Meets(sent, new Vector2(1f, 5f), new Vector2(1f, 15f), 0.1f, out Barrier by0, out _);
            bool thick = Meets(sent, new Vector2(1f, 5f), new Vector2(1f, 15f), 0.5f, out Barrier by1, out Vector2 stop);
            Check(!thin && thick && by1.Id == 1 && stop.y < 10f && stop.y > 9f,
                Invariant($"a screen with 0.20 m gaps lets a 0.10 m stick through and holds a 0.50 m log, just short of it (at z {stop.y:0.00})"));
            bool dam = Meets(sent, new Vector2(1f, 15f), new Vector2(1f, 25f), 0.05f, out Barrier by2, out _);
            bool past = Meets(sent, new Vector2(7f, 5f), new Vector2(7f, 25f), 0.5f, out _, out _);
            Check(dam && by2.Id == 2 && !past, "a dam's wall holds whatever floats; past the barriers' ends nothing is held");

            var lab = new GameObject("drivetest log");
            var box = lab.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 0.6f, 4f);
            Measure(lab, out float t, out float l);
            UnityEngine.Object.Destroy(lab);
            Check(Math.Abs(t - 0.6f) < 0.01f && Math.Abs(l - 4f) < 0.01f, Invariant($"a log's colliders give its size: {t:0.00} m thick, {l:0.00} m long"));

            var net = CurrentField.Lines.For(WorldGenerator.instance);
            if (net == null) lines.Add("  SKIP  the walk down a river: the rivers' points aren't worked out yet");
            else
            {
                int from = Enumerable.Range(0, net.Count).FirstOrDefault(k => !net.Skip(k) && !net.Lake(k) && net.Next(k) >= 0 && net.Speed(k) > 0.2f);
                var at = new Vector2(net.X(from), net.Z(from));
                var start = at;
                Went went = Walk(net, new Barrier[0], ref at, 10f, 0.6f, out _, out _, out float walked);
                Check(went != Went.Ashore && walked > 0f && net.Segment(at.x, at.y, Reach, out _) >= 0,
                    Invariant($"a log on river {net.River(from)} at ({start.x:0}, {start.y:0}) carried {walked:0.0} m in 10 s down its line ({net.Speed(from) * Stage.Factor * Surface:0.00} m/s at the surface)"));
                Vector2 mid = Vector2.Lerp(start, at, 0.5f), way = (at - start).normalized;
                var across = new[] { new Barrier { Id = 9, X = mid.x, Z = mid.y, DX = -way.y, DZ = way.x, Half = 3f * net.HalfWidth(from) + 2f, Mesh = 0f } };
                var again = start;
                Went held = walked > 0.5f ? Walk(net, across, ref again, 10f, 0.6f, out int caught, out _, out _) : Went.Caught;
                Check(held == Went.Caught, "a wall across it halfway holds it there");
            }
        }
        catch (Exception e) { Check(false, "couldn't be tried (" + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message + ")"); }
        int failed = lines.Count(s => s.StartsWith("  FAIL"));
        lines.Add(failed == 0 ? "drivetest: all passed" : Invariant($"drivetest: {failed} failed"));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// An item the drive carries doesn't despawn on its way down: the game's timed clean-up passes
    /// over it while its record says so.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
    internal static class Despawn
    {
        private static bool Prefix(ItemDrop __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            return z == null || !z.GetBool(DriveKey);
        }
    }
}
