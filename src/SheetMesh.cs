using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

/// <summary>The water sheets bodies of water are drawn and judged with: a dam's downstream face fitted
/// from its crest cells, the pours spread over it, the falls off its lips, and sheets of moving water
/// laid along a line over the ground, meshed into arrays the renderer takes.</summary>
internal static class SheetMesh
{
    /// <summary>Gravity (m/s2).</summary>
    internal const float G = 9.81f;
    /// <summary>A raster cell's side (m): eight to a 4 m lattice cell.</summary>
    internal const float CellSide = 0.5f;
    /// <summary>The spacing of an overland line's points (m).</summary>
    internal const float LineStep = 0.4f;
    /// <summary>The arc length between a fall's path points (m).</summary>
    internal const float FallStep = 0.1f;
    /// <summary>How white a run is at full speed.</summary>
    internal const float RunWhiteMost = 0.15f;
    /// <summary>Manning's roughness of the ground a sheet runs over.</summary>
    internal const float Rough = 0.035f;
    /// <summary>Points across a laid sheet's station.</summary>
    internal const int AcrossPoints = 5;
    /// <summary>The widest a face's top is drawn (m): past it the water runs on over the top (Column.On).</summary>
    internal const float TopMost = 4f;

    /// <summary>The ground or water height at (x, z), NaN where it is not known.</summary>
    internal delegate float Height(float x, float z);

    /// <summary>The nearest solid a ray from a point along a way meets within reach, with its point and normal.</summary>
    internal delegate bool Ray(Vector3 from, Vector3 way, float reach, out Vector3 point, out Vector3 normal);

    /// <summary>A dam's cells: wall and below flags on a grid of 0.5 m cells, and its crest cells with their pass levels.</summary>
    internal sealed class Raster
    {
        public float X0, Z0;
        public int W, H;
        public bool[] Wall;
        public bool[] Below;
        public int[] Crest;
        public float[] Pass;
    }

    /// <summary>One straight piece of a dam's face: from A along Along for Length, the wall Width thick
    /// towards Down (Along turned a quarter clockwise), with the crest cells it was found from.</summary>
    internal sealed class Stretch
    {
        public Vector2 A, Along, Down;
        public float Length, Width;
        /// <summary>How far the pieces reach past each end (m).</summary>
        public float Ext0, Ext1;
        /// <summary>How far standing stone reaches past each end (m).</summary>
        public float Stone0, Stone1;
        /// <summary>Crest cells whose rays met the face, and those that met nothing.</summary>
        public int Hits, Missed;
        /// <summary>Laid on the raster's cells because no ray met the face.</summary>
        public bool Raster;
        /// <summary>The farthest hit from the fitted line (m).</summary>
        public float Residual;
        public int[] CellIndex;
        public float[] CellAt;
        public float[] CellPass;
        /// <summary>Where each cell's ray met the face, along Down from the cell's middle (NaN: missed).</summary>
        public float[] CellHit;
        public bool[] CellWall;
        /// <summary>The wall's thickness found at each cell (NaN: not measured).</summary>
        public float[] CellEdge;
        /// <summary>The runs of cells along it with no gap over a metre, and whether each has the wall behind it.</summary>
        public Run[] Runs = new Run[0];

        public Vector2 B => A + Along * Length;
        public float AlongOf(Vector2 p) => Vector2.Dot(p - A, Along);
        public float Into(Vector2 p) => Vector2.Dot(p - A, Down);
    }

    /// <summary>A run of a stretch's cells, from and to along it, and whether its far side (half the width
    /// in along Down) is buried in the wall or bank, standing up to its crest: a face looking into the
    /// pond has the pond behind it.</summary>
    internal struct Run
    {
        public float From, To;
        public bool EndBurried;
    }

    /// <summary>A dam's fitted face: its stretches, the crest cells and how many rays went and hit.</summary>
    internal sealed class Face
    {
        public Stretch[] Stretches = new Stretch[0];
        public int Cells, Rays, Hits;

        /// <summary>Which stretch ends meet no other stretch (written into free0 and free1), and the
        /// stretches that are stubs: shorter than a metre and free at both ends.</summary>
        public bool[] Open(bool[] free0, bool[] free1)
        {
            var stubs = new bool[Stretches.Length];
            for (int i = 0; i < Stretches.Length; i++)
            {
                var s = Stretches[i];
                free0[i] = Free(i, s.A);
                free1[i] = Free(i, s.B);
                stubs[i] = s.Length < 1f && free0[i] && free1[i];
            }
            return stubs;
        }

        bool Free(int own, Vector2 end)
        {
            for (int j = 0; j < Stretches.Length; j++)
            {
                if (j == own) continue;
                var o = Stretches[j];
                float along = o.AlongOf(end), into = o.Into(end);
                // Another stretch's end within a metre, or its body within half a metre, closes it.
                if ((end - o.A).magnitude <= 1f || (end - o.B).magnitude <= 1f) return false;
                if (along >= 0 && along <= o.Length && into >= -0.5f && into <= o.Width + 0.5f) return false;
            }
            return true;
        }
    }

    /// <summary>One place along a pour: its crest top, its flow per metre, the share of the pour's
    /// length it stands for, the water below it, how far it runs on a broad crest and the edge's width.</summary>
    internal sealed class Column
    {
        public float At, Top, Q, Share, Tail;
        public float On, Edge;
    }

    /// <summary>Water going over one stretch of a face (or through an opening in it).</summary>
    internal sealed class Pour
    {
        public string Name;
        public Vector2 Origin, Along, Down;
        public float Level, Width;
        /// <summary>What it carries, the sum of its columns' flow times share (m3/s).</summary>
        public float Flow;
        public bool Orifice;
        public float Speed, Soffit;
        public readonly List<Column> Columns = new List<Column>();
    }

    /// <summary>A point of a fall's path: S out along Down from the face and Y the underside's height
    /// (m), its thickness, its direction, how far it lies on something (Drape 0..1), its plunge, speed
    /// and whiteness.</summary>
    internal struct Point
    {
        public float S, Y, Depth, DirX, DirY, Drape, Plunge, Speed, White;
    }

    /// <summary>One cross-section of a laid sheet.</summary>
    internal sealed class Station
    {
        public Vector3 Base;
        public Vector2 Along, Across;
        public float Width, Depth, Speed, White, Drape, Plunge;
    }

    /// <summary>A spill's lip: its middle, across and down, its length, its height and the water below.</summary>
    internal sealed class Lip
    {
        public Vector3 Middle;
        public Vector2 Across, Down;
        public float Length, Low, Tail;
    }

    /// <summary>A sheet of moving water laid over the ground, station by station.</summary>
    internal sealed class Sheet
    {
        public string Name, Said;
        public readonly List<Station> Stations = new List<Station>();
        /// <summary>The station at the lip's brink (0 without a lip).</summary>
        public int Brink;
        public bool HasLip;
        public Lip Lip;
        public float Flow, Length, Drop;
        /// <summary>Points across each station, AcrossPoints when not set.</summary>
        public int Across;
        /// <summary>The pond behind it, NaN without one: from, to and half its breadth.</summary>
        public float PondLevel = float.NaN;
        public Vector2 PondFrom, PondTo;
        public float PondHalf;
    }

    /// <summary>A mesh's arrays, made off the main thread.</summary>
    internal sealed class Arrays
    {
        public Vector3[] Points;
        public Vector3[] Normals;
        public Vector4[] Tangents;
        public Vector2[] Flow;
        public Vector2[] Lift;
        public Vector4[] Shape;
        public Vector4[] Look;
        public int[] Triangles;
        public Bounds Bounds;
        public int Across, Stations;
    }

