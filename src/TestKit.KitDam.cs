using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using static System.FormattableString;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace Dalvavo;

/// The `dalvavo kit` test commands: `kit dam [height]` raises a dam across the river ahead of you,
/// checked first by the server's rules, `kit breach [width]` and `kit hole` cut into it, `kit gate`,
/// `kit pool` and `kit logs` look at it, `kit clear` takes down what the kit built, `kit torture`
/// holds a dam for minutes on end, `kit stop` ends a running one and `kit test` runs the layout self-test.
internal static partial class TestKit
{
    /// Raises every wall of `w` by `courses` courses over its top course, the new pieces set straight
    /// over the top course's pieces; `made` counts them.
    private static string RaiseBy(Run r, Walled w, int courses, out int made)
    {
        made = 0;
        var top = -1;
        for (var i = 0; i < w.Ids.Count; ++i)
        {
            var laid = KitParts(w, i).Where(p => p.Kind == Wall).ToList();
            if (laid.Count == 0) continue;
            top = laid.Max(p => p.Course);
            foreach (var part in laid.Where(p => p.Course == top))
                for (var up = 1; up <= courses; ++up)
                {
                    // Course and index are packed as course * 1000 + index, the same as `Build`,
                    // so course 3, index 7 is 3007; that stays readable only while an index stays
                    // under 1000.
                    Make(w.Wall, part.Zdo.GetPosition() + Vector3.up * (w.Wall.Rise * up), part.Zdo.GetRotation(), w.Ids[i], Wall, (top + up) * 1000 + part.Index, part.Along);
                    ++made;
                }
        }
        return made != 0
            ? Invariant($"{made} pieces in {courses} course{(courses == 1 ? "" : "s")} over its course {top + 1}, its top {courses * w.Wall.Rise:0.0} m higher (its ends not carried further into the banks)")
            : "no piece of " + w.Label + " stands";
    }

    /// Lets the run's view walk down the river from the first plan's point at `pace` m/s, up to `reach` m;
    /// `walks` says whether the river's points allow it.
    private static string Follow(Run r, Walled w, float pace, float reach, out bool walks)
    {
        var net = CurrentField.Lines.For(WorldGenerator.instance);
        var plan = w.Plans[0];
        walks = net != null && plan.Point >= 0;
        if (!walks) return "the rivers' points aren't worked out";
        var from = r.Seconds;
        pace = Mathf.Clamp(pace, RingStep, CheckMost);
        reach = Mathf.Clamp(reach, 0f, 2000f);
        r.View = t =>
        {
            // The walk stops growing at `reach`: at 4 m/s with 400 m it holds still after 100 s.
            var metres = Math.Min(reach, pace * (float)(t - from));
            var line = Shift(net, plan.Point, plan.Along, metres, out var along);
            // A null view ends where the river's line runs out.
            if (line < 0 || net.Next(line) < 0) return null;
            var here = Vector2.Lerp(new Vector2(net.X(line), net.Z(line)), new Vector2(net.X(net.Next(line)), net.Z(net.Next(line))), along);
            return new Vector3(here.x, 0f, here.y);
        };
        return Invariant($"the dumps' centre walks down river {plan.River} from ({plan.Mid.x:0}, {plan.Mid.y:0}) at {pace:0.0} m/s, to {reach:0} m");
    }

    /// One command's words (after `kit`), run at the player's position. Anything else answers the usage.
    internal static string Command(string[] words, Vector3 at)
    {
        var verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
        try
        {
            switch (verb)
            {
                // `Number` takes the first number found anywhere from the second word on, so `kit
                // dam anyway 3` still reads 3.
                case "dam": return Dam(at, Number(words, 1, 2f), Has(words, "anyway"), false);
                case "breach": return Break(at, Number(words, 1, 4f), Has(words, "any"), false);
                case "hole": return Break(at, 0f, Has(words, "any"), true);
                case "gate": return Gate(at);
                case "pool": return Pool(at);
                case "log":
                // The count is cut toward zero, so 20.9 gives 20.
                case "logs": return Logs(at, (int)Number(words, 1, 20f));
                case "clear": return Clear(at, Math.Min(Number(words, 1, 400f), 1000f), Has(words, "ground"), false, null);
                case "torture": return StartTorture(at, Has(words, "keep"), Number(words, 1, 4f), false);
                case "stop": return Stop();
                case "test": return LayoutTest();
                default: return Usage;
            }
        }
        catch (Exception e)
        {
            // The innermost exception's message is shown, not the wrapper's.
            return "kit " + verb + ": failed (" + (e.GetBaseException().Message) + ")";
        }
    }

