using BepInEx.Configuration;
using Riverheim;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dalvavo;

internal static partial class Cofferdams
{
    // Reads the land, the walls and the water over a raster of cells and
    // works out, per cell, how high the water stands and what holds it back.
    // Null when a cell in it cannot be read.
    private static Raster Lay(float x0, float z0, int w, int h, List<Box> boxes, float sea,
        bool dams, List<Doorway> doors)
    {
        int cells = w * h;
        bool wall = dams || Cofferdams.catching; // whether the datum is read at all
        Raster g = new()
        {
            X0 = x0,
            Z0 = z0,
            W = w,
            H = h,
            Ground = new float[cells],
            Top = new float[cells],
            Need = new float[cells],
            Usual = new float[cells],
            Low = new float[cells],
            Blocked = new bool[cells],
            Covered = new bool[cells],
            Open = new bool[cells],
            Made = new float[cells],
            River = new float[cells],
            Datum = wall ? new float[cells] : null,
            Roof = dams ? new float[cells] : null,
            RoofTop = dams ? new float[cells] : null,
        };
        if (g.Roof != null)
        {
            // Infinite means nothing lies over the cell.
            for (int i = 0; i < cells; ++i)
                g.Roof[i] = g.RoofTop[i] = float.PositiveInfinity;
        }
        float[] built = g.Made;
        bool bedOk = true;
        bool stale = false;
        cost.Patches++;
        cost.Cells += cells;
        // The same raster, read before with nothing it depends on changed
        // since: copy its floor instead of reading it again.
        Inputs copied = Kept(x0, z0, w, h, wall);
        if (copied != null)
        {
            Array.Copy(copied.Ground, g.Ground, cells);
            Array.Copy(copied.Made, built, cells);
            cost.Kept += cells;
        }
        // When copied, these are the kept arrays themselves. They are only read below, since they
        // are written in the else branch alone.
        float[] rises = copied != null ? copied.Rise : new float[cells];
        float[] levels = copied != null ? copied.Level : wall ? new float[cells] : null;
        float[] allows = copied != null ? copied.Allow : new float[cells];
        for (int j = 0; j < h; ++j)
            for (int i = 0; i < w; ++i)
            {
                // Cells are 0.5 wide and sampled at their centres: x0 = 10 gives 10.25 for i = 0
                // and 11.75 for i = 3.
                float x = x0 + (i + 0.5f) * 0.5f;
                float z = z0 + (j + 0.5f) * 0.5f;
                // Row-major: rows of w cells along x, stacked along z.
                int at = j * w + i;
                float rise, level, allow;
                if (copied != null)
                {
                    rise = rises[at];
                    level = wall ? levels[at] : 0;
                    allow = allows[at];
                }
                else
                {
                    rise = Rise(x, z);
                    level = wall ? DatumRise(x, z) : 0;
                    // Where nothing can be read now, the walls the last scan
                    // had may still answer; the raster is then stale.
                    if (float.IsNaN(rise) & dams && !float.IsNaN(level) && lastSpell != null)
                    {
                        rise = Peek(lastSpell, x, z);
                        stale |= !float.IsNaN(rise);
                    }
                    // A cell that still reads nothing spoils the whole raster.
                    if (float.IsNaN(rise) || float.IsNaN(level))
                    {
                        bedOk = false;
                        // Later cells are still visited, but the raster is dropped after the loop.
                        continue;
                    }
                    var zones = GroundOf(ZoneOf(x), ZoneOf(z));
                    g.Ground[at] = Height(zones.Now, x, z);
                    built[at] = Height(zones.Made, x, z);
                    allow = Allowance(x, z);
                    // Kept for the next read of this raster.
                    rises[at] = rise;
                    if (wall)
                        levels[at] = level;
                    allows[at] = allow;
                }
                // What the dams' storage adds on top of the sea here.
                float pool = dams ? DamsServer.PoolAt(x, z, sea + rise) : 0;
                g.River[at] = sea + rise;       // what floated in, still as a level
                g.Usual[at] = sea + rise + pool; // and what the storage keeps
                // The level a cell has to stand at to keep the water out.
                g.Need[at] = sea + rise + pool + allow + Margin;
                if (wall)
                    g.Datum[at] = sea + level;
            }
        if (!bedOk)
            return null;
        g.Stale = stale;
        // Only complete fresh reads are kept, so values borrowed from the last scan never come
        // back as cached inputs.
        if (copied == null && !stale)
            Keep(x0, z0, w, h, wall, rises, levels, g.Ground, built, allows);
        // The wall spans over each cell as a list per cell: under[at] is the
        // head, at4 links each span to the next.
        var under = new int[cells];
        for (int i = 0; i < cells; ++i)
            under[i] = -1;
        var at1 = new List<float>(); // bottom of a span
        var at2 = new List<float>(); // top of a span
        var at3 = new List<int>();   // its door, 0 for none
        var at4 = new List<int>();
        var at5 = new List<float>(); // the screen's mesh, -1 where it is no screen
        float right = g.MaxX, back = g.MaxZ;
        bool holes = false, screens = false;
        for (int b = 0; b < boxes.Count; ++b)
        {
            Box box = boxes[b];
            if (box.MaxX < x0 || box.MinX > right ||
                box.MaxZ < z0 || box.MinZ > back)
                continue;
            // Door numbers start at 1, and 0 means none.
            bool open = box.Door > 0 && doors[box.Door - 1].Open;
            // A box edge at MinX 11.1 with x0 10 gives floor(2.2) = 2, clamped to the raster.
            int w0 = Math.Max(0, (int)Math.Floor((box.MinX - x0) / 0.5f));
            int w1 = Math.Min(w - 1, (int)Math.Floor((box.MaxX - x0) / 0.5f));
            int h0 = Math.Max(0, (int)Math.Floor((box.MinZ - z0) / 0.5f));
            int h1 = Math.Min(h - 1, (int)Math.Floor((box.MaxZ - z0) / 0.5f));
            for (int j = h0; j <= h1; ++j)
                for (int i = w0; i <= w1; ++i)
                {
                    float x = x0 + (i + 0.5f) * 0.5f;
                    float z = z0 + (j + 0.5f) * 0.5f;
                    if (!Span(box, x, z, out float y0, out float y1))
                        continue;
                    int at = j * w + i;
                    at1.Add(y0);
                    at2.Add(y1);
                    at3.Add(box.Door);
                    at5.Add(box.Screen ? box.Mesh : -1);
                    // Pushes the span at the head of the cell's list.
                    at4.Add(under[at]);
                    under[at] = at1.Count - 1;
                    if (box.Screen)
                    {
                        screens = true;
                        continue;
                    }
                    // Behind an open door the cell is not covered.
                    if (!open)
                        g.Covered[at] = true;
                    holes |= box.Door > 0;
                }
        }
        // Screens get their own measure of the level kept behind them.
        g.Mesh = screens ? new float[cells] : null;
        // With no screens, Catch is Top itself and needs no writes of its own. Likewise Shut with
        // no doors.
        g.Catch = screens ? new float[cells] : g.Top;
        var screened = screens ? new List<(float A, float B, float M)>() : null;
        var atC = new List<(float A, float B, int D)>();
        // Per door: its cells and the sums its sill, soffit and top are
        // averaged from.
        var atD = new Dictionary<int, (Doorway R, double A, double B, int CA, double AT, int CT)>();
        g.Shut = holes ? new float[cells] : g.Top;
        for (int at = 0; at < cells; ++at)
        {
            float top = g.Ground[at];
            g.Low[at] = float.PositiveInfinity;
            // The spans at a cell, lowest first; screens are left out.
            if (under[at] >= 0)
            {
                atC.Clear();
                for (int f = under[at]; f >= 0; f = at4[f])
                {
                    if (at5[f] >= 0)
                        continue;
                    bool opens = at3[f] > 0 && doors[at3[f] - 1].Open;
                    atC.Add((at1[f], at2[f], at3[f]));
                    if (!opens)
                        g.Low[at] = Math.Min(g.Low[at], at1[f]);
                }
                // The list was built head first, so it is in reverse box order. Sorting by bottom
                // lets one rising pass reach the final level: a span skipped once has a bottom too
                // high for every span after it as well.
                atC.Sort((p, q) => p.A.CompareTo(q.A));
                // The cell's level: its ground, raised by every closed span
                // that starts within reach of it.
                foreach (var c in atC)
                    if (c.A <= top + 0.25f && (c.D == 0 || !doors[c.D - 1].Open))
                        top = Math.Max(top, c.B);
                // The level with every door shut, and per door the level
                // with only that door left out.
                if (holes)
                {
                    float shut = Stack(atC, g.Ground[at], -1);
                    g.Shut[at] = shut;
                    foreach (var d in atC)
                    {
                        int jam = d.D;
                        if (jam == 0)
                            continue;
                        // Several spans of one door can share a cell. Counting the cell once keeps
                        // the door's sums divided by the right number of cells.
                        if (atD.TryGetValue(jam, out var last) && last.R.Cells.Count > 0 &&
                            last.R.Cells[last.R.Cells.Count - 1] == at)
                            continue;            // a repeat of the last crest
                        float shut0 = Stack(atC, g.Ground[at], jam);
                        // A door counts at a cell only if leaving it out lowers the level by at
                        // least Margin.
                        if (shut0 + Margin > shut)
                            continue;
                        float overhead = float.PositiveInfinity;
                        float way = float.NegativeInfinity;
                        foreach (var e in atC)
                        {
                            float e0 = e.A;
                            // Soffit: the lowest other span starting clear above the level left
                            // without this door. Way: how high this door's own spans reach.
                            if (e.D != jam && e0 > shut0 + 0.25f)
                                overhead = Math.Min(overhead, e0);
                            float e1 = e.B;
                            if (e.D == jam)
                                way = Math.Max(way, e1);
                        }
                        (Doorway R, double A, double B, int CA, double AT, int CT) mine = atD.TryGetValue(jam, out var made)
                            ? made : (doors[jam - 1].Copy(), 0.0, 0.0, 0, 0.0, 0);
                        mine.R.Cells.Add(at);
                        // The door's top counts only where it is itself the crest of the shut
                        // level.
                        if (shut - way < 0.01f)
                        {
                            mine.AT += way;
                            ++mine.CT;
                        }
                        mine.A += shut0;
                        if (!float.IsInfinity(overhead))
                        {
                            mine.B += overhead;
                            ++mine.CA;
                        }
                        atD[jam] = mine;
                    }
                }
                // The lowest span clear above the cell, and how high the
                // stack from there reaches.
                if (g.Roof != null)
                {
                    // With doors, the roof is sought above the shut level, so a closed door is not
                    // taken for a roof.
                    g.Roof[at] = Over(atC, holes ? g.Shut[at] : top);
                    g.RoofTop[at] = Stack(atC, g.Roof[at], -1);
                }
            }
            else if (holes)
                g.Shut[at] = top;
            // Top is set before the screen pass, so it keeps the level without screens, and Catch
            // gets the one with them.
            g.Top[at] = top;
            g.Blocked[at] = top >= g.Need[at];
            // Behind the screens: the level the closed spans reach, and the
            // highest screen among them.
            if (screens && under[at] >= 0)
            {
                screened.Clear();
                for (int f = under[at]; f >= 0; f = at4[f])
                    if (at3[f] <= 0 || !doors[at3[f] - 1].Open)
                        screened.Add((at1[f], at2[f], at5[f]));
                screened.Sort((p, q) => p.A.CompareTo(q.A));
                float y0 = g.Ground[at];
                // Stays 0 where no screen rises above the level; -1 marks non-screens, so only
                // screens pass c.M >= 0.
                float mesh = 0;
                foreach (var c in screened)
                {
                    if (c.A > y0 + 0.25f)
                        break;
                    if (c.M >= 0 && c.B > y0)
                        mesh = Math.Max(mesh, c.M);
                    y0 = Math.Max(y0, c.B);
                }
                g.Mesh[at] = mesh;
                top = y0;
            }
            if (screens)
                g.Catch[at] = top;
        }
        // Each door's sill, soffit and top, averaged over its cells; soffit
        // and top only where at least half of them have one.
        g.Doors = new List<Doorway>();
        // Ordered by door number so the list comes out the same whatever order the dictionary
        // holds.
        foreach (var door in atD.OrderBy(p => p.Key).Select(p => p.Value))
        {
            int n = door.R.Cells.Count;
            door.R.Sill = (float)(door.A / n);
            // Each entry got a cell when made, so n is at least 1. With n = 5, CA = 2 gives 4 < 5
            // and no soffit, while CA = 3 gives 6 >= 5 and B / 3.
            door.R.Soffit = 2 * door.CA < n ? float.PositiveInfinity : (float)(door.B / door.CA);
            door.R.Top = 2 * door.CT < n ? float.NaN : (float)(door.AT / door.CT);
            g.Doors.Add(door.R);
        }
        for (int at = 0; at < cells; ++at)
            g.Open[at] = Math.Min(built[at], g.Ground[at]) < g.Need[at];
        return g;
    }

