using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Dalvavo;

/// <summary>
/// Which pieces are screens.
///
/// A screen is a structure whose collision mesh has holes in it: the bars of a rail, anything that
/// is not a wall. Its silhouette is read from the prefab: the solid colliders are drawn onto a grid
/// of cells along the piece's longer horizontal axis, a box or convex collider by its faces, a
/// readable concave mesh by its triangles, and an unreadable one through rays at a ghost copy of
/// the prefab stood off to the side.
/// </summary>
internal static class Screens
{
    /// <summary>The smallest cell a profile's plane is read in.</summary>
    internal const float Cell = 0.025f;

    /// <summary>Where the band starts and ends, off the water's level: half a metre under and twenty
    /// centimetres over.</summary>
    internal const float Below = 0.5f;
    internal const float Above = 0.2f;

    /// <summary>How open a screen is: the share of a band's cells that are holes.</summary>
    internal const float MinOpen = 0.15f;
    /// <summary>The most cells a profile's plane is rendered into.</summary>
    private const int MostCells = 65536;
    /// <summary>A piece tilted further than this from upright is not judged.</summary>
    private const float Upright = 0.95f;
    /// <summary>Where a ghost is stood while its mesh is read.</summary>
    private const float GhostHeight = 6000f;

    private static int solidMask;
    private static string forcedScreensFrom;
    private static string forcedWallsFrom;
    private static bool saidGhost;

    internal static bool On => LogDrive.Screens != null && LogDrive.Screens.Value;

    private static readonly Dictionary<int, Profile> profiles = new();
    private static HashSet<int> forcedScreens = new();
    private static HashSet<int> forcedWalls = new();
    private static readonly Dictionary<int, (Vector3 At, float Level, bool Screen, float Open, float Mesh)> placed = new();
    internal sealed class Profile
    {
        public string Name;
        public bool AlongX;
        public float Size;
        /// <summary>
        /// U0 and V0 are the grid's lower corner and T0..T1 the depth range, all in the prefab
        /// root's space.
        /// </summary>
        public float U0, V0, T0, T1;
        public int NU, NV;
        /// <summary>
        /// Row-major: cell (i, j) is at j * NU + i.
        /// </summary>
        public bool[] Covered;
        /// <summary>
        /// First and last covered column of each row, -1 for an empty row.
        /// </summary>
        public int[] First, Last;
        /// <summary>
        /// -1 until a covered cell is found; they stay -1 when the profile covers nothing.
        /// </summary>
        public int RowLo = -1, RowHi = -1, ColLo = -1, ColHi = -1;
        public bool Holes;
        /// <summary>How the profile was measured.</summary>
        public string How;
        public double Ms;
        /// <summary>How many box-like and concave mesh colliders the profile was measured from.</summary>
        public int Boxes, Meshes;
    }
    private struct Solid
    {
        /// <summary>
        /// Centre and half-extent axes of a box-like collider, in the piece's space.
        /// </summary>
        public Vector3 C, A1, A2, A3;
        /// <summary>
        /// A readable concave mesh's triangles, three points each.
        /// </summary>
        public Vector3[] Points;
        /// <summary>An unreadable mesh collider read through a ghost: 1 + its index in the prefab's
        /// collider list, zero for the rest.</summary>
        public int Ghost;
        public Vector3 Lo, Hi;
    }

    internal static bool Maybe(int prefab)
    {
        if (!On) return false;
        Forced();
        // A name in both lists is a wall.
        if (forcedWalls.Contains(prefab)) return false;
        return forcedScreens.Contains(prefab) || Of(prefab) is { Holes: true };
    }

    /// <summary>Whether a placed piece is a screen at a water level: its profile read at the piece's
    /// height and scale, how open it is over the band, and the size of the largest hole.</summary>
    internal static bool Judge(int prefab, Vector3 at, Quaternion rotation, Vector3 scale, float level,
        out float open, out float mesh)
    {
        open = mesh = 0;
        return Maybe(prefab) && Verdict(Of(prefab), forcedScreens.Contains(prefab),
            at, rotation, scale, level, out open, out mesh);
    }

