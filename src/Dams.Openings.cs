using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvavo.Api;
using UnityEngine;
using static System.FormattableString;

namespace Dalvavo
{
    internal static partial class Dams
    {
        private const float Rho = 1000f, G = 9.81f;

        // ---- the public API's questions ----------------------------------------------------------

        /// <summary>The dam at a point: the pool it stands in, or the river below one (as far as
        /// the dam's walk goes), with the share of the river's water that passes and the surge.</summary>
        internal static bool At(Vector3 p, out DamArgs a)
        {
            a = default(DamArgs);
            double now = HydrologyClock.Now;
            Dam pool = PoolOf(p.x, p.z);
            if (pool != null)
            {
                a.Id = pool.Id;
                a.Below = false;
                a.Share = ShareOf(pool, now);
                a.Surge = 0f;
                return true;
            }
            int point = CurrentField.PointNear(p.x, p.z, 60f);
            if (point < 0) return false;
            Dam best = null;
            float surge = 0f, nearest = float.MaxValue;
            var way = new List<(int, float, float, float)>();
            foreach (Dam d in live)
            {
                if (!d.Holds || d.BelowPoint < 0) continue;
                way.Clear();
                if (!WaterNet.Along(d.BelowPoint, d.Key.Value, way)) continue;
                int k = way.FindIndex(w => w.Item1 == point);
                if (k < 0) continue;
                // The nearest dam upriver is the one whose water the point carries first.
                if (way[k].Item2 < nearest) { nearest = way[k].Item2; best = d; surge = way[k].Item4; }
            }
            if (best == null) return false;
            a.Id = best.Id;
            a.Below = true;
            a.Share = ShareOf(best, now);
            a.Surge = surge;
            return true;
        }

        // What the river below carries of its own water: what the pool lets into it over what comes in.
        private static float ShareOf(Dam d, double now)
        {
            if (!d.Holds || !(d.Pool.Q > 0f)) return 1f;
            return OutNow(d, Stored(d, now), now, true) / d.Pool.Q;
        }

        /// <summary>Every dam there is, as the API gives it; how many were added.</summary>
        internal static int All(List<DamArgs> into)
        {
            double now = HydrologyClock.Now;
            int n = 0;
            foreach (Dam d in live)
            {
                into.Add(new DamArgs { Id = d.Id, Below = false, Share = ShareOf(d, now), Surge = 0f });
                n++;
            }
            return n;
        }

        /// <summary>Whether a point lies in a dam's pool.</summary>
        internal static bool InPool(Vector3 p) => PoolOf(p.x, p.z) != null;

        /// <summary>The key of the pool at a point, 0 where no pool stands: two reaches share a
        /// key only when one water holds them both.</summary>
        internal static long PoolKey(float x, float z)
        {
            Dam d = PoolOf(x, z);
            return d != null ? d.Key.Value : 0L;
        }

        // Each piece of work water passes at a dam: its gates, the runs of its crest it spills
        // over, and its breach, with the flow and the head across it now.
        private static IEnumerable<WorkArgs> Works(Dam d, double now)
        {
            if (!d.Holds) yield break;
            float v = Stored(d, now), h = d.Pool.Curve.LevelOf(v), tail = d.Tail;
            float head = Math.Max(0f, h - tail);
            float Power(float q) => Rho * G * q * head;
            for (int g = 0; g < d.Gates.Length; g++)
            {
                Gate gate = d.Gates[g];
                float q = GateNow(d, g, v, now);
                if (d.GateControls.Length == 0)
                    q = gate.Control.OpeningAt(now) * new Element { Kind = ElementKind.Door, Sill = gate.Sill, Soffit = gate.Soffit, Width = gate.Width, Opening = 1f }.Flow(h, tail);
                yield return new WorkArgs
                {
                    Kind = WorkKind.Gate, Number = g, DamId = d.Id, Key = gate.Key.Value,
                    Middle = new Vector3(gate.X, 0.5f * (gate.Sill + Math.Min(h, gate.Soffit)), gate.Z),
                    Flow = q, Head = head, Upper = h, Lower = tail, Power = Power(q),
                    Width = gate.Width, Sill = gate.Sill, Soffit = gate.Soffit,
                    Open = gate.Control.OpeningAt(now), Target = gate.Control.Opening,
                };
            }
            for (int r = 0; d.RunLevel != null && r < d.RunLevel.Length; r++)
            {
                if (!(h > d.RunLevel[r])) continue;
                float q = Element.Weir(h, tail, d.RunLevel[r], d.RunWidth[r]);
                yield return new WorkArgs
                {
                    Kind = WorkKind.Crest, Number = r, DamId = d.Id, Key = d.Key.Value,
                    Middle = new Vector3(d.RunX[r], d.RunLevel[r], d.RunZ[r]),
                    Flow = q, Head = head, Upper = h, Lower = tail, Power = Power(q),
                    Width = d.RunWidth[r], Sill = d.RunLevel[r], Soffit = float.PositiveInfinity, Open = 1f, Target = 1f,
                };
            }
            if (!d.Whole && (d.Gap > 0f || d.HoleWidth > 0f))
            {
                bool gap = d.Gap > 0f;
                float sill = gap ? d.Sill : d.HoleSill, width = gap ? d.Gap : d.HoleWidth;
                float soffit = gap ? float.PositiveInfinity : d.HoleSoffit;
                float q = Math.Max(0f, new Element { Kind = ElementKind.Gap, Sill = sill, Width = width, Soffit = soffit, Opening = 1f }.Flow(h, tail));
                yield return new WorkArgs
                {
                    Kind = WorkKind.Breach, DamId = d.Id, Key = d.Key.Value,
                    Middle = new Vector3(gap ? d.GapX : d.HoleX, sill, gap ? d.GapZ : d.HoleZ),
                    Flow = q, Head = head, Upper = h, Lower = tail, Power = Power(q),
                    Width = width, Sill = sill, Soffit = soffit, Open = 1f, Target = 1f,
                };
            }
        }