    // The inputs last read for this raster, while nothing they depend on has
    // changed; null otherwise.
    private static Inputs Kept(float x0, float z0, int w, int h, bool dams)
    {
        if (fresh || !inputs.TryGetValue((x0, z0, w, h), out var keep))
            return null;
        // Parses as (keep.Level != null) != dams: an entry serves only a call that wants a datum
        // exactly when it kept one.
        if (keep.Spell != spell || keep.Level != null != dams ||
            dams && keep.Datum != datum ||
            keep.Tides != tides || keep.Sea != seaNow ||
            keep.Range != TideLevels.Range.Value ||
            keep.Spring != TideTime.SpringNeap.Value ||
            keep.Surge != TideLevels.Surge.Value)
            return null;
        var grounds = Grounds(x0, z0, w, h);
        if (grounds.Length != keep.Grounds.Length)
            return null;
        for (int k = 0; k < grounds.Length; ++k)
            if (grounds[k] != keep.Grounds[k])
                return null;
        // Marks the entry as recently used for eviction.
        keep.Used = looks;
        return keep;
    }

    private static void Keep(float x0, float z0, int w, int h, bool dams,
        float[] rises, float[] levels, float[] ground, float[] made, float[] allows)
    {
        // Nothing is kept from a fresh pass; otherwise the least recently
        // used entries go while there are too many or they grow too big.
        if (fresh)
            return;
        // The least recently used entries go while the count reaches MinCells or the kept rises
        // plus the new ones would pass 524288 cells.
        while (inputs.Count > 0 && (inputs.Count >= MinCells ||
            inputs.Values.Sum(k => k.Rise.Length) + rises.Length > 524288))
            inputs.Remove(inputs.OrderBy(k => k.Value.Used).First().Key);
        inputs[(x0, z0, w, h)] = new Inputs
        {
            Spell = spell,
            Datum = dams ? datum : null,
            Sea = seaNow,
            Tides = tides,
            Range = TideLevels.Range.Value,
            Spring = TideTime.SpringNeap.Value,
            Surge = TideLevels.Surge.Value,
            Grounds = Grounds(x0, z0, w, h),
            Rise = rises,
            Level = levels,
            Ground = (float[])ground.Clone(),
            Made = (float[])made.Clone(),
            Allow = allows,
            Used = looks,
        };
    }