    private static bool Verdict(Profile p, bool forced, Vector3 at, Quaternion rotation, Vector3 scale,
        float level, out float open, out float mesh)
    {
        open = mesh = 0;
        if ((rotation * Vector3.up).y < Upright) return false;
        if (p is { RowLo: >= 0 })
        {
            // The band is moved into the piece's local height: the pivot's height is taken off and
            // the result divided by the vertical scale, a near-zero scale being taken as 1. Water
            // at 10, pivot at 9 and scale 2 give rows from 0.25 to 0.6. This holds only because
            // the piece is upright, which the check above keeps to within about 18 degrees.
            var size = Math.Abs(scale.y) > 1e-4f ? Math.Abs(scale.y) : 1;
            Band(p, (level - Below - at.y) / size, (level + Above - at.y) / size, out open, out mesh);
            // The hole's side is scaled by the smallest scale axis, so a stretched piece gets no
            // more hole than its narrowest direction gives.
            mesh *= Math.Max(1e-4f, Math.Min(Math.Abs(scale.x),
                Math.Min(Math.Abs(scale.y), Math.Abs(scale.z))));
        }

        // A named screen passes at any openness, but still only when upright; a profile with no
        // covered rows has openness zero.
        return forced || open >= MinOpen;
    }

    /// <summary>A profile's share of holes over a band of rows, in the piece's local space, and the
    /// side of the largest square of holes.</summary>
    /// <remarks>
    /// A row counts from its first to its last covered cell; an empty row inside the band is all holes
    /// across the profile's columns.
    /// </remarks>
    internal static void Band(Profile p, float lo, float hi, out float open, out float mesh)
    {
        open = mesh = 0;
        // Takes the rows whose centres lie inside [lo, hi], row j's centre being V0 + (j + 0.5) *
        // Size. With V0 = 0, Size = 0.1, lo = 0.23 and hi = 0.46 this gives rows 2 to 4 (centres
        // 0.25 to 0.45). Rows outside the covered range are dropped, so a band wholly above or
        // below the piece gives zero.
        var lo0 = Math.Max(p.RowLo,
            (int)Math.Ceiling((lo - p.V0) / p.Size - 0.5f));
        var hi0 = Math.Min(p.RowHi,
            (int)Math.Floor((hi - p.V0) / p.Size - 0.5f));
        if (lo0 > hi0) return;
        long count = 0, cells = 0;
        var width = p.ColHi - p.ColLo + 1;
        var col = new int[width];
        var run = new int[width];
        var best = 0;
        for (var j = lo0; j <= hi0; j++)
        {
            var a = p.First[j];
            var b = p.Last[j];
            var everywhere = a < 0;
            if (everywhere)
            {
                a = p.ColLo;
                b = p.ColHi;
            }

            // Only the row's own span counts toward the total, so open space beside a short row
            // does not add to the openness.
            cells += b - a + 1;
            for (var k = 0; k < width; k++)
            {
                var i = p.ColLo + k;
                // Cells outside the row's span are neither counted nor holes; inside a non-empty
                // row a covered cell ends any square.
                if (i < a || i > b || (!everywhere && p.Covered[j * p.NU + i]))
                {
                    run[k] = 0;
                    continue;
                }

                count++;
                // Largest square of holes ending at this cell: one more than the smallest of the
                // squares above (col, the previous row's runs), to the left and above-left. The
                // arrays are swapped after each row, so col always holds the row before.
                // Neighbours of 2, 3 and 2 give 3.
                run[k] = 1 + (k > 0 ? Math.Min(Math.Min(col[k], run[k - 1]), col[k - 1]) : 0);
                best = Math.Max(best, run[k]);
            }

            (col, run) = (run, col);
        }

        open = cells > 0 ? (float)count / cells : 0;
        mesh = best * p.Size;
    }

    internal static Profile Of(int prefab)
    {
        if (profiles.TryGetValue(prefab, out var hit)) return hit;
        Profile profile = null;
        var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (go != null) profile = Measure(go);
        // A null result is cached too, so a prefab without a profile is not measured again until
        // Reset.
        return profiles[prefab] = profile;
    }

    /// <summary>
    /// A placed piece's face: its centre, the horizontal direction it runs along, its length and its
    /// thickness, all in world space; false when the prefab has no profile or no length.
    /// </summary>
    internal static bool Face(int prefab, Transform t, out Vector3 centre, out Vector2 along,
        out float length, out float width)
    {
        centre = t.position;
        along = Vector2.right;
        length = width = 0;
        var p = Of(prefab);
        if (p is not { ColLo: >= 0 }) return false;
        var u = p.AlongX ? Vector3.right : Vector3.forward;
        var sideways = p.AlongX ? Vector3.forward : Vector3.right;
        // Middle of the covered columns, from ColLo's near edge to ColHi's far edge: U0 = -1, Size
        // = 0.1 and columns 2 to 5 give -0.6. The centre stays at the pivot's height.
        var uc = p.U0 + 0.5f * (p.ColLo + p.ColHi + 1) * p.Size;
        var mid = 0.5f * (p.T0 + p.T1);
        centre = t.TransformPoint(u * uc + sideways * mid);
        var along3 = t.TransformVector(u * ((p.ColHi - p.ColLo + 1) * p.Size));
        var across = t.TransformVector(sideways * (p.T1 - p.T0));
        length = new Vector2(along3.x, along3.z).magnitude;
        // Length and thickness are measured on the ground plane; the thickness is at least 5 cm.
        width = Math.Max(0.05f, new Vector2(across.x, across.z).magnitude);
        if (length < 1e-3f) return false;
        along = new Vector2(along3.x, along3.z) / length;
        return true;
    }