    /// A float after `from` in the words, or `otherwise` (also for anything that is no finite number).
    private static float Number(string[] words, int from, float otherwise)
    {
        for (var i = from; i < words.Length; ++i)
            if (float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                && !float.IsNaN(n) && !float.IsInfinity(n))
                return n;
        return otherwise;
    }

    private static bool Has(string[] words, string word) =>
        words.Any(w => w.Equals(word, StringComparison.OrdinalIgnoreCase));

    /// `kit dam [height]`: a dam across the river ahead, its crest `height` (0.5..6 m, 2 m if not given) over the river's level there.
    /// With the dams on, the server's check runs first and the dam is raised only where it would hold (or anywhere with `anyway`).
    private static string Dam(Vector3 at, float height, bool anyway, bool lab)
    {
        // Written negated so a NaN height is turned down too.
        if (!(height >= 0.5f && height <= 6f))
            return "kit dam [height] [anyway]: 0.5 to 6 m over the river's level (2 if not given)";
        var net = CurrentField.Lines.For(WorldGenerator.instance);
        if (net == null)
            return "kit dam: the rivers' points aren't worked out yet (a few seconds after joining a world)";
        var wall = FirstShape(WallNames);
        if (wall == null) return "kit dam: none of " + string.Join(", ", WallNames) + " in this game";
        // With no local player the search looks along world +z.
        var ahead = Player.m_localPlayer != null ? Player.m_localPlayer.GetLookDir() : Vector3.forward;
        var above = RiverAhead(net, at, ahead, out var along);
        if (above < 0) return Invariant($"kit dam: no river line ahead of you or within {Near:0} m");
        var plan = Site(net, above, along, height, wall, at, lab, out var why);
        if (plan == null) return "kit dam: " + why;
        // With the dams on, a null check task is taken to mean the levels aren't worked out, and
        // the dam goes up unchecked.
        var trial = Dams.Enabled.Value ? Trial(plan) : null;
        if (trial == null)
            return Raise(at, plan, wall, lab,
                Dams.Enabled.Value
                    ? "; not checked first (the rivers' levels aren't worked out in this game yet)"
                    : "");
        Start("kit dam", Checked(net, at, plan, height, wall, trial, anyway, lab), lab);
        // The span is both bank distances plus a metre into each bank: 5 + 7 + 2 = 14 m.
        return Invariant($"kit dam: a {plan.Left + plan.Right + 2f:0} m wall across river {plan.River} at ({plan.Mid.x:0}, {plan.Mid.y:0}), its crest {plan.Crest:0.00}: first the pool it would hold back, worked out by the server's rules (a second or so)") +
               (anyway ? "; built there whatever that says (`anyway`)"
                       : Invariant($"; built only where it would hold: if it won't there, up to {Others.Length} other places within {Others.Max():0} m up and down the river are tried in turn (`kit dam [height] anyway` builds it there whatever)"));
    }

    /// One place along the river for a `kit dam`: a plan on the line's segment `above` at `along`, not in a lake, inside the
    /// zones round the player, within `Near` of them, with no kit dam already there and nothing in its way. `null` with `why` otherwise.
    private static DamPlan Site(CurrentField.Lines net, int above, float along, float height, Shape wall, Vector3 at, bool lab, out string why)
    {
        if (net.Lake(above))
        {
            why = "the line ahead runs through a lake; stand by a river";
            return null;
        }
        var plan = PlanDam(net, above, along, height, wall, out why);
        if (plan == null) return null;
        if (!InLook(at, plan, wall))
            why = "the wall would reach outside the zones the server looks at round you (the 3 x 3 zones you stand in the middle of); come nearer the river's middle";
        else if (Flat(plan.Mid - Flat(at)) > Near)
            why = Invariant($"the river ahead is {Flat(plan.Mid - Flat(at)):0} m off; come within {Near:0} m");
        else
        {
            var already = Parts(new Vector3(plan.Mid.x, 0f, plan.Mid.y), 8).FirstOrDefault(p => p.Kind == Wall);
            why = already != null
                ? $"kit dam {already.Id} already stands here (`dalvavo kit clear` first)"
                : Blocked(plan, wall, lab);
        }
        return why == null ? plan : null;
    }