        /// <summary>The piece of dam work nearest a point, within reach.</summary>
        internal static bool WorkAt(Vector3 p, float reach, out WorkArgs work)
        {
            work = default(WorkArgs);
            double now = HydrologyClock.Now;
            float best = reach;
            bool any = false;
            foreach (Dam d in live)
                foreach (WorkArgs w in Works(d, now))
                {
                    float off = Vector2.Distance(new Vector2(w.Middle.x, w.Middle.z), new Vector2(p.x, p.z));
                    if (!(off <= best)) continue;
                    best = off;
                    work = w;
                    any = true;
                }
            return any;
        }

        /// <summary>The drop across a dam's work within reach that offers the most power, if it
        /// beats the one given.</summary>
        internal static bool BestDrop(Vector3 p, float reach, ref DropArgs drop)
        {
            double now = HydrologyClock.Now;
            bool any = false;
            foreach (Dam d in live)
                foreach (WorkArgs w in Works(d, now))
                {
                    if (!(Vector2.Distance(new Vector2(w.Middle.x, w.Middle.z), new Vector2(p.x, p.z)) <= reach)) continue;
                    if (!(w.Power > drop.Power) || !(w.Flow > 0f)) continue;
                    drop = new DropArgs
                    {
                        Kind = w.Kind,
                        Intake = new Vector3(w.Middle.x - 2f * d.DownX, w.Upper, w.Middle.z - 2f * d.DownZ),
                        Outlet = new Vector3(w.Middle.x + 2f * d.DownX, w.Lower, w.Middle.z + 2f * d.DownZ),
                        Head = w.Head, Flow = w.Flow, Power = w.Power,
                    };
                    any = true;
                }
            return any;
        }

        // ---- what is said of a dam ---------------------------------------------------------------

        /// <summary>The way a detour goes round: through the other water, over its high point,
        /// back to the river below.</summary>
        internal static string Along(Detour t)
            => Invariant($"round by ({t.X:0}, {t.Z:0}), over {t.High:0.00} at ({t.HighX:0}, {t.HighZ:0}), back to the river below at ({t.ToX:0}, {t.ToZ:0}), {t.Length:0} m round");

        /// <summary>Where the way round goes: over its pass, into what water.</summary>
        internal static string Way(Dam d)
        {
            string into = d.WayRoundKind == 1 ? "into the sea" : d.WayRoundKind == 2 ? "into a Rivers and Lakes lake"
                : d.WayRoundKind == 3 ? "into the river below" : "into other water";
            string pass = float.IsNaN(d.WayRoundPassX) ? ""
                : Invariant($"over the ground at ({d.WayRoundPassX:0}, {d.WayRoundPassZ:0}), {d.WayRoundPassWidth:0} m wide, ");
            return pass + into + Invariant($" at ({d.WayRoundX:0}, {d.WayRoundZ:0})") + (d.Detour != null ? " (" + Along(d.Detour) + ")" : "");
        }