    /// <summary>The rule's lists, from the two config strings: pieces named to be screens and pieces
    /// named to be walls.</summary>
    /// <remarks>
    /// A name is told by its stable hash, the names split at a comma, semicolon or space and trimmed;
    /// the lists are read again when either string changes.
    /// </remarks>
    private static void Forced()
    {
        var a = LogDrive.ScreenPieces?.Value ?? "";
        var b = LogDrive.WallPieces?.Value ?? "";
        // The lists are rebuilt only when a string differs from the last one seen. The first call
        // always builds them, since the stored strings start as null.
        if (a == forcedScreensFrom && b == forcedWallsFrom) return;
        forcedScreensFrom = a;
        forcedWallsFrom = b;
        forcedScreens = Names(a);
        forcedWalls = Names(b);
    }

    /// <summary>Whether a piece has no profile yet and would need one measured.</summary>
    internal static bool Unmeasured(int prefab)
    {
        if (!On) return false;
        Forced();
        // Named walls are never measured; named screens still are, for their openness.
        return !forcedWalls.Contains(prefab) && !profiles.ContainsKey(prefab);
    }

    private static HashSet<int> Names(string list) => new(
        (list ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => StringExtensionMethods.GetStableHashCode(n.Trim())));

    /// <summary>A piece's collision silhouette as seen dead on, and whether the prefab is a screen.</summary>
    private static Profile Measure(GameObject go)
    {
        // Ships, carts and moving rigidbodies get no profile.
        if (go.GetComponent<Piece>() == null || go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null)
            return null;
        var body = go.GetComponent<Rigidbody>();
        if (body != null && !body.isKinematic) return null;
        var sw = Stopwatch.StartNew();
        if (solidMask == 0)
            solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        var toLocal = go.transform.worldToLocalMatrix;
        var colliders = go.GetComponentsInChildren<Collider>(true);
        var solids = new List<Solid>();
        int boxes = 0, meshes = 0;
        for (var i = 0; i < colliders.Length; i++)
        {
            var c = colliders[i];
            if (c.isTrigger) continue;
            if ((solidMask & (1 << c.gameObject.layer)) == 0) continue;
            // Inactive colliders are collected (includeInactive) and dropped here when any parent
            // up to the root is switched off.
            if (!Shown(c.transform, go.transform)) continue;
            // Maps from the collider's space into the prefab root's own space, so the profile
            // ignores where the prefab itself stands.
            var m = toLocal * c.transform.localToWorldMatrix;
            if (c is MeshCollider mc && mc.sharedMesh != null && !mc.convex)
            {
                // A concave mesh is taken triangle by triangle when it is readable, and read through
                // a ghost otherwise.
                meshes++;
                var mesh = mc.sharedMesh;
                var s = new Solid();
                Bounds(m, mesh.bounds.center, mesh.bounds.extents, out s.Lo, out s.Hi);
                if (mesh.isReadable)
                {
                    var v = mesh.vertices;
                    var t = mesh.triangles;
                    s.Points = new Vector3[t.Length];
                    // The indices are unrolled so that every three consecutive points make one
                    // triangle, already in the piece's space.
                    for (var k = 0; k < t.Length; k++) s.Points[k] = m.MultiplyPoint3x4(v[t[k]]);
                }
                else
                {
                    // Index plus one, so that zero, the default, means no ghost.
                    s.Ghost = i + 1;
                }

                solids.Add(s);
                continue;
            }

            Vector3 ct, sz;
            switch (c)
            {
                case BoxCollider b:
                    ct = b.center;
                    sz = b.size;
                    break;
                case CapsuleCollider cap:
                    ct = cap.center;
                    sz = Vector3.one * (2 * cap.radius);
                    // Direction 0, 1 or 2 is x, y or z; the length is never less than the
                    // diameter.
                    sz[cap.direction] = Math.Max(cap.height, 2 * cap.radius);
                    break;
                case SphereCollider sph:
                    ct = sph.center;
                    sz = Vector3.one * (2 * sph.radius);
                    break;
                case MeshCollider convex:
                    if (convex.sharedMesh == null) continue;
                    ct = convex.sharedMesh.bounds.center;
                    sz = convex.sharedMesh.bounds.size;
                    break;
                default:
                    continue;
            }

            // Every other collider is drawn as a box: a capsule or sphere by its bounding box, a
            // convex mesh by its mesh bounds. Each half-extent is at least 5 cm.
            var half = Vector3.Max(0.5f * sz, new Vector3(0.05f, 0.05f, 0.05f));
            var s2 = new Solid
            {
                C = m.MultiplyPoint3x4(ct),
                A1 = m.MultiplyVector(new Vector3(half.x, 0, 0)),
                A2 = m.MultiplyVector(new Vector3(0, half.y, 0)),
                A3 = m.MultiplyVector(new Vector3(0, 0, half.z)),
            };
            // Half-extents in the piece's space: a rotated box's bounds are what its axes span.
            var h = new Vector3(
                Math.Abs(s2.A1.x) + Math.Abs(s2.A2.x) + Math.Abs(s2.A3.x),
                Math.Abs(s2.A1.y) + Math.Abs(s2.A2.y) + Math.Abs(s2.A3.y),
                Math.Abs(s2.A1.z) + Math.Abs(s2.A2.z) + Math.Abs(s2.A3.z));
            s2.Lo = s2.C - h;
            s2.Hi = s2.C + h;
            solids.Add(s2);
            boxes++;
        }

        if (solids.Count == 0) return null;
        var lo = solids[0].Lo;
        var hi = solids[0].Hi;
        foreach (var s in solids)
        {
            lo = Vector3.Min(lo, s.Lo);
            hi = Vector3.Max(hi, s.Hi);
        }

        // The face runs along the wider horizontal extent, x on a tie; the other axis becomes the
        // depth T0..T1.
        var prof = new Profile { Name = go.name, AlongX = hi.x - lo.x >= hi.z - lo.z, Boxes = boxes, Meshes = meshes };
        var du = prof.AlongX ? hi.x - lo.x : hi.z - lo.z;
        var dv = hi.y - lo.y;
        prof.U0 = prof.AlongX ? lo.x : lo.z;
        prof.V0 = lo.y;
        prof.T0 = prof.AlongX ? lo.z : lo.x;
        prof.T1 = prof.AlongX ? hi.z : hi.x;
        // Cells grow past Cell so the grid stays near MostCells. A 4 by 2 m face gives 0.011 m,
        // raised to 0.025 m, so 160 by 80 cells. A 20 by 10 m face gives about 0.0552 m and 363 by
        // 182 cells, the ceilings taking it a little over.
        prof.Size = Math.Max(Cell,
            (float)Math.Sqrt(Math.Max(du, 1e-3f) * Math.Max(dv, 1e-3f) / MostCells));
        prof.NU = Math.Max(1, (int)Math.Ceiling(du / prof.Size));
        prof.NV = Math.Max(1, (int)Math.Ceiling(dv / prof.Size));
        prof.Covered = new bool[prof.NU * prof.NV];
        bool calls = false, unread = false;
        foreach (var s in solids)
        {
            // Ghost solids are skipped here and drawn by Ghost below.
            if (s.Ghost > 0) continue;
            if (s.Points != null) Triangles(prof, s.Points);
            else Box(prof, s);
        }

        // Unreadable concave mesh colliders are read through a ghost; where that fails the piece
        // is taken as a wall.
        if (solids.Any(g => g.Ghost > 0))
        {
            calls = true;
            unread = !Ghost(go, prof, solids);
        }

        Rows(prof);
        // Dump counts profiles by how these texts start ("rays", "a mesh"), so the two must stay
        // in step.
        prof.How = unread ? "a mesh collider it couldn't read (taken as a wall)"
            : calls ? "rays through a placement ghost"
            : meshes > 0 ? "mesh triangles and boxes" : "boxes";
        // Without holes, Maybe rejects the piece unless it is named a screen.
        if (unread) prof.Holes = false;
        prof.Ms = sw.Elapsed.TotalMilliseconds;
        return prof;
    }