    /// The server's check of a plan's wall, from the plan's river point and its wall's line.
    private static Task<(Dams.Verdict Verdict, string Words)> Trial(DamPlan plan)
    {
        var (a, b) = Line(plan);
        return DamsServer.Trial(plan.Point, plan.Along, plan.Mid.x, plan.Mid.y, plan.Crest, (a.x, a.y, b.x, b.y));
    }

    /// The wall's ends: a metre into each bank past where the banks stand over the crest.
    private static (Vector2, Vector2) Line(DamPlan plan) =>
        (plan.Mid - plan.Across * (plan.Left + 1f), plan.Mid + plan.Across * (plan.Right + 1f));

    /// The segment `metres` down the river (up it when negative) from segment `i` at `along`, and where on it (`at`); -1 where the line ends.
    private static int Shift(CurrentField.Lines net, int i, float along, float metres, out float at)
    {
        float Length(int k) => new Vector2(net.X(net.Next(k)) - net.X(k), net.Z(net.Next(k)) - net.Z(k)).magnitude;

        at = 0f;
        if (net.Next(i) < 0) return -1;
        // `left` is measured from the start of segment `i`. For a 10 m segment at 0.5 and 12 m
        // down, left is 17; it passes into the next segment with 7 m left, and if that one is 10 m
        // long, `at` is 0.7.
        var left = along * Length(i) + metres;
        while (left > Length(i))
        {
            left -= Length(i);
            i = net.Next(i);
            // The new segment also needs a next point, or `Length` would read past the line's end.
            if (i < 0 || net.Next(i) < 0) return -1;
        }
        while (left < 0f)
        {
            i = Up(net, i);
            if (i < 0) return -1;
            left += Length(i);
        }
        var length = Length(i);
        // A segment under a millimetre long gives 0 rather than dividing by next to nothing.
        at = length > 0.001f ? left / length : 0f;
        return i;
    }

    /// Builds a plan's dam and starts watching for the server to find it and for its layout; the words say what was built, `checkedWords` after them.
    private static string Raise(Vector3 at, DamPlan plan, Shape wall, bool lab, string checkedWords)
    {
        var id = NextId(at);
        // The live dams are read before the pieces go up, so this set holds only dams that stood
        // before this one.
        var lined = new HashSet<(WaterKey, WaterKey)>(Dams.Live.Select(d => (d.Key, d.WallOrKey)));
        var pieces = Build(plan, wall, id);
        Start($"kit dam {id}", Found(plan, wall, id, lab, lined), lab);
        Start($"kit dam {id} layout", Audit(plan, wall, id, pieces, lab), lab);
        return Words(plan, wall, id) + checkedWords +
               (Dams.Enabled.Value ? Invariant($"; the server looks half a second after the last of its pieces reaches it and stamps the wall then (else at its 2 s looks, when two running find it), and it looks only at the 3 x 3 zones round a player, so stay by the wall: this says at {90} s if it has none yet, and goes on watching up to {10} min")
                                   : "; [Dams] Enabled is off on the server: no dam will be found");
    }

