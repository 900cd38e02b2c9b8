#nullable disable
namespace Dalvavo;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

internal static partial class TestKit
{
    /// <summary>
    /// What a scenario step did: whether it was done, the line it says, and for a done step
    /// what it adds to the dump's counts and the assertion it leaves to follow. A refused step
    /// that Stops ends the run.
    /// </summary>
    private sealed class Outcome
    {
        public bool Done;
        public string Said;
        public bool Stops;
        public Action<SceneDump.Json> Counts;
        public Assertion Then;
    }

    /// <summary>
    /// One piece's place in a dam plan: its course (row from the bottom), its index along the
    /// course, how far along the axis it sits, and the middle of the piece.
    /// </summary>
    private sealed class Slot
    {
        public int Course, Index;
        public float Along;
        public Vector3 Middle;
    }

    /// <summary>
    /// A piece a run took off a wall, with where it stood, so it can be put back as it was.
    /// </summary>
    private sealed class Gone
    {
        public int Id, Course, Index;
        public float Along;
        public Vector3 Position;
        public Quaternion Rotation;
    }
}

internal static partial class TestKit
{
    /// <summary>
    /// A scenario's steps, one after the other, for a run that Begin made current: the server stands
    /// at the run's place first (a lab run), the frames start once it is ready, and each step is
    /// booked in the run's events with what it did, or made a finding when it couldn't be done.
    /// When the steps are over the frames see the run out.
    /// </summary>
    private static IEnumerator<float> Steps(Run r, bool lab)
    {
        var script = r.Script;
        bool placed = !float.IsNaN(r.At.x) && !float.IsNaN(r.At.z);
        if (lab)
        {
            // The reference position is moved so the server loads the zones round the place; the
            // old one is kept for Leave.
            labWas = ZNet.instance.GetReferencePosition();
            if (placed) { ZNet.instance.SetReferencePosition(r.At); labAt = r.At; }
            int waited = 0;
            while (waited < 180 && (placed && !ZoneSystem.instance.IsZoneLoaded(r.At) || CurrentField.Lines.For(WorldGenerator.instance) == null || Cofferdams.Plan == null)) { yield return 1f; waited++; }
            if (waited >= 180)
            {
                Ended(r, "after 3 min the zones or the rivers' points still aren't ready round there");
                yield break;
            }
        }
        // A fuzz case without a place takes the first of its places where a dam can be planned.
        if (!placed)
        {
            var spots = FuzzSpotsSafe(script, out var how);
            string why = how;
            bool found = false;
            foreach (var spot in spots)
            {
                r.At = spot;
                if (lab) { ZNet.instance.SetReferencePosition(spot); labAt = spot; }
                int waited = 0;
                while (waited < 60 && !ZoneSystem.instance.IsZoneLoaded(spot)) { yield return 1f; waited++; }
                if (Plannable(r, out why)) { found = true; break; }
            }
            if (!found)
            {
                Finding(r, null, "place", "no place of the fuzz case takes a dam (" + why + ")");
                Ended(r, "no place");
                yield break;
            }
        }
        r.At = new Vector3(r.At.x, Ground(new Vector2(r.At.x, r.At.z)), r.At.z);
        r.Seen = r.At;
        if (r.Headless && r.Water)
        {
            // The game's water round the place is set going before the first step.
            r.Watered = true;
            r.Ready = true;
            yield return WaterBefore;
        }
        r.Ready = true;
        if (script.Ledger) r.Book = new Ledger();
        Note(r, "ready", j => j.Key("at").Nums(new[] { r.At.x, r.At.y, r.At.z }, 2));
        Start("scenario " + script.Name + " frames", Frames(r), lab);

        int first = 0;
        if (r.Resume != null)
        {
            // A resumed run waits for the restarted server's records to match the checkpoint's.
            string read = null;
            bool back = false;
            for (int waited = 0; waited < RestoreMost; waited++)
            {
                if (Restored(r.Resume, out read)) { back = true; break; }
                yield return 1f;
            }
            Note(r, "restored", j => j.Pair("ok", back).Pair("read", read));
            if (!back) Finding(r, null, "resume", "the records after the restart don't match the checkpoint's: " + read);
            first = r.Resume.Step + 1;
        }

        for (int i = first; i < script.Steps.Count && !r.Closed; i++)
        {
            var step = script.Steps[i];
            var words = step.Words;
            Book(r, step.Text);
            Note(r, "step", j => j.Pair("line", step.Line).Pair("step", step.Text));
            string label = words.Length > 0 ? words[0] : null;
            float Num(int k, float otherwise) => k < words.Length ? float.Parse(words[k], Inv) : otherwise;
            Walled wall = label != null && r.Walls.TryGetValue(label, out var w) ? w : null;
            switch (step.Verb)
            {
                case "wait":
                    yield return Num(0, 0f);
                    continue;
                case "until":
                {
                    string state = words[1].ToLowerInvariant();
                    float most = Num(2, UntilMost);
                    double from = r.Seconds;
                    string read = null;
                    bool met = false;
                    while (!r.Closed)
                    {
                        if (Until(r, label, state, out read)) { met = true; break; }
                        if (r.Seconds - from >= most) break;
                        yield return 1f;
                    }
                    double took = r.Seconds - from;
                    Note(r, "until", j => j.Pair("line", step.Line).Pair("met", met).Pair("after", took, 1).Pair("read", read));
                    if (met) Wake(r);
                    else Finding(r, step, "until", Invariant($"not {state} after {most:0} s: {read}"));
                    continue;
                }
                case "settle":
                {
                    float most = Num(0, UntilMost);
                    double from = r.Seconds;
                    string state = null;
                    bool settled = false;
                    while (!r.Closed)
                    {
                        if (SettledSafe(r, out state)) { settled = true; break; }
                        if (r.Seconds - from >= most) break;
                        yield return 1f;
                    }
                    Note(r, "settle", j => j.Pair("line", step.Line).Pair("settled", settled).Pair("state", state));
                    if (!settled) Finding(r, step, "settle", Invariant($"not settled after {most:0} s: {state}"));
                    continue;
                }
                case "audit":
                {
                    string mode = words[0].ToLowerInvariant();
                    string of = mode == "one" ? words[1] : null;
                    float most = Num(mode == "one" ? 2 : 1, AuditMost);
                    double from = r.Seconds;
                    string read = null;
                    bool ok = false;
                    while (!r.Closed)
                    {
                        if (AuditSafe(r, mode, of, out read)) { ok = true; break; }
                        if (r.Seconds - from >= most) break;
                        yield return 1f;
                    }
                    Note(r, "audit", j => j.Pair("line", step.Line).Pair("ok", ok).Pair("read", read));
                    if (!ok) Finding(r, step, "audit", read);
                    continue;
                }
                case "checkpoint":
                {
                    bool fresh = Fresh(step);
                    bool late = words.Length == 1 && words[0].Equals("late", StringComparison.OrdinalIgnoreCase);
                    if (late)
                    {
                        // A late checkpoint lets the water settle first, for at most LateMost s.
                        double from = r.Seconds;
                        while (!r.Closed && !SettledSafe(r, out _) && r.Seconds - from < LateMost) yield return 1f;
                    }
                    if (fresh)
                    {
                        // A fresh look: the records given FreshLeast s, and at most FreshMost s to settle.
                        yield return FreshLeast;
                        double from = r.Seconds;
                        while (!r.Closed && !SettledSafe(r, out _) && r.Seconds - from < FreshMost - FreshLeast) yield return 1f;
                    }
                    string said;
                    bool saved;
                    try { said = Checkpoint(r, i, fresh, out saved); }
                    catch (Exception e) { said = "couldn't be written (" + e.GetBaseException().Message + ")"; saved = false; }
                    r.Checkpointed |= saved;
                    Note(r, "checkpoint", j => j.Pair("line", step.Line).Pair("saved", saved).Pair("said", said));
                    Tell(r, "checkpoint at step " + (i + 1) + ": " + said);
                    if (!saved) Finding(r, step, "checkpoint", said);
                    continue;
                }
                case "latejoin":
                {
                    var lines = new List<string>();
                    bool pass;
                    try { pass = Flume.LateJoin(lines); }
                    catch (Exception e) { pass = false; lines.Add("  FAIL  " + e.GetBaseException().Message); }
                    Note(r, "latejoin", j =>
                    {
                        j.Pair("line", step.Line).Pair("pass", pass).Key("lines").Arr();
                        foreach (var l in lines) j.Str(l);
                        j.EndArr();
                    });
                    if (!pass) Finding(r, step, "latejoin", string.Join("; ", lines.Where(l => l.Contains("FAIL")).Select(l => l.Trim())));
                    continue;
                }
                case "mark":
                    Note(r, "mark", j => j.Pair("line", step.Line).Pair("text", string.Join(" ", words)));
                    Wake(r);
                    continue;
                case "check":
                    // A check now, whatever is pending.
                    r.Pending = step.Text;
                    r.PendingAt = r.Seconds;
                    TakeCheck(r, step, true);
                    continue;
                case "follow":
                {
                    string said = Follow(r, wall, Num(1, 1f), Num(2, 400f), out bool walks);
                    Note(r, "follow", j => j.Pair("line", step.Line).Pair("walks", walks).Pair("said", said));
                    if (!walks) Finding(r, step, "follow", said);
                    continue;
                }
            }

            // What is left acts on the world.
            Outcome outcome;
            try { outcome = Act(r, step, wall, lab); }
            catch (Exception e) { outcome = Refused("failed (" + e.GetBaseException().Message + ")"); }
            // A check still pending from the step before is noted as it stands, not judged.
            TakeCheck(r, null, false);
            Note(r, outcome.Done ? "did" : "refused", j =>
            {
                j.Pair("line", step.Line).Pair("step", step.Text).Pair("said", outcome.Said);
                Record(r, label, j);
                outcome.Counts?.Invoke(j);
            });
            Tell(r, step.Text + ": " + outcome.Said);
            if (!outcome.Done)
            {
                Finding(r, step, step.Verb, outcome.Said);
                if (outcome.Stops) { r.Why = "line " + step.Line + " (" + step.Text + ") couldn't be done"; break; }
                continue;
            }
            if (outcome.Then != null)
            {
                outcome.Then.Step = step;
                outcome.Then.Label ??= label;
                outcome.Then.At = r.Seconds;
                r.Asserts.Add(outcome.Then);
            }
            r.Pending = step.Text;
            r.PendingAt = r.Seconds;
            Wake(r, ReleasingVerbs.Contains(step.Verb) ? DenseAfterRelease : DenseAfter);
            yield return 0f;
        }
        r.Over = true;
        r.OverAt = r.Seconds;
    }