    /// <summary>Is this collider's GameObject active all the way up to the prefab's root.</summary>
    private static bool Shown(Transform t, Transform root)
    {
        while (t != null)
        {
            if (!t.gameObject.activeSelf) return false;
            if (t == root) return true;
            t = t.parent;
        }

        return true;
    }

    /// <summary>The bounds of an oriented box in the piece's local space.</summary>
    private static void Bounds(Matrix4x4 m, Vector3 centre, Vector3 extents, out Vector3 lo, out Vector3 hi)
    {
        lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        for (var k = 0; k < 8; k++)
        {
            var p = m.MultiplyPoint3x4(centre + new Vector3((k & 1) == 0 ? -extents.x : extents.x,
                (k & 2) == 0 ? -extents.y : extents.y, (k & 4) == 0 ? -extents.z : extents.z));
            lo = Vector3.Min(lo, p);
            hi = Vector3.Max(hi, p);
        }
    }

    private static float U(Profile p, Vector3 v) => p.AlongX ? v.x : v.z;

    /// <summary>The cells whose centres fall inside a mesh's triangles, projected onto the profile's
    /// plane; a triangle seen edge on covers nothing.</summary>
    private static void Triangles(Profile p, Vector3[] points)
    {
        for (var k = 0; k + 2 < points.Length; k += 3)
        {
            var a1 = U(p, points[k]); var a2 = points[k].y;
            var b1 = U(p, points[k + 1]); var b2 = points[k + 1].y;
            var c1 = U(p, points[k + 2]); var c2 = points[k + 2].y;
            var area = (b1 - a1) * (c2 - a2) - (c1 - a1) * (b2 - a2);
            if (Math.Abs(area) < 1e-10f) continue;
            var i0 = Math.Max(0, (int)Math.Floor((Math.Min(a1, Math.Min(b1, c1)) - p.U0) / p.Size));
            var i1 = Math.Min(p.NU - 1, (int)Math.Floor((Math.Max(a1, Math.Max(b1, c1)) - p.U0) / p.Size));
            var j0 = Math.Max(0, (int)Math.Floor((Math.Min(a2, Math.Min(b2, c2)) - p.V0) / p.Size));
            var j1 = Math.Min(p.NV - 1, (int)Math.Floor((Math.Max(a2, Math.Max(b2, c2)) - p.V0) / p.Size));
            for (var j = j0; j <= j1; j++)
            for (var i = i0; i <= i1; i++)
            {
                var u = p.U0 + (i + 0.5f) * p.Size;
                var v = p.V0 + (j + 0.5f) * p.Size;
                // Barycentric weights in the profile's plane. Dividing by the signed area makes
                // the weights inside positive for either winding, and the small tolerance keeps
                // centres that lie on an edge.
                var w1 = ((b1 - a1) * (v - a2) - (u - a1) * (b2 - a2)) / area;
                var w2 = ((c1 - b1) * (v - b2) - (u - b1) * (c2 - b2)) / area;
                var w3 = ((a1 - c1) * (v - c2) - (u - c1) * (a2 - c2)) / area;
                if (w1 >= -1e-6f && w2 >= -1e-6f && w3 >= -1e-6f)
                    p.Covered[j * p.NU + i] = true;
            }
        }
    }

