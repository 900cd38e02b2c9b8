/*
 * Builds, repairs, thickens and digs beside test walls in the game world, and returns for each
 * action an Outcome with a later Assertion whose Ready and Assess lambdas check the world once it
 * has caught up. PutDam and PutRing lay out DamPlans on a river line found by River, then hand the
 * Walled to Put, which gives every plan a kit id and builds it. A Walled keeps Plans and Ids side
 * by side by index, so KitParts, Standing, PutMissing and PutRows find nothing until Put has
 * filled Ids. PutMissing rebuilds from the Walled's Taken records or from plan slots, PutRows
 * extends its Rows through ThickRows, and DigNear starts a DigJob that only lowers ground. The
 * Run's Walls and Ids are shared across calls, which keeps kit ids rising and labels unique.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo;

static partial class TestKit
{
    /// <summary>Puts back every piece of a wall's kit that is no longer found: those the run took off where they
    /// stood, the rest where the plan has their slot.</summary>
    static TestKit.Outcome PutMissing(TestKit.Walled w)
    {
        // Only the first plan and its kit id are handled; other plans' pieces are never put back
        // here.
        var plan = w.Plans[0]; var id = w.Ids[0];
        // Keys of the Wall-kind pieces now found near plan 0 under this id, so PutBack can leave
        // them out.
        var standing = new HashSet<(int, int)>(KitParts(w, 0)
            .Where(p => p.Kind == Wall)
            .Select(p => (p.Course, p.Index)));
        // A snapshot list of this id's removals: FindIndex needs a list, and the later RemoveAll
        // on w.Taken does not change it.
        var taken = w.Taken.Where(o => o.Id == id).ToList();
        var back = PutBack(plan.Slots.Select(q => (q.Course, q.Index)),
            taken.Select(o => (o.Course, o.Index)), standing);
        // The refusal message counts every Taken record of the wall, across all its ids.
        if (back.Count == 0)
            return Refused($"nothing of {w.Label} is missing" +
                (w.Taken.Count > 0 ? $" (though the run took {w.Taken.Count} pieces off it)" : ""));
        // One facing is shared by every piece that comes from a plan slot; taken pieces keep their
        // own rotation instead.
        var across = Facing(plan.Across, w.Wall.AlongZ);
        var rest = new List<Vector3>();
        int ofTaken = 0, ofPlan = 0;
        foreach (var (course, index) in back)
        {
            // A removal record with the same key wins over the plan slot, so a piece returns
            // exactly where it stood.
            var o = taken.FindIndex(q => q.Course == course && q.Index == index);
            if (o >= 0)
            {
                var gone = taken[o];
                // The part key packs course and index as course * 1000 + index, for example course
                // 2 and index 17 give 2017.
                Make(w.Wall, gone.Position, gone.Rotation, id, 1, course * 1000 + index, gone.Along);
                // Stores the piece's world middle, its position plus its rotated local middle, so
                // the average below points at the rebuilt pieces.
                rest.Add(gone.Position + gone.Rotation * w.Wall.Middle);
                ofTaken++;
            }
            else
            {
                var slot = plan.Slots.First(q => q.Course == course && q.Index == index);
                // The anchor is stepped back along the facing, so the piece's middle lands on the
                // slot's middle.
                Make(w.Wall, slot.Middle - across * w.Wall.Anchor, across, id, 1, course * 1000 + index, slot.Along);
                rest.Add(slot.Middle);
                ofPlan++;
            }
        }
        // Clears the rebuilt records, so a second call does not count them as missing again.
        w.Taken.RemoveAll(o => o.Id == id && back.Contains((o.Course, o.Index)));
        var keys = new HashSet<(int, int)>(back);
        int n = back.Count;
        // The mean x and z of the rebuilt middles; back is never empty here, so Average has input.
        var near = new Vector2(rest.Average(q => q.x), rest.Average(q => q.z));
        return Did($"{w.Label}: {n} missing pieces put back under its kit number {id} " +
            $"({ofTaken} that the run's own ops took off, {ofPlan} more of its plan's {plan.Slots.Count})",
            j => j.Pair("put", n).Pair("taken", ofTaken).Pair("planned", ofPlan),
            new Assertion
            {
                Least = 2,
                Ready = () => DamsServer.Settled,
                Assess = () =>
                {
                    // The check passes on this count alone; the pond figures below are only
                    // reported.
                    int on = KitParts(w, 0)
                        .Count(p => p.Kind == Wall && keys.Contains((p.Course, p.Index)));
                    var pond = PondNear(w, double.NaN);
                    var dam = DamFor(plan, w.Before);
                    string look = "no pond";
                    Action<SceneDump.Json> cells = j => j.Pair("pond", false);
                    // The cell survey runs only when a pond is near and its dam has a pool grid.
                    if (pond != null && dam?.Pool is { E: not null } s)
                    {
                        int all = 0, under = 0, over = 0, never = 0;
                        for (int i = 0; i < s.E.Length; i++)
                        {
                            // Grid cells are 4 m, W to a row, and the centre is taken. For
                            // example, with W 10, i 23 is column 3 and row 2, giving (X0 + 14, Z0
                            // + 10).
                            var at = new Vector2(
                                s.X0 + (i % s.W + 0.5f) * 4f,
                                s.Z0 + (i / s.W + 0.5f) * 4f);
                            // Only cells within 10 m of the rebuilt pieces' mean are counted.
                            if (Vector2.Distance(at, near) > 10) continue;
                            all++;
                            // Cells holding 255 count as never; otherwise the height H0 + E * Dh
                            // is compared with the pond level.
                            if (s.E[i] == 255) never++;
                            else if (s.Curve.H0 + s.E[i] * s.Curve.Dh < pond.Level) under++;
                            else over++;
                        }
                        look = Invariant($"dam {pond.Id}'s pond {pond.Level:0.00}, {pond.Water:0} m³ over its floor; ") +
                            Invariant($"within {10:0} m of the pieces put back (round ({near.x:0}, {near.y:0})) {all} cells of ") +
                            $"4 m of its footprint: {under} under its level, {over} reached only over it, {never} never";
                        cells = j => j.Key("pond").Obj().Pair("id", pond.Id)
                            .Pair("level", pond.Level, 3).Pair("water", pond.Water, 0)
                            .Pair("x", near.x, 1).Pair("z", near.y, 1).Pair("cells", all)
                            .Pair("under", under).Pair("over", over).Pair("never", never).EndObj();
                    }
                    return (on == n, $"{on} of {n} back; " + look,
                        j => { j.Pair("put", n).Pair("back", on); cells(j); });
                }
            });
    }

    /// <summary>
    /// Digs beside a wall: a grid of level strokes, 4 m apart out to the radius asked, each bringing the ground
    /// down to a floor `depth` under where it was, run as a job.
    /// </summary>
    static TestKit.Outcome DigNear(TestKit.Walled wall, string[] w, IFormatProvider inv)
    {
        // Reads argument k as a float through the given provider, and falls back when it is absent
        // or does not parse; w[0] is never read as a number.
        float Arg(int k, float fallback) =>
            k < w.Length && float.TryParse(w[k], NumberStyles.Float, inv, out var v) ? v : fallback;
        if (wall.Ring) return Refused($"{wall.Label} is a ring");
        var plan = wall.Plans[0];
        // By default the dig sits 3 m past the furthest slot along the wall, or Right + 4 when the
        // plan has no slots.
        float along = Arg(1, plan.Slots.Count > 0 ? plan.Slots.Max(q => q.Along) + 3 : plan.Right + 1 + 3);
        float across = Arg(2, 4);
        // Depth is clamped to 0 to 6.5 m and radius to 2 to 14 m, which bounds the number of
        // strokes below.
        float depth = Mathf.Clamp(Arg(3, 1), 0, 6.5f);
        float radius = Mathf.Clamp(Arg(4, 2), 2, 14);
        var op = LevelOp(out var lost);
        if (op == null) return Refused(lost);
        // A positive across moves against Down, which the message calls upstream.
        var at = plan.Mid + plan.Across * along - plan.Down * across;
        if (Heightmap.FindHeightmap(new Vector3(at.x, 0, at.y)) == null)
            return Refused(Invariant($"no ground loaded at ({at.x:0}, {at.y:0})"));
        // Gives the grid's half width in strokes: radius 2 gives 0 (one stroke), 7 gives
        // ceil(1.25) = 2 (25 strokes), and 14 gives 3 (49 strokes).
        int reach = (int)Math.Ceiling((radius - 2) / 4);
        var strokes = new List<Vector2>();
        // The strokes sit on a 4 m grid centred on the rounded dig point.
        for (int i = -reach; i <= reach; i++)
            for (int j = -reach; j <= reach; j++)
                strokes.Add(new Vector2(Mathf.Round(at.x) + 4f * i,
                    Mathf.Round(at.y) + 4f * j));
        // The floor comes from the ground at the centre only, so every stroke aims at that same
        // absolute height.
        float was = Ground(at);
        float floor = was - depth;
        string name = $"kit dig {wall.Ids[0]}";
        Start(name, DigJob(op, strokes, floor, wall.Ids[0]), true);
        return Did(Invariant($"{strokes.Count} level stroke{(strokes.Count == 1 ? "" : "s")} to {floor:0.00} ({depth:0.0} m under the ground) ") +
            Invariant($"round ({at.x:0}, {at.y:0}): {along:0.0} m along {wall.Label}, {Math.Abs(across):0.0} m {(across >= 0 ? "upstream" : "downstream")} of it, radius {radius:0.#} m"),
            j => j.Key("dig").Obj().Pair("x", at.x, 1).Pair("z", at.y, 1).Pair("ground", was, 2)
                .Pair("floor", floor, 2).Pair("depth", depth, 2).EndObj(),
            new Assertion
            {
                Least = 1,
                Most = TestKit.DenseAfterRelease,
                Ready = () => {
                    // Ready once the centre's ground reads within 1 cm of the floor.
                    float level = Ground(at);
                    return !float.IsNaN(level) && Math.Abs(level - floor) < 0.01f;
                },
                Assess = () =>
                {
                    float here = Ground(at);
                    bool settled = !float.IsNaN(here);
                    var pond = PondNear(wall, double.NaN);
                    // A pond that reads its ground at 1 m or less, or NaN, or has its level not
                    // over that ground, still counts as dry here.
                    bool dry = pond == null || !(pond.Ground > 1f) || !(pond.Level > pond.Ground);
                    return (settled && Math.Abs(here - floor) < 0.01f && dry,
                        $"{(w.Length == 0 ? (settled ? Invariant($"the stroke reads {here:0.00}") : "the levels aren't back yet") : string.Join("; ", w))}" +
                        (dry ? "" : Invariant($"; the pond ({pond!.Id}) looks at {pond.Ground:0.00} and finds water {pond.Depth:0.00} m over it")),
                        j => j.Pair("level", settled ? here : double.NaN, 2));
                }
            });
    }

    static IEnumerator<float> DigJob(TerrainOp op, List<Vector2> strokes, float floor, int id)
    {
        // Each point's new height is min(floor, was), so ground is only ever lowered. For example,
        // with floor 30, ground at 31.2 goes to 30 and ground at 29.5 stays.
        foreach (var wait in Dig(op, strokes, (p, was) => Math.Min(floor, was), id, true))
            yield return wait;
    }

    /// <summary>Whether a piece of any of the wall's kits is found.</summary>
    static bool Standing(TestKit.Walled w)
    {
        // Returns true at the first plan whose kit has any piece found.
        for (int i = 0; i < w.Ids.Count; i++)
            if (KitParts(w, i).Count > 0) return true;
        return false;
    }

    static TestKit.Outcome PutDam(TestKit.Run r, string label, float down, float height)
    {
        // Used only for nonzero offsets; a positive offset reads as down the river.
        static string Place(float f) =>
            Invariant($"{Math.Abs(f):0} m {(f > 0 ? "down" : "up")} the river from the place asked");
        // Written as a negated range test so that NaN is refused too.
        if (!(height >= 0.5f && height <= 6f))
            return Refused("its height: 0.5 to 6 m", true);
        var wall = FirstShape(WallNames);
        if (wall == null) return Refused($"none of {string.Join(", ", WallNames)} in this game", true);
        string first = null;
        var failed = new List<string>();
        // Tries the asked place first, then each offset in Others, and builds at the first that
        // yields a plan.
        foreach (var offset in new[] { 0f }.Concat(Others))
        {
            DamPlan plan = null;
            string why;
            if (River(r, down + offset, out var net, out int i, out float along, out why))
            {
                plan = Site(net, i, along, height, wall, r.At, true, out why);
                if (plan != null)
                {
                    // A site whose flat distance to any wall's centre in the run is under 10 m is
                    // rejected.
                    var kin = r.Walls.Values.FirstOrDefault(o => Flat(o.Centre - plan.Mid) < 10);
                    if (kin != null)
                    {
                        why = Invariant($"{Flat(kin.Centre - plan.Mid):0} m from {kin.Label} (at least {10:0} m apart)");
                        plan = null;
                    }
                }
            }
            // The asked place's reason is kept apart from the others, so the final message can
            // lead with it.
            if (plan == null) { if (offset == 0) first = why; else failed.Add(Place(offset) + ": " + why); continue; }
            var built = new TestKit.Walled { Label = label, Wall = wall, Centre = plan.Mid };
            built.Plans.Add(plan);
            // Replaces any wall already stored under this label.
            r.Walls[label] = built;
            // Put must follow Plans.Add, since it builds and numbers each plan in the list.
            Put(r, built);
            string moved = offset == 0 ? "" :
                Invariant($"; built {Place(offset)} ({down:0.#} m down the line): there {first}") +
                (failed.Count > 0 ? " (also tried: " + string.Join("; ", failed) + ")" : "");
            return Did(Words(plan, wall, built.Ids[0]) + moved);
        }
        return Refused(Invariant($"at the place asked ({down:0.#} m down the line): {first}; the kit's other places: {string.Join("; ", failed)}"), true);
    }

    static TestKit.Outcome PutRing(TestKit.Run r, string label, float half, float down, float height)
    {
        // Negated ranges, so a NaN half or height is refused.
        if (!(half >= 2f && half <= 24) || !(height >= 0.5f && height <= 6f))
            return Refused("its half side: 2 to 24 m; its height: 0.5 to 6 m", true);
        if (!River(r, down, out var net, out int i, out var along, out var why)) return Refused(why, true);
        var wall = FirstShape(WallNames);
        if (wall == null) return Refused($"none of {string.Join(", ", WallNames)} in this game", true);
        var mid = new Vector2(net.X(i), net.Z(i));
        var next = new Vector2(net.X(net.Next(i)), net.Z(net.Next(i)));
        var flow = (next - mid).normalized;
        // Along from Segment is used as the fraction between point i and the next; Vector2.Lerp
        // clamps it to 0..1.
        var c = Vector2.Lerp(mid, next, along);
        float step = RotationStep();
        // Across is the flow turned a quarter turn and held to the hammer's rotation step, and
        // down2 is across turned back the other way.
        var across = Held(new Vector2(-flow.y, flow.x), wall.AlongZ, step);
        var down2 = new Vector2(across.y, -across.x);
        // The ring's base is the higher of the ordinary and current water; an infinite value
        // refuses the ring.
        float at = Math.Max(Real(Ordinary(c)), Real(WaterNow(c)));
        if (float.IsInfinity(at)) return Refused("the river's level there isn't worked out yet", true);
        // The corners go round the square in order, so each pair of neighbours forms one side 2 *
        // half long.
        var corners = new[] { c - down2 * half - across * half, c - down2 * half + across * half,
                              c + down2 * half + across * half, c + down2 * half - across * half };
        var ring = new TestKit.Walled { Label = label, Ring = true, Wall = wall, Centre = c };
        for (int s = 0; s < 4; s++)
        {
            // Side s runs from corner s to corner s + 1, and the last side wraps to corner 0.
            var a = corners[s]; var b = corners[(s + 1) % 4];
            var acr = Held((b - a).normalized, wall.AlongZ, step);
            // Each side's plan starts at its first corner and faces along the side, and all four
            // share one crest.
            var plan = new DamPlan { River = net.River(i), Point = i, Along = along, Mid = a, Across = acr,
                Down = new Vector2(acr.y, -acr.x), Flow = flow, Step = step, Crest = at + height,
                Ordinary = Ordinary(c), Now = WaterNow(c) };
            // The side is laid from 0 to its length along acr; a failing side refuses the whole
            // ring before anything is stored.
            if (!Lay(plan, 0, Vector2.Dot(b - a, acr), wall, out why))
                return Refused($"side {s + 1}: {why}", true);
            plan.Right = Vector2.Dot(b - a, acr);
            ring.Plans.Add(plan);
        }
        // A ring is never founded, because Put starts the founding job only for walls that are not
        // rings.
        r.Walls[label] = ring;
        Put(r, ring);
        return Did(Invariant($"a ring {2 * half:0} m square round ({c.x:0}, {c.y:0}) across river {net.River(i)} at yaw {OnStep(ring.Plans[0], wall):0.00}° (the hammer's {step:0.##}° steps; ") +
            Invariant($"its upstream side square to the river within {OffSquare(ring.Plans[0]):0.0}°), its crest {at + height:0.00} ({height:0.0} m over the water {at:0.00}): ") +
            $"kit {string.Join(", ", ring.Ids)}, {ring.Plans.Sum(p => p.Slots.Count)} {wall.Name} in {ring.Plans.Max(p => p.Courses)} courses at most");
    }

    /// <summary>The river line nearest the run's place, moved `down` along it; `why` says what is wrong with it.</summary>
    static bool River(TestKit.Run r, float down, out CurrentField.Lines net, out int i, out float along, out string why)
    {
        // Every out parameter is set before the first return.
        why = null;
        along = 0;
        i = -1;
        net = CurrentField.Lines.For(WorldGenerator.instance);
        if (net == null)
        {
            why = "the rivers' points aren't worked out yet";
            return false;
        }
        // Takes the nearest segment within Near of the run's place, with along as the position on
        // it.
        i = net.Segment(r.At.x, r.At.z, Near, out along);
        if (i >= 0 && down != 0)
            i = Shift(net, i, along, down, out along);
        // A usable site needs a next point to form a segment, and must not lie in a lake.
        if (i < 0 || net.Next(i) < 0)
            why = Invariant($"no river line within {Near:0} m of the place, or it ends before {down:0} m down");
        else if (net.Lake(i))
            why = "the line there runs through a lake";
        return why == null;
    }

    /// <summary>Builds every plan of a wall under a fresh kit number, and for a dam starts the job that founds it.</summary>
    static void Put(TestKit.Run r, TestKit.Walled w)
    {
        // Records the dams that were live before building, so Found and DamFor can tell the new
        // dam from older ones.
        w.Before = new HashSet<(WaterKey, WaterKey)>(Dams.Live.Select(d => (d.Key, d.WallOrKey)));
        // Ids are rebuilt one per plan in Plans order, which keeps the indexes paired.
        w.Ids.Clear();
        foreach (var plan in w.Plans)
        {
            // Takes the larger of NextId and one past the run's highest id. For example, NextId 5
            // and run ids {3, 7} give 8.
            int id = Math.Max(NextId(r.At), r.Ids.Count > 0 ? r.Ids.Max() + 1 : 1);
            Build(plan, w.Wall, id);
            w.Ids.Add(id);
            r.Ids.Add(id);
        }
        if (!w.Ring)
            Start($"kit dam {w.Ids[0]}", Found(w.Plans[0], w.Wall, w.Ids[0], true, w.Before), true);
    }

    /// <summary>The pieces found near one of the wall's plans that carry its kit number.</summary>
    static List<TestKit.Part> KitParts(TestKit.Walled w, int plan)
    {
        // An index beyond Ids, for example before Put has run, yields an empty list.
        if (plan < 0 || plan >= w.Ids.Count) return new List<TestKit.Part>();
        int id = w.Ids[plan];
        var mid = w.Plans[plan].Mid;
        // Searches within Near of the plan's middle and keeps this id's pieces of kind Wall, 2 or
        // 3.
        return Parts(new Vector3(mid.x, 0, mid.y), Near)
            .Where(p => p.Id == id && (p.Kind == Wall || p.Kind == 2 || p.Kind == 3))
            .ToList();
    }

    /// <summary>Raises rows behind a wall that stands until it is `depth` rows deep, each row a wall's thickness
    /// further downstream; `stepped` sets each new row `drop` (at least a course) lower than the one before.</summary>
    static TestKit.Outcome PutRows(TestKit.Walled wall, int depth, bool stepped, float drop)
    {
        if (wall.Ring) return Refused($"{wall.Label} is a ring");
        var plan = wall.Plans[0]; var shape = wall.Wall;
        if (!Standing(wall)) return Refused($"no piece of {wall.Label} stands");
        // The wall's own courses become row 1 on the first raising.
        if (wall.Rows.Count == 0) wall.Rows.Add(plan.Courses);
        // The depth asked must exceed the rows there already.
        if (depth <= wall.Rows.Count)
            return Refused($"{wall.Label} is {wall.Rows.Count} row{(wall.Rows.Count == 1 ? "" : "s")} deep already");
        // Each step is drop / Rise rounded, at least one course, with a drop of 0 or less counting
        // as one Rise. For example, Rise 0.5 and drop 1.2 give 2 courses; unstepped rows all keep
        // the same courses.
        int out_ = stepped
            ? Math.Max(1, Mathf.RoundToInt((drop > 0 ? drop : shape.Rise) / shape.Rise)) : 0;
        var rows = new List<int>(wall.Rows);
        while (rows.Count < depth) rows.Add(rows[rows.Count - 1] - out_);
        // A final row under one course is refused before anything is built.
        if (rows[rows.Count - 1] < 1)
            return Refused($"{depth} rows, each {out_} course{(out_ == 1 ? "" : "s")} lower, run out of courses: " +
                $"the wall's last row has {wall.Rows.LastOrDefault()}");
        // ThickRows builds only from this index on, leaving existing rows untouched.
        int first = wall.Rows.Count;
        var added = ThickRows(plan, shape, first, rows, Ground);
        if (added.Count == 0) return Refused("no piece of the new rows would stand (the ground buries them)");
        var facing = Facing(plan.Across, shape.AlongZ);
        foreach (var s in added)
            Make(shape, s.Middle - facing * shape.Anchor, facing, wall.Ids[0],
                Wall, s.Course * 1000 + s.Index, s.Along);
        // Rows and slots are updated only after every new piece is made.
        wall.Rows.Clear();
        wall.Rows.AddRange(rows);
        plan.Slots.AddRange(added);
        var keys = new HashSet<(int, int)>(added.Select(q => (q.Course, q.Index)));
        int made = added.Count; float thick = shape.Thick;
        // Each row's top is the wall's bottom plus its courses times Rise.
        var tops = string.Join(", ", rows.Select(c => Invariant($"{plan.Bottom + c * shape.Rise:0.00}")));
        return Did(Invariant($"{wall.Label} made {depth} rows deep ({depth * thick:0.0} m: rows of {thick:0.0} m touching, no gap): ") +
            $"{made} pieces in rows {first + 1} to {depth}, " +
            (stepped ? Invariant($"each {out_} course{(out_ == 1 ? "" : "s")} ({out_ * shape.Rise:0.0} m) lower than the one before")
                     : "each as high as the wall's top row") +
            $"; the rows' tops {tops}",
            j => j.Pair("made", made).Pair("depth", depth).Pair("thick", thick, 3),
            new Assertion
            {
                Least = 1, Most = 40,
                Ready = () => KitParts(wall, 0).Count(p => p.Kind == Wall && keys.Contains((p.Course, p.Index))) >= made,
                Assess = () =>
                {
                    var parts = KitParts(wall, 0).Where(p => p.Kind == Wall).ToList();
                    int on = parts.Count(p => keys.Contains((p.Course, p.Index)));
                    int found = 0; float worstAt = 0, worstTop = 0; var heights = new List<string>();
                    for (int r = 0; r < rows.Count; r++)
                    {
                        // Row r is taken as the pieces whose Index / 100 equals r, so row 0 holds
                        // the wall's first row too.
                        var rs = parts.Where(p => p.Index / 100 == r).ToList();
                        if (rs.Count == 0) { heights.Add("none"); continue; }
                        found++;
                        // The row's mean distance downstream of the wall's line should be r
                        // thicknesses, within 5 cm.
                        float at = rs.Average(p => Vector2.Dot(Flat(p.Middle) - plan.Mid, plan.Down));
                        // The top is the highest middle plus half a course, and it must match the
                        // asked crest within 2 cm.
                        float top = rs.Max(p => p.Middle.y) + shape.Rise / 2;
                        worstAt = Math.Max(worstAt, Math.Abs(at - r * thick));
                        worstTop = Math.Max(worstTop, Math.Abs(top - (plan.Bottom + rows[r] * shape.Rise)));
                        heights.Add(Invariant($"{top:0.00}"));
                    }
                    return (on == made && found == rows.Count && worstAt <= 0.05f && worstTop <= 0.02f,
                        $"{on} of {made} pieces of the new rows standing; {found} of {rows.Count} rows, their middles within " +
                        Invariant($"{worstAt * 100:0.0} cm of {thick:0.0} m apart, the tops of their stone ({string.Join(", ", heights)}) within {worstTop * 100:0.0} cm of those asked"),
                        j => j.Pair("made", made).Pair("on", on).Pair("rows", found).Pair("middles", worstAt, 3).Pair("tops", worstTop, 3));
                }
            });
    }

    /// <summary>The rows a raising adds, each a whole plan's courses over the ground: row `c` sits `c` wall
    /// thicknesses downstream of the wall's line, its crest `rows[c]` courses over the wall's bottom, and its
    /// slots are numbered `c * RowStride` on from the plan's own.</summary>
    static List<Slot> ThickRows(DamPlan plan, TestKit.Shape shape, int from, IList<int> rows,
        Func<Vector2, float> ground)
    {
        var made = new List<Slot>();
        for (int c = from; c < rows.Count; c++)
        {
            // Row c is the plan moved c thicknesses downstream, with a crest rows[c] courses over
            // the shared bottom.
            var row = new DamPlan { Mid = plan.Mid + plan.Down * (c * shape.Thick), Across = plan.Across,
                Down = plan.Down, Crest = plan.Bottom + rows[c] * shape.Rise, Bottom = plan.Bottom,
                Courses = rows[c] };
            // Slots are laid from one unit past the plan's left end to one past its right end.
            LaySlots(row, -plan.Left - 1, plan.Right + 1, shape, ground);
            foreach (var s in row.Slots)
                made.Add(new Slot { Course = s.Course, Index = c * RowStride + s.Index,
                    Along = s.Along, Middle = s.Middle });
        }
        return made;
    }
}