    /// Waits for the server's check; where the dam won't hold, the other places in `Others` are tried in turn, and the dam is
    /// built at the first that holds (or ahead of the player with `anyway`), else the player is told what every place said.
    private static IEnumerator<float> Checked(CurrentField.Lines net, Vector3 at, DamPlan first, float height, Shape wall, Task<(Dams.Verdict Verdict, string Words)> trial, bool anyway, bool lab)
    {
        var plan = first;
        var shifted = 0f;
        var next = 0;
        var tried = new List<string>();
        var there = default((Dams.Verdict Verdict, string Words));
        var got = default((Dams.Verdict Verdict, string Words));
        while (true)
        {
            while (!trial.IsCompleted) yield return 0.25f;
            // A failed check becomes an `Unknown` verdict with its message, so the loop goes on to
            // the other places instead of throwing out of the coroutine.
            got = trial.IsFaulted ? (Dams.Verdict.Unknown, "the check failed (" + (trial.Exception?.GetBaseException().Message) + ")") : trial.Result;
            // The first place's answer is kept apart for the final report; every later one, the
            // built one included, goes into `tried`.
            if (plan == first) there = got;
            else tried.Add(Invariant($"{AlongText(shifted)}, at ({plan.Mid.x:0}, {plan.Mid.y:0}): ") + (got.Verdict == Dams.Verdict.Bypassed
                   ? "the water would go round it too" : got.Words));
            // Only `Judged` counts as holding; with `anyway` the first answer ends the loop, so
            // nothing is shifted.
            if (got.Verdict == Dams.Verdict.Judged || anyway) break;
            trial = null;
            while (trial == null && next < Others.Length)
            {
                // Offsets are measured from the first plan each time, not from the last place
                // tried.
                var line = Shift(net, first.Point, first.Along, Others[next], out var i);
                var why = "the river's line ends before it";
                var shifted2 = line >= 0 ? Site(net, line, i, height, wall, at, lab, out why) : null;
                // A place `Site` turns down is recorded and skipped without asking the server.
                if (shifted2 == null) tried.Add(AlongText(Others[next]) + ": " + why);
                else
                {
                    plan = shifted2;
                    shifted = Others[next];
                    trial = Trial(plan);
                }
                ++next;
            }
            if (trial == null)
            {
                Say(Invariant($"kit dam: nothing built. Ahead of you, at ({first.Mid.x:0}, {first.Mid.y:0}) across river {first.River}, crest {first.Crest:0.00}: {there.Words}") +
                    (there.Verdict == Dams.Verdict.Bypassed ? " (a longer wall there wouldn't stop water that goes round at the river's own level)" : "") +
                    ". The other places tried: " + string.Join("; ", tried) +
                    ". Try another stretch of the river (or `kit dam [height] anyway` to build it ahead of you whatever)", lab);
                yield break;
            }
        }
        // The checks take time, so another kit dam may have gone up at this spot meanwhile.
        var standing = Parts(new Vector3(plan.Mid.x, 0f, plan.Mid.y), 8).FirstOrDefault(p => p.Kind == Wall);
        if (standing != null)
        {
            Say($"kit dam: kit dam {standing.Id} went up here meanwhile; nothing more built", lab);
            yield break;
        }
        // `tried` always holds the built place's own entry here, so the list is shown only when
        // more than one place was tried.
        var how = plan == first ? "" : Invariant($"; ahead of you, at ({first.Mid.x:0}, {first.Mid.y:0}), it wouldn't hold ({there.Words}), so it's built {AlongText(shifted)} instead") +
                                       (tried.Count > 1 ? " (the places tried: " + string.Join("; ", tried) + ")" : "");
        Say(Raise(at, plan, wall, lab, "; checked first: " + (got.Verdict == Dams.Verdict.Judged ? "" : "it won't hold, built anyway: ") + got.Words + how), lab);
    }

    /// What `kit dam N` built: its pieces, yaw, span, courses and crest over the river.
    private static string Words(DamPlan plan, Shape wall, int id) =>
        Invariant($"kit dam {id}: {plan.Slots.Count} {wall.Name} across river {plan.River} at ({plan.Mid.x:0}, {plan.Mid.y:0}) at yaw {OnStep(plan, wall):0.00}° ") +
        Invariant($"(the hammer's {plan.Step:0.##}° steps; square to the river within {OffSquare(plan):0.0}°), a {plan.Left + plan.Right + 2f:0} m wall ") +
        Invariant($"({plan.Left:0.0} m and {plan.Right:0.0} m from the river's line to where the banks stand over the crest, {1f:0} m into each), ") +
        Invariant($"{plan.Courses} course{(plan.Courses == 1 ? "" : "s")} of {wall.Rise:0.0} m ({(wall.Snapped ? string.Format("its snap points {0:0.00} m apart along the wall, {1:0.00} m up", wall.Pitch, wall.Rise) : "no snap points read: its collider box")}; {(wall.Bond ? "each course half a piece along from the one under" : "courses stacked straight")}) from {plan.Bottom:0.00} (the bed's lowest {plan.Bed:0.00}) to its crest {plan.Crest:0.00}, ") +
        Invariant($"{plan.Crest - Math.Max(Real(plan.Ordinary), Real(plan.Now)):0.00} m over the river (its ordinary level {plan.Ordinary:0.00}, the water now {plan.Now:0.00})");