    /// <summary>A box's cells: a line through each cell along the profile's depth is clipped against
    /// the box's three slabs, and the cell is covered when anything of it is left.</summary>
    private static void Box(Profile p, Solid s)
    {
        var A = p.AlongX ? Vector3.forward : Vector3.right;
        var i0 = Math.Max(0, (int)Math.Floor((U(p, s.Lo) - p.U0) / p.Size));
        var i1 = Math.Min(p.NU - 1, (int)Math.Floor((U(p, s.Hi) - p.U0) / p.Size));
        var j0 = Math.Max(0, (int)Math.Floor((s.Lo.y - p.V0) / p.Size));
        var j1 = Math.Min(p.NV - 1, (int)Math.Floor((s.Hi.y - p.V0) / p.Size));
        for (var j = j0; j <= j1; j++)
        for (var i = i0; i <= i1; i++)
        {
            var u = p.U0 + (i + 0.5f) * p.Size;
            var v = p.V0 + (j + 0.5f) * p.Size;
            var plane = p.AlongX ? new Vector3(u, v, 0) : new Vector3(0, v, u);
            var lo = -Mathf.Infinity;
            var hi = Mathf.Infinity;
            var none = false;
            for (var k = 0; k < 3 && !none; k++)
            {
                // A1..A3 are half-extent vectors, so a point lies inside a slab when |dot(p - C,
                // n)| is at most |n|². A box half 0.5 wide along x has n² = 0.25, and a point 0.3
                // off centre gives 0.15.
                var n = k == 0 ? s.A1 : k == 1 ? s.A2 : s.A3;
                var n2 = n.sqrMagnitude;
                var e = Vector3.Dot(plane - s.C, n);
                var d = Vector3.Dot(A, n);
                // A line parallel to a slab is inside it everywhere or nowhere.
                if (Math.Abs(d) < 1e-6f)
                {
                    none = Math.Abs(e) > n2;
                    continue;
                }

                // Where the depth line enters and leaves this slab. The line is unbounded, so any
                // overlap anywhere along the depth covers the cell.
                var t1 = (-n2 - e) / d;
                var t2 = (n2 - e) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                lo = Math.Max(lo, t1);
                hi = Math.Min(hi, t2);
            }

            if (!none && lo <= hi) p.Covered[j * p.NU + i] = true;
        }
    }

