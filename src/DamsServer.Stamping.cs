using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
using static System.FormattableString;

namespace Dalvavo
{
    internal static partial class DamsServer
    {
        // The server's dams, one site each, with what they were stamped from.
        static readonly List<Site> sites = new List<Site>();
        // The world file's lines, kept as read until the records they hold are offered back.
        static readonly List<string> fileDams = new List<string>(), fileCoffers = new List<string>(), fileOthers = new List<string>();
        static double fileSaved = double.NaN;
        static int nextId = 1;
        // What the looks said at each spot, newest last, for the dam report.
        static readonly List<(float, float, string)> looked = new List<(float, float, string)>();
        // The last thing said about each 8 m cell, with the look it was said at.
        static readonly Dictionary<long, (string, int)> said = new Dictionary<long, (string, int)>();
        // Whether a prefab is a built piece, by its hash.
        static readonly Dictionary<int, bool> pieces = new Dictionary<int, bool>();
        // A new cut's key: how many looks in a row saw it, the last look, and whether the spot was watched.
        static readonly Dictionary<WaterKey, (int, int, bool)> pending = new Dictionary<WaterKey, (int, int, bool)>();
        // The invariant checks' failure lines, newest last.
        static readonly List<string> reconciled = new List<string>();
        // ZDOs the server made, with their id and when: looked at once they have settled.
        static readonly Queue<(ZDO, ZDOID, float)> made = new Queue<(ZDO, ZDOID, float)>();
        // The zones a judged pool depends on, from every site: a piece there wakes its site.
        static readonly HashSet<long> watched = new HashSet<long>();
        // With the water mod that draws the sea loaded, no dams are looked for.
        static readonly bool crest = Chainloader.PluginInfos.ContainsKey("com.norger.valheim.water");

        /// <summary>The farthest a flood looks round its dam: a box of 4 km.</summary>
        const float MostReach = 2048f;

        /// <summary>
        /// Whether the dams are at rest: no flood being worked out, no survey wanted, no stamp to
        /// come (a site to be stamped again that a line can still cut: not one its river goes
        /// round), and no new cut waiting for its second look.
        /// </summary>
        internal static bool Settled => sites.All(s => !s.Busy && !s.Again && (!s.Reshape || s.Round)) && made.Count == 0;

        /// <summary>
        /// The dams' survey, every frame on the server: pieces the server made are looked at half
        /// a second after they settled, and the zones a flood waits for are read, a few a frame.
        /// </summary>
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            if (!Wanted || net == null || !net.IsServer())
            {
                made.Clear();
                return;
            }
            if (watchDirty)
            {
                watchDirty = false;
                watched.Clear();
                foreach (Site s in sites)
                    if (s.Watched != null)
                        foreach (long z in s.Watched.Keys)
                            if (s.Depends == null || s.Depends.Contains(z)) watched.Add(z);
            }
            float now = Time.realtimeSinceStartup;
            while (made.Count > 0 && now - made.Peek().Item3 >= 0.5f)
            {
                var (zdo, _, _) = made.Dequeue();
                if (zdo == null || ZNetScene.instance == null) continue;
                if (!IsPiece(zdo.GetPrefab())) continue;
                Vector3 at = zdo.GetPosition();
                long zone = CurrentField.Key(ZoneOf(at.x), ZoneOf(at.z));
                DamsSearch.Stale(zone);
                if (!watched.Contains(zone) && !Holds(at.x, at.z)) continue;
                PieceEvents++;
                foreach (Site s in sites)
                    if (s.Watched != null && s.Watched.ContainsKey(zone) || Within(Walled(s), at.x, at.z, RoundLook))
                        s.Again = true;
            }
            foreach (Site s in sites.ToList())
                if (s.Want != null && s.Flood == null && DamsSearch.Survey(s.Want))
                    Launch(s);
        }

        /// <summary>
        /// The dams' part of the server's look: floods worked out are taken, ponds joined to the
        /// pool below are held with it, pools follow their river, and rings fill from them. True
        /// when a record changed and clients must be told.
        /// </summary>
        internal static bool Update(double clock)
        {
            if (!Wanted)
            {
                if (sites.Count == 0) return false;
                Begin();
                foreach (Site s in sites) Dams.Records.Remove(s.Dam);
                sites.Clear();
                Dams.Changed(snapshot);
                return true;
            }
            Begin();
            bool changed = dirty;
            dirty = false;
            looks++;
            Fielded();
            CurrentField.Lines net = CurrentField.Lines.For(WorldGenerator.instance);
            foreach (Site s in sites.ToList())
            {
                // The walk down the river from the cut feeds the pools below.
                if (net != null && s.Below >= 0 && s.Below < net.Count) WalkOf(s, net);
                if (s.Lost)
                {
                    Drop(s, "read back from the world's file, but none of its wall stands where it was");
                    changed = true;
                    continue;
                }
                if (s.Flood != null && s.Flood.IsCompleted) changed |= Finish(s, clock);
                if (!sites.Contains(s)) { changed = true; continue; }
                if (s.Into != null) changed |= Join(s, clock);
                if (s.Again && !s.Busy && s.Spec != null)
                {
                    s.Again = false;
                    s.Rejudging = true;
                    Begin(s, s.Spec, s.Spec.Reach);
                }
                if (s.Dam.Holds)
                {
                    changed |= Restamp(s, clock);
                    if (s.SayFlooded && Dams.StoredOnGrid(s.Dam, clock) >= Dams.Steady(s.Dam) - TailMoved)
                    {
                        s.SayFlooded = false;
                        Flooded(s.Dam);
                    }
                }
            }
            changed |= Feed(clock);
            changed |= Coffered(clock);
            changed |= dirty;
            dirty = false;
            if (changed) Dams.Changed(snapshot);
            return changed;
        }

        // Each pool's feed from the dams above it: what leaves the pool above, later by the walk
        // between them, less what the way round takes past it.
        static bool Feed(double clock)
        {
            bool moved = false;
            foreach (Site s in sites)
            {
                if (!s.Dam.Holds || s.Into != null || s.Coffer >= 0 || Joining(s) || s.Above < 0) continue;
                float fed = 0f;
                foreach (Site o in sites)
                {
                    if (ReferenceEquals(o, s) || !o.Dam.Holds || o.WalkAt == null || !o.WalkAt.TryGetValue(s.Above, out int step)) continue;
                    float delay = o.Walk != null && step < o.Walk.Delay.Length ? o.Walk.Delay[step] : 0f;
                    fed += Arriving(o.Dam.History, clock, delay) - o.HeldBack;
                }
                s.FedAbove = fed;
                moved |= Refeed(s.Dam, clock, Intake(s, fed));
            }
            return moved;
        }

        /// <summary>Forgets every dam the server knew, as when the world changes.</summary>
        internal static void Reset()
        {
            foreach (Site s in sites) s.Flood = null;
            sites.Clear();
            pending.Clear();
            said.Clear();
            looked.Clear();
            made.Clear();
            reconciled.Clear();
            pieces.Clear();
            watched.Clear();
            nextId = 1;
            looks = 0;
            PieceEvents = 0;
            saidFull = false;
            dirty = watchDirty = false;
            valleyBuilt = null;
            snapshot = null;
            DamsSearch.Reset();
            Forget();
        }

