/*
 * Builds synthetic dams in memory and runs one spill scenario over them from start to finish.
 * MakeTestDam lays the wall and any blocks on a half-metre raster and marks crest cells where the
 * wall meets open ground. It groups crest length by rounded sill height, splits the given crest
 * flow among those sills by weir flow, and encodes the upstream ground as a four-metre byte shell.
 * SpillCase takes that dam through DamBody.Fit, DamBody.Pours and BodyMesh.WallLine, builds the
 * body chunks twice through a TimedBuild whose fields it fills first, then the lips and drape. It
 * folds geometry, flow delivery, conservation and determinism checks into one PASS/FAIL line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

internal static partial class BodyTests
{
    #region standing

    internal const float RimTop = 33.65f, PitFloor = 31.02f;
    internal const float BowlLevel = 31.5f;
    internal const int BowlSide = 40;
    internal const float BowlX0 = -42, BowlZ0 = 22;
    internal const float PitLevel = 33.648f;
    internal const float ValleyLevel = 34f;
    #endregion

    #region tests

    /// <summary>A dam the tests can build without the game: its wall raster, the shell upstream of it,
    /// the crest's ladder of sills and the outlets that share the crest's flow, plus the gap's own.</summary>
    internal static TestDam MakeTestDam(float cx, float cz, float angle, float length, float thick, float top,
        float h, float tail, float crestQ, float gap, float sill, float[] lengths = null, float[] tops = null,
        float floor = 29.9f, float rise = 2f, float foot = 29.6f, float natural = float.NaN,
        float missed = 0, bool openEnd = false, IEnumerable<(float, float, float, float, float, float)> blocks = null,
        bool boxShort = false)
    {
        // Along is the unit direction of the wall from an angle in degrees; angle 0 gives (1, 0).
        var t = new TestDam
        {
            C = new Vector2(cx, cz), Along = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)),
            Length = length, Thick = thick, Top = top, Gap = gap, Sill = sill, Lengths = lengths, Tops = tops,
            Base = foot
        };
        // Each block tuple is read below as along-from, along-to, across-from, across-to, and
        // Item6 as its top.
        if (blocks != null) t.Blocks.AddRange(blocks);
        // How far downstream the footprint reaches: the wall's thickness, or the deepest block
        // edge if that is farther.
        float reach = t.Blocks.Count > 0 ? Math.Max(thick, t.Blocks.Max(b => b.Item4)) : thick;
        // Down is Along turned a quarter clockwise, so angle 0 gives Down (0, -1); every across
        // distance is measured along it.
        t.Down = new Vector2(t.Along.y, -t.Along.x);
        // Where the flat bed ends on each side: with length 20 the bed stays flat for |along| up
        // to 8 and rises beyond.
        float banks = 0.5f * length - 2f;
        // Both are local functions that capture t, floor, rise and banks, so banks must already be
        // assigned here.
        t.Ground = TestGround;
        t.BedAt = TestBed;
        // The raster's bounds: the wall and its blocks, four metres around.
        float dm = 0.5f * length;
        float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
        // The footprint's four corners: along from -dm-0.2 to dm+0.2, or short of the far end by
        // missed plus 4 m when boxShort, and across from -0.2 to reach+0.2.
        foreach (float l in new[] { -dm - 0.2f, (boxShort ? dm - missed - 4f : dm) + 0.2f })
            foreach (float a in new[] { -0.2f, reach + 0.2f })
            {
                var p = t.C + t.Along * l + t.Down * a;
                x0 = Math.Min(x0, p.x); x1 = Math.Max(x1, p.x);
                z0 = Math.Min(z0, p.y); z1 = Math.Max(z1, p.y);
            }
        // Snaps the origin down to the half-metre grid with a 4 m margin: x0 = -13.3 gives
        // floor(-34.6) = -35, so bx0 = -17.5.
        float bx0 = (float)Math.Floor((x0 - 4) / 0.5f) * 0.5f, bz0 = (float)Math.Floor((z0 - 4) / 0.5f) * 0.5f;
        int bw = (int)Math.Ceiling((x1 + 4 - bx0) / 0.5f), bh = (int)Math.Ceiling((z1 + 4 - bz0) / 0.5f);
        var wall = new bool[bw * bh];
        var below = new bool[bw * bh];
        for (int i = 0; i < bw * bh; i++)
        {
            // Cell centres sit half a cell in from the cell's corner.
            var p = new Vector2(bx0 + (i % bw + 0.5f) * 0.5f, bz0 + (i / bw + 0.5f) * 0.5f);
            var across = t.Across(p);
            var along = t.Along_(p);
            // In the footprint: inside the wall slab or any block rectangle, each widened by 0.2
            // m.
            bool in_ = (-0.2f <= across && across <= thick + 0.2f && Math.Abs(along) <= dm + 0.2f)
                || t.Blocks.Any(b => across >= b.Item3 - 0.2f && across <= b.Item4 + 0.2f && along >= b.Item1 - 0.2f && along <= b.Item2 + 0.2f);
            // With a missed end or an open end, cells past dm - missed along the wall are dropped
            // from both rasters.
            bool inner = !(missed > 0 || openEnd) || along <= dm - missed;
            // A NaN natural makes the comparison false, so every footprint cell is wall; otherwise
            // only cells whose land lies below natural.
            wall[i] = inner && in_ && !(t.Land(p) >= natural);
            // Below marks the downstream side that is not wall. With a natural level, it also
            // excludes the footprint and land at or above the top.
            below[i] = inner && !wall[i] && across > 0 && (float.IsNaN(natural) || (!in_ && !(t.Land(p) >= top)));
        }
        // Crest cells are wall cells with at least one in-grid four-neighbour that is neither wall
        // nor below, i.e. open upstream ground.
        var crest = new List<int>();
        for (int i = 0; i < bw * bh; i++)
        {
            if (!wall[i]) continue;
            int gx = i % bw, gz = (int)((double)i / bw);
            bool edge = false;
            for (int d = 0; d < 4; d++)
            {
                int x = gx + (d == 0 ? -1 : d == 1 ? 1 : 0), z = gz + (d == 2 ? -1 : d == 3 ? 1 : 0);
                edge |= x >= 0 && z >= 0 && x < bw && z < bh && !wall[z * bw + x] && !below[z * bw + x];
            }
            if (edge) crest.Add(i);
        }
        // One pass height per crest cell, in the same order as crest.
        var pass = crest.Select(CrestPass).ToArray();
        // The shell: ground upstream of the wall on a four-metre grid at five centimetres a step.
        float rr = Math.Max(64f, 0.5f * length + 24f);
        // Shell size in four-metre cells: length 100 gives rr 74 and t_ = ceil(37) = 37 a side.
        int t_ = Mathf.CeilToInt(2 * rr / 4);
        float rx = Mathf.Floor((cx - rr) / 4) * 4, rz = Mathf.Floor((cz - rr) / 4) * 4;
        var e = new byte[t_ * t_];
        for (int i = 0; i < t_ * t_; i++)
        {
            var p = new Vector2(rx + 4 * (i % t_) + 2, rz + 4 * (i / t_) + 2);
            // Height in 5 cm steps above 29 m: land 30.0 gives ceil(20 - 0.0001) = 20; the small
            // offset keeps exact steps from rounding up.
            float across = t.Across(p), land = t.Land(p), e_ = Mathf.Ceil((land - 29f) / 0.05f - 0.0001f);
            // 255 marks a cell left out: downstream of the wall's upstream face, more than 40 m
            // upstream, or higher than 254 steps. Land below 29 m clamps to 0.
            e[i] = across >= 0 || across < -40 || e_ > 254 ? (byte)255 : (byte)Math.Max(0, e_);
        }
        // Raster and Record hold the same wall and below arrays, and the Record's H0 and Dh match
        // the shell encoding above.
        var d_ = new DamBody.Dam()
        {
            Raster = new SheetMesh.Raster() { X0 = bx0, Z0 = bz0, W = bw, H = bh, Wall = wall, Below = below, Crest = crest.ToArray(), Pass = pass },
            Record = new BodyMesh.Record() { X0 = rx, Z0 = rz, W = t_, H = t_, E = e, H0 = 29f, Dh = 0.05f, BX0 = bx0, BZ0 = bz0, BW = bw, BH = bh, Wall = wall, Below = below }
        };
        // A gap makes the dam not whole and places the gap at the dam's centre.
        if (gap > 0)
        {
            d_.Whole = false; d_.Gap = gap; d_.Sill = sill;
            d_.GapX = t.C.x; d_.GapZ = t.C.y;
        }
        // The ladder: every cell's crest length added up at its sill.
        var count = new SortedDictionary<int, int>();
        for (int i = 0; i < crest.Count; i++)
        {
            int cell = crest[i], gx = cell % bw, gz = cell / bw;
            // Sills are keyed in whole centimetres, so passes 33.654 and 33.649 both fall under
            // 3365.
            int key = Mathf.RoundToInt(pass[i] * 100);
            for (int d = 0; d < 4; d++)
            {
                int x = gx + (d == 0 ? -1 : d == 1 ? 1 : 0), z = gz + (d == 2 ? -1 : d == 3 ? 1 : 0);
                // Each open, flooded neighbour adds one half-metre cell edge. A crest cell with
                // two such neighbours counts twice.
                if (x >= 0 && z >= 0 && x < bw && z < bh && !wall[z * bw + x] && !below[z * bw + x]
                    && Spills(x, z)) { count.TryGetValue(key, out var v); count[key] = v + 1; }
            }
        }
        // The crest's flow shared among the ladder's sills by their weirs; the gap gets its own.
        var outlets = new List<DamBody.Outlet>();
        // The total of every flooded sill's weir flow, used below to turn each weir into a share.
        var nerror = count.Where(HasHead).Sum(HeadLength);
        // Each flooded sill takes crestQ in proportion to its weir: weirs of 2 and 6 take a
        // quarter and three quarters, so the outlets add up to crestQ.
        if (crestQ > 0 && nerror > 0)
            foreach (var row in count)
                if (h > row.Key / 100f) outlets.Add(new DamBody.Outlet
                    { Q = crestQ * DamBody.Weir(h, tail, row.Key / 100f, row.Value * 0.5f) / nerror, Sill = row.Key / 100f });
        // The gap's flow comes from its own weir at the gap width, not from crestQ, and it has no
        // soffit.
        if (gap > 0) outlets.Add(new DamBody.Outlet
            { Q = DamBody.Weir(h, tail, sill, gap), Sill = sill, Soffit = float.PositiveInfinity });
        d_.Outlets = outlets.ToArray();
        // Every crest height's run length.
        t.RunLevel = count.Keys.Select(k => k / 100f).ToArray();
        // The SortedDictionary keeps keys ascending, so RunLevel runs low to high and each width
        // is cells times 0.5 m.
        t.RunWidth = count.Values.Select(v => v * 0.5f).ToArray();
        // The lowest sill, or infinity when no crest cell spills.
        d_.CrestLow = t.RunLevel.Length > 0 ? t.RunLevel[0] : float.PositiveInfinity;
        t.D = d_;
        return t;

        // The test valley: a flat bed at `floor` between the banks, rising `rise` a metre past them.
        float TestBed(float x, float z) => floor + rise * Math.Max(0f, Math.Abs(t.Along_(new Vector2(x, z))) - banks);
        float TestGround(int x, int z) => t.BedAt(x, z);
        // A crest cell's pass: the wall's top over it, or the highest block's there.
        float CrestPass(int cell)
        {
            var p = new Vector2(bx0 + (cell % bw + 0.5f) * 0.5f, bz0 + (cell / bw + 0.5f) * 0.5f);
            float along = t.Along_(p), across = t.Across(p);
            // Negative infinity when the cell is outside the slab, so only a covering block can
            // set its pass.
            float top = -0.2f <= across && across <= thick + 0.2f ? t.TopAt(along) : float.NegativeInfinity;
            foreach (var b in t.Blocks)
                if (across >= b.Item3 - 0.2f && across <= b.Item4 + 0.2f && along >= b.Item1 - 0.2f && along <= b.Item2 + 0.2f)
                    top = Math.Max(top, b.Item6);
            return top;
        }
        // A cell the pond spills from: water stands there, its ground under the pond.
        bool Spills(int x, int z) => t.Land(new Vector2(bx0 + (x + 0.5f) * 0.5f, bz0 + (z + 0.5f) * 0.5f)) < h;
        // A sill the pond stands over, and what its run of crest passes.
        bool HasHead(KeyValuePair<int, int> row) => h > row.Key / 100f;
        // The weir flow of one sill's run, added up into nerror.
        float HeadLength(KeyValuePair<int, int> row) => DamBody.Weir(h, tail, row.Key / 100f, row.Value * 0.5f);
    }

    /// <summary>One spill on a <see cref="MakeTestDam"/> dam, walked to its wall line, cooked into its
    /// body and drape, and verified - the checks every body scenario shares.</summary>
    internal static SpillResult SpillCase(string name, TestDam t, float h, float tail, bool gameTail = false, bool exact = true,
        Func<Vector2, Vector2, float, float> water = null, SheetMesh.Height under = null)
    {
        // Filled as the checks go; an early failure returns it with only the name, level and face
        // set.
        var g = new SpillResult() { Name = name, T = t, Level = h, Tail = tail };
        var d = t.D;
        // State the local functions below share. Its zones, grids and line are set before Build
        // runs, and its drape before Detached and Foot are used.
        var c = new TimedBuild { tail = tail, t = t, h = h };
        float GameTail(Vector2 at, Vector2 down, float width) => c.TailAt(at, down, width);
        float FlatTail(Vector2 at, Vector2 down, float width) => c.FlatTail(at, down, width);
        float FitLevel(float x, float z) => c.Bed(x, z);
        float SolidAt(Vector2 at) => c.Solid(at);
        // A caller's water function wins; otherwise the game's tail or the flat one.
        water = water ?? (gameTail ? new Func<Vector2, Vector2, float, float>(GameTail) : FlatTail);
        // The sections, the wall's line, the body.
        var face = DamBody.Fit(d, h, new SheetMesh.Ray(t.Ray), new SheetMesh.Height(FitLevel));
        g.Face = face;
        // The longest stretch is the one measured; no stretch at all fails at once.
        var stretch = face.Stretches.OrderByDescending(x => x.Length).FirstOrDefault();
        if (stretch == null) { g.Said = $"  FAIL  {name}: no face found"; return g; }
        // Off is the stretch start's distance from the wall line along Down. The absolute dot
        // makes a reversed stretch count as 0° turned, and Clamp01 keeps Acos in range.
        float off = Math.Abs(Vector2.Dot(stretch.A - t.C, t.Down));
        float turn = Mathf.Acos(Mathf.Clamp01(Math.Abs(Vector2.Dot(stretch.Along, t.Along)))) * Mathf.Rad2Deg;
        var pours = DamBody.Pours(d, face, h, new Func<Vector2, float>(SolidAt), water, out var sums);
        var line = BodyMesh.WallLine.Make(face, h, pours);
        g.Pours = pours;
        g.Line = line;
        var s = d.Record;
        // A sorted set so zones, and the chunks built from them, come in the same order every run.
        var zones = new SortedSet<long>();
        for (int i = 0; i < s.E.Length; i++)
        {
            if (s.E[i] == 255) continue;
            float px = s.X0 + 4 * (i % s.W), pz = s.Z0 + 4 * (i / s.W);
            // Each kept shell cell touches zones from 8 m before its corner to 12 m past it, i.e.
            // its 4 m span with an 8 m margin each side.
            for (int zx = DamBody.ZoneOf(px - 8); zx <= DamBody.ZoneOf(px + 12); zx++)
                for (int zz = DamBody.ZoneOf(pz - 8); zz <= DamBody.ZoneOf(pz + 12); zz++)
                    zones.Add(DamBody.Key(zx, zz));
        }
        var ground = new Dictionary<long, float[]>();
        var natural = new Dictionary<long, float[]>();
        foreach (long k in zones)
        {
            // Zone keys are read back as the high 32 bits for x and the low 32 bits for z.
            int cx = (int)(k >> 32), cz = (int)k;
            for (int nx = cx - 1; nx <= cx + 1; nx++)
                for (int nz = cz - 1; nz <= cz + 1; nz++)
                {
                    long nk = DamBody.Key(nx, nz);
                    if (ground.ContainsKey(nk)) continue;
                    // Each zone and its eight neighbours get a 65 by 65 ground grid at 1 m steps,
                    // from 32 m before the zone's origin to 32 m past it inclusive. The natural
                    // grid is a flat 33 by 33 at tail - 0.5.
                    var grid = new float[65 * 65];
                    for (int j = 0; j < 65; j++)
                        for (int i = 0; i < 65; i++)
                            grid[j * 65 + i] = t.Ground(nx * 64 - 32 + i, nz * 64 - 32 + j);
                    ground[nk] = grid;
                    natural[nk] = Enumerable.Repeat(tail - 0.5f, 33 * 33).ToArray();
                }
        }
        c.zones = zones; c.s = s; c.ground = ground; c.natural = natural; c.line = line;
        List<DamBody.Chunk> Sections(out double took) => c.Build(out took);
        var sections = Sections(out var ms);
        // A second build compared chunk by chunk on Hash and CellsHash; only the first one's
        // timing is reported.
        var sectionsAgain = Sections(out _);
        bool deterministic = sections.Count == sectionsAgain.Count
            && sections.Zip(sectionsAgain, (a, b) => a.Hash == b.Hash && a.CellsHash == b.CellsHash).All(x => x);
        g.Chunks = sections;
        // The body's edges against the wall line: on the wall's middle plane and on the crest's downstream edge.
        var pieces = sections.Where(z => z.Piece != null).Select(z => z.Piece).ToList();
        int degree = 0, shared = 0, solo = 0, thick = 0;
        float worst = 0, distant = 0;
        var m_ = pieces;

        for (int i = 0; i < m_.Count; i++)
        {
            foreach (var rim in m_[i].Rims)
            {
                // Only rims on bound 2 (the wall's middle plane) or bound 3 (the crest's
                // downstream edge) whose inner bound matches are checked.
                if (rim.Bound != 2 && rim.Bound != 3 || rim.Inner != rim.Bound) continue;
                var v = m_[i].Points[rim.Point];
                if (!BodyMesh.Nearest(line, m_[i].X0 + v.x, m_[i].Z0 + v.z, out int w, out var al, out var ac)) continue;
                var crest = line.Stretches[w];
                if (rim.Bound == 2)
                {
                    // On the middle plane the point should sit at half the crest's width across.
                    // Width 0.6 with ac 0.31 is 1 cm off and still counts.
                    float gap = Math.Abs(ac - 0.5f * crest.Width);
                    worst = Math.Max(worst, gap);
                    if (gap <= 0.01f) degree++; else shared++;
                }
                else
                {
                    // On the downstream edge it should sit at the crest's width, at least 5 cm.
                    float gap = Math.Abs(ac - Math.Max(crest.Width, 0.05f));
                    distant = Math.Max(distant, gap);
                    if (gap <= 0.01f) solo++; else thick++;
                }
            }
        }
        int extra = 0, extraC = 0;
        float extraDepth = 0;
        var points = new List<Vector3>();
        var triangles = new List<int>();
        foreach (var q in m_)
        {
            points.AddRange(q.Points);
            triangles.AddRange(q.Triangles);
            // These merged points and triangles feed only the counts in the report.
            extraC += q.Triangles.Length / 3;
            for (int b = 0; b < q.Triangles.Length; b += 3)
            {
                var v = (q.Points[q.Triangles[b]] + q.Points[q.Triangles[b + 1]] + q.Points[q.Triangles[b + 2]]) / 3;
                // Piece points hold heights relative to the level h.
                float px = q.X0 + v.x, pz = q.Z0 + v.z, h_ = h + v.y;
                // A triangle counts as drawn over dry ground when solid ground lies more than 2 cm
                // under its centroid and it lies more than 2 cm downstream of t.Back.
                if (!(t.Solid(px, pz) < h_ - 0.02f)) continue;
                var a = Vector2.Dot(new Vector2(px, pz) - t.C, t.Down) - t.Back;
                if (!(a > 0.02f)) continue;
                extra++;
                extraDepth = Math.Max(extraDepth, a);
            }
        }
        var (bordersFound, unshared) = Borders(m_);
        var lips = BodyMesh.Lips(m_, line, h, under ?? new SheetMesh.Height(t.Solid));
        foreach (var hole in pours.Where(o => o.Orifice))
            lips.AddRange(BodyMesh.HoleLips(hole, lips.Count));
        var drawn = default(BodyMesh.Drawn);
        // A drape needs two lips at least; otherwise it stays null and drawn keeps its defaults.
        var drape = lips.Count >= 2 ? BodyMesh.Drape(lips, under ?? new SheetMesh.Height(t.Solid), lips[0].Top, out drawn)
            : null;
        g.Lips = lips;
        g.Drape = drape;
        g.Drawn = drawn;
        c.drawn = drawn; c.drape = drape;
        bool Detached((int, float) lip) => c.Drawn(lip);
        Vector3 Foot(int q) => c.Draped(q);
        g.Ms = ms;
        g.Triangles = extraC;
        int drawn_, held = 0;
        float sheet = 0, detached = 0;
        drawn_ = 0;
        foreach (var pr in line.Pours)
        {
            drawn_++;
            // Spans whose first item matches this run's index; a run whose spans add up to no
            // length counts as held.
            var drew = drawn.Spans == null ? new List<(int, float, float)>() : drawn.Spans.Where(x => x.Item1 == drawn_ - 1).ToList();
            if (drew.Sum(x => x.Item3 - x.Item2) <= 0) held++;
            foreach (var col in pr.Columns)
            {
                if (!(col.Share > 0)) continue;
                // Columns inside a drawn span, within 1 mm, carry flow on the sheet. Otherwise
                // their nearest lip in the run decides whether their flow runs on behind the
                // crest.
                if (drew.Any(x => col.At >= x.Item2 - 0.001f && col.At <= x.Item3 + 0.001f)) { sheet += col.Q * col.Share; continue; }
                if (drawn.FlatAt == null) continue;
                var lip = lips.Where(l => l.Run == drawn_ - 1).OrderBy(l => Math.Abs(l.At - col.At)).Select(l => (l.Run, l.At)).Take(1);
                if (lip.Any(Detached)) detached += col.Q * col.Share;
            }
        }
        float pass = line.Pours.Sum(x => x.Flow);
        // At least 98% of the wall line's flow must be drawn or detached, or 80% when not exact.
        bool delivered = pass <= 0.001f || sheet + detached >= (exact ? 0.98f : 0.8f) * pass;
        float holeFlow = pours.Where(x => !x.Orifice && x.Name == "hole").Sum(x => x.Flow);
        // Holes that are not orifices count with the broad crest and gap flow.
        float broad = sums.Crest + sums.Gap + holeFlow;
        float poured = sheet + detached + sums.Held + sums.Rest;
        int downhill = 0;
        if (drape != null)
            for (int b = 0; b < drape.Triangles.Length; b += 3)
            {
                int a0 = drape.Triangles[b], a1 = drape.Triangles[b + 1], a2 = drape.Triangles[b + 2];
                // Triangles whose drape points or feet enclose no area are counted as downhill.
                if (Vector3.Cross(drape.Points[a1] - drape.Points[a0], drape.Points[a2] - drape.Points[a0]).sqrMagnitude >= 1e-12
                    && Vector3.Cross(Foot(a1) - Foot(a0), Foot(a2) - Foot(a0)).sqrMagnitude >= 1e-12) continue;
                downhill++;
            }
        // Lips with a run of 1000 or more are reported as the hole's jet columns when the test dam
        // has a hole.
        int parted = lips.Count(l => l.Run >= 1000);
        // Within 0.1%, never tighter than 0.001: a broad flow of 2.0 allows 0.002.
        bool conserved = !exact || Math.Abs(poured - broad) <= Math.Max(0.001f * broad, 0.001f);
        var hash = default(DamBody.Fnv);
        // Chunk hashes go in as low then high halves, then every drape coordinate's bits, giving
        // the printed hash.
        foreach (var x in sections) { hash.Mix((uint)x.Hash); hash.Mix((uint)(x.Hash >> 32)); }
        if (drape != null)
            foreach (var q in drape.Points) { hash.Mix(BodyMesh.Bits(q.x)); hash.Mix(BodyMesh.Bits(q.y)); hash.Mix(BodyMesh.Bits(q.z)); }
        // Alone and torn joins only fail exact cases that have a gap.
        g.Ok = deterministic && off < 0.01f && turn < 0.1f && shared == 0 && thick == 0
               && degree + solo > 0 && extra == 0 && unshared == 0 && held == 0
               && delivered && conserved && downhill == 0 && (!exact || t.Gap <= 0 || (drawn.Alone == 0 && drawn.Torn == 0));
        // Invariant keeps decimal points the same whatever the machine's culture.
        g.Said = Invariant($"  {(g.Ok ? "PASS" : "FAIL")}  {name}: the face found {off * 100:0.00} cm off the wall's own and ") +
            Invariant($"{turn:0.000} degrees turned ({stretch.Hits} of {face.Cells} cells found it, {stretch.Width:0.00} m to its back, its pieces followed ") +
            Invariant($"{stretch.Ext0:0.00} and {stretch.Ext1:0.00} m past its ends); ") +
            Invariant($"the edge on the wall's middle plane at ") +
            Invariant($"{degree} points ({shared} off it, the worst {worst * 100:0.00} cm), on the crest's downstream edge at ") +
            Invariant($"{solo} ({thick} off it, the worst {distant * 100:0.00} cm); ") +
            Invariant($"{extra} triangles drawn over dry ground past the wall{(extra > 0 ? Invariant($" (the farthest {extraDepth:0.00} m)") : "")}; ") +
            Invariant($"{bordersFound} points on chunks' borders, {unshared} not shared; ") +
            Invariant($"{drawn_} run{(drawn_ == 1 ? "" : "s")} of crest poured over, {held} without a drape; ") +
            Invariant($"the drape {lips.Count} columns ({drawn.Columns} joined, {drawn.Alone} alone, {drawn.Torn} joins torn part way, {drawn.Thick} thick enough to draw as a tongue), ") +
            Invariant($"covering what carries {sheet:0.000} of {pass:0.000} m³/s, falling up to {drawn.Fall:0.0} m ({drawn.Drowned} drowned, {drawn.Landed} landing{(drawn.Flat > 0 ? Invariant($", {drawn.Flat} landing at once") : "")})") +
            Invariant($"{(downhill > 0 ? Invariant($", {downhill} triangles of no area") : "")}") +
            Invariant($"{(t.HoleA1 > t.HoleA0 ? Invariant($", its hole's jet {parted} columns") : "")}; ") +
            Invariant($"conserved: {sheet:0.000} drawn, {(detached > 0 ? Invariant($"{detached:0.000} running on behind the crest, ") : "")}{sums.Held:0.000} held and {sums.Rest:0.000} away from the face against {broad:0.000} over the crest") +
            Invariant($"{(holeFlow > 0 ? ", through the hole" : "")} and through the gap ({(conserved ? "within 0.1 %" : "OFF")}); ") +
            Invariant($"the dam passes {sums.Crest:0.000} m³/s over its crest{(sums.Gap > 0 ? Invariant($" and {sums.Gap:0.000} through its gap") : "")}") +
            Invariant($"{(sums.Held > 0 ? Invariant($", {sums.Held:0.000} more than the heads can pass") : "")}; ") +
            Invariant($"the body {points.Count} points, {triangles.Count / 3} triangles in {m_.Count} chunks, {ms:0.0} ms; ") +
            Invariant($"the same bits twice: {deterministic} (hash {hash.Value:x16})");
        return g;
    }
    #endregion
}