    /// <summary>
    /// Unreadable mesh colliders, read through a ghost: the prefab is instantiated far off with its
    /// network and terrain setup switched off, and a ray along the profile's depth is cast at each of
    /// those colliders once per cell of its bounds; a cell a ray hits is covered. True when every
    /// collider was read.
    /// </summary>
    private static bool Ghost(GameObject prefab, Profile p, List<Solid> solids)
    {
        GameObject ghost;
        // The two flags are global, and they are restored in finally even when Instantiate throws.
        var init = ZNetView.m_forceDisableInit;
        var ops = TerrainOp.m_forceDisableTerrainOps;
        try
        {
            ZNetView.m_forceDisableInit = true;
            TerrainOp.m_forceDisableTerrainOps = true;
            ghost = UnityEngine.Object.Instantiate(prefab, new Vector3(0, GhostHeight, 0), Quaternion.identity);
        }
        catch (Exception e)
        {
            Say(prefab.name, e);
            return false;
        }
        finally
        {
            ZNetView.m_forceDisableInit = init;
            TerrainOp.m_forceDisableTerrainOps = ops;
        }

        try
        {
            // The new colliders are brought into the physics scene before any ray is cast.
            Physics.SyncTransforms();
            var colliders = ghost.GetComponentsInChildren<Collider>(true);
            var root = ghost.transform;
            var depth = root.TransformDirection(p.AlongX ? Vector3.forward : Vector3.right);
            var reach = p.T1 - p.T0 + 2;
            foreach (var s in solids)
            {
                if (s.Ghost <= 0) continue;
                // The ghost's colliders are matched to the prefab's by their index in
                // GetComponentsInChildren, so both lists must come in the same order; a shorter
                // list counts as unread.
                if (s.Ghost - 1 >= colliders.Length) return false;
                var source = colliders[s.Ghost - 1];
                var i0 = Math.Max(0, (int)Math.Floor((U(p, s.Lo) - p.U0) / p.Size));
                var i1 = Math.Min(p.NU - 1, (int)Math.Floor((U(p, s.Hi) - p.U0) / p.Size));
                var j0 = Math.Max(0, (int)Math.Floor((s.Lo.y - p.V0) / p.Size));
                var j1 = Math.Min(p.NV - 1, (int)Math.Floor((s.Hi.y - p.V0) / p.Size));
                for (var j = j0; j <= j1; j++)
                for (var i = i0; i <= i1; i++)
                {
                    var u = p.U0 + (i + 0.5f) * p.Size;
                    var v = p.V0 + (j + 0.5f) * p.Size;
                    // Rays start a metre in front of the near face and reach a metre past the far
                    // one.
                    var w = p.T0 - 1;
                    var from = root.TransformPoint(p.AlongX ? new Vector3(u, v, w) : new Vector3(w, v, u));
                    // Collider.Raycast tests only this collider, so other parts of the ghost
                    // neither block nor cover.
                    if (source.Raycast(new Ray(from, depth), out _, reach))
                        p.Covered[j * p.NU + i] = true;
                }
            }

            return true;
        }
        catch (Exception e)
        {
            Say(prefab.name, e);
            return false;
        }
        finally
        {
            // This is reached only after Instantiate succeeded; the first catch returns before
            // this block.
            UnityEngine.Object.DestroyImmediate(ghost);
        }
    }

    /// <summary>Tells once that a mesh collider couldn't be read through a ghost.</summary>
    private static void Say(string name, Exception e)
    {
        // Said once per session; Reset does not clear the flag.
        if (saidGhost) return;
        saidGhost = true;
        Status.Write("screens: " + name + "'s mesh collider couldn't be read through a ghost (" + e.GetBaseException().Message + "): it stays a wall (said once)");
    }