    // The ground zones a raster of these dimensions touches, as they are now
    // and as made, to tell whether the land under it has changed.
    private static float[][] Grounds(float x0, float z0, int w, int h)
    {
        // The zones of the first and last cell centres. The first centre is x0 + 0.25.
        int z2 = ZoneOf(x0 + 0.25f), z3 = ZoneOf(x0 + (w - 1 + 0.5f) * 0.5f);
        int z4 = ZoneOf(z0 + 0.25f), z5 = ZoneOf(z0 + (h - 1 + 0.5f) * 0.5f);
        // Two arrays per zone, now and made. Zones 3..4 by 7..7 give 2 * 2 * 1 = 4, always in the
        // same order so the comparisons line up.
        var seen = new float[2 * (z3 - z2 + 1) * (z5 - z4 + 1)][];
        for (int i = 0, a = z2; a <= z3; ++a)
            for (int b = z4; b <= z5; ++b)
            {
                var old = GroundOf(a, b);
                seen[i++] = old.Now;
                seen[i++] = old.Made;
            }
        return seen;
    }

    // The level reached from the ground up through every span that begins
    // within reach of it, leaving out the spans of one door.
    internal static float Stack(List<(float A, float B, int D)> spans, float ground, int without)
    {
        // The spans must be sorted by bottom for one pass to be enough. A span counts if its
        // bottom is at most 0.25 above the level so far. From ground 1.0, a span 1.2-2.0 lifts it
        // to 2.0, then 2.2-3.0 to 3.0, and 3.4-4.0 stays out.
        float level = ground;
        foreach (var span in spans)
        {
            float bottom = span.A;
            float top = span.B;
            if (span.D != without && bottom <= level + 0.25f)
                level = Math.Max(level, top);
        }
        return level;
    }

