/*
 * Decides, on the game hosting the world, which stretches of digging near the water get their
 * pools judged, and keeps those verdicts from one look to the next. Look first calls Load, then
 * takes the zones near players. It asks Edits for each zone's dug blocks near the rivers' surface,
 * adds the bounds of known pools in those zones, and merges boxes that lie within 16 m of each
 * other into groups. Each group becomes a window of half-metre cells, and a window is skipped when
 * it is too large, reaches zones nobody has nearby, or still awaits the surface. The rest are
 * keyed by a signature of ground, dams and doors, so an unchanged window reuses its last note
 * instead of calling Lay and Judge again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

/// <summary>
/// The same calm pools, kept in the world's file on the server, do for everyone playing on it: the
/// looking happens here too, only for zones someone has nearby, and no mod of anyone's is needed.
/// </summary>
static partial class KeptPoolsServer
{
    /// <summary>
    /// True only when pools are enabled and crest is false; State's last two branches tell these
    /// two refusals apart.
    /// </summary>
    internal static bool Wanted => KeptPools.Enabled.Value && !crest;
    /// <summary>
    /// One status line; the file name is added only once loadedFor is set, and the balance counts
    /// come from the balanced, unbalanced and worstBalance fields.
    /// </summary>
    internal static string State() =>
        Wanted
            ? Invariant($"pools: the server (this game) keeps {KeptPools.Records.Count} pool{(KeptPools.Records.Count == 1 ? "" : "s")}") +
              (waiting != null ? "; its look waits for " + waiting : "") +
              (loadedFor != null ? "; the world's file: " + FileFor(ZNet.instance.GetWorldName()) : "") +
              (blocked ? " (not written: see the status file)" : "") +
              "; a bay is cut off only within about 8 m of the ground raised to close it" +
              Invariant($"; the volume balance checked {balanced} time{(balanced == 1 ? "" : "s")}, {unbalanced} failed") +
              (unbalanced > 0 ? Invariant($" (worst {worstBalance:0.000} m³: see the status file)") : "")
            : crest
            ? "pools: NorgerWater draws this game's sea, so no pool is kept"
            : "pools: [Pools] Enabled is off, so this game, hosting the world, keeps no pools";

    /// <summary>
    /// Every window and footprint is measured in these half-metre cells, so MaxSide's 256 cells are
    /// the 128 m that the messages report.
    /// </summary>
    const float CellSize = 0.5f;
    internal const int FileShape = 2; // bumped, so a file written while a bay could be mistaken is set aside
    const float Margin = 0.1f; // as KeptPools
    const float Stay = 0.02f;      // as KeptPools
    const float Kept = 0.05f;      // as KeptPools
    const float Dug = 0.05f;       // as KeptPools
    /// <summary>
    /// Padding added on every side of a group's bounds; because both boxes are padded, two boxes
    /// merge when the gap between them is at most 16 m.
    /// </summary>
    const float Pad = 8f;
    const int MaxSide = 256; // ditto
    internal const int TestSide = 44;
    const int MinCells = 16;
    const int MostPath = 4096;
    const float HoldReach = 1.5f; // as KeptPools (look at Gather for why)
    const int Orphaned = 30; // as KeptPools
    const int BrimCells = 6; // ditto
    const int Spare = 7; // ditto
    const float Ahead = 20f; // as KeptPools
    const float Settle = 0.0005f; // as KeptPools' level
    const double SettleFor = 10; // likewise
    const float TailMoved = 0.01f; // ditto
    const float Together = 0.005f; // they call a look the same as the one before at about this
    const float Level = 0.001f; // ditto
    const float Deep = 9.95f; // as KeptPools
    const int CourseSub = 48; // as KeptPools
    const int CourseSteps = 4800; // ditto
    const float Headroom = 2f; // as KeptPools

    /// <summary>
    /// Replaced by the zones passed to each Look.
    /// </summary>
    static System.Collections.Generic.HashSet<long> lastZones;
    static System.Collections.Generic.Dictionary<WaterKey, KeptPools.Pool> before;
    static bool dirty;
    /// <summary>
    /// Each is a once-only flag for a status message; saidBig is set the first time a window is too
    /// large.
    /// </summary>
    static bool saidFull, saidBig, saidSeen;
    static bool ran;
    static bool blocked;
    static WorldGenerator loadedFor;
    static bool loaded;
    /// <summary>
    /// The reason a look is waiting, shown by State; null when nothing waits.
    /// </summary>
    static string waiting;
    static int balanced;
    static int unbalanced;
    static float worstBalance;

    /// <summary>
    /// Notes from the latest Look whose centres lie within 200 m on both x and z of the given spot,
    /// so within a 400 m square, each on its own indented line.
    /// </summary>
    internal static string Looked(UnityEngine.Vector3 at)
    {
        var sb = new StringBuilder();
        foreach (var l in looked.Where(l => Math.Abs(l.x - at.x) < 200 && Math.Abs(l.z - at.z) < 200))
            sb.Append(Invariant($"\n  looked at ({l.x:0}, {l.z:0}): {l.note}"));
        return sb.ToString();
    }

    /// <summary>
    /// Zones are 64 m wide and centred on multiples of 64: 31.9 gives zone 0, 32 gives zone 1, and
    /// -32.1 gives zone -1.
    /// </summary>
    static int ZoneOf(float v) => (int)Math.Floor((v + 32f) / 64f);

    /// <summary>
    /// The whole pass runs inside a try, so any failure leaves the kept records and cache as they
    /// were and only writes a throttled status line.
    /// </summary>
    internal static void Look(HashSet<long> zones, double clock)
    {
        try
        {
            Load();
            looked.Clear();
            ran = true;
            lastZones = zones;
            var sea = ZoneSystem.instance.m_waterLevel;
            var blessed = new List<(float x0, float x1, float z0, float z1)>();
            var dirty = new HashSet<long>();
            foreach (var zone in zones)
                if (!Edits(zone, sea, clock, blessed)) dirty.Add(zone);
            var records = KeptPools.Records;
            // Known pools count only when their midpoint falls in a looked zone, so their bounds
            // join the digging boxes and are judged with them.
            foreach (var p in records)
                if (zones.Contains(CurrentField.Key(ZoneOf(p.MidX), ZoneOf(p.MidZ))))
                    blessed.Add((p.Cells.X0, p.Cells.MaxX, p.Cells.Z0, p.Cells.MaxZ));
            var parent = Enumerable.Range(0, blessed.Count).ToArray();
            // Union-find root with path halving: each step points a node at its grandparent, which
            // keeps the chains short.
            int Root(int n) { while (parent[n] != n) { parent[n] = parent[parent[n]]; n = parent[n]; } return n; }
            // Every pair is compared. For example, a box ending at x 100 and one starting at x 115
            // overlap once padded, because 107 is no more than 108.
            for (var a = 0; a < blessed.Count; a++)
                for (var b = a + 1; b < blessed.Count; b++)
                    if (blessed[a].x0 - Pad <= blessed[b].x1 + Pad && blessed[b].x0 - Pad <= blessed[a].x1 + Pad &&
                        blessed[a].z0 - Pad <= blessed[b].z1 + Pad && blessed[b].z0 - Pad <= blessed[a].z1 + Pad)
                        parent[Root(a)] = Root(b);
            var groups = new Dictionary<int, (float x0, float x1, float z0, float z1)>();
            for (var a = 0; a < blessed.Count; a++)
            {
                var r = Root(a);
                var c = blessed[a];
                // A group's bounds grow to enclose every member box.
                groups[r] = groups.TryGetValue(r, out var g) ? (Math.Min(g.x0, c.x0), Math.Max(g.x1, c.x1), Math.Min(g.z0, c.z0), Math.Max(g.z1, c.z1)) : c;
            }
            waiting = dirty.Count > 0 ? "the rivers' surface round some digging (being worked out)" : null;
            foreach (var g in groups.Values)
            {
                // Whole cells, so neighbouring groups meet on the dot.
                var x0 = (float)Math.Floor((g.x0 - Pad) / CellSize) * CellSize;
                var z0 = (float)Math.Floor((g.z0 - Pad) / CellSize) * CellSize;
                // Widths round up so the window covers the padded bounds. Bounds 100 to 110.3 give
                // x0 = 92, w = ceil(52.6) = 53 cells, and x1 = 118.5.
                var w = (int)Math.Ceiling((g.x1 + Pad - x0) / CellSize);
                var h = (int)Math.Ceiling((g.z1 + Pad - z0) / CellSize);
                var x1 = x0 + w * CellSize;
                var z1 = z0 + h * CellSize;
                var mx = 0.5f * (g.x0 + g.x1);
                var mz = 0.5f * (g.z0 + g.z1);
                // Records lying wholly inside this window; the branches below mark each of them
                // far or judged, or leave them to the judgement.
                var inside = records.Where(r => r.Cells.X0 >= x0 && r.Cells.Z0 >= z0 && r.Cells.MaxX <= x1 && r.Cells.MaxZ <= z1).ToList();
                // An oversized window is never laid out; its pools are marked far, and the status
                // file hears of it only the first time.
                if (w > MaxSide || h > MaxSide)
                {
                    looked.Add((mx, mz, Invariant($"digging near the water over {w * 0.5f:0} x {h * 0.5f:0} m: more than the {MaxSide * 0.5f:0} m looked at in one go, so no pool there is judged (those known go by their rims alone)")));
                    foreach (var r in inside) far.Add(r.Key);
                    if (!saidBig)
                    {
                        saidBig = true;
                        Status.Write(Invariant($"pools: digging near the water round ({mx:0}, {mz:0}) spreads over {w * 0.5f:0} x {h * 0.5f:0} m, more than the {MaxSide * 0.5f:0} m looked at in one go: no pool there is judged (said once)"));
                    }
                    continue;
                }
                var known = true;
                var moving = false;
                // Zones are checked 4 m past the window; the loops stop at the first zone that
                // isn't looked at, since the window is then skipped anyway.
                for (var zx = ZoneOf(x0 - 4); zx <= ZoneOf(x1 + 4) && known; zx++)
                    for (var zz = ZoneOf(z0 - 4); zz <= ZoneOf(z1 + 4) && known; zz++)
                    {
                        var key = CurrentField.Key(zx, zz);
                        known = zones.Contains(key);
                        moving |= dirty.Contains(key);
                    }
                if (!known)
                {
                    looked.Add((mx, mz, "digging near the water reaching past what's looked at round the players: judged when someone comes nearer"));
                    foreach (var r in inside) far.Add(r.Key);
                    continue;
                }
                // The surface is still being worked out in some zone, so the pools are marked
                // judged and nothing is laid out this time.
                if (moving)
                {
                    foreach (var r in inside) judged.Add(r.Key);
                    continue;
                }
                // The cache slot is the 8 m block holding the window's corner, so a window that
                // shifts to another block gets a fresh slot.
                var place = CurrentField.Key((int)Math.Floor(x0 / 8f), (int)Math.Floor(z0 / 8f));
                var ssw = Signature(x0, z0, w, h);
                // Doors are gathered only when some record overlaps the window, and their
                // signature is folded in so that opening or moving a door forces a fresh
                // judgement.
                var ndoors = records.Any(r => r.Cells.MaxX > x0 && r.Cells.X0 < x1 && r.Cells.MaxZ > z0 && r.Cells.Z0 < z1)
                    ? DoorsIn(x0, z0, x1, z1) : null;
                if (ndoors != null) ssw = ssw * 31 + DoorSignature(ndoors);
                // A cached note is reused only when the signature matches and no pool inside is in
                // the Moving phase without Flows.
                if (laid.TryGetValue(place, out var rec) && rec.key == ssw)
                    if (inside.All(r => r.State != KeptPools.Phase.Moving || r.Flows))
                    {
                        looked.Add((mx, mz, rec.note));
                        continue;
                    }
                // Lay returns null if any cell's surface is unknown, which also sets the waiting
                // reason.
                var patch = Lay(x0, z0, w, h, sea, clock);
                if (patch == null)
                {
                    foreach (var r in inside) judged.Add(r.Key);
                    waiting = "the rivers' surface round some digging (being worked out)";
                    continue;
                }
                var judgement = Judge(patch, clock, sea, ndoors);
                // The cache is emptied once it holds more than 256 slots, which keeps its size
                // bounded.
                if (laid.Count > MaxSide) laid.Clear();
                laid[place] = (ssw, judgement);
                looked.Add((mx, mz, judgement));
            }
        }
        catch (Exception e)
        {
            // Failure messages are throttled to at most one per 60 s of real time through
            // failSaid.
            var now = UnityEngine.Time.realtimeSinceStartup;
            if (now - failSaid > 60f)
            {
                failSaid = now;
                Status.Write("pools: the server's look failed (" + e.GetBaseException().Message + "); nothing changed (said at most once a minute)");
            }
        }
    }

    /// <summary>
    /// Mixes the window's corner in half-metre steps and its size with identity hashes of each
    /// zone's current ground array, Cofferdams.LiveStamp and Dams.Live. RuntimeHelpers.GetHashCode
    /// hashes by reference, so a change registers only when a different object is returned.
    /// </summary>
    static int Signature(float x0, float z0, int w, int h)
    {
        var ss = ((((int)Math.Floor(x0 * 2) * 31 + (int)Math.Floor(z0 * 2)) * 31 + w) * 31 + h);
        for (var zx = ZoneOf(x0); zx <= ZoneOf(x0 + w * 0.5f); zx++)
            for (var zz = ZoneOf(z0); zz <= ZoneOf(z0 + h * 0.5f); zz++)
            {
                Cofferdams.ZoneGround(zx, zz, out _, out var mm);
                ss = ss * 31 + RuntimeHelpers.GetHashCode(mm);
            }
        ss = ss * 31 + RuntimeHelpers.GetHashCode(Cofferdams.LiveStamp);
        return ss * 31 + RuntimeHelpers.GetHashCode(Dams.Live);
    }

    // The doors among what lies by this edit, found by their prefabs' pieces (those holding a Door).
    static List<DoorPiece> DoorsIn(float x0, float z0, float x1, float z1)
    {
        // An empty list when the object managers aren't up; the zone range and the position filter
        // both reach 4 m past the window, matching Look's zone check.
        var list = new List<DoorPiece>();
        if (ZDOMan.instance is null || ZNetScene.instance == null) return list;
        for (var zx = ZoneOf(x0 - 4); zx <= ZoneOf(x1 + 4); zx++)
            for (var zz = ZoneOf(z0 - 4); zz <= ZoneOf(z1 + 4); zz++)
            {
                // found is shared across sectors and cleared before each one.
                found.Clear();
                ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zz), new SimulationDistance(0, 0, false), found, null);
                foreach (var zdo in found)
                {
                    var shape = DoorShape(zdo.GetPrefab());
                    if (shape == null) continue;
                    var at = zdo.GetPosition();
                    if (at.x < x0 - 4 || at.x > x1 + 4 || at.z < z0 - 4 || at.z > z1 + 4) continue;
                    list.Add(DoorAt(zdo, at, shape.Value.lo, shape.Value.hi));
                }
            }
        // Sorted by owner, then by piece, so DoorSignature sees doors in the same order on every
        // look.
        list.Sort((a, b) => a.Owner != b.Owner ? a.Owner.CompareTo(b.Owner) : a.Piece.CompareTo(b.Piece));
        return list;
    }

    // A prefab's solid colliders boxed in its own space. Null for a prefab that is not a door.
    static int solidMask;
    /// <summary>
    /// Results are cached per prefab, nulls included. A prefab counts as a door only when it has a
    /// Piece and a Door somewhere among its children, inactive ones included.
    /// </summary>
    static (Vector3 lo, Vector3 hi)? DoorShape(int prefab)
    {
        if (doorShapes.TryGetValue(prefab, out var known)) return known;
        (Vector3 lo, Vector3 hi)? shape = null;
        var go = ZNetScene.instance.GetPrefab(prefab);
        if (go != null && go.GetComponent<Piece>() != null && go.GetComponentInChildren<Door>(true) != null)
        {
            if (solidMask == 0)
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // hi starts at -MaxValue, so the first corner sets both bounds.
            var hi = -lo;
            var worldToLocal = go.transform.worldToLocalMatrix;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                // Only non-trigger colliders on the solid layers shape the box.
                if (c.isTrigger || (solidMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 center, size;
                if (c is BoxCollider box) { center = box.center; size = box.size; }
                else if (c is CapsuleCollider cap)
                {
                    center = cap.center;
                    size = Vector3.one * (2 * cap.radius);
                    // A capsule spans its diameter across and its height along its axis, never
                    // less than the diameter.
                    size[cap.direction] = Math.Max(cap.height, 2 * cap.radius);
                }
                else if (c is SphereCollider sph) { center = sph.center; size = Vector3.one * (2 * sph.radius); }
                else if (c is MeshCollider mesh && mesh.sharedMesh != null)
                { center = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; }
                else continue;
                // Maps the collider's local space into the prefab root's space, so every door of a
                // prefab shares one box.
                var toPrefab = worldToLocal * c.transform.localToWorldMatrix;
                for (var i = 0; i < 8; i++)
                {
                    // The three low bits of i pick each corner's signs; i = 5 (binary 101) gives
                    // +x, -y, +z.
                    var p = toPrefab.MultiplyPoint3x4(center + 0.5f * new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
            }
            // lo.x stays above hi.x only when no collider qualified, and the shape then stays
            // null.
            if (lo.x <= hi.x) shape = (lo, hi);
        }
        doorShapes[prefab] = shape;
        return shape;
    }

    // A door as a wall across the ground: its longer level axis, its thickness, the height it spans,
    // and how far it is raised or opened.
    static DoorPiece DoorAt(ZDO zdo, Vector3 at, Vector3 min, Vector3 max)
    {
        // World transform from the object's position, rotation and stored scale, which defaults to
        // one.
        var world = Matrix4x4.TRS(at, zdo.GetRotation(), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one));
        var center = world.MultiplyPoint3x4(0.5f * (min + max));
        var half1 = 0.5f * (max - min);
        var e1 = world.MultiplyVector(new Vector3(half1.x, 0, 0));
        var e2 = world.MultiplyVector(new Vector3(0, half1.y, 0));
        var e3 = world.MultiplyVector(new Vector3(0, 0, half1.z));
        // Sum of the vertical parts of the half extents, which is half the height of the box's
        // world bounds; Foot and Top sit that far below and above the centre.
        var tilt = Math.Abs(e1.y) + Math.Abs(e2.y) + Math.Abs(e3.y);
        var a = new Vector2(e1.x, e1.z);
        var b = new Vector2(e3.x, e3.z);
        // The longer horizontal half extent gives the wall's direction and half-length; the
        // shorter one, plus the horizontal lean of the vertical axis, gives its half-thickness.
        var along = a.magnitude >= b.magnitude ? a : b;
        var across = a.magnitude >= b.magnitude ? b : a;
        // A near-zero direction falls back to the x axis so the projections in Footprint stay
        // finite.
        var ax = along.sqrMagnitude > 1e-8f ? along.normalized : Vector2.right;
        var raised = zdo.GetFloat(Cofferdams.GateSetting, -1);
        // A stored gate setting, when present, is clamped to 0..1 and rounded to twentieths, so
        // 0.37 becomes round(7.4) / 20 = 0.35; otherwise a nonzero door state reads as fully open.
        var opening = raised >= 0 ? Mathf.Round(Mathf.Clamp01(raised) * Ahead) / Ahead
            : zdo.GetInt(ZDOVars.s_state, 0) != 0 ? 1f : 0f;
        return new DoorPiece
        {
            Owner = zdo.m_uid.UserID, Piece = zdo.m_uid.ID,
            X = center.x, Z = center.z, AX = ax.x, AZ = ax.y,
            Long = along.magnitude, Short = across.magnitude + new Vector2(e2.x, e2.z).magnitude,
            Foot = center.y - tilt, Top = center.y + tilt, Width = 2 * along.magnitude, Opening = opening,
        };
    }

    /// <summary>
    /// Folds in each door's owner, piece, opening in twentieths, top in centimetres and position in
    /// quarter metres, so smaller shifts keep the same signature.
    /// </summary>
    static int DoorSignature(List<DoorPiece> doors)
    {
        var s = doors.Count;
        foreach (var d in doors)
            s = (((s * 31 + d.Owner.GetHashCode()) * 31 + (int)d.Piece) * 31 + Mathf.RoundToInt(d.Opening * Ahead)) * 31
                + Mathf.RoundToInt(d.Top * 100) * 7 + Mathf.RoundToInt(d.X * 4) + Mathf.RoundToInt(d.Z * 4) * 131;
        return s;
    }

    /// <summary>
    /// Cells whose centres lie in the door's rectangle, widened by 0.25 m each way. A door along x
    /// with Long 1 and Short 0.1 takes cells within 1.25 m along and 0.35 m across.
    /// </summary>
    internal static List<int> Footprint(Patch g, DoorPiece d)
    {
        var cells = new List<int>();
        var r1 = d.Long + 0.25f;
        var across = d.Short + 0.25f;
        var reach = Math.Max(r1, across);
        // The scan covers a square as wide as the larger half-size, clamped to the patch, before
        // the oriented test below.
        var x0 = Math.Max(0, (int)Math.Floor((d.X - reach - g.X0) / CellSize));
        var x1 = Math.Min(g.W - 1, (int)Math.Floor((d.X + reach - g.X0) / CellSize));
        var z0 = Math.Max(0, (int)Math.Floor((d.Z - reach - g.Z0) / CellSize));
        var z1 = Math.Min(g.H - 1, (int)Math.Floor((d.Z + reach - g.Z0) / CellSize));
        for (int j = z0; j <= z1; j++)
            for (int i = x0; i <= x1; i++)
            {
                var c = j * g.W + i;
                var dx = g.X(c) - d.X;
                var dz = g.Z(c) - d.Z;
                // The first term is the offset along the door's axis and the second is the offset
                // perpendicular to it.
                if (Math.Abs(dx * d.AX + dz * d.AZ) <= r1 && Math.Abs(dz * d.AX - dx * d.AZ) <= across) cells.Add(c);
            }
        return cells;
    }

    internal static List<Doorway> Doors(Patch g, List<KeptPools.Pool> among, List<DoorPiece> doors)
    {
        var list = new List<Doorway>();
        // No door list means no doorways.
        if (doors == null) return list;
        foreach (var d in doors)
        {
            // Only doors beside one of the pools among.
            if (!among.Any(r => d.X > r.Cells.X0 - 2 && d.X < r.Cells.MaxX + 2 && d.Z > r.Cells.Z0 - 2 && d.Z < r.Cells.MaxZ + 2)) continue;
            var cells = Footprint(g, d);
            if (cells.Count == 0) continue;
            var lowest = cells.Min(c => g.Ground[c]);
            // A door counts only if its foot comes within 0.5 m of the lowest ground under it and
            // its top rises at least Margin above that ground.
            if (d.Foot > lowest + 0.5f || d.Top < lowest + Margin) continue;
            // Raises the patch's own ground to the door's top under its footprint, so the door
            // acts as a wall. Sill keeps the lowest ground from before this, but a later door
            // overlapping the footprint sees the raised ground.
            foreach (var c in cells) g.Ground[c] = Math.Max(g.Ground[c], d.Top);
            list.Add(new Doorway { Door = d, Cells = cells, Sill = lowest });
        }
        return list;
    }

    // The 8 m blocks of a zone whose digging reaches down near the rivers' surface, each connected run
    // of them added to items by its bounds; false while that surface is not yet known there.
    static bool Edits(long zone, float sea, double clock, List<(float x0, float x1, float z0, float z1)> items)
    {
        // The zone key holds x in its high 32 bits and z in its low 32 bits; the cast through uint
        // keeps negative z intact.
        var zx = (int)(zone >> 32);
        var zz = (int)(uint)zone;
        if (!Cofferdams.TerrainRecord(zx, zz)) return true;
        Cofferdams.ZoneGround(zx, zz, out var plain, out var current);
        // The same array for plain and current ground means the zone is undug.
        if (plain == current) return true;
        // The list of changed samples is rebuilt only when the current ground array is a different
        // object; the cache is emptied past 400 zones.
        if (!dug.TryGetValue(zone, out var known) || known.first != current)
        {
            var changed = new List<int>();
            for (var c = 0; c < current.Length; c++)
                if (Math.Abs(current[c] - plain[c]) >= 0.05f) changed.Add(c);
            if (dug.Count > 400) dug.Clear();
            known = (current, changed.ToArray());
            dug[zone] = known;
        }
        if (known.done.Length == 0) return true;
        var near = new bool[64];
        var brim = new float[64];
        for (var b = 0; b < 64; b++) brim[b] = float.NaN;
        // The zone's corner is 32 m from its centre, matching ZoneOf.
        var x0 = zx * 64f - 32f;
        var z0 = zz * 64f - 32f;
        var dams = DamsServer.Wanted;
        var held = float.NegativeInfinity;
        // With dams on, held becomes the highest level of any live dam that lists this zone or a
        // neighbour as lying lower than its level.
        if (dams)
            foreach (var d in Dams.Live)
                for (var dz = -1; dz <= 1 && d.ZoneLow != null && !float.IsNaN(d.Level); dz++)
                    for (var dx = -1; dx <= 1; dx++)
                        if (d.ZoneLow.TryGetValue(CurrentField.Key(zx + dx, zz + dz), out var low) && low < d.Level)
                            held = Math.Max(held, d.Level);
        foreach (var c in known.done)
        {
            // Samples run 65 per row and blocks are 8 samples wide, so the last column and row
            // join block 7. Sample 4 * 65 + 64 lands in block 7.
            var b = Math.Min(c % 65 / 8, 7) + 8 * Math.Min(c / 65 / 8, 7);
            if (near[b]) continue;
            if (float.IsNaN(brim[b]))
            {
                var x = x0 + b % 8 * 8f + 4f;
                var z = z0 + b / 8 * 8f + 4f;
                // The brim is worked out lazily at the block's centre, once per block. An unknown
                // rise returns false before any box is added for this zone.
                var rise = Cofferdams.DrawnRise(x, z, clock);
                if (float.IsNaN(rise)) return false;
                // Brim is the higher of the local water, dam rise and tide allowance and any held
                // dam level, plus Margin and another 0.25 m.
                brim[b] = Math.Max(sea + rise + (dams ? DamsServer.UpAt(x, z, sea + rise) : 0) + Cofferdams.TideAllowance(x, z), held) + Margin + 0.25f;
            }
            // A block is near when, at any dug sample, the lower of the plain and current heights
            // falls under its brim.
            if (Math.Min(current[c], plain[c]) < brim[b]) near[b] = true;
        }
        var seen = new bool[64];
        var queue = new Queue<int>();
        // A breadth-first walk over four-neighbour near blocks gives each connected run's bounds
        // in block units.
        for (var b = 0; b < 64; b++)
        {
            if (!near[b] || seen[b]) continue;
            int lx = 7, hx = 0, lz = 7, hz = 0;
            seen[b] = true;
            queue.Enqueue(b);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                var bx = n % 8;
                var bz = n / 8;
                lx = Math.Min(lx, bx);
                hx = Math.Max(hx, bx);
                lz = Math.Min(lz, bz);
                hz = Math.Max(hz, bz);
                for (var k = 0; k < 4; k++)
                {
                    var nx = bx + (k == 0 ? -1 : k == 1 ? 1 : 0);
                    var nz = bz + (k == 2 ? -1 : k == 3 ? 1 : 0);
                    if (nx >= 0 && nz >= 0 && nx <= 7 && nz <= 7 && !seen[nz * 8 + nx] && near[nz * 8 + nx])
                    {
                        seen[nz * 8 + nx] = true;
                        queue.Enqueue(nz * 8 + nx);
                    }
                }
            }
            // Converts to metres: near blocks 9 and 10 (row 1, columns 1 and 2) give x0 + 8 to x0
            // + 24 and z0 + 8 to z0 + 16.
            items.Add((x0 + lx * 8f, x0 + (hx + 1) * 8f, z0 + lz * 8f, z0 + (hz + 1) * 8f));
        }
        return true;
    }

    // The ground, the rivers' surface, the water held outside and the tide's allowance over a window
    // of cells; null while the surface is not known at every one of them.
    static Patch Lay(float x0, float z0, int w, int h, float sea, double clock)
    {
        var g = Patch.Of(x0, z0, w, h);
        var dams = DamsServer.Wanted;
        var whole = true;
        for (var c = 0; c < w * h; c++)
        {
            var x = g.X(c);
            var z = g.Z(c);
            var rise = Cofferdams.DrawnRise(x, z, clock);
            // An unknown cell is skipped but the scan goes on, and the whole patch is then
            // discarded.
            if (float.IsNaN(rise)) { whole = false; continue; }
            Cofferdams.GroundsAt(x, z, out g.Ground[c], out g.Made[c]);
            g.River[c] = sea + rise;
            g.Sea[c] = g.River[c];
            // Outside is the river level plus any rise that dams add there, and equals the river
            // level when dams are off.
            g.Outside[c] = g.River[c] + (dams ? DamsServer.UpAt(x, z, g.River[c]) : 0);
            g.Tide[c] = Cofferdams.TideAllowance(x, z);
        }
        if (!whole) return null;
        return g;
    }

    // Which cells are the rivers' own ground (both the ground and what is made on it below the water
    // outside), then how the water reaches them and where its rims are.
    static void Analyse(
        Patch g, float[] slack, int[] own, sbyte[] dam,
        out bool[] natural, out float[] reach, out int[] origin,
        out float[] m, out int[] crestAt, out int[] mouth)
    {
        int wh = g.W * g.H;
        natural = new bool[wh];
        for (var c = 0; c < wh; c++)
            natural[c] = g.Made[c] < g.Outside[c] && g.Ground[c] < g.Outside[c];
        reach = new float[wh];
        origin = new int[wh];
        // Flow must fill reach and origin first, since Rims reads them to place the rims.
        Flow(g, slack, natural, own, dam, reach, origin);
        m = new float[wh];
        crestAt = new int[wh];
        mouth = new int[wh];
        Rims(g, reach, natural, own, dam, origin, m, crestAt, mouth);
    }

    // Each cell under a live dam, marked 1 for its wall, 2 for the ground below it and 3 otherwise,
    // the lowest mark winning where dams overlap.
    static sbyte[] DamMask(Patch g)
    {
        var mask = new sbyte[g.W * g.H];
        foreach (var d in Dams.Live)
        {
            if (d.Wall == null || d.Below == null) continue;
            // Dams with no wall or below mask, or whose bounds miss the patch, are skipped.
            if (d.BMaxX < g.X0 || d.BX0 > g.MaxX || d.BMaxZ < g.Z0 || d.BZ0 > g.MaxZ) continue;
            for (var j = 0; j < d.BH; j++)
                for (var i = 0; i < d.BW; i++)
                {
                    // Each dam cell is sampled at its centre, stepping by CellSize; centres
                    // outside the patch give -1 and are skipped, and a mark of 0 means no dam.
                    var c = g.CellAt(d.BX0 + (i + 0.5f) * CellSize, d.BZ0 + (j + 0.5f) * CellSize);
                    if (c < 0) continue;
                    var k = j * d.BW + i;
                    var kind = (sbyte)(d.Wall[k] ? 1 : d.Below[k] ? 2 : 3);
                    if (mask[c] == 0 || kind < mask[c]) mask[c] = kind;
                }
        }
        return mask;
    }
}