    /// <summary>Each row's first and last covered cell, the covered rows' and columns' range, and
    /// whether there are holes: a gap inside a row, or an empty row between covered ones.</summary>
    internal static void Rows(Profile p)
    {
        p.First = new int[p.NV];
        p.Last = new int[p.NV];
        for (var j = 0; j < p.NV; j++)
        {
            p.First[j] = p.Last[j] = -1;
            var covered = 0;
            for (var i = 0; i < p.NU; i++)
            {
                if (!p.Covered[j * p.NU + i]) continue;
                if (p.First[j] < 0) p.First[j] = i;
                p.Last[j] = i;
                covered++;
            }

            if (p.First[j] < 0) continue;
            if (p.RowLo < 0) p.RowLo = j;
            p.RowHi = j;
            p.ColLo = p.ColLo < 0 ? p.First[j] : Math.Min(p.ColLo, p.First[j]);
            p.ColHi = Math.Max(p.ColHi, p.Last[j]);
            if (covered < p.Last[j] - p.First[j] + 1) p.Holes = true;
        }

        // Empty rows between the first and last covered row are holes too. The loop is skipped
        // when a row already had a gap, and when nothing is covered (RowLo stays -1).
        for (var j = p.RowLo + 1; j < p.RowHi && !p.Holes; j++)
            if (p.First[j] < 0) p.Holes = true;
    }

    /// <summary>Measures every piece prefab and writes what was found, with the layers' collisions and
    /// the floating things, to a text file in the config folder; returns a summary line.</summary>
    internal static string Dump()
    {
        if (ZNetScene.instance == null) return "screens: not in a world";
        var sw = Stopwatch.StartNew();
        var lines = new List<string>();
        int pieces = 0, atPivot = 0, atHalf = 0, ghosted = 0, unreadable = 0;
        double ms = 0;
        foreach (var go in ZNetScene.instance.m_prefabs.Where(g => g != null && g.GetComponent<Piece>() != null)
                     .OrderBy(g => g.name, StringComparer.Ordinal))
        {
            var hash = StringExtensionMethods.GetStableHashCode(go.name);
            // Checked before Of, so that only profiles measured by this dump add to its time.
            var known = profiles.ContainsKey(hash);
            var p = Of(hash);
            pieces++;
            if (p == null)
            {
                lines.Add(go.name + "\tnot measured (no solid collider, or it moves)");
                continue;
            }

            if (!known) ms += p.Ms;
            if (p.How.StartsWith("rays")) ghosted++;
            if (p.How.StartsWith("a mesh")) unreadable++;
            Forced();
            var forced = forcedScreens.Contains(hash) && !forcedWalls.Contains(hash);
            var wall = forcedWalls.Contains(hash);
            float open0 = 0, mesh0 = 0, open1 = 0, mesh1 = 0;
            // Judged as if at the origin, upright and at unit scale, with water at the pivot and
            // half a metre above it. Verdict is called directly here, without the Holes check in
            // Maybe.
            var screen0 = !wall && Verdict(p, forced, Vector3.zero, Quaternion.identity, Vector3.one, 0f, out open0, out mesh0);
            var screen1 = !wall && Verdict(p, forced, Vector3.zero, Quaternion.identity, Vector3.one, 0.5f, out open1, out mesh1);
            if (screen0) atPivot++;
            if (screen1) atHalf++;
            lines.Add(FormattableString.Invariant(
                    $"{go.name}\t{p.How}, {p.Boxes} boxes, {p.Meshes} meshes\tface along {(p.AlongX ? "x" : "z")} {(p.ColHi - p.ColLo + 1) * p.Size:0.00} m, ")
                + FormattableString.Invariant(
                    $"up {p.V0 + p.RowLo * p.Size:0.00}..{p.V0 + (p.RowHi + 1) * p.Size:0.00} m, {p.T1 - p.T0:0.00} m thick, cell {p.Size * 100f:0.0} cm{(p.Holes ? ", gaps" : "")}\t")
                + FormattableString.Invariant(
                    $"at the pivot: {(screen0 ? "SCREEN" : "wall")} open {open0:0.000} mesh {mesh0:0.000}\tat +0.5 m: {(screen1 ? "SCREEN" : "wall")} open {open1:0.000} mesh {mesh1:0.000}\t[{p.Ms:0.0} ms]"));
        }

        var text = new StringBuilder();
        text.AppendLine(FormattableString.Invariant(
            $"Dalvavo 0.1.6 screens dump: {pieces} piece prefabs; screens at the pivot's level {atPivot}, at +0.5 m {atHalf}; {ghosted} measured through a ghost, {unreadable} couldn't be read"));
        text.AppendLine(FormattableString.Invariant(
            $"rule: band {Below:0.0} m under to {Above:0.0} m over the water, gaps inside each row only, a screen from {MinOpen:0.00} open; [LogDrive] Screens {(On ? "on" : "off")}; ScreenPieces '{LogDrive.ScreenPieces?.Value}', WallPieces '{LogDrive.WallPieces?.Value}'"));
        foreach (var line in lines) text.AppendLine(line);

        text.AppendLine("layers (do they collide?):");
        var names = new[] { "item", "Default", "Default_small", "piece", "piece_nonsolid", "static_solid" };
        foreach (var name in names)
        {
            var layer = LayerMask.NameToLayer(name);
            var row = new StringBuilder($"  {name} ({layer}):");
            foreach (var other in names)
            {
                var otherLayer = LayerMask.NameToLayer(other);
                // NameToLayer gives -1 for an unknown layer, which is shown as "?".
                row.Append(layer < 0 || otherLayer < 0
                    ? " " + other + " ?"
                    : " " + other + " " + (Physics.GetIgnoreLayerCollision(layer, otherLayer) ? "no" : "yes"));
            }

            text.AppendLine(row.ToString());
        }

        text.AppendLine("floating things (logs, items with a Floating):");
        var floating = new List<string>();
        int items = 0, floaters = 0;
        foreach (var go in ZNetScene.instance.m_prefabs.Where(g => g != null).OrderBy(g => g.name, StringComparer.Ordinal))
        {
            var log = go.GetComponent<TreeLog>() != null;
            var item = go.GetComponent<ItemDrop>() != null;
            if (item)
            {
                items++;
                if (go.GetComponent<Floating>() != null) floaters++;
            }

            if (!log && !(item && go.GetComponent<Floating>() != null)) continue;
            LogDrive.Measure(go, out float thick, out float length);
            var sync = go.GetComponent<ZSyncTransform>();
            var impact = go.GetComponent<ImpactEffect>();
            var layers = string.Join(",", go.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger)
                .Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct());
            floating.Add(FormattableString.Invariant(
                    $"  {go.name}\t{(log ? "log" : "item")}\t{thick:0.000} m thick, {length:0.00} m long\tFloating {(go.GetComponent<Floating>() != null ? "yes" : "no")}\t")
                + FormattableString.Invariant(
                    $"ZSyncTransform {(sync != null ? (sync.m_syncBodyVelocity ? "with body velocity" : "without body velocity") : "none")}\tImpactEffect {(impact != null ? FormattableString.Invariant($"from {impact.m_minVelocity:0.00} m/s") : "none")}\tlayers {layers}"));
        }

