using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo
{
    internal static partial class Dams
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> SpillRamp;
        private static volatile bool ramp;

        internal const float CellSize = 0.5f;
        internal const float Told = 150f;
        internal const float BrimReach = 3f;
        internal const float SpillReach = 4f;
        internal const float MinDrift = 0.05f;
        internal const float MostDrift = 0.25f;
        internal const float RiverDepth = 1f;
        internal const float FeltDepth = 1f;
        internal const int MaxDams = 16;
        private const long MostSteps = 4800;
        internal const int MaxGates = 8;
        internal const float GateMinutes = 5f;

        private static bool moving;

        private const long SampleSteps = 8;
        internal const float NaturalBudget = 1f;
        private static int naturalTick;
        private static int naturalsDone;
        private static long naturalBegan;
        private static float naturalsSwept;
        internal const float FastFor = 10f;
        internal const float DragReach = 1.5f;
        internal const float MinPass = 1f;
        internal const float PassReach = 1f;
        internal const float PassSpeed = 1f;

        private const float IntoWall = 0.3f;
        internal const int AlongRound = 4;
        internal const float AlongSlack = 0.5f;
        private const float SpotApart = 2f;

        internal static float Cap { get { return WaterCeiling.Over; } }

        internal static WaterKey GateKey(long seed, long owner, uint piece)
        {
            return WaterKey.Of("WK", new long[] {5, seed, owner, piece});
        }

        internal static void Shut(Gate g, double at)
        {
            // Closes at once: no ramp, opening and start both zero from `at`.
            g.Control.At = at;
            g.Control.From = g.Control.Opening = 0f;
            g.Control.Ramp = 0;
        }

        // Where its dam holds one, the dam's live Controls and each gate's flowrate row, for the water's
        // ODE; the same rows GateNow reads
        internal static void Rig(Dam d)
        {
            int n = d.Gates.Length;
            // Gates are rigged all or none: one missing or mis-sized flowrate row leaves the pool
            // on the plain clock.
            if(d.Pool == null || n == 0 || d.Gates.Any(g => g.Flow == null || g.Flow.Length != d.Pool.Curve.V.Length))
            {
                d.GateControls = new Control[0];
                d.GateFlows = new float[0][];
                return;
            }
            d.GateControls = d.Gates.Select(g => g.Control).ToArray();
            d.GateFlows = d.Gates.Select(g => g.Flow).ToArray();
        }

        // What the pool holds after `steps` water steps from `first`, starting from `v`: the plain clock
        // without gates, the ODE with them
        internal static float Advance(Dam d, float v, long first, long steps)
        {
            Storage s = d.Pool;
            float q = s.Q + s.Fed;
            if(d.GateControls.Length != 0)
                return StorageClock.Advance(s.Curve, v, q, steps, s.T, first, d.GateControls, d.GateFlows);
            return StorageClock.Advance(s.Curve, v, q, steps);
        }

        // What comes in this step: the natural inflow (Storage.Q) plus the stream fed into it (Fed)
        internal static float InflowOf(Dam d) { return d.Pool.Q + d.Pool.Fed; }

        // The pool's own outflow at once: the sill plus every open gate off the flowrate column at the
        // pool's level
        internal static float OutNow(Dam d, float v, double t, bool reach = false)
        {
            StorageCurve c = d.Pool.Curve;
            float sill = reach ? Lerp(d.Reach, c, v) : c.OutOf(v);
            if(d.GateControls.Length == 0) return sill;
            // One row serves every gate, since they all read the same level.
            float row = c.RowOf(v);
            for(int g = 0; g < d.GateControls.Length; g++)
            {
                float o = d.GateControls[g].OpeningAt(t);
                if(o != 0f) sill += o * StorageCurve.At(d.GateFlows[g], row);
            }
            return sill;
        }

        // Gate `g`'s outflow alone at once: its opening times its curve's flowrate there
        internal static float GateNow(Dam d, int g, float v, double t)
        {
            if(d.GateControls.Length == 0 || g < 0 || g >= d.GateControls.Length) return 0f;
            StorageCurve c = d.Pool.Curve;
            return d.GateControls[g].OpeningAt(t)*StorageCurve.At(d.GateFlows[g], c.RowOf(v));
        }

        // The level the pool settles at: Storage.Steady without gates, or with them a bisection of the
        // inflow against the pool's own outflow
        internal static float Steady(Dam d)
        {
            StorageCurve c = d.Pool.Curve;
            float r = InflowOf(d);
            if(d.GateControls.Length == 0) return Storage.Steady(c, r);
            // The search spans the empty pool up to the curve's last volume.
            float lo = 0f, hi = c.V[c.V.Length - 1];
            // Openings are read at +infinity, the latest time there is. If even the top volume
            // can't pass the inflow, the pool stands at the top.
            if(OutNow(d, hi, double.PositiveInfinity) < r) return hi;
            if(OutNow(d, lo, double.PositiveInfinity) >= r) return 0f;
            // Forty halvings shrink the bracket by 2^40, beyond float precision. This assumes the
            // outflow rises with volume.
            for(int i = 0; i < 40; i++)
            {
                float mid = 0.5f*(lo + hi);
                if(OutNow(d, mid, double.PositiveInfinity) < r) lo = mid; else hi = mid;
            }
            return 0.5f*(lo + hi);
        }

        // Whether any gate stands open at `t`
        internal static bool Passing(Dam d, double t)
        {
            foreach(Control c in d.GateControls) if(c.OpeningAt(t) > 0f) return true;
            return false;
        }

        internal static bool ServerShares { get; private set; }

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Dams", "Enabled", true,
                "Built pieces (with any ground raised beside them) standing across a river from bank " +
                "to bank, 10 cm or more over its ordinary level, dam it: the water backs up behind them " + 
                "over the ground joined to it, at the river's own flow (an hour's filling takes an " + 
                "in-game hour), until it spills over the dam's lowest part or finds a way round it; below, " +
                "the river carries only what comes over, and runs lower while the pool fills. Break a wall "
                + "and the pool drains through the gap, its water running down the river as a surge; a door in "
                + "the wall is a sluice gate (open it and the pool falls through it, over five in-game minutes; a " +
                "bottom door is a low outlet, a top door a weir). The server decides and every player's game " +
                "follows it. On a dedicated server it needs [Currents] RiverLevels on (the rivers' points "
                + "come with their levels). New in 0.1.3: on by default.");
            SpillRamp = config.Bind("Dams", "SpillRamp", false,
                "Draw a spilling pool's level over its dam's crest and down a 2-4 m ramp below it " +
                "(and through a breach's gap), instead of a step in the wall. On Valheim's 2 m sea " +
                "sheet the ramp can hang past the wall over lower ground; off: the step, as before. " +
                "Only how the water looks; the server's setting is sent to every player.");
            // A volatile copy, read by Lift on every point without touching the config entry.
            ramp = SpillRamp.Value;
            SpillRamp.SettingChanged += delegate
            {
                ramp = SpillRamp.Value;
                // Redraws from the drawn level, or from Natural + Cap where nothing was drawn yet.
                foreach(Dam d in live) if(d.Holds) Dirty(d, float.IsNaN(d.Drawn) ? d.Natural + Cap : d.Drawn);
            };
            // One provider, registered under both of its roles
            WaterNet.Register((IWaterProvider)provider);
            WaterNet.Register((IWaterRecords)provider);
        }

        // ---- the harness's questions ------------------------------------------------------------------

        internal static bool Any { get { return live.Length != 0 && !crest; } }
        internal static Dam[] Live { get { return live; } }
        internal static List<Dam> Records { get { return records; } }

        // What the pool holds at `now`: walked step by step up to the current step (at most MostSteps a
        // call), then eased from the last walked value towards the next one
        internal static float Stored(Dam d, double now)
        {
            Storage pool = d.Pool;
            long step = Math.Max(0, StorageClock.StepOf(pool.T, now));
            if(d.Done < 0) Begin(d);
            // A rewind: the walk never runs back, the pool stays at the last step walked
            else if(step < d.Done) step = d.Done;
            // At most MostSteps (4800 steps, 1200 s of water time) are walked in one call, so a
            // long absence is caught up over several calls.
            if(d.Done < step) StepTo(d, d.Done + Math.Min(step - d.Done, MostSteps));
            // Still behind after this call's share: the last walked value is returned unchanged,
            // without easing.
            if(d.Done < step) return d.VDone;
            // Seconds past the step's start over the 0.25 s step: with T = 0 and now = 10.3, step
            // is 41 and frac 0.2, so the value sits a fifth of the way from VDone to VNext. The
            // clamp keeps a held-back step from easing backwards.
            double frac = (now - pool.T)/0.25 - step;
            return d.VDone + (float)Math.Max(0.0, Math.Min(1.0, frac))*(d.VNext - d.VDone);
        }

        // The whole-step form of Stored: the value at the step `time` falls in, walked from the start
        // where it lies before the walk
        internal static float StoredOnGrid(Dam d, double time)
        {
            Storage pool = d.Pool;
            long step = Math.Max(0, StorageClock.StepOf(pool.T, time));
            if(d.Done < 0) Begin(d);
            // A step before the walk is recomputed from the saved value at step 0 on each call,
            // and the walk itself is left where it is.
            if(step < d.Done) return Advance(d, pool.V, 0, step);
            if(step > d.Done) StepTo(d, step);
            return d.VDone;
        }

        // The walk starts at the pool's saved value
        private static void Begin(Dam d)
        {
            d.Done = 0;
            d.VDone = d.Pool.V;
            d.VNext = Advance(d, d.Pool.V, 0, 1);
            Sample(d);
        }

        // Walks the pool on to step `n`, stopping at every point of the sampling grid on the way
        private static void StepTo(Dam d, long n)
        {
            while(d.Done < n)
            {
                // Round onto the history's sampling grid
                long run = Math.Min(n, (d.Done/SampleSteps + 1)*SampleSteps);
                // VNext already holds step Done + 1, so only the steps after it are advanced. With
                // Done = 5 and run = 8, two steps go from step 6 to step 8.
                d.VDone = run - d.Done > 1 ? Advance(d, d.VNext, d.Done + 1, run - d.Done - 1) : d.VNext;
                d.Done = run;
                // VNext always stays one step ahead of VDone, for the easing in Stored and for
                // Sample.
                d.VNext = Advance(d, d.VDone, d.Done, 1);
                Sample(d);
            }
        }

        // A sampling grid point's outflow over the natural inflow, added to the history when it is the
        // one the history waits for
        private static void Sample(Dam d)
        {
            FlowHistory h = d.History;
            // A sample is added only on a grid point, only if the history still belongs to this
            // pool's start time T, and only if it is the sample the history expects next. A walk
            // that passes the same point again adds nothing twice.
            if(d.Done % SampleSteps != 0 || h.T != d.Pool.T || h.Taken != d.Done / SampleSteps) return;
            // The outflow is read at step Done + 1's time, off the reach column. The natural
            // inflow is taken out, so the history holds only what the dam adds or holds back.
            h.Add(OutNow(d, d.VNext, d.Pool.T + (d.Done + 1)*0.25, true) - d.Pool.Q);
        }

        // ---- the level itself ------------------------------------------------------------------------

        // The footprint's fine cell under a point, CellSize on a side
        private static bool Fine(Dam d, float x, float z, out int cell)
        {
            cell = -1;
            if(d.Wall == null || x < d.BX0 || z < d.BZ0 || x >= d.BMaxX || z >= d.BMaxZ) return false;
            // Row-major cells: with BX0 = 10 and x = 11.2, ix is 2.
            int ix = (int)((x - d.BX0)/CellSize);
            int iz = (int)((z - d.BZ0)/CellSize);
            // Truncation at the far edge can land on BW or BH; those points are outside.
            if(ix >= d.BW || iz >= d.BH) return false;
            cell = iz*d.BW + ix;
            return true;
        }

        internal static bool WallAt(Dam d, float x, float z)
        {
            int cell;
            return Fine(d, x, z, out cell) && d.Wall[cell];
        }

        // Whether the pool's water stands at a point: never on the wall or below it
        private static bool InPool(Dam d, float x, float z)
        {
            float level = d.Level;
            // !(>) also turns away a NaN level. The level must clear the lower of Natural and
            // Floor by a millimetre.
            if(float.IsNaN(level) || d.Pool == null || !(level > Math.Min(d.Natural, d.Floor) + 0.001f))
                return false;
            int cell;
            if(Fine(d, x, z, out cell))
            {
                // Wall and below-wall cells are never water, even where Covers would say so.
                if(d.Wall[cell] || d.Below[cell]) return false;
            }
            return d.Pool.Covers(x, z, level);
        }

        // The water surface drawn above Valheim's, as HeightmapLift does the terrain's
        private static float Up(float x, float z)
        {
            float best = 0f;
            foreach(Dam d in live) best = Math.Max(best, Lift(d, x, z));
            // No water is drawn where a cofferdam seals it off
            if(best <= 0f || Cofferdams.SealedAt(x, z)) return 0f;
            return best*RiverLevels.BuiltShown;
        }

        internal static bool LoadedTest(out string said)
        {
            float share = float.NaN;
            float low = float.PositiveInfinity;
            float start = RiverLevels.BuiltShare(true, false, share);
            for(int tick = 0; tick < 106; tick++)
            {
                share = RiverLevels.BuiltEase(share, false, 0.5f);
                low = Math.Min(low, RiverLevels.BuiltShare(true, false, share));
            }
            float mid = share;
            float frozen = share;
            for(int tick = 0; tick < 42; tick++)
            {
                frozen = RiverLevels.BuiltEase(frozen, true, 0.5f);
                if(tick == 19) mid = frozen;
            }
            float live = frozen;
            for(int tick = 0; tick < 42; tick++) live = RiverLevels.BuiltEase(live, false, 0.5f);
            float loading = RiverLevels.BuiltShare(true, true, RiverLevels.BuiltEase(float.NaN, true, 0.5f));
            float levelsOff = RiverLevels.BuiltShare(false, false, float.NaN);
            float levelsFrozen = RiverLevels.BuiltShare(false, true, 1f);
            said = $"a pool {(8.85f).ToString("0.00", inv)} m over the river: drawn " +
                $"+{(start*8.85f).ToString("0.00", inv)} the moment a game has joined, at least " +
                $"+{(low*8.85f).ToString("0.00", inv)} while its rivers come in and fade in (53 s), a body " +
                $"{(start >= 1f && low >= 1f ? "from the start" : "NOT till they're whole")}; " +
                $"in a freeze +{(RiverLevels.BuiltShare(true, true, mid)*8.85f).ToString("0.00", inv)} after 10 s, " +
                $"+{(RiverLevels.BuiltShare(true, true, frozen)*8.85f).ToString("0.00", inv)} after 21 s, " +
                $"+{(RiverLevels.BuiltShare(true, false, live)*8.85f).ToString("0.00", inv)} after its thaw; " +
                $"loading in a freeze +{(loading*8.85f).ToString("0.00", inv)}; " +
                $"the levels off +{(levelsOff*8.85f).ToString("0.00", inv)}, frozen +{(levelsFrozen*8.85f).ToString("0.00", inv)}";
            return start == 1f && low == 1f && Math.Abs(mid - 0.5f) < 0.0001f && frozen == 0f &&
                live == 1f && loading == 0f && levelsOff == 1f && levelsFrozen == 0f;
        }

        internal static float Lift(Dam d, float x, float z) { return Lift(d, x, z, ramp); }

        // Inside the pool it's the pool's surface that rides; out past it the brim (Brim) or, when
        // asked, where it spills over the wall or through a breach (Spill) - only where the sheet
        // carries the dam's water at all
        internal static float Lift(Dam d, float x, float z, bool spill)
        {
            if(d.Pool == null || x < d.Pool.X0 || z < d.Pool.Z0 || x >= d.Pool.MaxX || z >= d.Pool.MaxZ)
                return 0f;
            if(!BuiltSurfaces.SheetCarries(d.Key, x, z)) return 0f;
            float s = InPool(d, x, z) || Brim(d, x, z) ? 1f : spill ? Spill(d, x, z) : 0f;
            if(s <= 0f) return 0f;
            float nat = NodeAt(d.Natural33, x, z);
            // The lift is the level over the natural river surface here. Where no natural node is
            // held, nothing is drawn.
            if(!float.IsNaN(nat)) return (d.Level - nat)*s;
            return 0f;
        }

        private static float NodeAt(Dictionary<long, float[]> zones, float x, float z)
        {
            int ix = ZoneOf(x), iz = ZoneOf(z);
            float[] nodes;
            if(zones == null || !zones.TryGetValue(CurrentField.Key(ix, iz), out nodes))
                return float.NaN;
            // A zone spans 64 m centred on ix*64, with 33×33 nodes 2 m apart. For x = 70: zone 1,
            // x0 = 32, fx = 19, col 19, tx = 0.
            float x0 = ix*64f - 32f;
            float z0 = iz*64f - 32f;
            float fx = Mathf.Clamp((x - x0)/2f, 0f, 32f);
            float fz = Mathf.Clamp((z - z0)/2f, 0f, 32f);
            // Col and row stay at most 31 so that i + 1 and i + s + 1 stay inside the grid; at fx
            // = 32, tx = 1 lands on the last node.
            int col = Math.Min((int)fx, 31);
            int row = Math.Min((int)fz, 31);
            float tx = fx - col, tz = fz - row;
            int i = row*33 + col;
            int s = 33;
            return Mathf.Lerp(Mathf.Lerp(nodes[i], nodes[i + 1], tx), Mathf.Lerp(nodes[i + s], nodes[i + s + 1], tx), tz);
        }

        // Water climbing out past the pool's cells by up to BrimReach at the water's level, where the
        // ground there stands no higher than the pool's level and nothing of the dam is in the way
        private static bool Brim(Dam d, float x, float z)
        {
            Storage pool = d.Pool;
            byte[] near = d.NearE;
            float level = d.Level;
            if(near == null || float.IsNaN(level) || !(level > Math.Min(d.Natural, d.Floor) + 0.001f))
                return false;
            // The pool's cells are 4 m on a side; 255 marks an unread cell.
            int ix = (int)((x - pool.X0)/4f);
            int iz = (int)((z - pool.Z0)/4f);
            if(ix < 0 || iz < 0 || ix >= pool.W || iz >= pool.H) return false;
            if(near[iz*pool.W + ix] == 255 ||
                !(pool.Curve.H0 + near[iz*pool.W + ix]*pool.Curve.Dh < level)) return false;
            // Nothing on the wall or below it, nor right beside the dam's footprint
            if(d.Wall != null)
            {
                int bix;
                if(Fine(d, x, z, out bix))
                {
                    if(d.Wall[bix] || d.Below[bix]) return false;
                }
                else if(x > d.BX0 - 4f && x < d.BMaxX + 4f && z > d.BZ0 - 4f && z < d.BMaxZ + 4f)
                    return false;
            }
            bool reach = false;
            for(int dz = Math.Max(0, iz - 1); dz <= Math.Min(pool.H - 1, iz + 1) && !reach; dz++)
                for(int dx = Math.Max(0, ix - 1); dx <= Math.Min(pool.W - 1, ix + 1) && !reach; dx++)
                {
                    byte c = pool.E[dz*pool.W + dx];
                    // A neighbour under the water, and an unread one (255) not at all
                    if(c != 255 && pool.Curve.H0 + c*pool.Curve.Dh < level)
                    {
                        // Distance to the nearest point of that neighbour's cell
                        float dxa = Math.Max(0f, Math.Max(pool.X0 + dx*4f - x,
                            x - (pool.X0 + (dx + 1)*4f)));
                        float dza = Math.Max(0f, Math.Max(pool.Z0 + dz*4f - z,
                            z - (pool.Z0 + (dz + 1)*4f)));
                        // The water reaches here if the nearest edge of a submerged neighbour is
                        // within BrimReach (3 m).
                        reach = dxa*dxa + dza*dza <= BrimReach*BrimReach;
                    }
                }
            if(!reach) return false;
            return NodeAt(d.Ground33, x, z) >= level;
        }

        // Over a wall, or under a gap, where the level stands over the cell's pass: full near the lip,
        // fading out to a reach of SpillReach at one metre over it and half that at less
        private static float Spill(Dam d, float x, float z)
        {
            float[] pass = d.SpillPass;
            float[] from = d.SpillFrom;
            float level = d.Level;
            int cell;
            if(pass == null || from == null || float.IsNaN(level) || !Fine(d, x, z, out cell) ||
                (!d.Wall[cell] && !d.Below[cell])) return 0f;
            float over = level - pass[cell];
            // Needs 2 cm over the pass; a NaN pass fails too.
            if(!(over > 0.02f)) return 0f;
            // The reach is SpillReach times the height over the pass, held between 2 and 4 m: 0.25
            // m over gives 2 m, 0.5 m gives 2 m, 1 m or more gives 4 m.
            float reach = Mathf.Clamp(SpillReach*over, SpillReach*0.5f, SpillReach);
            // From is the distance from the lip: 1 at the lip, smoothly down to 0 at the reach.
            return from[cell] >= reach ? 0f : 1f - Mathf.SmoothStep(0f, 1f, from[cell]/reach);
        }

        // The natural nodes of each zone the pool reaches down into, swapped in whole when any of
        // them changed
        private static void Naturals(Dam d, float h, float realNow)
        {
            Dictionary<long, float[]> old = d.Natural33;
            int kept = 0;
            bool changed = old == null;
            if(d.ZoneLow != null)
                foreach(KeyValuePair<long, float> zone in d.ZoneLow)
                    if(!(zone.Value >= h + MinDrift))
                    {
                        kept++;
                        float[] fresh = NaturalOf(zone.Key, realNow);
                        float[] was;
                        // NaturalOf keeps the same array while the nodes move less than 2 mm, so a
                        // different reference means the nodes really changed.
                        if(old == null || !old.TryGetValue(zone.Key, out was) || was != fresh)
                        { changed = true; bend.Add(zone.Key); }
                    }
            // The set is rebuilt also when zones dropped out of reach, even if every kept zone is
            // unchanged.
            if(!changed && old.Count == kept) return;
            Dictionary<long, float[]> fresh2 = new Dictionary<long, float[]>();
            if(d.ZoneLow != null)
                foreach(KeyValuePair<long, float> zone in d.ZoneLow)
                    if(zone.Value < h + MinDrift) fresh2[zone.Key] = naturals[zone.Key].Nodes;
            d.Natural33 = fresh2;
        }

        // A zone's natural nodes, read again from the sheet when the river levels moved or, with tides,
        // a second has passed - within the tick's time budget unless the levels' version changed
        private static float[] NaturalOf(long zone, float realNow)
        {
            NaturalZone entry;
            if(naturals.TryGetValue(zone, out entry))
            {
                entry.Used = realNow;
                // Read once a tick at most, however many dams lean on it
                if(entry.Tick == naturalTick) return entry.Nodes;
                bool versioned = entry.Version != RiverLevels.Version;
                bool flows = TideLevels.Range.Value > 0f || TideLevels.Surge.Value > 0f;
                // The held nodes are kept when the levels' version is unchanged and either nothing
                // has moved with tides off, or the last read is under a second old.
                if(!versioned && (entry.Stamp == RiverLevels.Stamp && !flows || realNow - entry.At < 1f))
                    return entry.Nodes;
                // After the first read this tick, more reads wait for a later tick once the
                // elapsed Stopwatch time passes the budget. A version change is read regardless.
                if(!versioned && naturalsDone > 0 &&
                    Stopwatch.GetTimestamp() - naturalBegan >= (long)(naturalBudget/Perf.MsPerTick))
                    return entry.Nodes;
            }
            else
                naturals[zone] = entry = new NaturalZone { Used = realNow };
            if(naturalsDone++ == 0) naturalBegan = Stopwatch.GetTimestamp();
            // The zone key holds x in its high 32 bits and z in its low 32.
            int tx = (int)(zone >> 32), tz = (int)(uint)zone;
            for(int row = 0; row < 33; row++)
                for(int col = 0; col < 33; col++)
                    naturalScratch[row*33 + col] = WaterNet.Natural(new Vector3(
                        tx*64f - 32f + col*2f, 0f,
                        tz*64f - 32f + row*2f));
            bool different = entry.Nodes == null;
            for(int n = 0; n < naturalScratch.Length && !different; n++)
                different = !(Math.Abs(naturalScratch[n] - entry.Nodes[n]) < 0.002f);
            // Copied because the scratch buffer is reused for every zone.
            if(different) entry.Nodes = (float[])naturalScratch.Clone();
            entry.At = realNow;
            entry.Stamp = RiverLevels.Stamp;
            entry.Version = RiverLevels.Version;
            entry.Tick = naturalTick;
            return entry.Nodes;
        }

        // The ground under each natural zone the pool leans on, read off the zone's heightmap - at most
        // four zones a tick, and again once a reading is 30 s old
        private static void Grounds(Dam d, float realNow)
        {
            Dictionary<long, float[]> nat = d.Natural33;
            Dictionary<long, float[]> old = d.Ground33;
            Dictionary<long, float[]> ground = null;
            if(nat == null || d.NearE == null) return;
            int retaken = 0;
            foreach(long zone in nat.Keys)
            {
                float at;
                if(old != null && old.ContainsKey(zone) && d.GroundRead.TryGetValue(zone, out at) &&
                    realNow - at < 30f) continue;
                // At most four zones are re-read a tick; the rest wait for later ticks.
                if(retaken >= 4) break;
                int ix = (int)(zone >> 32), iz = (int)(uint)zone;
                Heightmap map = Heightmap.FindHeightmap(new Vector3(ix*64f, 0f, iz*64f));
                // A zone with no loaded heightmap is skipped and doesn't count against the four.
                if(map == null) continue;
                float[] ring = new float[33*33];
                for(int row = 0; row < 33; row++)
                    for(int col = 0; col < 33; col++)
                    {
                        Vector3 at2 = new Vector3(ix*64f - 32f + col*2f, 0f, iz*64f - 32f + row*2f);
                        float g;
                        // The zone's own map first, then the global lookup; NaN where neither has
                        // a height.
                        ring[row*33 + col] = map.GetWorldHeight(at2, out g) ||
                            Heightmap.GetHeight(at2, out g) ? g : float.NaN;
                    }
                // A copy is filled and swapped in whole, so Ground33 never changes while being
                // read.
                if(ground == null) ground = old != null ? new Dictionary<long, float[]>(old) :
                    new Dictionary<long, float[]>();
                ground[zone] = ring;
                d.GroundRead[zone] = realNow;
                bend.Add(zone);
                retaken++;
            }
            if(ground != null) d.Ground33 = ground;
        }

        // ---- querying the water ----------------------------------------------------------------------

        // The level a pool stands a point at right this tick
        internal static float LevelAt(float x, float z)
        {
            float best = float.NaN;
            // !(<=) lets the first level replace the NaN start.
            foreach(Dam d in live) if(InPool(d, x, z) && !(d.Level <= best)) best = d.Level;
            return best;
        }

        // The pool standing highest at a point
        private static Dam PoolOf(float x, float z)
        {
            Dam winner = null;
            float best = float.NegativeInfinity;
            foreach(Dam d in live) if(InPool(d, x, z) && d.Level > best) { best = d.Level; winner = d; }
            return winner;
        }

        // Moves every holding pool to its level now, re-reads what it leans on and marks what has to be
        // redrawn
        private static void Tick(double now)
        {
            if(live.Length == 0) { moving = false; return; }

            bool any = false;
            object wasFor = CurrentField.Token;
            float real = Time.realtimeSinceStartup;
            naturalTick++;
            naturalsDone = 0;
            // The budget grows with the real time since the last tick, from 1x to 5x: a 0.3 s gap
            // gives 3 × NaturalBudget.
            naturalBudget = NaturalBudget*Mathf.Clamp((real - lastTick)/0.1f, 1f, 5f);
            lastTick = real;
            // Every FastFor seconds, cache entries unused for 30 s are dropped.
            if(real - naturalsSwept > FastFor)
            {
                naturalsSwept = real;
                foreach(long zone in naturals.Where(z => real - z.Value.Used > 30f).Select(z => z.Key).ToList())
                    naturals.Remove(zone);
            }
            foreach(Dam d in live)
            {
                // The river's points are cut again whenever the current field changed
                if(wasFor != null && d.PointsFor != wasFor)
                {
                    d.PointsFor = wasFor;
                    CurrentField.CutPoints(d.Anchor, d.X, d.Z, out d.Above, out d.BelowPoint, out d.Along);
                }
                if(!d.Holds)
                {
                    // A NaN level keeps InPool, Brim, Spill and the jets off for this dam.
                    d.Level = float.NaN;
                    d.Outlets = null;
                    continue;
                }
                float v = Stored(d, now);
                float h = d.Pool.Curve.LevelOf(v);
                Naturals(d, h, real);
                Grounds(d, real);
                d.Level = h;
                d.Ticked = h;
                // Redraw below the higher of the new and the old level
                if(!(Math.Abs(h - d.Drawn) < 0.002f))
                {
                    // The higher level is used so that the zones a falling pool leaves are redrawn
                    // too.
                    Dirty(d, float.IsNaN(d.Drawn) ? h : Math.Max(h, d.Drawn));
                    d.Drawn = h;
                    Pour(d, h);
                    any = true;
                }
                // Kept counted as moving while Hurry's window lasts, even with the level still.
                if(real < d.FastUntil) any = true;
                if(d.Gates.Length != 0) GateJets(d, h, now);
                // With gates the openings move with time, so the outlets are recomputed every
                // tick.
                if(h != d.OutletsAt || d.Gates.Length != 0)
                    Outlets(d, v, now);
                Spill(d, h);
            }
            moving = any;
        }

        // Keeps the level drawn as moving for FastFor seconds
        internal static void Hurry(Dam d)
        {
            d.FastUntil = Time.realtimeSinceStartup + FastFor;
            TideLevels.Refresh();
        }

        private static readonly System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

        // Tells when the pool starts spilling over its crest, with a little slack either way
        internal static void Spill(Dam d, float h)
        {
            // Hysteresis: with CrestLow at 10.00, spilling starts over 10.015 and stops at 10.005
            // or under, so a level hovering at the crest doesn't flip each tick.
            bool now = d.Spilling ? h > d.CrestLow + 0.005f : h > d.CrestLow + 0.015f;
            if(now == d.Spilling) return;
            d.Spilling = now;
            if(now)
                Tell(d, false, Leak(d, "spills") is string leak && Spots(d)[0].Kind != Over.Round ?
                     $"its pool reaches its crest and {leak}" :
                     $"its pool reaches its crest ({d.CrestLow.ToString("0.00", inv)}) and spills over it");
        }

        // Marks for redrawing every zone the pool reaches below `h`, and the zones around the dam's
        // footprint
        private static void Dirty(Dam d, float h)
        {
            if(d.ZoneLow != null)
                foreach(KeyValuePair<long, float> zone in d.ZoneLow)
                    if(zone.Value < h + 0.01f) bend.Add(zone.Key);
            // The 4 m margin matches the ring Brim keeps clear around the footprint.
            if(d.Wall != null)
                for(int zx = ZoneOf(d.BX0 - 4f); zx <= ZoneOf(d.BMaxX + 4f); zx++)
                    for(int zz = ZoneOf(d.BZ0 - 4f); zz <= ZoneOf(d.BMaxZ + 4f); zz++)
                        bend.Add(CurrentField.Key(zx, zz));
        }

        // A 64-metre zone's own index
        private static int ZoneOf(float v) { return (int)Math.Floor((v + 32f)/64f); }

        // The jets out of a broken dam at level `h`: the breach's gap over its sill and the hole under
        // its soffit
        private static void Pour(Dam d, float h)
        {
            d.JetWidth = d.JetHead = 0f;
            if(!d.Whole && d.Gap > 0f)
            {
                // The head stands over the higher of the sill and the tail water.
                float head = h - Math.Max(d.Sill, d.Tail);
                if(head > 0f)
                {
                    d.JetX = d.GapX;
                    d.JetZ = d.GapZ;
                    d.JetWidth = d.Gap;
                    d.JetHead = head;
                }
            }
            d.HoleJet = !d.Whole && d.HoleWidth > 0f ? JetSpeed(h, d.Tail, d.HoleSill, d.HoleSoffit) : 0f;
        }

        private static Vector2 Jet(float x, float z)
        {
            Vector2 flow = Vector2.zero;
            foreach(Dam d in live)
            {
                if(!d.Holds) continue;
                // Each gate's own jet
                if(d.GateJets != null)
                    foreach((float x_, float z_, float width, float head_) in d.GateJets)
                        flow += Sheet(d, x, z, x_, z_, width, head_);
                // The breach's gap (Pour)
                if(d.JetHead > 0.02f && d.JetWidth > 0f)
                    flow += Sheet(d, x, z, d.JetX, d.JetZ, d.JetWidth,
                        GapJet(d.JetHead, Math.Max(0f, d.Level - d.Tail)));
                // The fall through a breached wall's hole
                if(d.HoleJet > 0f)
                    flow += Sheet(d, x, z, d.HoleX, d.HoleZ, d.HoleWidth, d.HoleJet);
                flow += Spilled(d, x, z);
                Boiled(d, x, z, ref flow);
            }
            return flow;
        }

        // The speed of the water through a gap under `head`, more the farther it falls below
        private static float GapJet(float head, float fall)
        {
            // The fall factor runs from 1 to 1.5 as the fall goes from 0 to FastFor: head 1 and
            // fall 5 give about 2.56 × 1.25 ≈ 3.2.
            return Mathf.Sqrt(6.5400004f*head)*(1f + 0.5f*Mathf.Clamp01(fall/FastFor));
        }

        internal static float JetSpeed(float h, float tail, float sill, float soffit) { return DamBody.JetSpeed(h, tail, sill, soffit); }
    }
}
