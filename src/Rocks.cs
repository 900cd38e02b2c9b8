using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RiverheimApi;
using UnityEngine;

namespace Dalvavo;

/// Rocks where a stream's water vanishes into land (a sink) and where a river head comes up
/// away from other water (a spring). They are made out of the game's own boulders (listed with
/// "rocks survey"), placed as persistent objects and marked so they can be found and removed.
///
/// Not where a river head lies out on open water, a lake or the sea.
internal static class Rocks
{
    /// <summary>
    /// A stable hash, so the mark means the same on every run and rocks placed earlier can still be
    /// found.
    /// </summary>
    internal static readonly int Marker = "Dalvavo.rock".GetStableHashCode();
    internal static ConfigEntry<string> Big = null!;
    internal static ConfigEntry<string> Small = null!;
    internal static ConfigEntry<string> Doorway = null!;

    private static readonly string[] RockWords = { "rock", "stone", "boulder", "cliff", "crag", "pillar" };
    private static readonly string[] NotRocks =
        { "vfx", "sfx", "fx_", "destruction", "_frac", "projectile", "spawner", "ragdoll", "pickable", "piece" };
    private static readonly string[] BiomeRocks = { "mistlands", "ashlands" };

    // The widest dead end that still counts as a puddle; how far a spring keeps from other
    // water; how far any site keeps from a location.
    private const float SinkPuddle = 40f;
    private const float SpringClear = 60f;
    private const float LocationClear = 25f;
    // A boulder is this part buried, standing.
    private const float Bury = 0.3f;

    internal static void Bind(ConfigFile config)
    {
        Big = config.Bind("Rocks", "Big", "",
            "Server: the main rock of each sink and spring, by prefab name, separated by commas (\"rocks survey\" lists the boulders).");
        Small = config.Bind("Rocks", "Small", "",
            "Server: the smaller rocks set either side of it (empty: the big ones, smaller).");
        Doorway = config.Bind("Rocks", "Doorway", "BigRock, widestone, BigRock",
            "Server: the doorway the water goes into (or comes out of): the rocks either side, the slab across them, and the boulder behind, by prefab name in that order (the boulder follows Big in a biome with its own rock). Empty: a plain pile from Big and Small.");
    }

    internal static void Command(string what, Channel[] rivers)
    {
        switch (what)
        {
            case "survey":
                Survey();
                break;
            case "remove":
                Status.Write($"rocks: removed {Marked.Remove(Marker)}");
                break;
            case "check":
            case "sample":
            case "":
                Start(rivers, what);
                break;
            default:
                Status.Write($"rocks: unknown \"{what}\" (survey, check, sample, remove, or nothing for all)");
                break;
        }
    }

