/*
 * Keeps a few fish at river-fish spots, in two stages driven by Update. On the first call for a
 * world, it snapshots the rivers, water level and holes on the main thread. A background task then
 * runs Find and indexes the spots into a grid of Near-sized cells. The task publishes the result
 * through the volatile spots field. Once spots exist, Stock runs every Every minutes, or on
 * Command, and fills each spot within Near of a player up to PerSpot fish. It records the ZDO ids
 * it made per spot in Spots.Placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Fish kept where river fish hold: the deepest water beside each swallow hole, the second point of each river, and the
    /// outside of each bend. The spots are found once a world, off the main thread; then, every few minutes, the spots near
    /// players are topped up with the biome's fish from the settings. They are kept, not spawned, so they are there when the
    /// player comes.
    /// </summary>
    internal static class Shoals
    {
        /// <summary>
        /// Set by Bind, which has to run before Update, Command or KindsFor reads any of these.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Every;
        internal static ConfigEntry<int> PerSpot;
        internal static ConfigEntry<string> Kinds;
        /// <summary>
        /// Minimum distance between two spots, and also the cell size of the grid Find uses to
        /// check it.
        /// </summary>
        const float Spacing = 80f;
        /// <summary>
        /// Stocking radius around a player, and also the cell size of Spots.Grid, so the 3×3 block
        /// of cells around a player covers the whole radius.
        /// </summary>
        const float Near = 250f;
        /// <summary>
        /// Spots this close to any player are skipped, so no fish appears within 40 m of one.
        /// </summary>
        const float Unseen = 40f;
        const float Bend = 35f;
        /// <summary>
        /// Claim drops candidate points shallower than this below the water level.
        /// </summary>
        const float MinDepth = 1.5f;

        /// <summary>
        /// Every fish made by Stock carries int 1 under this key; Marked.All and Marked.Remove find
        /// them by it.
        /// </summary>
        internal static readonly int Marker = "Dalvavo.fish".GetStableHashCode();

        // The spot a fish was kept for, so it is counted there again later.
        static readonly int SpotAt = "Dalvavo.fishSpotAt".GetStableHashCode();
        /// <summary>
        /// Parsed Kinds setting, keyed by lowercased biome name; rebuilt whenever the setting text
        /// differs from kindsRead.
        /// </summary>
        static readonly Dictionary<string, string[]> kinds = new Dictionary<string, string[]>();
        /// <summary>
        /// Written by the background task and read on the main thread, hence volatile.
        /// </summary>
        static volatile Spots spots;
        /// <summary>
        /// current is the world Update last saw; next is the time of the next check, reset to 0 on
        /// a world change so a new world is searched at once.
        /// </summary>
        static WorldGenerator current;
        static float next;
        /// <summary>
        /// True while a search task runs; Update returns early meanwhile, so only one search runs
        /// at a time.
        /// </summary>
        static volatile bool finding;
        static string kindsRead;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Fish", "Enabled", true, "Server: a few of the biome's fish are kept where river fish hold: deep pools on the outside of bends, where rivers join, and at swallow holes.");
            Every = config.Bind("Fish", "EveryMinutes", 20f, "Server: how often the spots near players are topped up (real minutes).");
            PerSpot = config.Bind("Fish", "PerSpot", 3, "Server: most fish kept at a spot.");
            Kinds = config.Bind("Fish", "Kinds", "Meadows: Fish1, Fish2; BlackForest: Fish2, Fish1; Swamp: Fish5; Mountain: Fish4_cave; Plains: Fish7; Mistlands: Fish9; DeepNorth: Fish10; AshLands: Fish11", "Server: which fish in which biome (prefab names; the first most often).");
        }

        // The spots that match the world in play; a world can end and another be made within the session.
        static Spots Found()
        {
            // The volatile field is read once, so the check and the return refer to the same
            // object.
            Spots s = spots;
            return s == null || s.World != WorldGenerator.instance ? null : s;
        }

        internal static void Update(float now, Func<Channel[]> rivers)
        {
            if (current != WorldGenerator.instance) { current = WorldGenerator.instance; next = 0f; }
            // Returns early when disabled, when next has not come yet, or while a search is
            // running.
            if (!Enabled.Value || now < next || finding) return;

            Spots here = Found();
            if (here == null)
            {
                // Finding the spots walks every river and hole, so it runs off the main thread; look again in half a minute.
                next = now + 30f;
                // Everything the task needs is captured here on the main thread; inside the task
                // only the captured world's GetHeight is called.
                Channel[] all = rivers();
                float ocean = ZoneSystem.instance.m_waterLevel;
                WorldGenerator seen = current;
                var holes = Rocks.Holes();
                // Set before Task.Run, so the next Update cannot start a second search before this
                // one begins.
                finding = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    // If Find throws, spots stays null and Update searches again once next passes;
                    // finally clears finding either way.
                    try
                    {
                        var list = Find(all, holes, ocean, seen);
                        var grid = new Dictionary<long, List<int>>();
                        for (int i = 0; i < list.Count; i++)
                        {
                            // Floor keeps negative coordinates in the right cell: x = -10, z = 600
                            // with Near 250 gives cell (-1, 2), not (0, 2).
                            long key = CurrentField.Key((int)Math.Floor(list[i].x / Near), (int)Math.Floor(list[i].z / Near));
                            if (!grid.TryGetValue(key, out List<int> cell)) grid[key] = cell = new List<int>();
                            cell.Add(i);
                        }
                        // Assigned as a whole object, so the main thread never sees a half-built
                        // set; Placed stays null until the first Stock.
                        spots = new Spots { World = seen, At = list, Grid = grid };
                        Status.Write($"fish: {list.Count} spots where river fish hold");
                    }
                    catch (Exception e) { Status.Write($"fish failed: {e}"); }
                    finally { finding = false; }
                });
                return;
            }

            // With no peers and no local player there is no one to stock for, so it looks again in
            // a minute.
            if (ZNet.instance.GetPeers().Count == 0 && Player.m_localPlayer == null) { next = now + 60f; return; }
            // Every is held to at least one minute; the default 20 gives next = now + 1200
            // seconds.
            next = now + Math.Max(1f, Every.Value) * 60f;
            Stock(here);
        }

        /// <summary>"remove" takes away every kept fish; anything else tops up the spots near players now.</summary>
        internal static void Command(string what)
        {
            Spots here = Found();
            if (what == "remove")
            {
                // Deletes every marked fish and clears the per-spot record, so the next Stock
                // counts from zero; Placed may still be null if Stock never ran.
                int n = Marked.Remove(Marker);
                if (here != null) here.Placed?.Clear();
                Status.Write($"fish: removed {n}");
                return;
            }

            if (here == null) { Status.Write("fish: still finding where they hold; try again in a minute"); return; }
            Stock(here);
        }

        // Deep water beside each hole, at each river's second point and on the outside of each bend; no two spots closer than Spacing.
        static List<Vector3> Find(Channel[] rivers, List<Vector2> holes, float ocean, WorldGenerator world)
        {
            var found = new List<Vector3>();
            var taken = new Dictionary<long, List<int>>();
            // The first claim wins, so spots by holes go in first, then each river's second point,
            // then bends in order. Because the claim cells are Spacing wide, any earlier spot
            // within Spacing lies in the 3×3 block checked.
            void Claim(Vector2 p, float depth)
            {
                if (depth < MinDepth) return;
                int ex = (int)Math.Floor(p.x / Spacing), ez = (int)Math.Floor(p.y / Spacing);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!taken.TryGetValue(CurrentField.Key(ex + dx, ez + dz), out List<int> cell)) continue;
                        if (cell.Any(i => (new Vector2(found[i].x, found[i].z) - p).sqrMagnitude < Spacing * Spacing)) return;
                    }
                }
                long at = CurrentField.Key(ex, ez);
                if (!taken.TryGetValue(at, out List<int> mine)) taken[at] = mine = new List<int>();
                mine.Add(found.Count);
                // y holds the depth capped at 6 m, not a height.
                found.Add(new Vector3(p.x, Math.Min(depth, 6f), p.y));
            }
            // Positive where the generated ground lies below the water level.
            float Depth(Vector2 p) => ocean - world.GetHeight(p.x, p.y);
            foreach (Vector2 hole in holes)
            {
                Vector2 spot = hole;
                float deepest = 0f;
                // 16 directions 22.5° apart at 3, 6.5 and 10 m, 48 samples in all. If none is
                // deeper than 0, deepest stays 0 and Claim rejects the hole.
                for (int a = 0; a < 16; a++)
                {
                    for (float at = 3f; at <= 10f; at += 3.5f)
                    {
                        float angle = a * Mathf.PI / 8f;
                        Vector2 tried = hole + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * at;
                        float d = Depth(tried);
                        if (d > deepest) { deepest = d; spot = tried; }
                    }
                }
                Claim(spot, deepest);
            }
            foreach (Channel river in rivers)
            {
                // Only rivers with more than two points get a spot at their second point.
                if (river.Count > 2) Claim(river.At[1], Depth(river.At[1]));
                foreach ((Vector2 at, Vector2 toward, float halfTurn) in Geometry.Bends(river, Bend, 4f))
                {
                    // Shifted against toward by 0.4 × halfTurn; for example, halfTurn 10 moves it
                    // 4 m.
                    Vector2 spot = at - toward * (0.4f * halfTurn);
                    Claim(spot, Depth(spot));
                }
            }
            return found;
        }

        // The fish the setting puts here.
        static string[] KindsFor(Heightmap.Biome biome)
        {
            // The setting text is parsed again only when it has changed since the last parse.
            if (kindsRead != Kinds.Value)
            {
                kindsRead = Kinds.Value;
                kinds.Clear();
                foreach (string part in Kinds.Value.Split(';'))
                {
                    // A part without exactly one colon is ignored; "Meadows: Fish1, Fish2" gives
                    // "meadows" → [Fish1, Fish2], and a later repeat of a biome overwrites it.
                    string[] split = part.Split(':');
                    if (split.Length == 2)
                        kinds[split[0].Trim().ToLowerInvariant()] = split[1].Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
                }
            }
            // Null for a biome the setting does not list.
            return kinds.TryGetValue(biome.ToString().ToLowerInvariant(), out string[] found) ? found : null;
        }

        static void Stock(Spots here)
        {
            List<Vector3> all = here.At;
            // No fish are made while Stage.Frozen or in winter.
            if (Stage.Frozen || Seasonality.IsWinter()) return;
            // Built once per spot set from existing marked fish, so fish from earlier sessions
            // count toward PerSpot.
            if (here.Placed == null)
            {
                here.Placed = new Dictionary<int, List<ZDOID>>();
                foreach (ZDO z in Marked.All(Marker))
                {
                    Vector3 at = z.GetVec3(SpotAt, Vector3.zero);
                    // A fish with a recorded spot must lie within 2 m of it; otherwise its own
                    // position must be within 12 m of a spot. Unmatched fish are left uncounted.
                    bool bySpot = at != Vector3.zero;
                    if (!bySpot) at = z.GetPosition();
                    int index = NearestSpot(all, at.x, at.z, bySpot ? 2f : 12f);
                    if (index >= 0)
                    {
                        if (!here.Placed.TryGetValue(index, out List<ZDOID> ofThis)) here.Placed[index] = ofThis = new List<ZDOID>();
                        ofThis.Add(z.m_uid);
                    }
                }
            }

            // Reference positions of ready peers, plus the local player on a hosting client.
            var players = ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_refPos).ToList();
            if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
            System.Random random = new System.Random();
            float ocean = ZoneSystem.instance.m_waterLevel;
            int made = 0;
            var visited = new HashSet<int>();
            foreach (Vector3 player in players)
            {
                int ex = (int)Math.Floor(player.x / Near), ez = (int)Math.Floor(player.z / Near);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!here.Grid.TryGetValue(CurrentField.Key(ex + dx, ez + dz), out List<int> cell)) continue;
                        foreach (int index in cell)
                        {
                            Vector3 spot = all[index];
                            Vector2 flat = new Vector2(spot.x, spot.z);
                            if ((flat - new Vector2(player.x, player.z)).sqrMagnitude > Near * Near) continue;
                            // A spot near two players is handled only once per round.
                            if (!visited.Add(index)) continue;
                            if (players.Any(p => (flat - new Vector2(p.x, p.z)).sqrMagnitude < Unseen * Unseen)) continue;
                            if (!here.Placed.TryGetValue(index, out List<ZDOID> ofThis)) here.Placed[index] = ofThis = new List<ZDOID>();
                            // Ids whose ZDO no longer exists are dropped, so the spot is filled
                            // again.
                            ofThis.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
                            string[] kind = KindsFor(WorldGenerator.instance.GetBiome(spot.x, spot.z, 0.02f, false));
                            if (kind == null || kind.Length == 0) continue;
                            // The loop stops early if the prefab has no ZNetView or Place finds no
                            // water, leaving the spot short until the next round.
                            while (ofThis.Count < PerSpot.Value)
                            {
                                // The first kind is taken 70% of the time, otherwise one of the
                                // rest uniformly; [Fish1, Fish2] gives 70% Fish1 and 30% Fish2.
                                string name = random.NextDouble() < 0.7 || kind.Length == 1 ? kind[0] : kind[1 + random.Next(kind.Length - 1)];
                                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                                var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
                                if (view == null || !Place(spot, ocean, random, out Vector3 point)) break;
                                int hash = prefab.name.GetStableHashCode();
                                ZDO z = ZDOMan.instance.CreateNewZDO(point, hash);
                                z.Persistent = view.m_persistent;
                                z.Type = view.m_type;
                                z.Distant = view.m_distant;
                                z.SetPrefab(hash);
                                z.SetRotation(Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f));
                                // These let the record rebuild in Stock and the remove command
                                // find the fish; the spot is stored with y = 0.
                                z.Set(Marker, 1, false);
                                z.Set(SpotAt, new Vector3(spot.x, 0f, spot.z));
                                ofThis.Add(z.m_uid);
                                made++;
                            }
                        }
                    }
                }
            }
            if (made > 0) Status.Write($"fish: {made} fish came up to the pools near {players.Count} player(s)");
        }

        /// <summary>
        /// Linear scan over all spots; returns -1 if none is strictly within reach, and the
        /// earliest index on a tie.
        /// </summary>
        static int NearestSpot(List<Vector3> all, float x, float z, float reach)
        {
            int best = -1;
            float shortest = reach * reach;
            for (int i = 0; i < all.Count; i++)
            {
                float dx = all[i].x - x, dz = all[i].z - z, d = dx * dx + dz * dz;
                if (d < shortest) { shortest = d; best = i; }
            }
            return best;
        }

        // Somewhere near the spot in water at least a metre deep, halfway down; false if none is found.
        static bool Place(Vector3 spot, float ocean, System.Random random, out Vector3 at)
        {
            // A few tries within three metres of the spot, then the spot itself.
            for (int attempt = 0; attempt <= 6; attempt++)
            {
                // Six tries are offset up to ±3 m on each axis; the seventh uses the spot itself.
                Vector2 step = attempt < 6 ? new Vector2((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * 6f : Vector2.zero;
                float px = spot.x + step.x, pz = spot.z + step.y;
                float ground = GroundAt(px, pz), depth = ocean - ground;
                if (depth >= 1f)
                {
                    // Halfway between the surface and the bottom, at most 3 m down: depth 4 gives
                    // ocean − 2, and depth 10 gives ocean − 3.
                    at = new Vector3(px, ocean - 0.5f * Math.Min(depth, 6f), pz);
                    return true;
                }
            }
            at = Vector3.zero;
            return false;
        }

        static float GroundAt(float x, float z)
        {
            var probe = new Vector3(x, 0f, z);
            ZoneSystem zones = ZoneSystem.instance;
            // Uses the loaded zone's ground height where it is available, and the world
            // generator's height otherwise.
            return zones.IsZoneLoaded(probe) && zones.GetGroundHeight(probe, out float height) ? height : WorldGenerator.instance.GetHeight(x, z);
        }

        /// <summary>
        /// World ties the set to one world; At and Grid are fixed once published, and Placed is
        /// filled by Stock on the main thread.
        /// </summary>
        sealed class Spots
        {
            public WorldGenerator World;
            public List<Vector3> At;
            public Dictionary<long, List<int>> Grid;
            public Dictionary<int, List<ZDOID>> Placed;
        }
    }
}