    /// A level not worked out (`NaN`) as negative infinity.
    private static float Real(float v) => float.IsNaN(v) ? float.NegativeInfinity : v;

    /// The river segment ahead of a look: the first found in 2 m steps up to `Near` straight ahead, else the nearest within `Near`. `along` locates the point on that segment.
    private static int RiverAhead(CurrentField.Lines net, Vector3 at, Vector3 look, out float along)
    {
        var dir = new Vector2(look.x, look.z);
        // Looking almost straight up or down leaves no horizontal direction, so the search falls
        // back to +z.
        dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.up;
        for (var ahead = 0f; ahead <= Near; ahead += 2f)
        {
            // Each 2 m step takes a segment within 6 m, so the search follows a 12 m wide strip
            // ahead.
            var line = net.Segment(at.x + dir.x * ahead, at.z + dir.y * ahead, 6f, out along);
            if (line >= 0) return line;
        }
        return net.Segment(at.x, at.z, Near, out along);
    }

    /// A dam's plan: a wall across the river at `along` on segment `above`, held to the hammer's rotation steps, its crest `height`
    /// over the river's level, reaching to where each bank stands over the crest (within 48 m), its courses laid by `Lay`.
    private static DamPlan PlanDam(CurrentField.Lines net, int above, float along, float height, Shape wall, out string why)
    {
        why = null;
        var next = net.Next(above);
        if (next < 0)
        {
            why = "the river's line ends here";
            return null;
        }

        var here = new Vector2(net.X(above), net.Z(above));
        var there = new Vector2(net.X(next), net.Z(next));
        if ((there - here).sqrMagnitude < 1e-4f)
        {
            why = "the river's line has no way here";
            return null;
        }

        var down = (there - here).normalized;
        var step = RotationStep();
        // The river's direction turned a quarter turn counterclockwise, then held to the hammer's
        // step; `Down` is square to that held line, and `Flow` keeps the river's true direction.
        var leaf = Held(new Vector2(-down.y, down.x), wall.AlongZ, step); // across the flow, held to the step
        var plan = new DamPlan
        {
            River = net.River(above),
            Point = above,
            Along = along,
            Mid = Vector2.Lerp(here, there, along),
            Down = new Vector2(leaf.y, -leaf.x),
            Across = leaf,
            Flow = down,
            Step = step,
        };
        plan.Ordinary = Ordinary(plan.Mid);
        plan.Now = WaterNow(plan.Mid);
        // A level not worked out counts as negative infinity, so the known one wins; with neither
        // known the result is infinite and the plan is refused.
        var level = Math.Max(Real(plan.Ordinary), Real(plan.Now));
        if (float.IsInfinity(level))
        {
            why = "the river's level here isn't worked out yet";
            return null;
        }

        // The river's middle must lie at least `RingStep` under its level.
        if (Ground(plan.Mid) > level - RingStep)
        {
            why = Invariant($"the river's line at ({plan.Mid.x:0}, {plan.Mid.y:0}) runs over dry ground");
            return null;
        }
        // A level of 30.2 with a 2 m height puts the crest at 32.2.
        plan.Crest = level + height;
        plan.Left = Bank(plan, -1);
        plan.Right = Bank(plan, 1);
        if (float.IsNaN(plan.Left) || float.IsNaN(plan.Right))
        {
            why = Invariant($"the ground doesn't rise to the crest ({plan.Crest:0.00}) within {48f:0} m of the river's line on {(float.IsNaN(plan.Left) ? "one bank" : "the other bank")}: the water would go round (try a lower dam, or a narrower place)");
            return null;
        }
        return Lay(plan, -plan.Left - 1f, plan.Right + 1f, wall, out why) ? plan : null;
    }