    // The lowest span beginning clear above the given level.
    internal static float Over(List<(float A, float B, int D)> spans, float top)
    {
        float lowest = float.PositiveInfinity;
        foreach (var span in spans)
        {
            float bottom = span.A;
            if (bottom > top + 0.25f)
                lowest = Math.Min(lowest, bottom);
        }
        return lowest;
    }

    // The heights between which a box covers the point (x, z).
    internal static bool Span(Box b, float x, float z, out float y0, out float y1)
    {
        y0 = float.NegativeInfinity;
        y1 = float.PositiveInfinity;
        for (int k = 0; k < 3; ++k)
        {
            Vector3 axis = k == 0 ? b.A1 : k == 1 ? b.A2 : b.A3;
            // The axis length is the half-extent. An axis (0, 2, 0) has reach 4, and a centre at y
            // 5 gives along = -10, so the span is (4 + 10) / 2 = 7 down to (-4 + 10) / 2 = 3.
            // Crack widens only axes with a horizontal part.
            float reach = axis.sqrMagnitude + Crack * Mathf.Sqrt(axis.x * axis.x + axis.z * axis.z);
            float along = axis.x * (x - b.C.x) + axis.z * (z - b.C.z) - axis.y * b.C.y;
            // A flat axis cannot bound y: the point is in the whole column or outside it.
            if (Math.Abs(axis.y) < 1e-06f)
            {
                if (Math.Abs(along) > reach)
                    return false;
            }
            else
            {
                float low = (-reach - along) / axis.y;
                float high = (reach - along) / axis.y;
                // A negative axis.y flips the bounds.
                if (low > high)
                {
                    float swap = high;
                    high = low;
                    low = swap;
                }
                y0 = Math.Max(y0, low);
                y1 = Math.Min(y1, high);
            }
        }
        // Needs some axis to bound y both ways; otherwise the point is taken as uncovered.
        return y0 <= y1 && !float.IsInfinity(y0) && !float.IsInfinity(y1);
    }