        /// <summary>What the server judged of a dam, in words.</summary>
        internal static string Words(Dam d, double now)
        {
            switch (d.State)
            {
                case Verdict.Bypassed:
                    return Invariant($"it holds nothing back: the water goes round it at the river's own level ({d.WayRound:0.00}) ")
                        + (d.Detour != null ? Along(d.Detour) : Way(d)) + "; the river runs on below it as before";
                case Verdict.TooBig:
                    return Invariant($"its pool would reach further than the {d.Searched:0} m round the dam looked at before it spills: not held; the river runs on below it as before");
                case Verdict.Tidal:
                    return "the sea's tide reaches it: it holds no pool; the river runs on below it as before";
                case Verdict.Flooding:
                    return "its pool is being worked out";
                case Verdict.Failed:
                    return "its pool couldn't be worked out: the river runs on below it as before";
                case Verdict.Unknown:
                    return "not judged";
            }
            if (!d.Holds)
                return Invariant($"its crest {d.CrestLow:0.00}, {d.CrestLow - d.Natural:0.00} m over the river's ordinary level; its pool not worked out yet");
            float level = d.Pool.Curve.LevelOf(Stored(d, now));
            float spill = Math.Min(d.CrestLow, float.IsNaN(d.WayRound) ? float.PositiveInfinity : d.WayRound);
            float area = d.Pool.Curve.AreaOf(d.Pool.VolumeAt(Math.Min(spill, d.Pool.Top)));
            var sb = new StringBuilder(Invariant($"it holds back a pool of {area / 10000f:0.00} ha at its spill level {spill:0.00}"));
            sb.Append(float.IsNaN(d.WayRound) ? Invariant($" (its crest; no way round within {d.Searched:0} m)")
                : d.WayRound < d.CrestLow ? Invariant($" (its way round, under its crest {d.CrestLow:0.00}: ") + Way(d) + ")"
                : Invariant($" (its crest; the lowest way round {d.WayRound:0.00})"));
            sb.Append(Invariant($"; the water at {level:0.00} now, {Math.Max(0f, level - d.Natural):0.00} m over the river's ordinary level"));
            if (!d.Whole) sb.Append("; breached: " + Breach(d));
            return sb.ToString();
        }

        /// <summary>Where a pool spills other than over its wall: the text, or null over its wall.</summary>
        internal static string Leak(Dam d, string verb)
        {
            List<Spot> spots = Spots(d);
            if (spots.Count == 0 || spots[0].Kind == Over.Wall) return null;
            Spot s = spots[0];
            string under = Invariant($"{s.Top - s.Level:0.00} m under its wall's lowest top ({s.Top:0.00})");
            switch (s.Kind)
            {
                case Over.Round: return under;
                case Over.Bank: return Invariant($"{verb} at {s.Level:0.00} over the bank at ({s.X:0}, {s.Z:0}), {s.Off:0.0} m from its wall, ") + under + ": build the wall out into the bank there";
                case Over.Ground: return Invariant($"{verb} at {s.Level:0.00} over the ground at ({s.X:0}, {s.Z:0}), {s.Off:0.0} m from its wall, past its end, ") + under;
                default: return Invariant($"{verb} at {s.Level:0.00} by its ends at ({s.X:0}, {s.Z:0}), ") + under + ": build the wall out on both sides";
            }
        }

        /// <summary>
        /// Where a pool leaves at its lowest: over its wall, over a bank beside it (the crest's cells
        /// off the wall, each place at its lowest cell), past its box over the ground, over the
        /// banks at both ends, or by its way round.
        /// </summary>
        internal static List<Spot> Spots(Dam d)
        {
            var spots = new List<Spot>();
            if (d.RunLevel == null || d.RunLevel.Length == 0)
            {
                if (!float.IsNaN(d.WayRound)) spots.Add(RoundSpot(d, d.WayRound));
                return spots;
            }
            // The wall's lowest top: the lowest pass of the crest's cells on the wall, else the
            // lowest run standing over the wall.
            float top = float.PositiveInfinity;
            bool crested = d.CrestCell != null && d.CrestPass != null && d.Wall != null;
            if (crested)
                for (int k = 0; k < d.CrestCell.Length && k < d.CrestPass.Length; k++)
                {
                    int c = d.CrestCell[k];
                    if (c >= 0 && c < d.Wall.Length && d.Wall[c]) top = Math.Min(top, d.CrestPass[k]);
                }
            if (float.IsInfinity(top))
                for (int r = 0; r < d.RunLevel.Length; r++)
                    if (d.Wall != null && WallCell(d, d.RunX[r], d.RunZ[r])) top = Math.Min(top, d.RunLevel[r]);
            if (float.IsInfinity(top)) top = d.RunLevel.Max();
            float low = d.RunLevel[0];
            if (!float.IsNaN(d.WayRound) && d.WayRound < low - 0.005f)
            {
                spots.Add(RoundSpot(d, top));
                return spots;
            }
            float x = d.RunX[0], z = d.RunZ[0];
            if (low >= top - 0.005f && (d.Wall == null || WallCell(d, x, z)))
            {
                spots.Add(new Spot { Kind = Over.Wall, Level = low, X = x, Z = z, Top = top, Off = 0f });
                return spots;
            }
            // The crest's cells off the wall under its top, lowest first, each place SpotApart
            // from the last.
            if (crested)
            {
                var off = new List<(float X, float Z, float Level)>();
                for (int k = 0; k < d.CrestCell.Length && k < d.CrestPass.Length; k++)
                {
                    int c = d.CrestCell[k];
                    if (c < 0 || c >= d.Wall.Length || d.Wall[c] || !(d.CrestPass[k] < top - 0.005f)) continue;
                    off.Add((d.BX0 + (c % d.BW + 0.5f) * CellSize, d.BZ0 + (c / d.BW + 0.5f) * CellSize, d.CrestPass[k]));
                }
                foreach (var cell in off.OrderBy(o => o.Level))
                {
                    if (spots.Any(o => Math.Abs(o.X - cell.X) <= SpotApart && Math.Abs(o.Z - cell.Z) <= SpotApart)) continue;
                    spots.Add(new Spot { Kind = Over.Bank, Level = cell.Level, X = cell.X, Z = cell.Z, Top = top, Off = WallOff(d, cell.X, cell.Z) });
                }
                if (spots.Count > 0) return spots;
            }
            // Past the box the water goes over the ground beyond its end; within it, a run the wall
            // doesn't stand under goes round both its ends.
            bool past = x < d.BX0 || z < d.BZ0 || x >= d.BX0 + d.BW * CellSize || z >= d.BZ0 + d.BH * CellSize;
            spots.Add(new Spot { Kind = past ? Over.Ground : Over.Banks, Level = low, X = x, Z = z, Top = top, Off = WallOff(d, x, z) });
            return spots;
        }

