using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo
{
    internal static partial class BodyTests
    {
        internal static IEnumerable<(string, bool)> WallTopCases()
        {
            // a flat top, 1 to 30 m thick, under a pond 0.61 m above it: one run laid there gives the top its width (to 4 m), with the columns spread over it
            foreach (int thick in new[] { 1, 2, 4, 10, 30 })
            {
                var d = RowWall(BowlZ0, thick, new[] { 36.39f }, 37f, 30.39f, OverflowQ(18f, 37f), float.NaN);
                var s = SpillCase($"(ai) {thick} m thick", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f);
                var c = Columns(s, 30.39f);
                // The drawn top width is capped at 4 m, so the 10 and 30 m walls expect 4 and the
                // 1 and 2 m walls their own thickness.
                float w = Math.Min(thick, 4);
                // The stream must cross the top within 0.15 m, fall its full thickness within 0.1
                // m, and end within 0.3 m of the 30.39 m tail level.
                bool ok = s.Ok && Math.Abs(t.Width - w) < 0.05f && t.Columns > 0 && t.Across >= thick - 0.15f
                    && t.Falls >= thick - 0.1f && t.Lowest <= 30.39f + 0.3f && c.InAir == 0 && c.Undrawn == 0;
                yield return (Water(ok, $"a flat top {thick} m thick ({thick} piece{(thick == 1 ? "" : "s")} deep), the pond 0.61 m over it",s, t,
                    $"; {c.Undrawn} columns undrawn, {c.InAir} ending in the air"), ok);
            }
            // a step down: two metres laid on the crest a metre lower gains its width and falls a metre off its further brink
            {
                float lower = 36.39f - 1f;
                var d = RowWall(BowlZ0, 4, new[] { 36.39f, 36.39f, lower, lower }, 37f, 30.39f, OverflowQ(18f, 37f), float.NaN);
                var s = SpillCase("(ai) one drop", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f, (2f, 4f, lower));
                // Only the two crest pieces count as width; the lower two must be landed on once.
                bool ok = s.Ok && Math.Abs(t.Width - 2f) < 0.05f && t.Falls >= 1.9f && t.Landed == 1 && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, "one drop: 2 m of top at the crest, 2 m a metre lower",s, t,
                    $"; landing on the lower step: {t.Landed == 1}"), ok);
            }
            // a staircase: three steps, the stream falling with each and drawn off their far brinks
            {
                float[] tops = { 36.39f, 36.39f, 35.39f, 35.39f, 34.39f, 34.39f, 33.39f, 33.39f };
                var d = RowWall(BowlZ0, tops.Length, tops, 37f, 30.39f, OverflowQ(18f, 37f), float.NaN);
                var s = SpillCase("(ai) steps", d, 37f, 30.39f, false);
                // Each tuple is a step's start and end in metres from the face and its top; two of
                // the three must be landed on.
                var t = WallTopDrawn(s, 36.39f, (2f, 4f, 35.39f), (4f, 6f, 34.39f), (6f, 8f, 33.39f));
                bool ok = s.Ok && Math.Abs(t.Width - 2f) < 0.05f && t.Falls >= 1.9f && t.Landed >= 2 && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, "three steps down, 2 m of top each and a metre lower",s, t,
                    $"; landing on {t.Landed} of the 3 steps"), ok);
            }
            // a shelf: six metres of top two metres under a crest a piece thick, the stream going out along it and falling off its edge
            {
                float shelf = 34.39f;
                var tops = new[] { 36.39f, shelf, shelf, shelf, shelf, shelf, shelf };
                var d = RowWall(BowlZ0, tops.Length, tops, 37f, 30.39f, OverflowQ(18f, 37f), float.NaN);
                var s = SpillCase("(ai) a wide shelf", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f, (1f, tops.Length, shelf));
                // how far out along the shelf the drape reaches
                float wide = float.NegativeInfinity;
                // Drape points are held relative to the first lip's top, so they are shifted back
                // to world before measuring.
                var origin = s.Lips != null && s.Lips.Count > 0 ? s.Lips[0].Top : Vector3.zero;
                if (s.Drape != null)
                    foreach (var p in s.Drape.Points)
                    {
                        var q = origin + p;
                        float along = Vector2.Dot(new Vector2(q.x, q.z) - d.C, d.Down);
                        // The shelf's edge is 7 m out (seven pieces). Only points within 0.3 m of
                        // its height count. If none do, wide stays at −∞ and the case fails.
                        if (Math.Abs(q.y - shelf) < 0.3f && along < tops.Length)
                            wide = Math.Max(wide, along);
                    }
                // A width of 1 is the single crest piece; the drape must reach within 0.3 m of the
                // 7 m edge.
                bool ok = s.Ok && Math.Abs(t.Width - 1f) < 0.05f && t.Landed == 1 && wide >= 7f - 0.3f && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, "a shelf 6 m wide 2 m under a crest a piece thick", s, t,
                    Invariant($"; across the shelf to {wide:0.00} m from the face (its edge at 7.00), then on down")), ok);
            }
            // a hump: the second row laid higher but under the level still pours over its top, one over the level leaves nothing poured
            foreach (var (top2, over) in new[] { (36.79f, false), (37.3f, true) })
            {
                var d = RowWall(BowlZ0, 4, new[] { 36.39f, top2, 36.39f, 36.39f }, 37f, 30.39f, OverflowQ(18f, 37f), float.NaN);
                var s = SpillCase("(ai) hump", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f);
                // DefaultIfEmpty keeps Max from throwing when nothing pours; the NaN then fails
                // the hump check.
                float hump = (s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).Select(c => c.Top).DefaultIfEmpty(float.NaN)).Max();
                // The over-the-level case asks only that nothing is poured or draped, not that the
                // body checks pass.
                bool ok = over
                    ? t.Columns == 0 && (s.Drape == null || s.Drape.Points.Length == 0)
                    : s.Ok && t.Columns > 0 && Math.Abs(hump - top2) < 0.01f && t.Falls >= 3.9f && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, Invariant($"a hump {(over ? "over" : "under")} the level in the second row, at {top2:0.00}"),s, t,
                    over ? Invariant($"; nothing poured, the top past it dry (the record's {s.Pours.Sum(o => o.Flow):0.00} of {d.D.Outlets.Sum(o => o.Q):0.00} m³/s laid; its pass is the first row's, the rays' top the hump's)")
                         : Invariant($"; the columns' top {hump:0.00}, the hump's"), !over), ok);
            }
            // a notch through the wall: the columns pour only in it and the wall's top beside it stands over the level
            {
                var notched = new[] { (-1.5f, 1.5f, 1, 3, 36.39f) };
                var d = RowWall(BowlZ0, 4, new[] { 37.2f }, 37f, 30.39f, OverflowQ(3f, 37f), float.NaN,
                    new[] { 9.5f, 3f, 9.5f }, new[] { 37.2f, 36.39f, 37.2f }, notched);
                var s = SpillCase("(ai) a notch", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f);
                var across = s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).Select(c => c.At).ToList();
                // The widths 9.5, 3, 9.5 put the notch at 9.5–12.5 m of a 22 m run; 0.3 m of slack
                // is allowed at each side.
                bool ok = s.Ok && across.Count > 0 && across.Min() >= 9.5f - 0.3f && across.Max() <= 12.5f + 0.3f
                    && t.Falls >= 3.9f && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, "a notch 3 m wide through all four rows, the wall's top over the level beside it",s, t,
                    Invariant($"; poured from {across.DefaultIfEmpty().Min():0.00} to {across.DefaultIfEmpty().Max():0.00} m along (the notch 9.50-12.50)")), ok);
            }
            // two notches with water over both: the record's flow divides between them with nothing poured in between
            {
                var notched = new[] { (-6f, -4f, 1, 3, 36.39f), (3f, 6f, 1, 3, 36.6f) };
                // The 3 m place sits 0.21 m higher, so its weir flow is added to the record to put
                // water over both.
                var d = RowWall(BowlZ0, 4, new[] { 37.2f }, 37f, 30.39f, OverflowQ(2f, 37f) + DamBody.Weir(37f, 30.39f, 36.6f, 3f), float.NaN,
                    new[] { 5f, 2f, 7f, 3f, 5f }, new[] { 37.2f, 36.39f, 37.2f, 36.6f, 37.2f }, notched);
                var s = SpillCase("(ai) two low places", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f);
                var cs = s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).ToList();
                // The widths 5, 2, 7, 3, 5 put the low places at 5–7 m and 14–17 m along. 11 m
                // falls in the wall between them, so it splits the two flows.
                float left = cs.Where(c => c.At < 11f).Sum(c => c.Q * c.Share), right = cs.Where(c => c.At >= 11f).Sum(c => c.Q * c.Share);
                bool ok = s.Ok && cs.All(c => c.At >= 4.7f && c.At <= 7.3f || c.At >= 13.7f && c.At <= 17.3f) && left > 0 && right > 0 && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, Invariant($"two low places, 2 m at {36.39f:0.00} and 3 m at {36.6f:0.00}"),s, t,
                    Invariant($"; {left:0.00} and {right:0.00} m³/s drawn over them")), ok);
            }
            // a hollow in rows 2 and 3: shut in by the top over it nothing pours, reached through a low channel it pours out of the last row's gap
            foreach (var shut in new[] { false, true })
            {
                var outs = new List<(float, float, int, int, float)> { (-1f, 1f, 1, 2, 36f) };
                if (shut) { outs.Add((-4f, -1f, 1, 1, 36.4f)); outs.Add((0f, 1f, 3, 3, 36.4f)); }
                var d = shut
                    ? RowWall(BowlZ0, 4, new[] { 37.2f }, 37f, 30.39f, OverflowQ(1f, 37f), float.NaN,
                        new[] { 7f, 1f, 14f }, new[] { 37.2f, 36.4f, 37.2f }, outs)
                    : RowWall(BowlZ0, 4, new[] { 37.2f }, 37f, 30.39f, 0f, float.NaN, null, null, outs);
                // The 3 m³/s on a 36 m sill lies under the 37.2 m top, so with no channel out the
                // check is that none of it is poured.
                if (!shut) d.D.Outlets = new[] { new DamBody.Outlet { Q = 3f, Sill = 36f } };
                var s = SpillCase("(ai) a hollow", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f);
                var across = s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).Select(c => c.At).ToList();
                bool ok = shut
                    ? across.Count > 0 && across.Min() >= 11f - 0.3f && across.Max() <= 12f + 0.3f && t.Lowest <= 30.39f + 0.3f
                    : across.Count == 0 && (s.Drape == null || s.Drape.Points.Length == 0);
                yield return (Water(ok, shut ? "a hollow in rows 2 and 3 reached through a low channel from a gap in the first row 4 m along, leaving through a gap in the last" : "a hollow in rows 2 and 3 under the level, shut in by top over it",
                    s, t, shut ? Invariant($"; poured from {across.DefaultIfEmpty().Min():0.00} to {across.DefaultIfEmpty().Max():0.00} m along (the last row's gap 11.00-12.00); the body isn't drawn along the channel (no column pours there), so its own checks aren't asked") : "; nothing poured", false), ok);
            }
            // a 300-metre wall under the full body checks
            {
                var d = RowWall(300f, 4, new[] { 36.39f }, 37f, 30.39f, OverflowQ(296f, 37f), float.NaN, null, null, null, 0f, 0f);
                var s = SpillCase("(ai) 300 m", d, 37f, 30.39f, false);
                var t = WallTopDrawn(s, 36.39f);
                var across = s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).Select(c => c.At).ToList();
                // With no spans the joined length is 0, which fails the 95 % check.
                float span = s.Drawn.Spans?.Sum(x => x.Item3 - x.Item2) ?? 0f;
                // Columns must reach within 3 m of both ends, and the joined drape must cover at
                // least 95 % of the poured stretch.
                bool ok = s.Ok && across.Count > 0 && across.Min() <= 3f && across.Max() >= 297f
                    && span >= 0.95f * (across.Max() - across.Min()) && t.Falls >= 3.9f && t.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, "a wall 300 m long and 4 m thick",s, t,
                    Invariant($"; poured from {across.DefaultIfEmpty().Min():0.0} to {across.DefaultIfEmpty().Max():0.0} m along, the drape joined over {span:0.0} m")), ok);
            }
            // a wall four pieces thick whose last two pieces lie past the record's box: the columns pour on past it, the lips over
            // that part start at its 2 m brink and no body is drawn over the air past that brink
            {
                var d = RowWall(BowlZ0, 4, new[] { 36.39f }, 37f, 30.39f, OverflowQ(18f, 37f), float.NaN,
                    null, null, new[] { (7f, 11f, 2, 3, 29.6f) });
                var t = MakeTestDam(d.C.x, d.C.y, 0f, BowlZ0, 1f, 36.39f, 37f, 30.39f, OverflowQ(14f, 37f), 0f, 0f, null, null, 29.9f, 2f, 29.6f, float.NaN, 4f,
                    false, d.Blocks.ToList(), true);
                var s = SpillCase("(ai) past the box", t, 37f, 30.39f, false);
                var u = WallTopDrawn(s, 36.39f);
                var st = s.Face.Stretches.OrderByDescending(x => x.Length).First();
                var across = s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).ToList();
                // The last poured column's place on the longest face stretch is turned into a
                // distance along the wall from its middle; the blocks past the box end at 11 m.
                float past = across.Count > 0 ? Vector2.Dot(st.A + st.Along * across.Max(c => c.At) - t.C, t.Along) : float.NaN;  // how far along it fell
                // the lips over the two pieces' part and how far they start off its brink
                var lips = s.Lips.Where(l => l.Run < 1000 && (Vector2.Dot(new Vector2(l.Top.x, l.Top.z) - t.C, t.Along) > 7.5f)).ToList();
                // This is the worst offset of those lips from the 2 m brink line; it stays NaN
                // when none lie past 7.5 m, which fails the case.
                float error = lips.Count > 0 ? lips.Max(l => Math.Abs(Vector2.Dot(new Vector2(l.Top.x, l.Top.z) - t.C, t.Down) - 2f)) : float.NaN;
                // body triangles drawn over the air past the brink
                int strip = 0;
                foreach (var c in s.Chunks.Where(z => z.Piece != null).Select(z => z.Piece))
                    for (int i = 0; i < c.Triangles.Length; i += 3)
                    {
                        var m = (c.Points[c.Triangles[i]] + c.Points[c.Triangles[i + 1]] + c.Points[c.Triangles[i + 2]]) / 3f;
                        // Piece heights are relative to the 37 m level, so the surface sits at 37
                        // + y.
                        float mx = c.X0 + m.x, mz = c.Z0 + m.z, mw = 37f + m.y;
                        float along = Vector2.Dot(new Vector2(mx, mz) - t.C, t.Along), depth = Vector2.Dot(new Vector2(mx, mz) - t.C, t.Down);
                        // A triangle counts when it is past 7.5 m along, more than 2.05 m out from
                        // the face, and the solid under it lies more than a metre below its
                        // surface, that is, over air.
                        if (along > 7.5f && depth > 2.05f && t.Solid(mx, mz) < mw - 1f) strip++;
                    }
                bool ok = across.Count > 0 && past >= 10.25f && lips.Count > 0 && error < 0.06f && strip == 0 && u.Lowest <= 30.39f + 0.3f;
                yield return (Water(ok, $"a wall four pieces thick whose last {4:0} m, two pieces thick, lie past the record's box",s, u,
                    Invariant($"; poured to {past:0.00} m along from its middle (its end 11.00), {lips.Count} columns over the two pieces' part starting {error:0.00} m off their 2 m brink, {strip} body triangles over the air past it"), false), ok);
            }
            // the broad-crested reference: half a metre of head over a flat crest 4 and 10 m thick; the server's weir against
            // C b H^1.5 (C 1.6), a column's critical depth against 0.639 H, and the depth drawn on the crest (at its middle on the
            // thin one, across the slab past the brink on the thick one) within 15 % of critical
            foreach (int me in new[] { 4, 10 })
            {
                float level = 36.5f;
                // This wall is built only to read its crest width. The flow of 1 here never
                // reaches the checks; the wall tested is rebuilt below with the weir's own flow.
                float width = RowWall(BowlZ0, me, new[] { 36f }, level, 30.39f, 1f, float.NaN).RunWidth.Sum();
                float b = DamBody.Weir(level, 30.39f, 36f, width);
                // 0.5 × √0.5 is H^1.5 = 0.3536 for H 0.5, so each metre of crest should carry 1.6
                // × 0.3536 = 0.566 m³/s.
                float known = 1.6f * width * 0.5f * Mathf.Sqrt(0.5f);  // C b H^1.5 with half a metre of head
                var d = RowWall(BowlZ0, me, new[] { 36f }, level, 30.39f, b, float.NaN);
                var s = SpillCase("(ai) broad crest", d, level, 30.39f, false);
                // the column in the middle of the run
                var mid = s.Pours.Where(o => !o.Orifice).SelectMany(o => o.Columns).Where(c => c.Share > 0).ToList();
                // This takes the middle column, the upper of the two middles when the count is
                // even. With no column poured it is NaN, and so is the critical depth from it.
                float qC = mid.Count > 0 ? mid[mid.Count / 2].Q : float.NaN;
                float critQ = BodyMesh.CriticalDepth(qC);
                // 0.26095822 is C²/g with C 1.6 and g 9.81 (2.56 / 9.81); its cube root 0.6392
                // times the 0.5 m head gives about 0.320 m, which the column's critical depth must
                // match within 1 %.
                float ch = Mathf.Pow(0.26095822f, 1f / 3f) * 0.5f;  // (C² / g)^1/3 H: 0.639 H
                float middle = float.NaN, brinkA = float.NaN;
                var st = s.Face.Stretches.OrderByDescending(x => x.Length).First();
                foreach (var piece in s.Chunks.Where(z => z.Piece != null).Select(z => z.Piece))
                    foreach (var p in piece.Points)
                    {
                        var q = new Vector2(piece.X0 + p.x, piece.Z0 + p.z);
                        float along = Vector2.Dot(q - d.C, d.Along), depth = Vector2.Dot(q - d.C, d.Down);
                        // Only points within 5 m either side of the wall's middle count, away from
                        // its ends.
                        if (Math.Abs(along) > 5f) continue;
                        // Points within 0.26 m of 2 m from the face are the middle of the 4 m top.
                        // The highest surface is kept, measured above the 36 m crest.
                        if (Math.Abs(depth - 2f) < 0.26f) middle = float.IsNaN(middle) ? level + p.y - 36f : Math.Max(middle, level + p.y - 36f);  // the crest's middle
                        if (Math.Abs(depth - st.Width) < 0.02f) brinkA = float.IsNaN(brinkA) ? level + p.y - 36f : Math.Max(brinkA, level + p.y - 36f);  // the brink
                    }
                float lift = float.NaN;
                if (s.Drape != null && me > 4)
                {
                    var origin = s.Lips[0].Top;
                    var hs = new List<float>();
                    for (int i = 0; i < s.Drape.Points.Length; i++)
                    {
                        var q = origin + s.Drape.Points[i];
                        float depth = Vector2.Dot(new Vector2(q.x, q.z) - d.C, d.Down);
                        // Only sheet points from 5 m in to a metre short of the far brink count (5
                        // to 9 m on the 10 m top). They must lie within 5 cm of the crest and be
                        // more than 2 cm deep, which keeps out the entry and the drawdown at the
                        // brink.
                        if (depth > 5f && depth < me - 1f && Math.Abs(q.y - 36f) < 0.05f && s.Drape.Shape[i].x > 0.02f) hs.Add(s.Drape.Shape[i].x);
                    }
                    if (hs.Count > 0) lift = hs.Average();
                }
                // The thin top is judged at its middle and the thick one by the sheet on its slab.
                // The brink depth is only reported.
                float used = me > 4 ? lift : middle;
                // A NaN from any step (no column poured, no point near the middle, no sheet on the
                // slab) fails its comparison, so a case that draws nothing fails rather than
                // passes.
                bool ok = s.Ok && Math.Abs(b - known) <= 0.001f * known && Math.Abs(critQ - ch) <= 0.01f * ch && Math.Abs(used - critQ) <= 0.15f * critQ;
                yield return (Invariant($"  {(ok ? "PASS" : "FAIL")}  (ai) the broad-crested reference, a top {me} m thick, {0.5f:0.00} m of head over {width:0.0} m of crest: ")
                    + Invariant($"Q {b:0.000} m³/s by the server's weir against C b H^1.5 = {known:0.000} (C {1.6f:0.000}); a column's q {qC:0.0000} m²/s, its critical depth {critQ:0.0000} m against 0.639 H = {ch:0.0000}; ")
                    + Invariant($"drawn on the crest: the body {middle:0.000} m deep at its middle and {brinkA:0.000} at its brink ({brinkA / critQ:0.000} of critical; a free brink's 0.715){(me > 4 ? Invariant($", the sheet across the slab past it {lift:0.000} m deep") : "")}, {used / critQ:0.00} of the critical depth (within 15 %: {Math.Abs(used - critQ) <= 0.15f * critQ}); ")
                    + Invariant($"its checks {(s.Ok ? "pass" : "FAIL")}") + (s.Ok ? "" : "\n      " + s.Said.Trim()), ok);
            }
        }
    }
}