    // Marks the covered cells near a sealed record as held, and blocks those
    // that stand within Margin of the level they need.
    internal static void Hold(Raster g)
    {
        foreach (var hole in records)
        {
            // Only sealed records are used, and only those within HoldReach of the raster.
            if (!hole.Sealed || hole.MaxX + HoldReach < g.X0 || hole.X0 - HoldReach > g.MaxX ||
                hole.MaxZ + HoldReach < g.Z0 || hole.Z0 - HoldReach > g.MaxZ)
                continue;
            int w0 = Math.Max(0, (int)Math.Floor((hole.X0 - HoldReach - g.X0) / 0.5f));
            int w1 = Math.Min(g.W - 1, (int)Math.Floor((hole.MaxX + HoldReach - g.X0) / 0.5f));
            int h0 = Math.Max(0, (int)Math.Floor((hole.Z0 - HoldReach - g.Z0) / 0.5f));
            int h1 = Math.Min(g.H - 1, (int)Math.Floor((hole.MaxZ + HoldReach - g.Z0) / 0.5f));
            for (int j = h0; j <= h1; ++j)
                for (int i = w0; i <= w1; ++i)
                {
                    int at = j * g.W + i;
                    if (!g.Covered[at])
                        continue;
                    (g.Held ??= new bool[g.W * g.H])[at] = true;
                    // Covered cells within Margin of their need near a sealed record count as
                    // blocked.
                    if (!g.Blocked[at] && g.Top[at] >= g.Need[at] - Margin)
                        g.Blocked[at] = true;
                }
        }
    }