    /// <summary>The step that builds, takes away or sets something, done on the wall it names.</summary>
    private static Outcome Act(Run r, Step step, Walled wall, bool lab)
    {
        var words = step.Words;
        float Num(int k, float otherwise) => k < words.Length ? float.Parse(words[k], Inv) : otherwise;
        switch (step.Verb)
        {
            case "dam": return PutDam(r, words[0], Num(1, 0f), Num(2, 2f));
            case "ring": return PutRing(r, words[0], Num(1, 0f), Num(2, 0f), Num(3, 2f));
            case "twin": return PutTwin(r, words[0], r.Walls[words[1]]);
            case "repair": return PutRepair(r, words[0], r.Walls[words[1]]);
        }
        if (wall == null) return Refused("'" + words[0] + "' isn't built", true);
        switch (step.Verb)
        {
            case "dig": return DigNear(wall, words, Inv);
            case "thick": return PutRows(wall, (int)Num(1, 2f), false, 0f);
            case "step": return PutRows(wall, (int)Num(1, 2f), true, Num(2, wall.Wall.Rise));
            case "gate": return PutGate(wall);
            case "open": return OpenGates(wall, Num(1, 1f));
            case "pool": return PutPool(r, wall);
            case "rebuild": return PutMissing(wall);
            case "raise":
            {
                int courses = Math.Max(1, (int)Num(1, 1f));
                string said = RaiseBy(r, wall, courses, out int made);
                return made > 0 ? Did(said, j => j.Pair("made", made), null) : Refused(said);
            }
            case "remove":
            {
                var parts = Enumerable.Range(0, wall.Ids.Count).SelectMany(k => KitParts(wall, k)).ToList();
                if (parts.Count == 0) return Refused("no piece of " + wall.Label + " stands");
                TookOff(wall, parts);
                foreach (var p in parts) Remove(p.Zdo);
                return Did($"{parts.Count} pieces of {wall.Label} taken away", j => j.Pair("taken", parts.Count), null);
            }
            case "breach":
            case "hole":
            {
                if (wall.Ring) return Refused(wall.Label + " is a ring");
                var parts = KitParts(wall, 0);
                if (!parts.Any(p => p.Kind == Wall)) return Refused("no piece of " + wall.Label + " stands");
                int before = parts.Count;
                string said = step.Verb == "breach"
                    ? Breach(parts, Num(2, 0f), Num(1, 4f), lab, gone => TookOff(wall, gone))
                    : Hole(parts, null, lab, gone => TookOff(wall, gone));
                int left = KitParts(wall, 0).Count;
                return left < before ? Did(said, j => j.Pair("taken", before - left), null) : Refused(said);
            }
            case "corner":
            case "end":
            {
                if (wall.Ring || wall.Plans.Count == 0) return Refused(wall.Label + " is a ring");
                bool right = words[1].Equals("right", StringComparison.OrdinalIgnoreCase);
                var plan = wall.Plans[0];
                var standing = KitParts(wall, 0).Where(p => p.Kind == Wall).ToList();
                if (standing.Count == 0) return Refused("no piece of " + wall.Label + " stands");
                float pitch = wall.Wall.Pitch;
                List<Part> taking;
                string where;
                if (step.Verb == "corner")
                {
                    int courses = Math.Max(1, (int)Num(2, 1f));
                    float bank = right ? plan.Right : -plan.Left;
                    var picked = CornerPieces(standing.Select(p => (x: p.Along, k: p.Course)).ToList(), bank, pitch, right, courses,
                        out float inMost, out float from, out float to);
                    taking = picked.Select(k => standing[k]).ToList();
                    where = Invariant($"from {from:0.0} to {to:0.0} m along it, {inMost:0.0} m in from the bank at {bank:0.0}");
                }
                else
                {
                    // The wall's end: every course of the pieces within the width of its last one.
                    float width = Num(2, EndIn);
                    float end = right ? standing.Max(p => p.Along + 0.5f * pitch) : standing.Min(p => p.Along - 0.5f * pitch);
                    taking = standing.Where(p => right ? p.Along + 0.5f * pitch > end - width : p.Along - 0.5f * pitch < end + width).ToList();
                    where = Invariant($"{width:0.0} m of its {(right ? "right" : "left")} end");
                }
                if (taking.Count == 0) return Refused("nothing of " + wall.Label + " stands there");
                TookOff(wall, taking);
                foreach (var p in taking) Remove(p.Zdo);
                return Did($"{taking.Count} pieces of {wall.Label} off, {where}", j => j.Pair("taken", taking.Count), null);
            }
        }
        return Refused("'" + step.Verb + "' isn't a step");
    }

