/*
 * Builds and checks seeded fuzz scripts for dam walls. MutText writes a deterministic script of
 * wall edits, choosing each edit through MutEdit and the weighted Choose. Audit and AuditSafe look
 * for repeated keys and for dam records that don't match the built pieces. PutGate, OpenGates and
 * PutPool each act on a Walled wall and return an Outcome whose Assertion is polled through Ready
 * and Assess. SettledSafe reports whether the dams and cofferdams near the run's place have come
 * to rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvavo.Api;
using UnityEngine;
using Random = System.Random;

namespace Dalvavo
{
    internal static partial class TestKit
    {
        /// <summary>
        /// Gathers every problem into list and passes only when it stays empty. On a pass, read is
        /// the mode's detail (d2) plus "no key twice"; on a fail, it is only the joined problems.
        /// Mode "one" checks the labelled wall, and any other mode checks the area around r.At.
        /// </summary>
        private static bool Audit(Run r, string mode, string label, out string read)
        {
            var list = new List<string>();
            // Nulls are dropped once here, so every check below, including the segment and radius
            // lookups, reads the same snapshot.
            var live = Dams.Live.Where(d => d != null).ToArray();
            // Only keys seen more than once are reported. For example, three dams keyed 5 add the
            // line "3 dams share the key 5".
            foreach (var g in live.GroupBy(d => d.Key).Where(o => o.Count() > 1))
                list.Add($"{g.Count()} dams share the key {g.Key}");
            foreach (var g in live.GroupBy(d => d.WallKey).Where(o => o.Count() > 1))
                list.Add($"{g.Count()} dams share the wall key {g.Key}");
            foreach (var g in KeptPools.Live.Where(p => p != null).GroupBy(p => p.Key).Where(o => o.Count() > 1))
                list.Add($"{g.Count()} kept pools share the key {g.Key}");
            foreach (var g in Cofferdams.Live.Where(e => e != null).GroupBy(e => e.Number).Where(o => o.Count() > 1))
                list.Add($"{g.Count()} cofferdams share the number {g.Key}");
            string d2;

            // A label missing from r.Walls and a wall with no plans are both reported as not
            // built.
            if (mode == "one" && r.Walls.TryGetValue(label, out var wall))
            {
                if (wall.Plans.Count > 0)
                {
                    // Only the first plan's line is used to find the wall's dam records.
                    var (from, to) = Line(wall.Plans[0]);
                    var mine = live.Where(d => Insegment(d.X, d.Z, from, to)).ToList();
                    d2 = $"{mine.Count} dam record{(mine.Count == 1 ? "" : "s")} on {label}'s wall " +
                         $"({string.Join(", ", mine.Select(d => d.Id.ToString()))})";
                    // Both zero records and two or more records fail. With exactly one, d2 is
                    // still kept for the pass reading.
                    if (mine.Count != 1)
                        list.Add(d2);
                }
                else
                {
                    d2 = $"{label} isn't built";
                    list.Add(d2);
                }
            }
            else if (mode == "one")
            {
                d2 = $"{label} isn't built";
                list.Add(d2);
            }
            else
            {
                // Standing pieces are collected within the same 210 radius that filters the dams
                // just below, so a dam near the edge is compared with pieces from the same area.
                var parts = Parts(r.At, 210f);
                var taken = new List<string>();
                foreach (var d in live.Where(d => d.Holds && Flat(new Vector2(d.X - r.At.x, d.Z - r.At.z)) < 210f))
                {
                    // A holding dam passes if any nearby piece falls on or next to one of its wall
                    // cells, as judged by Stands.
                    if (parts.Any(p => Stands(d, p.At)))
                        continue;

                    taken.Add($"dam {d.Id} at ({d.X:0}, {d.Z:0})");
                }
                d2 = taken.Count == 0 ? "no record of a standing wall without a piece" :
                     $"{taken.Count} dam records of a standing wall with no piece of it standing: {string.Join(", ", taken)}";
                // Each orphaned dam becomes its own problem line, so the fail reading names every
                // one.
                list.AddRange(taken.Select(o => $"{o}, and nothing stands for it"));
            }

            read = list.Count == 0 ? $"{d2}; no key twice" : string.Join("; ", list);
            return list.Count == 0;
        }

        /// <summary>
        /// Turns any exception from Audit into a failed reading that carries the base exception's
        /// message, so the caller always gets a verdict and a text.
        /// </summary>
        private static bool AuditSafe(Run r, string mode, string label, out string read)
        {
            try
            {
                return Audit(r, mode, label, out read);
            }
            catch (Exception e)
            {
                read = "couldn't be read (" + e.GetBaseException().Message + ")";
                return false;
            }
        }

        /// <summary>
        /// Maps the world x and z onto the dam's 0.5-sized cell grid, which has its origin at BX0
        /// and BZ0. It then tests the 3×3 cells around that point in the row-major Wall array and
        /// skips cells outside BW×BH. For example, an offset of 1.2 gives bx 2 and checks columns 1
        /// to 3, while an offset of -0.2 gives bx -1 and only column 0 can count.
        /// </summary>
        private static bool Stands(Dams.Dam d, Vector3 at)
        {
            int bx = (int)Math.Floor((at.x - d.BX0) / 0.5f);
            int bz = (int)Math.Floor((at.z - d.BZ0) / 0.5f);
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int x = bx + i, z = bz + j;
                    if (x >= 0 && x < d.BW && z >= 0 && z < d.BH && d.Wall[z * d.BW + x]) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the whole script text for one case. The same seed and k always give the same
        /// text, because every random choice is drawn in order from one Random. The kind is picked
        /// by k modulo the length of MutKinds, so cases cycle through the kinds.
        /// </summary>
        private static string MutText(int seed, int k)
        {
            string H(float v) => v.ToString("0.0", Inv);
            var rng = new Random(seed * 7349 + k * 6151 + 11);
            var kind = MutKinds[k % MutKinds.Length];
            var plan = new StringBuilder();
            var walls = new List<MutWall>();
            switch (kind)
            {
                case "one":
                {
                    // The wall's z is 2.0, 2.5 or 3.0.
                    float z = 2f + 0.5f * rng.Next(3);
                    plan.Append("dam A 0 " + H(z) + "\nuntil A holds 240\n");
                    if (rng.Next(2) == 0) plan.Append("fill A 600\n");
                    walls.Add(new MutWall { Label = "A" });
                    break;
                }
                case "series":
                {
                    // The series case sets up two walls, U and L, in one of two build orders.
                    // Either way, both labels are offered for edits.
                    if (rng.Next(2) == 0)
                        plan.Append("dam U -28 2\nuntil U holds 300\ndam L 0 2\nuntil L holds 300\n" + (rng.Next(2) == 0 ? "until U spills 600\n" : ""));
                    else
                    {
                        plan.Append("dam L 0 2\ndam U -20 3\nuntil L holds 240\nuntil U holds 240\n");
                        if (rng.Next(2) == 0) plan.Append("until ring closed 240\n");
                    }
                    walls.Add(new MutWall { Label = "U" });
                    walls.Add(new MutWall { Label = "L" });
                    break;
                }
                case "gate":
                {
                    plan.Append("dam A 0 3\nuntil A holds 240\ngate A\nwait 10\n");
                    if (rng.Next(2) == 0) plan.Append("fill A 600\n");
                    walls.Add(new MutWall { Label = "A", Gate = true });
                    break;
                }
                // Any kind other than one, series or gate builds a single ring wall.
                default:
                {
                    plan.Append("ring R 5 0 2\nuntil ring closed 240\n");
                    walls.Add(new MutWall { Label = "R", Ring = true });
                    break;
                }
            }
            // There are 6 to 10 edits, since the upper bound of Next is exclusive.
            int n = rng.Next(6, 11);
            // One time in three there is no restart. Otherwise the restart comes after an edit
            // from 2 to n-2; for example, n = 6 gives 2, 3 or 4.
            int restart = rng.Next(3) == 0 ? -1 : rng.Next(2, n - 1);
            var s = new StringBuilder();
            s.Append($"# fuzz-mut seed {seed}, case {k} ({kind}): {n} seeded legal edits, each booked (ledger) and checked once " +
                     "the server has taken it, " + (restart < 0 ? "no restart" : $"a restart after edit {restart}") +
                     "; then left to settle and looked at afresh\n");
            s.Append("place 1340 -235\nevery 10\nledger\n").Append(plan);
            for (int i = 1; i <= n; i++)
            {
                // If the chosen wall has no legal edit, the other wall is tried once. A null from
                // both ends the edit loop early, though the header still states n.
                var wall = walls[rng.Next(walls.Count)];
                string e = MutEdit(rng, wall, kind);
                if (e == null && walls.Count > 1)
                {
                    wall = walls.First(o => !ReferenceEquals(o, wall));
                    e = MutEdit(rng, wall, kind);
                }
                if (e == null) break;
                int wait = MutWaits[rng.Next(MutWaits.Length)];
                // Rebuild, remove and pool edits get at least 10 in the following wait.
                if (e.StartsWith("rebuild", StringComparison.Ordinal) || e.StartsWith("remove", StringComparison.Ordinal) || e.StartsWith("pool", StringComparison.Ordinal)) wait = Math.Max(wait, 10);
                s.Append($"# edit {i}\n{e}\nwait {wait}\n");
                // The checkpoint comes straight after edit number restart, so the edits that
                // follow run against the restored state.
                if (i == restart) s.Append("# restart\ncheckpoint\nwait 10\n");
            }
            // If no wall is left standing, one more rebuild is added as edit n+1.
            if (walls.All(o => !o.Standing))
            {
                var wall = walls[rng.Next(walls.Count)];
                s.Append($"# edit {n + 1}\nrebuild {wall.Label}\nwait 20\n");
            }
            s.Append("# end\nsettle 300\ncheckpoint fresh\n");
            return s.ToString();
        }

        /// <summary>
        /// One legal edit of a wall, or null when none is legal right now.
        /// </summary>
        private static string MutEdit(Random rng, MutWall w, string kind)
        {
            // Each option pairs a weight with a lazy text builder. Only the chosen builder runs,
            // so the random draws inside it (pool size, side length) use up randomness only when
            // that edit is picked.
            var ops = new List<(int, Func<string>)>();
            string L = w.Label;
            // A ring can only be broken, in part or whole, while it stands, or rebuilt once it
            // doesn't.
            if (w.Ring)
            {
                if (w.Standing)
                {
                    // Each of the three offsets is offered with even odds. The Where is evaluated
                    // in the foreach, so these draws happen here, in a fixed order.
                    foreach (var at in new[] { "2", "5", "8" }.Where(_ => rng.Next(2) == 0))
                        ops.Add((2, () => $"break {L} {at} 5"));
                    ops.Add((1, () => $"break {L}"));
                }
                else ops.Add((1, () => $"rebuild {L}"));
                return Choose(rng, ops);
            }
            // A fallen straight wall has exactly one legal edit, rebuild.
            if (!w.Standing) { ops.Add((1, () => $"rebuild {L}")); return Choose(rng, ops); }
            if (w.Raised < 2) ops.Add((2, () => $"raise {L}"));
            foreach (var at in new[] { "-4", "0", "4" }.Where(_ => rng.Next(2) == 0))
                ops.Add((2, () => $"break {L} {at} 5"));
            // Pool is offered only while the wall isn't Taken and has no gate. Remove, below,
            // needs Taken and no gate, so the two never appear together.
            if (!w.Taken && !w.Gate) ops.Add((1, () => $"pool {L} 35 {rng.Next(6, 11)}"));
            foreach (var side in new[] { "left", "right" }.Where(_ => rng.Next(2) == 0))
            {
                ops.Add((1, () => $"addside {L} {side} {rng.Next(8, 23)}"));
                ops.Add((1, () => $"remside {L} {side}"));
            }
            ops.Add((1, () => $"shift {L} 1"));
            if (w.Taken && !w.Gate) ops.Add((2, () => $"remove {L}"));
            if (!w.Rows && !w.Taken) ops.Add((1, () => $"spread {L}"));
            if (w.Dug < 2) ops.Add((1, () => $"dig {L}"));
            if (w.Gate) ops.Add((3, () => $"gate {L}"));
            return Choose(rng, ops);
        }

        /// <summary>
        /// Picks one argument uniformly.
        /// </summary>
        private static string Pick(Random rng, params string[] o) => o[rng.Next(o.Length)];

        /// <summary>
        /// Weighted, with null when nothing is legal.
        /// </summary>
        private static string Choose(Random rng, List<(int, Func<string>)> ops)
        {
            // Draws n below the total weight and walks the options, subtracting each weight until
            // n falls inside one. For example, with weights 2, 1, 3 and n = 2, the first option is
            // skipped (n becomes 0) and the second is returned. An empty list sums to 0 and gives
            // null.
            int s = ops.Sum(o => o.Item1);
            if (s == 0) return null;
            int n = rng.Next(s);
            foreach (var o in ops)
            {
                if (n < o.Item1) return o.Item2();
                n -= o.Item1;
            }
            return null;
        }

        /// <summary>
        /// Swaps a standing wall's pieces for a gate, and re-reads the dam record until it has one.
        /// </summary>
        private static Outcome PutGate(Walled wall)
        {
            // Rings and walls with no standing piece are refused before GateOn is called.
            if (wall.Ring) return Refused(wall.Label + " is a ring", false);
            var parts = KitParts(wall, 0);
            if (parts.Count == 0) return Refused("no piece of " + wall.Label + " stands", false);
            string line = GateOn(parts);
            // GateOn's text counts as success only if it contains "swapped for". Any other text is
            // returned as the refusal reason.
            if (!line.Contains("swapped for"))
                return Refused(line, false);
            return Did(line, null, new Assertion
            {
                Least = 2, Most = 30,
                Ready = () => DamFor(wall.Plans[0])?.Gates.Length > 0,
                Assess = () =>
                {
                    // The check re-reads the dam for the first plan and passes once it lists at
                    // least one gate.
                    var d = DamFor(wall.Plans[0]);
                    int gates = d != null ? d.Gates.Length : 0;
                    return (gates > 0, d == null ? "no record of the wall" : $"dam {d.Id} has {gates} gate{(gates == 1 ? "" : "s")}", j =>
                    {
                        j.Pair("gates", gates);
 });
                }
            });
        }

        /// <summary>
        /// Sets every door of <paramref name="wall"/> to <paramref name="opening"/>: through the API where
        /// the door is loaded, and on its own <see cref="Cofferdams.GateSetting"/> otherwise; asserted by
        /// re-reading the dam's gate controls.
        /// </summary>
        private static Outcome OpenGates(Walled wall, float opening)
        {
            // Doors are the pieces of Kind 2 across every id of the wall, not only the first.
            var doors = Enumerable.Range(0, wall.Ids.Count).SelectMany(k => KitParts(wall, k)).Where(o => o.Kind == 2).ToList();
            if (doors.Count == 0) return Refused(wall.Label + " has no door standing", false);
            foreach (var p in doors)
            {
                // A loaded door is set through the API. If there's no scene, no instance, or the
                // API call returns false, the value is written straight to the ZDO, after taking
                // ownership and clamping it to 0..1.
                var zn = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(p.Zdo) : null;
                if (zn == null || !DalvavoApi.SetGateOpening(zn, opening))
                {
                    if (!p.Zdo.IsOwner()) p.Zdo.SetOwner(ZDOMan.GetSessionID());
                    p.Zdo.Set(Cofferdams.GateSetting, Mathf.Clamp01(opening));
                }
            }
            return Did(FormattableString.Invariant($"{doors.Count} door{(doors.Count == 1 ? "" : "s")} of {wall.Label} set {opening:0.##} open"), o =>
            {
                o.Pair("doors", doors.Count);
            }, new Assertion
            {
                Least = 2, Most = AssertMost,
                Ready = () =>
                {
                    var d = DamFor(wall.Plans[0]);
                    // Ready needs at least one gate control and every control within 0.03 of the
                    // requested opening.
                    return d != null && d.GateControls.Length > 0 &&
                           d.GateControls.All(c => Math.Abs(c.Opening - opening) < 0.03f);
                },
                Assess = () =>
                {
                    var d = DamFor(wall.Plans[0]);
                    var to = d?.GateControls.Select(c => c.Opening).ToArray() ?? new float[0];
                    return (to.Length > 0 && to.All(o => Math.Abs(o - opening) < 0.03f), d == null ? "no record of the wall" : $"dam {d.Id}'s gates going to {string.Join(", ", to.Select(o => o.ToString("0.##", Inv)))}", j =>
                    {
                        j.Pair("gates", to.Length);
 });
                }
            });
        }

        /// <summary>
        /// Plans a kept pool beside <paramref name="wall"/> - by the wall itself, or else a few spots up,
        /// down and across from it - starts its recipe, and asserts a kept pool turns up there.
        /// </summary>
        private static Outcome PutPool(Run r, Walled wall)
        {
            if (wall.Ring) return Refused(wall.Label + " is a ring", false);
            PoolPlan plan;
            string reasons;
            // The spot by the wall itself is tried first. Its reasons string collects every later
            // failure too, so a refusal lists all the spots tried.
            plan = PlanPoolBy(wall.Plans[0], out reasons);
            var along = wall.Plans[0];
            foreach (var drop in new[] { 35f, 50f, 65f, -30f, -45f, -60f })
                foreach (var side in new[] { AuditMost, -30f })
                {
                    // The loops always run in full, but once a plan exists the remaining spots are
                    // skipped.
                    if (plan != null) continue;
                    // Spots are offset from the wall's middle along Down and Across. The Vector2's
                    // y becomes the world z, and height is left at 0.
                    var beside = along.Mid - along.Down * drop + along.Across * side;
                    plan = PlanPool(new Vector3(beside.x, 0, beside.y), null, out string why);
                    if (plan == null) reasons += FormattableString.Invariant($"; {drop:0} m up, {side:0} m across: {why}");
                }
            if (plan == null) return Refused("no kept pool beside " + wall.Label + ": " + reasons, false);
            // The id is the larger of NextId and one past the run's highest id, then recorded in
            // r.Ids so later pools don't reuse it.
            int id = Math.Max(NextId(r.At), r.Ids.Count > 0 ? r.Ids.Max() + 1 : 1);
            r.Ids.Add(id);
            Start($"kit pool {id}",  Recipe(plan, id, true), true);
            var mid = plan.Middle;
            return Did(FormattableString.Invariant($"kit pool {id}: the recipe beside {plan.From} at ({mid.x:0}, {mid.y:0})"), null, new Assertion
            {
                Least = 20, Most = 240,
                Ready = () => KeptPools.Live.Any(p => p != null && Flat(new Vector2(p.MidX - mid.x, p.MidZ - mid.y)) <= 12f),
                Assess = () =>
                {
                    // The nearest kept pool is reported, but it passes only if it is within the
                    // same 12.
                    var pool = KeptPools.Live.Where(o => o != null).OrderBy(o => Flat(new Vector2(o.MidX - mid.x, o.MidZ - mid.y))).FirstOrDefault();
                    bool here = pool != null && Flat(new Vector2(pool.MidX - mid.x, pool.MidZ - mid.y)) <= 12f;
                    return (here, here ? FormattableString.Invariant($"kept pool {pool.Id} ({pool.State}) at ({pool.MidX:0}, {pool.MidZ:0})") : "no kept pool there", null);
                }
            });
        }

        /// <summary>
        /// Whether every holding dam and every cofferdam near the run's place has settled: a dam at its
        /// steady level or no longer moving, a sealed ring dry, an open ring filling.
        /// </summary>
        private static bool SettledSafe(Run r, out string state)
        {
            try
            {
                // One clock reading is used for every dam and ring, so they are all judged at the
                // same moment.
                double now = HydrologyClock.Now;
                var bad = new List<string>();
                int damCount = 0, ringCount = 0;
                foreach (var d in Dams.Live.Where(d => d != null && d.Holds && Flat(new Vector2(d.X - r.At.x, d.Z - r.At.z)) <= RingNear))
                {
                    damCount++;
                    float stored = Dams.StoredOnGrid(d, now);
                    float level = d.Pool.Curve.LevelOf(stored), target = d.Pool.Curve.LevelOf(Dams.Steady(d));
                    // Projects the stored amount 40 steps ahead from the pool's current step,
                    // clamped at 0, to see whether the level is still moving.
                    float later = d.Pool.Curve.LevelOf(Dams.Advance(d, stored, Math.Max(0, StorageClock.StepOf(d.Pool.T, now)), 40));
                    // A dam is reported only if it is both more than 0.05 from its steady level
                    // and still moving by more than 0.01. A dam far off its target but no longer
                    // moving counts as settled.
                    if (Math.Abs(level - target) > 0.05f && Math.Abs(later - level) > 0.01f)
                        bad.Add(FormattableString.Invariant($"dam {d.Id} at {level:0.00}, settling at {target:0.00}"));
                }
                foreach (var ring in Cofferdams.Live.Where(e => e != null && Flat(new Vector2(e.MidX - r.At.x, e.MidZ - r.At.z)) <= RingNear))
                {
                    ringCount++;
                    float deficit = Cofferdams.Deficit(ring, now, out bool filling);
                    // A sealed ring fails while its deficit is still more than 0.01 short of
                    // DryAt. An open ring fails when it isn't filling.
                    if (ring.Sealed ? deficit < Cofferdams.DryAt(ring) - 0.01f : !filling)
                        bad.Add(FormattableString.Invariant($"cofferdam {ring.Id} {(ring.Sealed ? "draining" : "refilling")}, {deficit:0.00} m under"));
                }
                state = bad.Count == 0 ? $"{damCount} dam record{(damCount == 1 ? "" : "s")} and {ringCount} ring{(ringCount == 1 ? "" : "s")} settled" : string.Join("; ", bad);
                return bad.Count == 0;
            }
            catch (Exception e)
            {
                // As in AuditSafe, an exception gives false with the base exception's message
                // instead of being thrown.
                state = "couldn't be read (" + e.GetBaseException().Message + ")";
                return false;
            }
        }
    }
}