    // Every pool in the raster: connected (D4) cells the water from the edge
    // does not reach and nothing blocks, big enough, open, and with covered cells in its ring.
    internal static void Enclose(Raster g, List<(Enclosure C, Raster G)> into)
    {
        int w = g.W, h = g.H, total = w * h;
        int[] over = g.Over = Wet(g);
        bool[] open = Flood(w, h, c => over[c] < 0 && !g.Blocked[c]);
        bool[] bare = KeptPoolsServer.Wanted ? Flood(w, h, c => over[c] < 0 && (g.Held == null || !g.Held[c])) : null;
        bool[] seen = new bool[total];
        var queue = new Queue<int>();
        var cells = new List<int>();
        for (int start = 0; start < total; ++start)
            if (!seen[start] && over[start] < 0 && !g.Blocked[start])
            {
                cells.Clear();
                seen[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    cells.Add(c);
                    int cx = c % w, cz = c / w;
                    if (cx > 0) Step4(c - 1);
                    if (cx < w - 1) Step4(c + 1);
                    if (cz > 0) Step4(c - w);
                    if (cz < h - 1) Step4(c + w);
                    void Step4(int n)
                    {
                        if (!seen[n] && over[n] < 0 && !g.Blocked[n])
                        { seen[n] = true; queue.Enqueue(n); }
                    }
                }
                if (cells.Count >= MinCells && cells.Any(c => g.Open[c]))
                {
                    var made = Make(g, cells);
                    // Built pieces must stand in its ring.
                    if (!Standing(made, g))
                        continue;
                    // When kept pools are wanted, a pool by a sealed record's held cells, with no
                    // held cell and no sealed record holding it, is dropped.
                    if (bare != null && g.Held != null && !cells.Any(c => g.Held[c]) &&
                        !records.Any(hole => hole.Sealed && Hold(hole, cells, made)))
                        continue;
                    into.Add((made, g));
                }
            }
    }

    // Enclose, reusing the last finds for this raster while nothing they
    // were found from has changed, and keeping the new ones otherwise.
    private static void Enclosed(Raster g, List<(Enclosure C, Raster G)> into)
    {
        var key = (g.X0, g.Z0, g.W, g.H);
        if (!fresh && enclosed.TryGetValue(key, out var pools) &&
            pools.Version == version && pools.Pools == KeptPoolsServer.Wanted &&
            pools.Rate == DrainRate.Value && Differs("", pools.Blocked, g.Blocked) == null &&
            Differs("", pools.Held, g.Held) == null && Differs("", pools.Open, g.Open) == null &&
            Differs("", pools.Ground, g.Ground) == null && Differs("", pools.Need, g.Need) == null &&
            Differs("", pools.Usual, g.Usual) == null && Differs("", pools.Top, g.Top) == null)
        {
            foreach (var c in pools.Enclosures)
                into.Add((c.Copy(), g));
            // Over is shared with the kept find, not cloned.
            g.Over = pools.Over;
            pools.Used = looks;
            cost.Again++;
            return;
        }
        // Finds from here on are this raster's, and only they are kept.
        int from = into.Count;
        Enclose(g, into);
        // Nothing is kept from a fresh pass.
        if (fresh)
            return;
        while (enclosed.Count > 0 && (enclosed.Count >= MinCells ||
            enclosed.Values.Sum(k => k.Top.Length) + g.Top.Length > 524288))
            enclosed.Remove(enclosed.OrderBy(k => k.Value.Used).First().Key);
        enclosed[key] = new Found
        {
            Blocked = (bool[])g.Blocked.Clone(),
            Held = (bool[])g.Held?.Clone(),
            Open = (bool[])g.Open.Clone(),
            Ground = (float[])g.Ground.Clone(),
            Need = (float[])g.Need.Clone(),
            Usual = (float[])g.Usual.Clone(),
            Top = (float[])g.Top.Clone(),
            Over = g.Over,
            Version = version,
            Pools = KeptPoolsServer.Wanted,
            Rate = DrainRate.Value,
            Enclosures = into.Skip(from).Select(c => c.C.Copy()).ToList(),
            Used = looks,
        };
    }

