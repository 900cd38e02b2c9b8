using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // Breakwaters: a lee is a place the waves to leeward have calmed. Where a player's build -- or the
    // land, with NaturalShelter on -- stands between a corner and the stretch of water upwind of it, the
    // corner rides progressively less of the waving sea. Valheim shapes its waves from one depth at each
    // of the four corners of a water sheet (WaterVolume.m_normalizedDepth, the material's _depth array),
    // so the depths each sheet was made with are recorded and written back scaled down toward the lee.
    //
    // The lee reaches 128 m from a corner, probed 1 m a step, and is judged per bearing round each
    // corner (twenty-four ways), weighted toward the one the wind comes from, so a wind that turns
    // finds the other ways already judged. Valheim shapes its waves only at the corners of each 64 m
    // zone, so the calm shows across a harbour-sized basin rather than in the lee of one short wall;
    // NaturalShelter (off by default) counts the land as it is.
    internal static class Breakwaters
    {
        private static readonly int DepthId = Shader.PropertyToID("_depth");
        private static readonly Dictionary<WaterVolume, float[]> made =
            new Dictionary<WaterVolume, float[]>();
        private static readonly Dictionary<WaterVolume, Sheet> sheets =
            new Dictionary<WaterVolume, Sheet>();
        private static readonly Dictionary<long, Corner> corners = new Dictionary<long, Corner>();
        private static readonly Dictionary<long, Ground> grounds = new Dictionary<long, Ground>();
        private static List<Corner> order = new List<Corner>();
        private static float sea = 30f;

        internal static ConfigEntry<float> Strength;
        internal static ConfigEntry<bool> Natural;
        private const float Reach = 128f;
        private const float Step = 1f;
        private const int Ways = 24;
        private const float Leak = 0.01f;
        private const float Ease = 0.05f;
        private const float Clear = 1f;
        private const float Rescan = 3f;
        // The margin round a built piece's footprint, and the shortest footprint that counts.
        private const float Pad = 1.5f;
        private const float Post = 1.5f;
        // A corner this far from the camera passes as settled at once; nearer ones ease from the game's own sea.
        private const float Seen = 150f;
        // Milliseconds of work per update.
        private const float Budget = 0.5f;
        private static bool? crest;
        private static float[] raster;
        private static float nextGather;
        private static float nextApply;
        private static float lastApply;
        private static int mask;
        private static bool looked;
        private static bool broken;
        private static bool saidOn;
        private static bool saidCrest;
        private static Collider[] hits = new Collider[4096];
        private static AccessTools.FieldRef<WaterVolume, float[]> depthOf;
        private static AccessTools.FieldRef<WaterVolume, float> oneDepthOf;
        private static AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> buildOf;

        internal static void Bind(ConfigFile config)
        {
            Strength = config.Bind("Currents", "Breakwaters", 1f,
                "Calmer waves in the lee of what players build: walls and other built pieces standing in the water, and ground raised above it, keep "
                + "out the waves coming from upwind (Valheim's waves run with the wind), most just behind them, less further back, none past "
                + "128 m. Valheim shapes its waves only at the corners of each 64 m zone, so the calm shows across a harbour-sized basin, "
                + "not behind one short wall. Boats ride the same calmer waves that are drawn. 1 = all the shelter worked out, 0 = off (the game's own waves). Not under CalvavexWater.");
            Natural = config.Bind("Currents", "NaturalShelter", false,
                "With Breakwaters: the land as the world made it calms the waves in its lee too (islands, headlands, river banks), not only what "
                + "players built. It changes the waves near land everywhere, so it's off by default.");
        }

        private static bool Look()
        {
            // Runs once. Nothing here clears broken, so after a failure or an error in Update the
            // feature stays off for the run.
            if (looked) return !broken;
            looked = true;
            try
            {
                depthOf = AccessTools.FieldRefAccess<WaterVolume, float[]>("m_normalizedDepth");
                oneDepthOf = AccessTools.FieldRefAccess<WaterVolume, float>("m_oneDepth");
            }
            catch (Exception e)
            {
                broken = true;
                Status.Write("breakwaters: off (this Valheim's water keeps its wave depth differently: "
                    + e.GetBaseException().Message + ")");
                return false;
            }
            // Optional: with no build data, Scan falls back to the world generator.
            try { buildOf = AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData"); }
            catch (Exception) { buildOf = null; }
            return true;
        }

        internal static void Update(float now)
        {
            if (ZoneSystem.instance == null || !Look()) return;
            if (!crest.HasValue)
                crest = Chainloader.PluginInfos.ContainsKey("com.calvavex.valheim.water");
            if (crest.Value)
            {
                // CalvavexWater draws the water surface itself, so the game's wave depths are not shown.
                made.Clear();
                if (!saidCrest && Strength.Value > 0f)
                {
                    saidCrest = true;
                    Status.Write("breakwaters: off: CalvavexWater draws the sea (Crest), so Dalvavo leaves the waves to it");
                }
                return;
            }
            sea = ZoneSystem.instance.m_waterLevel;
            var on = Strength.Value > 0f;
            try
            {
                if (now >= nextGather)
                {
                    nextGather = now + 1f;
                    Gather();
                }
                // The wind comes from EnvMan, which is missing before a world is up.
                if (on && EnvMan.instance != null) Work(now);
                if (now >= nextApply)
                {
                    // Seconds since the last write: the eases below are per second.
                    var dt = Mathf.Clamp(now - lastApply, 0f, 1f);
                    lastApply = now;
                    nextApply = now + 0.1f;
                    Apply(on, dt);
                }
            }
            catch (Exception e)
            {
                broken = true;
                Status.Write("breakwaters: off after an error (" + e.GetBaseException().Message + "); the game's own waves are back");
                // Shown = Clear writes every sheet back to the depths it was made with.
                Release();
            }
        }

        private static void Release()
        {
            foreach (var c in corners.Values) c.Shown = Clear;
            foreach (var s in sheets.Values)
            {
                try { Write(s); }
                catch (Exception) { }
            }
        }

        // The sheets, their corners and the ground under them, once a second: sheets that are gone
        // are dropped, new ones adopted, and the corners ordered nearest the player first.
        private static void Gather()
        {
            // Destroyed Unity objects compare equal to null.
            if (made.Keys.Any(v => v == null))
            {
                foreach (var v in made.Keys.Where(v => v == null).ToList()) made.Remove(v);
            }
            foreach (var v in sheets.Keys.Where(v => v == null || !TideLevels.IsSheet(v)).ToList()) sheets.Remove(v);
            foreach (var kv in made)
            {
                var v = kv.Key;
                if (sheets.ContainsKey(v) || !TideLevels.IsSheet(v) || v.m_heightmap == null || v.m_waterSurface == null) continue;
                var hm = v.m_heightmap;
                // The heightmap is centred on its transform, so X0 and Z0 are its low corner.
                var edge = hm.m_width * hm.m_scale;
                var p = hm.transform.position;
                sheets[v] = new Sheet
                {
                    Volume = v, Made = kv.Value, Pushed = v.m_waterSurface.sharedMaterial,
                    X0 = p.x - edge / 2f, Z0 = p.z - edge / 2f, Size = edge,
                };
            }
            foreach (var c in corners.Values) c.Used = false;
            foreach (var s in sheets.Values)
            {
                for (int i = 0; i < 4; i++)
                {
                    s.Corners[i] = null;
                    // The negated test also skips a NaN depth.
                    if (!(s.Made[i] > 0f)) continue; // no waves at this corner to calm
                    // Corner order: 0 is (X0, Z0+Size), 1 is (X0+Size, Z0+Size), 2 is (X0+Size,
                    // Z0), 3 is (X0, Z0). At depends on this layout.
                    var x = i == 0 || i == 3 ? s.X0 : s.X0 + s.Size;
                    var z = i < 2 ? s.Z0 + s.Size : s.Z0;
                    // Keyed by the rounded position, so sheets meeting at a corner share one
                    // Corner and show the same depth there.
                    var key = CurrentField.Key(Mathf.RoundToInt(x), Mathf.RoundToInt(z));
                    if (!corners.TryGetValue(key, out Corner c)) corners[key] = c = new Corner(x, z);
                    c.Used = true;
                    s.Corners[i] = c;
                }
                var hm = s.Volume.m_heightmap;
                var zone = ZoneSystem.GetZone(hm.transform.position);
                var zk = CurrentField.Key(zone.x, zone.y);
                // A replaced heightmap in the same zone gets a fresh Ground, read from scratch.
                if (!grounds.TryGetValue(zk, out Ground g) || g.Map != hm)
                {
                    grounds[zk] = new Ground
                    {
                        Map = hm, Scale = hm.m_scale, N = hm.m_width + 1,
                        X0 = s.X0, Z0 = s.Z0, Cells = Mathf.Max(1, Mathf.RoundToInt(s.Size)),
                    };
                }
            }
            foreach (var k in corners.Where(c => !c.Value.Used).Select(c => c.Key).ToList()) corners.Remove(k);
            foreach (var k in grounds.Where(g => g.Value.Map == null).Select(g => g.Key).ToList())
            {
                // Corners near a vanished ground are judged again without it.
                Invalidate(grounds[k]);
                grounds.Remove(k);
            }
            var player = Player.m_localPlayer != null ? (Vector3?)Player.m_localPlayer.transform.position : null;
            // Nearest first, so the budget in Work goes to the corners the player is near.
            order = player == null
                ? corners.Values.ToList()
                : corners.Values.OrderBy(c => (c.X - player.Value.x) * (c.X - player.Value.x)
                    + (c.Z - player.Value.z) * (c.Z - player.Value.z)).ToList();
        }

        private static void Work(float now)
        {
            var began = Stopwatch.GetTimestamp();
            // Example: with a 10 MHz Stopwatch, 0.5 ms is 5000 ticks.
            var ticks = (long)(Budget / 1000.0 * Stopwatch.Frequency);
            var fresh = false;
            foreach (var g in grounds.Values) fresh |= !g.Looked && g.Map != null;
            var turn = 0;
            foreach (var g in grounds.Values)
            {
                // While any ground is unread, unread grounds are scanned until the budget runs
                // out. Otherwise at most two due grounds are scanned. Either way at least one scan
                // happens per call.
                if (turn > 0 && ((!fresh && turn >= 2)
                    || Stopwatch.GetTimestamp() - began > ticks)) break;
                if ((fresh ? !g.Looked : now >= g.Due) && g.Map != null)
                {
                    Scan(g, now);
                    turn++;
                }
            }
            // A corner judged now would treat every unscanned zone as open water.
            if (fresh) return; // no lee is judged until every ground has been looked at
            var wind = EnvMan.instance.GetWindDir();
            if (wind.x * wind.x + wind.z * wind.z < 0.000001f) return;
            // GetWindDir points where the wind goes. Negating it gives the bearing it comes from,
            // counted from +x toward +z, the same way Ray lays out its bearings.
            var up = Mathf.Atan2(-wind.z, -wind.x) * Mathf.Rad2Deg; // the bearing the wind comes from
            foreach (var c in order)
            {
                for (int i = 0; i < Ways; i++)
                {
                    // Judged ways keep their value until Forget, so a turning wind only adds rays
                    // for the ways newly within 90 degrees of upwind.
                    if (!float.IsNaN(c.Live[i]) || Weight(i, up) <= 0f) continue;
                    Ray(c, i);
                    // The budget is checked after each ray, so at least one ray runs per call.
                    if (Stopwatch.GetTimestamp() - began > ticks) return;
                }
            }
        }

        // The ground's heights as the heightmap has them now, and once the heights it was made with
        // (the build data's base heights, or the world generator's), then the built pieces standing in
        // the water. Any change pulls back the lees of the corners in reach.
        private static void Scan(Ground g, float now)
        {
            // Due and Looked are set before anything can fail, so a failing ground is retried
            // after Rescan rather than every update. With Live null it reads as open water.
            g.Due = now + Rescan;
            g.Looked = true;
            var hm = g.Map;
            var n = g.N;
            var first = g.Live == null;
            try
            {
                var y = hm.transform.position.y;
                var live = g.Live ?? new float[n * n];
                for (int a = 0; a < n; a++)
                {
                    for (int b = 0; b < n; b++)
                    {
                        var top = hm.GetHeight(b, a) + y;
                        // Here first turns into "changed": any vertex moving by more than Leak
                        // pulls back the lees nearby.
                        if (first || Math.Abs(live[a * n + b] - top) > Leak) { live[a * n + b] = top; first = true; }
                    }
                }
                g.Live = live;
                if (g.Made == null)
                {
                    var first0 = new float[n * n];
                    // The base heights are used only when there is exactly one per vertex.
                    // Otherwise the world generator's height at that point is used.
                    var under = buildOf?.Invoke(hm)?.m_baseHeights;
                    for (int a = 0; a < n; a++)
                        for (int b = 0; b < n; b++)
                            first0[a * n + b] = under != null && under.Count == n * n
                                ? under[a * n + b] + y
                                : WorldGenerator.instance.GetHeight(g.X0 + b * g.Scale, g.Z0 + a * g.Scale);
                    g.Made = first0;
                }
            }
            catch (Exception) { g.Live = null; return; }
            // Compound |= always calls Pieces, which refreshes g.Built even when the heights
            // already changed, so it must not become a short-circuit ||.
            first |= Pieces(g);
            if (first) Invalidate(g);
        }

        // The tops of the player-built pieces standing at sea level over this ground, one per metre cell,
        // over the rectangle each piece's footprint spans (turned with the piece, padded by Pad). Free
        // rigid bodies and anything on a ship do not count; a piece Screens hides sinks toward the sea.
        // Returns true only when a cell changed by more than Leak, or the pieces came or went.
        private static bool Pieces(Ground g)
        {
            var n = g.Cells;
            // One buffer is shared by every ground; Built keeps its own copy.
            if (raster == null || raster.Length != n * n) raster = new float[n * n];
            for (int i = 0; i < raster.Length; i++) raster[i] = float.NegativeInfinity;
            if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            var half = n / 2f;
            // The box spans sea - 1.5 to sea + 0.5, so only colliders crossing that band are
            // counted. The Pad margin takes in pieces just outside the zone.
            var c = new Vector3(g.X0 + half, sea - 0.5f, g.Z0 + half);
            // At most hits.Length (4096) colliders are looked at per ground.
            var count = Physics.OverlapBoxNonAlloc(c, new Vector3(half + Pad, 1f, half + Pad),
                hits, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
            var any = false;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit == null) continue;
                var body = hit.attachedRigidbody;
                if (body != null && !body.isKinematic) continue;
                if (hit.GetComponentInParent<Ship>() != null) continue;
                var piece = hit.GetComponentInParent<Piece>();
                // A creator of 0 marks a piece that was not player-built.
                if (piece == null || piece.GetCreator() == 0) continue;
                if (!Obstacles.Footprint(hit, out var center, out var axis, out var long_, out var wide)) continue;
                if (long_ < Pad) continue; // too short to shelter anything
                var tilt = hit.bounds.max.y;
                var ahead = 0.5f * long_ + Pad;
                var across = 0.5f * wide + Pad;
                if (Screens.On && Screens.Of(piece.GetComponent<ZNetView>(), sea, out var hid, out _))
                    tilt = sea - 1f + (tilt - (sea - 1f)) * (1f - hid);
                // These are the axis-aligned half-extents of the turned rectangle. Along x they
                // are ahead and across; at 45 degrees each is about 0.71 * (ahead + across).
                var half_ = Math.Abs(axis.x) * ahead + Math.Abs(axis.y) * across;
                var across_ = Math.Abs(axis.y) * ahead + Math.Abs(axis.x) * across;
                var x0 = Math.Max(0, (int)Math.Floor(center.x - half_ - g.X0));
                var x1 = Math.Min(n - 1, (int)Math.Floor(center.x + half_ - g.X0));
                var z0 = Math.Max(0, (int)Math.Floor(center.z - across_ - g.Z0));
                var z1 = Math.Min(n - 1, (int)Math.Floor(center.z + across_ - g.Z0));
                for (int a = z0; a <= z1; a++)
                {
                    for (int b = x0; b <= x1; b++)
                    {
                        var px = g.X0 + b + 0.5f - center.x;
                        var pz = g.Z0 + a + 0.5f - center.z;
                        var along = px * axis.x + pz * axis.y;
                        var across2 = pz * axis.x - px * axis.y;
                        // The exact test runs in the piece's own frame, which trims the bounding
                        // box's corners.
                        if (Math.Abs(along) > ahead || Math.Abs(across2) > across) continue;
                        // Where pieces overlap, the highest top in a cell wins.
                        if (tilt <= raster[a * n + b]) continue;
                        raster[a * n + b] = tilt;
                        any = true;
                    }
                }
            }
            // With no piece found, this returns true and clears Built only when pieces stood here
            // before; if there were none before either, it returns false.
            if (!any) return g.Built != null && (g.Built = null) == null; // every piece that stood here is gone
            if (g.Built == null) { g.Built = (float[])raster.Clone(); return true; }
            for (int i = 0; i < raster.Length; i++)
            {
                var was = g.Built[i];
                var now = raster[i];
                // Without was == now, two empty cells (both negative infinity) would count as
                // changed, because their difference is NaN and NaN <= Leak is false.
                if (was == now || Math.Abs(was - now) <= Leak) continue;
                Array.Copy(raster, g.Built, raster.Length);
                return true;
            }
            return false;
        }

        // Every corner whose lee this ground could have changed, pulled back to be judged again.
        private static void Invalidate(Ground g)
        {
            var side = g.Cells;
            foreach (var c in corners.Values)
                if (c.X >= g.X0 - Reach && c.X <= g.X0 + side + Reach
                    && c.Z >= g.Z0 - Reach && c.Z <= g.Z0 + side + Reach) c.Forget();
        }

        // One way round a corner out to the reach: how much the ground as it stands (with the built
        // pieces) and the ground as it was made block, tapering with distance.
        private static void Ray(Corner c, int d)
        {
            var bearing = d * 360f / Ways * Mathf.Deg2Rad;
            var lx = Mathf.Cos(bearing);
            var lz = Mathf.Sin(bearing);
            var big = 0f;
            var smallPieces = 0f;
            Ground at = null;
            int zoneX = int.MinValue, zoneY = int.MinValue;
            for (int s = 1; s * Step <= Reach; s++)
            {
                var off = s * Step;
                // Quadratic falloff: 1 at the corner, 0.75 at 64 m, 0 at 128 m.
                var taper = 1f - off / Reach * (off / Reach);
                // Taper only falls and Block is at most 1, so once the taper is no bigger than
                // both maxima, neither can grow and the rest of the ray can be skipped.
                if (taper <= Math.Min(big, smallPieces)) break;
                var x = c.X + lx * off;
                var z = c.Z + lz * off;
                var zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
                if (zone.x != zoneX || zone.y != zoneY)
                {
                    zoneX = zone.x;
                    zoneY = zone.y;
                    grounds.TryGetValue(CurrentField.Key(zoneX, zoneY), out at);
                }
                // Ground that is missing or not yet read counts as open water.
                if (at == null || at.Live == null || at.Made == null) continue;
                // The nearest heightmap vertex: the added 0.5 rounds to it.
                var gx = Mathf.Clamp(Mathf.FloorToInt((x - at.X0) / at.Scale + 0.5f), 0, at.N - 1);
                var gz = Mathf.Clamp(Mathf.FloorToInt((z - at.Z0) / at.Scale + 0.5f), 0, at.N - 1);
                var land = at.Live[gz * at.N + gx];
                var madeUp = at.Made[gz * at.N + gx];
                if (at.Built != null)
                {
                    // One built cell is one metre, read whole rather than blended with its neighbours.
                    var cx = Mathf.Clamp(Mathf.FloorToInt(x - at.X0), 0, at.Cells - 1);
                    var cz = Mathf.Clamp(Mathf.FloorToInt(z - at.Z0), 0, at.Cells - 1);
                    var built = at.Built[cz * at.Cells + cx];
                    land = Math.Max(land, built);
                }
                big = Math.Max(big, Block(land) * taper);
                smallPieces = Math.Max(smallPieces, Block(madeUp) * taper);
            }
            // Stored as openness: 1 is open, 0 is fully blocked.
            c.Live[d] = 1f - big;
            c.Made[d] = 1f - smallPieces;
        }

        // How much a top at this height blocks: nothing a metre below the sea, all of it a metre above.
        private static float Block(float top) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(sea - 1f, sea + 1f, top));

        // How much a way counts: the square of its cosine to the upwind bearing, nothing at right
        // angles to it or beyond.
        private static float Weight(int d, float up)
        {
            var cos = Mathf.Cos(Mathf.DeltaAngle(d * 360f / Ways, up) * Mathf.Deg2Rad);
            // Example: a way 45 degrees off upwind weighs 0.5. With 24 ways, at most eleven count,
            // those within 75 degrees of upwind.
            return cos <= 0.0001f ? 0f : cos * cos;
        }

        private static float Target(Corner c, float up)
        {
            float sum = 0f, lands = 0f, pieces = 0f;
            for (int i = 0; i < Ways; i++)
            {
                var w = Weight(i, up);
                if (w <= 0f) continue;
                // While any counted way is unjudged there is no target, and the corner keeps its
                // last one.
                if (float.IsNaN(c.Live[i])) return float.NaN;
                sum += w;
                lands += w * c.Live[i] * c.Live[i];
                pieces += w * c.Made[i] * c.Made[i];
            }
            if (sum <= 0f) return float.NaN;
            var madeUp = Natural.Value ? 1f : pieces / sum;
            // The lee is measured against the ground as made, so land that was always there calms
            // nothing unless NaturalShelter sets the made term to 1. Example: lands/sum 0.25 and
            // made 1 give sqrt(0.26 / 1.01), about 0.51. Leak keeps a corner boxed in by made land
            // (both terms 0) at speed 1.
            var speed = Mathf.Sqrt((lands / sum + Leak) / (madeUp + Leak));
            // Min(1, speed) means removed land never raises waves above the game's. Strength is
            // clamped to 0..1; at Strength 0.5 a speed of 0.51 gives a target of about 0.75.
            return 1f - Mathf.Clamp01(Strength.Value) * (1f - Math.Min(1f, speed));
        }
        #region the sea as the lee speaks it

        // Every 0.1 s: each corner's target from its judged ways, eased toward at Ease per second,
        // then written to the sheets.
        private static void Apply(bool on, float dt)
        {
            var player = Utils.GetMainCamera();
            var wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
            var blowing = wind.x * wind.x + wind.z * wind.z >= 0.000001f;
            var up = Mathf.Atan2(-wind.z, -wind.x) * Mathf.Rad2Deg;
            foreach (var c in corners.Values)
            {
                if (!on) { c.Target = Clear; }
                else if (blowing)
                {
                    var t = Target(c, up);
                    if (!float.IsNaN(t))
                    {
                        c.Target = t;
                    }
                }
                // A corner never judged is not shown, and Write gives it the made depth.
                if (float.IsNaN(c.Target)) continue;
                if (float.IsNaN(c.Shown)) // never shown: far away it settles at once, nearby it eases from the game's own sea
                {
                    var far = player == null || (player.transform.position
                        - new Vector3(c.X, sea, c.Z)).sqrMagnitude > Seen * Seen;
                    // Example: beyond 150 m the corner snaps to its target; nearer, it starts at
                    // 1, the game's own sea.
                    c.Shown = far ? c.Target : Clear;
                }
                // At 0.05 per second, easing from 1 to 0.5 takes ten seconds.
                c.Shown = Mathf.MoveTowards(c.Shown, c.Target, Ease * dt);
                if (on && !saidOn && c.Shown < 0.99f)
                {
                    saidOn = true;
                    Status.Write(FormattableString.Invariant($"breakwaters: the waves are calmer in a lee, first at ({c.X:0}, {c.Z:0}) (x{c.Target:0.00} of the game's there){(Natural.Value ? "; the land counts too (NaturalShelter)" : "")}"));
                }
            }
            foreach (var s in sheets.Values) Write(s);
        }

        private static void Write(Sheet s)
        {
            var v = s.Volume;
            if (v == null) return;
            var depth = depthOf(v);
            var touched = false;
            for (int i = 0; i < 4; i++)
            {
                var c = s.Corners[i];
                // The depth the sheet was made with, scaled by what its corner shows.
                var basin = c != null && !float.IsNaN(c.Shown) ? s.Made[i] * c.Shown : s.Made[i];
                if (depth[i] != basin) { depth[i] = basin; touched = true; }
                // Touched stays set once any corner was written away from the game's depth.
                s.Touched |= s.Made[i] != basin;
            }
            // Only sheets shaped by the global wind get their material updated.
            var mat = v.m_waterSurface == null || !v.m_useGlobalWind ? null : v.m_waterSurface.sharedMaterial;
            // Nothing is pushed when the depths are unchanged and the material is the same as last
            // time. A new material on a sheet that was ever changed gets the depths again.
            if (!touched && (mat == s.Pushed || !s.Touched))
            {
                s.Pushed = mat;
                return;
            }
            // All four depths equal give that single value; any difference gives -1.
            oneDepthOf(v) = depth[0].Equals(depth[2]) && depth[1].Equals(depth[3]) && depth[0].Equals(depth[1])
                                ? depth[0] : -1f;
            if (mat != null) mat.SetFloatArray(DepthId, depth);
            s.Pushed = mat;
        }
        #endregion
        /// <summary>Lee amount, the depth factor now and the one the game made, at one spot over the water,
        /// the made one interpolated between the sheet's corners.</summary>
        private static bool At(Vector3 at, out float shelter, out float now, out float game)
        {
            shelter = now = game = 0f;
            var v = TideLevels.SeaSheet(at);
            if (v == null) return false;
            now = v.Depth(at);
            game = now; // no lee: the game's own waves
            if (!sheets.TryGetValue(v, out Sheet s)) return true;
            var lx = Mathf.Clamp01((at.x - s.X0) / s.Size);
            var lz = Mathf.Clamp01((at.z - s.Z0) / s.Size);
            // Bilinear over the corner layout set in Gather. At the centre of the sheet this gives
            // the mean of the four made depths.
            game = Mathf.Lerp(Mathf.Lerp(s.Made[3], s.Made[2], lx), Mathf.Lerp(s.Made[0], s.Made[1], lx), lz);
            // Example: made 0.8 and now 0.6 give a shelter of 0.25.
            shelter = game > 0.0001f ? Mathf.Clamp01(1f - now / game) : 0f;
            return true;
        }

        internal static float ShelterAt(Vector3 at) => At(at, out var s, out _, out _) ? s : 0f;

        /// <summary>The wave depth factor here as it is now, clamped to 0..1.</summary>
        internal static float FactorAt(Vector3 at)
        {
            return At(at, out _, out var now, out var game) ? Mathf.Clamp01(now) : 0f;
        }

        /// <summary>One line describing the lee when the spot is calmer than the game's own sea.</summary>
        internal static string Describe(Vector3 at)
        {
            if (!At(at, out var s, out var now, out var game) || s < 0.005f) return null;
            var wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
            var from = wind.x * wind.x + wind.z * wind.z >= 0.000001f
                ? " coming from " + Commands.Compass(new Vector2(-wind.x, -wind.z)) : "";
            return FormattableString.Invariant($"waves: {s * 100f:0}% lower here in a lee (breakwaters; the waves{from}): the game's depth factor {game:0.00}, now {now:0.00}{(Natural.Value ? "; the land counts too" : "")}");
        }

        // Forget the sheets, corners and ground of the session.
        internal static void Reset()
        {
            sheets.Clear();
            corners.Clear();
            grounds.Clear();
            order = new List<Corner>();
            // Made is filled only when a sheet starts, so live entries are kept; sheets that still
            // exist are adopted again on the next Gather.
            foreach (var key in made.Keys.Where(v => v == null).ToList()) made.Remove(key);
            nextGather = nextApply = lastApply = 0f;
            saidOn = false;
        }
        #region the corner's picture of the sea, and the sheet's

        // One corner's state: what each way round it blocks (NaN while not judged), the target the
        // wind makes of them, and what is shown now.
        private sealed class Corner
        {
            public float X, Z;
            public bool Used;
            public readonly float[] Live = new float[Ways], Made = new float[Ways];
            public float Target = float.NaN, Shown = float.NaN;

            public Corner(float x, float z)
            {
                X = x;
                Z = z;
                Forget();
            }

            // Every way to be judged again.
            public void Forget()
            {
                for (int i = 0; i < Ways; i++) Live[i] = Made[i] = float.NaN;
            }
        }

        private sealed class Sheet
        {
            public WaterVolume Volume;
            public float[] Made;
            public Material Pushed;
            public bool Touched; // some corner has been written other than the game made it
            public float X0, Z0, Size;
            public readonly Corner[] Corners = new Corner[4];
        }

        private sealed class Ground
        {
            public Heightmap Map;
            public float X0, Z0, Scale;
            public int N, Cells;
            public float[] Live, Made, Built;
            public float Due;
            public bool Looked;
        }
        #endregion
        // Each waving-sea sheet's corner depths as the game made them, recorded when it starts.
        [HarmonyPatch(typeof(WaterVolume), "Start")]
        internal static class Started
        {
            private static bool Prepare() => AccessTools.Method(typeof(WaterVolume), "Start") != null;

            private static void Postfix(WaterVolume __instance)
            {
                // Batch mode builds no terrain.
                if (Application.isBatchMode || crest == true) return;
                // Only sheets with a heightmap, shaped by the global wind and with no forced
                // depth, are recorded. The Clone keeps the record apart from the array that Write
                // changes.
                if (__instance != null && __instance.m_heightmap != null
                    && __instance.m_useGlobalWind && __instance.m_forceDepth < 0f && Look())
                    made[__instance] = (float[])depthOf(__instance).Clone();
            }
        }
    }
}
