/*
 * Runs the test kit's heavier work: laying logs across a river by walking its points upstream,
 * taking away what the kit marked and levelling its noted digging back, and the `kit torture` run.
 * That run builds dams, logs and kept pools, breaches the dams on a schedule, and samples frame
 * times and named meters as it goes. Long work runs as jobs: each is an IEnumerator<float> whose
 * yielded value is the seconds to wait. Start queues a job and Update steps it from the server's
 * update. Torture shares static state with Update: while `measure` is set, Update adds frame times
 * to it, and `tortured` blocks a second run. In lab mode Torture moves the server's reference
 * position, and Leave puts it back. `digs` is the shared record of digging strokes: Clear counts
 * them and Restore consumes them.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using static System.FormattableString;
using static Dalvavo.Diagnostics;

namespace Dalvavo;

/// The test kit's dams, logs and timing runs, and the clearing after them.
internal static partial class TestKit
{
    /// Levels the kit's noted digging back within a radius, a stroke a frame
    static IEnumerator<float> Restore(Vector3 at, float radius, HashSet<int> ids, bool lab)
    {
        // Picks the noted strokes within the flat radius of `at`, only those with the given ids
        // when a set is passed (null means every kit stroke); the list keeps the order of digs.
        List<Dug> back = digs.Where(d => (ids == null || ids.Contains(d.Id)) && Flat(new Vector2(d.X - at.x, d.Z - at.z)) <= radius).ToList();
        if (back.Count == 0) yield break;
        // Taken out of the record before any levelling, so a clear started meanwhile doesn't level
        // the same strokes again; those that can't be reached are put back below.
        digs.RemoveAll(back.Contains);
        int n = 0, skipped = 0;
        for (int k = back.Count - 1; k >= 0; k--) // newest first, so an overlap settles back to the older mark
        {
            Dug d = back[k];
            // No heightmap there means that spot isn't loaded: the stroke is counted as skipped
            // and reinserted at the front of digs, so a later clear from nearer still finds it.
            if (Heightmap.FindHeightmap(new Vector3(d.X, 0, d.Z)) == null) { skipped++; digs.Insert(0, d); continue; }
            // The stroke turned back to level, at that spot's height noted before
            Stroke(d.Op, new Vector3(d.X, d.Before - d.Op.m_settings.m_levelOffset, d.Z));
            n++;
            // Yielding 0 makes Update wake this job again on its next call, so one stroke is
            // applied per update.
            yield return 0;
        }
        Say($"kit clear: {n} strokes of the kit's digging levelled back to the heights noted before"
          + (skipped > 0 ? $"; {skipped} out of the loaded zones left as they are (clear again from nearer)" : ""), lab);
    }

    static string Logs(Vector3 at, int n)
    {
        // Counts outside 1..MaxLogs are refused before any river work.
        if (n is < 1 or > MaxLogs) return $"kit logs [n]: 1 to {MaxLogs}";
        CurrentField.Lines net = CurrentField.Lines.For(WorldGenerator.instance);
        if (net == null) return "kit logs: the rivers' points aren't worked out yet";
        // Looks for a river point within Near of the flat position; a negative index means there
        // is none.
        int i = net.Segment(at.x, at.z, Near, out _);
        if (i < 0) return Invariant($"kit logs: no river within {Near:0} m");
        // The batch's id is set on every log as its kit mark, so a clear by id finds them.
        int id = NextId(at);
        // The walk passes over the first CheckMost metres upstream before the first row.
        int laid = LayLogs(net, i, CheckMost, n, id, out Vector2 first, out string why);
        if (laid > 0) return Invariant($"kit logs {id}: {laid} {LogName} laid in river {net.River(i)} from ({first.x:0}, {first.y:0}) up, upstream of you") + (laid < n ? $" (asked for {n}: {why})" : "") + "; the server's drive takes them up within a few seconds (`dalvavo drive`)";
        return "kit logs: " + why;
    }

    /// Logs side by side across the river, walking upstream from a point. Returns how many went in,
    /// where the first one lies, and `why` no more could be laid.
    static int LayLogs(CurrentField.Lines net, int i, float skip, int n, int id, out Vector2 first, out string why)
    {
        first = Vector2.zero; why = null;
        // With no such prefab in the game, nothing is laid and why says so.
        Shape s = ShapeOf(LogName, true);
        if (s == null) { why = $"no {LogName} in this game"; return 0; }
        float across = Math.Max(s.Width, Math.Max(s.Height, s.Thick)); // its length
        // The spacing unit is the log's smallest dimension, held at Embed or more; logs in a row
        // sit 1.5 of it apart.
        float down = Math.Max(Embed, Math.Min(s.Width, Math.Min(s.Height, s.Thick)));
        // The shape's own axis of its longest dimension: Width maps to forward or right by AlongZ,
        // Height to up, Thick to the other horizontal axis. The rotation below turns this axis
        // onto the flow.
        Vector3 lay = s.Width >= s.Height && s.Width >= s.Thick ? (s.AlongZ ? Vector3.forward : Vector3.right) :
          s.Height >= s.Thick ? Vector3.up : (s.AlongZ ? Vector3.right : Vector3.forward);
        // walked is the distance followed upstream so far; next is the walked distance at which
        // the next row may go, starting at skip.
        int laid = 0; float walked = 0, next = skip;
        // Ends once n are laid, once more than skip + LogReach has been walked, or after 12000
        // steps.
        for (int cur = i, step = 0; cur >= 0 && laid < n && walked <= skip + LogReach && step < 12000; step++)
        {
            // Up gives the neighbouring point that flows into cur, or -1 at the river's head.
            int up = Up(net, cur);
            if (up < 0) { why = "the river ends upstream"; break; }
            walked += Flat(new Vector2(net.X(up) - net.X(cur), net.Z(up) - net.Z(cur)));
            cur = up;
            // Points short of the next row, marked Skip, or in a lake are passed over but still
            // add to walked.
            if (walked < next || net.Skip(cur) || net.Lake(cur)) continue;
            next = walked + across * 1.5f; // a log's length and a half between rows
            Vector2 p = new Vector2(net.X(cur), net.Z(cur));
            int pp = net.Next(cur);
            // dn points downstream, toward the point this one flows to; with no next point or one
            // within 1 cm, +z is used so the rotation stays defined.
            Vector2 dn = pp >= 0 ? new Vector2(net.X(pp), net.Z(pp)) - p : Vector2.up;
            dn = dn.sqrMagnitude > 1e-4f ? dn.normalized : Vector2.up;
            // dn turned a quarter turn counterclockwise: the across-river direction.
            Vector2 side = new Vector2(-dn.y, dn.x);
            float surface = WaterNow(p);
            // No water height here means no row at this point.
            if (float.IsNaN(surface)) continue;
            // Logs in a row: half width 3 m and down 1 m gives 1 + (int)(2 * 1.5 / 1.5) = 3; a
            // half width of 1.5 m or less gives 1; wide rivers stop at 8.
            int across_n = Mathf.Clamp(1 + (int)(2 * Math.Max(0, net.HalfWidth(cur) - 1.5f) / (1.5f * down)), 1, 8);
            // Carries the log's long axis onto the flow, so each log lies along the current and
            // the row stands side by side across it.
            Quaternion rot = Quaternion.FromToRotation(lay, new Vector3(dn.x, 0, dn.y));
            for (int a = 0; a < across_n && laid < n; a++)
            {
                // Offsets are centred on the river point, 1.5 × down apart: 3 logs with down 1 m
                // sit at -1.5, 0 and +1.5 m along side.
                Vector2 at = p + side * ((a - 0.5f * (across_n - 1)) * 1.5f * down);
                float ground = Ground(at);
                if (ground > surface - 0.4f) continue; // too shallow for a log
                if (laid == 0) first = at;
                // The rotated Middle is taken off, so the shape's middle rather than its pivot
                // lands 0.2 m under the surface; kind 4 is what Clear counts as logs.
                Make(s, new Vector3(at.x, surface - 0.2f, at.y) - rot * s.Middle, rot, id, 4, 0, 0);
                laid++;
            }
        }
        // Fills why only when the loop ended short without a break having given a reason.
        if (laid < n && why == null) why = laid == 0 ? "no water deep enough for a log up the river from here" : Invariant($"the {LogReach:0} m of river up from there had room for no more (shallows under 0.4 m, lakes and the river's narrowness leave no places)");
        return laid;
    }
    static int Up(CurrentField.Lines net, int i)
    {
        // A point is upstream of i when its Next is i; only the index neighbours are checked, i+1
        // before i-1.
        if (i + 1 < net.Count && net.Next(i + 1) == i) return i + 1;
        if (i > 0 && net.Next(i - 1) == i) return i - 1;
        return -1;
    }

    /// Logs through the log drive's own spawn, then marked the kit's: the logs round the place
    /// that weren't there before the spawn.
    static string LabLogs(Vector2 p, int n, int id)
    {
        // Logs are told apart from other objects by the stable hash of LogName, which their ZDOs
        // carry as prefab.
        int logPrefab = LogName.GetStableHashCode();
        Vector3 at = new Vector3(p.x, 0, p.y);
        HashSet<ZDOID> before = new HashSet<ZDOID>();
        List<ZDO> nearBy = new List<ZDO>();
        // Notes each log already in the sectors round the spot's zone before the spawn, so only
        // those that appear after it get marked.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(3, 0, false), nearBy, null);
        foreach (ZDO z in nearBy) if (z.GetPrefab() == logPrefab) before.Add(z.m_uid);
        string said = LogDrive.Spawn(p.x, p.y, n, false);
        nearBy.Clear();
        // The same query again, now with the spawned logs in it.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(3, 0, false), nearBy, null);
        int marked = 0;
        // New ones get the batch id as KitKey and kind 4, so Clear counts and removes them like
        // laid logs.
        foreach (ZDO z in nearBy) if (z.GetPrefab() == logPrefab && !before.Contains(z.m_uid)) { z.Set(KitKey, id); z.Set(KindKey, 4); marked++; }
        return Invariant($"{said} ({marked} marked the kit's)");
    }

    static string Clear(Vector3 at, float radius, bool ground, bool lab, HashSet<int> ids = null)
    {
        // The negated test also turns away a NaN radius.
        if (!(radius > 0)) return "kit clear [radius] [ground]: up to 1000 m (400 if not given)";
        // Counts removed parts by kind: 1 wall pieces, 2 doors, 3 filling stones, 4 logs; kinds
        // are clamped into 0..4, so any at 0 or below go in slot 0.
        int[] left = new int[5];
        foreach (Part p in Parts(at, radius))
            if (ids == null || ids.Contains(p.Id)) { Remove(p.Zdo); left[Math.Max(0, Math.Min(4, p.Kind))]++; }
        // The strokes Restore would level: same circle, same ids.
        int dug = digs.Count(d => (ids == null || ids.Contains(d.Id)) && Flat(new Vector2(d.X - at.x, d.Z - at.z)) <= radius);
        // Levelling runs as its own job, a stroke per update, so this returns before the ground is
        // back.
        if (ground && dug > 0) Start("kit clear ground", Restore(at, radius, ids, lab), lab);
        string summary = Invariant($"kit clear: within {radius:0} m, {left[1]} wall pieces, {left[2]} doors, {left[3]} filling stones and {left[4]} logs the kit made taken away") + (left[0] > 0 ? Invariant($" (and {left[0]} other things marked the kit's)") : "");
        if (dug == 0) return summary + "; no digging of the kit's noted here this session" + (lab ? "" : " (anything the kit made farther off than your game has loaded isn't seen: clear again from nearer)");
        return summary + (ground ? Invariant($"; levelling back {dug} strokes of its digging (square by square, to the ground noted under each before: not exact)") : Invariant($"; its digging stays ({dug} strokes): `dalvavo kit clear {radius:0} ground` levels it back, square by square, to the heights noted before (not exact)"));
    }

    /// The meters a `kit torture` follows, each found by a delegate when first read
    static Measure Follow()
    {
        // The Find delegates run only in Take, so a meter that doesn't exist yet fails nothing
        // here.
        Measure measuring = new();
        to("Dalvavo's own update, a frame", () => Perf.Update);
        to("the level step (RiverLevels.Tick)", () => Perf.LevelsTick);
        to("the server's look (Cofferdams.ServerUpdate)", () => Perf.Look);
        to("the surge's tick (WaterNet.Tick)", () => Perf.Surge);
        to("the dams' tick", () => Perf.Named("Dams' tick (WaterNet.Tick)"));
        to("the kept pools' tick", () => Perf.Named("KeptPools' tick (WaterNet.Tick)"));
        to("the log drive (LogDrive.ServerUpdate)", () => Perf.Named("the log drive (LogDrive.ServerUpdate: finding drifting things, their steps)"));
        to("the sea's sheets, a frame (TideLevels.Update)", () => Perf.Sheets);
        to("own water surfaces, a frame (BuiltSurfaces)", () => Perf.OwnWater);
        return measuring;
        // Local function: appends a labelled finder to measuring.Parts; C# allows it to be
        // declared after the return.
        void to(string label, Func<Perf.Meter> find) => measuring.Parts.Add(new Followed { Label = label, Find = find });
    }

    /// Adds a sample: every meter's new calls since the last one taken, and the most dams,
    /// kept pools and surge fronts seen at once
    static void Take(Measure m, long now)
    {
        foreach (Followed fo in m.Parts)
        {
            // The meter is looked up once and cached; a null result isn't cached, so Find is tried
            // again at the next sample.
            Perf.Meter meter = fo.Meter ?? (fo.Meter = fo.Find());
            if (meter == null) continue;
            long calls = meter.Lifetime().calls;
            if (fo.Seen < 0) { fo.Seen = calls; continue; } // first sight: nothing before it
            // span is the calls since the previous sample.
            long span = calls - fo.Seen;
            fo.Seen = calls;
            if (span <= 0) continue;
            List<float> spans = meter.Recent(now).Ms;
            // Takes only as many of the ring's last times as there were new calls: 50 new calls
            // with 30 kept adds those 30 and 20 to Lost.
            int take = (int)Math.Min(span, spans.Count);
            fo.Ms.AddRange(spans.GetRange(spans.Count - take, take));
            fo.Lost += span - take; // calls the meter's own ring let go before they were read
        }
        // These keep the peak seen at any sample, not an average.
        m.MostFronts = Math.Max(m.MostFronts, WaterNet.Fronts);
        m.MostDams = Math.Max(m.MostDams, Dams.Live.Length);
        m.MostPools = Math.Max(m.MostPools, KeptPools.Count);
    }
    /// <summary>
    /// An empty list prints "none" rather than reaching Average, which throws on an empty sequence.
    /// </summary>
    static string Stats(List<float> ms) => ms.Count == 0 ? "none" : Invariant($"mean {ms.Average():0.000} ms, p95 {Perf.Percentile(ms, ms.Count, 0.95):0.000}, worst {Perf.Max(ms):0.00} ({ms.Count} samples)");
    static string Summary(Measure m, float seconds, int readings, string made)
    {
        // A header with the run's length, reading count and peaks, then one line per meter.
        System.Text.StringBuilder said = new System.Text.StringBuilder(
          Invariant($"kit torture: the summary over {seconds / 60f:0.0} min ({readings} readings of `dalvavo perf` above it in this file); {made}; ") +
          Invariant($"at most {m.MostDams} dams, {m.MostPools} kept pools and {m.MostFronts} surge fronts at once:"));
        said.Append("\n  the frame (Unity's, the whole game): ").Append(Stats(m.Frames));
        // Meters never found print "not in this game".
        foreach (Followed f in m.Parts) said.Append("\n  ").Append(f.Label).Append(": ").Append(f.Meter == null ? "not in this game" : Stats(f.Ms)).Append(f.Lost > 0 ? Invariant($" ({f.Lost} more let go by the meter's ring before they were read)") : "");
        return said.ToString();
    }

    /// Starts a `kit torture`: dams, logs and kept pools round a place, breached one by one while
    /// the frame and the meters are measured
    static string StartTorture(Vector3 at, bool keep, float minutes, bool lab)
    {
        // tortured stays set until Torture's finally clears it, so only one run goes at a time.
        if (tortured) return "kit torture: one is running (`dalvavo kit stop` ends it)";
        // Negated comparisons so that NaN minutes fail too.
        if (!(minutes >= 1) || !(minutes <= AuditMost)) return "kit torture [keep] [minutes]: 1 to 30 minutes (4 if not given)";
        tortured = true;
        Start("kit torture", Torture(at, keep, minutes, lab), lab);
        return Invariant($"kit torture: setting up round ({at.x:0}, {at.z:0}): up to 8 dams within 300 m and inside the 3 x 3 zones the server looks at round it, 3 kept pools, logs above 4 dams, a breach every 15 s from a minute in; ") + Invariant($"`dalvavo perf` to the status file every 30 s for {minutes:0.#} min, then a summary{(keep ? "" : ", then `kit clear` and its digging levelled back")}. Each step is said here and in Dalvavo-stream.txt");
    }
    static IEnumerator<float> Torture(Vector3 at, bool keep, float minutes, bool lab)
    {
        // The finally runs when the iterator ends or is disposed part way, so the flag, measure
        // and reference position are reset even after a yield break.
        try
        {
            if (lab)
            {
                // Moves the server's reference position onto the spot so its zones load, saving
                // the old one for Leave.
                labWas = ZNet.instance.GetReferencePosition();
                ZNet.instance.SetReferencePosition(at);
                labAt = at;
                int waited = 0;
                // Polls once a second, up to 180 times, for the zone, the river points and
                // Cofferdams.Plan.
                while (waited < 180 && (!ZoneSystem.instance.IsZoneLoaded(at) || CurrentField.Lines.For(WorldGenerator.instance) == null || Cofferdams.Plan == null)) { yield return 1f; waited++; }
                if (waited >= 180) { Say("kit torture: after 3 min the zones or the rivers' points still aren't ready round there; stopped", true); yield break; }
                // at came in with y 0; this takes the ground height now that the zone is loaded.
                at.y = Ground(new Vector2(at.x, at.z));
                Say(Invariant($"kit torture: the server stands at ({at.x:0}, {at.z:0}) (its zones loaded in {waited} s)"), true);
            }
            CurrentField.Lines net = CurrentField.Lines.For(WorldGenerator.instance);
            Shape wall = FirstShape(WallNames);
            if (net == null || wall == null) { Say(net == null ? "kit torture: the rivers' points aren't worked out yet" : "kit torture: no stone wall piece in this game", lab); yield break; }
            // Up to 8 dams on the river points within 300 m, nearest first
            List<DamPlan> plans = new();
            List<int> near = new();
            net.In(at.x - 300f, at.z - 300f, at.x + 300f, at.z + 300f, near);
            near = near.Where(i => !net.Skip(i) && !net.Lake(i) && net.Next(i) >= 0 && Flat(new Vector2(net.X(i) - at.x, net.Z(i) - at.z)) <= 300f).OrderBy(i => Flat(new Vector2(net.X(i) - at.x, net.Z(i) - at.z))).ToList(); // the index query scans its own bounding rectangle, not its circle
            int tried = 0;
            foreach (int i in near)
            {
                // Stops at 8 plans or MaxPieces tries; points passed over for nearness aren't
                // tries.
                if (plans.Count == 8 || tried >= MaxPieces) break;
                Vector2 p = new Vector2(net.X(i), net.Z(i));
                if (plans.Any(o => Flat(o.Mid - p) < 70f)) continue; // each structure once
                tried++;
                DamPlan plan = PlanDam(net, i, 0.5f, 2f, wall, out string why);
                // A plan is kept only if InLook accepts it, it spans 50 or less, has at most
                // MaxLogs slots, nothing blocks it, and no kit part lies within CheckMost of its
                // middle.
                if (plan != null && InLook(at, plan, wall) && plan.Left + plan.Right <= 50 && plan.Slots.Count <= MaxLogs && Blocked(plan, wall, lab) == null && !Parts(new Vector3(plan.Mid.x, 0, plan.Mid.y), CheckMost).Any()) plans.Add(plan);
                // Yields every 8 tries so the planning spreads over several updates.
                if (tried % 8 == 0) yield return 0;
            }
            if (plans.Count == 0) { Say(Invariant($"kit torture: no river within 300 m takes a wall ({tried} places tried); stopped"), lab); yield break; }
            // Ids are handed out one after another: one per dam, per log batch and per pool; ids
            // gathers them so the closing clear removes only this run's things.
            int id = NextId(at);
            HashSet<int> ids = new();
            List<(int id, DamPlan plan)> dams = new();
            foreach (DamPlan plan in plans) { Build(plan, wall, id); ids.Add(id); dams.Add((id, plan)); Say(Words(plan, wall, id), lab); id++; yield return 0; }
            int logs = 0;
            // Logs go only above the first 4 dams.
            foreach ((int damId, DamPlan plan) in dams.Take(4))
            {
                if (lab)
                {
                    // A point AuditMost back along plan.Down from the dam's middle, where the
                    // drive's spawn puts the logs.
                    Vector2 p = plan.Mid - plan.Down * AuditMost;
                    Say($"kit torture: logs {id}: {LabLogs(p, 20, id)}", true);
                }
                else
                {
                    // 20 logs from the dam's own river point, passing over the first 25 m.
                    int laid = LayLogs(net, plan.Point, 25, 20, id, out Vector2 first, out string why);
                    Say(laid > 0 ? Invariant($"kit torture: logs {id}: {laid} above kit dam at ({plan.Mid.x:0}, {plan.Mid.y:0}), from ({first.x:0}, {first.y:0}) up") : $"kit torture: no logs above the dam at ({plan.Mid.x:0}, {plan.Mid.y:0}): {why}", false);
                    logs += laid;
                }
                // Each batch takes an id even when none were laid.
                ids.Add(id); id++;
            }
            int pools = 0;
            List<Job> poolJobs = new();
            // Stops after 3 pools; a dam with no place for one is passed over for the next.
            foreach ((int _, DamPlan plan) in dams)
            {
                if (pools == 3) break;
                PoolPlan spot = PlanPoolBy(plan, out string poolWhy);
                if (spot == null) { Say(Invariant($"kit torture: no kept pool beside the dam at ({plan.Mid.x:0}, {plan.Mid.y:0}): {poolWhy}"), lab); continue; }
                // Each recipe runs as its own job; kept in poolJobs so the teardown can drop them.
                poolJobs.Add(Start($"kit pool {id}", Recipe(spot, id, lab), lab));
                ids.Add(id); id++; pools++;
                yield return 0;
            }

            // The frame every update (in Update), the meters every 10 s, a breach every 15 s from a
            // minute in and `dalvavo perf` to the status file every 30 s
            Measure m = measure = Follow();
            // The baseline: later samples count only calls made from here on.
            Take(m, Stopwatch.GetTimestamp());
            float start = Time.realtimeSinceStartup, end = start + minutes * 60f, nextTake = start + 10f, nextReading = start + AuditMost;
            int breached = 0, readings = 0;
            Say(Invariant($"kit torture: {dams.Count} dams, {(lab ? "20 logs a dam above 4" : $"{logs} logs")}, {pools} kept pools under way; measuring for {minutes:0.#} min"), lab);
            while (Time.realtimeSinceStartup < end)
            {
                float now = Time.realtimeSinceStartup;
                // Breach k is due at 60 + 15k s (60, 75, 90 s…), at most one per pass.
                if (breached < dams.Count && now >= start + 60f + 15f * breached)
                {
                    // A hole every third breach, the rest a breach of 4 or 8
                    int damId = dams[breached].id;
                    DamPlan plan = dams[breached].plan;
                    // This dam's kit pieces within 60 m of its middle, logs (kind 4) left out.
                    List<Part> results = Parts(new Vector3(plan.Mid.x, 0, plan.Mid.y), 60f).Where(p => p.Id == damId && p.Kind != 4).ToList();
                    // The server's own record of that dam, used only for the report.
                    Dams.Dam map = DamFor(plan);
                    string how;
                    // By index: 0 → breach of 4, 1 → hole, 2 → breach of 8, 3 → breach of 4, and
                    // so on.
                    if (results.Count == 0) how = $"kit dam {damId}: none of its pieces seen here";
                    else if (breached % 3 == 1) how = Hole(results, null, lab);
                    else how = Breach(results, 0f, breached % 3 == 0 ? 4f : 8f, lab);
                    Say(Invariant($"kit torture: breach {breached + 1} at {now - start:0} s: ") + how + (map != null ? Invariant($" (the server had it as dam {map.Id}, {Verdict(map)})") : " (the server had no dam there)"), lab);
                    breached++;
                }
                if (now >= nextTake) { nextTake = now + 10f; Take(m, Stopwatch.GetTimestamp()); }
                // Each reading goes to the status file; outside lab a short line also goes to the
                // console.
                if (now >= nextReading) { nextReading = now + AuditMost; readings++; Status.Write(Invariant($"kit torture: reading {readings} at {now - start:0} s ({Dams.Live.Length} dams, {KeptPools.Count} kept pools, {WaterNet.Fronts} surge fronts running):\n") + Diagnostics.Perf()); if (!lab) ((Terminal)Console.instance)?.AddString(Invariant($"Dalvavo: kit torture: reading {readings} at {now - start:0} s to Dalvavo-stream.txt ({WaterNet.Fronts} surge fronts running)")); }
                // Wakes four times a second to check the schedule.
                yield return 0.25f;
            }
            // A last sample catches the calls since the previous one.
            Take(m, Stopwatch.GetTimestamp());
            // Stops the frame sampling in Update before the summary is built.
            measure = null;
            string said = Summary(m, Time.realtimeSinceStartup - start, readings, Invariant($"{dams.Count} kit dams, {pools} kept pool recipes, {(lab ? "logs from drivespawn" : $"{logs} logs")}, {breached} breaches"));
            Status.Write(said);
            if (!lab) foreach (string line in said.Split('\n')) ((Terminal)Console.instance)?.AddString("Dalvavo: " + line.Trim());
            // yield break still runs the finally, so the flag and reference position are reset
            // with everything kept.
            if (keep) { Say("kit torture: kept (`dalvavo kit clear` takes it away)", lab); yield break; }
            // Dropping the pool jobs from the list stops their recipes before the clear.
            foreach (Job job in poolJobs) jobs.Remove(job);
            // Clears only this run's ids within 400 m and starts the levelling job; the wait after
            // it holds back the finally, and so Leave, until that job is gone.
            Say(Clear(at, 400, true, lab, ids), lab);
            while (jobs.Any(j => j.Name == "kit clear ground")) yield return 0.5f;
        }
        finally
        {
            measure = null; tortured = false; Leave();
        }
    }
    static PoolPlan PlanPoolBy(DamPlan plan, out string why)
    {
        // The dam's record is passed on so PlanPool plans round it; the spot lies CheckMost back
        // along Down from its middle and AuditMost to the side along Across.
        Dams.Dam map = DamFor(plan);
        Vector2 backPt = plan.Mid - plan.Down * CheckMost;
        return PlanPool(new Vector3(backPt.x + plan.Across.x * AuditMost, 0, backPt.y + plan.Across.y * AuditMost), map, out why, true);
    }

    /// Puts the server's reference position back where it was before a run without the player
    /// role; the zones the run loaded stay
    static void Leave()
    {
        // labView is cleared on every call; the reference position is put back only if a lab run
        // set labAt.
        labView = null;
        if (labAt == null) return;
        labAt = null;
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(labWas);
    }

    /// Adds the place the test kit works at without the player role, while it does
    internal static void Around(List<Vector3> around) { if (labAt is Vector3 lab) around.Add(lab); }

    /// `kit torture`, `kit base` and `kit clear` round a given place, without the player role,
    /// and `kit stop` and `kit test`
    internal static string Lab(string args)
    {
        // Spaces split the words, empty ones dropped.
        string[] f = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string mode = f.Length > 0 ? f[0].ToLowerInvariant() : "";
        if (mode == "stop") return Stop();
        if (mode == "test") return LayoutTest();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Other modes need torture, clear or base and two numbers x and z (NaN refused); stop and
        // test are checked first and need no place.
        if (mode is not ("torture" or "clear" or "base") || f.Length < 3 || !float.TryParse(f[1], System.Globalization.NumberStyles.Float, inv, out float x) || !float.TryParse(f[2], System.Globalization.NumberStyles.Float, inv, out float z) || float.IsNaN(x) || float.IsNaN(z)) return "kit torture x z [keep] [minutes] | kit base x z [pieces] [objects] [minutes] [every] | kit clear x z [radius] [ground] | kit stop | kit test: the test kit's torture or heavy base round (x, z) on a server with nobody there, or what it made taken away";
        string[] rest = f.Skip(3).ToArray();
        // y stays 0 here; a torture sets the ground height once its zone has loaded.
        var at = new Vector3(x, 0, z);
        try
        {
            if (mode == "base") return StartBase(at, rest);
            // Torture defaults to 4 minutes; clear defaults to a 400 m radius, capped at 1000 m.
            return mode == "torture" ? StartTorture(at, Has(rest, "keep"), Number(rest, 0, 4), true)
              : Clear(at, Math.Min(Number(rest, 0, 400), 1000f), Has(rest, "ground"), true);
        }
        catch (Exception error) { return $"kit {mode}: failed ({error.GetBaseException().Message})"; }
    }

    static Job Start(string name, IEnumerator<float> steps, bool lab)
    {
        // Wake starts at 0, so the job first steps on the next Update; it is returned so a caller
        // can drop it later.
        Job job = new() { Name = name, Steps = steps, Lab = lab };
        jobs.Add(job);
        return job;
    }

    /// Runs the jobs that are waiting their turn, from the server's own update
    internal static void Update(float now)
    {
        // ScenarioTick runs every update, before any job.
        ScenarioTick();
        if (measure != null)
        {
            // Frame time in ms from the unscaled delta, sampled only while a torture measures.
            measure.Frames.Add(Time.unscaledDeltaTime * 1000f);
        }
        // Count is read on every pass, so a job started during a step (such as Clear starting its
        // levelling) runs in this same call.
        for (int i = 0; i < jobs.Count; i++)
        {
            Job job = jobs[i];
            // Current is the seconds to wait: 0 means the next update, 1f a second later; negative
            // values count as 0.
            if (now < job.Wake) continue;
            bool more;
            // An exception ends the job with a message rather than escaping into the server's
            // update.
            try { more = job.Steps.MoveNext(); }
            catch (Exception error)
            {
                more = false;
                Say(job.Name + ": failed (" + error.GetBaseException().Message + ")", job.Lab);
            }
            if (!more)
            {
                // Dispose runs the iterator's finally; i-- keeps the job that moves into this slot
                // from being skipped.
                job.Steps.Dispose();
                jobs.Remove(job);
                i--;
            }
            else job.Wake = now + Math.Max(0, job.Steps.Current);
        }
    }
}
