/*
 * Turns an array of channel polylines into one flat array of river points, then derives in a fixed
 * sequence what the current field needs from them: cross-sections, joins between rivers, speeds,
 * lakes, flows, water-surface heads, which points carry a source's water, split shares, rise above
 * the sea, curvature, eddy seams, mouth jets and snowmelt. Each river's points sit consecutively
 * in that array, addressed through first and count, with index first at the mouth and each point's
 * Next naming the one below it; most later steps rely on that layout. The local functions at the
 * bottom share the method's arrays through closures, so the numbered steps must keep their order.
 * Results are stored on f, progress lines go to Status, and a one-line summary is returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo;

internal static partial class CurrentField
{
    /// <summary>
    /// Fills f.Points and the other outputs from rivers, and returns the summary text. Every river
    /// index used below is an index into rivers, and every point index is an index into the flat
    /// points array.
    /// </summary>
    private static string BuildPoints(Field f, Channel[] rivers)
    {
        // 1/2: Expanded points and per-river passes.
        var r = rivers.Length;
        // Points of all rivers go into one list; first[i] is where river i starts in it and
        // count[i] how many points it has, so river i owns the indices first[i] to first[i] +
        // count[i] - 1.
        var all = new List<Point>();
        var first = new int[r];
        var count = new int[r];
        for (var i = 0; i < r; i++)
        {
            first[i] = all.Count;
            var c = rivers[i];
            var prev = -1;
            var along = 0f;
            var px = 0f;
            var pz = 0f;
            for (var k = 0; k < c.Count; k++)
            {
                var x = c.At[k].x;
                var z = c.At[k].y;
                // Along is the running distance from the river's first point, so it grows with the
                // index; the sliding windows, gap tests and head sums below depend on that.
                if (prev >= 0) along += (float)Math.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
                px = x;
                pz = z;
                // DX, DZ is the negated Up vector. Next links each point to the one added just
                // before it on the same river, and is -1 for a river's first point. Missing Width
                // or Depth entries fall back to 0, and straits get Order 255 whatever their Order
                // array holds.
                all.Add(new Point
                {
                    X = x, Z = z,
                    DX = -c.Up[k].x, DZ = -c.Up[k].y,
                    Along = along, River = i, Next = prev,
                    DriftShare = 0.3f,
                    Designed = c.Width != null && k < c.Width.Length ? c.Width[k] : 0f,
                    DesignedDepth = c.Depth != null && k < c.Depth.Length ? c.Depth[k] : 0f,
                    Drained = c.Drained != null ? c.Drained[k] : 0f,
                    FlowWidth = c.FlowWidth != null ? c.FlowWidth[k] : 0f,
                    Order = c.Strait ? (byte)255 : (c.Order != null ? c.Order[k] : (byte)0),
                });
                prev = all.Count - 1;
            }
            count[i] = all.Count - first[i];
        }
        var points = all.ToArray();
        var n = points.Length;
        // A spatial hash of 64-unit cells, keyed by Key of the floored cell coordinates, lists the
        // point indices in each cell; the join, link, shadow and hand-off searches all read it.
        var grid = new Dictionary<long, List<int>>();
        for (var k = 0; k < n; k++)
        {
            var key = Key((int)Math.Floor(points[k].X / 64f), (int)Math.Floor(points[k].Z / 64f));
            if (!grid.TryGetValue(key, out var cell))
                grid[key] = cell = new List<int>();
            cell.Add(k);
        }

        // 3: Cross-section area per point.
        var area = new float[n];
        var ocean = f.Ocean;
        // AreaAt runs in parallel and writes only area[k] and fields of points[k], so the
        // iterations do not touch each other's data.
        Parallel.For(0, n, AreaAt);
        for (var v = 0; v < r; v++) FillDry(points, area, first[v], count[v]);

        // 4: Join detection — each river's mouth against every other river's points in the
        // surrounding cells, preferring the nearest point at least two in from that river's start,
        // falling back to the nearest point at all.
        var dry = points.Count(p => p.Dry);
        var joins = new int[r];
        for (var u = 0; u < r; u++)
        {
            joins[u] = -1;
            if (count[u] == 0) continue;
            var m = points[first[u]];
            // Both searches start from a squared distance of 144, so a mouth only joins a point
            // within 12 units; that is well inside the 3×3 block of 64-unit cells scanned around
            // it.
            var dd = 144f;
            var l2 = dd;
            var near = -1;
            var nearAny = -1;
            var cx0 = (int)Math.Floor(m.X / 64f);
            var cz0 = (int)Math.Floor(m.Z / 64f);
            for (var gx = cx0 - 1; gx <= cx0 + 1; gx++)
                for (var gz = cz0 - 1; gz <= cz0 + 1; gz++)
                {
                    if (!grid.TryGetValue(Key(gx, gz), out var ids)) continue;
                    foreach (var j in ids)
                    {
                        var v = points[j].River;
                        if (v == u) continue;
                        var dist = (points[j].X - m.X) * (points[j].X - m.X) + (points[j].Z - m.Z) * (points[j].Z - m.Z);
                        if (dist < l2) { l2 = dist; nearAny = j; }
                        if (j - first[v] >= 2 && dist < dd) { dd = dist; near = j; }
                    }
                }
            // A river with no other river's point within reach keeps -1 and counts as an open
            // mouth later.
            joins[u] = near >= 0 ? near : nearAny;
        }

        // Cuts join cycles: from each joined river it follows joins upstream-to-trunk, and if the
        // chain comes back to the starting river, that river's own join is dropped and counted in
        // loops.
        var loops = 0;
        var seen = new int[r];
        for (var u = 0; u < r; u++)
        {
            if (joins[u] < 0) continue;
            var v = u;
            var walked = 0;
            // seen is stamped with u + 1 rather than cleared per start, so a river met twice in
            // one walk ends it without a fresh array; walked caps the walk at r steps.
            seen[u] = u + 1;
            while (joins[v] >= 0 && walked++ < r)
            {
                v = points[joins[v]].River;
                if (v == u)
                {
                    joins[u] = -1;
                    loops++;
                    break;
                }

                if (seen[v] == u + 1) break;
                seen[v] = u + 1;
            }
        }

        // children[v] lists the rivers whose mouths join river v; done_ counts how many rivers
        // kept a join.
        var children = new List<int>[r];
        var done_ = 0;
        for (var u = 0; u < r; u++)
        {
            if (joins[u] < 0) continue;
            var v = points[joins[u]].River;
            (children[v] ??= new List<int>()).Add(u);
            done_++;
        }

        // Log of each point's cross-section area; the size, reach and gap measures below all work
        // on these logs, so ratios of areas become differences.
        var logArea = area.Select(v => Mathf.Log(v)).ToArray();
        // Returns the element at index Length / 2 of the sorted values, which is the upper middle
        // for an even count, and 0 when there are none.
        float Middle(IEnumerable<float> values)
        {
            var sorted = values.OrderBy(v => v).ToArray();
            return sorted.Length == 0 ? 0f : sorted[sorted.Length / 2];
        }

        // 5: size and reach.
        var size = new float[n];
        var reach = new float[n];
        // One parallel call per river; each writes only that river's slice of size, reach and
        // points[k].Scale.
        Parallel.For(0, r, SizeAndReach);
        var wet = Enumerable.Range(0, n).Where(IsWet).ToArray();
        // The median river size over wet points is the reference speed level: a river at the
        // median size gets exp(0) = 1 before squeeze and scale.
        var middle = Middle(wet.Select(SizeOf));
        var sizeGap = new float[n];
        var reachGap = new float[n];
        for (var i = 0; i < n; i++)
        {
            if (points[i].Dry) continue;
            // Gaps are log-area differences; dry points keep 0 since their areas were never
            // measured.
            sizeGap[i] = size[i] - logArea[i];
            reachGap[i] = reach[i] - logArea[i];
        }

        var squeezes = new float[n];
        var squeeze = new float[n];
        var widestHalf = 0f;

        // 6: Lake overlay — squeezed, wide points; short gaps between lake runs are filled, runs of
        // fewer than three points dropped, and a mouth's lake run is a lagoon.
        for (var i = 0; i < r; i++)
            for (var k = first[i]; k < first[i] + count[i]; k++)
            {
                // reachGap is ln(nearby area) - ln(own area), so exp(0.5 × gap) is the square root
                // of their ratio. Example: a point four times the area of its stretch gives
                // exp(0.5 × ln(1/4)) = 0.5.
                squeeze[k] = Mathf.Clamp(Mathf.Exp(0.5f * Smoothed(reachGap, i, k, 5)), LeePointShare, 1.8f);
                // So a lake point has at least four times the (log-mean) area of its stretch, as
                // smoothed over five points each way, and a half-width of at least 20.
                points[k].Lake = !points[k].Dry && squeeze[k] <= 0.5f && points[k].HalfWidth >= 20f;
            }

        for (var i = 0; i < r; i++)
        {
            var last = first[i] + count[i];
            for (var k = first[i]; k < last; k++)
            {
                // Starts at the first non-lake wet point after a lake point; it scans ahead over
                // non-lake wet points and, if another lake point comes within five of them, marks
                // the gap as lake. A dry point or a gap of six ends the scan without filling.
                if (points[k].Lake || points[k].Dry || k == first[i] || !points[k - 1].Lake) continue;
                var j = k;
                while (j < last && !points[j].Lake && !points[j].Dry && j - k < 6) j++;
                if (j >= last || j - k > 5 || !points[j].Lake) continue;
                for (var x = k; x < j; x++) points[x].Lake = true;
            }

            var runStart = first[i];
            while (runStart < last)
            {
                if (!points[runStart].Lake) { runStart++; continue; }

                var runEnd = runStart;
                while (runEnd < last && points[runEnd].Lake) runEnd++;
                // Lake runs shorter than three points, including ones just made by gap filling,
                // are cleared.
                if (runEnd - runStart < 3)
                    for (var x = runStart; x < runEnd; x++) points[x].Lake = false;
                runStart = runEnd;
            }

            // Only rivers with no join can have a lagoon, and only the lake run that begins at the
            // river's first point is marked.
            if (joins[i] >= 0) continue;
            for (var k = first[i]; k < last && points[k].Lake; k++) points[k].Lagoon = true;
        }

        // 7: Stream speed per point.
        for (var i = 0; i < r; i++)
            for (var k = first[i]; k < first[i] + count[i]; k++)
            {
                // Off lakes, the squeeze is the river size against the point's own area, smoothed
                // and clamped as in step 6, so narrow spots run faster than the river's mean.
                var sq = Mathf.Clamp(Mathf.Exp(0.5f * Smoothed(sizeGap, i, k, 5)), LeePointShare, 1.8f);
                var basis = size[k];
                if (points[k].Lake)
                {
                    // On lake points the squeeze from step 6 is softened by its square root and
                    // the local reach replaces the river size as the basis.
                    sq = Mathf.Sqrt(squeeze[k]);
                    basis = reach[k];
                }

                squeezes[k] = sq;
                // Speed is exp((basis - middle) / 9) times the squeeze, clamped to 0.15–2, then
                // scaled per river. Example: a basis 9 above the median with squeeze 1 gives
                // exp(1) ≈ 2.72, capped at 2.
                points[k].Speed = Mathf.Clamp(Mathf.Exp((basis - middle) * 0.1f / 0.9f) * sq, 0.15f, 2f) * rivers[i].SpeedScale;
                widestHalf = Math.Max(widestHalf, points[k].HalfWidth);
            }

        Parallel.For(0, r, i => Occlusion(points, first[i], count[i]));

        // 8: Flow potentials — Riverheim's drained land where it is known, otherwise the length
        // of channel above each point, side rivers added into their trunk below the join.
        var potential = new double[n];
        // driftedOver picks the drained-land potential if any river has Drained data; driftedNow
        // only changes the status wording.
        var driftedOver = rivers.Any(c => c.Drained != null);
        var driftedNow = rivers.Any(c => c.Riverheim);
        if (driftedOver)
            for (var i = 0; i < r; i++)
                for (var k = first[i]; k < first[i] + count[i]; k++)
                    potential[k] = rivers[i].Strait || rivers[i].Drained == null ? 0 : points[k].Drained * 7.293e-8;
        else
        {
            // An explicit post-order walk over the join tree: a river is finished only after every
            // river joining it, so each child's mouth potential is known before it is added into
            // the trunk.
            var visited = new bool[r];
            var fedStack = new Stack<int>();
            for (var i = 0; i < r; i++)
            {
                if (visited[i]) continue;
                fedStack.Push(i);
                while (fedStack.Count > 0)
                {
                    var u = fedStack.Peek();
                    var next = -1;
                    if (children[u] != null)
                        foreach (var v in children[u])
                            if (!visited[v]) { next = v; break; }
                    if (next >= 0) { fedStack.Push(next); continue; }
                    fedStack.Pop();
                    if (visited[u]) continue;
                    var f0 = first[u];
                    var fl = first[u] + count[u];
                    if (fl > f0)
                    {
                        var top = points[fl - 1].Along;
                        for (var k = f0; k < fl; k++)
                            potential[k] = top - points[k].Along + 8f;
                        if (children[u] != null)
                            foreach (var v in children[u])
                            {
                                if (count[v] <= 0) continue;
                                // A side river's mouth potential is added to trunk points from the
                                // trunk's mouth up to and including the join point, which are the
                                // points below the join.
                                for (var k = f0; k <= joins[v]; k++)
                                    potential[k] += potential[first[v]];
                            }
                    }
                    visited[u] = true;
                }
            }
        }

        var samples = new List<(double shared, int point)>();
        for (var k = 0; k < n; k++)
            if (!points[k].Dry && !points[k].Lake && potential[k] > 0 && points[k].Speed > 0.05f)
                samples.Add((points[k].Speed * 1.2 * LeeContours(k) / potential[k], k));
        samples.Sort();
        // The median ratio turns every potential into a flow. Example: a median point of speed 1,
        // area 20 and potential 400 gives 0.06, so a potential of 1000 becomes a flow of 60.
        var carried = samples.Count > 0 ? samples[samples.Count / 2].shared : 1.0;
        for (var k = 0; k < n; k++)
            points[k].Flow = (float)(potential[k] * carried);

        // Flows at open mouths, sorted for the median and largest in the status line.
        var flow = Enumerable.Range(0, r).Where(IsMouth).Select(MouthFlow).OrderBy(v => v).ToArray();
        Status.Write($"flow: {(driftedOver ? $"Riverheim's own, from the land draining each river ({rivers.Count(c => c.Strait)} straits carry none)" : driftedNow ? "the length of channel above each point (Riverheim's own flow couldn't be read: a Riverheim update?)" : "the length of channel above each point")}; river mouths median {(flow.Length > 0 ? flow[flow.Length / 2] : 0):0} m³/s, largest {(flow.Length > 0 ? flow[flow.Length - 1] : 0):0} (scaled x{carried:0.###} to the speeds shown)");

        // 9: Mouth heads — open sea on the world's ring, else the sea or wide water reached from the mouth.
        var open = Enumerable.Range(0, r).Where(i => joins[i] < 0).ToArray();
        var seaHead = Enumerable.Repeat(float.PositiveInfinity, r).ToArray();
        var ring = new bool[r];
        Parallel.ForEach(open, i =>
        {
            var o = points[first[i]];
            // A mouth within 48 units of the extent's edge on either axis counts as on the ring
            // and gets a head of 0 directly.
            ring[i] = Math.Abs(o.X) >= f.Extent.Edge - 48 || Math.Abs(o.Z) >= f.Extent.Edge - 48;
        });
        // The sea map is built only if some open mouth lies off the ring; with no sea map, those
        // mouths keep an infinite head here.
        var sea = open.Any(i => !ring[i]) ? SeaReach.Build(f) : null;
        var atSea = 0;
        var falling = 0;
        foreach (var i in open)
        {
            if (ring[i]) { seaHead[i] = 0f; atSea++; continue; }
            if (sea == null) continue;
            var v = sea.At(points[first[i]].X, points[first[i]].Z);
            if (float.IsInfinity(v)) continue;
            // The sea map's value at the mouth, less 250 and floored at 0, becomes the head; an
            // infinite value leaves the mouth for the next try.
            seaHead[i] = Math.Max(0f, v - 250f);
            falling++;
        }

        var tould = Stopwatch.StartNew();
        // The water map needs the sea map and is timed for the summary; it only fills heads still
        // infinite after the ring and sea tests.
        var water = sea == null ? null : WaterReach.Build(f, sea);
        var tWaterMs = tould.ElapsedMilliseconds;
        var atWater = 0;
        if (water != null)
        {
            foreach (var i in open)
            {
                if (!float.IsInfinity(seaHead[i])) continue;
                var v = water.At(points[first[i]].X, points[first[i]].Z);
                if (float.IsInfinity(v)) continue;
                seaHead[i] = Math.Max(0f, v - 250f);
                atWater++;
            }

            // With a water map, each point's ByWater is that map's value there; without one, every
            // point gets infinity.
            Parallel.For(0, n, i => points[i].ByWater = water.At(points[i].X, points[i].Z));
        }
        else
            for (var i = 0; i < n; i++) points[i].ByWater = float.PositiveInfinity;

        var handOut = new List<(int point, float height, int toRiver)>[r];
        var found = new ConcurrentBag<(int river, int point, float height, int toRiver)>();
        // FindHandOut runs only for open mouths with a positive head, collecting candidates into a
        // concurrent bag.
        Parallel.ForEach(open.Where(i => seaHead[i] > 0), FindHandOut);
        // The bag's order varies between runs, so candidates are sorted by river, point and target
        // before being grouped, keeping the walk's results repeatable.
        foreach (var (river, point, height, toRiver) in found.OrderBy(h => h.river).ThenBy(h => h.point).ThenBy(h => h.toRiver))
        {
            handOut[river] ??= new List<(int, float, int)>();
            handOut[river].Add((point, height, toRiver));
        }

        var mouthHead = Enumerable.Repeat(float.PositiveInfinity, r).ToArray();
        var parent = Enumerable.Repeat(-1, r).ToArray();
        var handTo = Enumerable.Repeat(-1, r).ToArray();
        var done = new bool[r];
        // Seed only lowers a mouth head and pushes it again; Walk skips stale entries, so a river
        // can be pushed more than once and is settled once.
        var heap = new Heap();
        foreach (var i in open)
            Seed(i, seaHead[i], -1, -1);
        Walk();

        // Pass two: the mouths no walk reached start from zero.
        var tooke = (bool[])done.Clone();
        var restarted = 0;
        var held = 0;
        // Open mouths still unsettled restart from a head of 0 and a second walk spreads from
        // them.
        foreach (var i in open) if (!done[i]) { Seed(i, 0f, -1, -1); restarted++; }
        Walk();
        foreach (var i in open) if (parent[i] >= 0) held++;
        for (var i = 0; i < r; i++)
            if (!done[i]) mouthHead[i] = 0f;
        for (var i = 0; i < n; i++)
            points[i].Head = mouthHead[points[i].River] + points[i].Along;
        var widest = points.Max(p => p.HalfWidth);

        // 10: Lakes.
        long CellOf(float x, float z) => Key((int)Math.Floor(x / 16f), (int)Math.Floor(z / 16f));

        var links = new List<(int to, float head)>[n];
        // Each parallel call writes only links[i].
        Parallel.For(0, n, LinksAt);

        var lakeOf = Enumerable.Repeat(-1, n).ToArray();
        var parentOf = Enumerable.Range(0, n).ToArray();
        for (var i = 0; i < n; i++)
        {
            // A union-find over lake points: each one is joined to its downstream neighbour and to
            // any linked lake point on another river, so connected lake points end up under one
            // root.
            if (!Wadeable(i)) continue;
            var p = points[i];
            if (Wadeable(p.Next)) parentOf[Lake(i)] = Lake(p.Next);
            if (links[i] == null) continue;
            foreach (var (to, _) in links[i])
                if (Wadeable(to))
                    parentOf[Lake(i)] = Lake(to);
        }
        var roots = new Dictionary<int, int>();
        for (var i = 0; i < n; i++)
        {
            if (!Wadeable(i)) continue;
            var root = Lake(i);
            // Roots are renumbered 0, 1, 2… in order of their first member, giving lakeOf dense
            // lake ids; points off lakes keep -1.
            if (!roots.TryGetValue(root, out var id)) roots[root] = id = roots.Count;
            lakeOf[i] = id;
        }
        var lakes = roots.Count;
        var members = new List<int>[lakes];
        var lcx = new float[lakes];
        var lcz = new float[lakes];
        for (var i = 0; i < n; i++)
            if (lakeOf[i] >= 0)
            {
                (members[lakeOf[i]] ??= new List<int>()).Add(i);
                lcx[lakeOf[i]] += points[i].X;
                lcz[lakeOf[i]] += points[i].Z;
            }

        for (var l = 0; l < lakes; l++)
        {
            // Every lake id came from at least one member, so members[l] is non-empty and the
            // division gives the mean position.
            lcx[l] /= members[l].Count;
            lcz[l] /= members[l].Count;
        }

        var awash = new Dictionary<long, int>();
        var cells = 0;
        for (var l = 0; l < lakes; l++)
        {
            var gotten = new HashSet<long>();
            var queue = new List<(int cx, int cz)>();
            foreach (var i in members[l])
            {
                var start = points[i];
                // Each member allows cells whose centres lie within 1.1 × its half-width, at least
                // 16. Example: half-width 40 allows cells within 44 of it.
                var reach2 = Math.Max(1.1f * start.HalfWidth, 16f);
                var x0 = (int)Math.Floor((start.X - reach2) / 16f);
                var x1 = (int)Math.Floor((start.X + reach2) / 16f);
                var z0 = (int)Math.Floor((start.Z - reach2) / 16f);
                var z1 = (int)Math.Floor((start.Z + reach2) / 16f);
                for (var cx = x0; cx <= x1; cx++)
                    for (var cz = z0; cz <= z1; cz++)
                    {
                        var dx = (cx + 0.5f) * 16f - start.X;
                        var dz = (cz + 0.5f) * 16f - start.Z;
                        if (dx * dx + dz * dz <= reach2 * reach2)
                            gotten.Add(Key(cx, cz));
                    }

                queue.Add(((int)Math.Floor(start.X / 16f), (int)Math.Floor(start.Z / 16f)));
            }

            var stack = new Stack<(int cx, int cz)>(queue);
            while (stack.Count > 0)
            {
                var (cx, cz) = stack.Pop();
                var key = Key(cx, cz);
                // The fill moves over the eight neighbouring 16-unit cells but only into allowed,
                // wet cells no lake has taken yet, so an earlier lake keeps a cell two lakes could
                // both reach.
                if (!gotten.Contains(key) || awash.ContainsKey(key) || !Wet(cx, cz)) continue;
                awash[key] = l;
                cells++;
                for (var dz = -1; dz <= 1; dz++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        stack.Push((cx + dx, cz + dz));
                    }
            }
        }

        var holding = Enumerable.Repeat(-1, n).ToArray();
        var willHold = new List<int>[lakes];
        for (var l = 0; l < lakes; l++) willHold[l] = new List<int>();
        var riversIn = 0;
        var excluded = 0;
        var holds = new SortedSet<int>[lakes];
        var drains = new SortedSet<int>[lakes];
        for (var l = 0; l < lakes; l++)
        {
            holds[l] = new SortedSet<int>();
            drains[l] = new SortedSet<int>();
        }

        for (var i = 0; i < n; i++)
        {
            // Non-lake wet points standing in a lake cell are sorted next: a point whose
            // downstream neighbour is in that same lake is running in, every other one is held by
            // the lake.
            if (points[i].Dry || lakeOf[i] >= 0 || !awash.TryGetValue(CellOf(points[i].X, points[i].Z), out var l)) continue;
            var to = points[i].Next;
            if (to >= 0 && lakeOf[to] == l)
            {
                excluded++;
                holds[l].Add(points[i].River);
                continue;
            }

            holding[i] = l;
            riversIn++;
            drains[l].Add(points[i].River);
            willHold[l].Add(i);
        }

        // 11: Heads — the lowest level each point can drain to, through its channel, its links and its lake.
        var through = new float[n];
        var settled = new bool[n];
        var lowerer = new int[n];
        var queue2 = new Heap();
        for (var i = 0; i < n; i++)
        {
            // Rivers the first walk never reached get 100000 added, so any head reached through
            // them loses to one from a reached river; the offset is taken off again after the
            // solve.
            through[i] = points[i].Head + (tooke[points[i].River] ? 0f : 100000f);
            lowerer[i] = -1;
            queue2.Push(through[i], i);
        }

        while (queue2.Count > 0)
        {
            var i = queue2.Pop(out var shared);
            // Entries are skipped once their point is settled or when a lower head has since been
            // set.
            if (settled[i] || shared > through[i]) continue;
            settled[i] = true;
            var to = points[i].Next;
            var home = Riverside(i);
            // A path against the channel costs twice its length: the downstream neighbour draining
            // up through i gets i's head plus 2 × the distance between them.
            if (to >= 0) Knock(to, shared + 2 * (points[i].Along - points[to].Along), i);
            // The upstream neighbour draining down through i gets i's head plus the distance
            // between them.
            if (home >= 0) Knock(home, shared + points[home].Along - points[i].Along, i);
            if (links[i] != null)
                foreach (var (j, h) in links[i])
                    Knock(j, shared + h, i);
            // Points of a lake, and points held by one, share their head with every member of that
            // lake at the straight-line distance.
            var basin = lakeOf[i] >= 0 ? lakeOf[i] : holding[i];
            if (basin >= 0)
                foreach (var s in members[basin])
                    Knock(s, shared + Gap(i, s), i);
        }

        var back = new bool[n];
        var undone = 0;
        var turned = 0;
        for (var i = 0; i < n; i++)
        {
            // Seaward marks heads that never needed the 100000 offset; points still above it lose
            // the offset here.
            points[i].Seaward = through[i] < 100000f;
            points[i].Linked = links[i] != null;
            if (!points[i].Seaward) through[i] -= 100000f;
            // undone counts points whose solved head came out more than 1 below the head from
            // their own mouth.
            if (through[i] < points[i].Head - 1f) undone++;
        }
        for (var i = 0; i < n; i++)
        {
            var to = points[i].Next;
            var home = Riverside(i);
            // A point is turned when the head above it is more than 0.5 lower than the head below
            // it; the missing neighbour at either end stands in as the point itself. Its direction
            // is flipped.
            back[i] = (home >= 0 ? through[home] : through[i]) < (to >= 0 ? through[to] : through[i]) - 0.5f;
            points[i].Head = through[i];
            points[i].Turned = back[i];
            if (back[i])
            {
                points[i].DX = -points[i].DX;
                points[i].DZ = -points[i].DZ;
                turned++;
            }
        }

        // 12: Fed points — everything downhill of a river's source carries its water.
        var carries = new bool[n];
        for (var i = 0; i < n; i++)
        {
            if (Riverside(i) >= 0) continue;
            // From every source point (one with no upstream neighbour) the water is followed
            // Downhill, marking points as carrying it; the walk stops at a point already marked,
            // at the end of the way, or after n steps.
            for (int j = i, steps = 0; j >= 0 && !carries[j] && steps < n; j = Downhill(j), steps++)
                carries[j] = true;
        }

        var unfed = 0;
        for (var i = 0; i < n; i++)
        {
            points[i].Fed = carries[i];
            if (!carries[i] && !points[i].Dry) unfed++;
        }

        // Drift along each unfed stretch, growing with distance from its crest and from its still points.
        for (var i = 0; i < r; i++)
        {
            var start = first[i];
            var end = first[i] + count[i];
            while (start < end)
            {
                if (points[start].Fed) { start++; continue; }
                var stop = start;
                var crest = start;
                // A stretch is a run of consecutive unfed points on one river, each linked to the
                // one before by Next; crest is its point of highest head.
                for (; stop < end && !points[stop].Fed && (stop == start || points[stop].Next == stop - 1); stop++)
                    if (points[stop].Head > points[crest].Head) crest = stop;
                for (var k = start; k < stop; k++)
                    points[k].Drift = Still(k) ? 0f : Mathf.Clamp01(Math.Abs(points[k].Along - points[crest].Along) / 40f);
                // A forward and a backward sweep also limit each point's drift by its distance
                // from the nearest still point on either side.
                for (var sweep = 0; sweep < 2; sweep++)
                {
                    var anchor = float.NaN;
                    var k = sweep == 0 ? start : stop - 1;
                    while (sweep == 0 ? k < stop : k >= start)
                    {
                        if (Still(k)) anchor = points[k].Along;
                        else if (!float.IsNaN(anchor))
                            points[k].Drift = Math.Min(points[k].Drift, Mathf.Clamp01(Math.Abs(points[k].Along - anchor) / 40f));
                        k += sweep == 0 ? 1 : -1;
                    }
                }
                start = stop;
            }
        }

        // 13: Splits — each unfed stretch's share of the water, from the cost of its own way down
        // against the way the water it branches from takes.
        var splits = 0;
        var divided = 0;
        var noWayIn = 0;
        var rejoin = 0;
        var apart = 0;
        var drifting = 0;
        var shares = new List<(float share, int length)>();
        var onPath = new Dictionary<int, int>();
        var path = new List<int>();
        for (var i = 0; i < r; i++)
        {
            var start = first[i];
            var end = first[i] + count[i];
            while (start < end)
            {
                if (points[start].Fed) { start++; continue; }
                var stop = start;
                var crest = start;
                for (; stop < end && !points[stop].Fed && (stop == start || points[stop].Next == stop - 1); stop++)
                    if (points[stop].Head > points[crest].Head) crest = stop;
                var low = start;
                var high = stop - 1;
                var length = stop - start;
                // A stretch has a divide when its crest sits more than 40 from both ends.
                var divide = points[crest].Along - points[start].Along > 40f && points[high].Along - points[crest].Along > 40f;
                byte kind;
                // Without a divide, water enters at the end farther from the crest: reversed means
                // the crest lies nearer the upper end, so the entry is above the stretch instead
                // of below it.
                var reversed = !divide && crest - start > high - crest;
                var head = reversed ? high : low;
                var tail = reversed ? low : high;
                // The entry is the point the water comes from: the upstream neighbour of the top
                // end when reversed, otherwise the point below the bottom end.
                var entry = reversed ? Riverside(high) : points[low].Next;
                float share;
                if (divide)
                {
                    kind = 1;
                    divided++;
                }
                else if (entry < 0 || points[entry].Dry)
                {
                    kind = 2;
                    noWayIn++;
                }
                else
                {
                    onPath.Clear();
                    path.Clear();
                    // path records the way the water at the entry takes on its own, with each
                    // point's position in it; onPath stops the walk at a loop.
                    for (int j = entry, steps = 0; j >= 0 && steps < n && !onPath.ContainsKey(j); steps++, j = Downhill(j))
                    {
                        onPath[j] = path.Count;
                        path.Add(j);
                    }

                    // own sums the cost of entering the stretch, running along it and then
                    // following Downhill from its far end until it meets the entry's path or runs
                    // out.
                    var own = Cost(entry, head);
                    var step = reversed ? -1 : 1;
                    var m = head;
                    while (m != tail)
                    {
                        own += Cost(m, m + step);
                        m += step;
                    }

                    var meet = -1;
                    var last = tail;
                    var visited = new HashSet<int>();
                    for (int j = Downhill(tail), steps = 0; j >= 0 && steps < n && visited.Add(j); steps++, j = Downhill(j))
                    {
                        own += Cost(last, j);
                        last = j;
                        // Meeting the path at position 0 would be the entry itself and does not
                        // count as a rejoin.
                        if (onPath.ContainsKey(j) && onPath[j] > 0)
                        {
                            meet = onPath[j];
                            break;
                        }
                    }

                    var other = 0d;
                    var upTo = meet >= 0 ? meet : path.Count - 1;
                    for (var q = 1; q <= upTo; q++)
                        other += Cost(path[q - 1], path[q]);
                    // The share is a split of 1/√cost between the two ways, like parallel
                    // conductances. Example: own 4 and other 1 give 0.5 / (0.5 + 1) = 1/3.
                    var ratio = own > 0d && other > 0d
                        ? (float)(1d / Math.Sqrt(own) / (1d / Math.Sqrt(own) + 1d / Math.Sqrt(other)))
                        : other > 0d ? 1f : 0f;
                    // Kind 1 is a divide, 2 no way in, and 3 upward holds the share rounded onto
                    // NearReach steps.
                    kind = (byte)(3 + Mathf.RoundToInt(Mathf.Clamp01(ratio) * NearReach));
                    splits++;
                    if (meet >= 0) rejoin++;
                    else if (points[last].Seaward && points[path[path.Count - 1]].Seaward) apart++;
                    shares.Add((ratio, length));
                }

                // When Splits.Value is off, or for kinds 1 and 2, the drift share is 0.3;
                // otherwise it comes back from the kind, clamped to 0.15–1.
                share = Splits.Value && kind >= 3 ? Mathf.Clamp((kind - 3) / NearReach, 0.15f, 1f) : 0.3f;
                // Divided stretches whose crest has drained land get a higher drift share of 0.6.
                if (Splits.Value && kind == 1 && points[crest].Drained > 0f)
                {
                    share = 0.6f;
                    drifting++;
                }

                for (var k = start; k < stop; k++)
                {
                    points[k].Split = kind;
                    points[k].DriftShare = share;
                }
                start = stop;
            }
        }

        // 14: Rise above the sea, integrated up each way down from where it is already known.
        var loopsBack = 0;
        // state is 0 for unseen, 1 while on the walk stack, 2 once the rise is set; order lists
        // points in the order they were set, so every point follows the one below it.
        var state = new byte[n];
        var walkStack = new Stack<int>();
        var below = new int[n];
        var order = new int[n];
        var placed = 0;
        for (var i = 0; i < n; i++)
        {
            if (state[i] == 2) continue;
            walkStack.Push(i);
            while (walkStack.Count > 0)
            {
                var k = walkStack.Peek();
                var down = Downhill(k);
                if (state[k] == 0)
                {
                    state[k] = 1;
                    if (down >= 0 && state[down] == 0)
                    {
                        walkStack.Push(down);
                        continue;
                    }
                }

                walkStack.Pop();
                var rise = 0d;
                // The rise builds only on a point already set below; a point whose downhill is
                // still on the stack closes a loop, is counted in loopsBack, and stays at 0 with
                // below -1.
                var settledBelow = down >= 0 && state[down] == 2;
                if (settledBelow)
                {
                    var step = Math.Sqrt((points[k].X - points[down].X) * (points[k].X - points[down].X) + (points[k].Z - points[down].Z) * (points[k].Z - points[down].Z));
                    var baseRise = (double)points[down].Rise;
                    rise = baseRise;
                    // The slope at k depends on k's own rise, so the trapezoid step is repeated
                    // three times from the rise below, each time using the latest estimate.
                    for (var t = 0; t < 3; t++)
                        rise = baseRise + 0.5 * (Slope(down, baseRise) + Slope(k, rise)) * step;
                }
                else if (down >= 0) loopsBack++;

                points[k].Rise = (float)rise;
                state[k] = 2;
                below[k] = settledBelow ? down : -1;
                order[placed++] = k;
            }
        }
        // Below and Order let later code rebuild rises in the same downstream-first sequence.
        f.Below = below;
        f.Order = order;

        // Rise at each river's top point, for the status line; dry tops are left out.
        var tops = Enumerable.Range(0, r).Where(IsTop).Select(TopPoint).Where(p => !p.Dry).Select(p => p.Rise).OrderBy(v => v).ToArray();
        if (tops.Length != 0)
            Status.Write($"rise: river tops stand median {tops[tops.Length / 2]:0.00} m above the sea, p90 {tops[tops.Length * 9 / 10]:0.00}, highest {tops[tops.Length - 1]:0.00}; {loopsBack} ways down that loop back");
        if (shares.Count > 0)
        {
            // Each split's share is repeated once per point of its stretch, so the percentiles
            // weigh long stretches more.
            var byPoint = shares.SelectMany(t => Enumerable.Repeat(t.share, t.length)).OrderBy(v => v).ToArray();
            Status.Write($"splits: {splits} stretches without a source's water running through " +
                         $"(their share of the water by points: p10 {byPoint[byPoint.Length / 10]:0.00}, median {byPoint[byPoint.Length / 2]:0.00}, p90 {byPoint[byPoint.Length * 9 / 10]:0.00}; " +
                         $"{rejoin} rejoin the walk's way, {apart} reach the sea apart), {divided} with a divide inside ({drifting} of them on Riverheim's rivers, drifting faster), {noWayIn} with no way in");
        }

        var drainAway = 0;
        var carryingLake = 0;
        var lakePoints = 0;
        var lakeCells = new int[lakes];
        foreach (var l in awash.Values) lakeCells[l]++;
        var lakeLines = new List<(int cells, string text)>();
        for (var l = 0; l < lakes; l++)
        {
            // A lake drains at the lowest-head point among its members and the points it holds.
            var outlet = members[l].Concat(willHold[l]).OrderBy(DrainKey).First();
            var across = new SortedSet<int>(members[l].Select(RiverOf));
            // away is set when the outlet's river has no point across the lake.
            var away = !across.Contains(points[outlet].River);
            if (away) drainAway++;
            var carrying = members[l].Count(CarriesWater);
            carryingLake += carrying;
            lakePoints += members[l].Count;
            var cellCount = lakeCells[l];
            lakeLines.Add((cellCount,
                FormattableString.Invariant($"lake at ({lcx[l]:0}, {lcz[l]:0}): {cellCount * 16f * 16f / 10000f:0.0} ha, {members[l].Count} points across ({carrying} carrying water), ") +
                "lines across it " + Rivers(across) + ", running in " + Rivers(holds[l]) + ", touching " + Rivers(drains[l]) + ", " +
                FormattableString.Invariant($"drains to river {points[outlet].River}{(away ? " (another river's water)" : " (its own line)")}")));
        }

        Status.Write($"lakes in the head solve: {lakes} lakes ({cells} cells of 16 m), {riversIn} river points touching them, {excluded} running in; {drainAway} drain into another river's water; " +
                     $"{carryingLake} of {lakePoints} lake points carry a source's water; the biggest: " +
                     string.Join("; ", lakeLines.OrderByDescending(l => l.cells).Take(4).Select(l => l.text)));

        var shadow = new bool[n];
        Parallel.For(0, n, ShadowAt);
        for (var i = 0; i < n; i++) points[i].Shadowed = shadow[i];

        var live = wet.Where(Flowing).ToArray();
        var speeds = "m/s by half-width: under 5 m " + SpeedBand(0f, 5f) + ", 5-15 m " + SpeedBand(5f, 15f) + ", 15-40 m " + SpeedBand(15f, 40f) + ", 40 m and up " + SpeedBand(40f, float.MaxValue) + "; " +
                     $"narrows {live.Count(Narrow) * 100 / Math.Max(1, live.Length)}%, broads {live.Count(Broad) * 100 / Math.Max(1, live.Length)}%, " +
                     $"at the 2x cap {live.Count(AtCap) * 100 / Math.Max(1, live.Length)}%; " +
                     $"{Percent(points.Count(p => p.Lake))}% of points across lakes, {Percent(points.Count(p => p.Shadowed))}% in water another river holds, {Percent(dry)}% on dry ground";
        var heads = $"{atSea} mouths on open sea, {falling} down wide water, {held} handed on through a lake, {restarted} with no way out" +
                    (loops > 0 ? $", {loops} join loops broken" : "") +
                    $"; {Percent(undone)}% of points lower by other water, {Percent(turned)}% turned round, {Percent(unfed)}% carrying no source's water, {lakes} lakes in the solve ({drainAway} draining into another river's water, {carryingLake} of {lakePoints} lake points carrying water), {atWater} mouths through narrow water (water map {tWaterMs} ms), {Percent(points.Count(p => p.Seaward))}% reach the sea";

        // 15: Phase along each river and its curvature.
        for (var i = 0; i < r; i++)
        {
            var phase = 0f;
            for (var k = first[i]; k < first[i] + count[i]; k++)
            {
                if (k > first[i])
                    phase += (points[k].Along - points[k - 1].Along) / (12f * Math.Max(2f, 0.5f * (points[k].Scale + points[k - 1].Scale)));
                points[k].Phase = phase;
                var lo = Math.Max(first[i], k - 5);
                var hi = Math.Min(first[i] + count[i] - 1, k + 5);
                // Curvature needs a window of at least five points; points with a smaller window
                // keep their Curve.
                if (hi - lo < 4) continue;
                // Bend is the signed angle from the upper to the lower end's heading, in radians,
                // over the distance between them.
                var bend = Vector2.SignedAngle(Heading(hi), Heading(lo)) * Mathf.Deg2Rad;
                var span = Math.Abs(points[hi].Along - points[lo].Along);
                // On a turned point the curve's sign is flipped, matching the flipped direction.
                points[k].Curve = (span > 1f ? bend / span : 0f) * (back[k] ? -1f : 1f);
            }
        }

        // 16: Eddy seams where side rivers join.
        var seams = new List<Seam>[r];
        for (var i = 0; i < r; i++)
        {
            // A seam is added to the trunk for each joined river of four or more points, at the
            // join point's head.
            if (joins[i] < 0 || count[i] < 4) continue;
            var mouthAt = points[joins[i]];
            var side = points[first[i] + Math.Min(3, count[i] - 1)];
            // The sign of the cross product of the trunk's direction with the offset to the side
            // river's fourth point (or its last, if shorter) picks which bank the seam sits on.
            var cross = (side.X - mouthAt.X) * -mouthAt.DZ + (side.Z - mouthAt.Z) * mouthAt.DX;
            var scaleIn = points[first[i]].Scale;
            (seams[mouthAt.River] ??= new List<Seam>()).Add(new Seam
            {
                Head = mouthAt.Head,
                Offset = Math.Sign(cross) * LeeShoalShare * mouthAt.Scale,
                Length = Mathf.Clamp(24f * scaleIn, 60f, 320f),
                Shear = 0.5f * Math.Max(mouthAt.Speed, points[first[i]].Speed),
                Speed = mouthAt.Speed,
            });
        }

        // 17: Jets where rivers run out into open water.
        var jets = new List<Jet>();
        var jetGrid = new Dictionary<long, List<int>>();
        for (var i = 0; i < r; i++)
        {
            // Jets come only from rivers with no join and at least three points.
            if (joins[i] >= 0 || count[i] < 3) continue;
            var end = first[i] + count[i];
            var mouth = -1;
            // The mouth is the first of the first three points that is neither dry nor shadowed;
            // turned mouths get no jet.
            for (var k = first[i]; k < Math.Min(end, first[i] + 3) && mouth < 0; k++)
                if (!points[k].Dry && !points[k].Shadowed) mouth = k;
            if (mouth < 0 || back[mouth]) continue;
            var sx = 0f;
            var sz = 0f;
            var jetSpeeds = new List<float>();
            // The jet's direction is the summed heading of up to four points from the mouth, and
            // its speed the upper median over up to seven of them, leaving out dry and lake
            // points.
            for (var k = mouth; k < Math.Min(end, mouth + 7); k++)
            {
                if (k < mouth + 4)
                {
                    sx += points[k].DX;
                    sz += points[k].DZ;
                }
                if (!points[k].Dry && !points[k].Lake) jetSpeeds.Add(points[k].Speed);
            }

            // Headings that cancel out leave no clear direction and no jet.
            var length = Mathf.Sqrt(sx * sx + sz * sz);
            if (length < 0.1f) continue;
            jetSpeeds.Sort();
            // Half-width comes from the scale two points in, clamped to 2–60; Reach is 40 times
            // that, clamped to 60–500. Example: scale 5 gives half 5 and reach 200.
            var half = Mathf.Clamp(points[Math.Min(mouth + 2, end - 1)].Scale, 2f, 60f);
            var jet = new Jet
            {
                X = points[mouth].X, Z = points[mouth].Z,
                DX = sx / length, DZ = sz / length,
                Half = half,
                Reach = Mathf.Clamp(40f * half, 60f, 500f),
                Speed = jetSpeeds.Count > 0 ? jetSpeeds[jetSpeeds.Count / 2] : points[mouth].Speed,
            };
            var index = jets.Count;
            jets.Add(jet);
            var touched = new HashSet<long>();
            // The jet is rasterised into the 64-unit grid as a widening band, sampled every 16
            // along and across. Example: 100 ahead with half 5 spans 3 × (5 + 20) + 16 = 91 to
            // each side.
            for (var ahead = -jet.Half; ahead <= jet.Reach + 16f; ahead += 16f)
            {
                var wide = 3f * (jet.Half + 0.2f * Math.Max(0f, ahead)) + 16f;
                for (var across = -wide; across <= wide; across += 16f)
                    touched.Add(Key((int)Math.Floor((jet.X + jet.DX * ahead - jet.DZ * across) / 64f), (int)Math.Floor((jet.Z + jet.DZ * ahead + jet.DX * across) / 64f)));
            }

            foreach (var key in touched)
            {
                if (!jetGrid.TryGetValue(key, out var list))
                    jetGrid[key] = list = new List<int>();
                list.Add(index);
            }
        }

        // 18: Snowmelt — rivers whose top lies in the mountains, handed on in part to their parents.
        var melt = new float[r];
        var world = f.World;
        for (var i = 0; i < r; i++)
        {
            if (count[i] == 0 || world == null) continue;
            var top = points[first[i] + count[i] - 1];
            // Looks upstream beyond the top, against its heading, in steps of 150 up to
            // HandOffReach, and stops at the first mountain sample.
            for (var dist = 0f; dist <= HandOffReach && melt[i] == 0f; dist += 150f)
            {
                var x = top.X - top.DX * dist;
                var z = top.Z - top.DZ * dist;
                var biome = world.GetBiome(x, z, 0.02f, false);
                if (biome == Heightmap.Biome.Mountain || biome == (Heightmap.Biome)CoreCells)
                    melt[i] = 1f;
            }
        }

        // Six sweeps pass half of each river's melt to the river it got its head from, keeping the
        // larger value, so a snow-fed river gives its parent 0.5 and the next one up 0.25.
        for (var sweep = 0; sweep < 6; sweep++)
            for (var i = 0; i < r; i++)
                if (parent[i] >= 0 && melt[i] > 0f)
                    melt[parent[i]] = Math.Max(melt[parent[i]], 0.5f * melt[i]);
        var snowFed = melt.Count(m => m >= 1f);

        var flows = points.Where(p => !p.Dry && !p.Lake && p.Flow > 0f).Select(p => p.Flow).OrderBy(v => v).ToArray();
        if (flows.Length != 0)
        {
            // FlowCreek is the 10th-percentile flow of wet, non-lake points (at least 0.001) and
            // FlowGreat the 99th (at least twice FlowCreek).
            f.FlowCreek = Math.Max(flows[flows.Length / 10], 0.001f);
            f.FlowGreat = Math.Max(flows[flows.Length * 99 / 100], f.FlowCreek * 2f);
        }

        f.Points = points;
        f.Grid = grid;
        f.Joins = joins;
        f.Parent = parent;
        f.HandTo = handTo;
        f.First = first;
        f.Count = count;
        f.Seams = seams.Select(l => l?.ToArray()).ToArray();

        // 3: The cross-section at a point, walked across the channel every SectionStep metres:
        // the wet run holding the line (or the nearest one to it) gives the half-width, the mean
        // depth and the area; a point with no water near its line is dry.
        void AreaAt(int k)
        {
            var pt = points[k];
            var along = new Vector2(pt.DX, pt.DZ);
            // A zero heading falls back to the x axis so the section still has a direction.
            if (along.sqrMagnitude < 1e-6f) along = Vector2.right;
            along.Normalize();
            // ax, az is the heading turned by 90 degrees, so s measures distance across the
            // channel and DepthAcross gives water depth there.
            var ax = -along.y;
            var az = along.x;
            float DepthAcross(float s) => ocean - f.Ground(pt.X + ax * s, pt.Z + az * s);
            // The wet sample nearest the line, looked for out to the designed width (at least 8 m).
            var look = Math.Min(SectionReach, Math.Max(8f, pt.Designed));
            var centre = float.NaN;
            // Offsets are tried outward in SectionStep increments, +s before -s, so the nearest
            // wet sample wins and ties go to the positive side.
            for (var s = 0f; s <= look && float.IsNaN(centre); s += SectionStep)
            {
                if (DepthAcross(s) > 0.05f) centre = s;
                else if (s > 0f && DepthAcross(-s) > 0.05f) centre = -s;
            }
            if (float.IsNaN(centre))
            {
                points[k].Dry = true;
                return;
            }
            var lo = centre;
            var hi = centre;
            var sum = DepthAcross(centre);
            // The wet run is grown one step at a time to each side while samples stay wetter than
            // 0.05 and within SectionReach.
            while (lo - SectionStep >= -SectionReach && DepthAcross(lo - SectionStep) > 0.05f) { lo -= SectionStep; sum += DepthAcross(lo); }
            while (hi + SectionStep <= SectionReach && DepthAcross(hi + SectionStep) > 0.05f) { hi += SectionStep; sum += DepthAcross(hi); }
            // Each sample stands for one step of width. Example: depths 1, 2 and 1 give width 3
            // steps, area 4 steps and mean depth 4/3.
            var width = hi - lo + SectionStep;
            points[k].HalfWidth = 0.5f * width;
            points[k].MeanDepth = sum * SectionStep / width;
            area[k] = sum * SectionStep;
        }

        // 5: A river's size (the mean log-area of its wet points, all along it) and each point's
        // reach (the mean log-area within NearReach along the river either way), and its scale:
        // the half-width smoothed over five points each way.
        void SizeAndReach(int i)
        {
            var from = first[i];
            var to = from + count[i];
            double all2 = 0;
            var wetCount = 0;
            for (var k = from; k < to; k++)
                if (!points[k].Dry) { all2 += logArea[k]; wetCount++; }
            var river = wetCount > 0 ? (float)(all2 / wetCount) : 0f;
            // A window sliding along the river keeps the sum of its wet points' log-areas.
            int a = from, b = from, inWindow = 0;
            double inSum = 0;
            for (var k = from; k < to; k++)
            {
                size[k] = river;
                // Along grows with the index, so the window's two ends only move forward and each
                // point enters and leaves it once.
                while (b < to && points[b].Along - points[k].Along <= NearReach)
                {
                    if (!points[b].Dry) { inSum += logArea[b]; inWindow++; }
                    b++;
                }
                while (a < b && points[k].Along - points[a].Along > NearReach)
                {
                    if (!points[a].Dry) { inSum -= logArea[a]; inWindow--; }
                    a++;
                }
                // With no wet point in the window, the river's size stands in for the reach.
                reach[k] = inWindow > 0 ? (float)(inSum / inWindow) : river;
                var half = 0f;
                var halves = 0;
                for (var q = Math.Max(from, k - 5); q <= Math.Min(to - 1, k + 5); q++)
                    if (!points[q].Dry) { half += points[q].HalfWidth; halves++; }
                // Scale is the mean half-width of wet points within five places either way, at
                // least 1.
                points[k].Scale = Math.Max(1f, halves > 0 ? half / halves : points[k].HalfWidth);
            }
        }

        bool IsWet(int k) => !points[k].Dry;

        float SizeOf(int k) => size[k];

        // The mean of values over the wet points within w places either way on river i.
        float Smoothed(float[] values, int i, int k, int w)
        {
            var lo = Math.Max(first[i], k - w);
            var hi = Math.Min(first[i] + count[i] - 1, k + w);
            var sum = 0f;
            var taken = 0;
            for (var q = lo; q <= hi; q++)
                if (!points[q].Dry) { sum += values[q]; taken++; }
            return taken > 0 ? sum / taken : values[k];
        }

        // The cross-section's area, which turns a speed into a flow.
        float LeeContours(int k) => area[k];

        // An open mouth: a river with points and no join.
        bool IsMouth(int i) => count[i] > 0 && joins[i] < 0;

        float MouthFlow(int i) => points[first[i]].Flow;

        // The other rivers a mouth reaches over water within HandOffReach, by their nearest
        // point and the way there.
        void FindHandOut(int i)
        {
            if (count[i] == 0) return;
            foreach (var other in HandOffs(f, points, grid, i, first[i]))
            {
                var (full, at) = other.Value;
                if (points[at].Dry) continue;
                // The stored height is the value returned for that point less its distance up its
                // own river; Walk adds that distance back.
                found.Add((i, at, full - points[at].Along, other.Key));
            }
        }

        // A river's mouth head, if lower than what it has: where it comes from (the river it is
        // handed to or joins, and the point there) and queued for the walk.
        void Seed(int i, float head, int from, int via)
        {
            // A head only replaces a strictly lower one; the negated test also turns away NaN.
            if (!(head < mouthHead[i])) return;
            mouthHead[i] = head;
            parent[i] = from;
            handTo[i] = via;
            heap.Push(head, i);
        }

        // Lowest mouth heads first: a river settled passes its head on to the rivers joining it
        // and to the mouths handed out to it.
        void Walk()
        {
            while (heap.Count > 0)
            {
                var at = heap.Pop(out var head);
                if (done[at] || head > mouthHead[at]) continue;
                done[at] = true;
                if (children[at] != null)
                    foreach (var side in children[at])
                        if (count[side] > 0) Seed(side, head + points[joins[side]].Along, at, joins[side]);
                // Every pop scans every river's hand-out list for mouths handed to the river just
                // settled.
                for (var o = 0; o < r; o++)
                    if (handOut[o] != null && !done[o])
                        foreach (var (to, height, toRiver) in handOut[o])
                            if (toRiver == at) Seed(o, head + points[to].Along + height, at, to);
            }
        }

        // Links to other rivers' points within JoinDistance over water, nearest per river.
        void LinksAt(int i)
        {
            var pt = points[i];
            if (pt.Dry) return;
            Dictionary<int, (int to, float head)> best = null;
            var gx0 = (int)Math.Floor((pt.X - JoinDistance) / 64f);
            var gx1 = (int)Math.Floor((pt.X + JoinDistance) / 64f);
            var gz0 = (int)Math.Floor((pt.Z - JoinDistance) / 64f);
            var gz1 = (int)Math.Floor((pt.Z + JoinDistance) / 64f);
            for (var gx = gx0; gx <= gx1; gx++)
                for (var gz = gz0; gz <= gz1; gz++)
                {
                    if (!grid.TryGetValue(Key(gx, gz), out var ids)) continue;
                    foreach (var j in ids)
                    {
                        var o = points[j];
                        if (o.River == pt.River || o.Dry) continue;
                        var d = Mathf.Sqrt((o.X - pt.X) * (o.X - pt.X) + (o.Z - pt.Z) * (o.Z - pt.Z));
                        // For each other river only the nearest point is kept, and WetBetween is
                        // checked only for candidates nearer than the current one.
                        if (d > JoinDistance || best != null && best.TryGetValue(o.River, out var had) && had.head <= d) continue;
                        if (!WetBetween(f, pt.X, pt.Z, o.X, o.Z)) continue;
                        (best ??= new Dictionary<int, (int, float)>())[o.River] = (j, d);
                    }
                }
            // Links are ordered by river index so the union-find and the head solve run the same
            // way each time.
            if (best != null) links[i] = best.OrderBy(b => b.Key).Select(b => b.Value).ToList();
        }

        bool Wadeable(int i) => i >= 0 && points[i].Lake && !points[i].Dry;

        // The lake a point belongs to: the root of its set, halving the path on the way.
        int Lake(int i)
        {
            // Each step points a node at its grandparent, which shortens later lookups.
            while (parentOf[i] != i)
            {
                parentOf[i] = parentOf[parentOf[i]];
                i = parentOf[i];
            }
            return i;
        }

        // A 16-unit cell is wet when the ground at its centre is more than 0.05 below the ocean
        // level.
        bool Wet(int cx, int cz) => f.Ground((cx + 0.5f) * 16f, (cz + 0.5f) * 16f) < ocean - 0.05f;

        // The point just upstream on the same river, or -1 at its source.
        int Riverside(int i) => i + 1 < n && points[i + 1].Next == i ? i + 1 : -1;

        void Knock(int to, float head, int from)
        {
            // Relaxes a neighbour's head only when strictly lower, records which point lowered it,
            // and queues it again.
            if (!(head < through[to])) return;
            through[to] = head;
            lowerer[to] = from;
            queue2.Push(head, to);
        }

        float Gap(int i, int s) => Mathf.Sqrt((points[i].X - points[s].X) * (points[i].X - points[s].X) + (points[i].Z - points[s].Z) * (points[i].Z - points[s].Z));

        // Where a point's water goes: through the point that lowered its head, else on down its
        // own way (up the river where it is turned), and past a mouth into the river it joins.
        int Downhill(int j)
        {
            // A head lowered through another point sends the water that way first; this is what
            // lets Downhill cross links and lakes.
            if (lowerer[j] >= 0) return lowerer[j];
            if (back[j]) return Riverside(j);
            return points[j].Next >= 0 ? points[j].Next : joins[points[j].River];
        }

        bool Still(int k) => points[k].Dry || points[k].Lake;

        // How hard the water finds the way between two points: length over the square of the
        // section's area and the depth's 4/3 power (Manning), so a broad deep way costs little.
        double Cost(int a, int b)
        {
            if (a < 0 || b < 0 || a == b) return 0d;
            var pa = points[a];
            var pb = points[b];
            var length = Math.Sqrt((pa.X - pb.X) * (pa.X - pb.X) + (pa.Z - pb.Z) * (pa.Z - pb.Z));
            var depth = Math.Max(0.1, 0.5 * (pa.MeanDepth + pb.MeanDepth));
            var section = Math.Max(0.5, pa.HalfWidth + pb.HalfWidth) * depth;
            // Example: 10 between points with half-widths 5 and 5 and depth 1 gives section 10 and
            // cost 10 / 100 = 0.1.
            return length / (section * section * Math.Pow(depth, 4d / 3d));
        }

        // The water surface's slope at a point standing rise above the sea (Manning, n 0.035):
        // deeper water runs the same speed down a gentler slope. Lakes and dry points are level.
        double Slope(int k, double rise)
        {
            var pt = points[k];
            if (pt.Dry || pt.Lake) return 0d;
            // Depth is the water surface at this rise over the ground, held to 0.3–20.
            var deep = Math.Min(Math.Max(ocean + rise - f.Ground(pt.X, pt.Z), 0.3), 20d);
            var v = pt.Speed * Speed.Value * 0.035;
            // Example: speed 1 with Speed.Value 1 gives 0.035; at depth 1 the slope is 0.001225,
            // capped at 0.05.
            return Math.Min(v * v / Math.Pow(deep, 4d / 3d), 0.05);
        }

        bool IsTop(int i) => count[i] > 0;

        Point TopPoint(int i) => points[first[i] + count[i] - 1];

        float DrainKey(int k) => points[k].Head;

        int RiverOf(int k) => points[k].River;

        bool CarriesWater(int k) => points[k].Fed;

        // In water another river holds: a point touching a lake it doesn't run through, or one
        // inside a wider river's width.
        void ShadowAt(int i)
        {
            var pt = points[i];
            if (pt.Dry) return;
            // A point held by a lake counts as shadowed without the grid search.
            if (holding[i] >= 0) { shadow[i] = true; return; }
            var gx0 = (int)Math.Floor(pt.X / 64f);
            var gz0 = (int)Math.Floor(pt.Z / 64f);
            for (var gx = gx0 - 1; gx <= gx0 + 1; gx++)
                for (var gz = gz0 - 1; gz <= gz0 + 1; gz++)
                {
                    if (!grid.TryGetValue(Key(gx, gz), out var ids)) continue;
                    foreach (var j in ids)
                    {
                        var o = points[j];
                        // Only a wider point of another river can shadow, and only when this point
                        // lies inside its half-width.
                        if (o.River == pt.River || o.Dry || o.HalfWidth <= pt.HalfWidth) continue;
                        if ((o.X - pt.X) * (o.X - pt.X) + (o.Z - pt.Z) * (o.Z - pt.Z) < o.HalfWidth * o.HalfWidth)
                        {
                            shadow[i] = true;
                            return;
                        }
                    }
                }
        }

        // Flowing points are off lakes, not shadowed, and faster than 0.05; the speed and cap
        // percentages count only them.
        bool Flowing(int k) => !points[k].Lake && !points[k].Shadowed && points[k].Speed > 0.05f;

        // The median speed of the flowing points of a half-width band, or "-".
        string SpeedBand(float lo, float hi)
        {
            // Speeds are scaled by Speed.Value before the upper median is taken, and printed with
            // the invariant culture.
            var band = live.Where(k => points[k].HalfWidth >= lo && points[k].HalfWidth < hi).Select(k => points[k].Speed * Speed.Value).OrderBy(v => v).ToArray();
            return band.Length == 0 ? "-" : FormattableString.Invariant($"{band[band.Length / 2]:0.00}");
        }

        bool Narrow(int k) => squeezes[k] > 1.2f;

        bool Broad(int k) => squeezes[k] < 0.8f;

        // The 1.999 factor lets speeds sitting on the clamp of 2 count despite float rounding.
        bool AtCap(int k) => points[k].Speed >= 1.999f * rivers[points[k].River].SpeedScale;

        // Integer percent of all points, guarded against n of 0.
        int Percent(int part) => part * 100 / Math.Max(1, n);

        // A point's heading as its river runs, before turning.
        Vector2 Heading(int k) => new Vector2(points[k].DX, points[k].DZ) * (back[k] ? -1f : 1f);


        string Rivers(SortedSet<int> set)
        {
            if (set.Count == 0) return "none";
            // At most six rivers are named, then a count of the rest.
            return string.Join(", ", set.Take(6)) + (set.Count > 6 ? $" and {set.Count - 6} more" : "");
        }

        // Local function declarations are not steps in the run, so these last assignments still
        // happen after step 18.
        f.Jets = jets.ToArray();
        f.JetGrid = jetGrid;
        f.Melt = melt;
        // The summary gives the river and point counts, the widest river and the heads and speeds
        // reports.
        return $"{r} rivers ({done_} joining another, {snowFed} fed by mountain snow), {n} points, widest {2f * widestHalf:0} m; heads: {heads}; {speeds}";
    }
}