    // =================================================== weirs and runs

    /// <summary>The most a metre of crest passes at this head: critical flow, sqrt(g) (2h/3)^1.5 (m2/s).</summary>
    internal static float Most(float head) =>
        head > 0 ? Mathf.Sqrt(G) * Mathf.Pow(2f * head / 3f, 1.5f) : 0f;

    /// <summary>Whether a drowned opening still passes water: the level above its sill and over the water below.</summary>
    internal static bool Pouring(float h, float sill, float tail) =>
        h > sill + 0.02f && (float.IsNaN(tail) || h > tail + 0.02f);

    /// <summary>How white a run at this speed is: none under 1 m/s, the full run's white from 2 m/s.</summary>
    internal static float RunWhite(float speed) => RunWhiteMost * Mathf.Clamp01(speed - 1f);

    /// <summary>The whiteness of a fall after it has dropped this far (m).</summary>
    static float FallWhite(float speed, float fallen) => Mathf.Clamp01(RunWhite(speed) + 0.12f * Math.Max(0f, fallen));

    /// <summary>The water a fall lands in or on: the higher of the ground and the water below (the
    /// tail where no water is known), NaN when neither is.</summary>
    static float Landing(Height solid, Height water, float tail, Vector2 at)
    {
        float ground = solid != null ? solid(at.x, at.y) : float.NaN;
        float wet = water != null ? water(at.x, at.y) : float.NaN;
        if (float.IsNaN(wet)) wet = tail;
        if (float.IsNaN(ground)) return wet;
        return float.IsNaN(wet) ? ground : Math.Max(ground, wet);
    }

    // =================================================== the face

    /// <summary>Fits a dam's downstream face from its crest cells: for each, the way down (away from
    /// the pool, towards the cells below), a ray along it at the crest to the pool side of the wall and
    /// one back to its far side; hits in line make stretches, cells that met nothing join the nearest.
    /// With no hit at all the crest cells themselves make the stretches.</summary>
    internal static Face Fit(Raster r, Func<Vector2, bool> pool, float h, Ray ray, Height ground, Func<Vector2, bool> covered)
    {
        var face = new Face();
        if (r == null || r.Crest == null || r.Wall == null || r.Below == null) return face;
        var cells = new List<(int Index, Vector2 At, Vector2 Down, float Pass, Vector2 Hit, float Width, bool Found, bool Wall)>();
        var gaps = new HashSet<int>();
        for (int k = 0; k < r.Crest.Length; k++)
        {
            int i = r.Crest[k];
            if (i < 0 || i >= r.W * r.H) continue;
            face.Cells++;
            int cx = i % r.W, cz = i / r.W;
            var at = Centre(r, cx, cz);
            float pass = r.Pass != null && k < r.Pass.Length ? r.Pass[k] : float.NaN;
            // The pool side pulls up, the cells below push down. Flooded cells say where the pool
            // is; where none round it is, cells with the pool near them do.
            var up = Vector2.zero;
            var near = Vector2.zero;
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    if (dx == 0 && dz == 0) continue;
                    int nx = cx + dx, nz = cz + dz;
                    if (nx < 0 || nz < 0 || nx >= r.W || nz >= r.H) continue;
                    int j = nz * r.W + nx;
                    var way = new Vector2(dx, dz).normalized;
                    var there = Centre(r, nx, nz);
                    if (r.Below[j]) { up -= way; near -= way; }
                    else if (!r.Wall[j])
                    {
                        if (covered != null && covered(there)) up += way;
                        if (pool(there)) near += way;
                    }
                }
            if (up.sqrMagnitude < 1e-6f) up = near;
            if (up.sqrMagnitude < 1e-6f) { cells.Add((i, at, Vector2.zero, pass, at, float.NaN, false, r.Wall[i])); continue; }
            var down = -up.normalized;
            float y = (float.IsNaN(pass) ? h : Math.Min(pass, h)) - 0.1f;
            var from = at - down * 2f;
            // Kept over the ground where the ray sets out on the pool side.
            var ground0 = ground != null ? ground(from.x, from.y) : float.NaN;
            if (!float.IsNaN(ground0) && y < ground0 + 0.05f) y = ground0 + 0.05f;
            face.Rays++;
            if (ray != null && ray(new Vector3(from.x, y, from.y), new Vector3(down.x, 0f, down.y), 4f, out var hit, out var normal))
            {
                var n = new Vector2(normal.x, normal.z);
                // The hit face looks back at the pool: its normal, turned, is the way down. A face
                // the ray meets more than 60 degrees off it looks elsewhere, and the cell met none.
                if (n.sqrMagnitude > 1e-4f)
                {
                    if (!(Vector2.Dot(n, down) < -0.5f))
                    {
                        cells.Add((i, at, down, pass, at, float.NaN, false, r.Wall[i]));
                        continue;
                    }
                    down = -n.normalized;
                }
                var front = new Vector2(hit.x, hit.z);
                var back = front + down * 6f;
                face.Rays++;
                // No far side within 6 m: the wall seen end on, lying along the way down, is no
                // face to pour off, and the cell met none.
                if (!ray(new Vector3(back.x, y, back.y), new Vector3(-down.x, 0f, -down.y), 6f, out var behind, out _))
                {
                    cells.Add((i, at, down, pass, at, float.NaN, false, r.Wall[i]));
                    continue;
                }
                float width = Vector2.Dot(new Vector2(behind.x, behind.z) - front, down);
                if (!(width > 0.05f)) width = float.NaN;
                face.Hits++;
                cells.Add((i, at, down, pass, front, width, true, r.Wall[i]));
            }
            else
            {
                // Nothing over the missed ray up to the crest either: a gap in the wall, open above.
                if (ray != null && !float.IsNaN(pass) && !ray(new Vector3(from.x, pass - 0.1f, from.y), new Vector3(down.x, 0f, down.y), 4f, out _, out _))
                    gaps.Add(i);
                cells.Add((i, at, down, pass, at, float.NaN, false, r.Wall[i]));
            }
        }

        var found = cells.Where(c => c.Found).ToList();
        bool onRaster = found.Count == 0;
        var seeds = onRaster ? cells.Where(c => c.Down != Vector2.zero).ToList() : found;
        // Hits in line: within 1.1 m of each other and facing the same way.
        var group = new int[seeds.Count];
        for (int a = 0; a < group.Length; a++) group[a] = -1;
        var stretches = new List<(Stretch S, List<int> Members)>();
        for (int a = 0; a < seeds.Count; a++)
        {
            if (group[a] >= 0) continue;
            var members = new List<int> { a };
            group[a] = stretches.Count;
            for (int m = 0; m < members.Count; m++)
            {
                var p = seeds[members[m]];
                for (int b = 0; b < seeds.Count; b++)
                {
                    if (group[b] >= 0) continue;
                    var o = seeds[b];
                    if ((o.Hit - p.Hit).magnitude <= 1.1f && Vector2.Dot(o.Down, p.Down) > 0.95f)
                    {
                        group[b] = stretches.Count;
                        members.Add(b);
                    }
                }
            }
            var downSum = Vector2.zero;
            foreach (var m in members) downSum += seeds[m].Down;
            var d = downSum.normalized;
            var along = new Vector2(-d.y, d.x);
            float line = members.Average(m => Vector2.Dot(seeds[m].Hit, d));
            // Its ends half a cell past its end cells' own middles: an end cell's ray sets out aslant
            // and meets the face off its cell.
            float lo = members.Min(m => Vector2.Dot(seeds[m].At, along)) - 0.5f * CellSide;
            float hi = members.Max(m => Vector2.Dot(seeds[m].At, along)) + 0.5f * CellSide;
            var widths = members.Select(m => seeds[m].Width).Where(w => !float.IsNaN(w)).OrderBy(w => w).ToList();
            var s = new Stretch
            {
                A = along * lo + d * line, Along = along, Down = d, Length = hi - lo,
                Width = widths.Count > 0 ? Math.Min(widths[widths.Count / 2], TopMost) : CellSide,
                Hits = onRaster ? 0 : members.Count, Raster = onRaster,
                Residual = members.Max(m => Math.Abs(Vector2.Dot(seeds[m].Hit, d) - line))
            };
            stretches.Add((s, members.Select(m => seeds[m].Index).ToList()));
        }