        foreach (var line in floating) text.AppendLine(line);
        text.AppendLine(FormattableString.Invariant($"  {items} item prefabs, {floaters} of them with a Floating"));
        var path = Path.Combine(Paths.ConfigPath, "Dalvavo-screens.txt");
        File.WriteAllText(path, text.ToString());
        return FormattableString.Invariant(
            $"screens: {pieces} piece prefabs, screens at the pivot's level {atPivot}, at +0.5 m {atHalf} ({ghosted} through a ghost, {unreadable} unreadable); profiles made in {ms:0} ms, the dump in {sw.ElapsedMilliseconds} ms: {path}");
    }

    /// <summary>Whether a placed piece is a screen at a water level, remembered per piece until it
    /// moves or the level changes by a step of five centimetres.</summary>
    internal static bool Of(ZNetView view, float level, out float open, out float mesh)
    {
        open = mesh = 0;
        if (view == null || !view.IsValid() || !On) return false;
        var prefab = view.GetZDO().GetPrefab();
        if (!Maybe(prefab)) return false;
        var t = view.transform;
        var id = view.GetInstanceID();
        // The level is rounded to 5 cm, so 10.37 becomes 10.35, and the band is judged at the
        // rounded level.
        var rounded = Mathf.Round(level * 20f) / 20f;
        // A cached result holds while the piece has moved less than a centimetre and the rounded
        // level is unchanged.
        if (placed.TryGetValue(id, out var seen) && seen.Level == rounded
            && (seen.At - t.position).sqrMagnitude < 1e-4f)
        {
            open = seen.Open;
            mesh = seen.Mesh;
            return seen.Screen;
        }

        var screen = Judge(prefab, t.position, t.rotation, t.lossyScale, rounded, out open, out mesh);
        // Past 20000 pieces the cache is emptied whole rather than trimmed.
        if (placed.Count > 20000) placed.Clear();
        placed[id] = (t.position, rounded, screen, open, mesh);
        return screen;
    }

    internal static void Reset()
    {
        placed.Clear();
        profiles.Clear();
    }
}
