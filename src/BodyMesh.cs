/*
 * Turns one 64-unit square into a water-surface mesh plus the falls and run-off sheets that leave
 * it. Inputs samples ground on a unit window, floods the body's corners and grades each corner
 * into a reach code, packing the results in an Ask. Compose turns the Ask into a half-unit Field
 * of signed distances, the minimum of shore, reach, region, foreign and wall terms, and Mesh turns
 * the Field into a Piece with rim points. Lips and Drape hang falls where rims meet a WallLine's
 * pours, and Spouts and Rounds send overland sheets from reach rims. Nearest, PastFace and WallAt
 * supply the wall geometry used by Inputs, Compose and Lips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

/// <summary>The river's body: the terrain-following water surface of one coarse square,
/// solved as a signed distance field on a fixed lattice and meshed from it.</summary>
internal static class BodyMesh
{
    /// <summary>
    /// Spacing of the Field lattice. Cells steps of 0.5 cover the 64 units of one square, and
    /// Margin adds four more samples on each side.
    /// </summary>
    internal const float Step = 0.5f;
    internal const int Cells = 128;
    internal const int Margin = 4;
    /// <summary>
    /// Samples per Field row: Cells + 2 * Margin + 1 = 128 + 8 + 1 = 137. Indices Margin..Side -
    /// Margin - 1 (4..132) are the square itself, and the rest are margin.
    /// </summary>
    internal const int Side = 137;
    internal const int Window = 4;
    /// <summary>
    /// Corners per row of the unit-spaced Ask arrays. Point maps Field index i to Ask index (i + 4)
    /// &gt;&gt; 1, so Field indices 0..136 read Ask indices 2..70 and their right neighbours. Quads
    /// = 72 / 2 = 36 groups the corners into 2 by 2 unit quads.
    /// </summary>
    internal const int Points = 73;
    internal const int Quads = 36;
    /// <summary>
    /// One cap node every Block = 4 Field samples, giving 33 per row across the square.
    /// </summary>
    internal const int Nodes = 33;
    internal const int Block = 4;
    internal const float Clip = 0.01f;
    internal const float Gutter = 0.02f;
    internal const float Lifted = 0.01f;
    internal const float Blend = 0.06f;
    internal const float WallReach = 6f;
    internal const float BendReach = 2f;
    internal const float EndReach = 2f;
    internal const float RoundReach = 16f;
    internal const float UnderBank = 0.3f;
    internal const float CarryLength = 3f;
    internal const int RiverJoin = 4;
    internal const float Far = 1000f;

    /// <summary>
    /// Bound codes stored per Field sample, naming which term of Compose's minimum won. Builder
    /// copies them into Rim.Bound and Rim.Inner, and Spouts keeps only rims whose outer side is
    /// Reach.
    /// </summary>
    internal const byte None = 0, Shore = 1, Wall = 2, Crest = 3, Reach = 4, Region = 5, Foreign = 6, Unknown = 7;
    /// <summary>
    /// Per-corner reach codes written by Inputs. Compose maps ReachNone to -1.5 for kept records or
    /// -0.5 otherwise, ReachHigh to 0.01, and every other code to 1.5.
    /// </summary>
    internal const byte ReachNone = 0, ReachWater = 1, ReachHigh = 2, ReachWall = 3, ReachRiver = 4;

    internal const float StoneSeep = 0.25f;
    internal const float StoneCrack = 0.20f;
    internal const float OwnBand = 2f;
    /// <summary>
    /// Serves both as the unreached step count in Joined and as the missing height byte in
    /// Record.E.
    /// </summary>
    internal const byte Never = 255;
    internal const float Storage4 = 4f;
    internal const float Fine = 0.5f;
    /// <summary>
    /// Extra unit samples Inputs reads beyond the Ask's corners: 4 * Margin = 16. The 97-wide
    /// window therefore leaves 12 samples on each side of the 73 Points.
    /// </summary>
    internal const int Flood = 4 * Margin;
    private const int Round4 = Margin / 2;

    internal const float CornerTurn = 0.5f;
    internal const float Broad = 1.5f;
    internal const float OnCrest = 0.05f;
    internal const int SideRun = 2000;
    internal const float SideReach = 1f;
    internal const float DrapeRow = 0.15f;
    internal const float DrapeGap = 0.9f;
    internal const float Thick = 0.25f;
    internal const float DrapeTear = 1.5f;
    internal const float HangDrop = 0.25f;
    internal const float ChuteRun = 0.5f;
    internal const float LandDrop = 1f;
    internal const float LandSlope = 0.5f;
    internal const float RunMost = 40f;
    internal const float RunNear = 3f;
    internal const float SpoutHang = 0.1f;
    internal const float SpoutJoin = 1f;
    internal const float SpoutBend = 0.25f;
    internal const float SpoutShort = 2f;
    internal const float SpoutMost = 1.5f;
    internal const float RoundRun = 96f;
    internal const float RoundNear = 32f;

    /// <summary>
    /// Floor division for positive b. For a = -5, b = 4 it gives -((5 + 3) / 4) = -2, where plain
    /// integer division would give -1.
    /// </summary>
    private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

    /// <summary>Samples the ground around a coarse square, decides which corners the body
    /// reaches, and packs the answers for <see cref="Compose"/>.</summary>
    internal static Ask Inputs(Record r, int zx, int zz, float built, float wet,
        Func<int, int, float> ground, Func<float, float, float> natural, Stone stone = null) =>
        Inputs(r, zx, zz, built, wet, ground, natural, null, null, null, stone);

    /// <summary>
    /// Works on a 97 by 97 unit window around the square. It samples ground, marks blocked and
    /// dammed corners, and fills the body corners (on), either by flooding (DamWater) or from the
    /// record's Inside mask. It then grades each of the 73 by 73 Points corners into a reach code,
    /// marks region quads, and finally adds ReachRiver corners that Joined reaches within RiverJoin
    /// steps. The Ask holds copied arrays, so Compose needs none of the callbacks.
    /// </summary>
    internal static Ask Inputs(Record r, int zx, int zz, float built, float wet,
        Func<int, int, float> ground, Func<float, float, float> natural, bool[] foreign,
        WallLine wall, WallLine[] uppers = null, Stone stone = null)
    {
        // The own wall is replaced by a copy whose free-end banks are sampled against the shore
        // level wet + Gutter, and each upper wall by its stone-covering variant. The Ask keeps
        // these copies, not the walls passed in.
        wall = wall?.Banked(wet + Gutter, ground);
        uppers = uppers != null ? uppers.Select(u => u?.AsUpper()).ToArray() : null;

        // Window origin zx * 64 - 32 - 16. For zx = 1, ox = 16, so the window covers x 16..112,
        // and Points corner i sits at ox + 12 + i, i.e. 28..100 for the 73 corners.
        var ox = zx * 64 - 32 - Flood;
        var oz = zz * 64 - 32 - Flood;
        var ground4 = new float[97 * 97];
        for (var j = 0; j < 97; j++)
            for (var i = 0; i < 97; i++)
                ground4[j * 97 + i] = ground(ox + i, oz + j);
        var on = new bool[97 * 97];
        var blocked = new bool[97 * 97];
        // dammed is also OR-ed into blocked. The separate copy lets DamWater treat coarse cells
        // holding such corners as passable (hup).
        var dammed = uppers != null ? new bool[97 * 97] : null;
        if (uppers != null)
            for (var j = 0; j < 97; j++)
                for (var i = 0; i < 97; i++)
                    blocked[j * 97 + i] |= dammed[j * 97 + i] =
                        UpperAt(uppers, r, ox + i, oz + j);

        // Stone standing above the built level is sampled only for records with an elevation grid
        // and a non-empty stone set. Its flags cover each corner and the half points east, north
        // and diagonal of it.
        var begun = r.E != null && stone != null && stone.Count > 0
            ? Stood.Of(stone, ox, oz, 97, ground4, built) : null;
        if (begun != null)
        {
            // Box around the dam's own wall mask, padded by 2. Leave clears stone flags inside it
            // and near the own wall, so those stones do not block the flood or count as high
            // ground.
            var bx0 = r.BX0 - 2f;
            var bz0 = r.BZ0 - 2f;
            var bx1 = r.BX0 + r.BW * 0.5f + 2f;
            var bz1 = r.BZ0 + r.BH * 0.5f + 2f;
            begun.Leave(97, (i, j) =>
            {
                // The predicate tests a point a quarter unit inside each corner, toward its half
                // points.
                var cx = ox + i + 0.25f;
                var cz = oz + j + 0.25f;
                if (r.Wall != null && cx >= bx0 && cx <= bx1 && cz >= bz0 && cz <= bz1)
                    return true;
                return wall != null && Nearest(wall, cx, cz, out _, out _, out _);
            });
        }
        // Records with an elevation grid flood from that grid (DamWater). Others take the body
        // straight from the Inside half-cell mask, where a corner is on when any of the four half
        // cells around it is set.
        if (r.E != null)
            DamWater(r, ox, oz, built, wet, ground4, on, blocked, wall, begun, dammed);
        else
        {
            var hbx = Mathf.RoundToInt(r.CX0 / Step);
            var hbz = Mathf.RoundToInt(r.CZ0 / Step);
            for (var j = 0; j < 97; j++)
                for (var i = 0; i < 97; i++)
                    on[j * 97 + i] = Around(r, r.Inside, hbx, hbz, ox + i, oz + j);
        }

        // Kept is true for mask records. Compose then pushes their unreached corners to -1.5
        // instead of -0.5, which moves the interpolated shore closer to the water corners.
        var a = new Ask
        {
            ZX = zx, ZZ = zz, Built = built, Wet = wet,
            Ground = new float[Points * Points], Natural = new float[Points * Points],
            Reach = new byte[Points * Points],
            Region = new bool[Quads * Quads],
            Wall = wall, Foreign = foreign, Uppers = uppers, Kept = r.E == null
        };

        var hbxc = Mathf.RoundToInt(r.CX0 / Step);
        var hbzc = Mathf.RoundToInt(r.CZ0 / Step);
        var natural4 = new float[97 * 97];
        for (var j = 0; j < 97; j++)
            for (var i = 0; i < 97; i++)
                natural4[j * 97 + i] = natural(ox + i, oz + j);

        // Each Points corner reads window sample (12 + i, 12 + j). This lets the one- and two-ring
        // NearOn tests look past the Points edge into the extra window samples.
        for (var j = 0; j < Points; j++)
            for (var i = 0; i < Points; i++)
            {
                var ci = Flood - Margin + i;
                var cj = Flood - Margin + j;
                var k = cj * 97 + ci;
                var idx = j * Points + i;
                var g = ground4[k];
                a.Ground[idx] = g;
                a.Natural[idx] = natural4[k];
                var code = ReachNone;
                // The first matching rule wins. Body corners become water, or high when a flooded
                // reservoir corner stands at or above built on the rim. Corners behind an upper
                // wall stay none, own-wall corners become wall, and stone next to the body becomes
                // high. Dry ground next to the body is high when it stands at or above wet, or
                // inside the Brim mask for mask records.
                if (on[k])
                    code = r.E != null && g >= built && OnRim(on, blocked, ground4, built, ci, cj)
                        ? ReachHigh : ReachWater;
                else if (blocked[k] && uppers != null &&
                         (wall == null || !Nearest(wall, ox + ci, oz + cj, out _, out _, out _)) &&
                         UpperAt(uppers, r, ox + ci, oz + cj))
                    code = ReachNone;
                else if (blocked[k] && NearOn(ci, cj, 2) && wall != null &&
                         Nearest(wall, ox + ci, oz + cj, out _, out _, out _) ||
                         blocked[k] && OverCrest(wall, ox + ci, oz + cj))
                    code = ReachWall;
                else if (begun != null && begun.At[k] && NearOn(ci, cj, 1))
                    code = ReachHigh;
                else if (NearOn(ci, cj, 1) && (g >= wet ||
                         r.E == null && g >= built && Around(r, r.Brim, hbxc, hbzc, ox + ci, oz + cj)))
                    code = ReachHigh;
                a.Reach[idx] = code;
            }

        // A quad belongs to the region wherever any corner of its extent is reached.
        for (var qj = 0; qj < Quads; qj++)
            for (var qi = 0; qi < Quads; qi++)
            {
                var any = false;
                for (var dj = 0; dj <= 2 && !any; dj++)
                {
                    for (var di = 0; di <= 2 && !any; di++)
                    {
                        // Quad (qi, qj) spans corners 2qi..2qi + 2, so neighbouring quads share a
                        // line of corners, and a reached corner on that line marks both. For
                        // example, quad 3 reads corners 6, 7 and 8.
                        var cj = 2 * qj + dj;
                        var ci = 2 * qi + di;
                        any = a.Reach[cj * Points + ci] != ReachNone;
                    }
                }

                a.Region[qj * Quads + qi] = any;
            }

        // Step counts from the body over open ground, read below at the same 12-sample offset used
        // for Points.
        var joined = Joined(on, blocked, ground4, natural4, wet);
        // A still-unreached corner becomes ReachRiver when four things hold: the natural surface
        // stands more than Gutter over the ground, Rises passes, the corner lies within RiverJoin
        // (4) open steps of the body, and it touches a region quad. For example, band 150 is
        // Points corner (4, 2), read from window sample (16, 14).
        for (var band = 0; band < Points * Points; band++)
            if (a.Reach[band] == ReachNone && a.Natural[band] > a.Ground[band] + Gutter &&
                Rises(a.Natural[band], built) &&
                joined[(Flood - Margin + band / Points) * 97 + Flood - Margin + band % Points] <= RiverJoin &&
                InRegion(a.Region, band % Points, band / Points))
                a.Reach[band] = ReachRiver;

        return a;

        // Bounds-checked read of the body mask; corners outside the window count as off.
        bool On(int i, int j) => i >= 0 && j >= 0 && i < 97 && j < 97 && on[j * 97 + i];

        // True when any corner in the (2 * reach + 1) square around (i, j) is on; reach 1 checks 9
        // corners, reach 2 checks 25.
        bool NearOn(int i, int j, int reach)
        {
            for (var dj = -reach; dj <= reach; dj++)
                for (var di = -reach; di <= reach; di++)
                    if (On(i + di, j + dj))
                        return true;
            return false;
        }
    }

    /// <summary>Steps from the reached corners across open ground (below the wet level or
    /// under the river's natural surface), counting how many steps each corner is away.</summary>
    private static byte[] Joined(bool[] on, bool[] blocked, float[] g, float[] river, float wet)
    {
        var steps = new byte[97 * 97];
        var open = new bool[97 * 97];
        var queue = new int[97 * 97];
        var head = 0;
        var tail = 0;
        for (var k = 0; k < steps.Length; k++)
        {
            // Open corners are unblocked and either below the wet level or more than Gutter under
            // the natural river surface. Body corners start at 0 and are queued; all others start
            // at Never.
            open[k] = !blocked[k] && (g[k] < wet || river[k] > g[k] + Gutter);
            steps[k] = Never;
            if (on[k])
            {
                steps[k] = 0;
                queue[tail++] = k;
            }
        }

        while (head < tail)
        {
            var k = queue[head++];
            var i = k % 97;
            var j = k / 97;
            // A corner already RiverJoin steps out is kept but not expanded. Counts therefore stop
            // at 4, and farther corners keep Never (255), which the caller's <= RiverJoin test
            // rejects.
            if (steps[k] >= RiverJoin)
                continue;
            for (var dj = -1; dj <= 1; dj++)
                for (var di = -1; di <= 1; di++)
                {
                    var ni = i + di;
                    var nj = j + dj;
                    if (di == 0 && dj == 0 || ni < 0 || nj < 0 || ni >= 97 || nj >= 97)
                        continue;
                    var nk = nj * 97 + ni;
                    if (steps[nk] != Never || !open[nk])
                        continue;
                    // A diagonal step needs at least one of the two orthogonal corners beside it
                    // to be open. Flow cannot slip between two closed corners that touch only at a
                    // point.
                    if (di != 0 && dj != 0 && !open[j * 97 + ni] && !open[nj * 97 + i])
                        continue;
                    // Breadth-first order gives each corner its fewest steps, and a diagonal costs
                    // the same single step as a straight move.
                    steps[nk] = (byte)(steps[k] + 1);
                    queue[tail++] = nk;
                }
        }

        return steps;
    }

    /// <summary>
    /// True when the natural surface is above built - 0.07. n = built - 0.05 gives -0.04 &gt; -0.06
    /// and passes; n = built - 0.08 gives -0.07 and fails. Compose's lift and wave weight use the
    /// same n - built + 0.01 argument.
    /// </summary>
    internal static bool Rises(float n, float built) => n - built + 0.01f > -0.06f;

    /// <summary>
    /// True when the point is near the own wall, lies between 0 and the stretch width + 1 into it,
    /// and a pour covers its along position.
    /// </summary>
    private static bool OverCrest(WallLine w, float x, float z)
    {
        if (w == null || !Nearest(w, x, z, out var best, out var along, out var into))
            return false;
        var st = w.Stretches[best];
        return into >= 0f && into <= st.Width + 1f && PourAt(w, best, along, out _, out _);
    }

    /// <summary>Whether a point lies behind one of the upper walls, or, where no upper wall
    /// reaches it, inside the record's given area.</summary>
    internal static bool UpperAt(WallLine[] uppers, Record r, float x, float z)
    {
        // PastFace gives NaN when no stretch of that wall admits the point's along position, and a
        // negative value short of the outer face. One negative answer settles it. Any numeric
        // answer from any wall disables the Given fallback.
        var any = false;
        foreach (var u in uppers)
        {
            var reach = u != null ? PastFace(u, x, z, float.MaxValue) : float.NaN;
            if (reach < 0f) return true;
            any |= !float.IsNaN(reach);
        }
        if (any || r == null || r.Given == null)
            return false;
        // Given is a grid of 4-unit cells from X0, Z0. FloorDiv keeps points left of X0 at
        // negative indices (x - X0 = -1 gives -1), so the bounds test rejects them instead of
        // folding them into cell 0.
        var bx = FloorDiv(Mathf.FloorToInt(x - r.X0), 4);
        var bz = FloorDiv(Mathf.FloorToInt(z - r.Z0), 4);
        return bx >= 0 && bz >= 0 && bx < r.W && bz < r.H && r.Given[bz * r.W + bx];
    }

    /// <summary>
    /// Reports whether the integer corner (x, z) touches a set half-unit cell of the mask whose
    /// half-unit origin is (gx0, gz0). A null mask gives false.
    /// </summary>
    private static bool Around(Record r, bool[] set, int gx0, int gz0, int x, int z)
    {
        bool Cell(int u, int v)
        {
            return u >= 0 && v >= 0 && u < r.CW && v < r.CH && set[v * r.CW + u];
        }

        if (set == null) return false;

        // Half-unit index of the corner. With CX0 = 10 (gx0 = 20), x = 12 gives qx = 4, and cells
        // 3 and 4 in x, by qz - 1 and qz, are the four that share the corner.
        var qx = 2 * x - gx0;
        var qz = 2 * z - gz0;
        return Cell(qx, qz) || Cell(qx - 1, qz) || Cell(qx, qz - 1) || Cell(qx - 1, qz - 1);
    }

    /// <summary>
    /// Tests the quads containing corner (i, j). An odd index lies inside quad i &gt;&gt; 1 only;
    /// an even one lies on the line between quads i / 2 - 1 and i / 2. For example, i = 7 tests
    /// quad 3, and i = 8 tests quads 3 and 4.
    /// </summary>
    private static bool InRegion(bool[] region, int i, int j)
    {
        var u0 = (i & 1) == 0 ? (i >> 1) - 1 : i >> 1;
        for (var v = (j & 1) == 0 ? (j >> 1) - 1 : j >> 1; v <= (j >> 1); v++)
        for (var u = u0; u <= (i >> 1); u++)
            if (u >= 0 && v >= 0 && u < Quads && v < Quads && region[v * Quads + u])
                return true;
        return false;
    }

    /// <summary>Whether any neighbouring corner lies off the body, is not blocked, and is
    /// below the body's water level.</summary>
    private static bool OnRim(bool[] on, bool[] blocked, float[] g, float built, int i, int j)
    {
        // Applied only to flooded reservoir corners at or above built. When it finds a lower,
        // open, off-body neighbour, Inputs grades the corner ReachHigh instead of ReachWater.
        for (var dj = -1; dj <= 1; dj++)
        for (var di = -1; di <= 1; di++)
        {
            var pi = i + di;
            var pj = j + dj;
            if ((di != 0 || dj != 0) &&
                pi >= 0 && pj >= 0 && pi < 97 && pj < 97 &&
                !on[pj * 97 + pi] && !blocked[pj * 97 + pi] &&
                g[pj * 97 + pi] < built)
                return true;
        }

        return false;
    }

    /// <summary>Fills the corners a dammed reservoir's water reaches: blocks the dam's own
    /// wall cells, marks the coarse squares near wet record cells, and floods each square's
    /// corners from its own seeds without crossing stone or wall diagonals.</summary>
    private static void DamWater(Record r, int ox, int oz, float built, float wet,
        float[] g, bool[] on, bool[] blocked, WallLine wall, Stood stood = null, bool[] upper = null)
    {
        // Half-unit origin of the record's Wall and Below masks. Cell reads them relative to it,
        // returning 2 for wall, 1 for below, and 0 elsewhere or when the record has no wall mask.
        var hbx = Mathf.RoundToInt(r.BX0 / Step);
        var hbz = Mathf.RoundToInt(r.BZ0 / Step);
        var compMin = r.Wall != null;
        // World extent of the wall mask: BW half cells span BW * 0.5 units from BX0.
        var wallCx = r.BX0 + r.BW * 0.5f;
        var wallCz = r.BZ0 + r.BH * 0.5f;

        // A corner is blocked when any of the four half cells meeting at it (2cx - 1..2cx by 2cz -
        // 1..2cz) is wall or below. Only corners within one unit of the mask box are tested.
        if (compMin)
            for (var j = 0; j < 97; j++)
            {
                var cz = oz + j;
                if (cz < r.BZ0 - 1f || cz > wallCz + 1f) continue;
                for (var i = 0; i < 97; i++)
                {
                    var cx = ox + i;
                    if (cx < r.BX0 - 1f || cx > wallCx + 1f) continue;
                    for (var c = 0; c < 4; c++)
                        blocked[j * 97 + i] |=
                            Cell(2 * cx - 1 + (c & 1), 2 * cz - 1 + (c >> 1)) != 0;
                }
            }

        // Corners past the middle of the own wall's thickness (Past) and corners with stone above
        // built are blocked as well.
        if (wall != null)
            for (var j = 0; j < 97; j++)
                for (var i = 0; i < 97; i++)
                    blocked[j * 97 + i] |= Past(wall, ox + i, oz + j);
        if (stood != null)
            for (var k = 0; k < 97 * 97; k++)
                blocked[k] |= stood.At[k];

        // Unit cells whose four inner half cells include wall or below. The flood refuses diagonal
        // moves across such a cell, even between two unblocked corners.
        var cell = new bool[96 * 96];
        if (compMin)
            for (var j = 0; j < 96; j++)
                for (var i = 0; i < 96; i++)
                {
                    var cx = ox + i;
                    var cz = oz + j;
                    if (cx < r.BX0 - 1f || cx > wallCx) continue;
                    if (cz < r.BZ0 - 1f || cz > wallCz) continue;
                    for (var c = 0; c < 4 && !cell[j * 96 + i]; c++)
                        cell[j * 96 + i] = Cell(2 * cx + (c & 1), 2 * cz + (c >> 1)) != 0;
                }

        // Coarse 4-unit grid of the record, covering the window plus two cells on each side. px is
        // the first index minus 2, and pw = last - first + 5. For example, first 3 and last 27
        // give px = 1 and pw = 29, i.e. indices 1..29.
        var x0 = Mathf.RoundToInt(r.X0);
        var z0 = Mathf.RoundToInt(r.Z0);
        var px = FloorDiv(ox - x0, 4) - 2;
        var pz = FloorDiv(oz - z0, 4) - 2;
        var pw = FloorDiv(ox + 97 - 1 - x0, 4) - px + 1 + 2;
        var ph = FloorDiv(oz + 97 - 1 - z0, 4) - pz + 1 + 2;
        var wet4 = new bool[pw * ph];
        for (var hj = 0; hj < ph; hj++)
            for (var hi = 0; hi < pw; hi++)
            {
                var e = Elevation(px + hi, pz + hj);
                // A coarse cell is wet when it has a height byte and H0 + e * Dh is below built.
                // For example, H0 = 10, Dh = 0.1 and e = 40 give 14, which is wet once built
                // exceeds 14.
                wet4[hj * pw + hi] = e != Never && r.H0 + e * r.Dh < built;
            }

        // Tables from a window column or row to its coarse column or row, so Coarse(k) costs two
        // array reads.
        var colA = new int[97];
        var rowB = new int[97];
        for (var by = 0; by < 97; by++)
        {
            colA[by] = FloorDiv(ox + by - x0, 4) - px;
            rowB[by] = FloorDiv(oz + by - z0, 4) - pz;
        }
        // hsee marks coarse cells holding any stone point that stands above the level when grown
        // by StoneCrack. hup marks cells holding any upper-dammed corner. Either makes a dry cell
        // next to a wet one passable.
        var hsee = new bool[pw * ph];
        if (stood != null)
            for (var k = 0; k < 97 * 97; k++)
                if (stood.Wide[k])
                    hsee[Coarse(k)] = true;
        var hup = new bool[pw * ph];
        if (upper != null)
            for (var k = 0; k < 97 * 97; k++)
                if (upper[k])
                    hup[Coarse(k)] = true;

        // Passable coarse cells are every wet cell, plus dry cells next to a wet one that have a
        // height, overlap the wall mask box, or carry stone or upper-dammed corners. Cells with no
        // wet neighbour stay closed.
        var grid = new bool[pw * ph];
        for (var gj = 0; gj < ph; gj++)
            for (var gi = 0; gi < pw; gi++)
            {
                if (Wet4(gi, gj))
                {
                    grid[gj * pw + gi] = true;
                    continue;
                }

                var near = false;
                for (var dj = -1; dj <= 1 && !near; dj++)
                    for (var di = -1; di <= 1 && !near; di++)
                        near = Wet4(gi + di, gj + dj);
                if (!near) continue;

                var cx = px + gi;
                var cz = pz + gj;
                var wx = x0 + 4f * cx;
                var wz = z0 + 4f * cz;
                grid[gj * pw + gi] = Elevation(cx, cz) != Never ||
                    compMin && wx < wallCx && wx + 4f > r.BX0 && wz < wallCz && wz + 4f > r.BZ0 ||
                    hsee[gj * pw + gi] || hup[gj * pw + gi];
            }

        // upd holds passable corners below built; upw holds passable corners at or above built but
        // below wet. The first guess of the body is every such corner in a wet, stone-free coarse
        // cell.
        var upd = new bool[97 * 97];
        var upw = new bool[97 * 97];
        for (var k = 0; k < 97 * 97; k++)
        {
            var passable = !blocked[k] && grid[Coarse(k)];
            upd[k] = passable && g[k] < built;
            upw[k] = passable && !upd[k] && g[k] < wet;
            on[k] = (upd[k] || upw[k]) && wet4[Coarse(k)] && !hsee[Coarse(k)];
        }

        var label = new int[97 * 97];
        var q = new int[97 * 97];
        var id = 0;
        // Two passes over coarse cells: pass 0 floods the stone cells (hsee), and pass 1 floods
        // the dry, stone-free cells of the passable rim. Wet stone-free cells keep their first
        // guess. Each flood takes a fresh id, so label never needs clearing.
        for (var pass = 0; pass < 2; pass++)
            for (var cj = 0; cj < ph; cj++)
                for (var ci = 0; ci < pw; ci++)
                {
                    var cc = cj * pw + ci;
                    // (pass == 0) != hsee skips stone-free cells in pass 0 and stone cells in pass
                    // 1.
                    if (!grid[cc] || (pass == 0) != hsee[cc])
                        continue;
                    if (pass == 1 && wet4[cc])
                        continue;
                    // The cell's corner range in window coordinates. Cells wholly outside the
                    // window, or without a single passable corner, are skipped.
                    var sx = x0 + 4 * (px + ci) - ox;
                    var sz = z0 + 4 * (pz + cj) - oz;
                    if (sx + 4 <= 0 || sz + 4 <= 0 || sx >= 97 || sz >= 97)
                        continue;

                    var any = false;
                    for (var j = Math.Max(0, sz); j < Math.Min(97, sz + 4) && !any; j++)
                        for (var i = Math.Max(0, sx); i < Math.Min(97, sx + 4) && !any; i++)
                            any = upd[j * 97 + i] || upw[j * 97 + i];
                    if (!any)
                        continue;

                    // The flood is confined to the cell widened by 4 units each way, at most 12 by
                    // 12 corners, so a cell is decided only by water reaching it from nearby.
                    var i0 = Math.Max(0, sx - 4);
                    var i1 = Math.Min(97, sx + 8);
                    var j0 = Math.Max(0, sz - 4);
                    var j1 = Math.Min(97, sz + 8);
                    id++;
                    var head = 0;
                    var tail = 0;
                    for (var j = j0; j < j1; j++)
                        for (var i = i0; i < i1; i++)
                        {
                            var k = j * 97 + i;
                            var kc = Coarse(k);
                            // Pass 0 seeds from the passable corners of wet, stone-free cells
                            // nearby. Pass 1 seeds from corners already on in wet or stone cells,
                            // so it grows from what pass 0 decided.
                            var ok = pass != 0
                                ? on[k] && (wet4[kc] || hsee[kc])
                                : (upd[k] || upw[k]) && wet4[kc] && !hsee[kc];
                            if (ok)
                            {
                                label[k] = id;
                                q[tail++] = k;
                            }
                        }

                    // Only pass 0 can reach this with a wet cell. A wet stone cell with no seed
                    // nearby falls back to all of its own passable corners.
                    if (tail == 0 && wet4[cc])
                    {
                        for (var j = Math.Max(0, sz); j < Math.Min(97, sz + 4); j++)
                            for (var i = Math.Max(0, sx); i < Math.Min(97, sx + 4); i++)
                                on[j * 97 + i] = upd[j * 97 + i] || upw[j * 97 + i];
                        continue;
                    }

                    while (head < tail)
                    {
                        var k = q[head++];
                        var ki = k % 97;
                        var kj = k / 97;
                        for (var dj = -1; dj <= 1; dj++)
                            for (var di = -1; di <= 1; di++)
                            {
                                var ni = ki + di;
                                var nj = kj + dj;
                                if (di == 0 && dj == 0 || ni < i0 || nj < j0 || ni >= i1 || nj >= j1)
                                    continue;
                                var nk = nj * 97 + ni;
                                if (label[nk] == id)
                                    continue;
                                // A move may enter an upw corner from anywhere, but may enter an
                                // upd corner only from another upd corner. Diagonals are refused
                                // across wall cells, and any step is refused where stone lies on
                                // it (Stood.Cuts).
                                if (!(upd[nk] && upd[k] || upw[nk]))
                                    continue;
                                if (di != 0 && dj != 0 && cell[Math.Min(kj, nj) * 96 + Math.Min(ki, ni)])
                                    continue;
                                if (stood != null && stood.Cuts(k, nk, 97))
                                    continue;
                                label[nk] = id;
                                q[tail++] = nk;
                            }
                    }

                    // Only the cell's own corners take the result; the wider neighbourhood is
                    // searched but its corners are not switched on, so each coarse cell decides
                    // only itself.
                    for (var j = Math.Max(0, sz); j < Math.Min(97, sz + 4); j++)
                        for (var i = Math.Max(0, sx); i < Math.Min(97, sx + 4); i++)
                            if (label[j * 97 + i] == id)
                                on[j * 97 + i] = true;
                }

        int Cell(int hx, int hz)
        {
            var u = hx - hbx;
            var v = hz - hbz;
            if (r.Wall == null || u < 0 || v < 0 || u >= r.BW || v >= r.BH)
                return 0;
            var k = v * r.BW + u;
            return r.Wall[k] ? 2 : r.Below[k] ? 1 : 0;
        }

        // Height byte of a record cell, or Never outside the grid.
        byte Elevation(int u, int v) =>
            u >= 0 && v >= 0 && u < r.W && v < r.H ? r.E[v * r.W + u] : Never;

        bool Wet4(int u, int v) => u >= 0 && v >= 0 && u < pw && v < ph && wet4[v * pw + u];

        // Coarse cell of window sample k, through the row and column tables.
        int Coarse(int k) => rowB[k / 97] * pw + colA[k % 97];
    }

    /// <summary>The brink height of a pour column, kept just below the standing level.</summary>
    internal static float Brink(float level, SheetMesh.Column c)
    {
        // Brink depth is the full critical depth for columns with On > 0, and 0.715 of it
        // otherwise. For example, Q = 1 gives a critical depth of (1 / 9.81)^(1/3), about 0.467,
        // and a brink depth of about 0.334. Q is floored at 1e-4 so zero flow still yields a
        // positive depth.
        var brink = c.On > 0f ? CriticalDepth(Math.Max(c.Q, 1e-4f)) : BrinkDepth(Math.Max(c.Q, 1e-4f));
        // A drowned column (tail at least half a brink depth over Top, 0.167 for Q = 1) rises to
        // at least Gutter over its tail. The cap at level - 0.017 keeps the brink under the
        // standing surface; for example, Top 5, level 6, Q = 1 gives 5.334, below 5.983.
        return Math.Min(Drowned(c) ? Math.Max(c.Top + brink, c.Tail + Gutter) : c.Top + brink,
            level - 0.012f - 0.005f);
    }

    /// <summary>Whether a column's tail water stands over at least half its brink depth.</summary>
    internal static bool Drowned(SheetMesh.Column c) =>
        !float.IsNaN(c.Tail) && c.Tail >= c.Top + 0.5f * BrinkDepth(Math.Max(c.Q, 1e-4f));

    /// <summary>
    /// Bilinear blend with a at (0,0), b at (1,0), c at (0,1) and d at (1,1); u runs from a toward
    /// b and v from a toward c.
    /// </summary>
    private static float Lerp2(float a, float b, float c, float d, float u, float v) =>
        (a + (b - a) * u) * (1 - v) + (c + (d - c) * u) * v;

    /// <summary>
    /// Bilinear ground between the four surrounding unit samples of the callback.
    /// </summary>
    private static float GroundAt(Func<int, int, float> ground, float x, float z)
    {
        var u = Mathf.FloorToInt(x);
        var v = Mathf.FloorToInt(z);
        return Lerp2(ground(u, v), ground(u + 1, v), ground(u, v + 1),
            ground(u + 1, v + 1), x - u, z - v);
    }

    /// <summary>
    /// Reads an Ask array (unit spacing) at Field sample (i, j) (half spacing). u = i + 4 counts
    /// half units: even u hits a corner, and odd u averages two corners. For example, i = 1 gives u
    /// = 5, the mean of corners 2 and 3 at X0 - 2 and X0 - 1, while sample 1 lies at X0 - 1.5.
    /// </summary>
    private static float Point(float[] a, int i, int j)
    {
        var u = i - Margin + 8;
        var v = j - Margin + 8;
        var k = (v >> 1) * Points + (u >> 1);
        var odd = (u & 1) != 0;
        var oddRow = (v & 1) != 0;
        if (!odd && !oddRow) return a[k];
        if (odd && !oddRow) return 0.5f * (a[k] + a[k + 1]);
        if (!odd) return 0.5f * (a[k] + a[k + Points]);
        return 0.25f * (a[k] + a[k + 1] + a[k + Points] + a[k + Points + 1]);
    }

    /// <summary>
    /// Each of the 137 by 137 samples takes the smallest of several signed distances, positive
    /// meaning wet. Bound records which term won, Y holds lift plus any crest offset, and W holds
    /// the wave weight. Taking the minimum intersects the areas the terms allow, so any single term
    /// can dry a sample, but a sample is wet only when every term is positive.
    /// </summary>
    internal static Field Compose(Ask a)
    {
        var f = new Field { ZX = a.ZX, ZZ = a.ZZ };
        var reach = new float[Points * Points];
        for (var k = 0; k < reach.Length; k++)
            reach[k] = a.Reach[k] == ReachNone ? a.Kept ? -1.5f : -0.5f :
                a.Reach[k] == ReachHigh ? 0.01f : 1.5f;
        float[] foreign = null;
        if (a.Foreign != null)
        {
            // Foreign corners become -0.5 and the rest 0.5, so between a foreign and a non-foreign
            // corner the midpoint sample is 0 and dry.
            foreign = new float[Points * Points];
            for (var k = 0; k < foreign.Length; k++)
                foreign[k] = a.Foreign[k] ? -0.5f : 0.5f;
        }

        // 0: no region quad nearby, 1: only region quads nearby, 2: both.
        var near = new byte[Quads * Quads];
        // The 5 by 5 neighbourhood lets RegionAt answer ±Far without its own search when all or
        // none of the quads within two of this one are region. Quads beyond the grid count as
        // outside.
        for (var qj = 0; qj < Quads; qj++)
            for (var qi = 0; qi < Quads; qi++)
            {
                var inside = false;
                var outside = false;
                for (var dj = -2; dj <= 2; dj++)
                    for (var di = -2; di <= 2; di++)
                    {
                        var pi = qi + di;
                        var pj = qj + dj;
                        if (pi >= 0 && pj >= 0 && pi < Quads && pj < Quads && a.Region[pj * Quads + pi]) inside = true;
                        else outside = true;
                    }

                near[qj * Quads + qi] = (byte)(inside & outside ? 2 : inside ? 1 : 0);
            }

        var x0 = f.X0;
        var z0 = f.Z0;
        for (var j = 0; j < Side; j++)
        {
            for (var i = 0; i < Side; i++)
            {
                var k = j * Side + i;
                // Sample i lies at X0 + (i - 4) * 0.5, so i = 4 is the square's lower edge and i =
                // 132 its upper edge.
                var x = x0 + (i - Margin) * Step;
                var z = z0 + (j - Margin) * Step;
                var g = Point(a.Ground, i, j);
                f.G[k] = g;
                // NaN ground marks an unknown sample: it is dry with D = -1 and skips every later
                // term.
                if (float.IsNaN(g))
                {
                    f.D[k] = -1f;
                    f.Bound[k] = Unknown;
                    continue;
                }

                var n = a.Natural != null ? Point(a.Natural, i, j) : float.NaN;
                // Lift raises the surface where the natural level nears or passes built. With r =
                // n - built + 0.01, Soft returns r above 0.06, 0 below -0.06, and a blend between;
                // for example, n = built + 0.1 gives lift 0.11.
                var lift = float.IsNaN(n) ? 0f : Soft(n - a.Built + 0.01f);
                // Shore term: Gutter plus the higher of the wet level and lifted built level,
                // minus the ground. For example, Wet 5, Built 4.8, lift 0 and g 4.9 give 5 + 0.02
                // - 4.9 = 0.12.
                var d = Math.Max(a.Wet, a.Built + lift) + Gutter - g;
                var bound = Shore;
                var dr = Point(reach, i, j);
                if (dr < d)
                {
                    d = dr;
                    bound = Reach;
                }

                // Region distance is measured from X0 - 4, the position of Points corner 0, so
                // quad qi covers [2qi, 2qi + 2) in the same frame.
                var dq = RegionAt(a.Region, near, x - (x0 - 4f), z - (z0 - 4f));
                if (dq < d)
                {
                    d = dq;
                    bound = Region;
                }

                if (foreign != null)
                {
                    var df = Point(foreign, i, j);
                    if (df < d)
                    {
                        d = df;
                        bound = Foreign;
                    }
                }

                // Short of an upper wall's outer face PastFace is negative and dries the sample.
                // With reach 6 it gives NaN farther than 6 from every face, and NaN never wins the
                // comparison.
                if (a.Uppers != null)
                    foreach (var u in a.Uppers)
                    {
                        var du = u != null ? PastFace(u, x, z, 6f) : float.NaN;
                        if (du < d)
                        {
                            d = du;
                            bound = Wall;
                        }
                    }

                var crest = 0f;
                var drift = Vector2.zero;
                if (a.Wall != null)
                {
                    // The own wall's face distance includes any crest lowering. When it wins,
                    // Bound is Crest over a pour and Wall otherwise. crest and drift are kept
                    // whichever term wins.
                    var dw = WallAt(a.Wall, a.Built, x, z, out var pouring, out crest, out drift);
                    if (dw < d)
                    {
                        d = dw;
                        bound = pouring ? Crest : Wall;
                    }

                    // Negated here, so points beyond the own wall's outer face turn negative and
                    // dry, the opposite sense from the upper walls above.
                    var dp = -PastFace(a.Wall, x, z, 6f);
                    if (dp < d)
                    {
                        d = dp;
                        bound = Wall;
                    }
                }

                f.D[k] = d;
                // Y is an offset above the body level, which Lips adds back as level + y. W ramps
                // from 0 to 1 as the natural surface rises from 0.13 to 0.07 below built.
                f.Y[k] = lift + crest;
                f.W[k] = float.IsNaN(n) ? 0f : Waved(n - a.Built + 0.01f);
                f.Bound[k] = bound;
                f.Drift[k] = drift;
                // Drawn counts wet samples inside the square, leaving out the margin ring.
                if (d > 0f && i >= Margin && j >= Margin && i < Side - Margin && j < Side - Margin)
                    f.Drawn++;
            }
        }

        Caps(a, f);
        return f;
    }

    internal static float Soft(float r)
    {
        // C1 ramp: at r = 0.06 both value (0.12^2 / 0.24 = 0.06) and slope (2 * 0.12 / 0.24 = 1)
        // match the identity, and at r = -0.06 both are 0. r = 0 gives 0.015.
        if (r >= Blend) return r;
        if (r <= -0.06f) return 0f;
        return (r + Blend) * (r + Blend) / 0.24f;
    }

    internal static float Waved(float r)
    {
        // Smoothstep of (r + 0.12) / 0.06: 0 for r up to -0.12, 1 from r = -0.06, and 0.5 at r =
        // -0.09.
        var t = Mathf.Clamp01((r + 0.12f) / Blend);
        return t * t * (3f - 2f * t);
    }

    private static float RegionAt(bool[] region, byte[] near, float x, float z)
    {
        // Signed distance to the edge of the region quads, positive inside and negative outside,
        // in the frame where quad qi spans [2qi, 2qi + 2). Neighbourhoods that are all region or
        // all outside answer ±Far at once; mixed ones measure box distances to every quad within
        // two.
        var qi = Mathf.FloorToInt(x / 2f);
        var qj = Mathf.FloorToInt(z / 2f);
        var kind = qi >= 0 && qj >= 0 && qi < Quads && qj < Quads ? near[qj * Quads + qi] : (byte)2;
        if (kind != 2)
            return kind != 1 ? -Far : Far;

        var outside = Far;
        var inside = Far;
        for (var dj = -2; dj <= 2; dj++)
            for (var di = -2; di <= 2; di++)
            {
                var u = qi + di;
                var v = qj + dj;
                var inRegion = u >= 0 && v >= 0 && u < Quads && v < Quads && region[v * Quads + u];
                // Per-axis gap from the point to the quad's box, 0 inside its span; the root of
                // the squares is the Euclidean box distance.
                var dx = Math.Max(0f, Math.Max(2f * u - x, x - 2f * (u + 1)));
                var dz = Math.Max(0f, Math.Max(2f * v - z, z - 2f * (v + 1)));
                var dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (inRegion)
                    inside = Math.Min(inside, dist);
                else
                    outside = Math.Min(outside, dist);
            }

        // A point touching no outside quad returns its distance to the nearest outside quad. A
        // point in an outside quad returns minus its distance to the region. A point touching both
        // returns 0.001 and so counts as barely wet.
        if (outside > 0f)
            return outside;
        return inside > 0f ? -inside : 0.001f;
    }

    /// <summary>Signed distance to a wall's water face, with the crest lowering and drift
    /// of a pour, an inflow ramp, or the rounding past a free end.</summary>
    internal static float WallAt(WallLine w, float level, float x, float z, out bool pouring, out float crest, out Vector2 drift)
    {
        pouring = false;
        crest = 0f;
        drift = Vector2.zero;
        // Points near no stretch fall back to the inner-corner distance, which stays Far unless
        // the point lies inside both stretches at a closed corner.
        if (!Nearest(w, x, z, out var best, out var along, out var into))
            return Corner(w, x, z);

        var st = w.Stretches[best];
        // Without a pour the face sits at half the wall's width, so cut - into is positive while
        // into is below half the width.
        var cut = 0.5f * st.Width;
        // Over a pour the face moves out to the brink width, so the surface extends across the
        // crest.
        if (PourAt(w, best, along, out var pour, out var column))
        {
            var brink = Brink(w, pour, along);
            // fall is how far the brink sits under the wall's standing level, never negative.
            var fall = Math.Max(0f, w.Level - brink);
            var width = BrinkWidth(st, column);
            pouring = true;
            cut = width;
            // A broad crest gets the two-part profile from BroadCrest. Otherwise the surface drops
            // over lead + width as t^power, reaching -fall at the brink.
            if (BroadCrest(w.Level, brink, column, width, into, out var broad, out var u))
            {
                crest = broad;
                drift = st.Down * u;
                return cut - into;
            }

            var lead = Lead(fall, width);
            var power = DrawPower(w.Level, brink, column, lead, width);
            if (into > -lead)
            {
                var t = Mathf.Clamp01((into + lead) / (width + lead));
                // With power 2 this is a plain square; for example, fall 1, width 2, lead 2 and
                // into 0 give t = 0.5 and crest -0.25.
                crest = -fall * (power == 2f ? t * t : Mathf.Pow(t, power));
                drift = st.Down * t;
            }
        }
        else if (InflowAt(w, best, along, out var below) && below > level)
            InflowRamp(level, below, st.Width, into, ref cut, ref crest);
        else if (Rounding(w, best, along, out var bank))
        {
            // Past a free end, the end's Below height ramps the surface up like an inflow when it
            // stands above the body level and no pour ends within 1.5 of that end.
            var end = along < 0f
                ? w.Below0 != null ? w.Below0[best] : float.NaN
                : w.Below1 != null ? w.Below1[best] : float.NaN;
            if (end > level && !PoursNear(w, along < 0f ? st.A : st.B))
            {
                InflowRamp(level, end, st.Width, into, ref cut, ref crest);
                return cut - into;
            }

            // Otherwise the surface sinks toward the sampled bank plus Gutter, capped at the wall
            // level, over a reach of at most 3. For example, Level 5 and bank 4.5 give drop 0.48
            // and reach 0.96.
            var drop = Math.Max(0f, w.Level - Math.Min(bank + Gutter, w.Level));
            var reach = Math.Min(3f, 2f * drop);
            if (into > -reach)
            {
                var t = Mathf.Clamp01((into + reach) / (cut + reach));
                crest = -drop * t * t;
            }
        }

        return cut - into;
    }

    private static float Corner(WallLine w, float x, float z)
    {
        // Distance to the nearest closed inner corner within 6 units (36 squared). Inside both
        // stretches it is the smaller half-width minus into; it stays Far when no corner
        // qualifies.
        var best = Far;
        var p = new Vector2(x, z);
        foreach (var (i, j, at) in w.Corners())
        {
            if ((p - at).sqrMagnitude >= 36f)
                continue;
            var a = w.Stretches[i];
            var b = w.Stretches[j];
            var ia = a.Into(p);
            var ib = b.Into(p);
            if (ia > 0f && ib > 0f)
                best = Math.Min(best, Math.Min(0.5f * a.Width - ia, 0.5f * b.Width - ib));
        }

        return best;
    }

    internal static float Lead(float fall, float width)
    {
        // Length of the approach ramp before a crest: twice the fall, capped so lead + width / 2 +
        // 0.5 stays within 6. Fall 1 and width 2 give min(2, 4.5) = 2; fall 3 and width 4 give
        // min(6, 3.5) = 3.5.
        return Math.Min(2f * fall, 6f - 0.5f * width - 0.5f);
    }

    internal static float DrawPower(float level, float brink, SheetMesh.Column c, float lead, float width)
    {
        // Picks p so that at mid-crest, where t = (lead + w/2) / (lead + w), the drop held * t^p
        // equals low, putting the surface at Top plus critical depth: p = ln(low / held) /
        // ln(ratio). It falls back to 2 when held or low is not positive, low >= held, or the fit
        // would give p <= 2. For example, held 1, low 0.5, lead 2 and width 2 give ratio 0.75 and
        // p ≈ 2.41.
        var held = level - brink;
        var low = level - (c.Top + CriticalDepth(Math.Max(c.Q, 1e-4f)));
        var ratio = (lead + 0.5f * width) / (lead + width);
        if (!(held > 0f) || !(low > 0f) || low >= held || ratio * ratio <= low / held)
            return 2f;
        return Mathf.Log(low / held) / Mathf.Log(ratio);
    }

    internal static float BrinkWidth(SheetMesh.Stretch st, SheetMesh.Column c)
    {
        // Width of the pouring crest: the column's Edge when positive, never wider than the
        // stretch, and at least OnCrest (0.05).
        return Math.Max(c.Edge > 0f ? Math.Min(c.Edge, st.Width) : st.Width, OnCrest);
    }

    internal static bool BroadCrest(float level, float brink, SheetMesh.Column c, float width, float into, out float crest, out float u)
    {
        // Applies to crests at least 1.5 wide whose brink is at or below Top plus critical depth.
        // Over the approach and a shelf of min(width / 2, 2 * head) the surface falls
        // quadratically to critical, then goes from critical to the brink across the rest of the
        // width. For example, level 10, Top 9, critical 9.5 and width 4 give head 1, shelf 2, fall
        // 0.5 and lead 1; into 2 gives crest -0.5 and u 0.5.
        crest = u = 0f;
        var critical = c.Top + CriticalDepth(Math.Max(c.Q, 1e-4f));
        var head = level - c.Top;
        if (width < 1.5f || !(head > 0f) || !(critical < level) || brink > critical + 1e-4f)
            return false;

        var shelf = Math.Min(0.5f * width, 2f * head);
        var fall = level - critical;
        var lead = Lead(fall, width);
        if (into <= shelf)
        {
            // Points before the approach still return true, with crest and drift 0, so the caller
            // keeps the brink width as the face.
            if (into <= -lead)
                return true;
            u = Mathf.Clamp01((into + lead) / (shelf + lead));
            crest = -fall * u * u;
            // u becomes the drift fraction across the crest: shelf / width at the shelf end,
            // rising to 1 at the brink.
            u *= shelf / width;
            return true;
        }

        var t = Mathf.Clamp01((into - shelf) / Math.Max(width - shelf, 0.001f));
        crest = critical + (brink - critical) * t * t - level;
        u = (shelf + t * (width - shelf)) / width;
        return true;
    }

    private static bool PoursNear(WallLine w, Vector2 end)
    {
        // True when the first or last column of any pour lies within 1.5 (2.25 squared) of the
        // given end.
        foreach (var pour in w.Pours)
        {
            var columns = pour.Columns;
            if (columns.Count == 0)
                continue;
            if ((pour.Origin + pour.Along * columns[0].At - end).sqrMagnitude < 2.25f ||
                (pour.Origin + pour.Along * columns[columns.Count - 1].At - end).sqrMagnitude < 2.25f)
                return true;
        }

        return false;
    }

    private static void InflowRamp(float level, float below, float width, float into, ref float cut, ref float crest)
    {
        // Raises the crest from 0 at into = -reach to rise at into = width - 0.5, with reach =
        // min(3, 2 * rise). For example, below 5.4 over level 5 gives rise 0.4 and reach 0.8. The
        // face moves out to the full width.
        var rise = below - level;
        var reach = Math.Min(3f, 2f * rise);
        width = Math.Max(width, OnCrest);
        cut = width;
        if (into > -reach)
        {
            var t = Mathf.Clamp01((into + reach) / (Math.Max(width - 0.5f, OnCrest) + reach));
            crest = rise * t * t;
        }
    }

    private static bool Rounding(WallLine w, int stretch, float along, out float bank)
    {
        // Bank height past a free end. Samples sit every 0.5 starting 0.5 past the end, so sample
        // k lies at 0.5(k + 1) and t = past / 0.5 - 1; past 1.25 gives t 1.5, halfway between
        // samples 1 and 2. Returns false beyond the samples' span or where a NaN (stone) sample is
        // involved.
        bank = float.NaN;
        var st = w.Stretches[stretch];
        float[] samples;
        float past;
        if (w.Bank1 != null && w.Free1[stretch] && along > st.Length + st.Ext1)
        {
            samples = w.Bank1[stretch];
            past = along - st.Length - st.Ext1;
        }
        else if (w.Bank0 != null && w.Free0[stretch] && along < -st.Ext0)
        {
            samples = w.Bank0[stretch];
            past = -st.Ext0 - along;
        }
        else
            return false;

        if (samples == null || samples.Length == 0 || past > samples.Length * 0.5f)
            return false;
        var t = Mathf.Clamp(past / 0.5f - 1f, 0f, samples.Length - 1);
        var k = Math.Min((int)t, samples.Length - 1);
        bank = k + 1 < samples.Length ? Mathf.Lerp(samples[k], samples[k + 1], t - k) : samples[k];
        return !float.IsNaN(bank);
    }

    internal static bool Past(WallLine w, float x, float z)
    {
        // True beyond the middle of the nearest stretch's thickness. PastFace is into - width, so
        // the test is into > width / 2, with width at least OnCrest. A NaN PastFace gives false.
        return PastFace(w, x, z, float.MaxValue, out var width) > -0.5f * Math.Max(width, OnCrest);
    }

    internal static bool Nearest(WallLine w, float x, float z, out int best, out float along, out float into)
    {
        // Finds the stretch whose mid-thickness line (into = width / 2) is nearest, within 6,
        // among those whose along window admits the point. Free ends extend the window by
        // extension, rounding and 2, closed ends by 2, and stubs not at all. along and into are in
        // the chosen stretch's frame.
        var p = new Vector2(x, z);
        best = -1;
        along = into = 0f;
        var nearest = 6f;
        var inner = 6f;
        var innerAlong = 0f;
        var innerInto = 0f;
        var innerBest = -1;
        var beyond = false;
        for (var i = 0; i < w.Stretches.Length; i++)
        {
            var st = w.Stretches[i];
            var a = st.AlongOf(p);
            var lo = w.Free0[i] ? -st.Ext0 - (w.Round0 != null ? w.Round0[i] : 0f) - 2f : -2f;
            var hi = st.Length + (w.Free1[i] ? st.Ext1 + (w.Round1 != null ? w.Round1[i] : 0f) + 2f : 2f);
            if (w.Stubs != null && w.Stubs[i])
            {
                lo = 0f;
                hi = st.Length;
            }

            if (a < lo || a > hi)
                continue;
            var d = st.Into(p);
            var off = Math.Abs(d - 0.5f * st.Width);
            if (off < nearest)
            {
                nearest = off;
                best = i;
                along = a;
                into = d;
                // beyond flags a best match lying past a closed end, where a neighbouring stretch
                // may own the point instead.
                beyond = a < 0f && !w.Free0[i] || a > st.Length && !w.Free1[i];
            }

            if (a >= 0f && a <= st.Length && off < inner)
            {
                inner = off;
                innerBest = i;
                innerAlong = a;
                innerInto = d;
            }
        }

        // Past a closed end, a stretch that covers the point along its own length wins when its
        // face is within the two half-widths combined.
        if (beyond && innerBest >= 0 && innerBest != best &&
            inner <= 0.5f * (w.Stretches[best].Width + w.Stretches[innerBest].Width))
        {
            best = innerBest;
            along = innerAlong;
            into = innerInto;
        }
        else if (beyond && innerBest < 0)
        {
            var own = w.Stretches[best];
            var end = along < 0f ? own.A : own.B;
            for (var r = 0; r < w.Stretches.Length; r++)
            {
                var s = w.Stretches[r];
                if (r == best || s.Width >= own.Width || Vector2.Dot(s.Along, own.Along) < DrapeGap)
                    continue;
                if ((s.A - end).sqrMagnitude >= 2.25f && (s.B - end).sqrMagnitude >= 2.25f)
                    continue;
                var t = s.AlongOf(p);
                var u = s.Into(p);
                if (t < -2f || t > s.Length + 2f)
                    continue;
                if (t >= 0f && t <= s.Length)
                    continue;
                if (Math.Abs(u - 0.5f * s.Width) > 0.5f * (own.Width + s.Width))
                    continue;
                best = r;
                along = t;
                into = u;
                break;
            }
        }

        return best >= 0;
    }

    internal static bool PourAt(WallLine w, int stretch, float along, out int pour, out SheetMesh.Column column)
    {
        // Uses the first pour on this stretch whose column range contains along, interpolating a
        // column between the two bracketing columns. Tail and Edge take the nearer column's value
        // when either side is NaN or not positive, so a missing value is never blended in. Share
        // is zeroed.
        pour = -1;
        column = default;
        for (var k = 0; k < w.Pours.Count; k++)
        {
            if (w.PourOf[k] != stretch)
                continue;
            var columns = w.Pours[k].Columns;
            if (along < columns[0].At || along > columns[columns.Count - 1].At)
                continue;
            var s = Span(columns, along, out var t);
            var a = columns[s];
            var b = columns[s + 1];
            pour = k;
            column = new SheetMesh.Column
            {
                At = along,
                Top = Mathf.Lerp(a.Top, b.Top, t),
                Q = Mathf.Lerp(a.Q, b.Q, t),
                Share = 0f,
                Tail = float.IsNaN(a.Tail) || float.IsNaN(b.Tail) ? t < 0.5f ? a.Tail : b.Tail : Mathf.Lerp(a.Tail, b.Tail, t),
                On = Mathf.Lerp(a.On, b.On, t),
                Edge = a.Edge > 0f && b.Edge > 0f ? Mathf.Lerp(a.Edge, b.Edge, t) : t < 0.5f ? a.Edge : b.Edge
            };
            return true;
        }

        return false;
    }

    internal static bool InflowAt(WallLine w, int stretch, float along, out float below)
    {
        // Tail height of the first inflow on this stretch covering along, interpolated between the
        // bracketing columns.
        below = float.NaN;
        for (var k = 0; k < w.Inflows.Count; k++)
        {
            if (w.InflowOf[k] != stretch)
                continue;
            var columns = w.Inflows[k].Columns;
            if (along < columns[0].At || along > columns[columns.Count - 1].At)
                continue;
            var s = Span(columns, along, out var t);
            below = Mathf.Lerp(columns[s].Tail, columns[s + 1].Tail, t);
            return true;
        }

        return false;
    }

    internal static float PastFace(WallLine w, float x, float z, float reach)
    {
        return PastFace(w, x, z, reach, out _);
    }

    internal static float PastFace(WallLine w, float x, float z, float reach, out float width)
    {
        // Signed distance past the outer face of the nearest admitted stretch within reach: into -
        // max(width, OnCrest). It is negative short of that face, and NaN when no stretch lies
        // within reach.
        var p = new Vector2(x, z);
        var best = -1;
        var nearest = reach;
        var along = 0f;
        var into = 0f;
        width = 0f;
        for (var i = 0; i < w.Stretches.Length; i++)
        {
            var st = w.Stretches[i];
            var a = st.AlongOf(p);
            if (!Along(w, i, a))
                continue;
            var d = st.Into(p);
            var off = Math.Abs(d - 0.5f * st.Width);
            if (off < nearest)
            {
                nearest = off;
                best = i;
                along = a;
                into = d;
            }
        }

        if (best < 0)
            return float.NaN;
        var own = w.Stretches[best];
        width = own.Width;
        var past = into - Math.Max(own.Width, OnCrest);
        // Within the stretch's length its own value stands; past an end, the other stretches
        // adjust it.
        if (along >= 0f && along <= own.Length)
            return past;

        var end = along < 0f ? own.A : own.B;
        var closed = along < 0f ? !w.Free0[best] : !w.Free1[best];
        for (var o = 0; o < w.Stretches.Length; o++)
        {
            if (o == best)
                continue;
            var s = w.Stretches[o];
            var t = s.AlongOf(p);
            var other = s.Into(p) - Math.Max(s.Width, OnCrest);
            // At a closed end shared with another admitted stretch, directions are ordered along
            // the wall. A non-negative cross product of first and second takes the larger of the
            // two values, and a negative one the smaller.
            if (closed && ((s.A - end).sqrMagnitude < 2.25f || (s.B - end).sqrMagnitude < 2.25f) && Along(w, o, t))
            {
                var first = along < 0f ? s.Along : own.Along;
                var second = along < 0f ? own.Along : s.Along;
                past = first.x * second.y - first.y * second.x >= 0f ? Math.Max(past, other) : Math.Min(past, other);
                continue;
            }

            // Any other stretch covering the point along its length can only raise the value.
            if (t >= 0f && t <= s.Length)
                past = Math.Max(past, other);
        }

        return past;
    }

    private static bool Along(WallLine w, int i, float a)
    {
        // The same along window as Nearest: free ends add extension, rounding and 2, closed ends
        // add 2, and stubs keep only their length.
        var st = w.Stretches[i];
        var lo = w.Free0[i] ? -st.Ext0 - (w.Round0 != null ? w.Round0[i] : 0f) - 2f : -2f;
        var hi = st.Length + (w.Free1[i] ? st.Ext1 + (w.Round1 != null ? w.Round1[i] : 0f) + 2f : 2f);
        if (w.Stubs != null && w.Stubs[i])
        {
            lo = 0f;
            hi = st.Length;
        }

        return a >= lo && a <= hi;
    }

    internal static bool Behind(WallLine w, float x, float z)
    {
        // Negative PastFace means the point is short of the outer face; NaN gives false.
        return PastFace(w, x, z, float.MaxValue) < 0f;
    }

    internal static float BrinkDepth(float q) => 0.715f * CriticalDepth(q);

    /// <summary>
    /// Critical depth for unit flow q with g = 9.81: (q^2 / g)^(1/3). q = 1 gives about 0.467, so
    /// BrinkDepth gives about 0.334.
    /// </summary>
    internal static float CriticalDepth(float q) => Mathf.Pow(q * q / 9.81f, 1f / 3f);

    internal static float Brink(WallLine w, int pour, float along)
    {
        // Brink height at along, blended from the per-column brinks Make precomputed for this
        // pour.
        var k = Span(w.Pours[pour].Columns, along, out var t);
        return Mathf.Lerp(w.Brinks[pour][k], w.Brinks[pour][k + 1], t);
    }

    private static int Span(List<SheetMesh.Column> c, float along, out float t)
    {
        // Returns the segment containing along and the fraction t within it, clamped to 0..1.
        // Before the first column this is segment 0 with t 0; after the last, the final segment
        // with t 1. Needs at least two columns.
        var k = 0;
        while (k + 2 < c.Count && c[k + 1].At <= along)
            k++;
        t = Mathf.Clamp01((along - c[k].At) / Math.Max(c[k + 1].At - c[k].At, 1e-4f));
        return k;
    }

    /// <summary>Drops a cap under the ground of each node whose surroundings stand clear
    /// of the natural surface while water is drawn next to it.</summary>
    private static void Caps(Ask a, Field f)
    {
        var high = new bool[(Nodes + 1) * (Nodes + 1)];
        for (var nj = 0; nj <= Nodes; nj++)
            for (var ni = 0; ni <= Nodes; ni++)
            {
                // Node (ni, nj) checks Field samples 4ni..4ni + 4 by 4nj..4nj + 4. It is high when
                // every dry sample there stands at least OnCrest above the natural surface; a NaN
                // natural fails the test.
                var i0 = 4 + 4 * (ni - 1);
                var j0 = 4 + 4 * (nj - 1);
                var clear = true;
                for (var j = j0; j <= j0 + 4 & clear; j++)
                    for (var i = i0; i <= i0 + 4 & clear; i++)
                    {
                        var k = j * Side + i;
                        if (f.D[k] > 0f)
                            continue;
                        var n = a.Natural != null ? Point(a.Natural, i, j) : float.NaN;
                        clear = f.G[k] >= n + OnCrest;
                    }

                high[nj * (Nodes + 1) + ni] = clear;
            }

        for (var m = 0; m < Nodes; m++)
            for (var n = 0; n < Nodes; n++)
            {
                // A cap at Field sample (4 + 4n, 4 + 4m) needs the four nodes around it high and
                // some wet sample within 4 samples of it.
                var all = high[m * (Nodes + 1) + n] && high[m * (Nodes + 1) + n + 1] &&
                          high[(m + 1) * (Nodes + 1) + n] && high[(m + 1) * (Nodes + 1) + n + 1];
                var wet = false;
                for (var r = 4 + 4 * m - 4; r <= 4 + 4 * m + 4 & all && !wet; r++)
                    for (var s = 4 + 4 * n - 4; s <= 4 + 4 * n + 4 && !wet; s++)
                        wet = f.D[r * Side + s] > 0f;

                var cap = float.NaN;
                if (all & wet)
                {
                    var low = float.PositiveInfinity;
                    for (var u = -2; u <= 2; u++)
                        for (var v = -2; v <= 2; v++)
                        {
                            // Ask corner 4 + 2n matches Field sample 4 + 4n, so the 5 by 5 corners
                            // cover ±4 samples. The cap sits UnderBank (0.3) below their lowest
                            // known ground, and stays NaN where none is known.
                            var g = a.Ground[(4 + 2 * m + u) * Points + 4 + 2 * n + v];
                            if (!float.IsNaN(g))
                                low = Math.Min(low, g);
                        }

                    if (!float.IsInfinity(low))
                    {
                        cap = low - UnderBank;
                        f.Dropped++;
                    }
                }

                f.Caps[m * Nodes + n] = cap;
            }
    }

    /// <summary>Meshes a field: whole blocks as coarse fans, the rest cell by cell.</summary>
    internal static Piece Mesh(Field f)
    {
        var builder = new Builder(f);
        var piece = new Piece { ZX = f.ZX, ZZ = f.ZZ };
        var whole = new bool[(Nodes + 1) * (Nodes + 1)];
        // Wholeness is also computed for the ring of blocks just outside the square (indices -1
        // and 32), so a whole edge block facing a partial margin block still gets fine edges.
        for (var bz = -1; bz <= 32; bz++)
            for (var bx = -1; bx <= 32; bx++)
                whole[(bz + 1) * (Nodes + 1) + bx + 1] = Whole(f, 4 + bx * 4, 4 + bz * 4);

        for (var bz = 0; bz < 32; bz++)
            for (var bx = 0; bx < 32; bx++)
            {
                var i0 = 4 + bx * 4;
                var j0 = 4 + bz * 4;
                if (W(bx, bz))
                {
                    // A side facing a partial block is split into its four fine sample steps, so
                    // the side shares every vertex with that block's cells.
                    builder.Block(i0, j0, !W(bx - 1, bz), !W(bx, bz + 1), !W(bx + 1, bz), !W(bx, bz - 1));
                    piece.Blocks++;
                }
                else
                {
                    for (var j = j0; j < j0 + 4; j++)
                        for (var i = i0; i < i0 + 4; i++)
                            if (builder.Cell(i, j))
                                piece.Cells++;
                }
            }

        // An empty mesh gives null instead of a Piece.
        if (builder.Triangles.Count == 0)
            return null;
        piece.Points = builder.Points.ToArray();
        piece.Triangles = builder.Triangles.ToArray();
        piece.Drift = builder.Drifts.ToArray();
        piece.Waves = builder.Waves.ToArray();
        piece.Rims = builder.Rims.ToArray();

        // FNV-1a (64-bit), fed one byte at a time, low byte first. It covers the square's indices,
        // the bits of every vertex coordinate, every triangle index, and each non-zero wave with
        // its index.
        var hash = 14695981039346656037ul;
        Mix((uint)piece.ZX);
        Mix((uint)piece.ZZ);
        foreach (var p in piece.Points)
        {
            Mix(Bits(p.x));
            Mix(Bits(p.y));
            Mix(Bits(p.z));
        }
        foreach (var t in piece.Triangles)
            Mix((uint)t);
        for (var k = 0; k < piece.Waves.Length; k++)
        {
            if (piece.Waves[k] != 0f)
            {
                Mix((uint)k);
                Mix(Bits(piece.Waves[k]));
            }
        }
        piece.Hash = hash;
        return piece;

        bool W(int bx, int bz) => whole[(bz + 1) * (Nodes + 1) + bx + 1];

        void Mix(uint v)
        {
            for (var q = 0; q < 4; q++)
            {
                hash ^= v >> 8 * q & 255u;
                hash *= 1099511628211ul;
            }
        }
    }

    /// <summary>
    /// Raw IEEE bits, so 0 and -0 or two different NaNs hash differently.
    /// </summary>
    internal static uint Bits(float v) => BitConverter.ToUInt32(BitConverter.GetBytes(v), 0);

    /// <summary>Whether a block is wet throughout and its height and waves are planar
    /// enough to draw as one quad.</summary>
    private static bool Whole(Field f, int i0, int j0)
    {
        var a = j0 * Side + i0;
        var b = a + 4;
        var c = a + 4 * Side;
        var d = c + 4;
        for (var dj = 0; dj <= 4; dj++)
            for (var di = 0; di <= 4; di++)
            {
                var k = (j0 + dj) * Side + i0 + di;
                if (!(f.D[k] > 0f))
                    return false;
                // Planar means every sample's Y and W lie within 0.005 of the bilinear blend of
                // the four block corners, which is what the coarse triangles would draw.
                var y = Lerp2(f.Y[a], f.Y[b], f.Y[c], f.Y[d], di / 4f, dj / 4f);
                if (Math.Abs(f.Y[k] - y) > 0.005f)
                    return false;
                var wave = Lerp2(f.W[a], f.W[b], f.W[c], f.W[d], di / 4f, dj / 4f);
                if (Math.Abs(f.W[k] - wave) > 0.005f)
                    return false;
            }

        return true;
    }

    /// <summary>Collects the lips where the body's rim crosses a pour's brink, fills gaps
    /// along each run, links adjoining runs and groups the side spills.</summary>
    internal static List<Lip> Lips(IEnumerable<Piece> pieces, WallLine w, float level, SheetMesh.Height solid = null)
    {
        var lips = new List<Lip>();
        if (w == null || w.Pours.Count == 0)
            return lips;

        var seen = new HashSet<(int, int)>();
        foreach (var piece in pieces)
        {
            if (piece == null || piece.Rims == null)
                continue;
            foreach (var rim in piece.Rims)
            {
                var p = piece.Points[rim.Point];
                var x = piece.X0 + p.x;
                var z = piece.Z0 + p.z;
                // Rim points shared by two pieces count once, rounded to thousandths of a unit.
                if (!seen.Add((Mathf.RoundToInt(x * Far), Mathf.RoundToInt(z * Far))) ||
                    !Nearest(w, x, z, out var st, out var along, out var into))
                    continue;
                // A rim off every pour may still spill sideways just past a closed end's crest
                // (OverTop), which SideLip turns into a side lip.
                if (!PourAt(w, st, along, out var run, out var column))
                {
                    if (solid != null && OverTop(w, x, z, out var side, out var sideColumn, out var sideInto))
                        SideLip(lips, w, solid, x, z, level + p.y, side, sideColumn, sideInto);
                    continue;
                }

                var stretch = w.Stretches[st];
                var width = BrinkWidth(stretch, column);
                // Only rims within OnCrest of the brink width become brink lips. Rims strictly on
                // the crest may spill sideways instead.
                if (Math.Abs(into - width) > OnCrest)
                {
                    if (solid != null && into > OnCrest && into < width - OnCrest)
                        SideLip(lips, w, solid, x, z, level + p.y, st, column, into);
                    continue;
                }

                // Face is the brink point moved back across the crest by the width; Top keeps the
                // rim's own height.
                var face = new Vector2(x, z) - stretch.Down * width;
                lips.Add(new Lip
                {
                    Top = new Vector3(x, level + p.y, z), Face = face, Down = stretch.Down, Along = stretch.Along,
                    Width = column.Edge > 0f ? width : stretch.Width, Floor = column.Top, Q = column.Q,
                    Tail = column.Tail, At = along, Run = run, On = column.On
                });
            }
        }

        for (var k = 0; k < w.Pours.Count; k++)
        {
            var columns = w.Pours[k].Columns;
            var stretch = w.Stretches[w.PourOf[k]];
            // Each pour's end columns get a lip unless one already lies within SpoutHang (0.1) of
            // that position, so each run starts and ends at its columns.
            foreach (var end in new[] { columns[0], columns[columns.Count - 1] })
            {
                var at = end.At;
                if (lips.Any(l => l.Run == k && Math.Abs(l.At - at) < SpoutHang))
                    continue;
                var width = BrinkWidth(stretch, end);
                var face = stretch.A + stretch.Along * at;
                var top = face + stretch.Down * width;
                lips.Add(new Lip
                {
                    Top = new Vector3(top.x, level + Brink(w, k, at) - w.Level, top.y), Face = face,
                    Down = stretch.Down, Along = stretch.Along, Width = end.Edge > 0f ? width : stretch.Width,
                    Floor = end.Top, Q = end.Q, Tail = end.Tail, At = at, Run = k, On = end.On
                });
            }
        }

        lips.Sort((x, y) => x.Run != y.Run ? x.Run.CompareTo(y.Run) : x.At.CompareTo(y.At));
        var count = lips.Count;
        // Gaps wider than DrapeGap within a run are filled at spacing 0.5 or less; lips at 1.0 and
        // 3.0 give 4 steps and new lips at 1.5, 2.0 and 2.5. Only the lips present before filling
        // are walked, and runs numbered past the pour list are skipped.
        for (var k = 0; k + 1 < count; k++)
        {
            var prev = lips[k];
            var next = lips[k + 1];
            if (prev.Run != next.Run || prev.Run >= w.Pours.Count || next.At - prev.At <= DrapeGap)
                continue;
            var run = prev.Run;
            var stretch = w.Stretches[w.PourOf[run]];
            var steps = Mathf.CeilToInt((next.At - prev.At) / 0.5f);
            for (var s = 1; s < steps; s++)
            {
                var at = prev.At + (next.At - prev.At) * s / steps;
                if (!PourAt(w, w.PourOf[run], at, out var pour, out var column) || pour != run)
                    continue;
                var width = BrinkWidth(stretch, column);
                var face = stretch.A + stretch.Along * at;
                var top = face + stretch.Down * width;
                lips.Add(new Lip
                {
                    Top = new Vector3(top.x, level + Brink(w, run, at) - w.Level, top.y), Face = face,
                    Down = stretch.Down, Along = stretch.Along, Width = column.Edge > 0f ? width : stretch.Width,
                    Floor = column.Top, Q = column.Q, Tail = column.Tail, At = at, Run = run, On = column.On
                });
            }
        }

        if (lips.Count > count)
            lips.Sort((x, y) => x.Run != y.Run ? x.Run.CompareTo(y.Run) : x.At.CompareTo(y.At));

        // Neighbouring runs on different stretches are linked by Next when four things hold: the
        // stretches are collinear (dot >= 0.995), the second starts within 0.1 of the first's end,
        // floors differ by at most 1, and the tops are 0.01..0.9 apart. Lip is a struct, so the
        // changed copy is written back.
        for (var k = 0; k + 1 < lips.Count; k++)
        {
            var prev = lips[k];
            var next = lips[k + 1];
            if (prev.Run == next.Run || prev.Run >= w.Pours.Count || next.Run >= w.Pours.Count ||
                w.PourOf[prev.Run] == w.PourOf[next.Run])
                continue;
            var s0 = w.Stretches[w.PourOf[prev.Run]];
            var s1 = w.Stretches[w.PourOf[next.Run]];
            var gap = new Vector2(next.Top.x - prev.Top.x, next.Top.z - prev.Top.z).magnitude;
            if (Vector2.Dot(s0.Along, s1.Along) >= 0.995f && (s1.A - s0.B).sqrMagnitude < 0.01f &&
                Math.Abs(prev.Floor - next.Floor) <= 1f && gap > 0.01f && gap <= DrapeGap)
            {
                prev.Next = true;
                lips[k] = prev;
            }
        }

        // Side lips are pulled out and regrouped. Within each side run, lips sorted by their
        // position along Down are cut wherever consecutive ones lie over DrapeGap apart. Each
        // cluster of two or more is re-added under a new run number counting up from SideRun;
        // single lips are dropped.
        var sides = lips.Where(l => l.Run >= SideRun).ToList();
        lips.RemoveAll(l => l.Run >= SideRun);
        var group = SideRun;
        foreach (var runs in sides.GroupBy(l => l.Run))
        {
            var ordered = runs.OrderBy(Out).ToList();
            for (int first = 0, last; first < ordered.Count; first = last)
            {
                last = first + 1;
                while (last < ordered.Count && Out(ordered[last]) - Out(ordered[last - 1]) <= DrapeGap)
                    last++;
                if (last - first < 2)
                    continue;
                foreach (var lip in ordered.GetRange(first, last - first).OrderBy(x => x.At))
                    lips.Add(new Lip
                    {
                        Top = lip.Top, Face = lip.Face, Down = lip.Down, Along = lip.Along, Width = lip.Width,
                        On = lip.On, Floor = lip.Floor, Q = lip.Q, Tail = lip.Tail, At = lip.At, Run = group
                    });
                group++;
            }
        }

        return lips;

        // Position of a lip along its own Down direction.
        float Out(Lip l) => l.Top.x * l.Down.x + l.Top.z * l.Down.y;
    }

    private static bool Leaves(WallLine w, SheetMesh.Height solid, Vector2 p, SheetMesh.Stretch s, SheetMesh.Column c, out Vector2 way, out float edge)
    {
        // Looks along the stretch both ways in 0.1 steps up to 1 for ground falling more than
        // UnderBank under the floor before any rises OnCrest over it. The nearer drop wins,
        // provided the point DrapeRow past it is not itself on a pour's crest. edge is the
        // distance to that drop, at least OnCrest, and way is its direction.
        way = Vector2.zero;
        edge = float.NaN;
        foreach (var dir in new[] { s.Along, -s.Along })
        {
            var drop = float.NaN;
            for (var t = SpoutHang; t <= 1.001f; t += SpoutHang)
            {
                var q = p + dir * t;
                var h = solid(q.x, q.y);
                if (float.IsNaN(h) || h > c.Top + OnCrest)
                    break;
                if (h < c.Top - UnderBank)
                {
                    drop = Math.Max(t - SpoutHang, OnCrest);
                    break;
                }
            }

            // A NaN edge makes drop >= edge false, so the first drop found is taken, and a later
            // one only when nearer.
            if (float.IsNaN(drop) || drop >= edge)
                continue;
            var beyond = p + dir * (drop + DrapeRow);
            if (!Nearest(w, beyond.x, beyond.y, out var st, out var along, out var into) ||
                !PourAt(w, st, along, out _, out var column) ||
                !(into > 0f) || !(into < BrinkWidth(w.Stretches[st], column) - OnCrest))
            {
                way = dir;
                edge = drop;
            }
        }

        return !float.IsNaN(edge);
    }

    private static void SideLip(List<Lip> lips, WallLine w, SheetMesh.Height solid, float x, float z, float y, int st, SheetMesh.Column c, float into)
    {
        // Adds a side lip where the water head over the crest floor exceeds 0.01 and Leaves finds
        // a drop. Q is capped at SheetMesh.Most(head), and At holds the position across the crest.
        // Run encodes stretch and side as SideRun + 2 * st + 0 or 1.
        var stretch = w.Stretches[st];
        var head = y - c.Top;
        if (!(head > 0.01f) || !Leaves(w, solid, new Vector2(x, z), stretch, c, out var way, out var edge))
            return;
        lips.Add(new Lip
        {
            Top = new Vector3(x, y, z), Face = new Vector2(x, z), Down = way, Along = stretch.Down,
            Width = OnCrest, On = edge, Floor = c.Top, Q = Math.Min(c.Q, SheetMesh.Most(head)), Tail = c.Tail,
            At = into, Run = SideRun + 2 * st + (Vector2.Dot(way, stretch.Along) > 0f ? 1 : 0)
        });
    }

    private static bool OverTop(WallLine w, float x, float z, out int st, out SheetMesh.Column c, out float into)
    {
        // Finds a stretch whose closed end the point lies just past, by at most 0.5, while
        // strictly inside that end's pouring crest. The column is taken at the clamped end.
        var p = new Vector2(x, z);
        for (st = 0; st < w.Stretches.Length; st++)
        {
            var s = w.Stretches[st];
            var along = s.AlongOf(p);
            into = s.Into(p);
            var past = along < 0f ? -along : along - s.Length;
            if (past > 0f && past <= 0.5f && !(along < 0f ? w.Free0[st] : w.Free1[st]) &&
                PourAt(w, st, Mathf.Clamp(along, 0f, s.Length), out _, out c) &&
                into > OnCrest && into < BrinkWidth(s, c) - OnCrest)
                return true;
        }

        st = -1;
        c = default;
        into = 0f;
        return false;
    }

    internal static IEnumerable<Lip> HoleLips(SheetMesh.Pour hole, int run)
    {
        foreach (var c in hole.Columns)
        {
            // One lip per hole column. depth is Q over speed (speed at least SpoutHang), kept
            // between 0.01 and the room under the lower of soffit and level; Q 0.3 at speed 1.5
            // gives 0.2. Columns whose tail stands within Gutter of the jet top are skipped, and
            // Speed > 0 marks the lip as a hole for Drape.
            var speed = Math.Max(hole.Speed, SpoutHang);
            var depth = Mathf.Clamp(c.Q / speed, 0.01f, Math.Max(Math.Min(hole.Soffit, hole.Level) - c.Top, 0.01f));
            if (!float.IsNaN(c.Tail) && c.Tail >= c.Top + depth - Gutter)
                continue;
            var face = hole.Origin + hole.Along * c.At;
            var top = face + hole.Down * hole.Width;
            yield return new Lip
            {
                Top = new Vector3(top.x, c.Top + depth, top.y), Face = face, Down = hole.Down, Along = hole.Along,
                Width = hole.Width, Floor = c.Top, Q = c.Q, Tail = c.Tail, Speed = speed, At = c.At, Run = 1000 + run
            };
        }
    }

    private static bool Hangs(Lip l, SheetMesh.Height solid)
    {
        // Probes the ground just inside the crest edge at three along offsets. True when nothing
        // is known there or the highest ground reaches within 0.25 of the floor; Drape requires
        // this before backing a thick lip.
        var width = Math.Max(l.Width, OnCrest);
        var probe = l.Face + l.Down * (width - Math.Min(0.25f, 0.25f * width));
        var high = float.NaN;
        foreach (var t in new[] { -0.1f, 0f, SpoutHang })
        {
            var q = probe + l.Along * t;
            var h = solid(q.x, q.y);
            if (!float.IsNaN(h))
                high = float.IsNaN(high) ? h : Math.Max(high, h);
        }

        return float.IsNaN(high) || high >= l.Floor - 0.25f;
    }

    /// <summary>Drapes a falling sheet from each lip, stitches neighbouring lips into one
    /// surface, backs thick falls, and adds landing run-off sheets for dry landings.</summary>
    internal static SheetMesh.Arrays Drape(List<Lip> lips, SheetMesh.Height solid, Vector3 origin, out Drawn drawn, SheetMesh.Height water = null)
    {
        drawn = default;
        var n = lips.Count;
        if (n < 2)
            return null;

        var rows = new List<Vector3>[n];
        var tops = new List<Vector3>[n];
        var normals = new List<Vector3>[n];
        var shapes = new List<Vector4>[n];
        var plunges = new List<float>[n];
        var backs = new List<Vector3>[n];
        var drowned = new bool[n];
        var flat = new bool[n];
        var dry = new bool[n];
        var landing = new (Vector3, float)[n];

        for (var li = 0; li < n; li++)
        {
            var lip = lips[li];
            var width = Math.Max(lip.Width, OnCrest);
            // head is the lip's height over its floor, at least 0.005. speed is given for holes;
            // otherwise it is unit flow over the larger of head and brink depth.
            var head = Math.Max(lip.Top.y - lip.Floor, 0.005f);
            var q = Math.Max(lip.Q, 1e-4f);
            var speed = lip.Speed > 0f ? lip.Speed : q / Math.Max(head, BrinkDepth(q));
            // A lip whose tail stands over half its head gets a drowned profile instead of a free
            // fall.
            var sunk = !float.IsNaN(lip.Tail) && lip.Tail >= lip.Floor + 0.5f * head;
            var hole = lip.Speed > 0f;
            var clear = false;
            var path = sunk
                ? SheetMesh.Drowned(width, lip.Floor, lip.Top.y, q, lip.Tail)
                : SheetMesh.Fall(lip.Face, lip.Down, width, lip.Floor, head, speed, q, lip.Tail, solid, out _, out clear, hole, lip.On, water);
            drowned[li] = sunk;
            // dry marks clear free falls that are not holes; it is narrowed after resampling to
            // those landing at least 1 below the floor.
            dry[li] = !sunk && !hole && clear;
            if (sunk)
                drawn.Drowned++;
            else if (path.Count > 0 && path[path.Count - 1].Drape > 0.5f)
                drawn.Landed++;

            // Cumulative arc length of the path in the (S, Y) plane, used to resample it every
            // DrapeRow (0.15). For example, length 1.0 gives ceil(6.67) + 1 = 8 rows at 0, 0.15 ..
            // 0.9 and 1.0.
            var arc = new float[path.Count];
            for (var k = 1; k < path.Count; k++)
            {
                var ds = path[k].S - path[k - 1].S;
                var dy = path[k].Y - path[k - 1].Y;
                arc[k] = arc[k - 1] + Mathf.Sqrt(ds * ds + dy * dy);
            }

            var length = arc[arc.Length - 1];
            var count = Math.Max(2, Mathf.CeilToInt(length / DrapeRow) + 1);
            rows[li] = new List<Vector3>(count);
            tops[li] = new List<Vector3>(count);
            normals[li] = new List<Vector3>(count);
            shapes[li] = new List<Vector4>(count);
            plunges[li] = new List<float>(count);
            var dirs = new Vector3[count];
            var at = new SheetMesh.Point[count];
            for (var k = 0; k < count; k++)
            {
                at[k] = SheetMesh.Along(path, arc, Math.Min(length, k * DrapeRow));
                // Perpendicular to DirX along Down plus DirY upward, when Down has unit length, in
                // world space.
                dirs[k] = new Vector3(-lip.Down.x * at[k].DirY, at[k].DirX, -lip.Down.y * at[k].DirY).normalized;
            }

            for (var k = 0; k < count; k++)
            {
                var sum = Vector3.zero;
                // Normals are smoothed over two rows each way with weights 3, 2, 1; the first row
                // faces straight up.
                for (var m = Math.Max(0, k - 2); m <= Math.Min(count - 1, k + 2); m++)
                    sum += dirs[m] * (3 - Math.Abs(m - k));
                var normal = k == 0 ? Vector3.up : sum.normalized;
                var pt = at[k];
                // back is the path point, and top lies Depth along the normal from it. A drowned
                // sheet instead puts top Depth above the path height and sets back Depth down the
                // normal.
                var back = new Vector3(lip.Face.x + lip.Down.x * pt.S, pt.Y, lip.Face.y + lip.Down.y * pt.S);
                var top = k == 0 ? lip.Top : back + normal * pt.Depth;
                if (sunk && k > 0)
                {
                    top = new Vector3(back.x, pt.Y + pt.Depth, back.z);
                    back = top - normal * pt.Depth;
                }

                // The first row starts at the lip's own Top, with its back head below it.
                if (k == 0)
                    back = lip.Top - normal * head;
                // The drawn row sits 0.006 behind the back along the normal.
                rows[li].Add(back - normal * 0.006f);
                (backs[li] ??= new List<Vector3>(count)).Add(back);
                tops[li].Add(top);
                normals[li].Add(normal);
                shapes[li].Add(new Vector4(k == 0 ? head : pt.Depth, k == 0 ? speed : pt.Speed, pt.Drape, pt.White));
                plunges[li].Add(pt.Plunge);
                drawn.Whitest = Math.Max(drawn.Whitest, pt.White);
            }

            drawn.Fall = Math.Max(drawn.Fall, lip.Top.y - tops[li][count - 1].y);
            if (dry[li])
            {
                // The landing is the first row whose drape passes 0.5, or the last row if none
                // does.
                var land = count - 1;
                for (var k = 1; k < count; k++)
                {
                    if (at[k].Drape > 0.5f)
                    {
                        land = k;
                        break;
                    }
                }

                landing[li] = (backs[li][land], at[land].Speed);
                dry[li] = lip.Floor - landing[li].Item1.y >= 1f;
            }

            // A sheet dropping less than one row height (0.15) is flat and left out of stitching,
            // backing and landings. A hole whose path runs at least 0.5 horizontally is not flat.
            if (lip.Top.y - tops[li][count - 1].y < DrapeRow &&
                (!hole || !(path[path.Count - 1].S - path[0].S >= 0.5f)))
            {
                flat[li] = true;
                drawn.Flat++;
                (drawn.FlatAt ??= new List<(int, float)>()).Add((lip.Run, lip.At));
            }
        }

        var start = new int[n];
        var points = new List<Vector3>();
        var norms = new List<Vector3>();
        var tangents = new List<Vector4>();
        var flow = new List<Vector2>();
        var lift = new List<Vector2>();
        var shape = new List<Vector4>();
        var look = new List<Vector4>();
        // Per-row vertex attributes. flow.y accumulates distance over mean speed (at least 0.7), a
        // travel time down the sheet. The tangent is Along projected off the normal, with its sign
        // from whether normal × tangent points down the sheet.
        for (var li = 0; li < n; li++)
        {
            var lip = lips[li];
            start[li] = points.Count;
            var run = 0f;
            var along = new Vector3(lip.Along.x, 0f, lip.Along.y);
            for (var k = 0; k < rows[li].Count; k++)
            {
                var s = shapes[li][k];
                if (k > 0)
                    run += Vector3.Distance(tops[li][k], tops[li][k - 1]) / Math.Max(0.5f * (s.y + shapes[li][k - 1].y), 0.7f);
                var normal = normals[li][k];
                var down = k + 1 < rows[li].Count
                    ? tops[li][k + 1] - tops[li][k]
                    : tops[li][k] - tops[li][Math.Max(0, k - 1)];
                var tangent = (along - normal * Vector3.Dot(along, normal)).normalized;
                var sign = Vector3.Dot(Vector3.Cross(normal, tangent), down) >= 0f ? 1f : -1f;
                points.Add(rows[li][k] - origin);
                norms.Add(normal);
                tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, sign));
                flow.Add(new Vector2(lip.At, run));
                lift.Add(Vector2.zero);
                shape.Add(new Vector4(s.x, s.y, s.z, 0f));
                // Wave is written only on the first row.
                look.Add(new Vector4(s.w, k == 0 ? lip.Wave : 0f, 0f, plunges[li][k]));
            }
        }

        var triangles = new List<int>();
        var joined = new bool[n];
        var shared = new int[n];
        drawn.Spans = new List<(int, float, float)>();
        // Neighbouring lips are stitched when they share a run within DrapeGap or are linked by
        // Next, and neither is flat.
        for (var li = 0; li + 1 < n; li++)
        {
            var a = lips[li];
            var b = lips[li + 1];
            if (!(a.Run == b.Run && Math.Abs(b.At - a.At) <= DrapeGap || a.Next))
                continue;
            if (flat[li] || flat[li + 1])
                continue;

            var common = Math.Min(rows[li].Count, rows[li + 1].Count);
            var k = 0;
            // Rows pair by index, and stitching stops at the first pair more than 1.5 apart, which
            // counts as a tear. A triangle whose edge along one lip is degenerate (Same) is left
            // out.
            for (; k + 1 < common; k++)
            {
                if ((tops[li][k + 1] - tops[li + 1][k + 1]).magnitude > 1.5f)
                    break;
                if ((tops[li][k] - tops[li + 1][k]).magnitude > 1.5f)
                    break;
                var v0 = start[li] + k;
                var v1 = start[li] + k + 1;
                var v2 = start[li + 1] + k + 1;
                var v3 = start[li + 1] + k;
                if (!Same(li, k, k + 1))
                {
                    triangles.Add(v0);
                    triangles.Add(v2);
                    triangles.Add(v1);
                }

                if (!Same(li + 1, k, k + 1))
                {
                    triangles.Add(v0);
                    triangles.Add(v3);
                    triangles.Add(v2);
                }
            }

            shared[li] = k;
            // When one sheet is longer and pairing ran to the end, the rest of the longer sheet is
            // fanned to the shorter one's last row until it strays 1.5 away. The winding swaps
            // with which side is longer.
            if (k > 0 && k + 1 == common && rows[li].Count != rows[li + 1].Count)
            {
                var longer = rows[li].Count > common ? li : li + 1;
                var shorter = longer == li ? li + 1 : li;
                var pivot = start[shorter] + common - 1;
                for (var m = common - 1; m + 1 < rows[longer].Count; m++)
                {
                    if ((tops[longer][m + 1] - tops[shorter][common - 1]).magnitude > 1.5f)
                        break;
                    if (Same(longer, m, m + 1))
                        continue;
                    var u0 = start[longer] + m;
                    var u1 = start[longer] + m + 1;
                    triangles.Add(longer == li ? u0 : pivot);
                    triangles.Add(longer == li ? pivot : u0);
                    triangles.Add(u1);
                }
            }

            if (k > 0)
            {
                joined[li] = joined[li + 1] = true;
                if (a.Run == b.Run)
                    drawn.Spans.Add((a.Run, a.At, b.At));
                if (k + 1 < common)
                    drawn.Torn++;
            }
        }

        // Thick lips (head over 0.25, not drowned or flat, and hanging) get a second copy of their
        // rows 0.018 behind the back, with flipped normals and shape.x 0.012. Their triangles use
        // the winding opposite to the front.
        var backStart = new int[n];
        for (var li = 0; li < n; li++)
        {
            backStart[li] = -1;
            if (lips[li].Top.y - lips[li].Floor <= 0.25f || drowned[li] || flat[li] || !Hangs(lips[li], solid))
                continue;
            drawn.Thick++;
            backStart[li] = points.Count;
            var lip = lips[li];
            var along = new Vector3(lip.Along.x, 0f, lip.Along.y);
            for (var k = 0; k < backs[li].Count; k++)
            {
                var normal = -normals[li][k];
                var tangent = (along - normal * Vector3.Dot(along, normal)).normalized;
                points.Add(backs[li][k] - normal * 0.018f - origin);
                norms.Add(normal);
                tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, 1f));
                flow.Add(flow[start[li] + k]);
                lift.Add(Vector2.zero);
                var s = shape[start[li] + k];
                shape.Add(new Vector4(0.012f, s.y, s.z, 0f));
                look.Add(look[start[li] + k]);
            }
        }

        for (var li = 0; li + 1 < n; li++)
        {
            if (backStart[li] < 0 || backStart[li + 1] < 0)
                continue;
            // Back faces join only where both neighbours are thick, and only over the rows their
            // fronts shared.
            for (var k = 0; k < shared[li]; k++)
            {
                var v0 = backStart[li] + k;
                var v1 = backStart[li] + k + 1;
                var v2 = backStart[li + 1] + k + 1;
                var v3 = backStart[li + 1] + k;
                if ((backs[li][k] - backs[li][k + 1]).sqrMagnitude >= 1e-8f)
                {
                    triangles.Add(v0);
                    triangles.Add(v1);
                    triangles.Add(v2);
                }

                if ((backs[li + 1][k] - backs[li + 1][k + 1]).sqrMagnitude >= 1e-8f)
                {
                    triangles.Add(v0);
                    triangles.Add(v2);
                    triangles.Add(v3);
                }
            }
        }

        for (var li = 0; li < n; li++)
        {
            if (flat[li])
                continue;
            if (!joined[li])
                drawn.Alone++;
            else
                drawn.Columns++;
        }

        if (triangles.Count == 0)
            return null;

        // Landing sheets are built only once the falls have triangles.
        var landings = Landings(lips, dry, flat, landing, solid, water, origin);
        drawn.Runs = landings.Count;
        for (var li = 0; li < n; li++)
        {
            if (!joined[li] || lips[li].Run >= SideRun)
                continue;
            // Flow sums each joined lip's Q over half the distance to each neighbour in its run;
            // lips at 1, 2 and 4 give the middle one 0.5 + 1.0 = 1.5 units.
            var before = li > 0 && lips[li - 1].Run == lips[li].Run ? 0.5f * (lips[li].At - lips[li - 1].At) : 0f;
            var after = li + 1 < n && lips[li + 1].Run == lips[li].Run ? 0.5f * (lips[li + 1].At - lips[li].At) : 0f;
            drawn.Flow += lips[li].Q * (before + after);
        }

        var min = Vector3.positiveInfinity;
        var max = Vector3.negativeInfinity;
        foreach (var p in points)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        // Expand(3) grows the box's size by 3 on every axis.
        var bounds = new Bounds((min + max) * 0.5f, max - min);
        bounds.Expand(3f);
        var sheet = new SheetMesh.Arrays
        {
            Points = points.ToArray(), Normals = norms.ToArray(), Tangents = tangents.ToArray(),
            Flow = flow.ToArray(), Lift = lift.ToArray(), Shape = shape.ToArray(), Look = look.ToArray(),
            Triangles = triangles.ToArray(), Bounds = bounds, Across = 0, Stations = 0
        };
        var all = landings.Count > 0 ? SheetMesh.Join(new[] { sheet }.Concat(landings)) : sheet;
        // Falls counts the fall and back vertices, before any landing sheets are joined in.
        drawn.Falls = points.Count;
        drawn.Points = all.Points.Length;
        drawn.Triangles = all.Triangles.Length / 3;
        return all;

        bool Same(int row, int k0, int k1) =>
            (rows[row][k0] - rows[row][k1]).sqrMagnitude < 1e-8f ||
            (tops[row][k0] - tops[row][k1]).sqrMagnitude < 1e-8f;
    }

    private static List<SheetMesh.Arrays> Landings(List<Lip> lips, bool[] dry, bool[] flat, (Vector3, float)[] landing,
        SheetMesh.Height solid, SheetMesh.Height water, Vector3 origin)
    {
        // Groups consecutive dry, non-flat lips that are linked the same way as the stitching, and
        // builds one overland run-off sheet per group.
        var sheets = new List<SheetMesh.Arrays>();
        var n = lips.Count;
        var first = 0;
        while (first < n)
        {
            if (!dry[first] || flat[first])
            {
                first++;
                continue;
            }

            var last = first;
            while (last + 1 < n && dry[last + 1] && !flat[last + 1] &&
                   (lips[last].Run == lips[last + 1].Run && Math.Abs(lips[last + 1].At - lips[last].At) <= DrapeGap || lips[last].Next))
                last++;

            var q = 0f;
            var speed = 0f;
            var low = float.PositiveInfinity;
            var high = float.NegativeInfinity;
            var highest = first;
            var down = Vector2.zero;
            for (var k = first; k <= last; k++)
            {
                var lip = lips[k];
                var before = k > 0 && lips[k - 1].Run == lip.Run ? 0.5f * Math.Abs(lip.At - lips[k - 1].At) : 0f;
                var after = k + 1 < n && lips[k + 1].Run == lip.Run ? 0.5f * Math.Abs(lips[k + 1].At - lip.At) : 0f;
                // Flow is Q times the half-gaps to neighbours in the same run, with DrapeGap used
                // for a lip with none.
                q += Math.Max(lip.Q, 0f) * (before + after > 0f ? before + after : DrapeGap);
                speed += landing[k].Item2;
                down += lip.Down;
                low = Math.Min(low, landing[k].Item1.y);
                if (landing[k].Item1.y > high)
                {
                    high = landing[k].Item1.y;
                    highest = k;
                }
            }

            speed /= last - first + 1;
            var a = landing[first].Item1;
            var b = landing[last].Item1;
            // The run starts at the highest landing when landings differ by 0.5 or more, else
            // midway between the group's first and last landings.
            var from = high - low >= 0.5f
                ? new Vector2(landing[highest].Item1.x, landing[highest].Item1.z)
                : 0.5f * new Vector2(a.x + b.x, a.z + b.z);
            // tail is the first known tail from the group's first lip onward, wrapping to the list
            // start. It becomes a flat water surface when no water height is given.
            var tail = lips.Skip(first).Concat(lips).Select(l => l.Tail).Where(v => !float.IsNaN(v))
                .DefaultIfEmpty(float.NaN).First();
            var surface = water ?? new SheetMesh.Height((x, z) => tail);
            // The line is dropped when the overland search does not report reaching its goal.
            var line = SheetMesh.OverlandLine(solid, surface, from, down, RunMost, out var reached, high + OnCrest);
            if (!reached)
                line = null;
            // At the first point more than 0.03 under water, the line keeps one point past it. If
            // that point is under 3 units out, counting 0.4 per point, the whole line is dropped.
            for (var k = 0; line != null && k < line.Count; k++)
            {
                var ground = solid(line[k].x, line[k].y);
                var wet = surface(line[k].x, line[k].y);
                if (float.IsNaN(ground) || float.IsNaN(wet) || !(wet > ground + 0.03f))
                    continue;
                if (k * 0.4f < 3f)
                {
                    line = null;
                    break;
                }

                if (k + 2 >= line.Count)
                    break;
                line.RemoveRange(k + 2, line.Count - k - 2);
                break;
            }

            var sheet = SheetMesh.Landed(solid, surface, line, q, speed);
            // Only sheets with at least two stations and built triangles are kept.
            if (sheet.Stations.Count >= 2)
            {
                var arrays = SheetMesh.Build(sheet, solid, origin);
                if (arrays != null && arrays.Triangles.Length != 0)
                    sheets.Add(arrays);
            }

            first = last + 1;
        }

        return sheets;
    }

    /// <summary>Gathers the reach rim points standing above the ground, clusters them and
    /// fits one straight spout to each cluster, splitting clusters that bend.</summary>
    internal static List<Spout> Spouts(IEnumerable<Piece> pieces, float level, Func<int, int, float> ground, Func<Vector2, bool> inside)
    {
        var points = new List<(Vector2, float)>();
        var seen = new HashSet<(int, int)>();
        foreach (var piece in pieces)
        {
            if (piece?.Rims == null)
                continue;
            foreach (var rim in piece.Rims)
            {
                // Gathers rim points whose dry side is a reach corner and which stand at least
                // SpoutHang (0.1) under the level at the interpolated ground, each point once.
                if (rim.Bound != Reach)
                    continue;
                var p = piece.Points[rim.Point];
                var x = piece.X0 + p.x;
                var z = piece.Z0 + p.z;
                var g = GroundAt(ground, x, z);
                if (float.IsNaN(g) || level - g < SpoutHang ||
                    !seen.Add((Mathf.RoundToInt(x * Far), Mathf.RoundToInt(z * Far))))
                    continue;
                points.Add((new Vector2(x, z), level - g));
            }
        }

        // Sorting makes the clusters independent of the order of pieces and rims.
        points.Sort((u, v) => u.Item1.x != v.Item1.x ? u.Item1.x.CompareTo(v.Item1.x) : u.Item1.y.CompareTo(v.Item1.y));

        var spouts = new List<Spout>();
        var taken = new bool[points.Count];
        // Points go into 1-unit buckets, so a cluster search checks only the 3 by 3 buckets around
        // each member for points within 1.
        var buckets = new Dictionary<(int, int), List<int>>();
        for (var k = 0; k < points.Count; k++)
        {
            var key = Bucket(points[k].Item1);
            if (!buckets.TryGetValue(key, out var list))
                buckets[key] = list = new List<int>();
            list.Add(k);
        }

        for (var k = 0; k < points.Count; k++)
        {
            if (taken[k])
                continue;
            var members = new List<int> { k };
            taken[k] = true;
            // members grows while it is walked, so clusters follow chains of points each within 1
            // of another. Clusters of one are dropped.
            for (var m = 0; m < members.Count; m++)
            {
                var p = points[members[m]].Item1;
                var (bx, bz) = Bucket(p);
                for (var dx = -1; dx <= 1; dx++)
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        if (!buckets.TryGetValue((bx + dx, bz + dz), out var near))
                            continue;
                        foreach (var o in near)
                        {
                            if (!taken[o] && (points[o].Item1 - p).sqrMagnitude <= 1f)
                            {
                                taken[o] = true;
                                members.Add(o);
                            }
                        }
                    }
            }

            if (members.Count >= 2)
                Fit(members);
        }

        return spouts;

        (int, int) Bucket(Vector2 at) => (Mathf.FloorToInt(at.x / 1f), Mathf.FloorToInt(at.y / 1f));

        // Fits a straight spout to a cluster, or splits it when it bends.
        void Fit(List<int> group)
        {
            var mean = Vector2.zero;
            var head = 0f;
            foreach (var idx in group)
            {
                mean += points[idx].Item1;
                head += points[idx].Item2;
            }

            mean /= group.Count;
            head /= group.Count;
            var xx = 0f;
            var xz = 0f;
            var zz = 0f;
            foreach (var idx in group)
            {
                var d = points[idx].Item1 - mean;
                xx += d.x * d.x;
                xz += d.x * d.y;
                zz += d.y * d.y;
            }

            // Principal axis from the cluster's covariance: angle = atan2(2 xz, xx - zz) / 2.
            // Points spread along x alone give xz = 0, xx > zz, and angle 0.
            var angle = 0.5f * Mathf.Atan2(2f * xz, xx - zz);
            var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var side = new Vector2(-axis.y, axis.x);
            var lo = float.MaxValue;
            var hi = float.MinValue;
            var off = 0f;
            foreach (var idx in group)
            {
                var t = Vector2.Dot(points[idx].Item1 - mean, axis);
                lo = Math.Min(lo, t);
                hi = Math.Max(hi, t);
                off = Math.Max(off, Math.Abs(Vector2.Dot(points[idx].Item1 - mean, side)));
            }

            // A cluster straying more than 0.25 off its axis and longer than 2 is split at the
            // middle of its extent, and each half with two or more points is fitted again.
            if (off > 0.25f && hi - lo > 2f)
            {
                var cut = 0.5f * (lo + hi);
                var lower = group.Where(j => Vector2.Dot(points[j].Item1 - mean, axis) < cut).ToList();
                var upper = group.Where(j => Vector2.Dot(points[j].Item1 - mean, axis) >= cut).ToList();
                if (lower.Count >= 2)
                    Fit(lower);
                if (upper.Count >= 2)
                    Fit(upper);
                return;
            }

            var left = mean + side * 2f;
            var right = mean - side * 2f;
            var inLeft = inside(left);
            var inRight = inside(right);
            // The outward side is the one whose test point 2 units off the axis is outside, when
            // exactly one side is inside. Otherwise it is the side with lower ground.
            var outward = inRight && !inLeft ? side
                : inLeft && !inRight ? -side
                : GroundAt(ground, left.x, left.y) <= GroundAt(ground, right.x, right.y) ? side : -side;
            // Length is at least 0.5, Head is the mean height under the level, and Off is the
            // widest offset, which Rounds adds to 0.25 for the sheet.
            spouts.Add(new Spout
            {
                A = mean + axis * lo, B = mean + axis * hi, Out = outward,
                Length = Math.Max(hi - lo, 0.5f), Head = head, Off = off
            });
        }
    }

    /// <summary>Spreads a flow over the spouts near the pass and builds an overland sheet
    /// down from each one that leaves the body.</summary>
    internal static SheetMesh.Arrays Rounds(IEnumerable<Piece> pieces, float level, float q, Vector2 pass, Vector2 to,
        Func<int, int, float> ground, Func<Vector2, bool> inside, SheetMesh.Height water, Vector3 origin, out RoundDrawn drawn)
    {
        drawn = default;
        if (!(q > 0f) || float.IsNaN(level))
            return null;

        var spouts = Spouts(pieces, level, ground, inside);
        drawn.Spouts = spouts.Count;
        var solid = new SheetMesh.Height((x, z) => GroundAt(ground, x, z));
        var chosen = new List<Spout>();
        var lines = new List<List<Vector2>>();
        // Without a pass point the search centres on to alone.
        if (float.IsNaN(pass.x) || float.IsNaN(pass.y))
            pass = to;

        foreach (var s in spouts)
        {
            // Spouts with a mean head over 1.5 are skipped, as are those whose midpoint lies more
            // than RoundNear (32) from the segment pass..to.
            if (s.Head > 1.5f)
                continue;
            var mid = 0.5f * (s.A + s.B);
            var path = to - pass;
            var t = path.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(mid - pass, path) / path.sqrMagnitude) : 0f;
            if (!(Vector2.Distance(mid, pass + path * t) <= RoundNear))
                continue;
            // The overland line starts 0.012 under the level. It is rejected when shorter than 4
            // points, ending inside, or re-entering inside from its eleventh point on.
            var line = SheetMesh.OverlandLine(solid, water, 0.5f * (s.A + s.B), s.Out, RoundRun, out var reached, level - 0.012f);
            var back = line.Count < 4 || inside(line[line.Count - 1]);
            for (var k = 10; k < line.Count && !back; k++)
                back = inside(line[k]);
            if (back)
                continue;
            chosen.Add(s);
            lines.Add(line);
            if (reached)
                drawn.Reached++;
        }

        // Flow above what the chosen spouts can carry comes back as Held.
        var shares = SpoutShares(chosen, q, out drawn.Held);
        var sheets = new List<SheetMesh.Arrays>();
        for (var k = 0; k < chosen.Count; k++)
        {
            var sheet = SheetMesh.Overland(solid, water, chosen[k].A, chosen[k].B, lines[k], level, shares[k], 0.25f + chosen[k].Off);
            var arrays = SheetMesh.Build(sheet, solid, origin);
            if (arrays == null)
                continue;
            sheets.Add(arrays);
            drawn.Sheets++;
            drawn.Flow += shares[k];
            drawn.Longest = Math.Max(drawn.Longest, sheet.Length);
        }

        var all = SheetMesh.Join(sheets);
        if (all != null)
        {
            drawn.Points = all.Points.Length;
            drawn.Triangles = all.Triangles.Length / 3;
        }

        return all;
    }

    /// <summary>Shares a flow among spouts by length times head to the power 1.5, capping
    /// each at what it can carry and returning the excess as held.</summary>
    internal static float[] SpoutShares(List<Spout> spouts, float q, out float held)
    {
        var shares = new float[spouts.Count];
        held = 0f;
        // Weights are Length * Head^1.5. For example, q 1 over spouts (L 2, H 1) and (L 1, H 0.25)
        // gives weights 2 and 0.125 and shares 0.941 and 0.059. Each share is then capped at L *
        // Most(H), and the capped excess is not passed to other spouts.
        var total = 0d;
        foreach (var s in spouts)
            total += s.Length * Math.Pow(s.Head, 1.5);
        if (!(total > 0d) || !(q > 0f))
        {
            held = Math.Max(0f, q);
            return shares;
        }

        for (var k = 0; k < shares.Length; k++)
        {
            shares[k] = (float)(q * spouts[k].Length * Math.Pow(spouts[k].Head, 1.5) / total);
            var most = spouts[k].Length * SheetMesh.Most(spouts[k].Head);
            if (shares[k] > most)
            {
                held += shares[k] - most;
                shares[k] = most;
            }
        }

        return shares;
    }

    /// <summary>
    /// Everything Compose needs from Inputs. Ground, Natural and Reach are 73 by 73 corners, and
    /// Region is 36 by 36 quads.
    /// </summary>
    internal sealed class Ask
    {
        public int ZX;
        public int ZZ;
        public float Built;
        public float Wet;
        public float[] Ground;
        public float[] Natural;
        public byte[] Reach;
        public bool[] Foreign;
        public bool[] Region;
        public WallLine Wall;
        public WallLine[] Uppers;
        public bool Kept;
    }

    /// <summary>
    /// Grids of one body. E is a 4-unit height grid from X0, Z0 (byte steps of Dh over H0, Never
    /// for none), and Given a mask of the same shape. Wall and Below are half-unit masks of BW by
    /// BH from BX0, BZ0, while Inside and Brim are half-unit masks of CW by CH from CX0, CZ0.
    /// </summary>
    internal sealed class Record
    {
        /// <summary>The height of the 4-unit cell under (x, z), NaN outside or where there is none.</summary>
        public float Height(float x, float z)
        {
            // The (int) cast equals a floor here because x >= X0 is checked first, and a NaN
            // coordinate fails that check.
            if (E == null || !(x >= X0) || !(z >= Z0)) return float.NaN;
            var u = (int)((x - X0) / 4f);
            var v = (int)((z - Z0) / 4f);
            if (u >= W || v >= H) return float.NaN;
            var e = E[v * W + u];
            return e == Never ? float.NaN : H0 + e * Dh;
        }

        public float X0;
        public float Z0;
        public float H0;
        public float Dh;
        public int W;
        public int H;
        public byte[] E;
        public float BX0;
        public float BZ0;
        public int BW;
        public int BH;
        public bool[] Wall;
        public bool[] Below;
        public float CX0;
        public float CZ0;
        public int CW;
        public int CH;
        public bool[] Inside;
        public bool[] Brim;
        public bool[] Given;
    }

    internal sealed class Stone
    {
        private readonly Box[] boxes;
        private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

        internal Stone(IEnumerable<Box> pieces)
        {
            // Boxes with no area or no height are dropped, and each kept box is listed in every
            // 4-unit cell its footprint's bounding square touches. ex and ez are the axis-aligned
            // half-extents of a box turned by (AX, AZ).
            boxes = pieces.Where(b => b.HalfLength > 0f && b.HalfWidth > 0f && b.Y1 > b.Y0).ToArray();
            for (var k = 0; k < boxes.Length; k++)
            {
                var box = boxes[k];
                var ex = Math.Abs(box.AX) * box.HalfLength + Math.Abs(box.AZ) * box.HalfWidth;
                var ez = Math.Abs(box.AZ) * box.HalfLength + Math.Abs(box.AX) * box.HalfWidth;
                for (var cz = Mathf.FloorToInt((box.Z - ez) / 4f); cz <= Mathf.FloorToInt((box.Z + ez) / 4f); cz++)
                    for (var cx = Mathf.FloorToInt((box.X - ex) / 4f); cx <= Mathf.FloorToInt((box.X + ex) / 4f); cx++)
                    {
                        // Packs cx into the high 32 bits and cz's bits into the low 32.
                        var key = (long)cx << 32 | (uint)cz;
                        if (!cells.TryGetValue(key, out var list))
                            cells[key] = list = new List<int>();
                        list.Add(k);
                    }
            }
        }

        internal int Count => boxes.Length;

        /// <summary>The top of the stone stack standing on the ground at a point, or NaN
        /// where no stone rises above the ground.</summary>
        internal float Top(float x, float z, float ground, float crack = 0f)
        {
            if (float.IsNaN(ground) ||
                !cells.TryGetValue((long)Mathf.FloorToInt(x / 4f) << 32 | (uint)Mathf.FloorToInt(z / 4f), out var list))
                return float.NaN;

            List<(float, float)> spans = null;
            foreach (var k in list)
            {
                var box = boxes[k];
                var dx = x - box.X;
                var dz = z - box.Z;
                // Point within the box's turned footprint, grown by crack on every side.
                if (Math.Abs(dx * box.AX + dz * box.AZ) <= box.HalfLength + crack &&
                    Math.Abs(dz * box.AX - dx * box.AZ) <= box.HalfWidth + crack)
                    (spans ??= new List<(float, float)>()).Add((box.Y0, box.Y1));
            }

            if (spans == null)
                return float.NaN;
            // Boxes stack from the ground in base order, and one joins when its base is within
            // 0.25 of the current top. For example, ground 1 with boxes 0.9..2, 2.2..3 and 3.5..4
            // gives top 3.
            spans.Sort((p, q) => p.Item1.CompareTo(q.Item1));
            var top = ground;
            foreach (var (y0, y1) in spans)
                if (y0 <= top + 0.25f)
                    top = Math.Max(top, y1);
            return top > ground ? top : float.NaN;
        }

        internal struct Box
        {
            public float X;
            public float Z;
            public float AX;
            public float AZ;
            public float HalfLength;
            public float HalfWidth;
            public float Y0;
            public float Y1;
        }
    }

    /// <summary>
    /// Stone flags for a window. At marks each corner, and East, North and Mid mark the half points
    /// east, north and in the cell centre, each where stone stands above the level. Wide marks any
    /// of them once footprints grow by StoneCrack.
    /// </summary>
    private sealed class Stood
    {
        public bool[] At;
        public bool[] East;
        public bool[] North;
        public bool[] Mid;
        public bool[] Wide;

        internal static Stood Of(Stone stone, int ox, int oz, int n, float[] g, float level)
        {
            var s = new Stood
            {
                At = new bool[n * n], East = new bool[n * n], North = new bool[n * n],
                Mid = new bool[n * n], Wide = new bool[n * n]
            };
            for (var j = 0; j < n; j++)
                for (var i = 0; i < n; i++)
                {
                    var k = j * n + i;
                    float x = ox + i;
                    float z = oz + j;
                    s.At[k] = Stands(x, z, g[k], out var wide);
                    var east = false;
                    var north = false;
                    var mid = false;
                    if (i + 1 < n)
                        s.East[k] = Stands(x + 0.5f, z, 0.5f * (g[k] + g[k + 1]), out east);
                    if (j + 1 < n)
                        s.North[k] = Stands(x, z + 0.5f, 0.5f * (g[k] + g[k + n]), out north);
                    if (i + 1 < n && j + 1 < n)
                        s.Mid[k] = Stands(x + 0.5f, z + 0.5f, 0.25f * (g[k] + g[k + 1] + g[k + n] + g[k + n + 1]), out mid);
                    s.Wide[k] = wide | east | north | mid;
                }

            return s;

            bool Stands(float px, float pz, float ground, out bool cracked)
            {
                var top = stone.Top(px, pz, ground, 0f);
                var crackTop = stone.Top(px, pz, ground, StoneCrack);
                cracked = crackTop > level;
                return top > level;
            }
        }

        /// <summary>
        /// Clears every flag of a corner the predicate claims, when any of its flags is set.
        /// </summary>
        internal void Leave(int n, Func<int, int, bool> own)
        {
            for (var j = 0; j < n; j++)
                for (var i = 0; i < n; i++)
                {
                    var k = j * n + i;
                    if ((At[k] || East[k] || North[k] || Mid[k] || Wide[k]) && own(i, j))
                        At[k] = East[k] = North[k] = Mid[k] = Wide[k] = false;
                }
        }

        /// <summary>
        /// Whether stone lies on a flood step from k to o. A straight step tests the half point
        /// between, and a diagonal tests the cell centre plus all four edge half points of the
        /// cell.
        /// </summary>
        internal bool Cuts(int k, int o, int n)
        {
            var ai = k % n;
            var aj = k / n;
            var bi = o % n;
            var bj = o / n;
            var at = Math.Min(aj, bj) * n + Math.Min(ai, bi);
            if (bj == aj)
                return East[at];
            if (bi == ai)
                return North[at];
            return Mid[at] || East[at] || East[at + n] || North[at] || North[at + 1];
        }
    }

    /// <summary>
    /// Stretches with per-end data: Free0 and Free1 mark open ends, Round0 and Round1 extend them,
    /// and Bank0 and Bank1 sample the ground past them. Pours and Inflows hold columns tied to
    /// stretches by PourOf and InflowOf, with Brinks parallel to Pours.
    /// </summary>
    internal sealed class WallLine
    {
        public SheetMesh.Stretch[] Stretches;
        public bool[] Free0;
        public bool[] Free1;
        public float Level;
        public float[] Round0;
        public float[] Round1;
        public bool[] Stubs;
        public float[][] Bank0;
        public float[][] Bank1;
        public float[] Below0;
        public float[] Below1;
        private (int, int, Vector2)[] corners;

        public readonly List<SheetMesh.Pour> Pours = new List<SheetMesh.Pour>();
        public readonly List<int> PourOf = new List<int>();
        public readonly List<float[]> Brinks = new List<float[]>();
        public readonly List<SheetMesh.Pour> Inflows = new List<SheetMesh.Pour>();
        public readonly List<int> InflowOf = new List<int>();

        /// <summary>The closed inner corners where two stretches meet.</summary>
        internal (int, int, Vector2)[] Corners()
        {
            // Computed on first use and cached.
            if (corners != null)
                return corners;
            var found = new List<(int, int, Vector2)>();
            for (var b = 0; b < Stretches.Length; b++)
            {
                var st = Stretches[b];
                if (Stubs != null && Stubs[b])
                    continue;
                for (var end = 0; end < 2; end++)
                {
                    var p = end == 0 ? st.A : st.B;
                    if (end == 0 ? Free0[b] : Free1[b])
                        continue;
                    for (var o = 0; o < Stretches.Length; o++)
                    {
                        if (o == b)
                            continue;
                        var other = Stretches[o];
                        if ((other.A - p).sqrMagnitude >= 2.25f && (other.B - p).sqrMagnitude >= 2.25f)
                            continue;
                        var u = end == 0 ? other.Along : st.Along;
                        var v = end == 0 ? st.Along : other.Along;
                        // The cross of the ordered directions must exceed 0.5, which for unit
                        // directions keeps only turns of one sense between 30 and 150 degrees.
                        if (u.x * v.y - u.y * v.x > 0.5f)
                            found.Add((b, o, p));
                    }
                }
            }

            return corners = found.ToArray();
        }

        /// <summary>This wall with free ends rounded out to cover their stone.</summary>
        internal WallLine AsUpper()
        {
            // A free end whose stone reaches past its extension and current rounding gets rounding
            // Stone - Ext. The rounding arrays are cloned before the first change, and everything
            // else is shared.
            float[] round0 = null;
            float[] round1 = null;
            for (var k = 0; k < Stretches.Length; k++)
            {
                var st = Stretches[k];
                var r0 = Round0 != null ? Round0[k] : 0f;
                var r1 = Round1 != null ? Round1[k] : 0f;
                if (Free0[k] && st.Stone0 > st.Ext0 + r0)
                {
                    round0 ??= Round0 != null ? (float[])Round0.Clone() : new float[Stretches.Length];
                    round0[k] = st.Stone0 - st.Ext0;
                }

                if (Free1[k] && st.Stone1 > st.Ext1 + r1)
                {
                    round1 ??= Round1 != null ? (float[])Round1.Clone() : new float[Stretches.Length];
                    round1[k] = st.Stone1 - st.Ext1;
                }
            }

            if (round0 == null && round1 == null)
                return this;
            var upper = new WallLine
            {
                Stretches = Stretches, Free0 = Free0, Free1 = Free1, Stubs = Stubs, Level = Level,
                Round0 = round0 ?? Round0, Round1 = round1 ?? Round1,
                Bank0 = Bank0, Bank1 = Bank1, Below0 = Below0, Below1 = Below1
            };
            upper.Pours.AddRange(Pours);
            upper.PourOf.AddRange(PourOf);
            upper.Brinks.AddRange(Brinks);
            upper.Inflows.AddRange(Inflows);
            upper.InflowOf.AddRange(InflowOf);
            return upper;
        }

        /// <summary>This wall with each free end's bank sampled along the ground past it.</summary>
        internal WallLine Banked(float shore, Func<int, int, float> ground)
        {
            var banked = new WallLine
            {
                Stretches = Stretches, Free0 = Free0, Free1 = Free1, Stubs = Stubs, Level = Level,
                Round0 = new float[Stretches.Length], Round1 = new float[Stretches.Length],
                Bank0 = new float[Stretches.Length][], Bank1 = new float[Stretches.Length][],
                Below0 = Below0, Below1 = Below1
            };
            banked.Pours.AddRange(Pours);
            banked.PourOf.AddRange(PourOf);
            banked.Brinks.AddRange(Brinks);
            banked.Inflows.AddRange(Inflows);
            banked.InflowOf.AddRange(InflowOf);
            for (var k = 0; k < Stretches.Length; k++)
            {
                var st = Stretches[k];
                // Stretches without hits and shorter than 3 get no bank or rounding; the others
                // sample each free end against the shore level.
                if (st.Hits == 0 && st.Length < 3f)
                    continue;
                if (Free0[k])
                    banked.Round0[k] = Bank(k, -st.Ext0, -1f, st.Stone0 - st.Ext0, shore, ground, out banked.Bank0[k]);
                if (Free1[k])
                    banked.Round1[k] = Bank(k, st.Length + st.Ext1, 1f, st.Stone1 - st.Ext1, shore, ground, out banked.Bank1[k]);
            }

            return banked;
        }

        private float Bank(int i, float from, float way, float stone, float shore, Func<int, int, float> ground, out float[] bank)
        {
            // Samples the ground every 0.5 from the end along the wall's middle line: NaN within
            // the stone distance, then until the ground is unknown or the line crosses behind
            // another stretch. The bank keeps samples up to the last below shore or the last stone
            // sample, with rounding 0.5 per kept sample. For example, grounds 0.2, 0.4, 1.0, 0.3,
            // 2.0 with shore 0.5 keep 4 samples, rounding 2.
            var st = Stretches[i];
            var samples = new List<float>();
            var kept = 0;
            stone = Math.Max(0f, stone);
            for (var d = 0.5f; d <= stone + RoundReach + 0.001f; d += 0.5f)
            {
                if (d <= stone + 0.001f)
                {
                    samples.Add(float.NaN);
                    kept = samples.Count;
                    continue;
                }

                var p = st.A + st.Along * (from + way * d) + st.Down * (0.5f * st.Width);
                var h = GroundAt(ground, p.x, p.y);
                if (float.IsNaN(h))
                    break;
                var crossed = false;
                for (var k = 0; k < Stretches.Length && !crossed; k++)
                {
                    var other = Stretches[k];
                    var a = other.AlongOf(p);
                    var into = other.Into(p);
                    crossed = k != i && (into < 0f && a >= 0f && a <= other.Length || other.Length >= 3f && into < -6f);
                }

                if (crossed)
                    break;
                samples.Add(h);
                if (h < shore)
                    kept = samples.Count;
            }

            bank = samples.GetRange(0, kept).ToArray();
            return bank.Length * 0.5f;
        }

        internal static WallLine Make(SheetMesh.Face face, float level, IEnumerable<SheetMesh.Pour> pours,
            IEnumerable<SheetMesh.Pour> inflows = null, float[][] ends = null)
        {
            // Pours other than orifices with at least two columns are tied to the stretch starting
            // at their origin (within 0.001) and facing their direction (dot > 0.999); unmatched
            // ones are dropped. Brinks are precomputed per column at this level.
            if (face == null || face.Stretches.Length == 0)
                return null;
            var w = new WallLine
            {
                Stretches = face.Stretches, Level = level,
                Free0 = new bool[face.Stretches.Length], Free1 = new bool[face.Stretches.Length],
                Below0 = ends != null ? ends[0] : null, Below1 = ends != null ? ends[1] : null
            };
            w.Stubs = face.Open(w.Free0, w.Free1);
            if (pours != null)
                foreach (var p in pours)
                {
                    if (p.Orifice || p.Columns.Count < 2)
                        continue;
                    var k = Array.FindIndex(face.Stretches,
                        s => (s.A - p.Origin).sqrMagnitude < 1e-6f && Vector2.Dot(s.Along, p.Along) > 0.999f);
                    if (k < 0)
                        continue;
                    var brinks = new float[p.Columns.Count];
                    for (var j = 0; j < brinks.Length; j++)
                        brinks[j] = Brink(level, p.Columns[j]);
                    w.Pours.Add(p);
                    w.PourOf.Add(k);
                    w.Brinks.Add(brinks);
                }

            if (inflows != null)
                foreach (var p in inflows)
                {
                    var k = p.Columns.Count < 2 ? -1 : Array.FindIndex(face.Stretches,
                        s => (s.A - p.Origin).sqrMagnitude < 1e-6f && Vector2.Dot(s.Along, p.Along) > 0.999f);
                    if (k >= 0)
                    {
                        w.Inflows.Add(p);
                        w.InflowOf.Add(k);
                    }
                }

            return w;
        }
    }

    /// <summary>
    /// Half-unit lattice of 137 by 137 samples from X0 - 2. D is the signed distance (wet above 0),
    /// Y the surface offset, W the wave weight, G the ground, Bound the winning term, plus Drift
    /// and 33 by 33 caps.
    /// </summary>
    internal sealed class Field
    {
        public int ZX;
        public int ZZ;
        public int Drawn;
        public int Dropped;

        /// <summary>
        /// ZX * 64 - 32, the square's lower edge; sample i lies at X0 + (i - 4) * 0.5.
        /// </summary>
        public float X0 => ZX * 64f - RoundNear;
        public float Z0 => ZZ * 64f - RoundNear;

        public readonly float[] D = new float[Side * Side];
        public readonly float[] Y = new float[Side * Side];
        public readonly float[] W = new float[Side * Side];
        public readonly float[] G = new float[Side * Side];
        public readonly byte[] Bound = new byte[Side * Side];
        public readonly Vector2[] Drift = new Vector2[Side * Side];
        public readonly float[] Caps = new float[Nodes * Nodes];

        public bool At(float x, float z, out float y)
        {
            y = 0f;
            var u = (x - X0) / 0.5f + 4f;
            var v = (z - Z0) / 0.5f + 4f;
            if (!(u >= 0f) || !(v >= 0f) || !(u <= 136f) || !(v <= 136f))
                return false;
            // The cell index is capped at 135, so u = 136 still reads a full cell. A point is wet
            // only where the interpolated D is positive, and NaN coordinates fail the range test.
            var i = Math.Min((int)u, 135);
            var j = Math.Min((int)v, 135);
            var k = j * Side + i;
            var fu = u - i;
            var fv = v - j;
            if (!(Lerp2(D[k], D[k + 1], D[k + Side], D[k + Side + 1], fu, fv) > 0f))
                return false;
            y = Lerp2(Y[k], Y[k + 1], Y[k + Side], Y[k + Side + 1], fu, fv);
            return true;
        }

        public float WaveAt(float x, float z)
        {
            var u = (x - X0) / 0.5f + 4f;
            var v = (z - Z0) / 0.5f + 4f;
            if (!(u >= 0f) || !(v >= 0f) || !(u <= 136f) || !(v <= 136f))
                return 0f;
            var i = Math.Min((int)u, 135);
            var j = Math.Min((int)v, 135);
            var k = j * Side + i;
            return Lerp2(W[k], W[k + 1], W[k + Side], W[k + Side + 1], u - i, v - j);
        }

        public float Lowest(float x, float z, float r)
        {
            // Lowest known ground among samples within the axis-aligned square of half-size r, or
            // NaN when there is none. !(h >= low) also accepts the first value while low is NaN.
            var low = float.NaN;
            var i0 = Mathf.CeilToInt((x - r - X0) / 0.5f) + 4;
            var i1 = Mathf.FloorToInt((x + r - X0) / 0.5f) + 4;
            var j0 = Mathf.CeilToInt((z - r - Z0) / 0.5f) + 4;
            var j1 = Mathf.FloorToInt((z + r - Z0) / 0.5f) + 4;
            for (var j = Math.Max(0, j0); j <= Math.Min(136, j1); j++)
                for (var i = Math.Max(0, i0); i <= Math.Min(136, i1); i++)
                {
                    var h = G[j * Side + i];
                    if (!float.IsNaN(h) && !(h >= low))
                        low = h;
                }

            return low;
        }

        public float Cap(float x, float z)
        {
            // Nearest cap node: node n lies at X0 + 2n, which is Field sample 4 + 4n.
            var i = Mathf.RoundToInt((x - X0) / 2f);
            var j = Mathf.RoundToInt((z - Z0) / 2f);
            return i >= 0 && j >= 0 && i < Nodes && j < Nodes ? Caps[j * Nodes + i] : float.NaN;
        }
    }

    /// <summary>
    /// Vertices are relative to (X0, level): x = (i - 4) * 0.5 from X0, and y is the Field's
    /// offset. X0 matches Field.X0.
    /// </summary>
    internal sealed class Piece
    {
        public int ZX;
        public int ZZ;
        public Vector3[] Points;
        public int[] Triangles;
        public Vector2[] Drift;
        public float[] Waves;
        public int Blocks;
        public int Cells;
        public Rim[] Rims;
        public ulong Hash;

        public float X0 => ZX * 64f - RoundNear;
        public float Z0 => ZZ * 64f - RoundNear;
    }

    /// <summary>
    /// Collects the mesh of one Field, creating each sample, edge crossing and cell-centre vertex
    /// once through index.
    /// </summary>
    private sealed class Builder
    {
        private readonly Field f;
        public readonly List<Vector3> Points = new List<Vector3>();
        public readonly List<Vector2> Drifts = new List<Vector2>();
        public readonly List<float> Waves = new List<float>();
        public readonly List<int> Triangles = new List<int>();
        public readonly List<Rim> Rims = new List<Rim>();
        private readonly Dictionary<long, int> index = new Dictionary<long, int>();
        private readonly List<int> ring = new List<int>(8);

        public Builder(Field f)
        {
            this.f = f;
        }

        /// <summary>
        /// kind 0 is a sample, 1 an east-edge crossing, 2 a north-edge crossing, and 3 a cell
        /// centre; i and j take 20 bits each.
        /// </summary>
        private static long Key(int kind, int i, int j) => (long)kind << 40 | (long)(uint)i << 20 | (uint)j;

        private int Sample(int i, int j)
        {
            var key = Key(0, i, j);
            if (index.TryGetValue(key, out var at))
                return at;
            var k = j * Side + i;
            return Add(key, (i - 4) * 0.5f, f.Y[k], (j - 4) * 0.5f, f.Drift[k], f.W[k]);
        }

        private int Crossing(int i, int j, bool east)
        {
            var key = Key(east ? 1 : 2, i, j);
            if (index.TryGetValue(key, out var at))
                return at;
            var a = j * Side + i;
            var b = east ? a + 1 : a + Side;
            var da = f.D[a];
            var db = f.D[b];
            // Linear zero of D along the edge, clamped to 0.01..0.99 so a crossing never lands on
            // a sample; D 0.3 and -0.1 give t 0.75. The Rim takes the dry side's Bound as Bound
            // and the wet side's as Inner. Because crossings are cached, each rim point is
            // recorded once.
            var t = Mathf.Clamp(da / (da - db), 0.01f, 0.99f);
            var x = (i - 4) * 0.5f + (east ? t * 0.5f : 0f);
            var z = (j - 4) * 0.5f + (east ? 0f : t * 0.5f);
            at = Add(key, x, f.Y[a] + (f.Y[b] - f.Y[a]) * t, z, Vector2.Lerp(f.Drift[a], f.Drift[b], t),
                f.W[a] + (f.W[b] - f.W[a]) * t);
            Rims.Add(new Rim
            {
                Point = at,
                Bound = da > 0f ? f.Bound[b] : f.Bound[a],
                Inner = da > 0f ? f.Bound[a] : f.Bound[b]
            });
            return at;
        }

        private int Middle(int i, int j)
        {
            var key = Key(3, i, j);
            if (index.TryGetValue(key, out var at))
                return at;
            var k = j * Side + i;
            var y = 0.25f * (f.Y[k] + f.Y[k + 1] + f.Y[k + Side] + f.Y[k + Side + 1]);
            var drift = 0.25f * (f.Drift[k] + f.Drift[k + 1] + f.Drift[k + Side] + f.Drift[k + Side + 1]);
            var wave = 0.25f * (f.W[k] + f.W[k + 1] + f.W[k + Side] + f.W[k + Side + 1]);
            return Add(key, (i - 4 + 0.5f) * 0.5f, y, (j - 4 + 0.5f) * 0.5f, drift, wave);
        }

        private int Add(long key, float x, float y, float z, Vector2 drift, float wave)
        {
            var at = Points.Count;
            index[key] = at;
            Points.Add(new Vector3(x, y, z));
            Drifts.Add(drift);
            Waves.Add(wave);
            return at;
        }

        private void Triangle(int a, int b, int c)
        {
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }

        private void Fan(List<int> outline)
        {
            for (var k = 1; k + 1 < outline.Count; k++)
                Triangle(outline[0], outline[k], outline[k + 1]);
        }

        /// <summary>A whole block: two triangles, or a fan whose edges follow the fine
        /// samples on each side that meets a partial block.</summary>
        public void Block(int i0, int j0, bool west, bool north, bool east, bool south)
        {
            // Without fine sides the block is two triangles over its four corners.
            if (!west && !north && !east && !south)
            {
                var a = Sample(i0, j0);
                var b = Sample(i0, j0 + 4);
                var c = Sample(i0 + 4, j0 + 4);
                var d = Sample(i0 + 4, j0);
                Triangle(a, b, c);
                Triangle(a, c, d);
                return;
            }

            // The ring walks the west edge up, the north edge east, the east edge down and the
            // south edge west. It adds one point per coarse side and four per fine side, all
            // fanned from the centre sample.
            ring.Clear();
            for (var k = 0; k < 4; k += Step(west))
                ring.Add(Sample(i0, j0 + k));
            for (var k = 0; k < 4; k += Step(north))
                ring.Add(Sample(i0 + k, j0 + 4));
            for (var k = 0; k < 4; k += Step(east))
                ring.Add(Sample(i0 + 4, j0 + 4 - k));
            for (var k = 0; k < 4; k += Step(south))
                ring.Add(Sample(i0 + 4 - k, j0));
            var centre = Sample(i0 + 2, j0 + 2);
            for (var k = 0; k < ring.Count; k++)
                Triangle(centre, ring[k], ring[(k + 1) % ring.Count]);

            int Step(bool fine) => fine ? 1 : 4;
        }

        /// <summary>Marching squares over one cell; false where the cell is dry.</summary>
        public bool Cell(int i, int j)
        {
            // Corners are a (i, j), b (i, j + 1), c (i + 1, j + 1) and d (i + 1, j).
            var a = j * Side + i;
            var b = a + Side;
            var c = b + 1;
            var d = a + 1;
            var wa = f.D[a] > 0f;
            var wb = f.D[b] > 0f;
            var wc = f.D[c] > 0f;
            var wd = f.D[d] > 0f;
            var count = (wa ? 1 : 0) + (wb ? 1 : 0) + (wc ? 1 : 0) + (wd ? 1 : 0);
            if (count == 0)
                return false;

            if (count == 4)
            {
                var s0 = Sample(i, j);
                var s1 = Sample(i, j + 1);
                var s2 = Sample(i + 1, j + 1);
                var s3 = Sample(i + 1, j);
                Triangle(s0, s1, s2);
                Triangle(s0, s2, s3);
                return true;
            }

            // A diagonal pair is resolved by the mean of the four D values. A positive mean joins
            // the pair through the cell centre as a hexagon; otherwise each wet corner gets its
            // own triangle.
            if (count == 2 && wa == wc)
            {
                var mean = 0.25f * (f.D[a] + f.D[b] + f.D[c] + f.D[d]);
                var west = Crossing(i, j, false);
                var north = Crossing(i, j + 1, true);
                var east = Crossing(i + 1, j, false);
                var south = Crossing(i, j, true);
                if (mean > 0f)
                {
                    ring.Clear();
                    if (wa)
                    {
                        ring.Add(Sample(i, j));
                        ring.Add(west);
                        ring.Add(north);
                        ring.Add(Sample(i + 1, j + 1));
                        ring.Add(east);
                        ring.Add(south);
                    }
                    else
                    {
                        ring.Add(west);
                        ring.Add(Sample(i, j + 1));
                        ring.Add(north);
                        ring.Add(east);
                        ring.Add(Sample(i + 1, j));
                        ring.Add(south);
                    }

                    var centre = Middle(i, j);
                    for (var k = 0; k < ring.Count; k++)
                        Triangle(centre, ring[k], ring[(k + 1) % ring.Count]);
                }
                else if (wa)
                {
                    Triangle(Sample(i, j), west, south);
                    Triangle(Sample(i + 1, j + 1), east, north);
                }
                else
                {
                    Triangle(Sample(i, j + 1), north, west);
                    Triangle(Sample(i + 1, j), south, east);
                }

                return true;
            }

            // Walks a, b, c, d, adding each wet corner and a crossing on each edge whose wetness
            // changes, then fans from the first point.
            ring.Clear();
            if (wa)
                ring.Add(Sample(i, j));
            if (wa != wb)
                ring.Add(Crossing(i, j, false));
            if (wb)
                ring.Add(Sample(i, j + 1));
            if (wb != wc)
                ring.Add(Crossing(i, j + 1, true));
            if (wc)
                ring.Add(Sample(i + 1, j + 1));
            if (wc != wd)
                ring.Add(Crossing(i + 1, j, false));
            if (wd)
                ring.Add(Sample(i + 1, j));
            if (wd != wa)
                ring.Add(Crossing(i, j, true));
            Fan(ring);
            return true;
        }
    }

    /// <summary>
    /// Counts and extremes Drape gathers for reporting. Spans lists (run, from, to) of stitched
    /// neighbours, and FlatAt lists (run, at) of flat lips.
    /// </summary>
    internal struct Drawn
    {
        public int Columns;
        public int Torn;
        public int Alone;
        public int Points;
        public int Triangles;
        public int Drowned;
        public int Landed;
        public int Thick;
        public int Flat;
        public int Runs;
        public int Falls;
        public float Flow;
        public float Fall;
        public float Whitest;
        public List<(int, float, float)> Spans;
        public List<(int, float)> FlatAt;
    }

    /// <summary>
    /// Run numbers are pours from 0, holes from 1000 (HoleLips) and side lips from SideRun (2000).
    /// Next links a lip to the first lip of the following run.
    /// </summary>
    internal struct Lip
    {
        public Vector3 Top;
        public Vector2 Face;
        public Vector2 Down;
        public Vector2 Along;
        public float Width;
        public float Floor;
        public float Q;
        public float Tail;
        public float Speed;
        public float At;
        public float Wave;
        public float On;
        public int Run;
        public bool Next;

        /// <summary>The lip's top, x and z, and its floor's height.</summary>
        public float[] Point => new[] { Top.x, Top.z, Floor };

        /// <summary>How far below the floor the water it falls to lies (0 when not known or above it),
        /// and how far above it the top stands (m).</summary>
        public (float LowerEdge, float UpperEdge) Span =>
            (float.IsNaN(Tail) ? 0f : Math.Min(0f, Tail - Floor), Top.y - Floor);
    }

    /// <summary>
    /// Point indexes the piece's vertices; Bound is the dry side's code and Inner the wet side's.
    /// </summary>
    internal struct Rim
    {
        public int Point;
        public byte Bound;
        public byte Inner;
    }

    internal struct RoundDrawn
    {
        public int Spouts;
        public int Sheets;
        public int Reached;
        public int Points;
        public int Triangles;
        public float Flow;
        public float Held;
        public float Longest;
    }

    /// <summary>
    /// A fitted straight spout: A..B along the cluster, Out the outward side, Head the mean height
    /// under the level, and Off the widest offset from the axis.
    /// </summary>
    internal struct Spout
    {
        public Vector2 A;
        public Vector2 B;
        public Vector2 Out;
        public float Length;
        public float Head;
        public float Off;
    }
}