        // The pieces followed past each end: where the raster stops short of the wall, rays along
        // the way down still meet its face in line, and the stretch goes on over them.
        if (ray != null && !onRaster)
            foreach (var (s, members) in stretches)
            {
                var mine = cells.Where(c => c.Found && members.Contains(c.Index)).OrderBy(c => s.AlongOf(c.Hit)).ToList();
                if (mine.Count == 0) continue;
                foreach (var end in new[] { 0, 1 })
                {
                    var last = end == 0 ? mine[0] : mine[mine.Count - 1];
                    float y = (float.IsNaN(last.Pass) ? h : Math.Min(last.Pass, h)) - 0.1f;
                    float went = 0;
                    for (float k = CellSide; k <= 16f; k += CellSide)
                    {
                        var from = s.A + s.Along * (end == 0 ? -k : s.Length + k) - s.Down * 2f;
                        // Where the bank stands over the ray's height the crest cells' rays stop too.
                        var cell = from + s.Down * (2f - 0.5f * CellSide);
                        float bank = ground != null ? ground(cell.x, cell.y) : float.NaN;
                        if (!float.IsNaN(bank) && y < bank + 0.05f) break;
                        if (!ray(new Vector3(from.x, y, from.y), new Vector3(s.Down.x, 0f, s.Down.y), 4f, out var hit, out _)
                            || Math.Abs(s.Into(new Vector2(hit.x, hit.z))) > 0.25f) break;
                        went = k;
                        // Its thickness there, as a crest cell's, for the columns over it.
                        var front = new Vector2(hit.x, hit.z);
                        var back = front + s.Down * 6f;
                        float width = float.NaN;
                        if (ray(new Vector3(back.x, y, back.y), new Vector3(-s.Down.x, 0f, -s.Down.y), 6f, out var behind, out _))
                            width = Vector2.Dot(new Vector2(behind.x, behind.z) - front, s.Down);
                        if (!(width > 0.05f)) width = float.NaN;
                        cells.Add((-1, front - s.Down * (0.5f * CellSide), s.Down, last.Pass, front, width, true, false));
                    }
                    if (!(went > 0)) continue;
                    went += 0.5f * CellSide;
                    if (end == 0) s.A -= s.Along * went;
                    s.Length += went;
                }
            }

        // A gap in the wall between two stretches in line, its crest cells open up to the crest and
        // no more than 1.1 m apart over it: the face goes on over the gap, one stretch, its columns
        // there reading the gap's floor for their tops.
        for (bool joined = !onRaster; joined;)
        {
            joined = false;
            foreach (var (s, members) in stretches)
            {
                int next = -1;
                for (int b = 0; b < stretches.Count; b++)
                {
                    var o = stretches[b].S;
                    float to = s.AlongOf(o.A);
                    if (ReferenceEquals(s, o) || Vector2.Dot(s.Down, o.Down) <= 0.95f || !(to > s.Length) || Math.Abs(s.Into(o.A)) > 0.25f) continue;
                    if (next < 0 || to < s.AlongOf(stretches[next].S.A)) next = b;
                }
                if (next < 0) continue;
                var (n, nm) = stretches[next];
                float from = s.Length, end = s.AlongOf(n.A), reached = from;
                var over = cells.Where(c => gaps.Contains(c.Index) && Math.Abs(s.Into(c.At)) <= 1.1f && s.AlongOf(c.At) > from - 1.1f && s.AlongOf(c.At) < end + 1.1f).ToList();
                foreach (var at in over.Select(c => s.AlongOf(c.At)).OrderBy(x => x))
                    if (at - reached <= 1.1f) reached = Math.Max(reached, at);
                if (over.Count == 0 || end - reached > 1.1f) continue;
                s.Length = s.AlongOf(n.B);
                s.Hits += n.Hits;
                s.Residual = Math.Max(s.Residual, n.Residual);
                members.AddRange(nm);
                stretches.RemoveAt(next);
                joined = true;
                break;
            }
        }