    /// Lays `wall`'s courses on the line from `lo` to `hi` across the river: the bed's lowest over the run (read by `ground`, else
    /// `Ground`), the courses from under the bed to the crest (at most 8), and the slots (at most `MaxPieces`); `why` says why not.
    private static bool Lay(DamPlan plan, float lo, float hi, Shape wall, out string why, Func<Vector2, float> ground = null)
    {
        why = null;
        var read = ground ?? Ground;
        // Samples are taken on the wall's two faces and its middle: half its thickness each way,
        // at least 5 cm.
        var deeper = Math.Max(0.05f, 0.5f * wall.Thick);
        var pitch = wall.Pitch;
        var rise = wall.Rise;
        plan.Bed = float.MaxValue;
        // The bed is read every 0.5 m from a pitch before the wall's one end to a pitch past the
        // other.
        for (var c = lo - pitch; c <= hi + pitch + 1e-3f; c += 0.5f)
        for (var d = -deeper; d <= deeper + 1e-3f; d += deeper)
            plan.Bed = Math.Min(plan.Bed, read(plan.Mid + plan.Across * c + plan.Down * d));
        // Courses are counted from the crest down to `Embed` under the bed's lowest, rounding up:
        // 3.7 m at a 1 m rise gives 4 courses.
        plan.Courses = Mathf.CeilToInt((plan.Crest - (plan.Bed - Embed)) / rise);
        if (plan.Courses > 8)
        {
            why = Invariant($"the river is {plan.Crest - plan.Bed:0.0} m deep under the crest here: more than {8} courses");
            return false;
        }

        // The bottom is taken down from the crest by whole courses, so the crest stays at exactly
        // level + height and the bottom reaches at least `Embed` under the bed.
        plan.Bottom = plan.Crest - plan.Courses * rise;
        LaySlots(plan, lo, hi, wall, read);
        if (plan.Slots.Count > MaxPieces)
        {
            why = Invariant($"it would take {plan.Slots.Count} pieces (the kit stops at {MaxPieces})");
            return false;
        }
        return true;
    }

    /// The slots of `Lay`'s run: course by course (bonded courses half a piece along), a piece wherever the ground doesn't stand
    /// over the course and something bears it: the ground reaching the course, or a piece of the course under it.
    private static void LaySlots(DamPlan plan, float lo, float hi, Shape wall, Func<Vector2, float> Ground)
    {
        var deeper = Math.Max(0.05f, 0.5f * wall.Thick);
        var pitch = wall.Pitch;
        var rise = wall.Rise;
        var courses = new List<List<(float Begin, float End)>>();
        for (var row = 0; row < plan.Courses; ++row)
        {
            var roof = plan.Bottom + row * rise;
            var onto = wall.Bond && (row & 1) == 1 ? 0.5f * pitch : 0f;
            var laid = new List<(float Begin, float End)>();
            courses.Add(laid);
            // The first piece begins a full pitch before `lo` (less the bond's half-pitch offset),
            // so each course reaches one piece past the wall's ends.
            var first = lo - pitch - onto + 0.5f * pitch;
            for (var i = 0; first + i * pitch - 0.5f * pitch < hi + pitch; ++i)
            {
                var c = first + i * pitch;
                var lowest = float.MaxValue;
                var highest = float.MinValue;
                for (var a = c - 0.5f * pitch; a <= c + 0.5f * pitch + 1e-3f; a += 0.5f)
                for (var d = -deeper; d <= deeper + 1e-3f; d += deeper)
                {
                    var g = Ground(plan.Mid + plan.Across * a + plan.Down * d);
                    lowest = Math.Min(lowest, g);
                    highest = Math.Max(highest, g);
                }
                // The whole footprint's ground reaching within 5 cm of this course's top means the
                // bank itself fills the course here.
                if (lowest >= roof + rise - 0.05f) continue; // the ground stands over this course here
                var begin = c - 0.5f * pitch;
                var end = c + 0.5f * pitch;
                // A piece with no ground reaching its base is kept only if a piece of the course
                // below overlaps it by at least 0.4 of a pitch. With a 2 m pitch that is 0.8 m; a
                // bonded course sits half a pitch over, a 1 m overlap, so it rests on either piece
                // under it.
                if (highest < roof - 0.05f && (row == 0 || !courses[row - 1].Any(o => Math.Min(o.End, end) - Math.Max(o.Begin, begin) >= 0.4f * pitch))) continue; // nothing under it
                laid.Add((begin, end));
                var a2 = plan.Mid + plan.Across * c;
                // `i` counts skipped places too, so a course's indices can have gaps; the middle
                // sits half a rise over the course's base.
                plan.Slots.Add(new Slot { Course = row, Index = i, Along = c, Middle = new Vector3(a2.x, roof + 0.5f * rise, a2.y) });
            }
        }
    }

