using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class TestKit
    {
        // Reads back how the built pieces were laid: each piece's yaw against the hammer's steps,
        // its width axis and snap box against the wall's line, the spacing of neighbours in a
        // course, and how far a world save would move each stored yaw.
        private static System.Collections.Generic.IEnumerator<float> Audit(DamPlan plan, Shape wall, int id, List<ZDO> built, bool lab)
        {
            // Waits at most WatchedMost ticks, one second each, for every built piece to appear in
            // this game, then reads back whichever pieces are loaded by then.
            List<(ZNetView, int)> up = new List<(ZNetView, int)>();
            for (int waited = 0; waited < WatchedMost; waited++)
            {
                up.Clear();
                for (int i = 0; i < built.Count; i++)
                {
                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(built[i]) : null;

                    if (view != null && view.IsValid()) up.Add((view, i));
                }

                if (up.Count == built.Count) break;

                yield return 1f;
            }

            // With no piece loaded, every maximum below would stay at its start value, so nothing
            // is reported but the count.
            if (up.Count == 0)
            {
                Say($"kit dam {id}: layout: none of its {built.Count} pieces is built in this game (outside its loaded zones?), so there is nothing to read back", lab);

                yield break;
            }

            float square = 0f, cross = 0f, turn = 0f, step = 0f;
            // These start crossed so that differ <= more holds only once at least one neighbour
            // pair is found; the report uses that test to print "none side by side".
            float differ = float.MaxValue, more = float.MinValue;
            Dictionary<(int, int), float> laid = new Dictionary<(int, int), float>();

            foreach ((ZNetView view, int i) in up)
            {
                Transform tf = view.transform;
                // The shape's width axis in the piece's local frame, turned into the world. AlongZ
                // picks forward instead of right.
                Vector3 axis = tf.rotation * (wall.AlongZ ? Vector3.forward : Vector3.right);
                Vector3 anchor = tf.position + tf.rotation * wall.Anchor;
                Vector2 width = new Vector2(axis.x, axis.z);

                // the width axis against the river's line, and the snap box's middle off the line
                square = Math.Max(square, Math.Abs(Mathf.Atan2(width.x * plan.Across.y - width.y * plan.Across.x, Vector2.Dot(width, plan.Across))) * Mathf.Rad2Deg);
                Vector2 back = new Vector2(anchor.x, anchor.z) - plan.Mid;
                // The snap box middle's distance along plan.Down, which is its offset off the
                // wall's line.
                cross = Math.Max(cross, Math.Abs(Vector2.Dot(back, plan.Down)));

                // where the piece's anchor lies along the line
                Vector2 spot = new Vector2(anchor.x, anchor.z) - plan.Mid;
                // Keyed by course and index so the spacing pass can find the next piece in the
                // same course.
                laid[(plan.Slots[i].Course, plan.Slots[i].Index)] = Vector2.Dot(spot, plan.Across);

                float stored = built[i].GetRotation().eulerAngles.y;
                // The stored yaw's excess over the half-degree below it, in the range 0 to 0.5.
                // For example, 10.3 gives 0.3 and 10.7 gives 0.2.
                turn = Math.Max(turn, stored - Mathf.Floor(stored * 2f) * 0.5f);
                step = Math.Max(step, TestKit.StepOff(tf.rotation.eulerAngles.y, plan.Step));
            }

            // neighbours in one course: the smallest and largest spacing between them
            foreach (KeyValuePair<(int, int), float> cell in laid)
            {
                float next;
                // Each pair is counted once, from its lower index. A course with a missing index
                // has no pair across the missing index.
                if (laid.TryGetValue((cell.Key.Item1, cell.Key.Item2 + 1), out next))
                {
                    differ = Math.Min(differ, next - cell.Value);
                    more = Math.Max(more, next - cell.Value);
                }
            }

            Say(FormattableString.Invariant($"kit dam {id}: layout read back from {up.Count} of {built.Count} built pieces: the wall's line at yaw {TestKit.Yaw(plan, wall):0.00} degrees (square to the river's line within {TestKit.OffSquare(plan):0.0}); ") +
                FormattableString.Invariant($"every piece's yaw {(step <= 0.05f ? "on" : "NOT on")} the hammer's {plan.Step:0.##}-degree steps (within {step:0.000} degrees of one); ") +
                FormattableString.Invariant($"every piece's width axis within {square:0.000} degrees of the line, its snap box's middle within {cross * 1000f:0.0} mm of the line, neighbours in a course {(differ <= more ? FormattableString.Invariant($"{differ:0.000} to {more:0.000} m apart") : "none side by side")} (the snap pitch {wall.Pitch:0.000} m); ") +
                FormattableString.Invariant($"a world save would keep each stored yaw to within {turn:0.000} degrees of what's built (up to 0.5 without the half-degree turn)"), lab);
        }

        // Waits for the server to find the dam that was built, then says how it judged it; gives
        // a progress line after 90 s and stops watching after FoundWatch seconds.
        private static System.Collections.Generic.IEnumerator<float> Found(DamPlan plan, Shape wall, int id, bool lab,
            HashSet<(WaterKey, WaterKey)> before)
        {
            // Real time rather than game time, so the 90 s and FoundWatch limits don't depend on
            // the time scale.
            float built = Time.realtimeSinceStartup;

            // Makes sure the 90 s progress line is said only once.
            bool said = false;

            for (; ; )
            {
                float elapsed = Time.realtimeSinceStartup - built;
                // Dams in before already existed before this build, so they never count as this
                // wall's dam.
                Dams.Dam d = TestKit.DamFor(plan, before);

                if (d != null)
                {
                    Say(FormattableString.Invariant($"kit dam {id}: the server found it, {elapsed:0.0} s after it was built: dam {d.Id} ({TestKit.How(plan, d)}), {TestKit.Verdict(d)}"), lab);

                    // wait up to 90 s for the server to settle its verdict and pool
                    WaterKey body = d.Key;
                    // Waits at most 90 more ticks. A dam still flooding or without a pool after
                    // that gets no second line.
                    for (int more = 0; more < 90 && (d.State == Dams.Verdict.Flooding || d.Pool == null); more++)
                    {
                        yield return 1f;

                        // Finds the dam again by its pool key on each tick, rather than keeping
                        // the earlier object.
                        d = Dams.Live.FirstOrDefault(o => o.Key.Equals(body) && o.Wall != null);

                        // If the dam is gone, stop without saying anything more.
                        if (d == null) yield break;
                    }

                    if (d.State != Dams.Verdict.Flooding)
                    {
                        Say($"kit dam {id}: {(d.State == Dams.Verdict.Holding ? "it holds" : d.State == Dams.Verdict.Bypassed ? "it doesn't hold: no pool rises behind it" : "the server doesn't judge its pool")}: dam {d.Id}: " + Dams.Words(d, HydrologyClock.Now), lab);
                    }

                    yield break;
                }

                // This check comes before the progress line, so with FoundWatch at 90 s or less
                // the progress line is never said.
                if (elapsed >= FoundWatch)
                {
                    Say($"kit dam {id}: no dam on the server after {FoundWatch} s{TestKit.Where(plan, wall, lab)}; stopped watching ([Dams] Enabled is {(Dams.Enabled.Value ? "on" : "off")}; `dalvavo dam` says what the server's looks found, and Dalvavo-stream.txt on the server the 'cofferdams:' and 'dams:' lines)", lab);

                    yield break;
                }

                if (!said && elapsed >= 90f)
                {
                    said = true;

                    Say($"kit dam {id}: no dam on the server yet after 90 s{TestKit.Where(plan, wall, lab)}; the server stamps a new wall once two looks 2 s apart agree on it. Still watching, up to {FoundWatch} s in all, and this says when it has it", lab);
                }

                yield return 1f;
            }
        }

        // Where the player stands relative to a wall the server hasn't found, and whether another
        // dam stands close enough to it to take it as part of its barrier.
        private static string Where(DamPlan plan, Shape wall, bool lab)
        {
            StringBuilder sb = new StringBuilder();

            Player me = Player.m_localPlayer;

            // In lab runs the player's position is left out.
            if (!lab && me != null)
            {
                Vector3 pos = me.transform.position;
                float out_ = TestKit.Flat(plan.Mid - TestKit.Flat(pos));

                sb.Append(TestKit.InLook(pos, plan, wall)
                    ? FormattableString.Invariant($" (you are {out_:0} m from it, inside the zones the server looks at, so it has had its looks: see its Dalvavo-stream.txt)")
                    : FormattableString.Invariant($" (you are {out_:0} m from it, outside the 3 x 3 zones round you that the server looks at, so it can't judge the wall: come back to it)"));
            }

            Dams.Dam near = Dams.Live.Where(d => d.Wall != null).OrderBy(d => TestKit.Flat(new Vector2(d.X - plan.Mid.x, d.Z - plan.Mid.y))).FirstOrDefault();
            // Set to MaxValue when no dam has a wall, so the 60 m check below fails.
            float gap = near != null ? TestKit.Flat(new Vector2(near.X - plan.Mid.x, near.Z - plan.Mid.y)) : float.MaxValue;

            if (gap <= 60f)
            {
                sb.Append(FormattableString.Invariant($" (dam {near.Id} stands {gap:0} m from it: a wall in series with a dam with less than {4f:0} m of water between them along the river is counted as part of that dam's barrier, which the server stamps again only when that dam's own wall changes)"));
            }

            return sb.ToString();
        }

        // The server's verdict on a dam: its state, which wall it is, its pool level and its
        // crest's lowest run.
        private static string Verdict(Dams.Dam d)
        {
            // A NaN level means there is no pool level to report.
            string pool = float.IsNaN(d.Level) ? "" : FormattableString.Invariant($", its pool at {d.Level:0.00}");
            string state = d.State == Dams.Verdict.Holding ? (d.Whole ? "holding the river" : "breached") : d.State.ToString().ToLowerInvariant();

            if (d.Walls > 1)
            {
                state += $" (its {Dams.Nth(d.Walls)} wall)";
            }

            // An infinite CrestLow means there is no crest run to report.
            return state + pool + (float.IsInfinity(d.CrestLow) ? "" : FormattableString.Invariant($", its crest's lowest run {d.CrestLow:0.00}"));
        }

        // The dam whose stamped wall box this point is in, if any.
        private static Dams.Dam DamAt(Vector2 p)
        {
            // The bounds are inclusive. This returns the first dam whose box holds the point, not
            // the nearest one.
            return Dams.Live.FirstOrDefault(d => d.Wall != null && p.x >= d.BX0 && p.x <= d.BMaxX && p.y >= d.BZ0 && p.y <= d.BMaxZ);
        }

        // The server dam a built wall of this plan belongs to: the nearest one with a wall that
        // wasn't there before the build, cut within 4 m of the wall's line or with a stamped wall
        // along it. Flat distances.
        private static Dams.Dam DamFor(DamPlan plan, ICollection<(WaterKey, WaterKey)> before = null)
        {
            (Vector2 from, Vector2 to) = TestKit.Line(plan);

            // When before is null, any live dam with a wall can match.
            return Dams.Live
                .Where(d => d.Wall != null && (before == null || !before.Contains((d.Key, d.WallOrKey))))
                .Where(d => TestKit.Off(new Vector2(d.X, d.Z), from, to) <= 4f || TestKit.Touches(d, from, to))
                .OrderBy(d => TestKit.Flat(new Vector2(d.X - plan.Mid.x, d.Z - plan.Mid.y)))
                .FirstOrDefault();
        }

        // How a found dam relates to this wall: its keys, where it's cut, and, when that is more
        // than 4 m from the wall's middle, whether its barrier runs along the wall.
        private static string How(DamPlan plan, Dams.Dam d)
        {
            (Vector2 from, Vector2 to) = TestKit.Line(plan);
            float gap = TestKit.Flat(new Vector2(d.X - plan.Mid.x, d.Z - plan.Mid.y));

            string says = FormattableString.Invariant($"its pool's key {d.Key}, its wall's {d.WallOrKey}; its cut at ({d.X:0}, {d.Z:0}), {gap:0.0} m from this wall's middle");

            // Within 4 m, the cut alone ties the dam to this wall, the same test DamFor uses.
            if (gap <= 4f) return says;

            return says + (TestKit.Touches(d, from, to)
                ? ", but its barrier runs along this wall"
                : FormattableString.Invariant($", {TestKit.Off(new Vector2(d.X, d.Z), from, to):0.0} m off its line"));
        }

        // A point's flat distance from a segment; a zero-length segment is its first end.
        private static float Off(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            // t is clamped to 0..1, so points beyond an end measure to that end. For example,
            // a=(0,0), b=(10,0), p=(12,3) gives t=1 and a distance of about 3.6.
            float t = d.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0f;

            return TestKit.Flat(p - (a + d * t));
        }

        // Whether a dam's stamped wall cells come within a metre of this wall's line, sampled
        // every 0.125 m along it and two cells to each side.
        private static bool Touches(Dams.Dam d, Vector2 a, Vector2 b)
        {
            // At least one step. A 10 m line gives 80 steps, so 81 samples including both ends.
            int steps = Math.Max(1, (int)Math.Ceiling(TestKit.Flat(b - a) / 0.125f));
            int rim = 2;

            for (int k = 0; k <= steps; k++)
            {
                Vector2 at = a + (b - a) * (k / (float)steps);
                // The wall grid's cells are 0.5 m. Floor keeps points left of or below the box on
                // negative indices, which the bounds check then skips.
                int ci = (int)Math.Floor((at.x - d.BX0) / 0.5f);
                int cj = (int)Math.Floor((at.y - d.BZ0) / 0.5f);

                for (int ai = -rim; ai <= rim; ai++)
                    for (int ci2 = -rim; ci2 <= rim; ci2++)
                    {
                        int bx = ci + ci2, bz = cj + ai;

                        if (bx < 0 || bx >= d.BW || bz < 0 || bz >= d.BH) continue;
                        // The wall mask is row-major, z rows of BW cells.
                        if (!d.Wall[bz * d.BW + bx]) continue;

                        // Measures from the cell's centre to the sample.
                        if (TestKit.Flat(new Vector2(d.BX0 + (bx + 0.5f) * 0.5f - at.x, d.BZ0 + (bz + 0.5f) * 0.5f - at.y)) <= 1f) return true;
                    }
            }

            return false;
        }

        // Knock a breach or a hole into the nearest kit dam, or with "any" into the player's dam
        // piece being looked at.
        private static string Break(Vector3 at, float width, bool any, bool hole)
        {
            string says = hole ? "kit hole" : "kit breach";

            if (!hole)
            {
                // Written as a negated range so that a NaN width is refused too.
                if (!(width >= 1f && width <= 16f)) return "kit breach [width]: 1 to 16 m (4 if not given)";
            }

            ZDO looked = TestKit.Hovered();

            // With "any", only a looked-at piece that isn't a kit piece goes the foreign way. A
            // kit piece falls through to the kit dam path.
            if (any && looked != null && looked.GetInt(KitKey, 0) <= 0 && TestKit.IsPiece(looked.GetPrefab()))
            {
                return TestKit.Foreign(looked, width, hole);
            }

            if (any && looked == null)
            {
                return $"{says} any: look at the dam's piece first";
            }

            List<Part> dam = TestKit.DamNear(at, looked, out Part nearest);

            if (dam == null)
            {
                return $"{says}: no kit dam within {TestKit.Near:0} m (`dalvavo kit dam` first; or look at a piece of a player's dam and add `any`)";
            }

            if (!hole)
            {
                // With no nearest part, the breach is centred at 0 along the wall.
                return Breach(dam, nearest != null ? nearest.Along : 0f, width, false);
            }

            return Hole(dam, nearest, false);
        }

        // Takes out every wall piece overlapping the given width round the given spot along the
        // wall, in every course.
        private static string Breach(List<Part> dam, float centre, float width, bool lab, Action<List<Part>> taking = null)
        {
            Part first = dam.FirstOrDefault(p => p.Kind == Wall);

            if (first == null)
            {
                return "kit breach: that dam has no wall pieces left";
            }

            Shape wall = ShapeOf(first.Zdo.GetPrefab());
            // With no shape, the step is 0 and only pieces whose anchor lies inside the width are
            // taken.
            float step = wall != null ? wall.Pitch : 0f;
            float lo = centre - 0.5f * width, hi = centre + 0.5f * width;

            // A piece is taken if its pitch-wide span overlaps lo..hi by more than 0.01 m, so a
            // bare touch doesn't count. With pitch 2, width 4 and centre 0, a piece at 2.9 is
            // taken and one at 3 is not.
            List<Part> take = dam.Where(p => p.Kind == Wall && p.Along + 0.5f * step > lo + 0.01f && p.Along - 0.5f * step < hi - 0.01f).ToList();

            if (take.Count == 0)
            {
                return FormattableString.Invariant($"kit breach: no piece of kit dam {dam[0].Id} within {0.5f * width:0.0} m of {centre:0.0} m along it");
            }

            // Called before removal, so the callback sees the parts while their ZDOs still stand.
            taking?.Invoke(take);

            // knock them out
            foreach (Part p in take)
            {
                TestKit.Remove(p.Zdo, false);
            }

            List<IGrouping<int, Part>> courses = take.GroupBy(p => p.Course).ToList();

            // the gap every course clears, and the widest course taken
            float bottom = courses.Max(g => g.Min(p => p.Along) - 0.5f * step);
            float top = courses.Min(g => g.Max(p => p.Along) + 0.5f * step);
            float rise = Math.Max(0f, top - bottom);
            float cell = courses.Max(g => g.Max(p => p.Along) - g.Min(p => p.Along) + step);

            Vector3 mid = take[0].Middle;

            // The wider figure is shown only when the widest course exceeds the shared gap by more
            // than RingStep.
            return FormattableString.Invariant($"kit breach: {take.Count} piece{(take.Count == 1 ? "" : "s")} of kit dam {dam[0].Id} knocked out (the hammer's removal) in {courses.Count} course{(courses.Count == 1 ? "" : "s")}: every piece overlapping {width:0.0} m ") +
                FormattableString.Invariant($"round {centre:0.0} m along the wall, so a gap {rise:0.0}{(cell > rise + TestKit.RingStep ? FormattableString.Invariant($" m (every course clear) to {cell:0.0}") : "")} m wide from the bed to the top, round ({mid.x:0}, {mid.z:0}); ") +
                $"the server should say \"breached\" within a look";
        }

        // A hole: one wall piece knocked out, the one looked at or else one with pieces over it,
        // lowest course first and nearest the wall's middle.
        private static string Hole(List<Part> dam, Part looked, bool lab, Action<List<Part>> taking = null)
        {
            List<Part> walls = dam.Where(p => p.Kind == Wall).ToList();
            Shape wall = walls.Count > 0 ? ShapeOf(walls[0].Zdo.GetPrefab()) : null;

            if (wall == null)
            {
                return "kit hole: that dam has no wall pieces left";
            }

            // A looked-at piece is used only if it is a wall piece. Otherwise a piece qualifies
            // when some higher course has a piece within a quarter pitch of it along the wall.
            Part pick = looked != null && looked.Kind == Wall ? looked :
                walls.Where(p => walls.Any(q => q.Course > p.Course && Math.Abs(p.Along - q.Along) < 0.25f * wall.Pitch))
                    .OrderBy(p => p.Course).ThenBy(p => Math.Abs(p.Along))
                    .FirstOrDefault();

            if (pick == null)
            {
                return $"kit hole: no piece of kit dam {dam[0].Id} has pieces over it and half a metre or more of water passage under them";
            }

            taking?.Invoke(new List<Part> { pick });

            // knock it out
            TestKit.Remove(pick.Zdo, false);

            // Counted from the list taken before removal. The Course > test already leaves pick
            // itself out.
            int over = walls.Count(q => q.Course > pick.Course && Math.Abs(pick.Along - q.Along) < 0.25f * wall.Pitch);

            float top = pick.Middle.y + 0.5f * wall.Rise;
            // The hole's bottom is never put below the ground at the piece's middle.
            float bottom = Math.Max(top - wall.Rise, TestKit.Ground(new Vector2(pick.Middle.x, pick.Middle.z)));

            return FormattableString.Invariant($"kit hole: one piece of kit dam {dam[0].Id} knocked out at ({pick.Middle.x:0}, {pick.Middle.z:0}), course {pick.Course + 1}: a hole {wall.Pitch:0.0} m wide from about {bottom:0.00} up to {top:0.00}, ") +
                $"{(over == 0 ? "nothing over it (it's a notch, not a hole)" : wall.Bond ? $"{over} piece{(over == 1 ? "" : "s")} over it standing on {(over == 1 ? "its" : "their")} other half (Valheim's own support check decides: if they fall, it's a gap)" : $"{over} piece{(over == 1 ? "" : "s")} over it with nothing under {(over == 1 ? "it" : "them")} now (the courses are stacked straight, so Valheim's support check should let {(over == 1 ? "it" : "them")} fall once its grace is over, the gap rising to the crest)")}; " +
                $"the server should say \"breached: a hole\" within a look";
        }

        // A breach or hole with "any": takes away the looked-at built piece of a dam the server
        // knows, and for a breach every piece in that dam's wall box within half the width of it
        // along the wall, as the hammer would, if no ward forbids it.
        private static string Foreign(ZDO looked, float width, bool hole)
        {
            string says = hole ? "kit hole" : "kit breach";
            Vector3 at = looked.GetPosition();
            Dams.Dam d = TestKit.DamAt(new Vector2(at.x, at.z));

            if (d == null)
            {
                return $"{says} any: the piece you look at isn't in a dam the server knows";
            }

            if (!TestKit.IsPiece(looked.GetPrefab()))
            {
                return $"{says} any: look at a built piece";
            }

            // along the dam's wall: its axis is perpendicular to the dam's line of fall
            Vector2 along = new Vector2(-d.DownZ, d.DownX);
            float spot = Vector2.Dot(new Vector2(at.x - d.X, at.z - d.Z), along);

            List<ZDO> take = new List<ZDO> { looked };

            if (!hole)
            {
                // Searches 64 m round the dam's cut, then keeps only pieces inside the dam's wall
                // box.
                foreach (ZDO o in TestKit.Pieces(new Vector3(d.X, 0f, d.Z), 64f, true))
                {
                    Vector3 q = o.GetPosition();

                    if (o == looked || q.x < d.BX0 || q.x > d.BMaxX || q.z < d.BZ0 || q.z > d.BMaxZ) continue;

                    if (Math.Abs(Vector2.Dot(new Vector2(q.x - d.X, q.z - d.Z), along) - spot) <= 0.5f * width) take.Add(o);
                }
            }

            // Every piece is checked before any is removed, so a ward on one of them leaves all of
            // them standing.
            foreach (ZDO p in take)
            {
                if (!PrivateArea.CheckAccess(p.GetPosition(), 0f, true, false))
                {
                    return $"{says} any: a ward keeps you from these pieces";
                }
            }

            foreach (ZDO p in take)
            {
                TestKit.Remove(p, true);
            }

            return FormattableString.Invariant($"{says} any: {take.Count} piece{(take.Count == 1 ? "" : "s")} of dam {d.Id} taken away as your hammer would (their resources dropped){(hole ? "" : FormattableString.Invariant($", {width:0.0} m along its wall round the one you look at"))}");
        }

        // Puts a gate into the kit dam you're looking at or standing at.
        private static string Gate(Vector3 at)
        {
            ZDO looked = TestKit.Hovered();
            List<Part> dam = TestKit.DamNear(at, looked, out Part nearest);

            if (dam == null)
            {
                return $"kit gate: no kit dam within {TestKit.Near:0} m (`dalvavo kit dam` first)";
            }

            return TestKit.GateOn(dam, nearest);
        }
    }
}