    private static void Survey()
    {
        List<string> found = new();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            string name = prefab != null ? prefab.name.ToLowerInvariant() : "";
            // A null prefab gets an empty name, which matches no rock word and is passed over.
            if (!RockWords.Any(name.Contains) || NotRocks.Any(name.Contains)) continue;
            if (!Boulder(prefab) || !ShapeOf(prefab, out Shape shape)) continue;
            float max = 2 * shape.Radius;
            // Keeps boulders from 1.5 to 15 m across and at least 1 m high.
            if (max < 1.5f || max > 15 || shape.Height < 1) continue;

            string mined = prefab.GetComponent<MineRock5>() != null ? "mined in pieces"
                : prefab.GetComponent<MineRock>() != null ? "mined"
                : prefab.GetComponent<Destructible>() != null ? "breaks"
                : "solid";
            found.Add(
                $"{prefab.name} {max:0.#}x{shape.Height:0.#} m {mined}{(shape.Scales ? ", scales" : "")}");
        }
        Status.Write($"rocks survey: {found.Count} boulders: {string.Join("; ", found)}");
    }

    private static bool Boulder(GameObject prefab)
    {
        ZNetView view = prefab.GetComponent<ZNetView>();
        return view != null && view.m_persistent
            && prefab.GetComponentInChildren<WearNTear>(true) == null
            && prefab.GetComponentInChildren<Piece>(true) == null
            && prefab.GetComponentInChildren<Pickable>(true) == null
            && prefab.GetComponentInChildren<ItemDrop>(true) == null
            && prefab.GetComponentInChildren<Character>(true) == null
            && prefab.GetComponentInChildren<TreeBase>(true) == null
            && prefab.GetComponentInChildren<TreeLog>(true) == null
            && prefab.GetComponentInChildren<Container>(true) == null;
    }

    /// A boulder's standing shape: the bounds of its meshes in the prefab's own space.
    private static bool ShapeOf(GameObject prefab, out Shape shape)
    {
        shape = default;
        bool have = false;
        Bounds bounds = new();

        Matrix4x4 worldToLocal = prefab.transform.worldToLocalMatrix;
        foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mesh.sharedMesh == null) continue;
            Bounds b = mesh.sharedMesh.bounds;
            // Takes each mesh into the prefab's own space; the eight corners below come from the
            // three low bits of i.
            Matrix4x4 m = worldToLocal * mesh.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = m.MultiplyPoint3x4(corner);
                if (have) bounds.Encapsulate(p);
                else bounds = new Bounds(p, Vector3.zero);
                have = true;
            }
        }
        // No mesh, or one under 10 cm high, gives no shape.
        if (!have || bounds.size.y < 0.1f) return false;
        shape = new Shape
        {
            Name = prefab.name,
            Bottom = bounds.min.y, Height = bounds.size.y,
            Radius = Mathf.Max(bounds.extents.x, bounds.extents.z),
            ExtentX = bounds.extents.x, ExtentZ = bounds.extents.z,
            Scales = prefab.GetComponent<ZNetView>().m_syncInitialScale
        };
        return true;
    }

    /// The configured prefab names that are boulders, in order, the rest left out.
    private static Shape[] Shapes(string names)
    {
        List<Shape> shapes = new();
        foreach (string name in names.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null || !Boulder(prefab) || !ShapeOf(prefab, out Shape shape))
            {
                Status.Write($"rocks: {name} isn't a boulder; left out");
                continue;
            }
            shapes.Add(shape);
        }
        return shapes.ToArray();
    }

    private static void Start(Channel[] rivers, string what)
    {
        Shape[] big = Shapes(Big.Value);
        Shape[] small = Shapes(Small.Value);
        Shape[] door = Shapes(Doorway.Value);
        // A doorway needs all three of its rocks to be boulders; anything else falls back to a
        // plain pile.
        if (door.Length != 3) door = null;
        if (big.Length == 0)
        {
            Status.Write("rocks: set [Rocks] Big (and Small) to rocks from \"rocks survey\" first");
            return;
        }
        Tidy.Network? net = Tidy.Snapshot(rivers);
        if (net == null) { Status.Write("rocks: Rivers and Lakes' API isn't installed"); return; }

        List<(Vector2 At, Vector2 Up)> heads = new();
        foreach (Channel channel in rivers)
            if (channel.Count > 0) heads.Add((channel.At[channel.Count - 1], channel.Up[channel.Count - 1]));
        List<Vector2> locations = ZoneSystem.instance.m_locationInstances.Values
            .Select(l => new Vector2(l.m_position.x, l.m_position.z)).ToList();

        // "" and "sample" place rocks; "check" only reports.
        bool place = what != "check";
        bool sample = what == "sample";
        WorldGenerator world = WorldGenerator.instance;
        Status.Write($"rocks: looking for sinks and springs ({net.Bodies.Count} Rivers and Lakes rivers, {heads.Count} river heads)");
        Task.Run(() =>
        {
            try
            {
                // The real level of running water; with the levels unavailable, the sea's level.
                RiverLevels.Plan? levels = null;
                try { levels = CurrentField.LevelsFor(world, rivers, net.Ocean); }
                catch (Exception error)
                {
                    Status.Write($"rocks: the rivers' levels couldn't be worked out ({error.GetBaseException().Message}); placing them at the sea's level");
                }
                // From here on the water's level at a point is the sea's plus the rivers' usual
                // level there.
                if (levels != null) net.Water = (x, z) => net.Ocean + RiverLevels.Usual(levels, x, z);

                // With Small empty, Big serves for the side rocks too and is shrunk.
                List<Site> sites = Plan(net, heads, locations, big, small.Length != 0 ? small : big,
                    small.Length == 0, door, sample, out string report);
                Status.Write($"rocks{(place ? "" : " check")}: {report}");
                // The task only plans; Finish takes this up and places it. The field is volatile
                // so the plan written here is seen there.
                if (place) pending = new Planned { World = world, Sites = sites };
            }
            catch (Exception e)
            {
                Status.Write($"rocks failed: {e}");
            }
        });
    }

    private sealed class Site
    {
        public string Kind = null!;
        public Vector2 At;
        public readonly List<Rock> Rocks = new();
    }

    private static List<Site> Plan(Tidy.Network net, List<(Vector2 At, Vector2 Up)> heads, List<Vector2> locations,
        Shape[] big, Shape[] small, bool shrinkSmall, Shape[]? door, bool sample, out string report)
    {
        List<Site> sites = new();
        Dictionary<string, int> skipped = new();
        void Skip(string why) => skipped[why] = skipped.TryGetValue(why, out int n) ? n + 1 : 1;
        bool Clear(Vector2 w) => !locations.Any(x => (x - w).sqrMagnitude < LocationClear * LocationClear);

        // A sink: a dead end where a stream's water runs into land; the rocks go on the shore
        // beyond the far end of its pool.
        foreach (Tidy.DeadEnd c in Tidy.DeadEnds(net))
        {
            if (c.Biome == Heightmap.Biome.Swamp) { Skip("into a swamp"); continue; }
            // Dead ends wider than 40 m count as ponds and get no rocks.
            if (c.Width > SinkPuddle) { Skip("a pond, not a puddle"); continue; }
            Vector2 mouth = new(c.Mouth.x, c.Mouth.z);
            // The pool's cell farthest along the water's way; the shore is looked for beyond it.
            Vector2 deep = mouth;
            float rank = float.MinValue;
            foreach (long cell in c.Pool)
            {
                // A pool cell's key packs its x index in the high 32 bits and its z index in the
                // low 32, on an 8 m grid; the +0.5 takes the cell's middle. Cell (3, -2) gives
                // (28, -12); the cast through uint keeps a negative z index negative.
                Vector2 p = new(((int)(cell >> 32) + 0.5f) * 8, ((int)(uint)cell + 0.5f) * 8);
                float here = Vector2.Dot(p - mouth, c.Direction);
                if (here > rank) { rank = here; deep = p; }
            }
            Vector2? spot = Shore(net, deep, c.Direction, 16);
            if (spot == null) { Skip("no shore for a sink"); continue; }
            if (!Clear(spot.Value)) { Skip("at a location"); continue; }
            // A non-negative answer within 4 m is taken as other water there, and the sink is left
            // out.
            if (Tidy.WaterAt(net, spot.Value.x, spot.Value.y, 4f) >= 0) { Skip("on another stream"); continue; }

            if (door == null) sites.Add(Pile(net, "sink", spot.Value, c.Direction, big, small, shrinkSmall));
            else
            {
                // The doorway stands at the water's edge; its reach covers the whole pool.
                Vector2 hole = Edge(net, spot.Value, c.Direction);
                float reach = 4;
                foreach (long cell in c.Pool)
                    reach = Math.Max(reach, (new Vector2(((int)(cell >> 32) + 0.5f) * 8, ((int)(uint)cell + 0.5f) * 8) - hole).magnitude + 8);
                sites.Add(Door(net, "sink", hole, c.Direction, door, big, Mathf.Clamp(reach, 8, 48)));
            }
        }

        // A spring: a river head with no other water near it.
        foreach (var head in heads)
        {
            // Heads with water within 60 m are passed over without counting them as skipped.
            if (Tidy.WaterAt(net, head.At.x, head.At.y, SpringClear) >= 0) continue;
            // One on open water, a lake or the sea, gets no rocks.
            if (Open(net, head.At)) { Skip("a river head out on open water"); continue; }
            Vector2? spot = Shore(net, head.At, head.Up, 30);
            if (spot == null) { Skip("no bank for a spring"); continue; }
            if (!Clear(spot.Value)) { Skip("at a location"); continue; }
            if (door == null) sites.Add(Pile(net, "spring", spot.Value, head.Up, big, small, shrinkSmall));
            else sites.Add(Door(net, "spring", Edge(net, spot.Value, head.Up), head.Up, door, big, 0));
        }

        if (sample)
        {
            // A few of each kind, those nearest the middle.
            sites = sites.GroupBy(s => s.Kind).SelectMany(g => g.OrderBy(s => s.At.sqrMagnitude).Take(3)).ToList();
        }

        string Nearest(string kind) => string.Join(" ",
            sites.Where(s => s.Kind == kind).OrderBy(s => s.At.sqrMagnitude).Take(5).Select(s => $"({s.At.x:0}, {s.At.y:0})"));
        report = $"{sites.Count(s => s.Kind == "sink")} sinks (nearest the middle: {Nearest("sink")}), " +
            $"{sites.Count(s => s.Kind == "spring")} springs (nearest: {Nearest("spring")}), {sites.Sum(s => s.Rocks.Count)} rocks; " +
            "left out: " + string.Join(", ", skipped.Select(e => $"{e.Key} {e.Value}"));
        return sites;
    }

    /// Along a ray from a point: the first place the ground stands clear of the water, one step
    /// further on.
    private static Vector2? Shore(Tidy.Network net, Vector2 from, Vector2 way, float reach)
    {
        for (float t = 0; t <= reach; t += 1f)
        {
            Vector2 p = from + way * t;
            // The ground must stand at least 0.2 m over the water; the result is one step of way
            // past that point.
            if (net.Ground(p.x, p.y) >= net.Water(p.x, p.y) + 0.2f) return p + way;
        }
        return null;
    }

    /// Whether a river head lies on open water: at least 7 of 16 points on a ring around it
    /// have ground under the water's level.
    private static bool Open(Tidy.Network net, Vector2 at)
    {
        int deep = 0;
        const int sides = 16;
        for (int i = 0; i < sides; i++)
        {
            // Sixteen points 22.5° apart, on a ring 20 m out.
            float angle = i * Mathf.PI / (sides / 2f);
            float x = at.x + 20 * Mathf.Cos(angle), z = at.y + 20 * Mathf.Sin(angle);
            if (net.Ground(x, z) < net.Water(x, z)) deep++;
        }
        return deep >= 7;
    }

    /// The rocks named for the biome in that biome; elsewhere, those named for no biome; all of
    /// them if none fit.
    private static Shape[] For(Shape[] shapes, Heightmap.Biome biome)
    {
        string own = biome.ToString().ToLowerInvariant();
        // Say a biome's name is in a rock's name: only such rocks are used there. Otherwise rocks
        // named for no listed biome are used, and all of them when none fit.
        Shape[] season = shapes.Where(s => s.Name.ToLowerInvariant().Contains(own)).ToArray();
        if (season.Length == 0)
            season = shapes.Where(s => !BiomeRocks.Any(s.Name.ToLowerInvariant().Contains)).ToArray();
        return season.Length > 0 ? season : shapes;
    }

    private static Site Pile(Tidy.Network net, string kind, Vector2 spot, Vector2 way, Shape[] big, Shape[] small, bool shrinkSmall)
    {
        // Seeded from the floored spot, so a rerun over the same world picks the same boulders,
        // sizes and turns there.
        System.Random random = new(((int)Math.Floor(spot.x)) * 73856093 ^ ((int)Math.Floor(spot.y)) * 19349663);
        // Tilted a little, turned at random, and buried part of its height in the ground.
        Rock Make(Shape shape, Vector2 at, float scale)
        {
            // Only scaling prefabs get a scale written when placed; the others are worked out at 1
            // so their burial matches what stands in the world.
            if (!shape.Scales) scale = 1;
            float ground = net.Ground(at.x, at.y);
            Quaternion rotation = Quaternion.Euler(
                (float)(random.NextDouble() * 12 - 6), (float)(random.NextDouble() * 360), (float)(random.NextDouble() * 12 - 6));
            return new Rock
            {
                Shape = shape,
                Position = new Vector3(at.x, ground - (shape.Bottom + Bury * shape.Height) * scale, at.y),
                Rotation = rotation, Scale = scale
            };
        }
        Site site = new() { Kind = kind, At = spot };
        Heightmap.Biome season = net.Biome(spot.x, spot.y);
        big = For(big, season);
        small = For(small, season);
        Shape main = big[random.Next(big.Length)];
        // The main boulder at a random size.
        Rock rock = Make(main, spot, 0.9f + (float)random.NextDouble() * 0.4f);
        site.Rocks.Add(rock);

        // Two side rocks, one either side of the main one, set a little back.
        Vector2 across = new(-way.y, way.x);
        for (int side = -1; side <= 1; side += 2)
        {
            Shape shape = small[random.Next(small.Length)];
            float scale = shrinkSmall ? 0.5f + (float)random.NextDouble() * 0.2f : 0.8f + (float)random.NextDouble() * 0.4f;
            // The side rock's centre sits the main rock's scaled radius plus 70% of its own out,
            // so the two overlap a little.
            float offset = main.Radius * rock.Scale + shape.Radius * (shape.Scales ? scale : 1) * 0.7f;
            site.Rocks.Add(Make(shape, spot + across * (side * offset) - way * (0.5f + (float)random.NextDouble()), scale));
        }
        return site;
    }

    private static Vector2 Edge(Tidy.Network net, Vector2 spot, Vector2 way)
    {
        // Walks back against the way in 0.5 m steps, up to 12 m, to the first point whose ground
        // is under the water; with none found, one step back.
        for (float t = 0; t <= 12; t += 0.5f)
            if (net.Ground(spot.x - way.x * t, spot.y - way.y * t) < net.Water(spot.x - way.x * t, spot.y - way.y * t))
                return spot - way * t;
        return spot - way;
    }

    /// A doorway: a rock leaning in at either side, a slab across them, and a boulder behind.
    /// In a biome with rocks of its own, its own boulder goes behind.
    private static Site Door(Tidy.Network net, string kind, Vector2 hole, Vector2 way, Shape[] door, Shape[] backs, float reach)
    {
        // Seeded the same way as a pile, so the same hole always gets the same doorway.
        System.Random random = new(((int)Math.Floor(hole.x)) * 73856093 ^ ((int)Math.Floor(hole.y)) * 19349663);
        Site site = new() { Kind = kind, At = hole };
        Shape side = door[0], slab = door[1];
        // The first rock from Big that suits the biome and is named for a biome; none found leaves
        // the default Shape, whose Name is null.
        Shape behind = For(backs, net.Biome(hole.x, hole.y)).FirstOrDefault(b =>
            BiomeRocks.Any(b.Name.ToLowerInvariant().Contains));
        if (behind.Name == null) behind = door[2];
        float Rnd(float a, float b) => a + (float)random.NextDouble() * (b - a);
        Vector2 across = new(-way.y, way.x);

        // The side rocks lean in by a few degrees.
        const float tilt = 8 * Mathf.Deg2Rad;
        float cos = Mathf.Cos(tilt), sin = Mathf.Sin(tilt);
        float water = net.Water(hole.x, hole.y);
        // Side rocks scaled to about 3.6 m across.
        float sideScale = side.Scales ? Mathf.Clamp(3.6f / (2 * side.Radius), 0.4f, 1.2f) : 1;
        // With radius 2.5 at 0.72 the centres stand 0.9 + 1.35 = 2.25 m either side of the hole.
        float gap = 0.9f + 0.75f * side.Radius * sideScale;
        float height = float.MaxValue;
        for (int s = -1; s <= 1; s += 2)
        {
            Vector2 base_ = hole + across * (s * gap) + way * Bury;
            float ground = net.Ground(base_.x, base_.y);
            // Leaning in towards the hole, turned at random about its own axis.
            Vector3 leaning = Vector3.up * cos - new Vector3(across.x, 0, across.y) * (s * sin);
            Quaternion tip = Quaternion.FromToRotation(Vector3.up, leaning.normalized) * Quaternion.Euler(0, Rnd(0, 360), 0);
            // Keeps a side rock from being set more than 0.6 m under the water when the bank dips
            // deep.
            ground = Math.Max(ground, water - 0.6f);  // never set deeper than a little under the water
            site.Rocks.Add(new Rock
            {
                Shape = side, Position = new Vector3(base_.x, ground - (side.Bottom + 0.4f * side.Height) * sideScale, base_.y),
                Rotation = tip, Scale = sideScale
            });
            // The lower of the two tops, 60% of the scaled height above the ground allowing for
            // the lean; the slab rests on this.
            height = Math.Min(height, ground + 0.6f * side.Height * sideScale * cos);
        }

        // The slab across the two, laid by its longer side and scaled to span them; a sink's
        // slab notes the hole and how far it reaches.
        bool across2 = slab.ExtentX >= slab.ExtentZ;
        float longAxis = 2 * Math.Max(slab.ExtentX, slab.ExtentZ);
        // The span is both centres plus half a rock each side: 2 × (2.25 + 1.8 × 0.5) = 6.3 m,
        // divided by the slab's long side.
        float slabScale = slab.Scales ? Mathf.Clamp(2 * (gap + 0.5f * side.Radius * sideScale) / longAxis, 0.5f, 1.4f) : 1;
        // LookRotation turns the prefab's z axis onto the given way, so a slab longer in x is
        // pointed along the water to leave its x side lying across.
        Quaternion lay = Quaternion.LookRotation(across2 ? new Vector3(way.x, 0, way.y) : new Vector3(across.x, 0, across.y));
        Vector2 mid = hole + way * 0.4f;
        site.Rocks.Add(new Rock
        {
            Shape = slab, Position = new Vector3(mid.x, height - Bury - slab.Bottom * slabScale, mid.y),
            Rotation = lay * Quaternion.Euler(Rnd(-4, 4), 0, Rnd(-4, 4)), Scale = slabScale,
            Hole = reach > 0 ? new Vector3(hole.x, water, hole.y) : default, HoleReach = reach
        });

        // The boulder behind, scaled to stand well above the water and the slab.
        float backScale = behind.Scales
            ? Mathf.Clamp(Math.Max(5.5f / (2 * behind.Radius), (height - water + 0.8f) / (0.7f * behind.Height)), 0.6f, 1.6f) * Rnd(0.95f, 1.1f)
            : 1;
        Vector2 spot = hole + way * (0.5f + behind.Radius * backScale * 0.6f);
        float ground2 = net.Ground(spot.x, spot.y);
        site.Rocks.Add(new Rock
        {
            Shape = behind, Position = new Vector3(spot.x, ground2 - (behind.Bottom + Bury * behind.Height) * backScale, spot.y),
            Rotation = Quaternion.Euler(Rnd(-6, 6), Rnd(0, 360), Rnd(-6, 6)), Scale = backScale
        });
        return site;
    }

    private struct Shape
    {
        public string Name;
        public float Bottom, Height;
        public float Radius, ExtentX, ExtentZ;
        public bool Scales;
    }

    private struct Rock
    {
        public Shape Shape;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Scale;
        /// A sink doorway's hole and how far it reaches, on its slab; zero elsewhere.
        public Vector3 Hole;
        public float HoleReach;
    }

    private sealed class Planned
    {
        public WorldGenerator World = null!;
        public List<Site> Sites = null!;
    }

    private static volatile Planned? pending;

    internal static void Finish()
    {
        // Read once and cleared, so a plan is placed no more than once.
        Planned? planned = pending;
        if (planned == null) return;
        pending = null;
        // A plan made for another world's generator is dropped unplaced.
        if (planned.World != WorldGenerator.instance)
        {
            Status.Write("rocks: the world changed before they were placed; nothing placed");
            return;
        }

        List<Site> sites = planned.Sites;
        // Earlier marked rocks go first, so a rerun replaces them rather than stacking a second
        // set.
        int replaced = Marked.Remove(Marker);
        int placed = 0;
        // A list of every site, its kind and where it is, written beside the config.
        List<string> listing = new();
        foreach (Site site in sites)
        {
            foreach (Rock rock in site.Rocks) if (Place(rock)) placed++;
            listing.Add($"{site.Kind} {site.At.x:0} {site.At.y:0}");
        }
        File.WriteAllLines(Path.Combine(Paths.ConfigPath, "Dalvavo-rocks.txt"), listing);
        Status.Write($"rocks: placed {placed} rocks at {sites.Count} sinks and springs" +
            (replaced > 0 ? $", replacing {replaced}" : "") + " (list in Dalvavo-rocks.txt)");
    }

    private static bool Place(Rock rock)
    {
        GameObject? prefab = ZNetScene.instance.GetPrefab(rock.Shape.Name);
        ZNetView? view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
        if (view == null) return false;
        int hash = prefab.name.GetStableHashCode();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(rock.Position, hash);
        zdo.Persistent = true; zdo.Type = view.m_type; zdo.Distant = view.m_distant;
        zdo.SetPrefab(hash);
        zdo.SetRotation(rock.Rotation);
        if (rock.Shape.Scales) zdo.Set(ZDOVars.s_scaleHash, Vector3.one * rock.Scale);
        // Unbreakable lets damage through unless this mark reads 1.
        zdo.Set(Marker, 1);
        // A sink's slab notes its hole and how far it reaches.
        if (rock.Hole != Vector3.zero) { zdo.Set(Sinks.Hole, rock.Hole); zdo.Set(Sinks.Reach, rock.HoleReach); }
        return true;
    }

    /// Where the rocks stand and how wide each is.
    internal static List<Vector3> Footprints()
    {
        List<Vector3> found = new();
        if (ZDOMan.instance == null || ZNetScene.instance == null) return found;
        Dictionary<int, float> width = new();
        foreach (ZDO zdo in Marked.All(Marker))
        {
            int prefab = zdo.GetPrefab();
            if (!width.TryGetValue(prefab, out float radius))
            {
                GameObject? gameObject = ZNetScene.instance.GetPrefab(prefab);
                // Cached per prefab hash; a prefab no longer known counts as 2 m wide.
                width[prefab] = radius = gameObject != null && ShapeOf(gameObject, out Shape shape) ? shape.Radius : 2;
            }
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
            Vector3 at = zdo.GetPosition();
            // Packs the ground position's x and z and the scaled radius into one vector.
            found.Add(new Vector3(at.x, at.z, radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z))));
        }
        return found;
    }

    /// The holes noted on the rocks.
    internal static List<Vector2> Holes()
    {
        List<Vector2> found = new();
        foreach (ZDO zdo in Marked.All(Marker))
        {
            Vector3 hole = zdo.GetVec3(Sinks.Hole, Vector3.zero);
            if (hole != Vector3.zero) found.Add(new Vector2(hole.x, hole.z));
        }
        return found;
    }

    /// A rock with the mark is the world's to keep: damage to it does nothing.
    [HarmonyPatch]
    internal static class Unbreakable
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage), new[] { typeof(HitData) });
            yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage), new[] { typeof(HitData) });
            yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage), new[] { typeof(HitData) });
        }

        private static bool Prefix(Component __instance)
        {
            ZNetView? view = __instance.GetComponent<ZNetView>();
            // Returning false skips the game's own Damage for a marked rock; unmarked or invalid
            // objects take damage as usual.
            if (view == null || !view.IsValid() || view.GetZDO().GetInt(Rocks.Marker) != 1) return true;
            return false;
        }
    }
}