    // Which edge cell's water reaches each cell, -1 where none does. Open
    // cells are flooded directly; blocked ones only while they stand lower
    // than the level coming in, the highest level first.
    internal static int[] Wet(Raster g)
    {
        int w = g.W, h = g.H, total = w * h;
        var over = new int[total];
        for (int i = 0; i < total; ++i)
            over[i] = -1;
        var open = new Queue<int>();
        void Open(int c)
        {
            if (over[c] < 0 && !g.Blocked[c])
            {
                // An edge cell is its own source.
                over[c] = c;
                open.Enqueue(c);
            }
        }
        // Levels are pushed negated, so the lowest key is the highest level and the highest
        // incoming water spreads first.
        var todo = new MinHeap(MaxEnclosures);
        // Only unblocked edge cells seed the flood.
        for (int x = 0; x < w; ++x) { Open(x); Open((h - 1) * w + x); }
        for (int z = 0; z < h; ++z) { Open(z * w); Open(z * w + w - 1); }
        while (open.Count > 0 || todo.Count > 0)
        {
            int cell;
            if (open.Count > 0)
                cell = open.Dequeue();
            else
            {
                cell = todo.Pop(out float way);
                // The heap keeps old entries: a cell relabelled to a higher source leaves its
                // lower push behind. Such an entry pops with a level below its cell's current
                // source Need and is skipped. For example, a push at 3 followed by a relabel to 4
                // pops as 3 < 4 and is dropped.
                if (-way < g.Need[over[cell]])
                    continue;
            }
            float limit = g.Need[over[cell]];
            int cx = cell % w, cz = cell / w;
            for (int n = 0; n < 4; ++n)
            {
                int x = cx + (n == 0 ? -1 : n == 1 ? 1 : 0);
                int z = cz + (n == 2 ? -1 : n == 3 ? 1 : 0);
                if (x < 0 || z < 0 || x >= w || z >= h)
                    continue;
                int later = z * w + x;
                if (!g.Blocked[later])
                {
                    Open(later);
                    continue;
                }
                // A blocked cell is overtopped only while it stands below the incoming level. A
                // held cell gets Margin less height to clear.
                if (g.Top[later] >= limit - (g.Held != null && g.Held[later] ? Margin : 0))
                    continue;
                // A cell already wet from a lower source is taken over by the higher one, and its
                // flow is redone from the heap.
                if (over[later] < 0 || limit > g.Need[over[later]])
                {
                    over[later] = over[cell];
                    todo.Push(-limit, later);
                }
            }
        }
        return over;
    }

    // The deepest storage pool at a cell or at the cells its neighbours are
    // flooded from.
    private static float PoolBeside(Raster g, int c)
    {
        // Storage depth is what Usual keeps above the river, never below 0.
        float pool = Math.Max(0, g.Usual[c] - g.River[c]);
        int x = c % g.W, z = c / g.W;
        for (int n = 0; n < 4; ++n)
        {
            int ox = x + (n == 0 ? -1 : n == 1 ? 1 : 0);
            int oz = z + (n == 2 ? -1 : n == 3 ? 1 : 0);
            if (ox < 0 || oz < 0 || ox >= g.W || oz >= g.H)
                continue;
            int c2 = g.Over[oz * g.W + ox];
            if (c2 < 0)
                continue;
            pool = Math.Max(pool, g.Usual[c2] - g.River[c2]);
        }
        return pool;
    }

    // The cells reachable from the raster's edge through cells that pass.
    private static bool[] Flood(int w, int h, Func<int, bool> passes)
    {
        var reached = new bool[w * h];
        var queue = new Queue<int>();
        void Reach(int c)
        {
            if (!reached[c] && passes(c))
            {
                reached[c] = true;
                queue.Enqueue(c);
            }
        }
        for (int x = 0; x < w; ++x) { Reach(x); Reach((h - 1) * w + x); }
        for (int z = 0; z < h; ++z) { Reach(z * w); Reach(z * w + w - 1); }
        while (queue.Count > 0)
        {
            int c = queue.Dequeue();
            int cx = c % w, cz = c / w;
            if (cx > 0) Reach(c - 1);
            if (cx < w - 1) Reach(c + 1);
            if (cz > 0) Reach(c - w);
            if (cz < h - 1) Reach(c + w);
        }
        return reached;
    }
}
