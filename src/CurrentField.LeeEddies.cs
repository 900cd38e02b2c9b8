using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        /// <summary>
        /// The lee eddies put over a read, and what that does to the stream where they are.
        /// </summary>
        private static Vector2 LeesAround(float x, float z, Vector2 current)
        {
            float shares = LeeEddies.Value;
            Field f = Live;
            // A rock acts on a point only if it is listed under the point's own 64 m tile. The
            // negated test also treats a NaN setting as off.
            if (!(shares > 0f) || f == null || !f.Lees.Tiles.TryGetValue(
                Key(
                    (int)Math.Floor(x / (double)CoreCells),
                    (int)Math.Floor(z / (double)CoreCells)),
                out Lee[] ls) || ls.Length == 0)
            {
                return current;
            }

            // Over stays 1 until the point falls on a rock's top. Slack stays 1 until a wake slows
            // the stream. Stream starts at the current's speed and only grows, so the final cap is
            // never below it.
            LeePush p = new LeePush { Sum = current, Slack = 1f, Stream = current.magnitude, Over = 1f };
            try
            {
                foreach (Lee l in ls)
                {
                    // Strength is capped at 2 however high the setting goes.
                    LeeApply(l, x, z, Math.Min(shares, 2f), ref p);
                }
            }
            catch (Exception e)
            {
                // Any failure while the rocks are applied drops every eddy for this read, and the
                // plain current is returned.
                LeesFailed(e);
                return current;
            }
            return LeeResult(p, current);
        }

        /// <summary>
        /// What the eddies add up to: a reading on top of a rock is the current scaled by
        /// how much of the rock is covered; anywhere else the sum, capped at twice the
        /// fastest stream and at the top speed or the current's own, whichever is higher.
        /// </summary>
        private static Vector2 LeeResult(LeePush p, Vector2 current)
        {
            // A point on any rock's top ignores the sums and keeps only 1 - bare of the current.
            // For example, bare 0.8 leaves 20% of it. The rock that stands barest wins, because
            // Over takes the minimum.
            return p.Over < 1f
                ? current * p.Over
                : Vector2.ClampMagnitude(p.Sum * p.Slack - p.Back + p.Sway,
                    Math.Min(2f * p.Stream, Math.Max(MaxSpeed.Value, current.magnitude)));
        }

        /// <summary>
        /// One rock over what has been read so far: the stream bending round each of its
        /// circles, the slack and back-flow of its wake, and, where the wake is not attached,
        /// the sideways sway of the eddies it sheds.
        /// </summary>
        private static void LeeApply(Lee l, float x, float z, float strength, ref LeePush p)
        {
            float rx = x - l.X;
            float rz = z - l.Z;
            // This test comes before LeeRefresh, so rocks out of reach cost no tide, river or wave
            // reads.
            if (rx * rx + rz * rz > l.Reach * l.Reach)
            {
                return;
            }
            LeeRefresh(l);
            float bare = l.Bare;
            // A fully covered rock, or one with under 5 cm/s of stream past it, adds nothing. U
            // and the half-widths of such a rock may be stale.
            if (bare <= 0f || l.Speed < 0.05f)
            {
                return;
            }
            p.Stream = Math.Max(p.Stream, l.Speed);
            float ux = l.U.x * l.Speed;
            // The y part is negated so that (ux, uz) holds the conjugate of the stream as a
            // complex number.
            float uz = -l.U.y * l.Speed;
            for (int i = 0; i < l.Circles.Length; i += 3)
            {
                float dx = x - l.Circles[i];
                float dz = z - l.Circles[i + 1];
                float range = l.Circles[i + 2];
                float d2 = dx * dx + dz * dz;
                float r2 = range * range;
                if (d2 < r2)
                {
                    // A point inside a circle ends this rock: its wake and sway are not added.
                    p.Over = Math.Min(p.Over, 1f - bare);
                    return;
                }
                float reach = 4f * range;
                // Zero-radius circles also stop here, so det below never divides by zero.
                if (d2 >= reach * reach)
                {
                    continue;
                }
                // (ddx, ddy) is (dx - i·dz)². The push q = conj(U)/that, times r², is the circle's
                // disturbance, falling off as 1/d². For example, beside the circle at d = r it has
                // the stream's full size, and at d = 2r a quarter.
                float ddx = dx * dx - dz * dz;
                float ddy = -2f * dx * dz;
                float det = ddx * ddx + ddy * ddy;
                float qx = (ux * ddx + uz * ddy) / det;
                float qz = (uz * ddx - ux * ddy) / det;
                // The weight is full out to two radii and fades smoothly to nothing at four, where
                // the skip above begins.
                float w = 1f - Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(0.5f * reach, reach, Mathf.Sqrt(d2)));
                p.Sum -= new Vector2(qx, qz) * (r2 * w * bare);
            }
            // Along is positive downstream of the rock's middle; across is measured to the
            // stream's left.
            float along = rx * l.U.x + rz * l.U.y;
            float across = rz * l.U.x - rx * l.U.y;
            float t = 2f * l.HalfAcross;
            // Sigma is the distance past the rock's downstream end, in full rock widths t. Rho is
            // the wake's length in the same widths.
            float sigma = (along - l.HalfAlong) / t;
            float rho = l.Wake / t;
            if (along <= 0f || sigma >= rho)
            {
                return;
            }
            float sigma2 = l.HalfAcross * l.HalfAcross;
            // This weight works across the stream, not along it. It is full within 1.5 half-widths
            // of the centreline and gone at 2, the same band LeeWhere calls the wake.
            float along_w = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(1.5f, 2f, Math.Abs(across) / l.HalfAcross));
            if (along_w <= 0f)
            {
                return;
            }
            float ribbon = Mathf.Exp(-across * across / (1.2f * sigma2)) * along_w;
            // Wide ramps up from the rock's middle to its downstream end. The 0.05 floor keeps the
            // division finite.
            float wide = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(along / Math.Max(l.HalfAlong, 0.05f)));
            float near = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sigma / rho));
            float s = bare * strength;
            // Back-flow is half a sine over the first two widths past the rock, peaking at sigma
            // 1.
            float recirc = sigma > 0f && sigma < 2f ? Mathf.Sin(Mathf.PI * sigma / 2f) : 0f;
            // The slowed share is capped at 1 and ribbon is at most 1, so Slack stays between 0
            // and 1. On the centreline at sigma 1 with strength at least 1, the stream is stopped
            // outright.
            p.Slack = Math.Min(p.Slack, 1f - Math.Min(1f, 0.75f * wide * near + recirc)
                * ribbon * Math.Min(s, 1f));
            if (recirc > 0f)
            {
                // Back is subtracted in LeeResult, so this flows upstream. For example, 2 m/s past
                // the rock at strength 1 gives 0.6 m/s back at the peak.
                p.Back += l.U * (0.3f * recirc * ribbon * s * l.Speed);
            }
            // Attached wakes never sway. Detached ones sway from half a width past the rock, fully
            // from two.
            float recirc_w = l.Attached ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 2f, sigma)) * near;
            if (recirc_w <= 0f)
            {
                return;
            }
            // The speed is rounded to 0.1 m/s, so the shedding rate only steps when the speed
            // moves a tenth, not with every probe's jitter.
            float speed = Math.Max(0.1f, Mathf.Round(l.Speed * 10f) / 10f);
            // Pond is the shedding rate per second. Metres works out to 4.25 widths whatever the
            // speed. For example, 1 m/s past a 4 m wide rock gives 0.05 per second (a 20 s period)
            // and 17 m between swings.
            float pond = 0.2f * speed / t;
            float metres = 0.85f * speed / pond;
            // The fraction is taken in double before going to float, so a large clock keeps its
            // precision.
            double clock = pond * leeClock;
            float phase = (float)(clock - Math.Floor(clock));
            // Adding l.X puts each rock at its own phase, so neighbours don't sway in step.
            float y = 0.45f * l.Speed * Mathf.Sin(2f * Mathf.PI *
                (phase - along / metres) + l.X)
                * Mathf.Exp(-across * across / (1.5f * sigma2)) * along_w * recirc_w * s;
            p.Sway += new Vector2(-l.U.y, l.U.x) * y;
        }
        /// <summary>
        /// The hydrology clock is read once per frame and shared by every rock refreshed in it.
        /// </summary>
        private static int leeFrame = -1;

        /// <summary>
        /// The tide, river and waves over the rock, how much of it they cover and so how
        /// bare it stands, once a frame; the rock's own stream is probed again every half
        /// second.
        /// </summary>
        private static void LeeRefresh(Lee l)
        {
            int frame = Time.frameCount;
            if (l.Frame == frame)
            {
                return;
            }
            l.Frame = frame;
            if (leeFrame != frame)
            {
                leeFrame = frame;
                leeClock = HydrologyClock.Now;
            }
            float now = Time.time;
            // A next probe more than half a second ahead means Time.time went back, so the rock is
            // probed now instead of stalling.
            if (now >= l.NextProbe || l.NextProbe - now > 0.5f)
            {
                l.NextProbe = now + 0.5f;
                LeeProbeStream(l);
            }
            Vector3 at = new Vector3(l.CrestX, l.Sea, l.CrestZ);
            l.Tide = TideLevels.Here(at);
            float presence = RiverLevels.Presence;
            // Below 5% presence the river counts as none, which also bounds the division to 20
            // times the level.
            l.River = presence >= 0.05f ? RiverLevels.Here(l.CrestX, l.CrestZ) / presence : 0f;
            l.Wave = LeeWave(at);
            // Cover is the water's height over the crest; it is negative when the crest stands out
            // of the water.
            l.Cover = l.Tide + l.River + l.Wave - l.Crest;
            float covered = LeeEddyCover.Value;
            // A NaN setting falls back to the shoal share. The range's top never drops below 0.1,
            // so it stays above the 0.05 floor.
            float drawn = Mathf.Clamp(float.IsNaN(covered) ? LeeShoalShare : covered,
                0.05f, Math.Max(0.1f, 0.5f * (l.Around + l.Tide + l.River)));
            // The eddy is full until the cover reaches a fifth of drawn and gone once it reaches
            // drawn. For example, with drawn 0.5 m it fades between 0.1 and 0.5 m of water over
            // the crest.
            l.Bare = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f * drawn, drawn, l.Cover));
        }

        /// <summary>
        /// The rock's own stream, averaged over its probe points, and from it the rock's
        /// half-widths across and along the stream and the length of its wake.
        /// </summary>
        private static void LeeProbeStream(Lee l)
        {
            Vector2 sum = Vector2.zero;
            float total = 0f;
            int n = 0;
            foreach (Vector2 q in l.Probes)
            {
                // Probe points with no open reading are left out of both the direction and the
                // mean speed.
                if (TryGetOpen(new Vector3(q.x, l.Sea, q.y), out Vector2 v))
                {
                    sum += v;
                    total += v.magnitude;
                    n++;
                }
            }
            // No readings, or streams that cancel out, set Speed to 0, which turns the rock off. U
            // and the sizes keep their last values.
            if (n == 0 || sum.sqrMagnitude < 1e-6f)
            {
                l.Speed = 0f;
                return;
            }
            l.U = sum.normalized;
            l.Speed = total / n;
            float along = Math.Abs(l.U.x * l.AX + l.U.y * l.AZ);
            float across = Math.Abs(l.U.y * l.AX - l.U.x * l.AZ);
            // These are the rock's extent as an ellipse across and along the stream. For example,
            // a 10 by 4 m rock lying with the stream gives 2 across and 5 along. The 0.5 floor
            // keeps t at least 1 m, so the widths-past divisions stay finite.
            l.HalfAcross = Math.Max(Mathf.Sqrt(l.HalfLength * l.HalfLength * across * across
                + l.HalfWidth * l.HalfWidth * along * along), 0.5f);
            l.HalfAlong = Mathf.Sqrt(l.HalfLength * l.HalfLength * along * along
                + l.HalfWidth * l.HalfWidth * across * across);
            // The wake runs eight half-widths, four rock widths, up to LeeMaxWake.
            l.Wake = Math.Min(8f * l.HalfAcross, LeeMaxWake);
        }

        /// <summary>
        /// How much higher the sea stands here than its sheet's rest level, less what the
        /// river and its funnels add where the sheet is drawn, held to three metres either
        /// way. Nothing without a sea sheet or near the world's edge.
        /// </summary>
        private static float LeeWave(Vector3 at)
        {
            WaterVolume v = TideLevels.SeaSheet(at);
            float edge = WorldExtent.Of(WorldGenerator.instance).Edge - LeeLineReach;
            // Near the world's edge no wave is read.
            if (v == null || at.x * at.x + at.z * at.z > edge * edge)
            {
                return 0f;
            }
            float rest = v.transform.position.y + v.m_surfaceOffset;
            // River and funnels are taken out where the sheet is drawn, because the river enters
            // Cover on its own. Without this it would count twice.
            return Mathf.Clamp(v.GetWaterSurface(at, 1f) - rest
                - (TideLevels.Drawable(v) ? RiverLevels.Here(at.x, at.z) - Funnels.Dip(at.x, at.z) : 0f),
                -3f, 3f);
        }

        /// <summary>
        /// What the lee eddies around a point are doing, in words, or why they couldn't be
        /// read.
        /// </summary>
        internal static string LeesHere(Vector3 at)
        {
            try
            {
                return LeesNear(at);
            }
            catch (Exception e)
            {
                // The innermost exception's message is shown.
                return "lee eddies: couldn't be read (" + e.GetBaseException().Message + ")";
            }
        }

        /// <summary>
        /// The two nearest rocks whose eddies reach a point: where the point stands in each,
        /// the rock's size and height, how far it is covered and by what, what the stream
        /// does round it, and how its eddy changes the current read here.
        /// </summary>
        private static string LeesNear(Vector3 at)
        {
            Field f = Live;
            if (f == null || !f.Lees.Tiles.TryGetValue(Key(
                (int)Math.Floor(at.x / (double)CoreCells),
                (int)Math.Floor(at.z / (double)CoreCells)),
                out Lee[] ls) || ls.Length == 0)
            {
                return null;
            }
            // This uses the same 0 to 2 range LeesAround applies.
            float shares = Math.Min(Math.Max(LeeEddies.Value, 0f), 2f);
            bool real = TryGetOpen(at, out Vector2 outcome);
            List<string> parts = new List<string>();
            // The rocks go nearest first, so the two reported are the two nearest whose zones hold
            // the point.
            foreach (Lee l in ls.OrderBy(l => (l.X - at.x) * (l.X - at.x) + (l.Z - at.z) * (l.Z - at.z)))
            {
                float dx = at.x - l.X;
                float dz = at.z - l.Z;
                if (dx * dx + dz * dz > l.Reach * l.Reach)
                {
                    continue;
                }
                // The rock is refreshed first, so cover, bare and stream are this frame's.
                LeeRefresh(l);
                string where = LeeWhere(l, at.x, at.z);
                // A rock whose zones don't hold the point is skipped and not counted toward the
                // two.
                if (where == null)
                {
                    continue;
                }
                string shape = FormattableString.Invariant(
                    $"{l.Name} {2f * l.HalfLength:0} x {2f * l.HalfWidth:0} m, its middle {Mathf.Sqrt(dx * dx + dz * dz):0} m {Commands.Compass(new Vector2(-dx, -dz))} (its top {l.Crest:+0.00;-0.00} m against the sea's usual level)");
                string cover = FormattableString.Invariant(
                    $"{(l.Cover < 0f ? "out of the water by" : "covered by")} {Math.Abs(l.Cover):0.00} m now (tide {l.Tide:+0.00;-0.00}, river {l.River:+0.00;-0.00}, waves {l.Wave:+0.00;-0.00})");
                string stream = l.Speed < 0.05f
                    ? "no stream past it to break away"
                    : !(shares > 0f)
                        ? "lee eddies are off ([Currents] LeeEddies 0)"
                        : l.Bare >= 0.99f ? "the river splits round it and curls back into its lee"
                        : l.Bare <= 0.01f ? "the river runs straight over it, no eddy"
                        : FormattableString.Invariant($"the river runs partly over it, its eddy at {l.Bare * 100:0}%");
                string moved = "";
                if (real && shares > 0f && l.Speed >= 0.05f && l.Bare > 0f)
                {
                    // This rock alone is applied to the bare reading, so the change shown is its
                    // own, not the sum of all rocks.
                    LeePush p = new LeePush { Sum = outcome, Slack = 1f, Stream = outcome.magnitude, Over = 1f };
                    LeeApply(l, at.x, at.z, shares, ref p);
                    Vector2 with = LeeResult(p, outcome);
                    // Changes under 1 cm/s are not reported.
                    moved = (with - outcome).sqrMagnitude >= 1e-4f
                        ? FormattableString.Invariant($"; here it has the water {LeeArrow(with)} ({LeeArrow(outcome)} without it)")
                        : "";
                }
                string past = l.Speed >= 0.05f ? FormattableString.Invariant($" (the stream past it {l.Speed:0.00} m/s toward {Commands.Compass(l.U)})") : "";
                parts.Add("lee eddy: " + where + " " + shape + "; " + cover + ": " + stream + past + moved);
                if (parts.Count == 2)
                {
                    break;
                }
            }
            return parts.Count > 0 ? string.Join("\n  ", parts) : null;
        }

        /// <summary>
        /// An arrow as a reading gives it: its speed and its heading.
        /// </summary>
        private static string LeeArrow(Vector2 v)
        {
            return v.sqrMagnitude < 1e-6f ? "still"
                : FormattableString.Invariant($"{v.magnitude:0.00} m/s toward {Commands.Compass(v)}");
        }

        /// <summary>
        /// Which part of a rock's eddy a point stands in: on its top, in its lee, its eddy
        /// or its wake, or beside it.
        /// </summary>
        private static string LeeWhere(Lee l, float x, float z)
        {
            // Tests run in LeeApply's order: on top first, then the wake, then within four radii.
            for (int i = 0; i < l.Circles.Length; i += 3)
            {
                float dx = x - l.Circles[i];
                float dz = z - l.Circles[i + 1];
                float r = l.Circles[i + 2];
                if (dx * dx + dz * dz < r * r)
                {
                    return "on the top of";
                }
            }
            if (l.Speed >= 0.05f)
            {
                float dx = x - l.X;
                float dz = z - l.Z;
                float along = dx * l.U.x + dz * l.U.y;
                float across = dz * l.U.x - dx * l.U.y;
                float t = 2f * l.HalfAcross;
                float sigma = (along - l.HalfAlong) / t;
                // The bounds match LeeApply: downstream, short of the wake's end, and within two
                // half-widths across. Sigma 0 and 2 are where the back-flow begins and ends.
                if (along > 0f && sigma < l.Wake / t && Math.Abs(across) < 2f * l.HalfAcross)
                {
                    return sigma <= 0f ? "in the lee of"
                        : sigma < 2f ? FormattableString.Invariant($"in the eddy {sigma:0.0} widths past")
                        : FormattableString.Invariant($"in the wake {sigma:0.0} widths past");
                }
            }
            for (int i = 0; i < l.Circles.Length; i += 3)
            {
                float dx = x - l.Circles[i];
                float dz = z - l.Circles[i + 1];
                float r = 4f * l.Circles[i + 2];
                if (dx * dx + dz * dz < r * r)
                {
                    return "beside";
                }
            }
            return null;
        }

        /// <summary>
        /// The facts of the river nearest a point: its half-width, catchment, snow and lake
        /// shares, how far the tide climbs it and how far the point is from its mouth.
        /// Nothing until the field has been read once.
        /// </summary>
        internal static bool RiverTypeAt(float x, float z, float reach,
            out RiverTypes.Facts facts)
        {
            facts = default;
            Field f = Live;
            if (f == null || !f.Ready || f.Points == null || f.First == null || f.Joins == null)
            {
                return false;
            }
            // Nearest gives -1 when no river point lies within reach.
            var (_, self, frac) = Nearest(f, x, z, reach, null, false);
            if (self < 0)
            {
                return false;
            }
            Point p = f.Points[self];
            int back = NextLive(f.Points, p);
            // Without a next live point, p is used on both ends, so FromMouth is p's own.
            Point n = back >= 0 ? f.Points[back] : p;
            // Facts are kept per field and go with it when the field is collected.
            TypeFacts kept = typeFacts.GetValue(f, _ => new TypeFacts());
            if (kept.LakeWater == null)
            {
                kept.LakeWater = LakeWater(f);
            }
            facts.HalfWidth = p.Scale;
            facts.Catchment = p.Drained * 1e-6f;
            facts.SnowShare = p.River < f.Melt.Length ? f.Melt[p.River] : 0f;
            // A point with no flow gets no lake share rather than a division by zero.
            facts.LakeShare = p.Flow > 0f
                ? Mathf.Clamp01(kept.LakeWater[self] / p.Flow) : 0f;
            facts.TidalReach = TideOn() ? TidalReach(f, kept, p.River) : 0f;
            facts.FromMouth = Mathf.Lerp(p.Along, n.Along, frac);
            facts.Lake = p.Lake;
            facts.Lagoon = p.Lagoon;
            // Order 255 is read as a strait.
            facts.Strait = p.Order == 255;
            return true;
        }

        private static bool TideOn()
        { return TideLevels.Range.Value > 0f || Tides.Value > 0f; }

        /// <summary>
        /// The water per point that has come through a lake above it, capped at the point's
        /// own flow: a lake point passes its whole flow on, any other point what the rivers
        /// joining it have brought through their lakes.
        /// </summary>
        private static float[] LakeWater(Field f)
        {
            Point[] ps = f.Points;
            int n = ps.Length;
            int rivers = f.First.Length;
            float[] water = new float[n];
            int[] head = new int[n];
            int[] nxt = new int[rivers];
            List<int>[] above = new List<int>[rivers];
            for (int i = 0; i < n; i++) { head[i] = -1; }
            // The lists are built in reverse, so each point's list of rivers joining there runs in
            // ascending order.
            for (int k = rivers - 1; k >= 0; k--)
            {
                nxt[k] = -1;
                int j = k < f.Joins.Length ? f.Joins[k] : -1;
                if (j >= 0 && j < n && f.Count[k] != 0) { nxt[k] = head[j]; head[j] = k; }
            }
            for (int k = 0; k < rivers; k++)
            {
                int j = k < f.Joins.Length ? f.Joins[k] : -1;
                if (j >= 0 && j < n && f.Count[k] > 0)
                {
                    int b = ps[j].River;
                    if (above[b] == null) { above[b] = new List<int>(); }
                    above[b].Add(k);
                }
            }
            byte[] state = new byte[rivers];
            Stack<int> stack = new Stack<int>();
            // An iterative post-order walk finishes every river joining k before k. State 1 is on
            // the stack and 2 is done. A river met again while still on the stack is not pushed
            // twice, so loops end.
            for (int k0 = 0; k0 < rivers; k0++)
            {
                if (state[k0] != 0) { continue; }
                stack.Push(k0); state[k0] = 1;
                while (stack.Count > 0)
                {
                    int k = stack.Peek();
                    int pending = -1;
                    if (above[k] != null)
                    {
                        foreach (int a in above[k])
                        {
                            if (state[a] == 0) { pending = a; break; }
                        }
                    }
                    if (pending >= 0) { state[pending] = 1; stack.Push(pending); continue; }
                    stack.Pop(); state[k] = 2;
                    float into = 0f;
                    // Each river is walked from its last point to its first. A clean lake point
                    // passes its whole flow on; lagoons and dry lake points don't.
                    for (int a = f.First[k] + f.Count[k] - 1; a >= f.First[k]; a--)
                    {
                        Point p = ps[a];
                        if (p.Lake && !p.Lagoon && !p.Dry) { into = p.Flow; }
                        else
                        {
                            for (int x = head[a]; x >= 0; x = nxt[x])
                            {
                                // Only finished rivers add their water, read at their first point;
                                // one still on the stack adds none.
                                if (state[x] == 2) { into += water[f.First[x]]; }
                            }
                        }
                        // Capping at the point's own flow keeps the lake share at or below 1.
                        water[a] = Math.Min(into, p.Flow);
                    }
                }
            }
            return water;
        }

        /// <summary>
        /// How far up a river the tide reaches: its points walked from the first until the
        /// sea's range there falls away, kept per river until the sea changes.
        /// </summary>
        private static float TidalReach(Field f, TypeFacts kept, int river)
        {
            OceanCurrents sea = f.Sea;
            if (sea == null || river < 0 || river >= f.Count.Length) { return 0f; }
            // A new sea drops every reach kept for the old one.
            if (kept.Sea != sea) { kept.Sea = sea; kept.Tidal.Clear(); }
            if (kept.Tidal.TryGetValue(river, out float kept_reach)) { return kept_reach; }
            float reach = 0f;
            for (int i = f.First[river], to = f.First[river] + f.Count[river]; i < to; i++)
            {
                // The walk stops at the first point where the range falls under 5 cm, even if
                // points further on are tidal again.
                if (sea.Range(f.Points[i].X, f.Points[i].Z) < 0.05f) { break; }
                reach = f.Points[i].Along;
            }
            kept.Tidal[river] = reach;
            return reach;
        }
        internal static volatile float TideStrength = 1f;
        /// <summary>
        /// This uses half the processors, and never fewer than one.
        /// </summary>
        private static readonly ParallelOptions Half = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
        private static readonly object serverLevelsLock = new object();
        private static readonly ConcurrentDictionary<long, float> groundReadAt = new ConcurrentDictionary<long, float>();
        private static readonly AccessTools.FieldRef<TerrainComp, int> editCount = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        private static readonly string[] BiomeNames = { "Ocean", "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };
        private static readonly object atlasBuild = new object();
        private static readonly List<(FlowChange, Front, bool, float[])> changesNow = new List<(FlowChange, Front, bool, float[])>();
        private static readonly List<(long, double, float, float)> boresNow = new List<(long, double, float, float)>();
        private static readonly Lee[] noLees = new Lee[0];
        private static readonly ConditionalWeakTable<Field, TypeFacts> typeFacts = new ConditionalWeakTable<Field, TypeFacts>();

        /// <summary>
        /// Up to six river numbers, and how many more there are.
        /// </summary>
        internal static string RiverList(SortedSet<int> rivers)
        {
            // A SortedSet gives the six lowest numbers. For example, nine rivers read "1, 2, 3, 4,
            // 5, 6 and 3 more".
            return rivers.Count == 0 ? "none"
                : string.Join(", ", rivers.Take(6)) + (rivers.Count > 6 ? string.Format(" and {0} more", rivers.Count - 6) : "");
        }

        /// <summary>
        /// For a cell in the outer sixteen of an area's 64, the neighbouring area it blends
        /// with and how much; the middle cells blend with none.
        /// </summary>
        internal static (int, float) EdgeBlend(int local, int self)
        {
            if (local < 16)
            {
                // The weight is 0.484 at the outermost cell and about 0.016 at the sixteenth. It
                // never reaches half, and the same holds mirrored at the far edge.
                return (self - 1, 0.5f * (1f - (local + 0.5f) / 16f));
            }
            if (local >= 48)
            {
                return (self + 1, 0.5f * (1f - (CoreCells - local - 0.5f) / 16f));
            }
            return (self, 0f);
        }

        /// <summary>
        /// The field as read from one world: its river points and grid, seams, jets and lee
        /// eddies, the edited ground and the tiles and windows built from it so far.
        /// </summary>
        private sealed class Field
        {
            public Point[] Points;
            public Dictionary<long, List<int>> Grid;
            public float Ocean;
            public volatile RiverLevels.Plan Levels;
            public int[] Joins;
            public int[] First;
            public int[] Count;
            public int[] Parent;
            public int[] Below;
            public int[] Order;
            public int[] HandTo;
            public string LevelsFailed;
            public Func<float, float, float> Generated;
            public volatile OceanCurrents Sea;
            public volatile Whirlpools Pools;
            public volatile bool SeaDone;
            public int Seed;
            public WorldGenerator World;
            public volatile bool Ready;
            public string Settings;
            public Seam[][] Seams = new Seam[0][];
            public Jet[] Jets = new Jet[0];
            public Dictionary<long, List<int>> JetGrid = new Dictionary<long, List<int>>();
            /// <summary>
            /// The share of each river's water that comes off as snowmelt.
            /// </summary>
            public float[] Melt = new float[0];
            public float FlowCreek = 1f;
            public float FlowGreat = 100f;
            public readonly ConcurrentDictionary<long, float[]> Edited = new ConcurrentDictionary<long, float[]>();
            public readonly Dictionary<long, int> EditsSeen = new Dictionary<long, int>();
            public readonly ConcurrentQueue<long> Dirty = new ConcurrentQueue<long>();
            public readonly ConcurrentDictionary<long, Cell[]> Tiles = new ConcurrentDictionary<long, Cell[]>();
            public readonly BlockingCollection<long> Queue = new BlockingCollection<long>();
            public WorldExtent Extent = WorldExtent.Valheim;
            public readonly Dictionary<long, Window> Windows = new Dictionary<long, Window>();

            /// <summary>
            /// The lee eddies of the rocks, by 64 m tiles.
            /// </summary>
            public readonly LeeStore Lees = new LeeStore();

            /// <summary>
            /// The ground at one spot now: where the area was dug, the edited heights
            /// blended between their metre cells; elsewhere the generated ground.
            /// </summary>
            public float Ground(float x, float z)
            {
                // Edited areas are offset by 32 m. For example, x = 100 falls in area 2, which
                // starts at 96, 4 m in.
                int cx = (int)Math.Floor((x + 32f) / CoreCells);
                int cz = (int)Math.Floor((z + 32f) / CoreCells);
                if (!Edited.TryGetValue(Key(cx, cz), out float[] g))
                {
                    return Generated(x, z);
                }
                // The clamp keeps ix + 1 inside the 65-wide row of heights.
                float fx = Mathf.Clamp(x - (cx * CoreCells - 32f), 0f, CoreCells - 0.001f);
                float fz = Mathf.Clamp(z - (cz * CoreCells - 32f), 0f, CoreCells - 0.001f);
                int ix = (int)fx;
                int iz = (int)fz;
                float ax = fx - ix;
                float az = fz - iz;
                float low = Mathf.Lerp(g[iz * 65 + ix], g[iz * 65 + ix + 1], ax);
                float high = Mathf.Lerp(g[(iz + 1) * 65 + ix], g[(iz + 1) * 65 + ix + 1], ax);
                return Mathf.Lerp(low, high, az);
            }

            /// <summary>
            /// The lowest ground across the span of a jet at one station, so a groove dug
            /// beside its centreline is not missed; only ground dug more than 0.2 m below
            /// the generated world counts, and an area never dug is read at the station
            /// alone.
            /// </summary>
            public float Lowest(float x, float z, float half)
            {
                int cx = (int)Math.Floor((x + 32f) / CoreCells);
                int cz = (int)Math.Floor((z + 32f) / CoreCells);
                if (Edited.IsEmpty || !Edited.ContainsKey(Key(cx, cz)))
                {
                    return Ground(x, z);
                }
                float low = Ground(x, z);
                // The samples are 1 m apart across the span. For example, half 1.5 reads offsets
                // -1, 0 and 1 each way, nine in all. A half of 0.5 or less reads none.
                for (float dz = 0.5f - half; dz < half; dz++)
                {
                    for (float dx = 0.5f - half; dx < half; dx++)
                    {
                        float g = Ground(x + dx, z + dz);
                        if (g < low && g < Generated(x + dx, z + dz) - 0.2f) { low = g; }
                    }
                }
                return low;
            }
        }
        private sealed class Seam
        {
            public float Head;
            public float Offset;
            public float Length;
            public float Shear;
            public float Speed;
        }

        private sealed class Jet
        {
            public float X, Z, DX, DZ, Half, Reach, Speed;
        }

        private sealed class Window
        {
            public int X0;
            public int Z0;
            public float[] Depth;
            public float[] Phi;
            public float[] Dist;
            public float[] T;
            public int[] Near;
            public bool[] Held;
            public float[] Shore;
            public long Used;
        }

        /// <summary>
        /// How far each part of the sea lies from the open sea, in 64 m cells: open water is
        /// what floods in from the world's rim through deep cells, and the distance walks on
        /// from there through the sea cells.
        /// </summary>
        private sealed partial class SeaReach
        {
            private const float Cell = 64f;
            private readonly float Extent;
            private readonly int n;
            private readonly float[] dist;
            private SeaReach(float extent, int n, float[] dist)
            {
                Extent = extent;
                this.n = n;
                this.dist = dist;
            }

            /// <summary>
            /// Reads the generated ground only, never the edits.
            /// </summary>
            internal static SeaReach Build(Field f)
            {
                // The grid runs 60 m past the edge. N is truncated, so its far rim may fall short
                // of +extent.
                float extent = f.Extent.Edge + 60f;
                float past = f.Extent.Edge - LeeLineReach;
                int n = (int)(2f * extent / Cell);
                bool[] wide = new bool[n * n];
                // Generated is called from several threads at once.
                Parallel.For(0, n, row =>
                {
                    for (int col = 0; col < n; col++)
                    {
                        float rx = -extent + (col + 0.5f) * Cell;
                        float rz = -extent + (row + 0.5f) * Cell;
                        float surface = f.Ocean - 1f;
                        // A cell is wide beyond the rim radius, or where its centre and four
                        // points 20 m out all lie at least 1 m under the sea.
                        wide[row * n + col] = rx * rx + rz * rz > past * past
                            || f.Generated(rx, rz) < surface
                                && f.Generated(rx + 20f, rz) < surface
                                && f.Generated(rx - 20f, rz) < surface
                                && f.Generated(rx, rz + 20f) < surface
                                && f.Generated(rx, rz - 20f) < surface;
                    }
                });
                bool[] sea = new bool[n * n];
                Stack<int> stack = new Stack<int>();
                // The flood starts from every border cell, so deep water it never reaches is not
                // sea.
                for (int col = 0; col < n; col++)
                {
                    Take(col); Take((n - 1) * n + col); Take(col * n); Take(col * n + n - 1);
                }
                while (stack.Count > 0)
                {
                    int at = stack.Pop();
                    int col = at % n;
                    int row = at / n;
                    if (col > 0) { Take(at - 1); }
                    if (col < n - 1) { Take(at + 1); }
                    if (row > 0) { Take(at - n); }
                    if (row < n - 1) { Take(at + n); }
                }
                float[] dist = new float[n * n];
                Heap heap = new Heap();
                for (int i = 0; i < n * n; i++)
                {
                    dist[i] = float.PositiveInfinity;
                    if (!sea[i])
                    {
                        continue;
                    }
                    int col = i % n;
                    int row = i / n;
                    bool inner = true;
                    for (int dr = -2; dr <= 2 && inner; dr++)
                    {
                        for (int dc = -2; dc <= 2 && inner; dc++)
                        {
                            int c = col + dc;
                            int r = row + dr;
                            // Cells off the grid count as sea. A sea cell is open when all 25
                            // cells in its 5 by 5 block are.
                            inner = c < 0 || r < 0 || c >= n || r >= n || sea[r * n + c];
                        }
                    }
                    if (inner)
                    {
                        dist[i] = 0f;
                        heap.Push(0f, i);
                    }
                }
                while (heap.Count > 0)
                {
                    int at = heap.Pop(out float d);
                    // Stale heap entries, superseded by a shorter distance, are skipped.
                    if (d > dist[at])
                    {
                        continue;
                    }
                    int col = at % n;
                    int row = at / n;
                    for (int dr = -1; dr <= 1; dr++)
                    {
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            int c = col + dc;
                            int r = row + dr;
                            if (dc == 0 && dr == 0 || c < 0 || r < 0 || c >= n || r >= n || !sea[r * n + c])
                            {
                                continue;
                            }
                            // Diagonal steps cost 64·1.4142 m.
                            float next = d + (dc != 0 && dr != 0 ? Cell * 1.4142f : Cell);
                            if (next < dist[r * n + c])
                            {
                                dist[r * n + c] = next;
                                heap.Push(next, r * n + c);
                            }
                        }
                    }
                }
                return new SeaReach(extent, n, dist);
                // Take runs only after sea and stack are assigned above.
                void Take(int at)
                {
                    if (!sea[at] && wide[at])
                    {
                        sea[at] = true;
                        stack.Push(at);
                    }
                }
            }

            internal bool Open(float x, float z)
            {
                int col = (int)Math.Floor((x + Extent) / Cell);
                int row = (int)Math.Floor((z + Extent) / Cell);
                // Only open cells hold exactly 0.
                return col >= 0 && row >= 0 && col < n && row < n && dist[row * n + col] == 0f;
            }

            /// <summary>
            /// The metres to the open sea from here, going through water; +INF where the
            /// field says nothing. The best of the nine cells around, each its own distance
            /// plus the way to its centre.
            /// </summary>
            internal float At(float x, float z)
            {
                int col = (int)Math.Floor((x + Extent) / Cell);
                int row = (int)Math.Floor((z + Extent) / Cell);
                float best = float.PositiveInfinity;
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int c = col + dc;
                        int r = row + dr;
                        if (c < 0 || r < 0 || c >= n || r >= n || float.IsInfinity(dist[r * n + c]))
                        {
                            continue;
                        }
                        float cx = -Extent + (c + 0.5f) * Cell;
                        float cz = -Extent + (r + 0.5f) * Cell;
                        float across = Mathf.Sqrt((cx - x) * (cx - x) + (cz - z) * (cz - z));
                        // The point's own cell is among the nine, so a point in open water reads
                        // its distance to that cell's centre.
                        best = Math.Min(best, dist[r * n + c] + across);
                    }
                }
                return best;
            }
        }
    }
}