        // Every crest cell joins the stretch nearest it; those whose ray met nothing count as missed.
        var byStretch = stretches.Select(_ => new List<int>()).ToList();
        for (int c = 0; c < cells.Count; c++)
        {
            int best = -1;
            float near = 1.5f;
            for (int k = 0; k < stretches.Count; k++)
            {
                var s = stretches[k].S;
                float along = Mathf.Clamp(s.AlongOf(cells[c].At), 0f, s.Length);
                float off = (cells[c].At - (s.A + s.Along * along)).magnitude;
                if (off <= near) { near = off; best = k; }
            }
            if (best < 0) continue;
            byStretch[best].Add(c);
            if (!cells[c].Found && !onRaster) stretches[best].S.Missed++;
        }
        for (int k = 0; k < stretches.Count; k++)
        {
            var s = stretches[k].S;
            var mine = byStretch[k].OrderBy(c => s.AlongOf(cells[c].At)).ToList();
            s.CellIndex = mine.Select(c => cells[c].Index).ToArray();
            s.CellAt = mine.Select(c => Mathf.Clamp(s.AlongOf(cells[c].At), 0f, s.Length)).ToArray();
            s.CellPass = mine.Select(c => cells[c].Pass).ToArray();
            s.CellHit = mine.Select(c => cells[c].Found ? s.Into(cells[c].Hit) - s.Into(cells[c].At) : float.NaN).ToArray();
            s.CellWall = mine.Select(c => cells[c].Wall).ToArray();
            s.CellEdge = mine.Select(c => cells[c].Width).ToArray();
            var runs = new List<Run>();
            for (int a = 0; a < s.CellAt.Length;)
            {
                int b = a;
                while (b + 1 < s.CellAt.Length && s.CellAt[b + 1] - s.CellAt[b] <= 1f) b++;
                var run = new Run { From = Math.Max(0f, s.CellAt[a] - 0.5f * CellSide), To = Math.Min(s.Length, s.CellAt[b] + 0.5f * CellSide) };
                var behind = s.A + s.Along * (0.5f * (run.From + run.To)) + s.Down * (0.5f * s.Width);
                float stands = ground != null ? ground(behind.x, behind.y) : float.NaN, crest = h;
                for (int c = a; c <= b; c++) if (!float.IsNaN(s.CellPass[c])) crest = Math.Min(crest, s.CellPass[c]);
                run.EndBurried = !float.IsNaN(stands) && stands >= crest - 0.05f;
                runs.Add(run);
                a = b + 1;
            }
            s.Runs = runs.ToArray();
        }
        face.Stretches = stretches.Select(x => x.S).OrderBy(x => x.A.x).ThenBy(x => x.A.y).ToArray();
        return face;
    }

    static Vector2 Centre(Raster r, int cx, int cz) =>
        new Vector2(r.X0 + (cx + 0.5f) * CellSide, r.Z0 + (cz + 0.5f) * CellSide);

    /// <summary>Closes the gaps between stretches laid one after another: where one's end and the
    /// next one's start are within 2 m, both are moved to meet halfway.</summary>
    internal static void Close(List<Stretch> stretches)
    {
        for (int i = 0; i + 1 < stretches.Count; i++)
        {
            var a = stretches[i];
            var b = stretches[i + 1];
            var gap = b.A - a.B;
            if (gap.magnitude > 2f || gap.magnitude < 1e-5f) continue;
            var mid = a.B + 0.5f * gap;
            a.Length = Math.Max(0f, a.AlongOf(mid));
            float moved = b.AlongOf(mid);
            b.A = mid;
            b.Length = Math.Max(0f, b.Length - moved);
        }
    }

    /// <summary>Spreads what is aimed over the face (m3/s) over its stretches' columns by the head each
    /// has over its crest (head^1.5, as over a weir), each column at most what critical flow over it
    /// carries; what none can take is held. The crest tops read go into measured.</summary>
    internal static List<Pour> Pours(Face face, float h, float aimed, Func<Vector2, float> top,
        Func<Vector2, Vector2, float, float> tail, out int columns, out float length, out float held, List<float> measured)
    {
        columns = 0;
        length = 0;
        held = Math.Max(0f, aimed);
        var pours = new List<Pour>();
        if (face == null || float.IsNaN(h)) return pours;
        var laid = new List<(Stretch S, Pour P, float[] Weight)>();
        double total = 0;
        foreach (var s in face.Stretches)
        {
            if (!(s.Length > 0)) continue;
            int n = Math.Max(2, Mathf.CeilToInt(s.Length / CellSide) + 1);
            var p = new Pour { Name = "pour", Origin = s.A, Along = s.Along, Down = s.Down, Level = h, Width = s.Width };
            var weight = new float[n];
            var over = Over(top, s);
            for (int i = 0; i < n; i++)
            {
                float at = s.Length * i / (n - 1);
                var on = s.A + s.Along * at;
                float crest = PassOver(over, s, at);
                if (float.IsNaN(crest)) crest = top(on + s.Down * (0.5f * s.Width));
                measured?.Add(crest);
                if (float.IsNaN(crest)) crest = PassNear(s, at);
                float head = h - crest;
                float share = s.Length / (n - 1) * (i == 0 || i == n - 1 ? 0.5f : 1f);
                weight[i] = head > 0 ? head * Mathf.Sqrt(head) : 0f;
                total += weight[i] * share;
                p.Columns.Add(new Column { At = at, Top = crest, Q = 0, Share = weight[i] > 0 ? share : 0f, Tail = tail(on, s.Down, s.Width), Edge = EdgeNear(s, at), On = OnTop(top, on, s, crest) });
            }
            laid.Add((s, p, weight));
        }
        if (!(aimed > 0) || !(total > 0)) return pours;
        float placed = 0;
        foreach (var (s, p, weight) in laid)
        {
            for (int i = 0; i < p.Columns.Count; i++)
            {
                var c = p.Columns[i];
                if (!(c.Share > 0)) continue;
                c.Q = Math.Min((float)(aimed * weight[i] / total), Most(h - c.Top));
                p.Flow += c.Q * c.Share;
            }
            if (!(p.Flow > 0) || p.Columns.Count(c => c.Share > 0) < 2) continue;
            placed += p.Flow;
            columns += p.Columns.Count(c => c.Q > 0);
            length += s.Length;
            pours.Add(p);
        }
        held = Math.Max(0f, aimed - placed);
        return pours;
    }

    /// <summary>What the water must rise over to get across a stretch's top from the face to its back:
    /// the top read on the stretch's 0.5 m cells, and for each cell the lowest, over every way from the
    /// face's row across the top to it, of the highest top on that way (NaN where the top isn't known).</summary>
    static float[,] Over(Func<Vector2, float> top, Stretch s)
    {
        int nx = Math.Max(1, Mathf.CeilToInt(s.Length / CellSide)), nr = Math.Max(1, Mathf.RoundToInt(s.Width / CellSide));
        var y = new float[nx, nr];
        var pass = new float[nx, nr];
        var queue = new PriorityQueue<(int, int), float>();
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nr; j++)
            {
                y[i, j] = top(s.A + s.Along * ((i + 0.5f) * s.Length / nx) + s.Down * ((j + 0.5f) * s.Width / nr));
                pass[i, j] = float.NaN;
                if (j == 0 && !float.IsNaN(y[i, j])) { pass[i, j] = y[i, j]; queue.Enqueue((i, j), y[i, j]); }
            }
        while (queue.TryDequeue(out var c, out float at))
        {
            if (at > pass[c.Item1, c.Item2]) continue;
            for (int k = 0; k < 4; k++)
            {
                int i = c.Item1 + (k == 0 ? -1 : k == 1 ? 1 : 0), j = c.Item2 + (k == 2 ? -1 : k == 3 ? 1 : 0);
                if (i < 0 || j < 0 || i >= nx || j >= nr || float.IsNaN(y[i, j])) continue;
                float over = Math.Max(at, y[i, j]);
                if (!(over < pass[i, j]) && !float.IsNaN(pass[i, j])) continue;
                pass[i, j] = over;
                queue.Enqueue((i, j), over);
            }
        }
        return pass;
    }

    /// <summary>What a column at `at` along the stretch rises over to leave its top at the back.</summary>
    static float PassOver(float[,] pass, Stretch s, float at)
    {
        int nx = pass.GetLength(0);
        int i = Mathf.Clamp(Mathf.FloorToInt(at / Math.Max(s.Length, 1e-6f) * nx), 0, nx - 1);
        return pass[i, pass.GetLength(1) - 1];
    }

    /// <summary>How far from the face the top goes on at the crest's height past the stretch's width
    /// (a broad top drawn no wider than TopMost): 0 where it ends within the width.</summary>
    static float OnTop(Func<Vector2, float> top, Vector2 face, Stretch s, float crest)
    {
        if (float.IsNaN(crest)) return 0f;
        float on = s.Width;
        while (on < 60f)
        {
            var at = face + s.Down * (on + 0.5f * CellSide);
            float y = top(at);
            if (float.IsNaN(y) || Math.Abs(y - crest) > 0.05f) break;
            on += CellSide;
        }
        return on > s.Width + 0.5f * CellSide ? on : 0f;
    }

    static float PassNear(Stretch s, float at)
    {
        if (s.CellAt == null || s.CellPass == null || s.CellAt.Length == 0) return float.NaN;
        int best = 0;
        for (int i = 1; i < s.CellAt.Length && i < s.CellPass.Length; i++)
            if (Math.Abs(s.CellAt[i] - at) < Math.Abs(s.CellAt[best] - at)) best = i;
        return s.CellPass[best];
    }

    static float EdgeNear(Stretch s, float at)
    {
        if (s.CellAt == null || s.CellEdge == null || s.CellEdge.Length == 0) return 0f;
        int best = -1;
        for (int i = 0; i < s.CellAt.Length && i < s.CellEdge.Length; i++)
            if (!float.IsNaN(s.CellEdge[i]) && (best < 0 || Math.Abs(s.CellAt[i] - at) < Math.Abs(s.CellAt[best] - at))) best = i;
        return best >= 0 ? s.CellEdge[best] : 0f;
    }

    // =================================================== falls

    /// <summary>A column's path off a crest at floor: it runs on the top for the crest's width (or on,
    /// if farther) at its depth and speed, then falls free along Down until it meets the higher of the
    /// ground and the water below (the tail where no water is known). A hole's jet leaves the face at
    /// once. landed is where it ends; clear says it landed on ground, not in water.</summary>
    internal static List<Point> Fall(Vector2 face, Vector2 down, float width, float floor, float depth, float speed, float q,
        float tail, Height solid, out float landed, out bool clear, bool hole, float on, Height water)
    {
        var path = new List<Point>();
        speed = Math.Max(speed, 0.05f);
        depth = Math.Max(depth, 0.005f);
        float run = hole ? 0f : Math.Max(Math.Max(width, on), 0f);
        float brink = hole ? 0f : Math.Max(width, 0f);
        float white = RunWhite(speed);
        // On the top past the brink: the underside lies on the crest.
        int steps = Math.Max(1, Mathf.CeilToInt((run - brink) / 0.25f));
        for (int k = 0; k <= steps && run > brink; k++)
        {
            float s = brink + (run - brink) * k / steps;
            path.Add(new Point { S = s, Y = floor, Depth = depth, DirX = 1, DirY = 0, Drape = 1, Speed = speed, White = white });
        }
        if (path.Count == 0)
            path.Add(new Point { S = brink, Y = floor, Depth = depth, DirX = 1, DirY = 0, Drape = hole ? 0 : 1, Speed = speed, White = white });
        float x = run, y = floor, t = 0, drop = floor;
        landed = float.NaN;
        clear = false;
        for (int k = 0; k < 2000; k++)
        {
            float vy = -G * t;
            float v = Mathf.Sqrt(speed * speed + vy * vy);
            float dt = FallStep / v;
            t += dt;
            float nx = x + speed * dt, ny = drop - 0.5f * G * t * t;
            var at = face + down * nx;
            float ground = solid != null ? solid(at.x, at.y) : float.NaN;
            float below = Landing(solid, water, tail, at);
            float now = Mathf.Sqrt(speed * speed + G * G * t * t);
            float thick = Math.Max(q / now, 0.005f);
            var dir = new Vector2(speed, -G * t).normalized;
            if (!float.IsNaN(below) && ny <= below)
            {
                // Where it crosses: back along the last step to the surface.
                float f = Math.Abs(y - ny) > 1e-6f ? Mathf.Clamp01((y - below) / (y - ny)) : 1f;
                float sx = Mathf.Lerp(x, nx, f);
                clear = !float.IsNaN(ground) && ground >= below - 1e-4f;
                landed = below;
                path.Add(new Point { S = sx, Y = below, Depth = thick, DirX = dir.x, DirY = dir.y, Drape = clear ? 1 : 0,
                    Plunge = clear ? 0 : 1, Speed = now, White = FallWhite(speed, floor - below) });
                // On a step or shelf whose edge lies a little way on: it runs across it at the
                // speed it came with and falls again off the edge.
                if (!clear || !LevelTo(solid, face, down, sx, below, out float edge)) return path;
                float wet = Math.Max(Math.Max(q / speed, 0.005f), depth);
                for (float s = sx + 0.25f; s < edge; s += 0.25f)
                    path.Add(new Point { S = s, Y = below, Depth = wet, DirX = 1, DirY = 0, Drape = 1, Speed = speed, White = FallWhite(speed, floor - below) });
                path.Add(new Point { S = edge, Y = below, Depth = wet, DirX = 1, DirY = 0, Drape = 1, Speed = speed, White = FallWhite(speed, floor - below) });
                x = edge;
                y = drop = below;
                t = 0;
                landed = float.NaN;
                clear = false;
                continue;
            }
            path.Add(new Point { S = nx, Y = ny, Depth = thick, DirX = dir.x, DirY = dir.y, Speed = now, White = FallWhite(speed, floor - ny) });
            x = nx;
            y = ny;
            // Nothing under it within 60 m: it ends there.
            if (floor - ny > 60f) break;
        }
        landed = y;
        return path;
    }

    /// <summary>Whether the ground from s on along down stays at the height y it was landed on up
    /// to an edge within 8 m, where it drops away by more than a quarter metre (edge: s there).</summary>
    static bool LevelTo(Height solid, Vector2 face, Vector2 down, float s, float y, out float edge)
    {
        edge = s;
        if (solid == null) return false;
        for (float d = 0.05f; d <= 8f; d += 0.05f)
        {
            var at = face + down * (s + d);
            float g = solid(at.x, at.y);
            if (float.IsNaN(g) || g > y + 0.25f) return false;
            if (g < y - 0.25f)
            {
                edge = s + d - 0.05f;
                return true;
            }
        }
        return false;
    }

    internal static List<Point> Fall(Vector2 face, Vector2 down, float width, float floor, float depth, float speed, float q,
        float tail, Height solid, out float landed, bool hole, float on, Height water) =>
        Fall(face, down, width, floor, depth, speed, q, tail, solid, out landed, out _, hole, on, water);

    /// <summary>A drowned pour's path: it stays on its floor under the water below, its top going from
    /// the level over the crest down to the tail over the crest's width and a metre on.</summary>
    internal static List<Point> Drowned(float width, float floor, float top, float q, float tail)
    {
        var path = new List<Point>();
        float end = Math.Max(width, 0.05f) + 1f;
        float low = float.IsNaN(tail) ? floor : Math.Min(Math.Max(tail, floor), top);
        const int n = 6;
        for (int k = 0; k <= n; k++)
        {
            float u = (float)k / n;
            float depth = Math.Max(Mathf.Lerp(top, low, u) - floor, 0.01f);
            float speed = Math.Max(q, 1e-4f) / depth;
            path.Add(new Point { S = end * u, Y = floor, Depth = depth, DirX = 1, DirY = 0, Drape = 1, Speed = speed, White = 0.5f * RunWhite(speed) });
        }
        return path;
    }

    /// <summary>The point at arc length s along a path whose running arc lengths are arc.</summary>
    internal static Point Along(List<Point> path, float[] arc, float s)
    {
        if (path.Count == 1 || s <= 0) return path[0];
        for (int k = 1; k < path.Count; k++)
        {
            if (arc[k] < s && k < path.Count - 1) continue;
            float span = arc[k] - arc[k - 1];
            float u = span > 1e-6f ? Mathf.Clamp01((s - arc[k - 1]) / span) : 1f;
            Point a = path[k - 1], b = path[k];
            return new Point
            {
                S = Mathf.Lerp(a.S, b.S, u), Y = Mathf.Lerp(a.Y, b.Y, u), Depth = Mathf.Lerp(a.Depth, b.Depth, u),
                DirX = Mathf.Lerp(a.DirX, b.DirX, u), DirY = Mathf.Lerp(a.DirY, b.DirY, u), Drape = Mathf.Lerp(a.Drape, b.Drape, u),
                Plunge = Mathf.Lerp(a.Plunge, b.Plunge, u), Speed = Mathf.Lerp(a.Speed, b.Speed, u), White = Mathf.Lerp(a.White, b.White, u)
            };
        }
        return path[path.Count - 1];
    }

    // =================================================== overland sheets

    /// <summary>The way water runs over the ground from a point: 0.4 m steps, turning down the slope
    /// from the first way, until it reaches standing water (reached), climbs over where it started,
    /// leaves the known ground, stalls in a hollow or runs longest.</summary>
    internal static List<Vector2> OverlandLine(Height solid, Height surface, Vector2 from, Vector2 down, float longest,
        out bool reached, float start)
    {
        var line = new List<Vector2> { from };
        reached = false;
        var way = down.sqrMagnitude > 1e-8f ? down.normalized : Vector2.right;
        var at = from;
        for (float run = 0; run < longest; run += LineStep)
        {
            float g = solid(at.x, at.y);
            if (float.IsNaN(g)) break;
            // The slope from the ground round this point.
            float e = 0.5f;
            float gx = solid(at.x + e, at.y) - solid(at.x - e, at.y);
            float gz = solid(at.x, at.y + e) - solid(at.x, at.y - e);
            var fall = new Vector2(-gx, -gz);
            var was = way;
            if (!float.IsNaN(fall.x) && !float.IsNaN(fall.y) && fall.sqrMagnitude > 1e-6f)
                way = (way * 0.6f + fall.normalized * 0.4f).normalized;
            var next = at + way * LineStep;
            float ng = solid(next.x, next.y);
            if (ng > g + Climb)
            {
                // Something standing in its way: it keeps the way it had, or goes along the
                // foot of what stands there to the nearer side it can go on from.
                way = was;
                next = at + way * LineStep;
                ng = solid(next.x, next.y);
                if (ng > g + Climb && Round(solid, at, g, way, out var by))
                {
                    for (float d = LineStep; d < (by - at).magnitude; d += LineStep)
                        line.Add(at + (by - at).normalized * d);
                    line.Add(by);
                    at = by;
                    continue;
                }
            }
            // Where the way on climbs with no way round, it has stalled in a hollow; over a flat it runs on.
            if (float.IsNaN(ng) || ng > start || ng > g + 1e-3f) break;
            line.Add(next);
            at = next;
            float wet = surface != null ? surface(next.x, next.y) : float.NaN;
            if (!float.IsNaN(wet) && wet >= ng)
            {
                reached = true;
                break;
            }
        }
        return line;
    }

    /// <summary>How far a line's next step may rise over the ground it leaves (m).</summary>
    const float Climb = 0.05f;

    /// <summary>The nearer place along the foot of what stands in the way (either side, within 8 m,
    /// never climbing) from which the way on is open.</summary>
    static bool Round(Height solid, Vector2 at, float g, Vector2 way, out Vector2 by)
    {
        by = at;
        float best = float.MaxValue;
        var side = new Vector2(-way.y, way.x);
        foreach (var sign in new[] { 1f, -1f })
            for (float d = 0.1f; d <= 8f && d < best; d += 0.1f)
            {
                var p = at + side * (sign * d);
                float gp = solid(p.x, p.y);
                if (float.IsNaN(gp) || gp > g + Climb) break;
                var ahead = p + way * LineStep;
                float ga = solid(ahead.x, ahead.y);
                if (float.IsNaN(ga) || ga > gp + Climb) continue;
                best = d;
                by = p;
            }
        return best < float.MaxValue;
    }

    /// <summary>A sheet run off a landing along its line, carrying q, starting at the landing's speed.</summary>
    internal static Sheet Landed(Height solid, Height surface, List<Vector2> line, float q, float speed)
    {
        var sheet = new Sheet { Name = "landing", Flow = q };
        if (line == null || line.Count < 2) { sheet.Said = "no line to run on"; return sheet; }
        float width = Mathf.Clamp(q / 0.1f, 0.8f, 6f);
        Lay(sheet, solid, surface, line, q, width, width, speed);
        return sheet;
    }

    /// <summary>A sheet off a body's spout from a to b, down its line, carrying q from the level; it
    /// starts off out from the spout.</summary>
    internal static Sheet Overland(Height solid, Height water, Vector2 a, Vector2 b, List<Vector2> line, float level, float q, float off)
    {
        // Its points at most a metre apart across, so it meets the pond's edge all along its spout.
        var sheet = new Sheet { Name = "overland", Flow = q, Across = Math.Max(AcrossPoints, Mathf.CeilToInt((b - a).magnitude) + 1) };
        if (line == null || line.Count < 2) { sheet.Said = "no line to run on"; return sheet; }
        var start = line[0];
        var first = (line[1] - line[0]).normalized;
        var points = new List<Vector2> { start + first * off };
        points.AddRange(line.Skip(1).Where(p => Vector2.Dot(p - start, first) > off));
        if (points.Count < 2) points = line;
        float wide = Math.Max((b - a).magnitude, 0.5f);
        Lay(sheet, solid, water, points, q, wide, wide, float.NaN, level);
        if (sheet.Stations.Count > 0 && !float.IsNaN(level))
            sheet.Drop = level - sheet.Stations[sheet.Stations.Count - 1].Base.y;
        return sheet;
    }

    /// <summary>A test stream: water poured at from, run down the hill ahead for at most longest.</summary>
    internal static Sheet Stream(Height ground, Height surface, Vector2 from, Vector2 ahead, float longest, float q, float width)
    {
        var sheet = new Sheet { Name = "stream", Flow = q };
        float g = ground(from.x, from.y);
        if (float.IsNaN(g)) { sheet.Said = "no ground where it starts"; return sheet; }
        var line = OverlandLine(ground, surface, from, ahead, longest, out bool reached, g + 0.5f);
        if (line.Count < 2) { sheet.Said = "no way down the hill ahead"; return sheet; }
        Lay(sheet, ground, surface, line, q, width, width, float.NaN);
        sheet.Said = reached ? "it runs into standing water" : "it runs out on the ground";
        return sheet;
    }

    /// <summary>The first lip within 8 m ahead: where the ground (or a wall's top) drops a metre or more
    /// within a metre. crestAt is its height, fell how far below it the water or ground lies 1.5 m on.</summary>
    internal static bool FindCrest(Height solid, Height surface, Vector2 from, Vector2 ahead, out Vector2 crest, out float crestAt, out float fell)
    {
        crest = from;
        crestAt = float.NaN;
        fell = float.NaN;
        for (float d = 0f; d <= 8f; d += 0.25f)
        {
            var at = from + ahead * d;
            float here = solid(at.x, at.y);
            if (float.IsNaN(here)) continue;
            var on = at + ahead * 1f;
            float there = solid(on.x, on.y);
            if (float.IsNaN(there) || here - there < 1f) continue;
            var beyond = at + ahead * 1.5f;
            float low = Landing(solid, surface, float.NaN, beyond);
            crest = at;
            crestAt = here;
            fell = float.IsNaN(low) ? here - there : here - low;
            return true;
        }
        return false;
    }

    /// <summary>A test spill over a lip length wide at crest: head over it (critical flow), from the
    /// water behind it or its own test pond, falling off and running down to the water or ground below.</summary>
    internal static Sheet Spill(Height solid, Height surface, Vector2 crest, float crestAt, Vector2 ahead, float length, float head, float pond)
    {
        float q = Most(head) * length;
        var sheet = new Sheet { Name = "spill", Flow = q, HasLip = true };
        var across = new Vector2(-ahead.y, ahead.x);
        sheet.PondLevel = float.IsNaN(pond) ? crestAt + head : float.NaN;
        sheet.PondTo = crest - ahead * 0.5f;
        sheet.PondFrom = crest - ahead * 6f;
        sheet.PondHalf = 0.5f * length + 1f;
        float unit = q / length;
        float depth = BodyMesh.BrinkDepth(unit);
        float speed = unit / Math.Max(depth, 0.005f);
        // Behind the lip: the water coming to it over the crest.
        var behind = crest - ahead * 1.5f;
        sheet.Stations.Add(Section(behind, crestAt, ahead, across, length, head, unit / Math.Max(head, 0.01f), 0, 0, 0));
        sheet.Stations.Add(Section(crest, crestAt, ahead, across, length, depth, speed, RunWhite(speed), 0, 0));
        sheet.Brink = 1;
        var path = Fall(crest, ahead, 0f, crestAt, depth, speed, unit, float.NaN, solid, out float landed, out bool clear, false, 0f, surface);
        float tail = float.IsNaN(landed) ? crestAt : landed;
        sheet.Lip = new Lip
        {
            Middle = new Vector3(crest.x, crestAt, crest.y), Across = across, Down = ahead, Length = length,
            Low = crestAt, Tail = tail
        };
        float last = 0;
        foreach (var p in path.Skip(1))
        {
            if (p.S - last < 0.25f && p.S < path[path.Count - 1].S) continue;
            last = p.S;
            sheet.Stations.Add(Section(crest + ahead * p.S, p.Y, ahead, across, length, p.Depth, p.Speed, p.White, p.Drape, p.Plunge));
        }
        if (clear)
        {
            // Landed on ground: it runs on down to the water.
            var end = crest + ahead * path[path.Count - 1].S;
            var line = OverlandLine(solid, surface, end, ahead, 20f, out _, landed + 0.5f);
            if (line.Count >= 2)
            {
                var run = new Sheet();
                Lay(run, solid, surface, line, q, length, length, path[path.Count - 1].Speed);
                sheet.Stations.AddRange(run.Stations.Skip(1));
            }
        }
        Measure(sheet);
        sheet.Said = clear ? "it lands on the ground and runs on" : "it falls into the water below";
        return sheet;
    }

    /// <summary>A test breach: a pond depth deep behind from, let out through a gap width wide and run
    /// down the hill ahead for at most longest.</summary>
    internal static Sheet Breach(Height ground, Height surface, Vector2 from, Vector2 ahead, float width, float depth, float longest)
    {
        float g = ground(from.x, from.y);
        float q = DamBody.WeirC * width * depth * Mathf.Sqrt(depth);
        var sheet = new Sheet { Name = "breach", Flow = q };
        if (float.IsNaN(g)) { sheet.Said = "no ground where it starts"; return sheet; }
        sheet.PondLevel = g + depth;
        sheet.PondTo = from;
        sheet.PondFrom = from - ahead * 8f;
        sheet.PondHalf = 0.5f * width + 3f;
        var line = OverlandLine(ground, surface, from, ahead, longest, out bool reached, g + depth);
        if (line.Count < 2) { sheet.Said = "no way down the hill ahead"; return sheet; }
        Lay(sheet, ground, surface, line, q, width, Math.Max(width * 0.75f, 1f), float.NaN);
        sheet.Said = reached ? "it runs into standing water" : "it runs out on the ground";
        return sheet;
    }

    /// <summary>A flat rectangle from from to to, half wide on either side, in 2 m squares at height 0.</summary>
    internal static void Pond(Vector2 from, Vector2 to, float half, out Vector3[] vertices, out int[] triangles)
    {
        var along = to - from;
        float length = along.magnitude;
        var dir = length > 1e-5f ? along / length : Vector2.right;
        var across = new Vector2(-dir.y, dir.x);
        int nl = Math.Max(1, Mathf.CeilToInt(length / 2f)), na = Math.Max(1, Mathf.CeilToInt(2f * half / 2f));
        vertices = new Vector3[(nl + 1) * (na + 1)];
        for (int i = 0; i <= nl; i++)
            for (int j = 0; j <= na; j++)
            {
                var p = from + dir * (length * i / nl) + across * (-half + 2f * half * j / na);
                vertices[i * (na + 1) + j] = new Vector3(p.x, 0f, p.y);
            }
        var tris = new List<int>();
        for (int i = 0; i < nl; i++)
            for (int j = 0; j < na; j++)
            {
                int a = i * (na + 1) + j, b = a + 1, c = a + na + 1, d = c + 1;
                tris.AddRange(new[] { a, b, c, b, d, c });
            }
        triangles = tris.ToArray();
    }

    /// <summary>Lays stations along a line: the width going from wide to narrow over the first few
    /// metres, the depth and speed of a sheet that wide on the slope there (Manning), starting from
    /// speed where one is given, and never slower than its fall from level gives.</summary>
    static void Lay(Sheet sheet, Height solid, Height water, List<Vector2> line, float q, float wide, float narrow, float speed, float level = float.NaN)
    {
        float run = 0, came = float.NaN;
        var heading = Vector2.right;
        for (int k = 0; k < line.Count; k++)
        {
            var p = line[k];
            float g = solid(p.x, p.y);
            if (float.IsNaN(g)) break;
            var dir = k + 1 < line.Count ? (line[k + 1] - p).normalized : (p - line[Math.Max(0, k - 1)]).normalized;
            if (dir.sqrMagnitude < 1e-6f) dir = Vector2.right;
            if (k > 0) run += (p - line[k - 1]).magnitude;
            float w = Mathf.Lerp(wide, narrow, Mathf.Clamp01(run / 4f));
            var q2 = k + 1 < line.Count ? line[k + 1] : p;
            float g2 = solid(q2.x, q2.y);
            float g0 = k > 0 ? solid(line[k - 1].x, line[k - 1].y) : float.NaN;
            float slope = k + 1 < line.Count && !float.IsNaN(g2) ? Math.Max((g - g2) / LineStep, 0.005f)
                : !float.IsNaN(g0) ? Math.Max((g0 - g) / LineStep, 0.005f) : 0.005f;
            // A step the ground does not fall along (the line led along the foot of what stands in
            // its way) keeps the heading and the slope the sheet came with.
            if (k > 0 && k + 1 < line.Count && !(g - g2 > 1e-3f) && !float.IsNaN(came)) { dir = heading; slope = came; }
            else { heading = dir; came = slope; }
            float unit = q / Math.Max(w, 0.1f);
            float depth = Mathf.Pow(unit * Rough / Mathf.Sqrt(slope), 0.6f);
            float v = unit / Math.Max(depth, 0.005f);
            if (!float.IsNaN(speed) && speed > v && k < 4)
            {
                // Still carrying the speed it came with, slowing to the slope's own over a few stations.
                v = Mathf.Lerp(speed, v, k / 4f);
                depth = unit / v;
            }
            // Run off a pond, it goes at what its fall from the pond's level gives, a thin sheet on the ground.
            if (level - g > 0f && Mathf.Sqrt(2f * G * (level - g)) > v)
            {
                v = Mathf.Sqrt(2f * G * (level - g));
                depth = unit / v;
            }
            float wet = water != null ? water(p.x, p.y) : float.NaN;
            bool under = !float.IsNaN(wet) && wet > g + 0.03f;
            sheet.Stations.Add(Section(p, g, dir, new Vector2(-dir.y, dir.x), w, depth, v, RunWhite(v) + Mathf.Clamp01(slope - 0.3f) * 0.3f, 1f, under ? 1f : 0f));
            if (under) break;
        }
        Measure(sheet);
    }

    static Station Section(Vector2 at, float y, Vector2 along, Vector2 across, float width, float depth, float speed, float white, float drape, float plunge) =>
        new Station { Base = new Vector3(at.x, y, at.y), Along = along, Across = across, Width = width, Depth = depth, Speed = speed, White = Mathf.Clamp01(white), Drape = drape, Plunge = plunge };

    static void Measure(Sheet sheet)
    {
        float length = 0;
        for (int k = 1; k < sheet.Stations.Count; k++)
            length += (sheet.Stations[k].Base - sheet.Stations[k - 1].Base).magnitude;
        sheet.Length = length;
        sheet.Drop = sheet.Stations.Count > 0 ? sheet.Stations[0].Base.y - sheet.Stations[sheet.Stations.Count - 1].Base.y : 0f;
    }

    // =================================================== meshes

    /// <summary>A sheet's mesh arrays about origin: AcrossPoints points across each station, its top
    /// the depth over its base (thinner at its edges, never under the ground), its flow coordinates
    /// across (m) and the time run down it, its shape depth, speed, drape and white. Null under two stations.</summary>
    internal static Arrays Build(Sheet sheet, Height solid, Vector3 origin)
    {
        if (sheet == null || sheet.Stations.Count < 2) return null;
        int n = sheet.Stations.Count, m = sheet.Across > 0 ? sheet.Across : AcrossPoints;
        var points = new Vector3[n * m];
        var flow = new Vector2[n * m];
        var shape = new Vector4[n * m];
        var look = new Vector4[n * m];
        float time = 0;
        for (int k = 0; k < n; k++)
        {
            var st = sheet.Stations[k];
            if (k > 0)
            {
                var prev = sheet.Stations[k - 1];
                time += (st.Base - prev.Base).magnitude / Math.Max(0.5f * (st.Speed + prev.Speed), 0.3f);
            }
            // On the ground it spreads across only as far as nothing stands a metre over it, so it
            // narrows where it squeezes past a block.
            float lo = 0.5f * st.Width, hi = lo;
            if (st.Drape > 0.5f && solid != null)
            {
                lo = Spread(solid, st, -1f);
                hi = Spread(solid, st, 1f);
            }
            for (int j = 0; j < m; j++)
            {
                float u = (float)j / (m - 1) - 0.5f;
                var xz = new Vector2(st.Base.x, st.Base.z) + st.Across * Mathf.Clamp(u * st.Width, -lo, hi);
                float taper = 1f - 0.6f * (2f * u) * (2f * u);
                float y = st.Base.y;
                // Off the lip it hangs in the air; on the ground it keeps over it.
                if (st.Drape > 0.5f && solid != null)
                {
                    float g = solid(xz.x, xz.y);
                    if (!float.IsNaN(g) && g - st.Base.y < 1f) y = g;
                }
                int i = k * m + j;
                points[i] = new Vector3(xz.x, y + st.Depth * taper, xz.y) - origin;
                flow[i] = new Vector2(u * st.Width, time);
                shape[i] = new Vector4(st.Depth * taper, st.Speed, st.Drape, st.White);
                look[i] = new Vector4(st.White, k == sheet.Brink && sheet.HasLip ? 1f : 0f, 0f, st.Plunge);
            }
        }
        var triangles = new List<int>((n - 1) * (m - 1) * 6);
        for (int k = 0; k + 1 < n; k++)
            for (int j = 0; j + 1 < m; j++)
            {
                int a = k * m + j, b = a + 1, c = a + m, d = c + 1;
                triangles.AddRange(new[] { a, b, c, b, d, c });
            }
        var normals = new Vector3[n * m];
        var tangents = new Vector4[n * m];
        for (int k = 0; k < n; k++)
            for (int j = 0; j < m; j++)
            {
                int i = k * m + j;
                var du = points[k * m + Math.Min(j + 1, m - 1)] - points[k * m + Math.Max(j - 1, 0)];
                var dv = points[Math.Min(k + 1, n - 1) * m + j] - points[Math.Max(k - 1, 0) * m + j];
                var normal = Vector3.Cross(dv, du).normalized;
                if (normal.y < 0) normal = -normal;
                if (normal.sqrMagnitude < 0.5f) normal = Vector3.up;
                normals[i] = normal;
                var t = du.normalized;
                tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        return new Arrays
        {
            Points = points, Normals = normals, Tangents = tangents, Flow = flow, Lift = new Vector2[n * m],
            Shape = shape, Look = look, Triangles = triangles.ToArray(), Bounds = BoundsOf(points), Across = m, Stations = n
        };
    }

    /// <summary>How far across a station, to one side, the ground stays under a metre over its base (m).</summary>
    static float Spread(Height solid, Station st, float side)
    {
        for (float d = 0.1f; d <= 0.5f * st.Width; d += 0.1f)
        {
            var at = new Vector2(st.Base.x, st.Base.z) + st.Across * (side * d);
            if (solid(at.x, at.y) - st.Base.y >= 1f) return d - 0.1f;
        }
        return 0.5f * st.Width;
    }

    /// <summary>Several arrays as one, their triangles renumbered; null when none is given.</summary>
    internal static Arrays Join(IEnumerable<Arrays> all)
    {
        var parts = all.Where(a => a != null && a.Points != null).ToList();
        if (parts.Count == 0) return null;
        if (parts.Count == 1) return parts[0];
        var triangles = new List<int>();
        int offset = 0;
        foreach (var a in parts)
        {
            foreach (var t in a.Triangles) triangles.Add(t + offset);
            offset += a.Points.Length;
        }
        T[] Cat<T>(Func<Arrays, T[]> of) => parts.SelectMany(a => of(a) ?? new T[a.Points.Length]).ToArray();
        var bounds = parts[0].Bounds;
        foreach (var a in parts.Skip(1)) bounds.Encapsulate(a.Bounds);
        return new Arrays
        {
            Points = Cat(a => a.Points), Normals = Cat(a => a.Normals), Tangents = Cat(a => a.Tangents), Flow = Cat(a => a.Flow),
            Lift = Cat(a => a.Lift), Shape = Cat(a => a.Shape), Look = Cat(a => a.Look), Triangles = triangles.ToArray(),
            Bounds = bounds, Across = 0, Stations = parts.Sum(a => a.Stations)
        };
    }

    static Bounds BoundsOf(Vector3[] points)
    {
        var min = points[0];
        var max = points[0];
        foreach (var p in points)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        var bounds = new Bounds((min + max) * 0.5f, max - min);
        bounds.Expand(1f);
        return bounds;
    }

    /// <summary>The arrays as a mesh: flow in the first uv set, lift in the second, shape and look in the third and fourth.</summary>
    internal static Mesh ToMesh(Arrays a, string name)
    {
        var mesh = new Mesh { name = name };
        if (a.Points.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = a.Points;
        mesh.normals = a.Normals;
        mesh.tangents = a.Tangents;
        mesh.SetUVs(0, new List<Vector2>(a.Flow));
        mesh.SetUVs(1, new List<Vector2>(a.Lift));
        mesh.SetUVs(2, new List<Vector4>(a.Shape));
        mesh.SetUVs(3, new List<Vector4>(a.Look));
        mesh.triangles = a.Triangles;
        mesh.bounds = a.Bounds;
        return mesh;
    }

    static Texture2D detail, detailFine;

    /// <summary>The sheets' detail texture, a tiling streaked noise made once (fine: a finer grain).</summary>
    internal static Texture2D DetailTexture(bool fine)
    {
        var made = fine ? detailFine : detail;
        if (made != null) return made;
        const int size = 64;
        made = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = fine ? "Dalvavo sheet detail (fine)" : "Dalvavo sheet detail" };
        var rng = new System.Random(fine ? 7 : 3);
        var cells = new float[size];
        for (int i = 0; i < size; i++) cells[i] = (float)rng.NextDouble();
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Streaks run down the sheet (along y): noise across, slowly varying along.
                float across = cells[(x * (fine ? 2 : 1)) % size];
                float along = 0.5f + 0.5f * Mathf.Sin((y + across * size) * Mathf.PI * 2f / size);
                float v = Mathf.Clamp01(0.6f * across + 0.4f * along);
                made.SetPixel(x, y, new Color(v, v, v, v));
            }
        made.Apply();
        if (fine) detailFine = made; else detail = made;
        return made;
    }
}
