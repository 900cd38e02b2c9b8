/*
 * Collects the placement rules of a fixed set of key locations and reports how each alt-biome
 * condition filters the enabled alt biomes. It then hands the rules and the world name to a
 * background task, which scans the zone grid against the rules and samples straight walks for
 * river crossings. Start needs a loaded world, since it reads ZoneSystem, ZNet and the world
 * generator. Scan writes a JSON file and a summary line, while Walks and AltBiomes write only
 * status lines. A fault in the task is written as a status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Dalvavo;

/// <summary>One-off diagnostics for a new world: which qualifying zones each key location would
/// keep under the current biome table and Dalvavo's height window, plus a sample of where walked
/// routes meet rivers, so the biome-borders work rests on measurements rather than guesses.</summary>
internal static class LocationCheck
{
    /// <summary>
    /// A snapshot of one location entry's placement settings, copied so the background scan does
    /// not read the location list itself.
    /// </summary>
    private sealed class Rule
    {
        public string Name = null!;
        public Heightmap.Biome Biome; public Heightmap.BiomeArea Area; public int Quantity;
        public bool Prioritized, InForest;
        /// <summary>
        /// Radius is the exterior radius, which Scan passes to the terrain-delta test; a zero
        /// MinDist or MaxDist, and a non-positive MinCenter or MaxCenter, disables that bound.
        /// </summary>
        public float MinAlt, MaxAlt, MinDelta, MaxDelta, Radius, MinDist, MaxDist, MinCenter, MaxCenter, ForestMin, ForestMax, MinVeg, MaxVeg;
    }

    // Key locations to check, by prefab name.
    private const string Names =
        "StartTemple,Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing," +
        "Mistlands_DvergrBossEntrance1,FaderLocation,Vendor_BlackForest,Hildir_camp,Hildir_cave,BogWitch_Camp";

    internal static void Start()
    {
        var watchList = new HashSet<string>(
            Names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
        var rules = new List<Rule>();
        foreach (var loc in ZoneSystem.instance!.m_locations)
        {
            string name;
            // Entries whose prefab name throws when read are skipped rather than ending the check.
            try { name = loc.m_prefab.Name; } catch (Exception) { continue; }
            // Only enabled entries are used, and only the first one per name is kept, so a
            // location listed several times is checked once.
            if (!loc.m_enable || !watchList.Contains(name) || rules.Any(r => r.Name == name)) continue;
            rules.Add(new Rule
            {
                Name = name, Biome = loc.m_biome, Area = loc.m_biomeArea, Quantity = loc.m_quantity,
                Prioritized = loc.m_prioritized, InForest = loc.m_inForest,
                MinAlt = loc.m_minAltitude, MaxAlt = loc.m_maxAltitude,
                MinDelta = loc.m_minTerrainDelta, MaxDelta = loc.m_maxTerrainDelta, Radius = loc.m_exteriorRadius,
                MinDist = loc.m_minDistance, MaxDist = loc.m_maxDistance,
                MinCenter = loc.m_minDistanceFromCenter, MaxCenter = loc.m_maxDistanceFromCenter,
                ForestMin = loc.m_forestTresholdMin, ForestMax = loc.m_forestTresholdMax,
                MinVeg = loc.m_minimumVegetation, MaxVeg = loc.m_maximumVegetation,
            });
        }
        // The world name is read here on the calling thread and passed into the task.
        var world = ZNet.instance.GetWorldName();
        // Whether the alt-biome table is generated and what it withholds.
        Status.Write(AltBiomes());
        Status.Write($"location check: scanning {rules.Count} key locations in the background");
        // Walks runs only after Scan returns, so an exception in Scan skips Walks; the
        // continuation writes the base exception.
        Task.Run(() => { Scan(rules, world); Walks(); }).ContinueWith(t =>
        {
            if (t.IsFaulted) Status.Write($"location check failed: {t.Exception?.GetBaseException()}");
        });
    }

    /// <summary>The alt-biome table, per enabled alt biome: how many regions its biome has, how
    /// many would take it, and how many each of its conditions (distance from centre, edge size,
    /// average height) turns away.</summary>
    private static string AltBiomes()
    {
        // The table is only counted once the biome data reports itself ready; before that a single
        // placeholder line is returned.
        var data = WorldGenerator.instance?.m_world?.m_biomeData;
        if (data == null || !data.IsReady) return "alt biomes: not generated yet";
        var parts = new List<string>();
        foreach (var alt in AltBiomeList.m_altBiomes.Where(a => a.m_enabled))
        {
            // Biome keys are matched by bitwise AND, so a key that combines several flags counts
            // when it shares any flag with the alt biome.
            var sectors = data.Biomes
                .Where(b => ((int)b.Key & (int)alt.m_biome) != 0)
                .SelectMany(b => b.Value.Sectors)
                .ToList();
            if (sectors.Count == 0)
            {
                parts.Add($"{alt.m_name} ({alt.m_biome}) {alt.Sectors.Count}/{alt.m_minAmountSpawned}: no {alt.m_biome} regions");
                continue;
            }
            // Sectors count as willing when they already carry this alt biome or say they could
            // take it, so the figure includes ones already assigned.
            int willing = sectors.Count(s => s.AltBiomes.Contains(alt) || s.CanAddModifier(alt));
            int tooNear = sectors.Count(s => s.DistanceFromCenter < alt.m_minDistanceFromCenter);
            int tooSmall = sectors.Count(s => s.EdgeCount < alt.m_minEdgeSize);
            // Edge sizes at or above the maximum count as too large, and heights at or above the
            // maximum average count as wrong, so both upper bounds are exclusive.
            int tooLarge = sectors.Count(s => s.EdgeCount >= alt.m_maxEdgeSize);
            int wrongHeight = sectors.Count(s => s.HeightAvg < alt.m_minAvgHeight || s.HeightAvg >= alt.m_maxAvgHeight);
            parts.Add(
                $"{alt.m_name} ({alt.m_biome}) {alt.Sectors.Count}/{alt.m_minAmountSpawned}-{alt.m_maxAmountSpawned}{(alt.Sectors.Count < alt.m_minAmountSpawned ? "!" : "")}: "
                + $"{sectors.Count} regions, {willing} would take it; within {alt.m_minDistanceFromCenter:0} m of centre {tooNear}, edge < {alt.m_minEdgeSize} {tooSmall}, "
                + $"edge >= {alt.m_maxEdgeSize} {tooLarge}, average height outside {alt.m_minAvgHeight:0}-{alt.m_maxAvgHeight:0} {wrongHeight} "
                + $"(largest edge {sectors.Max(s => s.EdgeCount)}, highest average {sectors.Max(s => s.HeightAvg):0})"
                + (alt.m_requireNeighbor != 0 ? $", needs a {alt.m_requireNeighbor} neighbour" : "")
                + (alt.m_notNeighbor != 0 ? $", no {alt.m_notNeighbor} neighbour" : ""));
        }
        // Each alt biome adds one part, and the parts are joined with semicolons into one status
        // line.
        return "alt biomes: " + string.Join("; ", parts) + " ('!' = fewer than it needs)";
    }

    /// <summary>Every 64 m zone of the world, sampled at its centre and four corners, against
    /// each key location's rules: how many zones pass each rule in turn, the highest point in
    /// the right biome, and a few example positions. Written to the config folder as JSON.</summary>
    private static void Scan(List<Rule> rules, string world)
    {
        var wg = WorldGenerator.instance;
        float ocean = ZoneSystem.instance!.m_waterLevel;
        // For example, an edge of 10,000 m gives a reach of 157, so zone indices run from -157 to
        // 157 on each axis, and corner zones beyond the edge circle are then skipped.
        float edge = WorldExtent.Of(wg).Edge;
        int reach = (int)Math.Ceiling(edge / 64f);
        // The four corner offsets come before the centre, and the sample loop stops at the first
        // point that passes every rule, so a corner can supply the example position.
        var offsets = new[]
        {
            new Vector2(-16f, -16f), new Vector2(16f, -16f), new Vector2(-16f, 16f), new Vector2(16f, 16f), new Vector2(0f, 0f),
        };
        // The counts have one slot per stage; a zone that reaches stage s raises slots 0 to s - 1,
        // so later slots never exceed earlier ones.
        var passed = rules.ToDictionary(r => r.Name, r => new int[6]);
        var highest = rules.ToDictionary(r => r.Name, r => float.MinValue);
        var examples = rules.ToDictionary(r => r.Name, r => new List<Vector3>());
        for (int zx = -reach; zx <= reach; zx++)
        {
            for (int zz = -reach; zz <= reach; zz++)
            {
                var center = new Vector3(zx * 64f, 0f, zz * 64f);
                if (center.magnitude > edge) continue;
                // The biome area is taken once, at the zone centre, and applies to all five
                // points.
                var area = wg.GetBiomeArea(center);
                var points = offsets.Select(o =>
                {
                    var p = new Vector3(center.x + o.x, 0f, center.z + o.y);
                    var biome = wg.GetBiome(p);
                    p.y = wg.GetHeight(p.x, p.z, out Color mask);
                    // Altitude is measured from the ocean level, and the vegetation value is the
                    // alpha channel of the mask returned with the height.
                    return (At: p, Biome: biome, Alt: p.y - ocean, Veg: mask.a);
                }).ToList();
                foreach (var rule in rules)
                {
                    // A rule whose area flags do not match the zone leaves every count unchanged.
                    if ((rule.Area & area) == 0) continue;
                    int[] counts = passed[rule.Name];
                    // `stage` is the furthest any of the five points got through the chain: 1 is
                    // the biome, 2 altitude, 3 forest and centre distance, 4 terrain delta, and 5
                    // vegetation.
                    int stage = 0;
                    foreach (var (at, biome, alt, veg) in points)
                    {
                        float dist = new Vector2(at.x, at.z).magnitude;
                        // The distance bounds are tested before the biome, so a point outside them
                        // adds nothing, not even to the biome count.
                        if (rule.MinDist != 0f && dist < rule.MinDist) continue;
                        if (rule.MaxDist != 0f && dist > rule.MaxDist) continue;
                        if ((rule.Biome & biome) == 0) continue;
                        stage = Math.Max(stage, 1);
                        // The highest altitude is recorded for every point in the right biome,
                        // before the altitude window is tested, so it shows how far short the
                        // terrain falls.
                        if (alt > highest[rule.Name]) highest[rule.Name] = alt;
                        if (alt < rule.MinAlt || alt > rule.MaxAlt) continue;
                        stage = Math.Max(stage, 2);
                        if (rule.InForest)
                        {
                            float forest = WorldGenerator.GetForestFactor(at);
                            if (forest < rule.ForestMin || forest > rule.ForestMax) continue;
                        }
                        // MinDist/MaxDist and MinCenter/MaxCenter both compare the same distance
                        // from the world origin; the latter pair only counts toward stage 3.
                        if (rule.MinCenter > 0f && dist < rule.MinCenter) continue;
                        if (rule.MaxCenter > 0f && dist > rule.MaxCenter) continue;
                        stage = Math.Max(stage, 3);
                        wg.GetTerrainDelta(at, rule.Radius, out float delta, out _);
                        if (delta > rule.MaxDelta || delta < rule.MinDelta) continue;
                        stage = Math.Max(stage, 4);
                        // Both vegetation bounds are strict (a value equal to either bound fails),
                        // and a bound of 0 or 1 disables its side.
                        if (rule.MinVeg > 0f && veg <= rule.MinVeg) continue;
                        if (rule.MaxVeg < 1f && veg >= rule.MaxVeg) continue;
                        stage = 5;
                        // At most three example positions are kept per location, one from each
                        // zone that fully qualifies.
                        if (examples[rule.Name].Count < 3) examples[rule.Name].Add(at);
                        break;
                    }
                    // For example, a zone whose best point passed the biome and altitude tests but
                    // failed the forest test has stage 2, which raises counts[0] and counts[1].
                    for (int k = 0; k < stage; k++) counts[k]++;
                }
            }
        }

        // The invariant culture keeps decimal points as dots, so the numbers stay valid JSON in
        // any locale.
        var inv = CultureInfo.InvariantCulture;
        var json = new StringBuilder("{\"world\":\"").Append(world).Append("\",\"locations\":[");
        var summary = new List<string>();
        for (int n = 0; n < rules.Count; n++)
        {
            var rule = rules[n];
            int[] counts = passed[rule.Name];
            if (n > 0) json.Append(',');
            // Each location becomes one object with its rule settings, the cumulative zone counts
            // under stage names, the highest point and the examples.
            json.Append("{\"name\":\"").Append(rule.Name)
                .Append("\",\"biome\":\"").Append(rule.Biome)
                .Append("\",\"area\":\"").Append(rule.Area)
                .Append("\",\"quantity\":").Append(rule.Quantity)
                .Append(",\"prioritized\":").Append(rule.Prioritized ? "true" : "false")
                .Append(",\"altitude\":[").Append(rule.MinAlt.ToString(inv)).Append(',').Append(rule.MaxAlt.ToString(inv))
                .Append("],\"terrainDelta\":[").Append(rule.MinDelta.ToString(inv)).Append(',').Append(rule.MaxDelta.ToString(inv))
                .Append("],\"radius\":").Append(rule.Radius.ToString(inv))
                .Append(",\"distance\":[").Append(rule.MinDist.ToString(inv)).Append(',').Append(rule.MaxDist.ToString(inv))
                .Append("],\"inForest\":").Append(rule.InForest ? "true" : "false")
                .Append(",\"zones\":{\"biome\":").Append(counts[0])
                .Append(",\"altitude\":").Append(counts[1])
                .Append(",\"forestCentre\":").Append(counts[2])
                .Append(",\"terrainDelta\":").Append(counts[3])
                .Append(",\"all\":").Append(counts[4])
                .Append("},\"highestBiomePoint\":").Append(highest[rule.Name] == float.MinValue ? "null" : highest[rule.Name].ToString("0.0", inv))
                .Append(",\"examples\":[")
                .Append(string.Join(",", examples[rule.Name].Select(p => "[" + p.x.ToString("0", inv) + "," + p.z.ToString("0", inv) + "]")))
                .Append("]}");
            // A '!' marks a location with fewer fully qualifying zones than its quantity.
            summary.Add($"{rule.Name} {counts[4]}{(counts[4] < rule.Quantity ? "!" : "")}");
        }
        json.Append("]}");
        // The file goes in BepInEx's config folder and is named after the world, so it is
        // overwritten on each run for the same world.
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-locations-" + world + ".json"), json.ToString());
        Status.Write("location check (" + world + "): qualifying zones per location [" + string.Join(", ", summary) + "] ('!' = fewer than it needs)");
    }

    /// <summary>Straight 1 km walks from random dry starting points: rivers crossed per km by
    /// width, and how many walks cross none, cross several, end at open water or meet a cliff.</summary>
    private static void Walks()
    {
        var wg = WorldGenerator.instance;
        float sea = ZoneSystem.instance!.m_waterLevel;
        // A fixed seed makes every run pick the same starts and headings, so results are
        // comparable across runs for the same world.
        var random = new System.Random(1234);
        int walks = 0;
        // Share gives an integer percentage of the walks completed; Max(1, walks) keeps the
        // division defined when none were completed.
        int Share(int count) => count * 100 / Math.Max(1, walks);
        int crossings = 0, toSea = 0, cliffs = 0, crossNone = 0, crossMany = 0, narrow = 0, medium = 0, wide = 0;
        double metres = 0d;
        // The cap on tries ends the loop in a world with too few dry starting points to finish
        // 3000 walks.
        for (int tries = 0; walks < 3000 && tries < 100000; tries++)
        {
            // Starts fall in a ring between 1500 m and 7000 m from the centre.
            double radius = 1500d + random.NextDouble() * 5500d;
            double place = random.NextDouble() * Math.PI * 2d;
            double heading = random.NextDouble() * Math.PI * 2d;
            float x = (float)(radius * Math.Cos(place));
            float z = (float)(radius * Math.Sin(place));
            float dx = (float)Math.Cos(heading);
            float dz = (float)Math.Sin(heading);
            float last = wg.GetHeight(x, z);
            // Starts below half a metre above sea level are discarded without counting as a walk.
            if (last < sea + 0.5f) continue;
            float wet = 0f, walked = 0f;
            int crossed = 0;
            bool cliff = false;
            for (float step = 4f; step <= 1000f; step += 4f)
            {
                float h = wg.GetHeight(x + dx * step, z + dz * step);
                // A height change of more than 4.8 m between samples 4 m apart marks a cliff.
                cliff |= Math.Abs(h - last) > 4.8f;
                last = h;
                if (h < sea - 1f)
                {
                    wet += 4f;
                    // A wet run of more than 150 m (38 samples, or 152 m) is taken as open water
                    // and ends the walk; shorter runs carry on.
                    if (!(wet > 150f)) continue;
                    toSea++;
                    break;
                }
                // A wet run counts as a river crossing only when a dry sample follows it, so a run
                // still wet at the 1 km mark is not counted. For example, a run of 8 wet samples
                // (32 m) counts as medium.
                if (wet > 0f)
                {
                    crossed++;
                    if (wet < 30f) narrow++;
                    else if (wet <= 60f) medium++;
                    else wide++;
                }
                wet = 0f;
                // `walked` keeps the last dry step, so a walk that ends at open water adds only
                // its dry distance to the total.
                walked = step;
            }
            walks++;
            crossings += crossed;
            metres += walked;
            if (cliff) cliffs++;
            if (crossed == 0) crossNone++;
            if (crossed >= 3) crossMany++;
        }
        // The total is clamped to at least one kilometre so the per-km rates stay finite.
        double km = Math.Max(1d, metres / 1000d);
        Status.Write($"walks: {crossings / km:0.00} rivers crossed per km on foot; of {walks} straight 1 km walks "
            + $"{Share(crossNone)}% cross none, {Share(crossMany)}% cross 3 or more, {Share(toSea)}% end at open water, {Share(cliffs)}% meet a cliff; "
            + $"per km {narrow / km:0.00} under 30 m, {medium / km:0.00} 30-60 m, {wide / km:0.00} over 60 m");
    }
}