        // Whether (x, z) falls on the dam's wall, by its cells alone: within a cell of a wall cell's
        // middle, as a run's middle lies on the cells' edges or between a slanting wall's cells.
        private static bool WallCell(Dam d, float x, float z) => WallOff(d, x, z) <= CellSize;

        private static Spot RoundSpot(Dam d, float top)
        {
            bool pass = !float.IsNaN(d.WayRoundPassX);
            float x = pass ? d.WayRoundPassX : d.WayRoundX, z = pass ? d.WayRoundPassZ : d.WayRoundZ;
            return new Spot { Kind = Over.Round, Level = d.WayRound, X = x, Z = z, Top = top, Off = WallOff(d, x, z) };
        }

        // The distance from a point to the nearest wall cell's middle.
        private static float WallOff(Dam d, float x, float z)
        {
            float best = float.PositiveInfinity;
            if (d.Wall == null) return best;
            for (int i = 0; i < d.Wall.Length; i++)
            {
                if (!d.Wall[i]) continue;
                float dx = d.BX0 + (i % d.BW + 0.5f) * CellSize - x, dz = d.BZ0 + (i / d.BW + 0.5f) * CellSize - z;
                best = Math.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }

        /// <summary>The gates of a dam, for the dam report.</summary>
        private static string Gates(Dam d, double now)
        {
            if (d.Gates.Length == 0) return "";
            var sb = new StringBuilder();
            float v = d.Holds ? Stored(d, now) : 0f;
            for (int g = 0; g < d.Gates.Length; g++)
            {
                Gate gate = d.Gates[g];
                float open = gate.Control.OpeningAt(now);
                sb.Append(Invariant($"\n    gate {g + 1} at ({gate.X:0}, {gate.Z:0}): {gate.Width:0.0} m wide from {gate.Sill:0.00}, {open * 100f:0}% open"));
                if (Math.Abs(open - gate.Control.Opening) > 0.005f) sb.Append(Invariant($" (going to {gate.Control.Opening * 100f:0}%)"));
                if (d.Holds) sb.Append(Invariant($", passing {GateNow(d, g, v, now):0.0} m³/s"));
            }
            return sb.ToString();
        }

        /// <summary>What changed at a dam's gates, or null when none did.</summary>
        private static string GateNews(Dam was, Dam d, double now)
        {
            var news = new List<string>();
            for (int g = 0; g < d.Gates.Length; g++)
            {
                Gate gate = d.Gates[g];
                Gate before = was.Gates.FirstOrDefault(o => o.Key.Equals(gate.Key));
                if (before == null) news.Add(Invariant($"a gate {gate.Width:0.0} m wide from {gate.Sill:0.00} in its wall, {gate.Control.Opening * 100f:0}% open"));
                else if (Math.Abs(before.Control.Opening - gate.Control.Opening) > 0.005f)
                    news.Add(Invariant($"gate {g + 1} {(gate.Control.Opening > before.Control.Opening ? "opening" : "closing")} to {gate.Control.Opening * 100f:0}% (from {before.Control.OpeningAt(now) * 100f:0}%)"));
            }
            foreach (Gate before in was.Gates)
                if (!d.Gates.Any(o => o.Key.Equals(before.Key))) news.Add("a gate gone from its wall");
            return news.Count > 0 ? string.Join("; ", news) : null;
        }

        /// <summary>Says something of a dam to the local player near it, to the log, and to the API (DamChanged).</summary>
        private static void Tell(Dam d, bool gone, string text)
        {
            Changes.Enqueue(new DamArgs { Id = d.Id, Below = false, Share = ShareOf(d, HydrologyClock.Now), Surge = 0f });
            string line = Invariant($"Dalvavo: dam {d.Id}{(gone ? "" : Invariant($" at ({d.X:0}, {d.Z:0})"))}: ") + text;
            Status.Write("dams: " + line);
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 at = player.transform.position;
            if (Vector2.Distance(new Vector2(at.x, at.z), new Vector2(d.X, d.Z)) <= Told) Console.instance?.AddString(line);
        }

        // ---- the water at a dam's openings ---------------------------------------------------------

        /// <summary>The jets out of the dam's open gates at level h: where, how wide as they stand
        /// open, and the head over each.</summary>
        private static void GateJets(Dam d, float h, double now)
        {
            var jets = new List<(float, float, float, float)>();
            foreach (Gate g in d.Gates)
            {
                float open = g.Control.OpeningAt(now);
                float head = h - Math.Max(g.Sill, d.Tail);
                if (open > 0f && head > 0f) jets.Add((g.X, g.Z, g.Width * Math.Min(1f, open), head));
            }
            d.GateJets = jets.ToArray();
        }

        /// <summary>
        /// Where the pool leaves at volume v: each crest run it spills over (the drift toward it,
        /// the jet at its toe, its jump and plunge) and each breach (its gap drawing the pool, a
        /// hole's whirlpool over it and its jet's boil below).
        /// </summary>
        internal static void Outlets(Dam d, float v, double now)
        {
            List<Outlet> list = null;
            StorageCurve c = d.Pool.Curve;
            float h = c.LevelOf(v);
            float bed = Math.Min(c.H0, d.Floor - 0.5f) - 0.5f;
            float depth = Math.Max(0.05f, h - bed);
            float ax = d.DownZ, az = -d.DownX;
            // Nothing leaves over the wall when the tables let nothing into the river below.
            bool reaches = d.Reach == null || Lerp(d.Reach, c, v) > 0f;
            if (reaches && d.Whole && d.RunLevel != null)
                for (int r = 0; r < d.RunLevel.Length; r++)
                {
                    if (!(h > d.RunLevel[r])) continue;
                    float width = d.RunWidth[r];
                    float q = Element.Weir(h, d.Tail, d.RunLevel[r], width);
                    if (!(q > 0f)) continue;
                    var o = new Outlet { X = d.RunX[r], Z = d.RunZ[r], AX = ax, AZ = az, Half = 0.5f * width, Q = q, Depth = depth, Sill = d.RunLevel[r], Soffit = float.PositiveInfinity };
                    o.Drift = Mathf.Clamp(q / (width * depth), MinDrift, MostDrift);
                    // The fall from the crest to the tail, and the hydraulic jump at its foot.
                    double qw = q / width, yc = Math.Pow(qw * qw / G, 1d / 3d);
                    double v1 = Math.Sqrt(2d * G * (Math.Max(0f, d.RunLevel[r] - d.Tail) + 1.5 * yc)), y1 = qw / v1;
                    double y2 = 0.5 * y1 * (Math.Sqrt(1d + 8d * v1 * v1 / (G * y1)) - 1d);
                    double jump = Math.Min(Math.Max(6d * y2, 1d), 20d);
                    o.Toe = (float)Math.Min(v1, Math.Sqrt(qw * v1));
                    o.Jump = (float)jump;
                    o.Plunge = (float)Math.Min(Math.Max(jump + 0.585, 3d), 15d);
                    o.Speed = (float)v1;
                    KeepOutlet(o, ref list);
                }
            if (reaches && !d.Whole && d.Gap > 0f && h > d.Sill)
            {
                float q = Math.Max(0f, new Element { Kind = ElementKind.Gap, Sill = d.Sill, Width = d.Gap, Soffit = float.PositiveInfinity, Opening = 1f }.Flow(h, d.Tail));
                var o = new Outlet { X = d.GapX, Z = d.GapZ, AX = ax, AZ = az, Half = 0.5f * d.Gap, Q = q, Depth = depth, Sill = d.Sill, Soffit = float.PositiveInfinity };
                o.Speed = q / (d.Gap * Math.Max(0.05f, h - d.Sill));
                o.Drift = (float)SealSqueeze(0d, o.Speed, q, depth);
                if (q > 0f) KeepOutlet(o, ref list);
            }
            if (reaches && !d.Whole && d.HoleWidth > 0f && h > d.HoleSill)
            {
                float lift = d.HoleSoffit - d.HoleSill, width = d.HoleWidth;
                float q = Math.Max(0f, new Element { Kind = ElementKind.Gap, Sill = d.HoleSill, Width = width, Soffit = d.HoleSoffit, Opening = 1f }.Flow(h, d.Tail));
                var o = new Outlet { X = d.HoleX, Z = d.HoleZ, AX = ax, AZ = az, Half = 0.5f * width, Q = q, Depth = depth, Sill = d.HoleSill, Soffit = d.HoleSoffit };
                o.Speed = q / Math.Max(0.01f, width * lift);
                o.Drift = (float)SealSqueeze(0d, o.Speed, q, depth);
                if (h > d.HoleSoffit && q > 0f)
                {
                    // A whirlpool's eye over a drowned hole, strongest with little water over it.
                    double critical = 0.724 * o.Speed * Math.Sqrt(2d);
                    o.Eye = (float)(1d - Smoothstep((h - d.HoleSoffit - 0.5 * critical) / (0.5 * critical)));
                    o.Core = Mathf.Clamp(0.5f * lift + 0.25f * (h - d.HoleSoffit), 0.5f, 2.5f);
                    o.Spin = o.Eye * Math.Min(CurrentField.MaxSpeed.Value, 2f * Math.Min(o.Speed, q / ((width + Mathf.PI * o.Core) * depth)));
                    o.EyeX = d.HoleX - 0.5f * lift * d.DownX;
                    o.EyeZ = d.HoleZ - 0.5f * lift * d.DownZ;
                    // The jet comes up below the wall: further out the more water stands over
                    // the hole below.
                    float jet = Mathf.Sqrt(2f * G * Math.Max(0f, h - d.Tail));
                    float rise = DragReach + 5f * Math.Max(0f, d.Tail - d.HoleSoffit);
                    o.BoilX = d.HoleX + rise * d.DownX;
                    o.BoilZ = d.HoleZ + rise * d.DownZ;
                    o.Boil = 0.5f * Math.Min(jet, Mathf.Sqrt(q / width * jet));
                    o.BoilRadius = Mathf.Clamp(2f * DragReach + 0.3f * Math.Max(0f, h - d.Tail), DragReach, 8f);
                }
                if (q > 0f) KeepOutlet(o, ref list);
            }
            d.Outlets = list != null ? list.ToArray() : none;
            d.OutletsAt = h;
        }

        // The offset of (x, z) from an outlet: along its opening (clamped to its half width) and
        // downstream of it.
        private static (float along, float down, float near) Offset(Dam d, Outlet o, float x, float z)
        {
            float rx = x - o.X, rz = z - o.Z;
            float along = rx * o.AX + rz * o.AZ, down = rx * d.DownX + rz * d.DownZ;
            float a = Mathf.Clamp(along, -o.Half, o.Half);
            float nx = o.X + a * o.AX - x, nz = o.Z + a * o.AZ - z;
            return (along, down, Mathf.Sqrt(nx * nx + nz * nz));
        }

        /// <summary>The drift of the pool toward where it leaves, at a point upstream of the wall.</summary>
        internal static Vector2 Drift(Dam d, float x, float z)
        {
            Vector2 sum = Vector2.zero;
            Outlet[] outs = d.Outlets;
            if (outs == null) return sum;
            foreach (Outlet o in outs)
            {
                var (along, down, r) = Offset(d, o, x, z);
                if (down > 0f || r < 1e-4f) continue;
                float a = Mathf.Clamp(along, -o.Half, o.Half);
                var toward = new Vector2(o.X + a * o.AX - x, o.Z + a * o.AZ - z) / r;
                float speed = float.IsPositiveInfinity(o.Soffit) && d.Whole
                    ? o.Drift * Math.Min(1f, 2f * o.Half / (Mathf.PI * r))
                    : Sink(o.Q, 2f * o.Half, o.Depth, r, o.Speed);
                sum += toward * speed;
            }
            return sum;
        }

        /// <summary>The speed the water is drawn toward an opening `width` wide passing q through a
        /// pool depth deep, r metres off it, no faster than it leaves.</summary>
        internal static float Sink(float q, float width, float depth, float r, float speed)
            => Math.Min(speed, q / ((width + Mathf.PI * r) * depth));

        /// <summary>The push down the river at the foot of a spilling crest: the toe's jet faded over
        /// the jump, and the plunge's rise past it.</summary>
        internal static Vector2 Spilled(Dam d, float x, float z)
        {
            Vector2 sum = Vector2.zero;
            Outlet[] outs = d.Outlets;
            if (outs == null) return sum;
            foreach (Outlet o in outs)
            {
                if (!(o.Toe > 0f)) continue;
                var (along, down, _) = Offset(d, o, x, z);
                if (down < 0f || Math.Abs(along) > o.Half) continue;
                double push = o.Toe * (1d - Smoothstep(down / o.Jump)) + 0.5 * o.Toe * Smoothstep(down / DragReach) * (1d - Smoothstep(down / o.Plunge));
                sum += new Vector2(d.DownX, d.DownZ) * (float)push;
            }
            return sum;
        }

        /// <summary>A hole's jet coming up below the dam, pushing out from where it boils.</summary>
        internal static void Boiled(Dam d, float x, float z, ref Vector2 flow)
        {
            Outlet[] outs = d.Outlets;
            if (outs == null) return;
            foreach (Outlet o in outs)
            {
                if (!(o.Boil > 0f)) continue;
                float rx = x - o.BoilX, rz = z - o.BoilZ, r = Mathf.Sqrt(rx * rx + rz * rz);
                if (r < 1e-4f || r > o.BoilRadius) continue;
                flow += new Vector2(rx, rz) / r * (float)BoilPush(r, o.Boil, o.BoilRadius);
            }
        }

        /// <summary>A jet's sheet down the river from an opening at (x0, z0) `width` wide at
        /// `speed`, fading over its length.</summary>
        private static Vector2 Sheet(Dam d, float x, float z, float x0, float z0, float width, float speed)
        {
            if (!(speed > 0f) || !(width > 0f)) return Vector2.zero;
            float rx = x - x0, rz = z - z0;
            float down = rx * d.DownX + rz * d.DownZ, along = rx * d.DownZ - rz * d.DownX;
            float length = Math.Max(SpillReach, 2f * width);
            if (down < 0f || down > length || Math.Abs(along) > 0.5f * width + down * 0.25f) return Vector2.zero;
            return new Vector2(d.DownX, d.DownZ) * speed * (float)(1d - Smoothstep(down / length));
        }

        /// <summary>How strongly a whirlpool's eye over a dam's hole shows at a point, 0 to 1.</summary>
        internal static float EyeAt(float x, float z)
        {
            float most = 0f;
            foreach (Dam d in live)
            {
                Outlet[] outs = d.Outlets;
                if (outs == null) continue;
                foreach (Outlet o in outs)
                {
                    if (!(o.Eye > 0f) || !(o.Core > 0f)) continue;
                    float r = Vector2.Distance(new Vector2(x, z), new Vector2(o.EyeX, o.EyeZ));
                    most = Math.Max(most, o.Eye * (float)(1d - Smoothstep(r / o.Core)));
                }
            }
            return most;
        }

        /// <summary>White water at a point: where a dam's spill falls and its jets run, 0 to 1.</summary>
        internal static float White(float x, float z)
        {
            float most = 0f;
            foreach (Dam d in live)
            {
                if (!d.Holds) continue;
                Outlet[] outs = d.Outlets;
                if (outs == null) continue;
                foreach (Outlet o in outs)
                {
                    var (along, down, _) = Offset(d, o, x, z);
                    if (down < 0f || Math.Abs(along) > o.Half + 1f) continue;
                    float reach = o.Plunge > 0f ? o.Plunge : SpillReach;
                    float strength = Mathf.Clamp01(Math.Max(o.Toe, o.Speed) / 3f);
                    most = Math.Max(most, strength * (float)(1d - Smoothstep(down / reach)));
                }
            }
            return most;
        }

        // ---- swimmers dragged under at a hole -----------------------------------------------------

        /// <summary>The draw of the holes of any dam at a point, the strongest.</summary>
        internal static bool Draws(Vector3 at, out Draw got)
        {
            float best = float.MaxValue;
            got = default(Draw);
            bool any = false;
            foreach (Dam d in live) any |= Draws(d, at, ref best, ref got);
            return any;
        }

        /// <summary>
        /// A drowned hole's draw at a point: within DragReach times the hole's height it holds a
        /// swimmer (faded past its height), draws them toward its mouth at what passes over the
        /// area the pull spreads over, and takes them through when close and the hole is a metre
        /// or more each way; `best` keeps the nearest hole found.
        /// </summary>
        internal static bool Draws(Dam d, Vector3 at, ref float best, ref Draw got)
        {
            Outlet[] outs = d.Outlets;
            if (!d.Holds || outs == null) return false;
            bool found = false;
            float level = d.Level;
            foreach (Outlet o in outs)
            {
                if (!o.Lintel || !(o.Q > 0f)) continue;
                if (!float.IsNaN(level) && !(level > o.Soffit)) continue;
                float lift = o.Soffit - o.Sill, width = 2f * o.Half;
                var mouth = new Vector3(o.X, o.Sill + 0.5f * lift, o.Z);
                var (along, _, _) = Offset(d, o, at.x, at.z);
                float a = Mathf.Clamp(along, -o.Half, o.Half);
                var near = new Vector3(o.X + a * o.AX, Mathf.Clamp(at.y, o.Sill, o.Soffit), o.Z + a * o.AZ);
                Vector3 to = near - at;
                float r = to.magnitude;
                if (r > DragReach * lift || r >= best) continue;
                best = r;
                found = true;
                float most = CurrentField.MaxSpeed.Value;
                Vector3 dir = r > 1e-4f ? to / r : new Vector3(d.DownX, 0f, d.DownZ);
                float pull = (float)(HoleDraw(r, o.Q * 4f / Math.Max(width * lift, 1e-3f), most) * (1d - Smoothstep(r - lift)));
                got = new Draw
                {
                    Pull = dir * pull,
                    More = new Vector2(d.DownX, d.DownZ) * o.Speed,
                    Hold = (float)(1d - Smoothstep(r - lift)),
                    Small = lift < 1f || width < 1f,
                    Mouth = mouth,
                    Out = new Vector3(mouth.x + DragReach * d.DownX, mouth.y, mouth.z + DragReach * d.DownZ),
                    Carry = new Vector2(d.DownX, d.DownZ) * Math.Min(o.Speed, most),
                };
                got.Through = !got.Small && r <= 0.5f * lift;
            }
            return found;
        }

        // ---- the sheet of a body's water by its wall ----------------------------------------------

        /// <summary>
        /// Where a point of a zone's water sheet by a dam's wall goes: 1 onto the wall's face (a
        /// point of the pond's side within a step of it each way), 2 onto the edge of the water
        /// below (a point below the wall within a step of it, or a band's), 3 onto the face with the
        /// band by it, 0 nowhere.
        /// </summary>
        private static int BodyStep(Dam d, float px, float pz, float step, Func<float, float, bool> inBand, out float fx, out float fz)
        {
            bool below = Fine(d, px, pz, out int cell) && d.Below[cell];
            if (below && EdgeBelow(d, px, pz, step, out fx, out fz)) return 2;
            fx = px;
            fz = pz;
            bool face = !below && NearestBack(d, px, pz, step * Mathf.Sqrt(2f), out fx, out fz);
            bool band = false;
            for (int k = 0; k < 4 && !band; k++)
            {
                float sx = px + (k == 0 ? step : k == 1 ? -step : 0f), sz = pz + (k == 2 ? step : k == 3 ? -step : 0f);
                band = inBand(sx, sz) != inBand(px, pz);
            }
            if (face) return band ? 3 : 1;
            if (!band) { fx = px; fz = pz; return 0; }
            fx = px;
            fz = pz;
            return 2;
        }

        /// <summary>The edge of the water below by the wall nearest (x, z) within `reach`: a wall
        /// cell beside a cell below it, half a cell toward those cells; false when none is.</summary>
        private static bool EdgeBelow(Dam d, float x, float z, float reach, out float fx, out float fz)
        {
            bool Under(int col, int row) => col >= 0 && row >= 0 && col < d.BW && row < d.BH && !d.Wall[row * d.BW + col] && d.Below[row * d.BW + col];
            fx = fz = 0f;
            float best = reach * reach;
            int bc = -1, br = -1;
            for (int row = Math.Max(0, (int)Math.Floor((z - reach - d.BZ0) / CellSize)); row <= Math.Min(d.BH - 1, (int)Math.Floor((z + reach - d.BZ0) / CellSize)); row++)
                for (int col = Math.Max(0, (int)Math.Floor((x - reach - d.BX0) / CellSize)); col <= Math.Min(d.BW - 1, (int)Math.Floor((x + reach - d.BX0) / CellSize)); col++)
                    if (d.Wall[row * d.BW + col] && (Under(col - 1, row) || Under(col + 1, row) || Under(col, row - 1) || Under(col, row + 1)))
                    {
                        float cx = d.BX0 + (col + 0.5f) * CellSize, cz = d.BZ0 + (row + 0.5f) * CellSize;
                        float q = (cx - x) * (cx - x) + (cz - z) * (cz - z);
                        if (q < best) { best = q; fx = cx; fz = cz; bc = col; br = row; }
                    }
            if (bc < 0) return false;
            float tx = 0f, tz = 0f;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                    if ((dr != 0 || dc != 0) && Under(bc + dc, br + dr)) { tx += dc; tz += dr; }
            float g = Mathf.Sqrt(tx * tx + tz * tz);
            if (g > 0f) { fx += tx / g * 0.5f * CellSize; fz += tz / g * 0.5f * CellSize; }
            return true;
        }

        /// <summary>The pond's surface points by the wall checked against the ground, with the
        /// river below as it stands (0), a ring drained below the wall (1) or the ring full (2);
        /// `full` snaps the points onto the wall first.</summary>
        private static string SheetPoints(Dam d, int steps, int ring, bool full, out int over, out int dips)
            => CheckPondSurface(ring, full, out over, out dips, d, steps,
                (x, z) => ring > 0 && Math.Abs(x - d.X) < 10f && z > d.Z + 0.5f && z < d.Z + 10f);

        /// <summary>Moves the water mesh's points by a dam's wall onto its face, so the water ends at
        /// the wall; whether any moved.</summary>
        private static bool Snap(Vector3[] points, Vector3[] plane, float[] wx, float[] wz, Matrix4x4 toLocal)
        {
            float step = Cofferdams.Spacing(plane, wx, wz);
            if (!(step > 0f)) return false;
            bool moved = false;
            for (int i = 0; i < points.Length && i < wx.Length; i++)
                foreach (Dam d in live)
                {
                    if (d.Wall == null || wx[i] < d.BX0 - step || wx[i] > d.BMaxX + step || wz[i] < d.BZ0 - step || wz[i] > d.BMaxZ + step) continue;
                    if (!NearestBack(d, wx[i], wz[i], step, out float fx, out float fz)) continue;
                    Vector3 local = toLocal.MultiplyPoint3x4(new Vector3(fx, plane[i].y, fz));
                    points[i] = new Vector3(local.x, points[i].y, local.z);
                    moved = true;
                    break;
                }
            return moved;
        }

        /// <summary>The draw toward a 3 m gap passing q with the pool `depth` deep, r metres off it.</summary>
        private static double GapDraw(double r, double q, double depth) => SealSqueeze(r, double.PositiveInfinity, q, depth);
    }
}
