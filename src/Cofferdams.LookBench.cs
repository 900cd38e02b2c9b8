/*
 * Answers the questions a look asks about a patch once its rasters are laid, and measures what
 * each look costs. Breach turns a closed ring that the outside water has reached into a broken
 * copy: its sill, the gap length, raised water and, through Gap, where the water comes in and
 * which way it flows. Summary says why no ring closed at a patch, and writes to the status and the
 * nearby players only when that changes for the patch's 8 m zone. Lap and Costed book each look's
 * ticks and bytes, either into the meters or into the list a running Bench has set. Verify works
 * the last look out again with fresh set and compares it bit for bit with what was kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Dalvavo
{
    internal static partial class Cofferdams
    {
        // A closed ring the water outside has reached: its sill and gap along the ring, the water
        // inside raised to what stands beside it, and the way the water comes in.
        internal static Enclosure Breach(Enclosure r, Raster g, double clock)
        {
            // lowest is a raster cell index, so it can index g.Top; -1 means no ring cell fell on
            // the raster yet.
            int lowest = -1;
            float sill = float.MaxValue;
            float lowX = r.MidX;
            float lowZ = r.MidZ;
            float beside = 0f;
            float rise = 0f;
            // floor and drawn follow the inside cell with the lowest ground; drawn is how far the
            // enclosure's usual level stands above the river there.
            float floor = float.PositiveInfinity;
            float drawn = 0f;
            float gap = 0f;
            List<int> reached = new List<int>();
            // The enclosure's own grid is walked cell by cell, 0.5 m a cell. Each cell's middle is
            // mapped onto the raster, and cells that fall off it (CellAt below zero) are skipped.
            for (int row = 0; row < r.H; row++)
            {
                for (int col = 0; col < r.W; col++)
                {
                    float x = r.X0 + (col + 0.5f) * 0.5f;
                    float z = r.Z0 + (row + 0.5f) * 0.5f;
                    int cell = g.CellAt(x, z);
                    if (cell < 0)
                        continue;
                    int index = row * r.W + col;
                    if (r.Inside[index])
                    {
                        // Only a strictly lower ground resets drawn, so on equal ground the first
                        // cell in row-major order wins. Example: r.Usual 10.0 and River 9.6 there
                        // give drawn 0.4; River 10.2 gives 0, not -0.2.
                        if (g.Ground[cell] < floor)
                        {
                            floor = g.Ground[cell];
                            drawn = Math.Max(0f, r.Usual - g.River[cell]);
                        }
                        // rise is the largest gap between the usual and the river level anywhere
                        // inside, measured against the same drawn value below.
                        rise = Math.Max(rise, g.Usual[cell] - g.River[cell]);
                    }
                    if (r.Ring[index])
                    {
                        // Every ring cell counts towards beside and towards the lowest top,
                        // whether or not the water has reached it.
                        beside = Math.Max(beside, PoolBeside(g, cell));
                        if (lowest < 0 || g.Top[cell] < g.Top[lowest])
                        {
                            lowest = cell;
                            lowX = x;
                            lowZ = z;
                        }
                        // A ring cell whose Over is not negative is one the outside water has
                        // reached. Its length along the ring adds to the gap, and the sill is the
                        // lowest top among these cells only.
                        if (g.Over[cell] >= 0)
                        {
                            reached.Add(index);
                            gap += AlongRing(r, col, row);
                            sill = Math.Min(sill, g.Top[cell]);
                        }
                    }
                }
            }

            // The broken copy takes every field over except BrokenAt and From, which start from
            // the clock and the deficit at that time. Inside is the same array as r's, not a copy,
            // so writing to it changes both.
            Enclosure broken = new Enclosure
            {
                Id = r.Id, X0 = r.X0, Z0 = r.Z0, W = r.W, H = r.H, Inside = r.Inside, Usual = r.Usual, High = r.High,
                Bed = r.Bed, Crest = r.Crest, Area = r.Area, SealedAt = r.SealedAt, Start = r.Start, Rate = r.Rate,
                Found = r.Found, BrokenAt = clock, From = Deficit(r, clock, out _), Pond = r.Pond,
            };
            // Both amounts are net of drawn, so water already drawn into the ring is not added
            // twice. Example: beside 0.9 and drawn 0.4 raise Usual by 0.5; beside 0.405 gives
            // 0.005, which is under 0.01 and is left out.
            float raised = beside - drawn;
            float risen = rise - drawn;
            if (raised > 0.01f)
                broken.Usual += raised;
            if (risen > 0.01f)
                broken.From += risen;
            // With reached cells, the gap and sill come from them alone.
            if (reached.Count > 0)
            {
                broken.Gap = gap;
                broken.Sill = sill;
            }
            else
            {
                // When no ring cell was reached, the gap is taken as 1 and the sill as the lowest
                // ring top, capped at the crest. With no ring cell on the raster at all, the sill
                // is the crest.
                broken.Gap = 1f;
                broken.Sill = lowest >= 0 ? Math.Min(r.Crest, g.Top[lowest]) : r.Crest;
            }
            // Derive runs on the finished copy before Gap reads it. lowX and lowZ stay at the
            // enclosure's middle if no ring cell was found.
            Derive(broken);
            Vector2 inward = Gap(broken, reached, lowX, lowZ, out broken.GapX, out broken.GapZ);
            broken.InX = inward.x;
            broken.InZ = inward.y;
            return broken;
        }

        // Where the water comes in (x, z) and the way it flows from there, towards the middle; zero
        // where the reached cells gather near the middle.
        internal static Vector2 Gap(Enclosure r, List<int> reached, float lx, float lz, out float x, out float z)
        {
            // With nothing reached, the entry point stays at the lowest ring cell passed in, and
            // only the inward direction is worked out.
            x = lx;
            z = lz;
            if (reached.Count > 0)
            {
                double meanX = 0d;
                double meanZ = 0d;
                foreach (int cell in reached)
                {
                    // reached holds enclosure-grid indices (row * W + col), so % W and / W give
                    // back the column and row of each 0.5 m cell.
                    meanX += r.X0 + (cell % r.W + 0.5) * 0.5;
                    meanZ += r.Z0 + (cell / r.W + 0.5) * 0.5;
                }
                meanX /= reached.Count;
                meanZ /= reached.Count;
                // radius is that of a circle with the enclosure's area, with at least 0.25 m² so a
                // zero area still gives a radius. Example: an area of 100 m² gives about 5.64 m,
                // so a mean within about 2.82 m of the middle counts as central.
                float radius = Mathf.Sqrt(Math.Max(r.Area, 0.25f) / 3.1415927f);
                // Reached cells spread all round the ring average out near the middle. Then no
                // single way in exists, so the mean is the entry point and the direction is zero.
                if (Math.Sqrt((meanX - r.MidX) * (meanX - r.MidX) + (meanZ - r.MidZ) * (meanZ - r.MidZ)) < 0.5f * radius)
                {
                    x = (float)meanX;
                    z = (float)meanZ;
                    return Vector2.zero;
                }
                // Otherwise the entry point snaps to the reached cell nearest the mean, so it lies
                // on the ring. The mean of a curved stretch would fall inside it.
                double nearest = double.MaxValue;
                foreach (int cell in reached)
                {
                    float cx = r.X0 + (cell % r.W + 0.5f) * 0.5f;
                    float cz = r.Z0 + (cell / r.W + 0.5f) * 0.5f;
                    double distance = (cx - meanX) * (cx - meanX) + (cz - meanZ) * (cz - meanZ);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        x = cx;
                        z = cz;
                    }
                }
            }
            Vector2 inward = new Vector2(r.MidX - x, r.MidZ - z);
            // Written as a negated comparison, this also catches a NaN magnitude. An entry point
            // within 0.01 m of the middle gets a fixed direction of +x, since there is nothing to
            // normalise.
            if (!(inward.sqrMagnitude > 0.0001f))
                return Vector2.right;
            return inward.normalized;
        }

        // What a look found at a patch, written to the status and told to the players near it once
        // it changes.
        private static string Summary(Raster g, int pieces, int enclosures)
        {
            // Raster cells are 0.5 m, so W * 0.5 and H * 0.5 are the patch's size in metres.
            float midX = 0.5f * (g.X0 + g.MaxX);
            float midZ = 0.5f * (g.Z0 + g.MaxZ);
            float width = g.W * 0.5f;
            float height = g.H * 0.5f;
            string text = FormattableString.Invariant($"{pieces} pieces in the water over {width:0} x {height:0} m: ");
            // With at least one enclosure, the count is the whole answer. It returns before any
            // key, status or message is touched.
            if (enclosures > 0)
                return text + string.Format("{0} closed ring{1}", enclosures, enclosures == 1 ? "" : "s");

            // weakest is the cell that comes closest to keeping the water out yet doesn't, and
            // source is the cell whose water it is measured against.
            int weakest = -1;
            int source = -1;
            for (int cell = 0; cell < g.Top.Length; cell++)
            {
                // Without an Over array, every cell counts as unreached. A blocked cell is passed
                // over unless the outside water reaches it.
                int over = g.Over != null ? g.Over[cell] : -1;
                if (!g.Covered[cell] || (g.Blocked[cell] && over < 0))
                    continue;
                // A reached cell is measured against the water that reaches it, when that water
                // needs more than the cell's own.
                int from = over >= 0 && g.Need[over] > g.Need[cell] ? over : cell;
                // A candidate has ground below the water and a low point at least IntoWall under
                // it. Among candidates, the smallest top minus need wins, which is the most
                // negative shortfall.
                if (g.Ground[cell] < g.Usual[from] && g.Low[cell] <= g.Usual[from] - IntoWall
                    && (weakest < 0 || g.Top[cell] - g.Need[from] < g.Top[weakest] - g.Need[source]))
                {
                    weakest = cell;
                    source = from;
                }
            }

            string said, toldKey, saidKey;
            if (weakest < 0)
            {
                said = "no closed ring: every piece in the water stands high enough, so the ring has a gap (or ends on ground lower than the water), or nothing is closed off";
                toldKey = said;
                saidKey = said;
            }
            else
            {
                float x = g.X0 + (weakest % g.W + 0.5f) * 0.5f;
                float z = g.Z0 + (weakest / g.W + 0.5f) * 0.5f;
                // A top within 0.01 m of the ground means no wall stands there, so the water runs
                // under rather than over.
                bool under = g.Top[weakest] <= g.Ground[weakest] + 0.01f;
                float top = g.Top[weakest];
                float ground = g.Ground[weakest];
                float usual = g.Usual[source];
                float need = g.Need[source];
                string water;
                if (source == weakest)
                {
                    water = "the water as drawn this level step";
                }
                else
                {
                    float sx = g.X0 + (source % g.W + 0.5f) * 0.5f;
                    float sz = g.Z0 + (source / g.W + 0.5f) * 0.5f;
                    water = FormattableString.Invariant($"the water that reaches it from ({sx:0.0}, {sz:0.0}), as drawn this level step");
                }
                if (under)
                {
                    said = FormattableString.Invariant($"no closed ring; at ({x:0.0}, {z:0.0}) the water gets under the walls: they don't reach the bed there (the ground at {ground:0.00}, the water at {usual:0.00}). Build them up from the bed, or raise the ground under them above {need:0.00}");
                }
                else
                {
                    // Example: top 9.80 against a need of 10.30 reads as 0.50 m short. The
                    // tide-and-surge figure is the need with Margin and the usual level taken off.
                    said = FormattableString.Invariant($"no closed ring; the lowest wall stands at {top:0.00} at ({x:0.0}, {z:0.0}), {need - top:0.00} m short of the {need:0.00} needed there ")
                        + FormattableString.Invariant($"({water} {usual:0.00}, the highest tide and surge {need - Margin - usual:0.00}, and {Margin:0.00} over)");
                }
                // toldKey changes when the weak cell, its top to the centimetre, or the kind of
                // failure changes. saidKey changes only with the kind and the position to the
                // metre, so the status is rewritten less often than players are told.
                toldKey = FormattableString.Invariant($"{weakest} {top:0.00} {under}");
                saidKey = FormattableString.Invariant($"{under} {x:0} {z:0}");
            }
            text += said;

            // Keys are per 8 m square of the patch's corner, so looks at patches starting in the
            // same square share one memory of what was said.
            long zone = CurrentField.Key((int)Math.Floor(g.X0 / 8f), (int)Math.Floor(g.Z0 / 8f));
            // Records the look count at which this square last got a summary.
            heardAt[zone] = looks;
            // The status line is written only the first time or when saidKey differs from the last
            // one kept for the square.
            if (!saidNear.TryGetValue(zone, out string saidBefore) || saidBefore != saidKey)
            {
                saidNear[zone] = saidKey;
                Status.Write(FormattableString.Invariant($"cofferdams: at ({midX:0}, {midZ:0}): ") + text);
            }
            // Players are told independently of the status, on their own key.
            if (!toldNear.TryGetValue(zone, out string toldBefore) || toldBefore != toldKey)
            {
                toldNear[zone] = toldKey;
                Tell(midX, midZ, FormattableString.Invariant($"Dalvavo: cofferdams near ({midX:0}, {midZ:0}): ") + said);
            }
            return text;
        }

        // The players within Told metres get the text in their console.
        private static void Tell(float x, float z, string text)
        {
            ZNet net = ZNet.instance;
            // Only the server tells anyone, since it is the one that sends to peers.
            if (net == null || !net.IsServer())
                return;
            Vector2 spot = new Vector2(x, z);
            foreach (ZNetPeer peer in net.GetPeers())
            {
                // Distance is horizontal only, from each ready peer's reference position; peers
                // farther than Told metres get nothing.
                if (peer != null && peer.IsReady() && Vector2.Distance(new Vector2(peer.m_refPos.x, peer.m_refPos.z), spot) <= Told)
                    net.RemotePrint(peer.m_rpc, text);
            }
            // The local player, when there is one, gets it through its own console rather than
            // over the network.
            Player player = Player.m_localPlayer;
            if (player != null && Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), spot) <= Told)
                global::Console.instance?.AddString(text);
        }

        /// <summary>
        /// Closes the current timing lap. The ticks since the last lap go to the given part, except
        /// those gathered in lapGround, which are booked to part 3 instead, and then both counters
        /// restart.
        /// </summary>
        private static void Lap(int part)
        {
            long now = Stopwatch.GetTimestamp();
            cost.Ticks[part] += now - lapAt - lapGround;
            cost.Ticks[3] += lapGround;
            lapAt = now;
            lapGround = 0L;
        }

        /// <summary>
        /// Ends a look's accounting with its total ticks.
        /// </summary>
        private static void Costed(long ticks)
        {
            cost.Ms = ticks * Perf.MsPerTick;
            // Before this, Bytes holds a starting reading, turned here into the bytes allocated
            // during the look. A negative value means bytes are not counted and is left as it is.
            if (cost.Bytes >= 0L)
                cost.Bytes = Perf.BytesNow() - cost.Bytes;
            // While Bench runs, the cost goes only to its list, so bench looks don't mix into the
            // meters or the recent averages.
            if (bench != null)
            {
                bench.Add(cost);
                return;
            }
            Perf.Look.Add(ticks, cost.Bytes, 1);
            for (int part = 0; part < PartNames.Length; part++)
                partMeters[part].Add(cost.Ticks[part], -1L, 1);
            // recent keeps the last 30 looks for LookCounts.
            recent.Enqueue(cost);
            while (recent.Count > 30)
                recent.Dequeue();
        }

        /// <summary>
        /// Returns null until some look has been costed.
        /// </summary>
        internal static string LookCounts()
        {
            if (recent.Count <= 0)
                return null;
            return Counts(recent.ToList(), FormattableString.Invariant($"a look on average, over the last {recent.Count}"));
        }

        private static string Counts(List<Cost> list, string over)
        {
            // Averages one count over the list; dividing by at least 1 makes an empty list give 0,
            // not an error.
            double Mean(Func<Cost, int> of)
            {
                return (double)list.Sum(of) / Math.Max(1, list.Count);
            }

            return FormattableString.Invariant($"{over}: {Mean(c => c.Players):0.#} players; {Mean(c => c.Objects):0} objects in their zones, {Mean(c => c.Pieces):0} pieces ")
                + FormattableString.Invariant($"({Mean(c => c.Read):0.#} read from their ZDOs, the rest as kept), {Mean(c => c.InWater):0.#} in the water; {Mean(c => c.Patches):0.#} patches laid ")
                + FormattableString.Invariant($"({Mean(c => c.Cells):0} cells, {Mean(c => c.Kept):0} of them from kept inputs; {Mean(c => c.Again):0.#} patches as before, their enclosures copied), {Mean(c => c.Enclosures):0.#} enclosures found; terrain records read ")
                + FormattableString.Invariant($"{Mean(c => c.Decoded):0.##}; zones' world ground worked out here {Mean(c => c.Made):0.##}, taken from the worker ahead {Mean(c => c.Ahead):0.##}");
        }

        internal static int Count
        {
            get { return live.Length; }
        }

        internal static Enclosure[] Live
        {
            get { return live; }
        }

        /// <summary>
        /// Returns null off the server or before the first look, when nothing has been kept yet.
        /// </summary>
        internal static string Keeping()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || looks <= 0)
                return null;
            return FormattableString.Invariant($"the server keeps {placed.Count} pieces, {grounds.Count} zones' ground ({ahead.Count} more worked out ahead), {inputs.Count} patches' inputs and {enclosed.Count} patches' enclosures for its looks");
        }

        // Runs n looks at (x, z) and reports what they cost, part by part.
        internal static string Bench(float x, float z, int n, bool cold, bool verify)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null)
                return "lookbench: not on the server of a loaded world";
            // Even with the cofferdam look off, the bench still runs if dams, pools or the log
            // drive want the rounds.
            bool looking = Enabled.Value && !crest;
            if (!looking && !DamsServer.Wanted && !KeptPoolsServer.Wanted && !LogDrive.Wanted)
                return "lookbench: nothing to look for ([Cofferdams], [Dams], [Pools] and [LogDrive] ServerDrive are all off, or NorgerWater draws the sea)";

            // The bench stands as a single looking point at the given spot, at height 0.
            List<Vector3> points = new List<Vector3> { new Vector3(x, 0f, z) };
            List<Cost> costs = new List<Cost>();
            int collections = GC.CollectionCount(0);
            int broadcasts = 0;
            long broadcastTicks = 0L;
            // Setting bench sends every Costed into costs. The finally clears it on every way out,
            // including the early return.
            bench = costs;
            try
            {
                for (int look = 0; look < n; look++)
                {
                    // A cold look starts from nothing, so every look pays the full cost, as the
                    // first one would.
                    if (cold)
                        Drop();
                    int before = costs.Count;
                    // A round that reports a change is followed by a broadcast, timed apart from
                    // the look.
                    if (Round(points, HydrologyClock.Now, Time.realtimeSinceStartup, looking))
                    {
                        long start = Stopwatch.GetTimestamp();
                        ConfigSync.Broadcast();
                        broadcastTicks += Stopwatch.GetTimestamp() - start;
                        broadcasts++;
                    }
                    // A round that costed nothing waited for something not yet ready, so the bench
                    // gives up and no report is built.
                    if (costs.Count == before)
                        return "lookbench: the look waits for " + (waiting ?? "the levels") + "; try again in a little while";
                }
            }
            finally
            {
                bench = null;
            }

            string plural = n == 1 ? "" : "s";
            string coldly = cold ? ", each cold (nothing kept)" : "";
            StringBuilder report = new StringBuilder(FormattableString.Invariant($"lookbench at ({x:0}, {z:0}), {n} look{plural}{coldly}: the first {costs[0].Ms:0.00} ms"));
            // The first look is reported on its own: unless cold, it may still be filling what
            // later looks reuse.
            List<Cost> after = costs.Skip(1).ToList();
            if (after.Count > 0)
            {
                List<float> times = after.Select(c => (float)c.Ms).ToList();
                report.Append(FormattableString.Invariant($", then {times.Average():0.00} ms mean, p95 {Perf.Percentile(times, times.Count, 0.95):0.00}, worst {Perf.Max(times):0.00}"));
            }
            report.Append(cold ? "" : " (the first with what the looks kept as it stood)");
            // The part figures come from the later looks, or from the single look when n is 1.
            List<Cost> counted = after.Count > 0 ? after : costs;
            report.Append(after.Count > 0 ? "\n  parts, the looks after the first (mean / p95 / worst ms):" : "\n  parts (ms):");
            for (int part = 0; part < PartNames.Length; part++)
            {
                int index = part;
                List<float> times = counted.Select(c => (float)(c.Ticks[index] * Perf.MsPerTick)).ToList();
                report.Append(FormattableString.Invariant($"\n    {PartNames[part]}: {times.Average():0.000} / {Perf.Percentile(times, times.Count, 0.95):0.000} / {Perf.Max(times):0.000}"));
                if (after.Count > 0)
                    report.Append(FormattableString.Invariant($" (the first {costs[0].Ticks[part] * Perf.MsPerTick:0.000})"));
            }
            if (broadcasts > 0)
                report.Append(FormattableString.Invariant($"\n    the broadcast after a look that changed something: {broadcasts} times, {broadcastTicks * Perf.MsPerTick / broadcasts:0.00} ms each"));
            report.Append("\n  ").Append(Counts(counted, after.Count > 0 ? "looked at, a look after the first on average" : "looked at"));
            if (after.Count > 0)
                report.Append("\n  ").Append(Counts(costs.Take(1).ToList(), "the first"));
            string bytes;
            // A negative byte count on the first look means the runtime doesn't report allocation.
            if (costs[0].Bytes >= 0L)
            {
                double meanKb = counted.Average(c => (double)c.Bytes) / 1024d;
                string first = after.Count > 0 ? FormattableString.Invariant($" (the first {costs[0].Bytes / 1024d:0} KB)") : "";
                bytes = FormattableString.Invariant($"{meanKb:0} KB a look{first}");
            }
            else
            {
                bytes = "not counted by this game's runtime";
            }
            report.Append("\n  bytes allocated: ").Append(bytes);
            report.Append(FormattableString.Invariant($"; {GC.CollectionCount(0) - collections} garbage collections during the bench"));
            if (verify)
                report.Append("\n  ").Append(Verify());
            return report.ToString();
        }

        /// <summary>
        /// Forgets everything the looks keep between rounds, so the next look works out all from
        /// nothing.
        /// </summary>
        private static void Drop()
        {
            ForgetAhead();
            placed.Clear();
            grounds.Clear();
            recordOf.Clear();
            inputs.Clear();
            enclosed.Clear();
            ahead.Clear();
        }

        // Works the last look out again from nothing and checks it against what was kept.
        private static string Verify()
        {
            // Needs a finished look whose zones and patches were recorded.
            if (zonesLooked == null || spell == null)
                return "verify: no look to check yet";
            float sea = ZoneSystem.instance.m_waterLevel;
            Ceilings(sea, out float ceilingLow, out float ceilingHigh);
            bool doors = DamsServer.Wanted;
            catching = LogDrive.Wanted;
            List<Box> keptWet = new List<Box>();
            List<(float, float, float, float)> keptExtents = new List<(float, float, float, float)>();
            List<Box> keptBanks = new List<Box>();
            List<Doorway> keptDoors = doors ? new List<Doorway>() : null;
            List<Box> freshWet = new List<Box>();
            List<(float, float, float, float)> freshExtents = new List<(float, float, float, float)>();
            List<Box> freshBanks = new List<Box>();
            List<Doorway> freshDoors = doors ? new List<Doorway>() : null;
            // The working cost is swapped out so the verify's own work is not booked into the last
            // look's cost; the finally puts it back.
            Cost saved = cost;
            cost = new Cost();
            freshGrounds.Clear();
            int zones = 0;
            int cells = 0;
            int enclosuresFound = 0;
            string differs;
            try
            {
                // Both passes run over the same zones and settings. The first, with fresh off,
                // uses what is kept; the second, with fresh on, works it out again.
                bool gathered = Gather(zonesLooked, sea, ceilingLow, ceilingHigh, doors, keptWet, keptExtents, keptBanks, keptDoors);
                fresh = true;
                gathered &= Gather(zonesLooked, sea, ceilingLow, ceilingHigh, doors, freshWet, freshExtents, freshBanks, freshDoors);
                fresh = false;
                // Either pass can find a zone's river surface not ready; then nothing is compared.
                if (!gathered)
                    return "verify: a zone's river surface is still being worked out; try again in a little while";

                // Each comparison runs only while the ones before found no difference, so the
                // first difference found is the one reported.
                differs = Differs("pieces in the water", keptWet, freshWet)
                    ?? Differs("pieces on the banks", keptBanks, freshBanks)
                    ?? Differs(keptDoors, freshDoors)
                    ?? (keptExtents.SequenceEqual(freshExtents) ? null : "the pieces' extents differ");

                // Only the ground of zones the last look touched, where Looked equals looks, is
                // compared.
                foreach (KeyValuePair<long, Ground> zone in grounds.Where(k => k.Value.Looked == looks).ToList())
                {
                    if (differs != null)
                        break;
                    // The zone key holds the x in its high 32 bits and the z in its low 32.
                    int zx = (int)(zone.Key >> 32);
                    int zz = (int)zone.Key;
                    fresh = true;
                    Ground again = GroundOf(zx, zz);
                    fresh = false;
                    differs = Differs(FormattableString.Invariant($"zone ({zx}, {zz})'s world ground"), zone.Value.Made, again.Made)
                        ?? Differs(FormattableString.Invariant($"zone ({zx}, {zz})'s ground as dug"), zone.Value.Now, again.Now)
                        ?? (zone.Value.Edited != again.Edited ? FormattableString.Invariant($"zone ({zx}, {zz})'s ground read as dug one way and not the other") : null);
                    zones++;
                }

                // The patches are laid from the pieces in the water and on the banks together, the
                // same on both sides.
                keptWet.AddRange(keptBanks);
                freshWet.AddRange(freshBanks);
                foreach ((float x0, float z0, int w, int h) in patchesLaid)
                {
                    if (differs != null)
                        break;
                    // Each patch recorded by the last look is laid twice, from kept and from fresh
                    // inputs, with fresh on only around the second call.
                    Raster kept = Lay(x0, z0, w, h, keptWet, sea, doors, keptDoors);
                    fresh = true;
                    Raster again = Lay(x0, z0, w, h, freshWet, sea, doors, freshDoors);
                    fresh = false;
                    if (kept == null || again == null)
                        return "verify: a zone's river surface is still being worked out; try again in a little while";
                    string at = FormattableString.Invariant($"the patch at ({x0:0.0}, {z0:0.0}), {w} x {h} cells: ");
                    differs = Differs(at, kept, again);
                    cells += w * h;
                    // The enclosures are checked only when the cofferdam look itself is on.
                    if (differs == null && Enabled.Value && !crest)
                    {
                        // Both rasters go through Hold first, since the Held and Over arrays are
                        // compared right after.
                        Hold(kept);
                        Hold(again);
                        List<(Enclosure, Raster)> keptRings = new List<(Enclosure, Raster)>();
                        List<(Enclosure, Raster)> freshRings = new List<(Enclosure, Raster)>();
                        Enclosed(kept, keptRings);
                        Enclose(again, freshRings);
                        differs = Differs(at + "held round a closed ring", kept.Held, again.Held)
                            ?? Differs(at + "reached by the water outside", kept.Over, again.Over)
                            ?? (keptRings.Count != freshRings.Count ? at + FormattableString.Invariant($"{keptRings.Count} enclosures against {freshRings.Count}") : null);
                        // Enclosures are paired by their order in the two lists, so the same rings
                        // found in a different order count as different.
                        for (int ring = 0; ring < keptRings.Count && differs == null; ring++)
                            differs = Differs(at + FormattableString.Invariant($"enclosure {ring}: "), keptRings[ring].Item1, freshRings[ring].Item1);
                        enclosuresFound += keptRings.Count;
                    }
                }
            }
            finally
            {
                // Reset again here, because a return or an exception inside the loops could leave
                // fresh on.
                fresh = false;
                freshGrounds.Clear();
                cost = saved;
            }

            // When nothing differs, the report says how much was compared, with the banks' boxes
            // counted among the pieces.
            if (differs == null)
            {
                int doorCount = keptDoors?.Count ?? 0;
                return FormattableString.Invariant($"verify: the same, bit for bit: {keptWet.Count} boxes of pieces ({doorCount} doors), {zones} zones' ground, {patchesLaid.Count} patches' rasters ({cells} cells, every array), where the water outside reaches in them and {enclosuresFound} enclosures found in them, kept against fresh");
            }
            return "verify: NOT the same: " + differs;
        }

        /// <summary>
        /// Compares the exact bits after widening to double, so 0 and -0 differ and a NaN equals
        /// the same NaN. An == test would give the opposite in both cases.
        /// </summary>
        private static bool Same(float a, float b)
        {
            return BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
        }

        private static bool Same(Vector3 a, Vector3 b)
        {
            return Same(a.x, b.x) && Same(a.y, b.y) && Same(a.z, b.z);
        }

        private static string Differs(string what, float[] a, float[] b)
        {
            // Two missing arrays count as the same; one missing reports which kind of difference
            // it is.
            if (a == null || b == null)
                return a != b ? what + ": kept on one side only" : null;
            if (a.Length != b.Length)
                return FormattableString.Invariant($"{what}: {a.Length} values against {b.Length}");
            for (int i = 0; i < a.Length; i++)
            {
                if (!Same(a[i], b[i]))
                    return FormattableString.Invariant($"{what} at {i}: {a[i]:R} kept against {b[i]:R} fresh");
            }
            return null;
        }

        private static string Differs(string what, bool[] a, bool[] b)
        {
            if (a == null || b == null)
                return a != b ? what + ": kept on one side only" : null;
            if (a.Length != b.Length)
                return FormattableString.Invariant($"{what}: {a.Length} values against {b.Length}");
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return FormattableString.Invariant($"{what} at {i}: {a[i]} kept against {b[i]} fresh");
            }
            return null;
        }

        private static string Differs(string what, int[] a, int[] b)
        {
            if (a == null || b == null)
                return a != b ? what + ": kept on one side only" : null;
            if (a.Length != b.Length)
                return FormattableString.Invariant($"{what}: {a.Length} values against {b.Length}");
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return FormattableString.Invariant($"{what} at {i}: {a[i]} kept against {b[i]} fresh");
            }
            return null;
        }
    }
}
