using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // What leaves the pool at level `h` with the tail at `tail`: over the connection (never
        // below zero) and through each gate as far as it is open at `clock`.
        private static float Outflow(Dams.Dam d, Connection c, float h, float tail, double clock)
        {
            var reach = d.ReachKey;
            // Only the dam's own reach is given the tail level. Any other reach is given negative
            // infinity. The Max keeps a negative connection flow from counting as outflow.
            var flow = Math.Max(0f, c.Flow(h, to => to.Equals(reach) ? tail : float.NegativeInfinity, reach));
            foreach (var g in d.Gates) flow += g.Control.OpeningAt(clock) * DoorOf(g, reach).Flow(h, tail);
            return flow;
        }

        // The pool's level eight steps ahead of `clock` with inflow `q`, its gates followed if it has any.
        private static float LevelAhead(Dams.Dam d, double clock, float q)
        {
            Storage pool = d.Pool;
            // A clock earlier than the pool's last checkpoint starts from step 0.
            var from = Math.Max(0L, StorageClock.StepOf(pool.T, clock));
            var ahead = 8L;
            var stored = Dams.StoredOnGrid(d, clock);
            stored = d.GateControls.Length == 0
                ? StorageClock.Advance(pool.Curve, stored, q, ahead)
                : StorageClock.Advance(pool.Curve, stored, q, ahead, pool.T, from, d.GateControls, d.GateFlows);
            return pool.Curve.LevelOf(stored);
        }

        // Who the pool belongs to, given the enclosure it is in now (if any) and the one it was in.
        internal static Owned Owner(int was, Cofferdams.Enclosure e, Storage p)
        {
            if (e != null)
                return was == e.Id && p.V == 0f && p.Fed == -p.Q ? Owned.Held : Owned.Taken;
            // With no enclosure now, a negative `was` means it never had one (Own). Any other
            // value means it left one (Given).
            return was < 0 ? Owned.Own : Owned.Given;
        }

        // The level a release holds the pool at: `over` above the floor (none if unset), within the pool's range.
        internal static float Released(Storage p, float floor, float over)
            => Mathf.Clamp(floor + (float.IsNaN(over) ? 0f : over), p.Curve.H0, p.Top);

        // The mean of the flow history over a two-unit span starting `delay` before `clock`,
        // by the trapezoid rule in eight steps.
        internal static float Arriving(FlowHistory h, double clock, float delay)
        {
            var at = clock - delay;
            // Endpoints are halved and the seven inner points are a quarter apart, over eight
            // intervals. A constant 10 gives (10 + 70) / 8 = 10.
            var first = 0.5f * (h.At(at) + h.At(at + 2d));
            for (var i = 1; i < 8; i++) first += h.At(at + 2d * i / 8);
            return first / 8;
        }

        // Sets the feed the pool receives from `clock` on, and says whether that moved. The pool
        // checkpoints first, so the span so far is worked at the feed held until now.
        internal static bool Refeed(Dams.Dam d, double clock, float fed, float past = 0f)
        {
            Storage pool = d.Pool;
            // the feed never takes more than the pool's own outflow (plus what's past)
            var fed1 = Math.Max(fed, -pool.Q + past);
            if (Math.Abs(fed1) <= TailMoved * Math.Max(pool.Q, TailMoved)) fed1 = 0;
            // Crossing to or from a zero feed always counts as a move, however small the step.
            if (Math.Abs(fed1 - pool.Fed) <= FedStep * Math.Max(pool.Q, TailMoved)
                && (fed1 == 0) == (pool.Fed == 0)) return false;
            Checkpoint(d, clock, pool.Q, _ => pool.Fed = fed1, float.NaN);
            return true;
        }

        // The rivers' field read back from the world's file: a site's cut points only hold if they
        // are still on its river this time - a mismatch drops the link.
        private static void Fielded()
        {
            CurrentField.Lines current = null;
            foreach (var s in sites)
            {
                if (!s.FromFile || s.Above < 0) continue;
                // The lines are built at most once, and only if some file-read site has a link. If
                // they can't be built, every site keeps its link as read.
                current = current ?? CurrentField.Lines.For(WorldGenerator.instance);
                if (current == null) return;
                // Bounds are checked first so River(s.Above) is only indexed in range.
                if (s.Above >= current.Count || s.Below < 0 || s.Below >= current.Count
                    || current.Anchor(current.River(s.Above)) != s.Dam.Anchor)
                {
                    Status.Write(Invariant($"dams: {s.Dam.Id} read back from the world's file: its cut's points on the ") +
                        Invariant($"rivers' field aren't on its river this time (its anchor {s.Dam.Anchor}): it feeds no ") +
                        "dam's pool below it, and none feeds its pool, until it's stamped again");
                    s.Above = s.Below = -1;
                }
            }
        }

        // The walk down the net from the cut's lower point, worked again whenever the net or the
        // settings it depends on change.
        private static bool WalkOf(Site s, CurrentField.Lines net)
        {
            var scale = RiverLevels.ScaleNow;
            var speed = CurrentField.Speed.Value;
            var most = CurrentField.MaxSpeed.Value;
            // Every input to net.Walk is part of this check. A new setting that changes the walk
            // must be added here, or a stale walk is kept.
            if (s.Walk == null || s.WalkSource != net.Source || s.WalkFrom != s.Below || s.WalkScale != scale
                || s.WalkSpeed != speed || s.WalkMost != most)
            {
                s.Walk = net.Walk(s.Below); s.WalkSource = net.Source; s.WalkFrom = s.Below;
                s.WalkScale = scale; s.WalkSpeed = speed; s.WalkMost = most;
                s.WalkAt = new Dictionary<int, int>();
                if (s.Walk != null) for (var i = 0; i < s.Walk.Points.Length; i++)
                        if (!s.WalkAt.ContainsKey(s.Walk.Points[i])) s.WalkAt[s.Walk.Points[i]] = i;
            }
            return s.Walk != null && s.Walk.Points.Length > 0;
        }

        /// <summary>Takes a copy of every dam record, keyed, to compare against later.</summary>
        internal static void Begin() => snapshot = Dams.ByKey(Dams.Records, Copy);

        /// <summary>
        /// Fields not listed here are not in the snapshot, so a change to them never shows against
        /// it. The gates are copied one by one.
        /// </summary>
        private static Dams.Dam Copy(Dams.Dam d) => new Dams.Dam
        {
            Key = d.Key, WallKey = d.WallKey, Walls = d.Walls, WallSince = d.WallSince, Id = d.Id,
            X = d.X, Z = d.Z, River = d.River, BrokenAt = d.BrokenAt, State = d.State, Spilling = d.Spilling,
            Ticked = d.Ticked, Natural = d.Natural, Gap = d.Gap, Sill = d.Sill,
            GapX = d.GapX, GapZ = d.GapZ, HoleWidth = d.HoleWidth, HoleSill = d.HoleSill,
            HoleSoffit = d.HoleSoffit, HoleX = d.HoleX, HoleZ = d.HoleZ,
            Gates = d.Gates.Select(o => o.Copy()).ToArray()
        };

        // Takes a finished flood's result and judges the dam by it; false while it is flooded
        // again over a bigger box, or when a rejudging failed and the dam stays as it was.
        private static bool Finish(Site s, double clock)
        {
            Built built;
            try { built = s.Flood.Result; }
            catch (Exception e) { built = new Built { Failed = e.GetBaseException().Message }; }
            s.Flood = null;
            // Only a finished, freshly flooded success is remembered as the last result. A grown
            // box or an unchanged rerun leaves the previous one in place.
            if (built.Failed == null && built.Grow <= 0 && !built.Again)
            { s.LastFirst = s.Started; s.LastSpec = s.Spec; s.LastBuilt = built.Copy(); }
            if (built.Failed == null && built.Grow > 0)
            {
                Status.Write(Invariant($"dams: {s.Dam.Id}'s pool reaches the edge of its box under its spill ") +
                    Invariant($"({Sizes(built)}): the survey reads the {2 * built.Grow / 1000:0.#} km box round it, then it's flooded again"));
                Tell(s.Dam.X, s.Dam.Z, Invariant($"Dalvavo: dam {s.Dam.Id}: its pool reaches further than ") +
                    Invariant($"{built.Grow / 2:0} m round it; still working it out, over the {2 * built.Grow / 1000:0.#} km round it"));
                Begin(s, s.Spec, built.Grow);
                watchDirty = true;
                return false;  // flooded again over the bigger box: the dam is judged once that's done
            }
            var rejudge = s.Rejudging;
            s.Rejudging = false;
            var old = s.Dam;
            var changed = s.Pending ?? s.Dam;
            s.Pending = null;
            // Another site waiting on this one through Into, with IntoAt set. On failure it is
            // released before the rejudge check below, so a failed rejudge still frees it.
            var blocked = sites.FirstOrDefault(o => ReferenceEquals(o.Into, s) && !double.IsNaN(o.IntoAt));
            if (built.Failed != null && blocked != null)
            { blocked.Into = null; blocked.IntoAt = double.NaN;
                Unhold(blocked, clock, float.NaN); Refeed(old, clock, s.FedAbove + s.HeldBack); }
            if (built.Failed != null && rejudge)
            {
                Status.Write($"dams: {old.Id}'s pool couldn't be worked out again with the land as it is now " +
                    $"({built.Failed}): it stays as it was");
                return false;
            }
            if (built.Failed != null)
            {
                changed.State = Dams.Verdict.Failed;
                Status.Write($"dams: {changed.Id}'s pool couldn't be worked out ({built.Failed}): not judged");
                Replace(s, old, changed);
                return true;
            }
            // SameWall runs only when a rejudge produced a separate pending record.
            if (rejudge && !ReferenceEquals(old, changed)) Dams.SameWall(old, changed);
            Reconcile(s, old, changed, built, new Inflow { Q0 = changed.Q0, Size = changed.Size, Melt = changed.Melt }.At(clock), rejudge, clock);
            s.Instant = RiverClock.Instant(clock);
            var pool = changed.Pool;
            var flood = built.Flood;
            // A NaN way round counts as none, so the crest alone sets the spill.
            var way = Math.Min(changed.CrestLow, float.IsNaN(changed.WayRound) ? float.PositiveInfinity : changed.WayRound);
            var surface = pool.Curve.AreaOf(pool.VolumeAt(Math.Min(way, pool.Top)));
            // Area divided by 10000 gives hectares, so 25000 m² prints as 2.50 ha.
            Status.Write(Invariant($"dams: {changed.Id}'s pool worked out {(built.Again ? "as before (nothing its flood reads changed: not flooded again)" : Invariant($"in {built.Ms} ms ({Sizes(built)})"))}: {flood.Reached} cells of 4 m reached, {surface / 10000f:0.00} ha at its spill level ") +
                Invariant($"({(float.IsNaN(changed.WayRound) ? Invariant($"no way round within {built.Reach:0} m") : Invariant($"the lowest way round {changed.WayRound:0.00} ") + Dams.Way(changed))}, the box's edge {(float.IsInfinity(flood.Edge) ? "not reached" : Invariant($"reached at {flood.Edge:0.00}"))}): ") +
                Dams.Words(changed, clock));
            Tell(changed.X, changed.Z, Invariant($"Dalvavo: dam {changed.Id} across river {changed.River} at ({changed.X:0}, {changed.Z:0}): ") + Dams.Words(changed, clock));
            s.SayFlooded = changed.Holds;
            s.Watched = s.Spec.Seen;
            s.Depends = built.Depends;
            { var own = s.Spec.Own; s.Again = s.Watched != null && s.Watched.Any(z =>
                (s.Depends == null || s.Depends.Contains(z.Key)) && !(DamsSearch.Relevant(z.Key, own) == z.Value)); }
            watchDirty = true;
            return true;
        }

        // What an answer cost in memory, in megabytes, by the biggest look the survey made.
        private static double Memory(Built built)
            => built.Tried.Count == 0 ? 0
                : built.Tried.Max(t => 50.0 * t.Cells + 8.0 * t.Reached + 28.0 * t.Laid) / (1 << 20);

        // Each look the survey made, for the server's log.
        private static string Sizes(Built built) => string.Join("; ", built.Tried.Select(t =>
            Invariant($"{2 * t.Reach / 1000:0.#} km box: {t.Ms} ms, {t.Reached} of {t.Cells} cells reached")
                + (t.Laid > 0 ? Invariant($", {t.Solids} piece{(t.Solids == 1 ? "" : "s")} and {t.Points} dug or raised points laid on {t.Laid} half-metre cells") : "")
                + (t.Grew ? Invariant($", its water at the box's edge at {t.Edge:0.00}, under its spill {t.Spill:0.00}: looked further") : "")));

        // Too big when the flood reaches the box's edge below the crest (or the way round); bypassed
        // when the way round is no higher than 5 cm over the natural level; judged otherwise.
        private static Dams.Verdict Judge(float crest, float natural, Storage.Flooded flood)
        {
            var way = Math.Min(crest, float.IsNaN(flood.WayRound) ? float.PositiveInfinity : flood.WayRound);
            // An Edge of infinity means the box's edge was never reached, so the pool is never
            // TooBig.
            if (flood.Edge < way - TailMoved) return Dams.Verdict.TooBig;
            return float.IsNaN(flood.WayRound) || !(flood.WayRound <= natural + 0.05f)
                ? Dams.Verdict.Judged : Dams.Verdict.Bypassed;
        }

        private static void Replace(Site s, Dams.Dam old, Dams.Dam d)
        {
            if (ReferenceEquals(old, d)) return;
            // The new record inherits the old one's Spilling. A record not yet in Records is
            // appended.
            d.Spilling = old.Spilling;
            s.Dam = d;
            var i = Dams.Records.IndexOf(old);
            if (i >= 0) Dams.Records[i] = d;
            else Dams.Records.Add(d);
        }

        // The pool is drained when its level is within a centimetre of the higher of the natural
        // level and the tail, or when its steady level is within 5 cm of that and it holds no more.
        private static bool Drained(Dams.Dam d, double clock)
        {
            var watched = d.Pool.Curve.LevelOf(Dams.StoredOnGrid(d, clock));
            var below = Math.Max(d.Natural, d.Tail);
            // Within TailMoved of the higher of the natural level and the tail counts as drained.
            if (watched <= below + TailMoved) return true;
            var clean = d.Pool.Curve.LevelOf(Dams.Steady(d));
            return clean <= below + 0.05f && watched <= clean + TailMoved;
        }

        // Re-reads the river at the dam once the river's clock has moved on (or the reading is
        // stale), and checkpoints the pool when its inflow, floor or tail moved, or when its clock
        // has gone four spells without a checkpoint.
        private static bool Restamp(Site s, double clock)
        {
            var d = s.Dam;
            var instant = RiverClock.Instant(clock);
            // The 1e-6 margin keeps rounding from forcing a re-read. StaleRiver forces one
            // regardless.
            if (instant <= s.Instant + 1e-6 && !s.StaleRiver) return false;
            // a reading missing on either side waits while the river's instant is under 75 behind the clock
            var above0 = Cofferdams.RiverLevelAt(d.X - 2 * d.DownX, d.Z - 2 * d.DownZ);
            var below0 = Cofferdams.RiverLevelAt(d.X + 2 * d.DownX, d.Z + 2 * d.DownZ);
            // A missing reading waits until the river's instant is 75 behind the clock. After that
            // the pass goes ahead, and the missing side keeps its old floor or tail.
            if ((float.IsNaN(above0) || float.IsNaN(below0)) && clock - instant < 75) return false;
            s.StaleRiver = false;
            s.Instant = instant;
            var q1 = new Inflow { Q0 = d.Q0, Size = d.Size, Melt = d.Melt }.At(instant);
            var q0 = d.Pool.Q;
            // A change of sign in the inflow always counts as a move.
            var moved = Math.Abs(q1 - q0) > FedStep * Math.Max(q0, TailMoved) || (q1 <= 0) != (q0 <= 0);
            if (!float.IsNaN(above0) && Math.Abs(above0 - d.Floor) > TailMoved) { d.Floor = above0; moved = true; }
            if (!float.IsNaN(below0))
            {
                s.RiverTail = below0;
                // The tail never sits below s.Drowned. RiverTail keeps the raw reading.
                var below = Math.Max(below0, s.Drowned);
                if (Math.Abs(below - d.Tail) > TailMoved) { d.Tail = below; moved = true; }
            }
            // When nothing moved, the held inflow q0 is kept, so drift within FedStep is not
            // applied even on the forced checkpoint.
            if (!moved && clock - d.Pool.T < 4 * HydrologyClock.Spell) return false;
            Checkpoint(d, clock, moved ? q1 : q0, null, float.NaN);
            return true;
        }

        // Tells the log and the players near by how many built pieces the pool covers at its steady level.
        private static void Flooded(Dams.Dam d)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            var level = d.Pool.Curve.LevelOf(Dams.Steady(d));
            var hit = 0; float sx = 0, sz = 0;
            var seen = new List<ZDO>();
            for (var zx = ZoneOf(d.Pool.X0); zx <= ZoneOf(d.Pool.MaxX); zx++)
                for (var zz = ZoneOf(d.Pool.Z0); zz <= ZoneOf(d.Pool.MaxZ); zz++)
                {
                    // A zone is skipped when its lowest point is unknown or at or above the level,
                    // since nothing in it can be under water.
                    if (d.ZoneLow == null || !d.ZoneLow.TryGetValue(CurrentField.Key(zx, zz), out var low) || low >= level) continue;
                    // The list is reused, so it is emptied before each zone's objects are
                    // gathered.
                    seen.Clear();
                    ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zz), new SimulationDistance(0, 0, false), seen, null);
                    foreach (var z in seen)
                    {
                        var at = z.GetPosition();
                        // Pieces within 1 of a dam wall are part of the dam and are not counted.
                        if (at.y >= level || !IsPiece(z.GetPrefab()) || Dams.OnWall(at, 1)
                            || !d.Pool.Covers(at.x, at.z, level)) continue;
                        hit++; sx += at.x; sz += at.z;
                    }
                }
            if (hit == 0) return;
            var line = Invariant($"dam {d.Id}'s pool at its steady level ({level:0.00}) reaches {hit} ") +
                Invariant($"built piece{(hit == 1 ? "" : "s")} round ({sx / hit:0}, {sz / hit:0}): under water there fires ") +
                "go out and wood wears";
            Status.Write($"dams: {line}");
            Tell(sx / hit, sz / hit, $"Dalvavo: {line}");
            // The centroid may lie beyond the 150 m telling radius of the dam, so players at the
            // dam are told as well.
            if (Vector2.Distance(new Vector2(sx / hit, sz / hit), new Vector2(d.X, d.Z)) > 150f)
                Tell(d.X, d.Z, $"Dalvavo: {line}");
        }

        private static bool IsPiece(int prefab)
        {
            if (pieces.TryGetValue(prefab, out var known)) return known;
            var p = ZNetScene.instance.GetPrefab(prefab);
            // Both answers are cached, including false for a prefab the scene doesn't know.
            return pieces[prefab] = p != null && p.GetComponent<Piece>() != null;
        }

        // Remembers what was said about a spot, and says it aloud only when it differs from what
        // was last said in the same 8 m cell.
        private static void Say(float x, float z, string what)
        {
            // Floor, not a cast alone, so negative coordinates fall in the right 8 m cell.
            var key = CurrentField.Key((int)Math.Floor(x / 8f), (int)Math.Floor(z / 8f));
            // One entry is kept per spot within 4 m on both axes. The oldest is dropped past
            // ReconciledKept.
            looked.RemoveAll(l => Math.Abs(l.Item1 - x) < 4 && Math.Abs(l.Item2 - z) < 4);
            looked.Add((x, z, what));
            if (looked.Count > ReconciledKept) looked.RemoveAt(0);
            // The previous text is read before it is overwritten.
            var same = said.TryGetValue(key, out var last) && last.Item1 == what;
            said[key] = (what, looks);
            if (same) return;
            Status.Write(Invariant($"dams: at ({x:0}, {z:0}): ") + what);
            Tell(x, z, Invariant($"Dalvavo: dams near ({x:0}, {z:0}): ") + what);
        }

        // Prints the text to every player within 150 m of (x, z), on the server only.
        private static void Tell(float x, float z, string text)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            var at = new Vector2(x, z);
            foreach (var peer in net.GetPeers())
                if (peer != null && peer.IsReady() && Vector2.Distance(new Vector2(peer.m_refPos.x, peer.m_refPos.z), at) <= 150f)
                    net.RemotePrint(peer.m_rpc, text);
            // The local player is not among the peers, so it gets the line on its console.
            var player = Player.m_localPlayer;
            if (player != null && Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), at) <= 150f)
                Console.instance?.AddString(text);
        }

        /// <summary>The <c>damflood</c> command: <c>x</c> <c>z</c> [<c>height</c> [<c>gap</c> <c>sill</c> [<c>from</c> [<c>soffit</c>]]]] [<c>wall</c> <c>x1</c> <c>z1</c> <c>x2</c> <c>z2</c> <c>top</c>]... - reads the survey round (x, z), lays the given walls as built ones, and works out in the background the pool a straight dam across the nearest river would hold back.</summary>
        internal static void LabFlood(string args)
        {
            var a = new LabTask();
            var n = CultureInfo.InvariantCulture;
            var words = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Everything from the first "wall" on is wall arguments. Everything before it is
            // positional.
            var split = Array.FindIndex(words, w => w.Equals("wall", StringComparison.OrdinalIgnoreCase));
            var words0 = split < 0 ? words : words.Take(split).ToArray();
            var walls = new List<(float, float, float, float, float)>();
            var walled = true;
            // each wall: the word and its five numbers
            for (var at = split; at >= 0 && at < words.Length; at += 6)
            {
                var cut = new float[5];
                var good = words[at].Equals("wall", StringComparison.OrdinalIgnoreCase) && at + 5 < words.Length;
                for (var k = 0; k < 5 && good; k++)
                    good = float.TryParse(words[at + 1 + k], NumberStyles.Float, n, out cut[k]);
                // One malformed wall makes the whole command print its usage.
                if (!good) { walled = false; break; }
                walls.Add((cut[0], cut[1], cut[2], cut[3], cut[4]));
            }
            if (words0.Length < 2 || !walled || !float.TryParse(words0[0], NumberStyles.Float, n, out a.x) || !float.TryParse(words0[1], NumberStyles.Float, n, out a.z))
            {
                Status.Write("damflood x z [height [gap sill [from [soffit]]]] [wall x1 z1 x2 z2 top]...: the pool a straight dam across the river nearest (x, z) would hold back, `height` m (2 by default) over its ordinary level; with a gap (m) down to a sill (absolute m), that dam breached from the pool at `from` (absolute m, or \"spill\": its steady spill, the default), and the surge it sends down the river; with a soffit (absolute m): the breach a hole up to there under the wall still standing over it; each `wall`: a wall a metre thick from (x1, z1) to (x2, z2) up to `top` (absolute m), laid as a built one, not built");
                return;
            }
            a.height = words0.Length > 2 && float.TryParse(words0[2], NumberStyles.Float, n, out var h0) ? h0 : 2;
            a.gapWidth = 0;
            a.gapSill = 0;
            // A breach needs both gap and sill to parse and a gap above zero. A failed parse
            // leaves them at 0.
            a.breach = words0.Length > 4 && float.TryParse(words0[3], NumberStyles.Float, n, out a.gapWidth)
                && float.TryParse(words0[4], NumberStyles.Float, n, out a.gapSill) && a.gapWidth > 0;
            a.from = words0.Length > 5 && float.TryParse(words0[5], NumberStyles.Float, n, out var from0) ? from0 : float.NaN;
            // A soffit at or below the sill is ignored.
            a.soffit = words0.Length > 6 && float.TryParse(words0[6], NumberStyles.Float, n, out var soffit0) && soffit0 > a.gapSill ? soffit0 : float.NaN;
            a.wg = WorldGenerator.instance;
            a.rivers = RiverSources.Current();
            a.ocean = ZoneSystem.instance.m_waterLevel;
            // Lakes are used only if shared within the last 30 s. The task gets its own list.
            var shared = RiversAndLakes.Recent(Time.realtimeSinceStartup, 30);
            a.lakes = shared != null ? new List<RiversAndLakes.Lake>(shared.Lakes) : new List<RiversAndLakes.Lake>();
            a.known = Cofferdams.Sea ?? CurrentField.SeaNow;
            a.seed = a.wg.GetSeed();
            a.edge = WorldExtent.Of(a.wg).Edge;
            a.speed = WaterNet.ModelSpeed;
            // the zones round the point read box by box, each box twice the last, each timed
            var info = new StringBuilder();
            var watch = Stopwatch.StartNew();
            a.read = new Dictionary<long, DamsSearch.Area>();
            // Boxes of 512, 1024 and 2048 m reach, each with a 64 m margin. That is why the
            // snapshot below takes 2112 (2048 + 64).
            for (var reach = 512f; reach <= 2048f; reach *= 2)
            {
                var at = watch.ElapsedTicks;
                var more = DamsSearch.ReadAll(DamsSearch.Zones(a.x, a.z, reach + 64).Where(a.InReach).ToList(), a.read);
                info.Append(Invariant($"{(info.Length > 0 ? ", " : "")}{more} more for the {2 * reach / 1000:0.#} km box in {(watch.ElapsedTicks - at) * 1000d / Stopwatch.Frequency:0.0} ms"));
            }
            a.topology = DamsSearch.Snapshot(a.x, a.z, 2112, a.read);
            // the lab's walls go in as solids, like built ones
            foreach (var (wx, wz, x1, z1, y) in walls)
                a.topology.Extra.Add(DamsSearch.Solid.Wall(wx, wz, x1, z1, y, a.ocean - 100));
            var (pieceN, laid) = a.topology.Count();
            // The lab's walls are counted by Count, so they are taken off the piece total.
            a.land = Invariant($"the survey read {a.read.Count} zones round it ({info}): {pieceN - walls.Count} pieces that can wall a pool") +
                Invariant($", {laid} zones dug or raised") +
                (walls.Count > 0 ? "; the lab's walls: " + string.Join(", ", walls.Select(w => Invariant($"({w.Item1:0}, {w.Item2:0}) to ({w.Item3:0}, {w.Item4:0}) up to {w.Item5:0.00}"))) : "");
            Status.Write(Invariant($"damflood ({a.x:0}, {a.z:0}) +{a.height:0.00} m: working it out in the background; ") + a.land);
            // Everything the run reads was gathered above, before it starts in the background.
            Task.Run(a.Run);
        }
    }
}