    /// Whether the wall's ends and middle all lie in the 3 x 3 zones round `center`.
    private static bool InLook(Vector3 center, DamPlan plan, Shape wall)
    {
        var here = ZoneSystem.GetZone(center);
        // The far ends reach a piece's width past the metre into each bank.
        var reach = plan.Left + 1f + wall.Width;
        var across = plan.Right + 1f + wall.Width;
        foreach (var end in new[] { plan.Mid - plan.Across * reach, plan.Mid, plan.Mid + plan.Across * across })
        {
            var zone = ZoneSystem.GetZone(new Vector3(end.x, 0f, end.y));
            // Each point must be at most one zone away on both axes.
            if (Math.Abs(zone.x - here.x) > 1 || Math.Abs(zone.y - here.y) > 1) return false;
        }
        return true;
    }

    /// The metres along the wall, on the `sign` side of the river's line, to where the ground (read by `ground`, else `Ground`)
    /// reaches the crest, in 0.5 m steps up to 48 m; `NaN` where it never does.
    private static float Bank(DamPlan plan, float sign, Func<Vector2, float> ground = null)
    {
        var read = ground ?? Ground;
        for (var metres = 0.5f; metres <= 48f; metres += 0.5f)
            if (read(plan.Mid + plan.Across * (sign * metres)) >= plan.Crest)
                return metres;
        return float.NaN;
    }

    /// Why the wall can't go up: a piece the kit didn't build standing in its way, or (outside the lab) a ward; `null` if nothing.
    private static string Blocked(DamPlan plan, Shape wall, bool lab)
    {
        var lo = -plan.Left - 1f - wall.Width;
        var hi = plan.Right + 1f + wall.Width;
        // Pieces are counted as in the way within a metre of either face of the wall.
        var half = 0.5f * wall.Thick + 1f;
        var reach = plan.Mid + plan.Across * lo;
        var over = plan.Mid + plan.Across * hi;
        foreach (var other in Pieces(new Vector3(plan.Mid.x, 0f, plan.Mid.y), hi - lo + 8f, false))
        {
            var height = other.GetPosition().y;
            // Only pieces from 2 m under the bottom to 4 m over the crest are counted.
            if (height < plan.Bottom - 2f || height > plan.Crest + 2f + 2f)
                continue;
            if (Distance(new Vector2(other.GetPosition().x, other.GetPosition().z), reach, over) > half)
                continue;
            return Invariant($"a piece the kit didn't build stands in its way at ({other.GetPosition().x:0}, {height:0.0}, {other.GetPosition().z:0}); the kit never touches those");
        }
        // Wards are checked at crest height at the two ends and the middle only.
        if (!lab)
            foreach (var end in new[] { reach, plan.Mid, over })
                if (!PrivateArea.CheckAccess(new Vector3(end.x, plan.Crest, end.y), 0f, false, false))
                    return Invariant($"a ward keeps you from building at ({end.x:0}, {end.y:0})");
        return null;
    }

    /// Raises a plan's dam with `wall`: a piece at each slot, its anchor on the slot's middle, facing across the river, under the kit's id.
    private static List<ZDO> Build(DamPlan plan, Shape wall, int id)
    {
        var rotation = Facing(plan.Across, wall.AlongZ);
        var zdos = new List<ZDO>(plan.Slots.Count);
        foreach (var slot in plan.Slots)
            zdos.Add(Make(wall, slot.Middle - rotation * wall.Anchor, rotation, id, Wall, slot.Course * 1000 + slot.Index, slot.Along));
        return zdos;
    }
}