        /// <summary>
        /// The <c>datumcheck</c> command: <c>x</c> <c>z</c> - the levels the water is judged by at
        /// (x, z): the ground, the river's ordinary level, the datum the looks stand on, and a
        /// dam's pool over it.
        /// </summary>
        internal static void LabDatum(string args)
        {
            var n = CultureInfo.InvariantCulture;
            var words = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || !float.TryParse(words[0], NumberStyles.Float, n, out float x) || !float.TryParse(words[1], NumberStyles.Float, n, out float z))
            {
                Status.Write("datumcheck x z: the levels the water at (x, z) is judged by: its ground, the river's ordinary level, the datum the server's looks stand on, and a dam's pool over it");
                return;
            }
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null)
            {
                Status.Write("datumcheck: not in a world");
                return;
            }
            float ocean = ZoneSystem.instance.m_waterLevel;
            float ground = wg.GetHeight(x, z);
            Cofferdams.DatumSource datum = Cofferdams.DatumNow();
            float rise = datum != null ? datum.Rise(x, z) : float.NaN;
            float pool = Dams.LevelAt(x, z);
            void Say(float river, RiverLevels.Plan plan)
            {
                float usual = plan != null ? ocean + RiverLevels.Usual(plan, x, z) : float.NaN;
                Status.Write(Invariant($"datumcheck ({x:0}, {z:0}): the ground {ground:0.00}; the river's level there {AsLevel(river)}, ordinarily {AsLevel(usual)}; ")
                    + (datum != null ? Invariant($"the looks' datum {AsLevel(ocean + Math.Max(0f, rise))} ({rise:+0.00;-0.00} over the sea)") : "no datum yet (the rivers' levels not worked out)")
                    + (float.IsNaN(pool) ? "; no dam's pool over it" : Invariant($"; a dam's pool at {pool:0.00} over it"))
                    + Invariant($"; {(float.IsNaN(river) || ground >= river ? "dry" : Invariant($"{river - ground:0.00} m of water"))}"));
            }
            if (datum != null) { Say(Cofferdams.RiverLevelAt(x, z, true), Cofferdams.Plan); return; }
            // Before any look (a server with nobody on it), the rivers' levels are worked out as damflood works them out.
            Channel[] rivers = RiverSources.Current();
            RiverLevels.State now = RiverLevels.StateAt(HydrologyClock.Now);
            Task.Run(() =>
            {
                RiverLevels.Plan plan = CurrentField.LevelPlan ?? CurrentField.LevelsFor(wg, rivers, ocean);
                Say(plan != null ? ocean + Cofferdams.RiseIn(plan, now, x, z) : float.NaN, plan);
            });
        }

        /// <summary>
        /// The server's own judgement of a kit dam before it is built: the pool a wall across the
        /// river at point `point` (`along` of the way to the next) with its crest at `crest`, on
        /// the line given, would hold back, worked out in the background.
        /// </summary>
        internal static Task<(Dams.Verdict Verdict, string Words)> Trial(int point, float along, float x, float z, float crest, (float, float, float, float) line)
        {
            CurrentField.Lines net = CurrentField.Lines.For(WorldGenerator.instance);
            if (net == null || ZoneSystem.instance == null)
                return Task.FromResult((Dams.Verdict.Failed, "the rivers' points aren't worked out here"));
            float natural = net.LevelAt(point, along);
            Spec spec = SpecFor(net, x, z, point, along, natural - 0.5f, FloodTop(ZoneSystem.instance.m_waterLevel, crest, float.NegativeInfinity), null);
            spec.Crest = crest;
            spec.Line = line;
            // Over the biggest box its pool may grow to, as the server's looks grow it.
            spec.Topology = DamsSearch.Snapshot(x, z, spec.Reach = MostReach, null);
            return Task.Run(() =>
            {
                Built built = Build(spec);
                if (built.Failed != null) return (Dams.Verdict.Failed, built.Failed);
                Dams.Verdict verdict = Judge(crest, natural, built.Flood);
                var dam = new Dams.Dam
                {
                    X = x, Z = z, River = net.River(point), Natural = natural, Floor = natural, Tail = natural,
                    RunLevel = new[] { crest }, RunWidth = new[] { Vector2.Distance(new Vector2(line.Item1, line.Item2), new Vector2(line.Item3, line.Item4)) },
                    RunX = new[] { x }, RunZ = new[] { z }, State = verdict, Searched = built.Reach,
                    WayRound = built.Flood.WayRound, WayRoundX = built.Flood.WayRoundX, WayRoundZ = built.Flood.WayRoundZ,
                    WayRoundWidth = built.Flood.WayRoundWidth, WayRoundKind = built.Flood.WayRoundKind, Detour = built.Detour,
                };
                return (verdict, Dams.Words(dam, 0d));
            });
        }

        /// <summary>
        /// Works out a site's pool from its spec: the search from 512 m round it, growing while
        /// the pool reaches the box's edge under its spill.
        /// </summary>
        private static Built Build(Spec spec)
        {
            try
            {
                // The survey's snapshot covers the spec's reach; a pool that needs more sends the
                // site back for a bigger survey.
                Built built = Search(512f, spec.Crest, r => spec.Topology == null || r <= spec.Reach || spec.Topology.X1 - spec.X >= r,
                    r =>
                    {
                        var foot = Footprint(spec, r, out Joined joined, out DamsSearch.Laid laid);
                        return (foot, joined, laid);
                    }, spec.H0, spec.Top);
                return built;
            }
            catch (Exception e)
            {
                return new Built { Failed = e.GetBaseException().Message };
            }
        }

        /// <summary>
        /// Floods the footprints from `reach` up, doubling the box while its water reaches the
        /// edge under the spill (the lower of the crest and the way round), up to 2048 m; `loaded`
        /// says whether a box's land has been read, and a box not read yet ends the search with
        /// Grow set to it.
        /// </summary>
        private static Built Search(float reach, float crest, Func<float, bool> loaded,
            Func<float, (Storage.Footprint, Joined, DamsSearch.Laid)> footprint, float start, float stop)
        {
            var built = new Built();
            var watch = Stopwatch.StartNew();
            for (float r = reach; ; r *= 2f)
            {
                if (!loaded(r)) { built.Grow = r; break; }
                long at = watch.ElapsedMilliseconds;
                var (foot, joined, laid) = footprint(r);
                Storage.Flooded flood = Storage.Flood(foot, true);
                float spill = Math.Min(crest, float.IsNaN(flood.WayRound) ? float.PositiveInfinity : flood.WayRound);
                bool grew = flood.Edge < spill - TailMoved && r < MostReach;
                built.Tried.Add(new Tried
                {
                    Reach = r, Edge = flood.Edge, Spill = spill, Ms = watch.ElapsedMilliseconds - at,
                    Cells = foot.W * foot.H, Reached = flood.Reached,
                    Laid = laid?.Cells.Count ?? 0, Solids = laid?.Solids ?? 0, Points = laid?.Points ?? 0, Grew = grew,
                });
                if (grew) continue;
                built.Reach = r;
                built.Flood = flood;
                built.Pool = DamsSearch.Crop(Storage.Make(foot, flood, start, stop));
                built.Detour = Route(foot, joined, flood.WayRoundCell);
                built.Depends = Dependencies(foot, flood, joined.Via);
                break;
            }
            built.Ms = watch.ElapsedMilliseconds;
            return built;
        }

        /// <summary>
        /// The zones a pool depends on: those its flooded cells lie in, and those the walk from
        /// its way round passes through.
        /// </summary>
        private static HashSet<long> Dependencies(Storage.Footprint f, Storage.Flooded flood, int[] via)
        {
            var zones = new HashSet<long>();
            long ZoneAt(int c) => CurrentField.Key(ZoneOf(f.X0 + (c % f.W + 0.5f) * 4f), ZoneOf(f.Z0 + (c / f.W + 0.5f) * 4f));
            for (int c = 0; c < flood.E.Length; c++)
                if (!float.IsInfinity(flood.E[c]) && !float.IsNaN(flood.E[c])) zones.Add(ZoneAt(c));
            // The walk is followed no further than the grid has cells, so a loop ends.
            for (int c = flood.WayRoundCell, k = 0; c >= 0 && c < via.Length && k < via.Length; c = via[c], k++)
                zones.Add(ZoneAt(c));
            return zones;
        }

        /// <summary>
        /// The dam's way round, as the world's flood found it, and the tables its pool leaves by.
        /// </summary>
        private static void WayRoundOf(Dams.Dam d, Storage.Flooded flood)
        {
            d.WayRound = flood.WayRound;
            d.WayRoundX = flood.WayRoundX;
            d.WayRoundZ = flood.WayRoundZ;
            d.WayRoundWidth = flood.WayRoundWidth;
            d.WayRoundKind = flood.WayRoundKind;
            d.WayRoundKey = new WaterKey(flood.WayRoundKey);
            d.WayRoundPassX = flood.PassX;
            d.WayRoundPassZ = flood.PassZ;
            d.WayRoundPassWidth = flood.PassWidth;
            d.RoundLevel = flood.RoundLevel;
            d.RoundWidth = flood.RoundWidth;
        }

        /// <summary>
        /// Everything a pool leaves by but its gates: each run of its crest and its breach into the
        /// river below, and its way round into the water it finds there.
        /// </summary>
        private static Connection ConnectionOf(Dams.Dam d)
        {
            var elements = new List<Element>();
            if (d.RunLevel != null)
                for (int i = 0; i < d.RunLevel.Length; i++)
                    elements.Add(new Element { Kind = ElementKind.Crest, To = d.ReachKey, Sill = d.RunLevel[i], Width = d.RunWidth[i], Opening = 1f, X = d.RunX[i], Z = d.RunZ[i], Soffit = float.PositiveInfinity });
            if (!d.Whole && d.Gap > 0f)
                elements.Add(new Element { Kind = ElementKind.Gap, To = d.ReachKey, Sill = d.Sill, Width = d.Gap, Opening = 1f, X = d.GapX, Z = d.GapZ, Soffit = float.PositiveInfinity });
            if (!d.Whole && d.HoleWidth > 0f)
                elements.Add(new Element { Kind = ElementKind.Gap, To = d.ReachKey, Sill = d.HoleSill, Width = d.HoleWidth, Opening = 1f, X = d.HoleX, Z = d.HoleZ, Soffit = d.HoleSoffit });
            if (d.RoundLevel != null && d.RoundLevel.Length > 0)
            {
                for (int i = 0; i < d.RoundLevel.Length; i++)
                    elements.Add(new Element { Kind = ElementKind.Crest, To = d.WayRoundKey, Sill = d.RoundLevel[i], Width = d.RoundWidth[i], Opening = 1f, X = d.WayRoundX, Z = d.WayRoundZ, Soffit = float.PositiveInfinity });
            }
            else if (!float.IsNaN(d.WayRound) && d.WayRoundWidth > 0f)
                elements.Add(new Element { Kind = ElementKind.Crest, To = d.WayRoundKey, Sill = d.WayRound, Width = d.WayRoundWidth, Opening = 1f, X = d.WayRoundX, Z = d.WayRoundZ, Soffit = float.PositiveInfinity });
            return new Connection { Key = d.Key, From = d.Key, Elements = elements.ToArray() };
        }

        /// <summary>
        /// What leaves the pool at level h: everything, and the part of it that reaches the river
        /// below. The river below stands at the dam's tail, the water round it at its way round's
        /// own level; with `free`, nothing stands below either.
        /// </summary>
        private static (float, float) Leaves(Dams.Dam d, Connection c, float h, bool free)
        {
            WaterKey reach = d.ReachKey;
            float Tail(WaterKey to) => free ? float.NegativeInfinity
                : to.Equals(reach) ? d.Tail
                : d.RoundLevel != null && d.RoundLevel.Length > 0 && !float.IsNaN(d.WayRound) && d.RoundLevel[0] < d.WayRound ? d.WayRound
                : float.NegativeInfinity;
            float all = 0f, below = 0f;
            foreach (Element e in c.Elements)
            {
                float q = Math.Max(0f, e.Flow(h, Tail(e.To)));
                all += q;
                if (e.To.Equals(reach)) below += q;
            }
            return (all, below);
        }

        /// <summary>The pool's tables: what leaves it at each level of its curve, and what of that
        /// reaches the river below.</summary>
        private static void Tables(Dams.Dam d)
        {
            if (d.Pool == null || d.Pool.Curve == null) return;
            StorageCurve curve = d.Pool.Curve;
            int n = curve.V.Length;
            if (curve.Out == null || curve.Out.Length != n) curve.Out = new float[n];
            if (d.Reach == null || d.Reach.Length != n) d.Reach = new float[n];
            Connection c = ConnectionOf(d);
            for (int i = 0; i < n; i++)
            {
                var (all, below) = Leaves(d, c, curve.H0 + i * curve.Dh, false);
                curve.Out[i] = all;
                d.Reach[i] = below;
            }
            // A pond held as one with the pool below lets nothing into the river below but at
            // its tables' top: what would reach it is that pool's water.
            if (sites.Any(o => ReferenceEquals(o.Dam, d) && o.Into != null))
                for (int i = 0; i < n - 1; i++) { curve.Out[i] -= d.Reach[i]; d.Reach[i] = 0f; }
            // Each gate's row: what its door passes fully open at each level, to the river below.
            foreach (Dams.Gate gate in d.Gates)
            {
                Element door = DoorOf(gate, d.ReachKey);
                gate.Flow = new float[n];
                for (int i = 0; i < n; i++) gate.Flow[i] = Math.Max(0f, door.Flow(curve.H0 + i * curve.Dh, d.Tail));
            }
            Dams.Rig(d);
            Dams.Restart(d);
        }

        /// <summary>The top of a flood's tables: 3 m over its crest, or over its water when that
        /// stands more than Margin over the crest, never over the sea's cap.</summary>
        private static float FloodTop(float ocean, float crest, float water)
        {
            float from = water > crest + Margin ? water : crest;
            return Math.Min(ocean + Dams.Cap, from + OverCrest);
        }

        /// <summary>The tables' top for a pool worked out again: from its highest run, over the
        /// higher of two waters it holds.</summary>
        private static float TopFor(float ocean, float last, float level, float other)
            => FloodTop(ocean, last, Math.Max(level, other));

        /// <summary>The highest level a pool's tables hold.</summary>
        private static float HeldTop(Storage pool) => pool.Curve.H0 + (pool.Curve.V.Length - 1) * pool.Curve.Dh;

        /// <summary>Whether the pool is held by another: its tables let nothing into the river
        /// below but at their top.</summary>
        private static bool HeldOne(Dams.Dam d)
        {
            if (d.Reach == null || d.Reach.Length < 2) return false;
            for (int i = 0; i < d.Reach.Length - 1; i++) if (d.Reach[i] != 0f) return false;
            return true;
        }

        /// <summary>
        /// Holds a breached dam's pond as one with the pool below: the pond's tail stands at the
        /// pool's level, and the pool takes in what comes into the pond.
        /// </summary>
        private static void HeldAsOne(Site s, Site into, float tail, double clock)
        {
            Dams.Dam d = s.Dam, lower = into.Dam;
            Storage pool = lower.Pool;
            // Both waters stand at the one level they hold together; the pond takes in nothing
            // of its own and the pool takes in what comes into the pond.
            float both = Mathf.Clamp(Together(d.Pool, pool, Dams.StoredOnGrid(d, clock) + Dams.StoredOnGrid(lower, clock)), pool.Curve.H0, HeldTop(pool));
            float comes = d.Pool.Q + Intake(s, s.FedAbove);
            Checkpoint(lower, clock, pool.Q, _ => pool.Fed = comes - pool.Q, pool.VolumeAt(both));
            s.Paid = pool.Q + pool.Fed;
            s.HeldBack = comes;
            Checkpoint(d, clock, d.Pool.Q, _ => { d.Tail = Math.Max(tail, both); d.Pool.Fed = -d.Pool.Q; }, d.Pool.VolumeAt(both));
            s.Drowned = d.Tail;
        }

        /// <summary>What the pool takes in from above: the feed, never more than cancels its own
        /// inflow.</summary>
        private static float Intake(Site s, float fed) => Math.Max(fed, -s.Dam.Pool.Q);

        /// <summary>The site below a dam: the one whose pool its walk comes to first, with the
        /// step of the walk it is met at and how far the walk had gone; with no walk, the nearest
        /// whose pool stands just below its wall.</summary>
        private static Site Below(Site s, out int step, out float along)
        {
            step = -1;
            along = float.NaN;
            if (s.WalkAt == null)
            {
                Dams.Dam d = s.Dam;
                float x = d.X + 2f * d.DownX, z = d.Z + 2f * d.DownZ;
                return sites.Where(o => !ReferenceEquals(o, s) && o.Dam.Holds && o.Dam.Pool != null && o.Dam.Pool.E != null
                        && o.Dam.Pool.Covers(x, z, LevelNow(o.Dam, o.Dam.Pool.T)))
                    .OrderBy(o => (o.Dam.X - d.X) * (o.Dam.X - d.X) + (o.Dam.Z - d.Z) * (o.Dam.Z - d.Z)).FirstOrDefault();
            }
            Site best = null;
            foreach (Site o in sites)
            {
                if (ReferenceEquals(o, s) || o.Above < 0 || !s.WalkAt.TryGetValue(o.Above, out int k)) continue;
                if (best == null || k < step)
                {
                    best = o;
                    step = k;
                    along = s.Walk != null && k < s.Walk.Along.Length ? s.Walk.Along[k] : float.NaN;
                }
            }
            return best;
        }

        /// <summary>A site's water held no more by the one it was drawing on.</summary>
        private static bool Ended(Site s, double clock, string why)
        {
            if (s.Moving == null) return false;
            s.Moving = null;
            if (!testing) Status.Write(Invariant($"dams: {s.Dam.Id}'s transfer ended: ") + why);
            if (s.Dam.Holds) Refeed(s.Dam, clock, s.FedAbove + s.HeldBack);
            return true;
        }

        /// <summary>Drops a site and its record, remembering why.</summary>
        private static void Drop(Site s, string why)
        {
            s.Lost = true;
            s.Flood = null;
            sites.Remove(s);
            Dams.Records.Remove(s.Dam);
            Dams.GoneAs[s.Dam.Key] = why;
            foreach (Site o in sites) if (ReferenceEquals(o.Into, s)) { o.Into = null; o.IntoAt = double.NaN; }
            watchDirty = true;
            dirty = true;
            if (!testing) Status.Write(Invariant($"dams: {s.Dam.Id} ") + why);
        }

        /// <summary>The water a dam holds, carried onto new tables: what it holds over its own
        /// base, over the new tables' water at that base.</summary>
        private static float Carried(Dams.Dam d, Storage pool, double clock)
        {
            float h0 = d.Pool.Curve.H0;
            return pool.VolumeAt(h0) + (Dams.StoredOnGrid(d, clock) - d.Pool.VolumeAt(h0));
        }

        /// <summary>A pool's state before a step, to check it by after.</summary>
        private static Before Snapshot(Dams.Dam d, double clock)
        {
            var b = new Before { Holds = d.Holds, Pool = d.Pool, Level = float.NaN, Water = float.NaN };
            if (b.Holds)
            {
                b.Water = Dams.StoredOnGrid(d, clock);
                b.Level = d.Pool.Curve.LevelOf(b.Water);
            }
            return b;
        }

        /// <summary>Checks the invariants after a step; the number broken.</summary>
        private static void Checked(Site s, After after, double clock) => Verify(s, s.Dam, Named(after), Snapshot(s.Dam, clock), clock);

        /// <summary>
        /// The invariants a pool keeps after each step, each broken one written to the log:
        /// (1) its water stands within its tables; (2) the water carried is what it held;
        /// (3) its tables are what its wall and way round let out; (4) its curve rises;
        /// (7) a way round into water it joins is drowned by that water.
        /// </summary>
        private static int Verify(Site s, Dams.Dam d, string after, Before before, double clock,
            float carried = float.NaN, float tail = float.NaN, Storage old = null, Dams.Dam was = null, bool rejudged = false)
        {
            ReconcileChecks++;
            var broken = new List<(int, string)>();
            // A pool held off at a wall whose dam has no pond to hand over is held by nothing.
            Site by = s?.HeldBy?.FirstOrDefault(o => o.Dam.State == Dams.Verdict.Bypassed || !o.Dam.Holds && o.Dam.Pool == null);
            if (by != null) broken.Add((7, Invariant($"held off at dam {by.Dam.Id}'s wall, which holds no pond to hand over ({by.Dam.State})")));
            if (d == null || !d.Holds)
            {
                foreach (var (n, what) in broken) Failed(n, after, d, what);
                return broken.Count;
            }
            Storage pool = d.Pool;
            if (!float.IsNaN(before.Level) && before.Level > pool.Top + TailMoved)
                broken.Add((1, Invariant($"its water at {before.Level:0.00} over its tables' top {pool.Top:0.00}")));
            if (!float.IsNaN(carried) && pool.V > pool.Curve.V[pool.Curve.V.Length - 1] + 1f)
                broken.Add((2, Invariant($"{pool.V:0} m³ carried over its new top's {pool.Curve.V[pool.Curve.V.Length - 1]:0}, let out over the cap")));
            else if (!float.IsNaN(carried) && Math.Abs(pool.V - carried) > 1f)
                broken.Add((2, Invariant($"{pool.V:0} m³ carried of {carried:0}")));
            if (!(s != null && (s.Into != null || Joining(s))) && !HeldOne(d))
            {
                Connection c = ConnectionOf(d);
                float worst = 0f;
                for (int i = 0; i < pool.Curve.V.Length; i++)
                {
                    var (all, below) = Leaves(d, c, pool.Curve.H0 + i * pool.Curve.Dh, false);
                    worst = Math.Max(worst, Math.Max(Math.Abs(pool.Curve.Out[i] - all), Math.Abs(d.Reach[i] - below)));
                }
                if (worst > 0.001f) broken.Add((3, Invariant($"its tables {worst:0.000} m³/s off what its wall and way round let out")));
            }
            for (int i = 1; i < pool.Curve.V.Length; i++)
                if (!(pool.Curve.V[i] > pool.Curve.V[i - 1])) { broken.Add((4, Invariant($"its curve falls at row {i}"))); break; }
            string open = OpenOver(d);
            if (open != null) broken.Add((7, open));
            foreach (var (n, what) in broken) Failed(n, after, d, what);
            return broken.Count;
        }

        /// <summary>An invariant broken after a step: counted, kept for the self-test's report,
        /// and written to the log.</summary>
        internal static void Failed(int n, string after, Dams.Dam d, string why)
        {
            ReconcileFailed++;
            reconciled.Add(Invariant($"reconcile: invariant {n} failed after {after} on dam {d?.Id ?? 0}: {why}"));
            if (reconciled.Count > ReconciledKept) reconciled.RemoveAt(0);
            if (!testing) Status.Write(reconciled[reconciled.Count - 1]);
        }

        /// <summary>
        /// Invariant 7: a pool joined round to water that stands over its opening must settle no
        /// more than half a metre over that water; what it breaks, or null.
        /// </summary>
        private static string OpenOver(Dams.Dam d)
        {
            if (!d.Holds || d.WayRoundKind != 3 || float.IsNaN(d.WayRound)) return null;
            float level = SettlesAt(d);
            if (!(level > d.WayRound + 0.5f)) return null;
            return Invariant($"it settles at {level:0.00}, {level - d.WayRound:0.00} over the water its way round joins ({d.WayRound:0.00}): its opening into it is taken as a free weir");
        }

        /// <summary>The level the pool settles at with its inflow.</summary>
        private static float SettlesAt(Dams.Dam d) => d.Pool.Curve.LevelOf(Dams.Steady(d));

        /// <summary>Whether a dam's way round opens below the water it joins: a shore, not a weir.</summary>
        private static bool Shore(Dams.Dam d)
            => d.RoundLevel != null && d.RoundLevel.Length > 0 && !float.IsNaN(d.WayRound) && d.RoundLevel[0] < d.WayRound - TailMoved;

        /// <summary>
        /// Puts a pool worked out into its record: the way round, the detour and the verdict; the
        /// water the standing record held carried onto the new tables (or the pond another pool
        /// takes over); the site whose pond it took, if any.
        /// </summary>
        private static Site Reconcile(Site s, Dams.Dam old, Dams.Dam changed, Built built, float q, bool rejudge, double clock)
        {
            Storage pool = built.Pool;
            Storage.Flooded flood = built.Flood;
            WayRoundOf(changed, flood);
            changed.Detour = built.Detour;
            changed.Searched = built.Reach;
            changed.State = Judge(changed.CrestLow, changed.Natural, flood);
            pool.Key = changed.Key;
            pool.Kind = StorageKind.Reservoir;
            pool.T = clock;
            pool.Q = q;
            // A new pool starts from the river standing at the dam as it was.
            float carried = old.Holds ? Carried(old, pool, clock) : pool.VolumeAt(Math.Max(changed.Floor, pool.Curve.H0));
            pool.Fed = old.Holds ? old.Pool.Fed : 0f;
            Site took = Handed(s, pool, old, clock, out float both);
            if (took != null) carried = both;
            pool.V = Math.Max(0f, carried);
            changed.Pool = pool;
            changed.History = old.Holds ? old.History : new FlowHistory();
            if (!old.Holds) changed.History.Start(clock, new float[1], new float[1]);
            Tables(changed);
            Dams.Derive(changed);
            Replace(s, old, changed);
            if (took != null) TookIn(took, changed, clock);
            Verify(s, changed, rejudge ? Named(After.Rejudge) : Named(After.Reshape), Snapshot(changed, clock), clock, pool.V, float.NaN, old.Pool, old, rejudge);
            dirty = true;
            return took;
        }

        /// <summary>
        /// A rejudged site closed again by a wall standing where the cut now is: it stays one
        /// record, the wall's own key taken as its latest wall, its water carried on.
        /// </summary>
        private static void Reclose(Site s, Dams.Dam before, WaterKey wall, float x, float z, double? at)
        {
            double clock = at ?? HydrologyClock.Now;
            Dams.Dam d = s.Pending ?? s.Dam;
            if (before != null && !before.WallOrKey.Equals(wall))
            {
                d.Key = before.Key;
                d.WallKey = wall;
                d.Walls = before.Walls + 1;
                d.WallSince = clock;
            }
            if (before != null && before.Holds && !ReferenceEquals(d, before) && d.Pool == null)
            {
                d.Pool = before.Pool;
                d.Reach = before.Reach;
                d.History = before.History;
            }
            // The new wall closes the breach: the record whole again from the clock on.
            if (!d.Whole)
            {
                void Mend() { d.BrokenAt = -1; d.Gap = d.Sill = d.GapX = d.GapZ = 0f; d.HoleWidth = d.HoleSill = d.HoleSoffit = d.HoleX = d.HoleZ = 0f; }
                if (d.Holds) Checkpoint(d, clock, d.Pool.Q, _ => Mend()); else Mend();
            }
            s.Down = false;
            if (d.Holds) Checked(s, After.Reclosed, clock);
            Say(x, z, Invariant($"dam {d.Id}'s pool closed again by a wall at ({x:0}, {z:0}): one record, its {Dams.Nth(d.Walls)} wall"));
        }

        /// <summary>A dam key no other site's record holds: the cut's own, or the next 8 m cell
        /// along x that is free.</summary>
        private static WaterKey Unclaimed(WaterKey key, long seed, long anchor, float x, float z)
        {
            bool Taken(WaterKey k) => sites.Any(s => s.Dam.Key.Equals(k) || s.Dam.WallKey.Equals(k) || s.Pending != null && (s.Pending.Key.Equals(k) || s.Pending.WallKey.Equals(k)));
            if (!Taken(key)) return key;
            for (int k = 1; k < 64; k++)
            {
                WaterKey other = WaterKey.Of("DM", new long[] { seed, anchor, WaterKey.Cell(x, 8f) + k, WaterKey.Cell(z, 8f) });
                if (!Taken(other)) return other;
            }
            return key;
        }

        /// <summary>The known broken site whose pool stands in the water body `up` of the look:
        /// the one with water just above its wall, or any of its pool's cells under its level,
        /// in it.</summary>
        private static Site BodyOf(Cofferdams.Raster g, int[] body, int up, float x, float z, double? at)
        {
            Site best = null;
            float bestD = float.MaxValue;
            foreach (Site s in sites)
            {
                Dams.Dam d = s.Dam;
                if (!d.Holds || d.Whole) continue;
                if (!HoldsWater(d, g, body, up) && !PoolIn(d, g, body, up, at ?? HydrologyClock.Now)) continue;
                float dd = (d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z);
                if (dd < bestD) { best = s; bestD = dd; }
            }
            return best;
        }

        /// <summary>Whether (x, z) lies within `margin` of the dam's wall.</summary>
        private static bool Within(Dams.Dam d, float x, float z, float margin)
        {
            if (d.Wall == null || x < d.BX0 - margin || x > d.BMaxX + margin || z < d.BZ0 - margin || z > d.BMaxZ + margin) return false;
            for (int i = 0; i < d.Wall.Length; i++)
            {
                if (!d.Wall[i]) continue;
                float wx = d.BX0 + (i % d.BW + 0.5f) * 0.5f, wz = d.BZ0 + (i / d.BW + 0.5f) * 0.5f;
                if (Math.Abs(wx - x) <= margin + 0.25f && Math.Abs(wz - z) <= margin + 0.25f) return true;
            }
            return false;
        }

        /// <summary>Whether a broken dam's water stands in the look's body `up`: a cell just
        /// above its wall lies in it.</summary>
        private static bool HoldsWater(Dams.Dam d, Cofferdams.Raster g, int[] body, int up)
        {
            for (float t = 1f; t <= 4f; t += 0.5f)
            {
                int c = g.CellAt(d.X - t * d.DownX, d.Z - t * d.DownZ);
                if (c >= 0 && body[c] == up) return true;
            }
            return false;
        }

        /// <summary>
        /// Puts first the broken wall cells joined (through other broken cells) both to the dam's
        /// pond (the box's water above its point, off its wall and the water below) and to the
        /// water below, the lists beside them alike; how many, or -1 when no pond is found.
        /// </summary>
        private static int Through(Dams.Dam d, List<int> broken, List<float> pass, List<float> roof, List<float> over)
        {
            if (d.Below == null || d.Below.Length != d.Wall.Length || broken.Count == 0) return -1;
            int w = d.BW, h = d.BH;
            int col = (int)Math.Floor((d.X - 2f * d.DownX - d.BX0) / 0.5f), row = (int)Math.Floor((d.Z - 2f * d.DownZ - d.BZ0) / 0.5f);
            if (col < 0 || row < 0 || col >= w || row >= h || d.Wall[row * w + col] || d.Below[row * w + col]) return -1;
            IEnumerable<int> Near(int c)
            {
                int cx = c % w, cz = c / w;
                if (cx > 0) yield return c - 1;
                if (cx < w - 1) yield return c + 1;
                if (cz > 0) yield return c - w;
                if (cz < h - 1) yield return c + w;
            }
            var pond = new bool[w * h];
            var queue = new Queue<int>();
            pond[row * w + col] = true;
            queue.Enqueue(row * w + col);
            while (queue.Count > 0)
                foreach (int c in Near(queue.Dequeue()))
                    if (!pond[c] && !d.Wall[c] && !d.Below[c]) { pond[c] = true; queue.Enqueue(c); }
            var isBroken = new HashSet<int>(broken);
            var through = new HashSet<int>();
            var seen = new HashSet<int>();
            foreach (int start in broken)
            {
                if (!seen.Add(start)) continue;
                var part = new List<int> { start };
                bool toPond = false, toBelow = false;
                for (int k = 0; k < part.Count; k++)
                    foreach (int c in Near(part[k]))
                    {
                        if (isBroken.Contains(c)) { if (seen.Add(c)) part.Add(c); }
                        else if (pond[c]) toPond = true;
                        else if (!d.Wall[c] && d.Below[c]) toBelow = true;
                    }
                if (toPond && toBelow) through.UnionWith(part);
            }
            var order = Enumerable.Range(0, broken.Count).OrderBy(i => through.Contains(broken[i]) ? 0 : 1).ToList();
            List<T> Sorted<T>(List<T> list) => order.Select(i => list[i]).ToList();
            var b = Sorted(broken); var p = Sorted(pass); var r = Sorted(roof); var v = Sorted(over);
            broken.Clear(); broken.AddRange(b); pass.Clear(); pass.AddRange(p); roof.Clear(); roof.AddRange(r); over.Clear(); over.AddRange(v);
            return through.Count;
        }

        /// <summary>Whether a cell of the dam's pool under its level now lies in the look's body `up`.</summary>
        private static bool PoolIn(Dams.Dam d, Cofferdams.Raster g, int[] body, int up, double clock)
        {
            Storage p = d.Pool;
            float level = p.Curve.LevelOf(Dams.StoredOnGrid(d, clock));
            int c0 = Math.Max(0, (int)Math.Floor((g.X0 - p.X0) / Storage.Cell)), c1 = Math.Min(p.W - 1, (int)Math.Floor((g.MaxX - p.X0) / Storage.Cell));
            int r0 = Math.Max(0, (int)Math.Floor((g.Z0 - p.Z0) / Storage.Cell)), r1 = Math.Min(p.H - 1, (int)Math.Floor((g.Z0 + g.H * 0.5f - p.Z0) / Storage.Cell));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    if (!(p.LevelAt(r * p.W + c) < level)) continue;
                    int cell = g.CellAt(p.X0 + (c + 0.5f) * Storage.Cell, p.Z0 + (r + 0.5f) * Storage.Cell);
                    if (cell >= 0 && body[cell] == up) return true;
                }
            return false;
        }

        /// <summary>The door a gate stands for, as an element of the dam's connection.</summary>
        private static Element DoorOf(Dams.Gate g, WaterKey reach)
            => new Element { Kind = ElementKind.Door, To = reach, Sill = g.Sill, Width = g.Width, Opening = 1f, X = g.X, Z = g.Z, Soffit = g.Soffit };

        /// <summary>What a ring still needs to fill to `level`: its area over the water inside.</summary>
        private static float Remaining(Cofferdams.Enclosure e, float level, double at)
        {
            float inside = e.Usual - Cofferdams.Deficit(e, at, out bool full);
            return full ? 0f : Math.Max(0f, level - inside) * e.Area;
        }

        /// <summary>
        /// The rings that dams' pools fill: while a ring holding a site's pool is breached, the
        /// water coming to the site fills it at the pace the clock plays that fill; once it is
        /// full the pool is its own again. True when something changed.
        /// </summary>
        private static bool Coffered(double? at)
        {
            double clock = at ?? HydrologyClock.Now;
            bool changed = false;
            float speed = (float)WaterNet.ModelSpeed;
            // The pond a transfer drew on gives back what it held for the ring.
            void Release(Site s)
            {
                Site from = s.Moving == null ? null : sites.FirstOrDefault(o => !ReferenceEquals(o, s) && o.Dam.Key.Equals(s.Moving.Source));
                if (from == null || from.HeldBack == 0f) return;
                from.HeldBack = 0f;
                if (from.Dam.Holds) Refeed(from.Dam, clock, from.FedAbove);
            }
            // The ring full: its water is the pool's own, standing at least at the ring's level,
            // and the pool takes in its own feed again.
            void Own(Site s, float ring)
            {
                Checkpoint(s.Dam, clock, s.Dam.Pool.Q, _ => s.Dam.Pool.Fed = Math.Max(s.FedAbove + s.HeldBack, -s.Dam.Pool.Q),
                    Math.Max(Dams.StoredOnGrid(s.Dam, clock), s.Dam.Pool.VolumeAt(ring)));
            }
            // The pond above a site, as its ring's fill is drawn from.
            Site Over(Site s) => sites.FirstOrDefault(o => o.Dam.Holds && o.WalkAt != null && s.Above >= 0 && o.WalkAt.ContainsKey(s.Above))
                ?? (s.Above < 0 ? Upstream(s) : null);
            // A breached pond above a pool its own (its ring full, or none) stands in that pool's
            // water: its tail is drowned at the level the pool stands at while it passes on what
            // the pond lets through its breach at that tail - through a gap the two stand as one,
            // through a hole the pond stands the orifice's head over the pool.
            bool Drown(Site s)
            {
                Site up = Over(s);
                if (up == null || up.Into != null || up.Dam.Whole || !s.Dam.Holds || Joining(s)) return false;
                Dams.Dam d = up.Dam, lower = s.Dam;
                float h = LevelNow(d, clock);
                Element[] through = ConnectionOf(d).Elements.Where(el => el.To.Equals(d.ReachKey)).ToArray();
                // What it lets through as its tables have it: between the rows either side of its level.
                StorageCurve curve = d.Pool.Curve;
                float row = Mathf.Clamp((h - curve.H0) / curve.Dh, 0f, curve.V.Length - 2), below = curve.H0 + Mathf.Floor(row) * curve.Dh;
                float Let(float tail) => through.Sum(el => Mathf.Lerp(Math.Max(0f, el.Flow(below, tail)), Math.Max(0f, el.Flow(below + curve.Dh, tail)), row - Mathf.Floor(row)));
                // What the pool lets out at a level over what comes to it then: it stands where
                // that is nought.
                float Spare(float level) => Dams.OutNow(lower, lower.Pool.VolumeAt(level), clock)
                    - lower.Pool.Q - Intake(s, Let(level) - d.Pool.Q - up.HeldBack);
                float lo = lower.Pool.Curve.H0, hi = Math.Min(h, HeldTop(lower.Pool));
                if (!(hi > lo) || Spare(lo) >= 0f) hi = lo;
                else if (Spare(hi) <= 0f) lo = hi;
                for (int i = 0; i < 30 && hi - lo > 1e-4f; i++)
                {
                    float m = 0.5f * (lo + hi);
                    if (Spare(m) < 0f) lo = m; else hi = m;
                }
                float stands = 0.5f * (lo + hi);
                if (float.IsNegativeInfinity(up.Drowned))
                {
                    if (!(stands > d.Tail + TailMoved)) return false;
                    if (float.IsNaN(up.RiverTail)) up.RiverTail = d.Tail;
                }
                up.Drowned = stands;
                float tail = Math.Max(up.RiverTail, stands);
                // Through a gap a centimetre of tail moves much of what passes: it is set again
                // when what the pond lets through at it moves, not by how far the tail moved.
                if (tail == d.Tail || Math.Abs(Let(tail) - Let(d.Tail)) <= FedStep * Math.Max(d.Pool.Q, TailMoved)) return false;
                Checkpoint(d, clock, d.Pool.Q, _ => d.Tail = tail);
                return true;
            }
            foreach (Site s in sites.ToList())
            {
                if (s.Coffer < 0) { changed |= Drown(s); continue; }
                // The ring as it stands while it isn't full again (a full one is spent).
                Cofferdams.Enclosure e = Cofferdams.Sent(clock).FirstOrDefault(r => r.Id == s.Coffer);
                if (e == null)
                {
                    // The ring full again, or gone: the pool is its own again.
                    s.Coffer = -1;
                    Release(s);
                    s.Moving = null;
                    if (s.Dam.Holds)
                    {
                        Own(s, s.Dam.Floor);
                        Checked(s, After.Ring, clock);
                    }
                    changed = true;
                    continue;
                }
                if (e.Sealed || e.BrokenAt > clock) continue;
                // A fill its record keeps from later than the clock (the clock gone back) isn't
                // this one's: the ring fills again from its breach.
                if (e.FillAt > clock) { e.FillAt = -1d; e.Fill = 0f; e.FillSpeed = 0f; e.FillSource = 0L; }
                float left = Remaining(e, e.Usual, clock);
                if (left <= 0f)
                {
                    s.Coffer = -1;
                    Release(s);
                    s.Moving = null;
                    if (s.Dam.Holds) Own(s, s.Dam.Floor + Cofferdams.WaterOver(e, clock));
                    changed = true;
                    continue;
                }
                Site above = Over(s);
                // A breach whose way in runs against the river faces the water below: the ring
                // fills from there over its gap, not from the pond above.
                bool fromBelow = e.InX * s.Dam.DownX + e.InZ * s.Dam.DownZ < 0f;
                if (fromBelow) above = null;
                WaterKey source = above != null ? above.Dam.Key : s.Dam.ReachKey;
                // The pond the transfer drew on is gone: the transfer ends, and the ring fills on
                // over its gap at its own pace.
                if (s.Moving != null && s.Moving.Ring == e.Id && !s.Moving.Source.Equals(source) && !s.Moving.Source.Equals(s.Dam.ReachKey))
                {
                    Release(s);
                    s.Moving = null;
                    e.FillFrom = Cofferdams.Deficit(e, clock, out _);
                    e.FillAt = clock;
                    e.Fill = 0f;
                    e.FillSpeed = 0f;
                    e.FillSource = 0L;
                    changed = true;
                    continue;
                }
                // What comes into the ring: what the pond above lets out at its level, to the
                // ring's water; from below, the water outside over its gap to the water inside;
                // with no pond above, what comes to the site.
                float coming = fromBelow
                    ? Math.Max(new Element { Kind = ElementKind.Gap, Sill = e.Sill, Width = e.Gap, Soffit = float.PositiveInfinity, Opening = 1f }.Flow(e.Usual, e.Usual - Cofferdams.Deficit(e, clock, out _)), 1e-4f)
                    : above != null ? Math.Max(Pours(above.Dam, s.Dam.Floor + Cofferdams.WaterOver(e, clock), clock), 1e-4f)
                    : Math.Max(s.Coming, Margin);
                float physical = left / coming;
                float pace = HydrologyClock.PlaybackSpeed(physical, speed);
                // The pace it goes at: its transfer's, or (taken up again after a restart) the one
                // its record kept while filling from the same water.
                float was = s.Moving != null && s.Moving.Ring == e.Id ? s.Moving.Speed
                    : e.FillAt >= 0d && e.FillSpeed > 0f && e.FillSource == source.Value ? e.FillSpeed : float.NaN;
                // The pace is set again only when it moved by half or more, so the fill's clock
                // isn't restarted every look.
                if (float.IsNaN(was) || Math.Abs(pace / Math.Max(was, 1e-3f) - 1f) > RePace - 1f)
                {
                    s.Moving = new Transfer { Source = source, Ring = e.Id, Speed = pace, Physical = physical, Full = clock + HydrologyClock.PlaybackShown(physical, speed) };
                    e.FillFrom = Cofferdams.Deficit(e, clock, out _);
                    e.Fill = coming * pace;
                    e.FillSpeed = pace;
                    e.FillAt = clock;
                    e.FillSource = s.Moving.Source.Value;
                    changed = true;
                }
                else if (s.Moving == null || s.Moving.Ring != e.Id)
                {
                    s.Moving = new Transfer { Source = source, Ring = e.Id, Speed = was, Physical = physical, Full = clock + HydrologyClock.PlaybackShown(physical, speed) };
                    changed = true;
                }
                else if (Math.Abs(coming * was - e.Fill) > FedStep * e.Fill)
                {
                    // What pours in moved (the ring's water come over the breach's sill or the
                    // hole): reckoned again at the same pace.
                    e.FillFrom = Cofferdams.Deficit(e, clock, out _);
                    e.Fill = coming * was;
                    e.FillAt = clock;
                    changed = true;
                }
                // What fills the ring is the pond's: held back from what it lets on below and
                // taken out of its feed, a second of its own clock at a time.
                if (above != null)
                {
                    above.HeldBack = e.Fill / speed;
                    Refeed(above.Dam, clock, above.FedAbove - above.HeldBack, -above.HeldBack);
                }
            }
            return changed;
        }

        /// <summary>With no walk to go by, the nearest pool held upstream of a site: a dam whose
        /// wall faces down toward it.</summary>
        private static Site Upstream(Site s)
            => sites.Where(o => !ReferenceEquals(o, s) && o.Dam.Holds && o.WalkAt == null
                    && (s.Dam.X - o.Dam.X) * o.Dam.DownX + (s.Dam.Z - o.Dam.Z) * o.Dam.DownZ > 0f)
                .OrderBy(o => (s.Dam.X - o.Dam.X) * (s.Dam.X - o.Dam.X) + (s.Dam.Z - o.Dam.Z) * (s.Dam.Z - o.Dam.Z)).FirstOrDefault();

        /// <summary>What a pond lets out toward the water below it standing at `below`, at the
        /// level its record last stood at: through its breach (a gap, a hole under its wall) when
        /// broken, else over its crest.</summary>
        private static float Pours(Dams.Dam d, float below, double clock)
        {
            float stored = d.Pool.V;
            if (d.Whole) return Dams.OutNow(d, stored, clock, true);
            float h = d.Pool.Curve.LevelOf(stored), q = 0f;
            if (d.Gap > 0f)
                q += Math.Max(0f, new Element { Kind = ElementKind.Gap, Sill = d.Sill, Width = d.Gap, Soffit = float.PositiveInfinity, Opening = 1f }.Flow(h, below));
            if (d.HoleWidth > 0f)
                q += Math.Max(0f, new Element { Kind = ElementKind.Gap, Sill = d.HoleSill, Width = d.HoleWidth, Soffit = d.HoleSoffit, Opening = 1f }.Flow(h, below));
            return q;
        }

        /// <summary>
        /// Where a dam's way round comes back to the river: for each pool below it, its water is
        /// taken off that pool's intake unless it comes back above the pool's cut.
        /// </summary>
        private static void RoundPast(List<Site> all, List<Site> feeders, List<(int, float)> pools, float[] result,
            Func<float, float, (int, float)> backAt, Func<int, int[]> walkOf)
        {
            for (int i = 0; i < result.Length; i++) result[i] = 0f;
            foreach (Site b in all)
            {
                Dams.Dam d = b.Dam;
                if (d.State != Dams.Verdict.Bypassed || d.WayRoundKind != 3 || d.Detour == null || b.WalkAt == null) continue;
                var (segment, along) = backAt(d.Detour.ToX, d.Detour.ToZ);
                int[] walk = walkOf(segment) ?? new int[0];
                for (int i = 0; i < feeders.Count && i < pools.Count && i < result.Length; i++)
                {
                    if (ReferenceEquals(feeders[i], b)) continue;
                    var (at, atAlong) = pools[i];
                    // Only a pool the bypassed water would otherwise pass is short of it.
                    if (!b.WalkAt.ContainsKey(at)) continue;
                    bool above = segment == at ? along < atAlong : walk.Contains(at);
                    if (!above) result[i] -= d.Q0;
                }
            }
        }

        /// <summary>
        /// The dam a cut across the look stands for, judged on the look alone: its wall (the
        /// pieces that part the water above from the water below), its box, its crest's runs and
        /// the stamp of what stood; or null, with why not.
        /// </summary>
        private static (Site Site, string Why) Judged(Cofferdams.Raster g, Waters water, int id,
            (int, int, HashSet<int>, int, float, float, float, bool, bool) cut, Site same)
        {
            int w = g.W, h = g.H, n = w * h;
            var up = new List<int>();
            var down = new List<int>();
            for (int c = 0; c < n; c++)
            {
                if (water.Body[c] == cut.Item1) up.Add(c);
                else if (water.Body[c] == cut.Item2) down.Add(c);
            }
            if (up.Count == 0 || down.Count == 0) return (null, "no water on one side of the cut");
            bool fenced = cut.Item9;
            var stood = new List<(int, float)>();
            BrokenAbove(g, water.Body, cut.Item1, same, stood);
            sbyte[] side = Parted(w, h, g.Shut, g.Datum, water.Body, cut.Item1, Nearest(g, up, cut.Item6, cut.Item7), stood,
                ref up, down, ref fenced, out float[] mU, out float[] mD, out _);
            var inPond = new bool[n];
            foreach (int c in up) inPond[c] = true;
            if (!Crested(g, water.Body, water.Natural, water.Barrier, cut.Item3, inPond, cut.Item2, side, mU, mD,
                    out bool[] wall, out List<int> crest, out var runs, out float[] pass, out string why))
                return (null, why);
            int i0 = w, j0 = h, i1 = -1, j1 = -1;
            for (int c = 0; c < n; c++)
            {
                if (!wall[c]) continue;
                i0 = Math.Min(i0, c % w); i1 = Math.Max(i1, c % w); j0 = Math.Min(j0, c / w); j1 = Math.Max(j1, c / w);
            }
            // A box of 2 m round the wall, within the look.
            i0 = Math.Max(0, i0 - 4); j0 = Math.Max(0, j0 - 4); i1 = Math.Min(w - 1, i1 + 4); j1 = Math.Min(h - 1, j1 + 4);
            int bw = i1 - i0 + 1, bh = j1 - j0 + 1;
            float ux = 0f, uz = 0f, dx = 0f, dz = 0f;
            foreach (int c in up) { ux += CellX(g, c); uz += CellZ(g, c); }
            foreach (int c in down) { dx += CellX(g, c); dz += CellZ(g, c); }
            var dir = new Vector2(dx / down.Count - ux / up.Count, dz / down.Count - uz / up.Count).normalized;
            var d = new Dams.Dam
            {
                Id = id, X = cut.Item6, Z = cut.Item7, DownX = dir.x, DownZ = dir.y,
                BX0 = g.X0 + i0 * 0.5f, BZ0 = g.Z0 + j0 * 0.5f, BW = bw, BH = bh,
                Wall = new bool[bw * bh], Below = new bool[bw * bh],
                RunLevel = runs.Select(r => r.Item1).ToArray(), RunWidth = runs.Select(r => r.Item2).ToArray(),
                RunX = runs.Select(r => r.Item3).ToArray(), RunZ = runs.Select(r => r.Item4).ToArray(),
                State = Dams.Verdict.Judged,
            };
            var stamp = new float[bw * bh];
            var crestCells = new List<int>();
            var crestPass = new List<float>();
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++)
                {
                    int c = (j + j0) * w + i + i0, b = j * bw + i;
                    d.Wall[b] = wall[c];
                    d.Below[b] = !wall[c] && (water.Body[c] == cut.Item2 || side[c] == 2);
                    if (wall[c]) stamp[b] = g.Shut[c];
                    int k = crest.IndexOf(c);
                    if (k >= 0) { crestCells.Add(b); crestPass.Add(pass[k]); }
                }
            d.CrestCell = crestCells.ToArray();
            d.CrestPass = crestPass.ToArray();
            int from = Nearest(g, up, cut.Item6, cut.Item7), to = Nearest(g, down, cut.Item6, cut.Item7);
            d.Natural = d.Floor = g.Datum[from];
            d.Tail = g.Datum[to];
            Dams.Derive(d);
            var site = new Site
            {
                Dam = d, Stamp = stamp, Fenced = fenced, Instant = 0d,
                Patch = new[] { g.X0, g.Z0, g.MaxX, g.MaxZ },
                Spec = same?.Spec,
            };
            return (site, null);
        }

        /// <summary>
        /// The crest a cut's water spills over: every step from the pond to a cell it isn't on,
        /// at the higher of the two routes, banded into runs (lowest first) within 5 cm; the wall
        /// is the built cells those steps stand on and those joined to them. False, with why, when
        /// no step leaves the pond.
        /// </summary>
        private static bool Crested(Cofferdams.Raster g, int[] body, bool[] natural, bool[] barrier, HashSet<int> cross, bool[] inPond,
            int down, sbyte[] side, float[] upper, float[] lower, out bool[] wall, out List<int> crest,
            out List<(float, float, float, float)> runs, out float[] pass, out string why)
        {
            int w = g.W, h = g.H, n = w * h;
            wall = new bool[n];
            crest = new List<int>();
            runs = new List<(float, float, float, float)>();
            var passes = new List<float>();
            var edges = new List<(float level, float x, float z, bool across)>();
            var queue = new Queue<int>();
            bool Built(int c) => barrier[c] && (g.Ground == null || g.Shut[c] > Math.Min(g.Ground[c], g.Made != null ? g.Made[c] : g.Ground[c]) + 0.05f);
            foreach (var (x0, z0, x1, z1, level) in CrestEdges(w, h, side, upper, lower))
            {
                int a = z0 * w + x0, b = z1 * w + x1;
                if (!inPond[a] && body[a] >= 0 && !cross.Contains(body[a])) continue;
                edges.Add((level, g.X0 + (0.5f * (x0 + x1) + 0.5f) * 0.5f, g.Z0 + (0.5f * (z0 + z1) + 0.5f) * 0.5f, x0 != x1));
                foreach (int c in new[] { a, b })
                    if (Built(c) && !wall[c]) { wall[c] = true; queue.Enqueue(c); crest.Add(c); passes.Add(level); }
                    // The ground a step passes over at its level (a bank beside the wall): crest off the wall.
                    else if (!Built(c) && !(g.Shut[c] < level - 0.005f) && !crest.Contains(c)) { crest.Add(c); passes.Add(level); }
            }
            if (edges.Count == 0)
            {
                pass = new float[0];
                why = "no step leaves its pond: the water above isn't held by anything here";
                return false;
            }
            // The built cells joined to the crest's.
            var dist = new Dictionary<int, int>();
            foreach (int c in queue) dist[c] = 0;
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                for (int i = 0; i < 4; i++)
                {
                    int c = KeptPoolsServer.Beside(w, h, v, i);
                    if (c < 0) continue;
                    if (wall[c] || !Built(c)) continue;
                    wall[c] = true;
                    dist[c] = dist[v] + 1;
                    queue.Enqueue(c);
                }
            }
            // Each run's steps across x and across z, half a metre of cell side each.
            var steps = new List<(float, float)>();
            foreach (var band in edges.OrderBy(e => e.level))
            {
                if (runs.Count > 0 && band.level - runs[runs.Count - 1].Item1 <= Storage.PassSlack)
                {
                    var r = runs[runs.Count - 1];
                    runs[runs.Count - 1] = (r.Item1, r.Item2 + 0.5f, r.Item3 + band.x, r.Item4 + band.z);
                    var k = steps[steps.Count - 1];
                    steps[steps.Count - 1] = band.across ? (k.Item1 + 0.5f, k.Item2) : (k.Item1, k.Item2 + 0.5f);
                }
                else
                {
                    runs.Add((band.level, 0.5f, band.x, band.z));
                    steps.Add(band.across ? (0.5f, 0f) : (0f, 0.5f));
                }
            }
            // Each run's place is the mean of its steps': their summed x and z over their count;
            // its length the line its stair of half-metre sides stands for (square to the map, the
            // count itself).
            for (int r = 0; r < runs.Count; r++)
            {
                var (sx, sz) = steps[r];
                float count = runs[r].Item2 / 0.5f;
                runs[r] = (runs[r].Item1, sx == 0f || sz == 0f ? runs[r].Item2 : Mathf.Sqrt(sx * sx + sz * sz), runs[r].Item3 / count, runs[r].Item4 / count);
            }
            pass = passes.ToArray();
            why = null;
            return true;
        }

        /// <summary>
        /// Stamps a dam across a cut: judged on the look, keyed, with its doors; a new site, or
        /// the pending record of the site being judged again; then its pool is worked out.
        /// </summary>
        private static bool Stamp(Cofferdams.Raster g, CurrentField.Lines net, int[] body, bool[] natural, bool[] barrier,
            int up, int down, HashSet<int> cross, int segment, float along, float x, float z, WaterKey key, Site site,
            bool rejudge, bool fenced, double clock, bool watchedHere)
        {
            var water = new Waters { Natural = natural, Barrier = barrier, Body = body, W = g.W, H = g.H };
            var (judged, why) = Judged(g, water, site?.Dam.Id ?? nextId, (up, down, cross, segment, along, x, z, site != null, fenced), site);
            if (judged == null)
            {
                if (watchedHere) Say(x, z, "no dam stamped here: " + why);
                return false;
            }
            Dams.Dam d = judged.Dam;
            // Judged once its pool is worked out; till then the kit and the clients see it flooding.
            d.State = Dams.Verdict.Flooding;
            int river = net.River(segment);
            d.Key = site != null ? site.Dam.Key : key;
            d.WallKey = key;
            d.WallSince = clock;
            d.SealedAt = site != null ? site.Dam.SealedAt : clock;
            d.Found = site != null && site.Dam.Found;
            d.Walls = site != null ? site.Dam.Walls : 1;
            d.River = river;
            d.Anchor = net.Anchor(river);
            d.Above = segment;
            d.BelowPoint = net.Next(segment);
            d.Along = along;
            d.ReachKey = WaterKey.Of("RV", new long[] { net.Seed, river, WaterKey.Cell(x + 8f * d.DownX, 8f), WaterKey.Cell(z + 8f * d.DownZ, 8f) });
            d.Q0 = net.Flow(segment);
            // The river's size and snow share at the cut shape its inflow through the seasons.
            Front reach = net.Walk(segment);
            if (reach != null && reach.Points.Length > 0 && reach.Half != null && reach.Melt != null)
            {
                d.Size = reach.Half[0];
                d.Melt = reach.Melt[0];
            }
            var raster = new bool[g.W * g.H];
            for (int i = 0; i < d.Wall.Length; i++)
            {
                if (!d.Wall[i]) continue;
                int c = g.CellAt(d.BX0 + (i % d.BW + 0.5f) * 0.5f, d.BZ0 + (i / d.BW + 0.5f) * 0.5f);
                if (c >= 0) raster[c] = true;
            }
            d.Gates = GatesOf(g, net, raster, d.Key, site?.Dam, clock);
            Dams.Rig(d);
            // The fine grid the pool is found on: the look's routes from the pond, and its sides.
            int n = g.W * g.H;
            var upCells = new List<int>();
            var downCells = new List<int>();
            for (int c = 0; c < n; c++)
                if (body[c] == up) upCells.Add(c);
                else if (body[c] == down) downCells.Add(c);
            sbyte[] side = Sides(g.W, g.H, g.Shut, upCells, downCells, fenced, out float[] mU, out _);
            var fine = new Fine { X0 = g.X0, Z0 = g.Z0, W = g.W, H = g.H, Route = mU, Side = side, Wall = raster };
            fine.Seeds.AddRange(upCells);
            float ocean = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float last = d.RunLevel.Length > 0 ? d.RunLevel[d.RunLevel.Length - 1] : d.Natural + OverCrest;
            float top = FloodTop(ocean, last, site != null && site.Dam.Holds ? LevelNow(site.Dam, clock) : float.NegativeInfinity);
            Spec spec = SpecFor(net, x, z, segment, along, Math.Min(d.Natural, d.Floor) - 0.5f, top, fine);
            spec.Crest = d.CrestLow;
            if (site == null)
            {
                site = judged;
                d.Id = nextId++;
                sites.Add(site);
                Dams.Records.Add(d);
            }
            else
            {
                site.Pending = d;
                site.Stamp = judged.Stamp;
                site.Rejudging = rejudge;
            }
            site.Above = segment;
            site.Along = along;
            site.Below = d.BelowPoint;
            site.Fenced = judged.Fenced;
            site.Patch = judged.Patch;
            site.Reshape = false;
            site.Down = false;
            Refence(site, d, false);
            Begin(site, spec, 512f);
            string what = Invariant($"dam {d.Id} across river {river}, its crest {d.CrestLow:0.00} over {d.RunWidth.Sum():0} m: its pool being worked out");
            if (watchedHere) Say(x, z, what);
            else if (!testing) Status.Write(Invariant($"dams: at ({x:0}, {z:0}): ") + what);
            return true;
        }

        /// <summary>
        /// Turns the bodies a line passed through into cuts: each crossing between two waters
        /// that Split keeps, at its mean point, the place along its segment, and whether its
        /// water above stands between walls (fenced). The line's lists are emptied after.
        /// </summary>
        private static void Walked(Func<int, (float, float, float, float)> segment, List<int> bodies, List<(int, float, float, bool)?> gaps,
            List<int> runs, bool[] edge, List<(int, int, HashSet<int>, int, float, float, float, bool, bool)> cuts)
        {
            foreach (var series in Split(bodies, gaps, runs, edge))
            {
                var (k, x, z, held) = series.Dry;
                var (x0, z0, x1, z1) = segment(k);
                float dx = x1 - x0, dz = z1 - z0, l2 = dx * dx + dz * dz;
                float t = l2 > 1e-6f ? Mathf.Clamp01(((x - x0) * dx + (z - z0) * dz) / l2) : 0f;
                bool fenced = bodies.Count > 0 && series.Up != bodies[0];
                cuts.Add((series.Up, series.Down, series.Cross, k, t, x, z, held, fenced));
            }
            bodies.Clear();
            gaps.Clear();
            runs.Clear();
        }

        /// <summary>
        /// The series along one line: each two waters the line crosses a dry barrier between, a
        /// cut from the one above to the one below. A water shorter than Series metres along the
        /// line is taken into the barrier (crossed); a water the line comes back to holds the
        /// ones between as one with it, so none of them is cut; a water entered with no barrier
        /// crossed isn't a cut. Each gap is its first segment, its level along the line (a look's
        /// mean x), its third value (the mean z of a look's line) and whether a known wall holds it.
        /// </summary>
        private static List<(int Up, int Down, HashSet<int> Cross, (int Segment, float Level, float Z, bool Held) Dry)> Split(
            List<int> bodies, List<(int, float, float, bool)?> gaps, List<int> runs, bool[] edge)
        {
            var cuts = new List<(int Up, int Down, HashSet<int> Cross, (int Segment, float Level, float Z, bool Held) Dry)>();
            int count = bodies.Count;
            var kept = new List<int>();
            for (int i = 0; i < count; i++)
            {
                bool inside = i > 0 && i < count - 1 && runs[i] * 0.5f < Series;
                if (!inside) kept.Add(i);
            }
            for (int a = 0; a + 1 < kept.Count; a++)
            {
                int i = kept[a], j = kept[a + 1];
                if (bodies[i] == bodies[j]) continue;
                // A water met again further on, or seen before, holds everything between.
                bool again = false;
                for (int p = 0; p <= i && !again; p++)
                    for (int q = j; q < count && !again; q++)
                        again = bodies[p] == bodies[q];
                if (again) continue;
                (int, float, float, bool)? dry = null;
                for (int k = j; k > i && dry == null; k--) dry = gaps[k];
                if (dry == null) continue;
                var cross = new HashSet<int>();
                for (int k = i + 1; k < j; k++) cross.Add(bodies[k]);
                var g = dry.Value;
                cuts.Add((bodies[i], bodies[j], cross, (g.Item1, g.Item2, g.Item3, g.Item4)));
            }
            return cuts;
        }

        /// <summary>Labels the open cells of a w × h grid by 4-connected body, -1 for closed
        /// cells; the number of bodies.</summary>
        private static int Label(int w, int h, Func<int, bool> open, int[] body)
        {
            int bodies = 0;
            for (int c = 0; c < w * h; c++) body[c] = -1;
            var queue = new Queue<int>();
            for (int s = 0; s < w * h; s++)
            {
                if (body[s] >= 0 || !open(s)) continue;
                body[s] = bodies;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int v = queue.Dequeue();
                    for (int i = 0; i < 4; i++)
                    {
                        int c = KeptPoolsServer.Beside(w, h, v, i);
                        if (c < 0) continue;
                        if (body[c] >= 0 || !open(c)) continue;
                        body[c] = bodies;
                        queue.Enqueue(c);
                    }
                }
                bodies++;
            }
            return bodies;
        }

        /// <summary>
        /// A known site's wall against the look: the wall cells standing lower than stamped are
        /// broken, and the openings they make (a gap, or a hole under wall still standing) are
        /// put on the record; a wall whole again is mended. A site read from the file is taken at
        /// its first look: kept (and stamped again) while its wall stands, lost when none of it
        /// does and its pool isn't draining through a breach.
        /// </summary>
        private static void Check(Site s, Cofferdams.Raster g, double? at)
        {
            double clock = at ?? HydrologyClock.Now;
            Dams.Dam d = Walled(s);
            if (d.Wall == null || s.Stamp == null || s.Stamp.Length != d.Wall.Length || g.Shut == null) return;
            var broken = new List<int>();
            var pass = new List<float>();
            var roof = new List<float>();
            var over = new List<float>();
            var stands = new List<int>();
            var walled = new HashSet<int>();
            int seen = 0, standing = 0, raised = 0;
            for (int i = 0; i < d.Wall.Length; i++)
            {
                if (!d.Wall[i]) continue;
                int c = g.CellAt(d.BX0 + (i % d.BW + 0.5f) * 0.5f, d.BZ0 + (i / d.BW + 0.5f) * 0.5f);
                if (c < 0) continue;
                seen++;
                walled.Add(c);
                float top = g.Shut[c];
                bool covered = g.Covered == null || g.Covered[c];
                if (covered && top > s.Stamp[i] + 0.05f) raised++;
                if (covered && top >= s.Stamp[i] - 0.05f) { standing++; stands.Add(i); continue; }
                broken.Add(i);
                pass.Add(top);
                roof.Add(g.Roof != null && !float.IsNaN(g.Roof[c]) ? g.Roof[c] : float.PositiveInfinity);
                over.Add(g.RoofTop != null && !float.IsNaN(g.RoofTop[c]) ? g.RoofTop[c] : float.PositiveInfinity);
            }
            if (seen == 0) return;
            // A door set into the wall (on its cells, as GatesOf takes them) that isn't one of its gates has the
            // dam stamped again, to take it as one.
            if (d.Whole && g.Doors != null && d.Gates.Length < Dams.MaxGates && g.Doors.Any(o => !d.Gates.Any(k => k.Owner == o.Id.UserID && k.Piece == o.Id.ID) &&
                o.Cells.Any(walled.Contains)))
                s.Reshape = true;
            if (s.Unchecked)
            {
                s.Unchecked = false;
                if (standing > 0) s.Reshape = true;
                else if (d.Whole || !d.Holds) s.Lost = true;
            }
            s.Down = standing == 0;
            // A wall built higher than stamped is stamped again.
            if (raised > 0) s.Reshape = true;
            Settings(s, g, clock);
            // The broken cells through from its pond to the water below first: a whole dam is
            // breached by those alone, not by an opening between other waters by its wall.
            int face = Through(d, broken, pass, roof, over);
            var o = Openings.Of(d, broken, pass.ToArray(), roof.ToArray(), s.Stamp, face, over.ToArray());
            bool open = o.Gap > 0 || o.Hole > 0;
            if (open && (d.Whole || o.Moved(d)))
            {
                bool was = d.Whole;
                void Apply() { o.Into(d); if (was) d.BrokenAt = clock; }
                if (d.Holds) Checkpoint(d, clock, d.Pool.Q, _ => Apply()); else Apply();
                if (d.Holds) Checked(s, was ? After.Breach : After.Widened, clock);
                dirty = true;
                if (!testing) Say(d.X, d.Z, Invariant($"dam {d.Id}'s wall ") + (was ? "breached" : "broken further") + Invariant($": a {d.Gap:0.0} m gap to {d.Sill:0.00}") + (d.HoleWidth > 0f ? Invariant($", a {d.HoleWidth:0.0} m hole under its wall from {d.HoleSill:0.00} to {d.HoleSoffit:0.00}") : ""));
            }
            else if (!open && !d.Whole && standing > 0 && broken.Count == 0)
            {
                void Mend() { d.BrokenAt = -1; d.Gap = d.Sill = d.GapX = d.GapZ = 0f; d.HoleWidth = d.HoleSill = d.HoleSoffit = d.HoleX = d.HoleZ = 0f; }
                if (d.Holds) Checkpoint(d, clock, d.Pool.Q, _ => Mend()); else Mend();
                if (d.Holds) Checked(s, After.Mended, clock);
                dirty = true;
                if (!testing) Say(d.X, d.Z, Invariant($"dam {d.Id}'s wall whole again"));
            }
            // A breached pond standing in the pool below, none of its own wall apart from that
            // pool's: handed to it.
            if (s.Into == null && Joins(s, d, stands, clock) is Site into)
            {
                s.Into = into;
                s.IntoAt = double.NaN;
            }
        }

    }
}
