/*
 * Keeps the server's record of dams and their footprints in step with the world. A dam whose pond
 * another dam's pool has taken in is removed. Door changes are confirmed over two looks before
 * they reach gates. Ponds are settled to the clock before any setting changes. Footprint builds
 * are started, or an earlier build is reused when its spec still matches. Footprint lays out a 4 m
 * grid of route, floor and other water, walks the river below the dam from its outlet, and hands
 * each cell to this pond or to other water. Walk, Claim and Route work on that grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // A dam whose pond has become another dam's pool: it is dropped from the records, and anything drawing on it is ended.
        private static void TookIn(Site from, Dams.Dam d, double clock)
        {
            // The dam is read off the site before the site is dropped, because its key and id are
            // still needed for the gone note and for the sites that draw on it.
            Dams.Dam o = from.Dam;
            from.Into = null;
            sites.Remove(from);
            Dams.Records.Remove(o);
            // Invariant formatting keeps the dam id in the note free of the local culture's number
            // format.
            Dams.GoneAs[o.Key] = FormattableString.Invariant($"gone: its pond is dam {d.Id}'s pool now (its breach drowned under that pool, none of its own wall standing)");
            if (!testing)
                Status.Write(FormattableString.Invariant($"dams: {o.Id} gone: its pond is dam {d.Id}'s pool now, worked out through its breach with both waters ({LevelNow(d, clock):0.00})"));
            // Anything pouring into its pool is pouring into a body that no longer exists separately.
            foreach (Site s in sites)
                if (s.Moving != null && s.Moving.Source.Equals(o.Key))
                    Ended(s, clock, "the dam above gone");
        }

        // What both ponds hold together above what the pool holds at its curve's H0.
        internal static float BothWaters(Storage pool, Dams.Dam below, Dams.Dam above, double clock)
        {
            // Each pond counts only what it stores above its own pool's volume at this height,
            // floored at zero. With stores of 1200 and 800 and volumes at H0 of 1000 and 900, the
            // result is 200 + 0 = 200, not 100.
            float h = pool.Curve.H0;
            float w = 0f;
            foreach (Dams.Dam e in new[] { below, above })
                if (e.Holds)
                    w += Math.Max(0f, Dams.StoredOnGrid(e, clock) - e.Pool.VolumeAt(h));
            return w;
        }

        // The cells of a dam's box that stand below the datum but are not reached from its own pool, plus the wall cells next to them; `pool` is the dam's own pool as flooded from upstream.
        internal static bool[] Elsewhere(Dams.Dam d, Cofferdams.Raster g, out bool[] pool)
        {
            // The out value is cleared first, so every early null return before the flood leaves
            // pool null as well.
            pool = null;
            // Any missing raster layer or dam mask means the question can't be asked, and the
            // answer is null.
            if (g.Datum == null || g.Made == null || g.Ground == null || d.Wall == null || d.Below == null)
                return null;
            // The box is read as 0.5 m cells: w by h, indexed row by row as cj * w + ci.
            int w = d.BW, h = d.BH, n = w * h;

            // The pool's seed: the first run of open cells upstream of the wall long enough to be the pond.
            int start = -1, seed = -1, run = 0, look = Mathf.CeilToInt(RoundLook);
            // Samples step 0.25 m against the down direction, so one 0.5 m cell is sampled about
            // twice and counts twice toward run. A wall or below cell resets the run, and the
            // first open cell of a run is kept as its seed.
            for (int s = 1; start < 0; s++)
            {
                float px = d.X - d.DownX * 0.5f * 0.5f * s, pz = d.Z - d.DownZ * 0.5f * 0.5f * s;
                int ci = Mathf.FloorToInt((px - d.BX0) / 0.5f), cj = Mathf.FloorToInt((pz - d.BZ0) / 0.5f);
                // On leaving the box, or after 4 * (w + h) samples, whatever seed the current run
                // has is taken even if the run is shorter than look. It stays -1 when the last
                // sample was blocked.
                if (ci < 0 || cj < 0 || ci >= w || cj >= h || s > 4 * (w + h)) { start = seed; break; }
                int i = cj * w + ci;
                if (d.Wall[i] || d.Below[i]) { seed = -1; run = 0; }
                else
                {
                    if (seed < 0) seed = i;
                    if (++run >= look) start = seed;
                }
            }
            // No open cell was found upstream, so there is no pool to flood from.
            if (start < 0) return null;
            pool = new bool[n];
            Queue<int> q = new Queue<int>();
            pool[start] = true; q.Enqueue(start);
            // A 4-neighbour flood from the seed through cells that are neither wall nor below; the
            // result is the dam's own pool.
            while (q.Count > 0)
            {
                int i = q.Dequeue(), ci = i % w, cj = i / w;
                for (int d2 = 0; d2 < 4; d2++)
                {
                    int ni = ci + (d2 == 0 ? -1 : d2 == 1 ? 1 : 0), nj = cj + (d2 == 2 ? -1 : d2 == 3 ? 1 : 0);
                    if (ni < 0 || nj < 0 || ni >= w || nj >= h) continue;
                    int j = nj * w + ni;
                    if (pool[j] || d.Wall[j] || d.Below[j]) continue;
                    pool[j] = true; q.Enqueue(j);
                }
            }
            bool[] not = null;
            // A cell outside the pool, wall and below masks counts when the lower of made and
            // ground height at its centre is under the datum. Cells off the raster (c < 0) never
            // count, and the array is only made on the first hit.
            for (int i = 0; i < n; i++)
            {
                if (d.Wall[i] || d.Below[i] || pool[i]) continue;
                int c = g.CellAt(d.BX0 + (i % w + 0.5f) * 0.5f, d.BZ0 + (i / w + 0.5f) * 0.5f);
                if (c >= 0 && Math.Min(g.Made[c], g.Ground[c]) < g.Datum[c])
                    (not ?? (not = new bool[n]))[i] = true;
            }
            // When nothing stands apart, null is returned, but pool stays filled for the caller.
            if (not == null) return null;

            // Wall cells next to such a cell count as theirs too.
            bool[] bar = (bool[])not.Clone();
            for (int i = 0; i < n; i++)
            {
                if (!d.Wall[i]) continue;
                int ci = i % w, cj = i / w;
                // Only wall cells are recomputed here. A wall cell joins when any of its four
                // neighbours is in not, with the edge tests keeping i - 1, i + 1, i - w and i + w
                // inside the row and box.
                bar[i] = (ci > 0 && not[i - 1]) || (ci < w - 1 && not[i + 1]) || (cj > 0 && not[i - w]) || (cj < h - 1 && not[i + w]);
            }
            return bar;
        }

        // The ground each cell of a survey stood on; a cell outside the local grid sits under nothing.
        private static float[] Stood(Dams.Dam d, Cofferdams.Raster g)
        {
            float[] r = new float[d.BW * d.BH];
            for (int i = 0; i < r.Length; i++)
            {
                int c = g.CellAt(d.BX0 + (i % d.BW + .5f) * 0.5f,  d.BZ0 + (i / d.BW + .5f) * 0.5f);
                // Negative infinity makes an off-grid cell lower than any finite height it is
                // compared with.
                r[i] = c < 0 ? float.NegativeInfinity : g.Shut[c];
            }
            return r;
        }

        // The walls a survey goes around: its crest line's cells, of a wall it has.
        private static bool[] CrestMask(Dams.Dam d)
        {
            if (d.CrestCell == null || d.Wall == null) return null;
            bool[] r = new bool[d.Wall.Length];
            // Crest entries outside the wall array's range are skipped rather than throwing.
            foreach (int c in d.CrestCell) if (c >= 0 && c < r.Length) r[c] = true;
            return r;
        }

        // Which doors changed: a new opening counts once two looks in a row agree on it; a door gone from the world is shut.
        private static void Settings(Site s, Cofferdams.Raster g, double clock)
        {
            Dams.Dam d = Walled(s);
            // A dam with no gates, or a look with no doors, changes nothing and keeps any pending
            // openings as they are.
            if (d.Gates.Length == 0 || g.Doors == null) return;
            List<(Dams.Gate, float)> moved = new List<(Dams.Gate, float)>();
            List<Dams.Gate> gone = new List<Dams.Gate>();
            foreach (var gate in d.Gates)
            {
                var key = (gate.Owner, gate.Piece);
                var live = g.Doors.FirstOrDefault(o => o.Id.UserID == gate.Owner && o.Id.ID == gate.Piece);
                // A vanished door drops its pending value and counts as gone only while its gate
                // is open or still ramping open, so a gate already shut isn't shut again.
                if (live == null) { s.Held.Remove(key); if (gate.Control.Opening > 0f || gate.Control.OpeningAt(clock) > 0f) gone.Add(gate); continue; }
                // A live opening within 0.005 of the gate's setting is no change, and any
                // half-agreed new value is dropped.
                if (Math.Abs(live.Opening - gate.Control.Opening) <= .005f) { s.Held.Remove(key); continue; }
                // The second look agrees with the held value, so the live opening is taken. For
                // example, looks of 0.5 then 0.5 against a setting of 0.2 move the gate, while 0.5
                // then 0.7 holds 0.7 for another look.
                if (s.Held.TryGetValue(key, out float ordered) && Math.Abs(ordered - live.Opening) <= .005f) { s.Held.Remove(key); moved.Add((gate, live.Opening)); continue; }
                s.Held[key] = live.Opening;     // pending until the next look agrees
            }
            if (moved.Count == 0 && gone.Count == 0) return;
            dirty = true;
            // Without a running pool there is no pond to settle. Openings are set at once with no
            // ramp, gone gates are shut, and the dam is rigged again.
            if (d.Pool == null || d.Reach == null) { foreach (var (gate, o) in moved) { gate.Control.At = clock; gate.Control.From = gate.Control.Opening = o; gate.Control.Ramp = 0; } foreach (var gate in gone) Dams.Shut(gate, clock); Dams.Rig(d); return; }
            // The ramp scales inversely with model speed: at a speed of 10 it is 30.
            double ramp = 300d / WaterNet.ModelSpeed;
            // The changes run inside the checkpoint at its settled time. Each ramp starts from the
            // opening the gate had actually reached then, so a gate still ramping doesn't jump.
            Checkpoint(d, clock, d.Pool.Q, at => { foreach (var (gate, o) in moved) { gate.Control.From = gate.Control.OpeningAt(at); gate.Control.Opening = o; gate.Control.At = at; gate.Control.Ramp = ramp; } foreach (var gate in gone) Dams.Shut(gate, at); });
        }

        // Change a standing dam's own settings, then carry its pond on from the clock.
        private static void Carry(Site s, double clock, Action change) => Carry(s, s.Dam, clock, change);

        private static void Carry(Site s, Dams.Dam d, double clock, Action change)
        {
            // Without a running pool the change is made alone, and dirty is left as it was.
            if (d.Pool == null || d.Reach == null) { change(); return; }
            Checkpoint(d, clock, d.Pool.Q, at => change());
            dirty = true;
        }

        // Settle a dam to the clock and restart it from there, optionally after a change at that time; a long gap settles to the steady state instead of the stored volume.
        private static void Checkpoint(Dams.Dam d, double clock, float q, Action<double> change = null, float water = float.NaN)
        {
            Storage p = d.Pool;
            // StepOf is clamped at zero so a clock behind the pool's time never moves it back. The
            // time then advances by a quarter per step.
            long steps = Math.Max(0L, StorageClock.StepOf(p.T, clock));
            // Past 16 * Spell steps the steady state is used instead of the stored volume. With a
            // Spell of 24, that is more than 384 steps.
            float stored = steps > 4L * HydrologyClock.Spell * 4L ? Dams.Steady(d) : Dams.StoredOnGrid(d, clock);
            p.T += steps * 0.25;
            // The knots are read before p.Q is replaced, so the recorded flow, outflow at the
            // settled volume minus inflow, uses the old inflow. A dam that doesn't hold
            // contributes no outflow.
            d.History.Knots(p.T, (d.Holds ? Dams.OutNow(d, stored, p.T, true) : 0f) - p.Q, out float[] times, out float[] flows);
            // The change sees the settled time but runs before the volume, inflow, tables and
            // restart, so they are all built on its new settings.
            change?.Invoke(p.T);
            p.V = float.IsNaN(water) ? stored : water;
            p.Q = q;
            Tables(d);
            Dams.Restart(d);
            // History restarts from the knots taken before the restart, carrying the flow across
            // it.
            d.History.Start(p.T, times, flows);
        }

        private static void Begin(Site site, Spec spec, float reach)
        {
            // The site keeps its own copy of the spec, so later changes to the caller's spec don't
            // reach it.
            site.Spec = spec.Copy(); site.Spec.Reach = reach;
            site.Want = DamsSearch.Want(spec.X, spec.Z, reach);
            watchDirty = true;
            // With nothing left to wait for, the build starts now; otherwise it waits with Want
            // set.
            if (site.Want == null) Launch(site);
        }

        private static void Launch(Site site)
        {
            // Launching clears Want and Again, and works on a copy so the site's spec isn't
            // changed while Build reads it.
            Spec run = site.Spec.Copy(); site.Want = null; site.Again = false;
            // The relevance of each zone the footprint reads, taken as it is now.
            float[] own = run.Own;
            // Each zone the reach covers is stored with its relevance to the own box now, which
            // Same and Reuse compare later.
            run.Seen = DamsSearch.Zones(run.X, run.Z, run.Reach).ToDictionary(z => z, z => DamsSearch.Relevant(z, own));
            // A dam being rejudged keeps a copy of how it stood before, made only once while a
            // pending copy is absent.
            if (site.Rejudging && site.Pending == null) site.Pending = Clone(site.Dam);
            // A small reach may take the last build instead of making a new one.
            if (run.Reach <= 512f)
            {
                site.Started = run;
                // Reuse needs both the last build and a match against the first spec of that
                // build.
                if (site.LastBuilt != null && Reuse(run, site.LastFirst, site.LastSpec, z => DamsSearch.Relevant(z, own)))
                {
                    site.Spec = site.LastSpec;
                    // The reused result is a copy marked Again with zero build time, handed over
                    // as an already finished task.
                    Built b = site.LastBuilt.Copy(); b.Again = true; b.Ms = 0;
                    site.Flood = Task.FromResult(b);
                    return;
                }
            }
            // The topology snapshot is taken here, before the task starts, so Build sees the world
            // as it was at launch.
            run.Topology = DamsSearch.Snapshot(run.X, run.Z, run.Reach, null);
            site.Spec = run;
            site.Flood = Task.Run(() => Build(run));
        }

        private static bool Same(Spec a, Spec b)
        {
            // Numbers are compared by value; the net, plan, sea, world and each lake by reference;
            // the line by Equals. Equal lake lists holding different lake objects therefore
            // differ.
            if (b == null || a.X != b.X || a.Z != b.Z || a.H0 != b.H0 || a.Top != b.Top || a.Above != b.Above || a.River != b.River || a.Along != b.Along || a.Crest != b.Crest || a.Reach != b.Reach || a.Ocean != b.Ocean || !ReferenceEquals(a.Net, b.Net) || !ReferenceEquals(a.Plan, b.Plan) || !ReferenceEquals(a.Sea, b.Sea) || !ReferenceEquals(a.World, b.World) || !Equals(a.Line, b.Line) || a.Lakes.Count != b.Lakes.Count || a.Lakes.Where((l, k) => !ReferenceEquals(l, b.Lakes[k])).Any()) return false;
            // Each zone's relevance must match, and a missing Seen on either side never matches.
            if (a.Seen == null || b.Seen == null || a.Seen.Count != b.Seen.Count || a.Seen.Any(z => !b.Seen.TryGetValue(z.Key, out ulong u) || u != z.Value)) return false;
            return SameCells(a.Fine, b.Fine, a.Top);
        }

        // Whether a build can be taken instead of made: the run must match the first spec, and a larger last spec must still see its zones as it did.
        private static bool Reuse(Spec run, Spec first, Spec last, Func<long, ulong> seen)
        {
            if (!Same(run, first)) return false;
            // With no last spec, or one no wider than 512, the match against the first spec is
            // enough.
            if (last == null || last.Reach <= 512f) return true;
            // A wider last spec is reused only if every zone it covers is still seen with the
            // relevance recorded for it; a zone missing from its record fails.
            return last.Seen != null && DamsSearch.Zones(last.X, last.Z, last.Reach).All(z => last.Seen.TryGetValue(z, out ulong u) && u == seen(z));
        }

        // Whether the cells a wall was found against are the ones it would now be put against; routes at or above the top compare as equal.
        private static bool SameCells(Fine a, Fine b, float top)
        {
            // Two nulls match; one null against a grid never does.
            if (a == null || b == null) return a == b;
            if (a.X0 != b.X0 || a.Z0 != b.Z0 || a.W != b.W || a.H != b.H || !a.Seeds.SequenceEqual(b.Seeds)) return false;
            // Equal W and H let b's arrays be indexed as a's.
            for (int i = 0; i < a.Route.Length; i++)
                if (a.Wall[i] != b.Wall[i] || a.Side[i] != b.Side[i])
                    return false;
                else
                {
                    float u = a.Route[i], v = b.Route[i];
                    // Routes are compared bit for bit, so NaN matches NaN of the same bits and 0
                    // differs from -0. Unequal routes still match when both are at or above top:
                    // with a top of 50, 52 against 60 matches, but 49 against 60 doesn't.
                    if (BitConverter.ToInt32(BitConverter.GetBytes(u), 0) != BitConverter.ToInt32(BitConverter.GetBytes(v), 0) && (!(u >= top) || !(v >= top))) return false;
                }
            return true;
        }

        // The whole dam back from the record, without its running pool.
        private static Dams.Dam Clone(Dams.Dam d)
        {
            // The copy is made by writing the dam out to its payload and parsing that back, so it
            // shares no arrays with the running dam.
            Dams.Dam c = Dams.Parse(d.Key, d.Id, Dams.Payload(d), false, false);
            c.Pool = null; c.Reach = null;
            return c;
        }

        private static Spec SpecFor(CurrentField.Lines net, float x, float z, int above, float along, float h0, float top, Fine fine)
        {
            // Lakes are copied into a new list, so later changes to that water list don't alter
            // this spec, though the lake objects themselves are shared.
            RiversAndLakes.Water ws = RiversAndLakes.Recent(Time.realtimeSinceStartup, 30f);
            return new Spec { Net = net, Plan = Cofferdams.Plan, Sea = Cofferdams.Sea, Lakes = ws != null ? new List<RiversAndLakes.Lake>(ws.Lakes) : new List<RiversAndLakes.Lake>(), World = WorldGenerator.instance, Ocean = ZoneSystem.instance.m_waterLevel, X = x, Z = z, H0 = h0, Top = top, Above = above, River = net.River(above), Along = along, Fine = fine, Datum = Cofferdams.DatumNow() };
        }

        // The grid the pond is measured on: each 4 m cell's ground, floor and route, with lakes, the sea and other rivers marked as other water, and the river cells below the dam walked from its outlet.
        private static Storage.Footprint Footprint(Spec s, float reach, out Joined joined, out DamsSearch.Laid laid)
        {
            // The grid is square with 4 m cells spanning twice the reach. A reach of 512 gives 256
            // cells per side.
            int side = Mathf.RoundToInt(2f * reach / 4f);
            // The origin is snapped down to a multiple of 4 m: an X of 1003 with a reach of 512
            // gives floor(491 / 4) * 4 = 488.
            float x0 = (float)Math.Floor((s.X - reach) / 4f) * 4f, z0 = (float)Math.Floor((s.Z - reach) / 4f) * 4f;
            int n = side * side;
            var f = new Storage.Footprint { X0 = x0, Z0 = z0, W = side, H = side, Route = new float[n], Floor = new float[n], Bed = new float[n], Other = new float[n], OtherKind = new byte[n], OtherKey = new long[n], Start = s.H0, Stop = s.Top };
            int from = s.Net.UpstreamFrom(s.Above);
            bool[] joins = s.Net.JoinsBelow(s.Above);
            float ocean = s.Ocean;
            // Each lake's bounding box is worked out once, so most cells skip the polygon test.
            var lakes = s.Lakes.Where(l => l.Outline != null).Select(l =>
                (L: l, X0: l.Outline.Min(q => q.x), X1: l.Outline.Max(q => q.x), Z0: l.Outline.Min(q => q.y), Z1: l.Outline.Max(q => q.y))).ToList();
            long seaKey = WaterKey.Of("SE", new long[] { s.Net.Seed }).Value;
            int[] owners = new int[n];
            float[] alongs = new float[n];
            bool[] river = new bool[n], below = new bool[n];
            joined = new Joined { Via = new int[n], Below = below, Above = new bool[n] };
            Queue<int> queue = new Queue<int>();
            DamsSearch.Topology topo = s.Topology;
            // The bare heights are kept only when a topology is laid over the ground.
            float[] bare = topo != null ? new float[n] : null;
            float[] ground = new float[n];
            var datum = s.Datum;
            // Zones are gathered only when there is a datum to prepare.
            HashSet<long> zones = datum != null ? new HashSet<long>() : null;
            Func<int, int, bool> shut;
            List<int> nodes;

            // The zones low enough to hold water near the sea level are the ones the datum is prepared over.
            for (int x = 0; x < n; x++)
            {
                float cx = x0 + (x % side + 0.5f) * 4f, cz = z0 + (x / side + 0.5f) * 4f;
                ground[x] = s.World.GetHeight(cx, cz);
                if (zones != null && Math.Min(ground[x], ground[x] + (topo != null ? topo.DeltaAt(cx, cz) : 0f)) < ocean + 7.5f)
                    zones.Add(CurrentField.Key(ZoneOf(cx), ZoneOf(cz)));
            }
            var view = zones != null ? datum.Prepare(zones.Where(z => datum.Covers(z))) : null;
            // Without a prepared datum the level everywhere is the sea level.
            float viewAt(float vx, float vz) => view != null ? view.LevelAt(vx, vz) : ocean;
            float levelAt(int c) => viewAt(x0 + (c % side + 0.5f) * 4f, z0 + (c / side + 0.5f) * 4f);

            for (int x = 0; x < n; x++)
            {
                owners[x] = -1;
                joined.Via[x] = -1;
                float cx = x0 + (x % side + 0.5f) * 4f, cz = z0 + (x / side + 0.5f) * 4f;
                float h = ground[x];
                if (topo != null)
                {
                    bare[x] = h;
                    float delta = topo.DeltaAt(cx, cz);
                    // The topology's delta raises or lowers the ground, while bare keeps the
                    // unchanged height.
                    if (delta != 0f) h += delta;
                }
                // The floor never goes below the sea level, while the bed keeps the true height.
                f.Floor[x] = Math.Max(h, ocean);
                f.Bed[x] = h;
                f.Other[x] = float.NaN;
                f.Route[x] = f.Floor[x];
                if (s.Fine != null)
                {
                    int fc = s.Fine.CellAt(cx, cz);
                    if (fc >= 0)
                    {
                        f.Route[x] = s.Fine.RouteAt(fc, f.Floor[x]);
                        // A fine cell on side 2 that isn't wall is river below the dam and starts
                        // the walk. Every fine cell skips the line, lake and sea tests.
                        if (!s.Fine.Wall[fc] && s.Fine.Side[fc] == 2)
                        {
                            below[x] = river[x] = true;
                            queue.Enqueue(x);
                        }
                        (f.Side ?? (f.Side = new byte[n]))[x] = s.Fine.SideAt(fc);
                        continue;
                    }
                }
                // Cells within 3 m of the line are closed to the route.
                if (s.Line.HasValue && NearLine(s.Line.Value, cx, cz, 3f))
                {
                    f.Route[x] = float.NaN;
                    continue;
                }
                bool inLake = false;
                foreach (var l in lakes)
                {
                    if (cx >= l.X0 && cx <= l.X1 && cz >= l.Z0 && cz <= l.Z1 && Geometry.Inside(l.L.Outline, cx, cz))
                    {
                        f.Route[x] = float.NaN;
                        f.Other[x] = l.L.Level;
                        f.OtherKind[x] = 2;
                        byte[] id = l.L.Id.ToByteArray();
                        // The lake key is built from the two 8-byte halves of the lake's id.
                        f.OtherKey[x] = WaterKey.Of("RL", new long[] { BitConverter.ToInt64(id, 0), BitConverter.ToInt64(id, 8) }).Value;
                        inLake = true;
                        break;
                    }
                }
                if (inLake) continue;
                // A cell is river only when it lies under sea level plus 7.5 and at least 0.05
                // under the datum level at its centre.
                river[x] = h < ocean + 7.5f && h < viewAt(cx, cz) - 0.05f;
                // Only cells more than 0.05 under the sea level, or with no height, are given to a
                // river owner or to the sea. A sea cell is closed and marked as other water at the
                // sea level.
                if (!(h >= ocean - 0.05f))
                {
                    int owner = s.Net.Owner(cx, cz, out float along);
                    if (owner >= 0)
                    {
                        owners[x] = owner;
                        alongs[x] = along;
                    }
                    else if (s.Sea != null && s.Sea.Range(cx, cz) > 0.5f)
                    {
                        f.Route[x] = float.NaN;
                        f.Other[x] = ocean;
                        f.OtherKind[x] = 1;
                        f.OtherKey[x] = seaKey;
                        river[x] = false;
                    }
                }
            }

            laid = null;
            shut = null;
            if (topo != null)
            {
                Fine fine = s.Fine;
                laid = DamsSearch.Lay(new DamsSearch.Grid { X0 = x0, Z0 = z0, W = side, H = side, Route = f.Route, Other = f.Other, Floor = f.Floor, Bare = bare, Ocean = ocean, Stop = s.Top, OwnBox = s.Own, Own = fine == null ? null : ci => fine.NotApproach(ci) && fine.CellAt(x0 + (ci % side + .5f) * 4f, z0 + (ci / side + .5f) * 4f) >= 0 }, topo, s.World.GetHeight);
                if (laid != null)
                {
                    for (int k = 0; k < laid.Cells.Count; k++)
                    {
                        int c = laid.Cells[k];
                        // Closed cells stay closed; open ones take the laid low route. Their river
                        // flag is judged again from the laid low ground, and a Same height at or
                        // above the level clears it.
                        if (float.IsNaN(f.Route[c])) continue;
                        f.Route[c] = laid.Low[k];
                        river[c] = laid.LowGround[k] < levelAt(c) - 0.05f && (!laid.Same.TryGetValue(c, out float same) || !(same >= levelAt(c) - 0.05f));
                    }
                    HashSet<long> closed = new HashSet<long>();
                    foreach (KeyValuePair<long, float> across in laid.Across)
                    {
                        // A crossing's key holds one cell index in its high 32 bits and the other
                        // in its low 32 bits.
                        int a = (int)(across.Key >> 32), b = (int)(uint)across.Key;
                        // A crossing at least as high as the lower of its two cells' levels, less
                        // 0.05, is closed to the walk.
                        if (across.Value >= Math.Min(levelAt(a), levelAt(b)) - 0.05f)
                            closed.Add(across.Key);
                    }
                    if (closed.Count > 0)
                        shut = (c, o) => closed.Contains(DamsSearch.Pair(c, o));
                }
            }

            // The river's own nodes below the dam start the walk too.
            nodes = new List<int>();
            s.Net.In(x0, z0, x0 + side * 4f, z0 + side * 4f, nodes);
            foreach (int v in nodes)
            {
                // River nodes inside the box start the walk only when they are not skipped, their
                // river joins below, and they are not upstream of the dam's node.
                if (s.Net.Skip(v) || !joins[s.Net.River(v)] || s.Net.Upstream(from, v)) continue;
                int ci = (int)Math.Floor((s.Net.X(v) - x0) / 4f), cj = (int)Math.Floor((s.Net.Z(v) - z0) / 4f);
                int c = cj * side + ci;
                // The node's cell must be inside the grid, river, open, free of other water and
                // not already queued.
                if (ci >= 0 && cj >= 0 && ci < side && cj < side && !below[c] && river[c] && !float.IsNaN(f.Route[c]) && float.IsNaN(f.Other[c]))
                {
                    below[c] = true;
                    queue.Enqueue(c);
                }
            }
            Walk(side, side, river, f.Route, f.Other, below, queue, joined.Via, shut);
            // Claim runs after the walk so cells reached below the dam are handed to their river,
            // not the pond.
            Claim(f, owners, below, joined.Above, s.Net.River, c => s.Net.Upstream(from, owners[c]), joins, s.River, c => s.Net.LevelAt(owners[c], alongs[c]), c => WaterKey.Of("RV", new long[] { s.Net.Seed, s.Net.River(owners[c]) }).Value);
            if (laid != null)
                DamsSearch.Constrain(f.Route, f.Other, laid);
            s.Fine?.Seed(f);

            // With no seed, one is looked for along the line to the river node above.
            if (f.Seeds.Count == 0)
            {
                // When the direction has no length, every sample falls on the dam point itself.
                float dx = s.Net.X(s.Above) - s.X, dz = s.Net.Z(s.Above) - s.Z;
                float len = Mathf.Sqrt(dx * dx + dz * dz);
                // Samples run every 2 m from 4 m out to RoundLook, stopping at the first open cell
                // free of other water.
                for (float t = 4f; t <= RoundLook && f.Seeds.Count == 0; t += 2f)
                {
                    float px = s.X + (len > 0.001f ? dx / len : 0f) * t;
                    float pz = s.Z + (len > 0.001f ? dz / len : 0f) * t;
                    int ci = (int)Math.Floor((px - x0) / 4f), cj = (int)Math.Floor((pz - z0) / 4f);
                    int c = cj * side + ci;
                    bool inside = ci >= 0 && cj >= 0 && ci < side && cj < side;
                    if (inside && !float.IsNaN(f.Route[c]) && float.IsNaN(f.Other[c]))
                        f.Seeds.Add(c);
                    else if (inside && joined.Up < 0 && below[c] && joined.Above[c])
                        joined.Up = c;
                }
            }
            return f;
        }

        // Spread the cells below the dam through open river cells, recording where each was reached from.
        private static void Walk(int w, int h, bool[] river, float[] route, float[] other, bool[] below, Queue<int> queue, int[] via, Func<int, int, bool> shut = null)
        {
            // A 4-neighbour flood: river cells that are open, free of other water and not shut
            // from the cell they are reached from join below, and via records that cell.
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), ci = i % w, cj = i / w;
                for (int d = 0; d < 4; d++)
                {
                    int ni = ci + (d == 0 ? -1 : d == 1 ? 1 : 0), nj = cj + (d == 2 ? -1 : d == 3 ? 1 : 0);
                    if (ni < 0 || nj < 0 || ni >= w || nj >= h) continue;
                    int j = nj * w + ni;
                    if (below[j] || !river[j] || float.IsNaN(route[j]) || !float.IsNaN(other[j])) continue;
                    if (shut != null && shut(i, j)) continue;
                    below[j] = true;
                    via[j] = i;
                    queue.Enqueue(j);
                }
            }
        }

        // Cells owned by another river, or by this one below the dam, are that river's water rather than the pond's.
        private static void Claim(Storage.Footprint f, int[] owners, bool[] below, bool[] above, Func<int, int> riverOf, Func<int, bool> upstream, bool[] family, int home, Func<int, float> level, Func<int, long> key)
        {
            for (int i = 0; i < owners.Length; i++)
            {
                int owner = owners[i];
                // Only open pond cells with an owning river are judged; cells already closed or
                // given to other water are left.
                if (owner < 0 || float.IsNaN(f.Route[i]) || !float.IsNaN(f.Other[i])) continue;
                int r = riverOf(owner);
                above[i] = upstream(i);
                // Cells below the dam, and cells neither upstream nor on a river that joins below,
                // become other water at the river's level. Kind 3 marks the dam's own river and
                // kind 0 any other.
                if (below[i] || (!above[i] && !family[r]))
                {
                    f.Route[i] = float.NaN;
                    f.Other[i] = level(i);
                    f.OtherKind[i] = (byte)(r == home ? 3 : 0);
                    f.OtherKey[i] = key(i);
                }
            }
        }

        // The way the water takes from a joined cell back down the walk: where it leaves the upstream part, its highest floor on the way, and where it ends.
        private static Dams.Detour Route(Storage.Footprint f, Joined j, int at)
        {
            // Only a cell that is both below and upstream has a way back down.
            if (j == null || at < 0 || !j.Below[at] || !j.Above[at]) return null;
            float cellX(int c) => f.X0 + (c % f.W + 0.5f) * 4f;
            float cellZ(int c) => f.Z0 + (c / f.W + 0.5f) * 4f;
            int start = -1, end = at, high = -1, count = 0;
            // The via chain is followed to the walk's start, where via is -1. Counting begins at
            // the first cell not upstream, and the highest floor is taken from there on.
            for (int c = at; c >= 0; c = j.Via[c])
            {
                end = c;
                if (start < 0 && !j.Above[c]) start = c;
                if (start >= 0)
                {
                    count++;
                    if (high < 0 || f.Floor[c] > f.Floor[high]) high = c;
                }
            }
            // A chain that is upstream the whole way is treated as starting, peaking and ending at
            // its last cell.
            if (start < 0)
            {
                start = high = end;
                count = 1;
            }
            // The length is 4 m per step after the start. A chain going at, a, b, c, d with b the
            // first not upstream gives a start at b, a count of 3 and a length of 8.
            return new Dams.Detour { X = cellX(start), Z = cellZ(start), High = f.Floor[high], HighX = cellX(high), HighZ = cellZ(high), ToX = cellX(end), ToZ = cellZ(end), Length = (count - 1) * 4f };
        }
    }
}