    /// <summary>
    /// A corner taken off a wall: the top `courses` courses of the columns from the bank in, until
    /// a column reaches 3 m in from it (on the right, with those standing on the bank past it; on
    /// the left, from the bank in). Columns are `block` wide round their x. Gives the indices taken,
    /// how far in they reach, and where along they start and end.
    /// </summary>
    private static List<int> CornerPieces(List<(float x, int k)> parts, float bank, float block, bool right, int courses,
        out float inMost, out float first, out float last)
    {
        var columns = parts.Select(q => q.x).Distinct().ToList();
        float half = 0.5f * block;
        // The least reach in past 3 m that a column's edge gives.
        var edges = columns.Select(x => right ? bank - (x - half) : (x + half) - bank).Where(d => d >= 3f - 1e-3f).ToList();
        inMost = edges.Count > 0 ? edges.Min() : 0f;
        float reach = inMost;
        var taken = columns.Where(x => right
            ? x - half >= bank - reach - 1e-3f
            : x - half >= bank - 1e-3f && x + half <= bank + reach + 1e-3f).ToList();
        var picked = new List<int>();
        foreach (var x in taken)
        {
            int top = parts.Where(q => q.x == x).Max(q => q.k);
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].x == x && parts[i].k > top - courses) picked.Add(i);
        }
        first = taken.Count > 0 ? taken.Min() - half : float.NaN;
        last = taken.Count > 0 ? taken.Max() + half : float.NaN;
        return picked;
    }

    /// <summary>
    /// What goes back of a wall: first the pieces the run took off that don't stand, where they
    /// stood, then the plan's slots that don't stand and weren't among those.
    /// </summary>
    private static List<(int Course, int Index)> PutBack(IEnumerable<(int Course, int Index)> plan, IEnumerable<(int, int)> taken, HashSet<(int, int)> standing)
    {
        var back = new List<(int Course, int Index)>();
        var seen = new HashSet<(int, int)>();
        foreach (var t in taken) if (!standing.Contains(t) && seen.Add(t)) back.Add(t);
        foreach (var s in plan) if (!standing.Contains(s) && seen.Add(s)) back.Add(s);
        return back;
    }

    /// <summary>Whether a point lies on a wall's segment: within 4 m of it, flat.</summary>
    private static bool Insegment(float x, float z, Vector2 from, Vector2 to) => Off(new Vector2(x, z), from, to) <= 4f;

    /// <summary>`kit test`: the kit's layouts worked out on made-up walls, each PASS or FAIL.</summary>
    internal static string LayoutTest()
    {
        return "kit test: the kit's layouts\n" + CornerLayoutTest();
    }

    /// <summary>
    /// The pond a wall holds back: the nearest holding dam record within RingNear of its middle, as
    /// it stands at the clock given (now when NaN); null when there is none.
    /// </summary>
    private static Pond PondNear(Walled w, double clock)
    {
        double now = double.IsNaN(clock) ? HydrologyClock.Now : clock;
        var d = Dams.Live
            .Where(o => o != null && o.Holds && o.Pool != null && o.Pool.Curve != null && Flat(new Vector2(o.X - w.Centre.x, o.Z - w.Centre.y)) <= RingNear)
            .OrderBy(o => Flat(new Vector2(o.X - w.Centre.x, o.Z - w.Centre.y)))
            .FirstOrDefault();
        if (d == null) return null;
        float stored = Dams.Stored(d, now);
        float level = d.Pool.Curve.LevelOf(stored);
        return new Pond
        {
            Id = d.Id, Clock = now, Level = level, Water = stored, In = d.Pool.Fed, Out = d.Pool.Curve.OutOf(stored),
            Area = d.Pool.Curve.AreaOf(stored), Ground = d.Floor, Depth = level - d.Floor
        };
    }

    /// <summary>Whether a wall (or the ring round the run's place) is in the state asked.</summary>
    private static bool Met(Run r, string label, string state, out string read)
    {
        if (label.Equals("ring", StringComparison.OrdinalIgnoreCase))
        {
            var ring = Cofferdams.Live
                .Where(e => e != null && Flat(new Vector2(e.MidX - r.At.x, e.MidZ - r.At.z)) <= RingNear)
                .OrderBy(e => Flat(new Vector2(e.MidX - r.At.x, e.MidZ - r.At.z)))
                .FirstOrDefault();
            bool closed = ring != null && ring.BrokenAt < 0d;
            read = ring == null ? "no cofferdam near" : $"cofferdam {ring.Id} {(closed ? "closed" : "open")}";
            return state switch { "closed" => closed, "open" => ring != null && !closed, _ => ring == null };
        }
        var w = r.Walls[label];
        var d = w.Ring || w.Plans.Count == 0 ? null : DamFor(w.Plans[0], w.Before);
        read = d == null ? "no record of " + w.Label
            : Invariant($"dam {d.Id} {d.State}, {(d.Whole ? "whole" : "breached")}{(d.Spilling ? ", spilling" : "")}, level {d.Level:0.00}");
        switch (state)
        {
            case "holds": return d != null && d.Holds;
            case "spills": return d != null && d.Spilling;
            case "breached": return d != null && !d.Whole;
            default: return d == null;
        }
    }

    /// <summary>
    /// A check pending from an acting step is taken once the server has taken the step in (its dams
    /// settled, at least CheckLeast s after), or CheckMost s after it whatever.
    /// </summary>
    private static void PollCheck(Run r)
    {
        if (r.Pending == null || !r.Ready || r.Closed) return;
        double since = r.Seconds - r.PendingAt;
        if (since >= CheckMost || since >= CheckLeast && DamsServer.Settled) TakeCheck(r, null, true);
    }

    /// <summary>
    /// The pending check: the records audited round the run's place, booked in the events. With
    /// `judged` a disagreement is a finding; without (the run's end) it is only noted.
    /// </summary>
    private static void TakeCheck(Run r, Step step, bool judged)
    {
        var after = r.Pending;
        if (after == null) return;
        r.Pending = null;
        bool ok = AuditSafe(r, "none", null, out string read);
        double since = r.Seconds - r.PendingAt;
        Note(r, "check", j => j.Pair("after", after).Pair("ok", ok).Pair("judged", judged).Pair("after_s", since, 2).Pair("read", read));
        if (!ok && judged) Finding(r, step, "check", "after " + after + ": " + read);
    }

    /// <summary>
    /// The steps' assertions, each judged once it is ready (not before its Least) or at its Most
    /// whatever; a failed one is a finding.
    /// </summary>
    private static void PollAsserts(Run r)
    {
        if (!r.Ready || r.Closed) return;
        foreach (var a in r.Asserts.ToList())
        {
            double age = r.Seconds - a.At;
            if (age < a.Least) continue;
            bool ready;
            try { ready = a.Ready == null || a.Ready(); } catch (Exception) { ready = false; }
            if (!ready && age < a.Most) continue;
            r.Asserts.Remove(a);
            bool ok;
            string said;
            Action<SceneDump.Json> counts;
            try { (ok, said, counts) = a.Assess(); }
            catch (Exception e) { ok = false; said = "couldn't be read (" + e.GetBaseException().Message + ")"; counts = null; }
            Note(r, "assert", j =>
            {
                j.Pair("wall", a.Label).Pair("ok", ok).Pair("ready", ready).Pair("after_s", age, 2).Pair("said", said);
                if (a.Step != null) j.Pair("line", a.Step.Line);
                counts?.Invoke(j);
            });
            if (!ok) Finding(r, a.Step, "assert", (ready ? "" : Invariant($"not ready after {a.Most:0} s; ")) + said);
        }
    }

    /// <summary>
    /// The ledger's look for orphans: dam records near the run's place with a wall that no kit or
    /// other piece stands on, each a bad entry once it has stood empty EmptyFor s.
    /// </summary>
    private static void Orphans(Run r)
    {
        var book = r.Book;
        book.OrphansTried = r.Seconds;
        var parts = Parts(r.At, RingNear + 50f);
        var near = new HashSet<long>();
        foreach (var d in Dams.Live.Where(o => o != null && o.Wall != null && Flat(new Vector2(o.X - r.At.x, o.Z - r.At.z)) <= RingNear))
        {
            long key = d.Key.Value;
            near.Add(key);
            if (parts.Any(p => Stands(d, p.At))) { book.Empty.Remove(key); continue; }
            if (!book.Empty.TryGetValue(key, out double since)) { book.Empty[key] = r.Seconds; continue; }
            if (r.Seconds - since >= EmptyFor && book.Orphaned.Add(key))
                book.Bad.Add(Invariant($"dam {d.Id} at ({d.X:0}, {d.Z:0}) has had no piece on its wall for {r.Seconds - since:0} s"));
        }
        foreach (var gone in book.Empty.Keys.Where(k => !near.Contains(k)).ToList()) book.Empty.Remove(gone);
    }
}
