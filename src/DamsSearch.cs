using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// The survey a dam's flood stands on: per 64 m zone, the built pieces that can wall water
    /// (solids) and how far the ground was dug or raised there, read on the main thread and handed
    /// to the background flood as a snapshot (a topology). The flood's 4 m cells then take the
    /// pieces and the dug ground laid onto them.
    /// </summary>
    internal static class DamsSearch
    {
        /// <summary>A zone is 64 m; its deltas are one a metre, both edges included.</summary>
        internal const int Side = 65;
        /// <summary>Zones read in one frame of the survey at most.</summary>
        private const int PerTick = 4;

        private static readonly Dictionary<long, Area> areas = new Dictionary<long, Area>();
        private static readonly AccessTools.FieldRef<TerrainComp, int> edits = Edits();
        private static int read, reread;

        private static AccessTools.FieldRef<TerrainComp, int> Edits()
        {
            try { return AccessTools.FieldRefAccess<TerrainComp, int>("m_operations"); }
            catch { return null; }
        }

        /// <summary>
        /// A piece standing as a wall: a line on the ground from (X0, Z0) to (X1, Z1), Thick
        /// across, from Bottom up to Top.
        /// </summary>
        internal sealed class Solid
        {
            public float X0, Z0, X1, Z1, Thick, Top, Bottom;

            /// <summary>A wall a metre thick from (x0, z0) to (x1, z1), from bottom up to top.</summary>
            internal static Solid Wall(float x0, float z0, float x1, float z1, float top, float bottom)
                => new Solid { X0 = x0, Z0 = z0, X1 = x1, Z1 = z1, Thick = 1f, Top = top, Bottom = bottom };

            /// <summary>The distance from (x, z) to the wall's middle line.</summary>
            internal float Off(float x, float z)
            {
                float dx = X1 - X0, dz = Z1 - Z0, l2 = dx * dx + dz * dz;
                float t = l2 > 1e-6f ? Mathf.Clamp01(((x - X0) * dx + (z - Z0) * dz) / l2) : 0f;
                float px = X0 + t * dx - x, pz = Z0 + t * dz - z;
                return Mathf.Sqrt(px * px + pz * pz);
            }

            /// <summary>Whether the wall covers the point (x, z) on the ground.</summary>
            internal bool Covers(float x, float z) => Off(x, z) <= 0.5f * Thick;

            /// <summary>Whether the wall crosses the straight step from (ax, az) to (bx, bz).</summary>
            internal bool Crosses(float ax, float az, float bx, float bz)
            {
                // Sampled every half metre, so a wall thinner than that can slip between samples;
                // every wall the survey lays is at least 5 cm thick and is widened to the half metre.
                float length = Mathf.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
                int n = Math.Max(2, Mathf.CeilToInt(length / 0.5f));
                float reach = Math.Max(0.25f, 0.5f * Thick);
                for (int i = 0; i <= n; i++)
                {
                    float t = (float)i / n;
                    if (Off(ax + (bx - ax) * t, az + (bz - az) * t) <= reach) return true;
                }
                return false;
            }

            internal bool Inside(float x0, float z0, float x1, float z1)
                => Math.Min(X0, X1) >= x0 && Math.Max(X0, X1) <= x1 && Math.Min(Z0, Z1) >= z0 && Math.Max(Z0, Z1) <= z1;
        }

        /// <summary>What the survey read in one zone: its solids, its ground's deltas, and the
        /// edit stamp it was read at.</summary>
        internal sealed class Area
        {
            public Solid[] Solids;
            public float[] Delta;
            public ZDOID Terrain;
            public uint Stamp;
            public ulong Hash;

            internal static Area Of(Solid[] solids, float[] delta, ZDOID terrain, uint stamp)
                => new Area { Solids = solids, Delta = delta, Terrain = terrain, Stamp = stamp };

            /// <summary>Whether the ground in this zone was dug or raised anywhere.</summary>
            internal bool Dug => Delta != null && Delta.Any(d => d != 0f);
        }

        /// <summary>The survey's snapshot over a box: the zones read, and walls laid on top.</summary>
        internal sealed class Topology
        {
            public float X0, Z0, X1, Z1;
            public readonly Dictionary<long, Area> Areas = new Dictionary<long, Area>();
            public readonly List<Solid> Extra = new List<Solid>();

            /// <summary>How far the ground at (x, z) was dug (negative) or raised, between the
            /// zone's metre points; 0 outside the box or where nothing was read.</summary>
            internal float DeltaAt(float x, float z)
            {
                if (x < X0 || x > X1 || z < Z0 || z > Z1) return 0f;
                int fx = (int)Math.Floor((x + 32f) / 64f), fz = (int)Math.Floor((z + 32f) / 64f);
                if (!Areas.TryGetValue(CurrentField.Key(fx, fz), out Area a) || a.Delta == null) return 0f;
                float lx = Mathf.Clamp(x - (fx * 64f - 32f), 0f, 64f), lz = Mathf.Clamp(z - (fz * 64f - 32f), 0f, 64f);
                int i = Math.Min(63, (int)lx), j = Math.Min(63, (int)lz);
                float u = lx - i, v = lz - j;
                float a0 = a.Delta[j * Side + i], a1 = a.Delta[j * Side + i + 1];
                float b0 = a.Delta[(j + 1) * Side + i], b1 = a.Delta[(j + 1) * Side + i + 1];
                return Mathf.Lerp(Mathf.Lerp(a0, a1, u), Mathf.Lerp(b0, b1, u), v);
            }

            /// <summary>Every solid of the snapshot, the laid walls included.</summary>
            internal IEnumerable<Solid> Solids() => Areas.Values.Where(a => a.Solids != null).SelectMany(a => a.Solids).Concat(Extra);

            /// <summary>The pieces that can wall a pool, and the zones dug or raised.</summary>
            internal (int, int) Count() => (Solids().Count(), Areas.Values.Count(a => a.Dug));
        }

        /// <summary>The flood's 4 m grid, as the survey lays onto it.</summary>
        internal sealed class Grid
        {
            public float X0, Z0;
            public int W, H;
            public float[] Route, Other, Floor, Bare;
            public float Ocean, Stop;
            /// <summary>Cells of the dam's own patch: what stands there is the dam's, not laid.</summary>
            public Func<int, bool> Own;
            /// <summary>The dam's own box, x0, z0, x1, z1: solids wholly in it are its own wall.</summary>
            public float[] OwnBox;
        }

        /// <summary>What the survey laid on the grid: per laid cell its lowest way through and its
        /// lowest ground, the height a solid holds a whole cell to, and the walls between cells.</summary>
        internal sealed class Laid
        {
            public readonly List<int> Cells = new List<int>();
            public readonly List<float> Low = new List<float>();
            public readonly List<float> LowGround = new List<float>();
            public readonly Dictionary<int, float> Same = new Dictionary<int, float>();
            public readonly Dictionary<long, float> Across = new Dictionary<long, float>();
            public int Solids, Points;
        }

        /// <summary>Two neighbouring cells as one key, the lower index in the high half, so
        /// either order gives the same key.</summary>
        internal static long Pair(int a, int b)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            return (long)lo << 32 | (uint)hi;
        }

        /// <summary>The 64 m zones a box of `reach` round (x, z) touches.</summary>
        internal static List<long> Zones(float x, float z, float reach)
        {
            var zones = new List<long>();
            int x0 = (int)Math.Floor((x - reach + 32f) / 64f), x1 = (int)Math.Floor((x + reach + 32f) / 64f);
            int z0 = (int)Math.Floor((z - reach + 32f) / 64f), z1 = (int)Math.Floor((z + reach + 32f) / 64f);
            for (int j = z0; j <= z1; j++)
                for (int i = x0; i <= x1; i++)
                    zones.Add(CurrentField.Key(i, j));
            return zones;
        }

        /// <summary>The zones of the box not read yet, or null when every one is.</summary>
        internal static HashSet<long> Want(float x, float z, float reach)
        {
            var want = new HashSet<long>(Zones(x, z, reach).Where(k => !areas.ContainsKey(k)));
            return want.Count > 0 ? want : null;
        }

        /// <summary>Reads the given zones into `into` (the survey's own store when null); the
        /// number read.</summary>
        internal static int ReadAll(List<long> zones, Dictionary<long, Area> into)
        {
            int n = 0;
            foreach (long key in zones)
            {
                Area a = Read(key);
                if (a == null) continue;
                (into ?? areas)[key] = a;
                n++;
            }
            return n;
        }

        /// <summary>Reads the wanted zones a few a frame; true when nothing is left to read.</summary>
        internal static bool Survey(HashSet<long> want)
        {
            foreach (long key in want.Take(PerTick).ToList())
            {
                Area a = Read(key);
                if (a != null) areas[key] = a;
                want.Remove(key);
            }
            return want.Count == 0;
        }

        /// <summary>Forgets a zone, so the next look reads it again.</summary>
        internal static void Stale(long zone)
        {
            if (areas.Remove(zone)) reread++;
        }

        internal static void Reset()
        {
            areas.Clear();
            read = reread = 0;
        }

        /// <summary>The zone's solids and dug ground as they stand now (with `dug` false, the
        /// ground's edit stamp alone); null without a world.</summary>
        private static Area Read(long key, bool dug = true)
        {
            if (ZDOMan.instance == null || WorldGenerator.instance == null) return null;
            int zx = (int)(key >> 32), zz = (int)key;
            var solids = new List<Solid>();
            var seen = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zz), new SimulationDistance(0, 0, false), seen, null);
            ulong hash = 14695981039346656037UL;
            foreach (ZDO z in seen)
            {
                Solid s = SolidOf(z);
                if (s == null) continue;
                solids.Add(s);
                hash = Mix(hash, s);
            }
            float[] delta = new float[Side * Side];
            uint stamp = 0;
            Vector3 centre = new Vector3(zx * 64f, 0f, zz * 64f);
            TerrainComp terrain = TerrainComp.FindTerrainCompiler(centre);
            Heightmap map = terrain != null ? Heightmap.FindHeightmap(centre) : null;
            if (terrain != null && map != null)
            {
                stamp = edits != null ? (uint)edits(terrain) : 1u;
                for (int j = 0; j < Side && dug; j++)
                    for (int i = 0; i < Side; i++)
                    {
                        var p = new Vector3(centre.x - 32f + i, 0f, centre.z - 32f + j);
                        if (map.GetWorldHeight(p, out float y))
                            delta[j * Side + i] = Math.Abs(y - WorldGenerator.instance.GetHeight(p.x, p.z)) < 0.01f ? 0f : y - WorldGenerator.instance.GetHeight(p.x, p.z);
                    }
            }
            hash ^= stamp;
            if (dug) read++;
            Area area = Area.Of(solids.ToArray(), delta, ZDOID.None, stamp);
            area.Hash = hash;
            return area;
        }

        private static ulong Mix(ulong h, Solid s)
        {
            foreach (float v in new[] { s.X0, s.Z0, s.X1, s.Z1, s.Top, s.Bottom })
                h = (h ^ (ulong)BitConverter.DoubleToInt64Bits(Math.Round(v, 2))) * 1099511628211UL;
            return h;
        }

        /// <summary>A piece as a solid: the face its prefab's profile gives, turned as the piece
        /// stands; null for anything that is not a piece or has no face.</summary>
        private static Solid SolidOf(ZDO z)
        {
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            if (prefab == null || prefab.GetComponent<Piece>() == null) return null;
            Screens.Profile p = Screens.Of(z.GetPrefab());
            if (p == null || p.ColLo < 0 || p.RowLo < 0) return null;
            Quaternion turn = z.GetRotation();
            Vector3 at = z.GetPosition();
            Vector3 u = turn * (p.AlongX ? Vector3.right : Vector3.forward);
            Vector3 across = turn * (p.AlongX ? Vector3.forward : Vector3.right);
            float u0 = p.U0 + p.ColLo * p.Size, u1 = p.U0 + (p.ColHi + 1) * p.Size, t = 0.5f * (p.T0 + p.T1);
            Vector3 a = at + u * u0 + across * t, b = at + u * u1 + across * t;
            return new Solid
            {
                X0 = a.x, Z0 = a.z, X1 = b.x, Z1 = b.z,
                Thick = Math.Max(0.05f, p.T1 - p.T0),
                Bottom = at.y + p.V0 + p.RowLo * p.Size,
                Top = at.y + p.V0 + (p.RowHi + 1) * p.Size,
            };
        }

        /// <summary>What stands in the zone now, outside the dam's own box, as one number: two
        /// reads that give the same number saw the same pieces and the same ground.</summary>
        internal static ulong Relevant(long zone, float[] own)
        {
            Area a = Read(zone, false);
            if (a == null) return 0UL;
            ulong h = 14695981039346656037UL ^ a.Stamp;
            foreach (Solid s in a.Solids)
                if (own == null || !s.Inside(own[0], own[1], own[2], own[3]))
                    h = Mix(h, s);
            return h;
        }

        /// <summary>The survey over the box round (x, z): from `from` when given, else from what
        /// the survey has read.</summary>
        internal static Topology Snapshot(float x, float z, float reach, Dictionary<long, Area> from)
        {
            var t = new Topology { X0 = x - reach, Z0 = z - reach, X1 = x + reach, Z1 = z + reach };
            var store = from ?? areas;
            foreach (long key in Zones(x, z, reach))
                if (store.TryGetValue(key, out Area a)) t.Areas[key] = a;
            return t;
        }

        /// <summary>Lays the topology on the grid: each cell a solid or dug ground touches gets
        /// its lowest way through and its lowest ground, and each step between two cells that a
        /// solid crosses gets the solid's top.</summary>
        internal static Laid Lay(Grid g, Topology t, Func<float, float, float> height)
        {
            if (t == null) return null;
            var laid = new Laid();
            float gx1 = g.X0 + g.W * 4f, gz1 = g.Z0 + g.H * 4f;
            // Solids off the grid, wholly in the dam's own box, or standing above the flood's top
            // lay nothing.
            var solids = t.Solids().Where(s => s.Bottom < g.Stop
                && Math.Max(s.X0, s.X1) >= g.X0 && Math.Min(s.X0, s.X1) <= gx1 && Math.Max(s.Z0, s.Z1) >= g.Z0 && Math.Min(s.Z0, s.Z1) <= gz1
                && (g.OwnBox == null || !s.Inside(g.OwnBox[0], g.OwnBox[1], g.OwnBox[2], g.OwnBox[3]))).ToList();
            laid.Solids = solids.Count;
            for (int c = 0; c < g.W * g.H; c++)
            {
                if (g.Own != null && g.Own(c)) continue;
                int i = c % g.W, j = c / g.W;
                float cx = g.X0 + (i + 0.5f) * 4f, cz = g.Z0 + (j + 0.5f) * 4f;
                // The cell's lowest ground, at its 1 m points, as dug or raised.
                float low = float.PositiveInfinity;
                bool dug = false;
                for (int b = 0; b < 4; b++)
                    for (int a = 0; a < 4; a++)
                    {
                        float px = cx - 1.5f + a, pz = cz - 1.5f + b;
                        float d = t.DeltaAt(px, pz);
                        dug |= d != 0f;
                        low = Math.Min(low, height(px, pz) + d);
                    }
                var here = solids.Where(s => s.Off(cx, cz) <= 2.9f + 0.5f * s.Thick).ToList();
                if (!dug && here.Count == 0) continue;
                if (dug) laid.Points++;
                float route = Math.Max(low, g.Ocean);
                // A solid over the cell's middle holds the whole cell up to its top when it stands
                // on the ground there.
                foreach (Solid s in here)
                    if (s.Covers(cx, cz) && s.Bottom <= route + 0.5f)
                        laid.Same[c] = laid.Same.TryGetValue(c, out float was) ? Math.Max(was, s.Top) : s.Top;
                if (laid.Same.TryGetValue(c, out float top)) route = Math.Max(route, top);
                laid.Cells.Add(c);
                laid.Low.Add(route);
                laid.LowGround.Add(low);
                // The steps to the east and north neighbours that a solid crosses.
                foreach (int o in new[] { i + 1 < g.W ? c + 1 : -1, j + 1 < g.H ? c + g.W : -1 })
                {
                    if (o < 0 || g.Own != null && g.Own(o)) continue;
                    float ox = g.X0 + (o % g.W + 0.5f) * 4f, oz = g.Z0 + (o / g.W + 0.5f) * 4f;
                    foreach (Solid s in here)
                        if (s.Crosses(cx, cz, ox, oz))
                        {
                            long k = Pair(c, o);
                            laid.Across[k] = laid.Across.TryGetValue(k, out float w) ? Math.Max(w, s.Top) : s.Top;
                        }
                }
            }
            // The west and south steps of cells not laid themselves, where a laid neighbour's
            // solid crosses them, were taken from the laid side above.
            return laid;
        }

        /// <summary>Holds the flood to the laid walls: of two cells a wall stands between, the
        /// lower may not be entered from the other below the wall's top.</summary>
        internal static void Constrain(float[] route, float[] other, Laid laid)
        {
            foreach (var across in laid.Across)
            {
                int a = (int)(across.Key >> 32), b = (int)(uint)across.Key;
                if (a < 0 || b < 0 || a >= route.Length || b >= route.Length) continue;
                if (float.IsNaN(route[a]) || float.IsNaN(route[b]) || !float.IsNaN(other[a]) || !float.IsNaN(other[b])) continue;
                int lower = route[a] <= route[b] ? a : b;
                route[lower] = Math.Max(route[lower], across.Value);
            }
        }

        /// <summary>The pool cut to the cells it reaches, on the same 4 m grid and with the same
        /// tables.</summary>
        internal static Storage Crop(Storage s)
        {
            int i0 = s.W, j0 = s.H, i1 = -1, j1 = -1;
            for (int c = 0; c < s.E.Length; c++)
            {
                if (s.E[c] == Storage.Never) continue;
                int i = c % s.W, j = c / s.W;
                i0 = Math.Min(i0, i); i1 = Math.Max(i1, i); j0 = Math.Min(j0, j); j1 = Math.Max(j1, j);
            }
            if (i1 < 0) return s;
            int w = i1 - i0 + 1, h = j1 - j0 + 1;
            var e = new byte[w * h];
            for (int j = 0; j < h; j++)
                Array.Copy(s.E, (j + j0) * s.W + i0, e, j * w, w);
            var cut = s.Copy();
            cut.X0 = s.X0 + i0 * Storage.Cell;
            cut.Z0 = s.Z0 + j0 * Storage.Cell;
            cut.W = w; cut.H = h; cut.E = e;
            return cut;
        }

        /// <summary>The survey's state, for the dam report.</summary>
        internal static string State()
            => FormattableString.Invariant($"the survey holds {areas.Count} zones of 64 m ({read} read, {reread} read again after pieces changed)");

        /// <summary>
        /// A wall laid across a channel of 4 m cells: the step between the cells on either side of
        /// it must carry the wall's top, the cells it stands on hold to it, and cells away from it
        /// lay nothing.
        /// </summary>
        internal static bool SliceTest(out string said)
        {
            var t = new Topology { X0 = -1e6f, Z0 = -1e6f, X1 = 1e6f, Z1 = 1e6f };
            t.Extra.Add(Solid.Wall(20f, 0f, 20f, 40f, 33f, 27f));
            int n = 10 * 10;
            var g = new Grid { X0 = 0f, Z0 = 0f, W = 10, H = 10, Route = new float[n], Other = new float[n], Floor = new float[n], Bare = new float[n], Ocean = 30f, Stop = 35f };
            for (int c = 0; c < n; c++) { g.Route[c] = g.Floor[c] = g.Bare[c] = 30f; g.Other[c] = float.NaN; }
            Laid laid = Lay(g, t, (x, z) => 30f);
            // The wall at x 20 runs between columns 4 (16..20) and 5 (20..24).
            bool across = laid.Across.TryGetValue(Pair(4 * 10 + 4, 4 * 10 + 5), out float top) && top == 33f;
            bool far = !laid.Cells.Contains(4 * 10 + 0) && !laid.Cells.Contains(4 * 10 + 9);
            var route = (float[])g.Route.Clone();
            Constrain(route, g.Other, laid);
            bool held = route[4 * 10 + 4] >= 33f || route[4 * 10 + 5] >= 33f;
            said = FormattableString.Invariant($"a wall to 33.00 across 4 m cells at 30.00: the step over it at {(across ? top : float.NaN):0.00}, {laid.Cells.Count} cells laid, none far off: {far}, the flood held to its top: {held}");
            return across && far && held;
        }
    }
}
