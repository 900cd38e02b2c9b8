/*
 * Runs the currents' background work and holds their settings. Start makes a fresh Field for the
 * current world and hands it to a background thread. That thread (Run) builds the river points,
 * marks the field Ready, and can solve the sea on a separate task. It then builds tiles from keys
 * taken off the field's queue until the queue is completed. Completing a field's queue (from
 * Start, Stop or a new Start) retires that field's thread. Live and For only accept a field whose
 * world, and for For whose settings string, still match, so stale results are ignored. Survey logs
 * sea, tide and whirlpool statistics from a separate field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo;

internal static partial class CurrentField
{
  internal static ConfigEntry<bool> Enabled; // Currents: the master switch (the rivers' flow, and the sea's wind drift)
  internal static ConfigEntry<bool> Bends; // Currents: the rivers drift round their bends (helical flow)
  internal static ConfigEntry<bool> Seams; // Currents: where a river joins, the seam rolls into drifting swirls
  internal static ConfigEntry<float> Speed; // Currents: a river's mean pace (m/s)
  internal static ConfigEntry<float> MaxSpeed; // Currents: nothing runs faster than this (m/s)
  internal static ConfigEntry<bool> Riffles; // Currents: flowing rivers alternate riffles and pools
  internal static ConfigEntry<bool> Boils; // Currents: big rivers well up in boils now and then
  internal static ConfigEntry<float> OceanSpeed; // Currents: how fast the open sea's currents typically run (m/s)
  internal static ConfigEntry<float> WindDrift; // Currents: surface drift downwind on roomy slack water, at a full wind (m/s)
  internal static ConfigEntry<float> StormDrift; // Currents: extra drift on roomy water in a gale, growing with the wind (m/s at a full wind)
  internal static ConfigEntry<bool> Windrows; // Currents: foam gathers along the wind
  internal static ConfigEntry<float> Rips; // Currents: rip currents off open beaches (m/s in a gale)
  internal static ConfigEntry<float> Longshore; // Currents: the surf-zone current along open beaches, from obliquely arriving waves (share of the full surf-zone formula; 0 = none)
  internal static ConfigEntry<float> Tides; // Currents: tidal streams, fastest where narrow sea channels feed big bays (m/s at the strongest; 0 = none)
  internal static ConfigEntry<bool> Splits; // Currents: a river's other way round carries its share of the water (off: a third of the river's speed)
  internal static ConfigEntry<float> Chutes; // Currents: steep drops (waterfalls, chutes) run faster than the smooth river (0 = they only look and sound white)
  internal static ConfigEntry<float> VanillaSpeed; // Currents: times the base speeds for worlds with vanilla rivers (no Riverheim)

  const float TileSize = 64f;
  const float CellSize = 4f;
  const float GridCell = 64f;
  internal const float EstuaryShare = 0.6f;
  const float SectionStep = 2f;
  const float SectionReach = 80f;
  const float JoinDistance = 12f;
  const float NearReach = 200f;
  const float LineHold = 3f;
  const float Against = 2f;
  const float HandOffReach = 600f;
  const float HandOffCell = 12f;
  const float FarSpeed = 0.3f;
  const float DriftShare = 0.3f;
  const float OwnWayShare = 0.6f;
  /// <summary>
  /// Cells*CellSize is 16*4 = 64, the same as TileSize, so a tile is a whole number of cells.
  /// </summary>
  const int Cells = 16; // a tile's side, in cells (Cells*CellSize)
  const int WindowTiles = 4;
  const int Margin = 40;
  /// <summary>
  /// 4*16 + 2*40 = 144 cells a side: four tiles plus a 40-cell margin on each edge.
  /// </summary>
  const int WindowCells = WindowTiles * Cells + 2 * Margin;

  static Field field;
  /// <summary>
  /// Written and read across the game thread and the workers, so these are volatile rather than
  /// locked.
  /// </summary>
  internal static volatile float Clock;
  internal static volatile float TidePhase;
  internal static volatile float TideAngle;
  /// <summary>
  /// A cached copy of Settings(); it is nulled whenever the config changes or reloads, so the next
  /// call rebuilds it.
  /// </summary>
  static volatile string settings;
  static volatile bool planning;
  static volatile Field serverField;
  static RiverLevels.Plan serverLevels;
  static WorldGenerator serverLevelsFor;
  static string serverLevelsKey;
  /// <summary>
  /// Queued like a tile key; Run sees it and calls Rebuild instead of building a tile.
  /// </summary>
  const long Invalidate = long.MinValue;
  const ulong OffsetBasis = 14695981039346656037UL;
  static Whirlpools spotsOf;
  static Vector3[] spots;
  const int Band = 16;
  const int CoreCells = 64;
  static Field atlas;
  internal static volatile LabPool Lab;
  const float FordMargin = 8f;

  internal static ConfigEntry<float> LeeEddies;
  internal static ConfigEntry<float> LeeEddyCover;
  const float LeeShoal = 0.6f;
  const float LeeShoalShare = 0.4f;
  const float LeeMinScale = 4f;
  const float LeeLineReach = 100f;
  const int LeeMinCells = 3;
  const int LeeMaxCells = 400;
  const float LeeMinLength = 8f;
  const float LeeMaxLength = 96f;
  const float LeeMaxWidth = 48f;
  const float LeePointLeast = 8f;
  const float LeePointShare = 0.25f;
  const float LeePointAspect = 2.5f;
  const float LeeWakeWidths = 4f;
  const float LeeEddy = 2f;
  const float LeeMaxWake = 56f;
  const float LeeBack = 0.3f;
  const float LeeMaxRadius = 8f;
  const float LeeInfluence = 4f;
  const int LeeRow = 8;
  const int LeeAcross = 3;
  const float LeeProbe = 6;
  const float LeeProbeEvery = 0.5f;

  const int LeeSquares = 5;
  const byte LeeWater = 0;
  const byte LeeProud = 1;
  const byte LeeBank = 2;

  static volatile bool leesFailed;
  static double leeClock;

  /// <summary>
  /// Joins the physics tag with every setting that changes the built field. A field whose Settings
  /// string differs no longer passes For.
  /// </summary>
  static string Settings() => settings ??= $"physics-37|{SeaWanted()}|{OceanSpeed.Value}|{Bends.Value}|{Riffles.Value}|{VanillaSpeed.Value}|{Splits.Value}";
  internal static string Tag => Settings(); // changes with the settings

  /// <summary>
  /// A field left over from another world counts as absent, so callers get null rather than that
  /// world's flows.
  /// </summary>
  static Field Live => CurrentField.field is { } f && f.World == WorldGenerator.instance ? f : null;
  /// <summary>
  /// Null until Run has finished BuildPoints and set Ready.
  /// </summary>
  internal static RiverLevels.Plan LevelPlan => Live is { Ready: true } f ? f.Levels : null;

  /// <summary>
  /// True only if the current field belongs to this world and was built under the settings now in
  /// force.
  /// </summary>
  internal static bool For(WorldGenerator world) => field is { World: var w } && w == world && field.Settings == Settings();

  internal static void Bind(ConfigFile config)
  {
    // Dropping the cache on either event makes the next Settings() call pick up the new values.
    config.SettingChanged += (_, _) => settings = null;
    config.ConfigReloaded += (_, _) => settings = null;
    Enabled = config.Bind("Currents", "Enabled", true, "Dalvavo's currents, on any world: the rivers' flow, the sea's gyres and tidal streams, whirlpools, surf and wind drift, and carrying swimmers, boats and floating things with them. Off, that water lies still (the tide still rises and falls, see TideRange; Rivers and Lakes' lakes keep the streams pouring in and the wind's drift).");
    Bends = config.Bind("Currents", "Bends", true, "Round a bend the surface water drifts to the outside bank (helical flow): floating things and swimmers are carried outward.");
    Splits = config.Bind("Currents", "Splits", true, "A river's other way round (a loop's far side, a lake's second way out) carries its share of the water, from how easily each way runs; off: it drifts at a third of the river's speed, as before 0.1.3.");
    Seams = config.Bind("Currents", "Seams", true, "Where a side river joins, the seam between the two waters rolls into drifting swirls and gathers foam along it.");
    VanillaSpeed = config.Bind("Currents", "VanillaSpeed", 0.7f, "On worlds without Riverheim: how fast Valheim's own rivers run, times the usual (they're lazy channels between lakes).");
    Riffles = config.Bind("Currents", "Riffles", true, "Flowing rivers alternate shallow, fast riffles (whiter) and deep, slow pools, a riffle every six widths.");
    Boils = config.Bind("Currents", "Boils", true, "Big, deep, fast rivers well up in boils now and then: domes of water spreading outward from a spot.");
    Windrows = config.Bind("Currents", "Windrows", true, "In a steady wind, foam on open water gathers in lines along the wind (Langmuir circulation).");
    Rips = config.Bind("Currents", "Rips", 0.8f, "Rip currents off open beaches when the wind blows onshore: narrow jets out to sea that come and go (m/s in a gale; 0 = none). Swim along the beach to get out of one.");
    Longshore = config.Bind("Currents", "Longshore", 0.5f, "The surf's current along open beaches when waves come in at an angle (a share of the full surf-zone formula; 0 = none).");
    Tides = config.Bind("Currents", "Tides", 1.5f, "Tidal streams: the narrow sea channels flood and ebb twice a tidal day (a little later each day; stronger at spring tides, see TidalMonth), fastest where a narrow mouth feeds a big bay (m/s at the strongest; real straits run 1-3, Saltstraumen 10; 0 = none).");
    MaxSpeed = config.Bind("Currents", "MaxSpeed", 3f, "Rivers never run faster than this, however narrow (m/s; real rapids are about 3).");
    Chutes = config.Bind("Currents", "Chutes", 1f, "Where a river runs steeply down into a stretch its banks hold lower (a chute, white to look at), it runs faster too: up to the typical river's speed at the steepest, along the river's own way. Times this; 0 = chutes only look and sound white.");
    OceanSpeed = config.Bind("Currents", "OceanSpeed", 0.8f, "The typical open-sea current (m/s): wind-driven gyres, seeded from the world, along the coasts and through straits. 0 = none.");
    StormDrift = config.Bind("Currents", "StormDrift", 0.3f, "Extra surface drift in a gale (m/s at full wind), on the same water as WindDrift but growing with the wind squared: a breeze barely adds any, a storm pushes hard (0.8 m/s with WindDrift at full wind). 0 = none.");
    WindDrift = config.Bind("Currents", "WindDrift", 0.5f, "Surface drift downwind at full wind (m/s), on roomy slack water: the sea, a lake's middle, a broad slow reach (not a running channel). 0 = none.");
    Speed = config.Bind("Currents", "Speed", 1.2f, "The typical river's mean current (m/s; real lowland rivers run about 1, and you swim about 2). Great rivers run a little faster than creeks, narrows faster and broad reaches and lakes slower; deep water mid-channel runs faster than the mean, the banks slower.");
    BindLees(config);
  }

  /// <summary>
  /// Packs x into the high 32 bits and z, as unsigned, into the low 32. For example, (1, -1) gives
  /// 0x00000001FFFFFFFF, so negative z never spills into x's half.
  /// </summary>
  internal static long Key(int x, int z) => (long)x << 32 | (uint)z;

  static bool SeaWanted() => OceanSpeed.Value > 0 || Tides.Value > 0 || TideLevels.Range.Value > 0; // the gyres, tidal streams and the rise and fall of the tide all want the sea solved

  internal static void Start(Channel[] rivers, float oceanLevel)
  {
    // Completing the old field's queue ends its thread's loop before the new field takes its
    // place.
    field?.Queue.CompleteAdding();
    var wg = WorldGenerator.instance;
    // The field keeps the height sampler, the world and the seed, so the worker never reads
    // WorldGenerator.instance after it starts.
    var f = new Field { Ocean = oceanLevel, Generated = wg.GetHeight, World = wg, Extent = WorldExtent.Of(wg), Settings = Settings(), Seed = wg.GetSeed() };
    field = f;
    // The thread is marked background, so it does not keep the process alive when the game exits.
    new Thread(() => Run(f, rivers)) { IsBackground = true, Name = "Dalvavo currents" }.Start();
  }

  internal static void Stop()
  {
    // The field is detached before its queue is completed, so Live already reports nothing while
    // the worker winds down.
    var old = field;
    field = null;
    old?.Queue.CompleteAdding();
    spotsOf = null;
    spots = null;
    // Resets the shared tide values, so nothing from the last world carries over into the next.
    TideAngle = 0;
    TidePhase = 0;
    TideStrength = 1;
  }

  /// <summary>
  /// False both when the sea is done and when there is no live field.
  /// </summary>
  internal static bool SeaPending => Live is { SeaDone: false };

  // While testing: the flows, the sea and the whirlpools for this seed, written to the log from a field of its own.
  internal static void Survey(Channel[] rivers, float oceanLevel)
  {
    var wg = WorldGenerator.instance;
    // Built like Start's field but never assigned to field, so a survey doesn't disturb the live
    // currents.
    var s = new Field { Ocean = oceanLevel, Generated = wg.GetHeight, World = wg, Extent = WorldExtent.Of(wg), Settings = Settings(), Seed = wg.GetSeed() };
    _ = Task.Run(() =>
    {
      try
      {
        Status.Write("currents survey: " + BuildPoints(s, rivers));
        var sw = Stopwatch.StartNew();
        var sea = OceanCurrents.Solve(s.Generated, s.Ocean, s.Extent.Edge, s.Seed);
        var tides = sw.ElapsedMilliseconds;
        var races = new List<(float strength, float x, float z)>();
        int runs = 0, cells = 0;
        // Samples a 96 m grid inside the world's radius, skipping land and water less than 1 m
        // below sea level.
        for (var ox = -s.Extent.Radius; ox <= s.Extent.Radius; ox += 96f)
          for (var oz = -s.Extent.Radius; oz <= s.Extent.Radius; oz += 96f)
          {
            if (ox * ox + oz * oz > s.Extent.Radius * s.Extent.Radius || s.Generated(ox, oz) > s.Ocean - 1f)
              continue;

            cells++;
            var streamStrength = sea.TideAt(ox, oz).magnitude * Tides.Value;
            // The tidal strength is scaled by the Deep North's factor only when it is positive.
            if (streamStrength > 0f) streamStrength *= NorthIce.Stream(ox, oz);

            if (streamStrength > 0.2f) runs++;
            races.Add((streamStrength, ox, oz));
          }
        // Walks the samples strongest first and keeps at most five. A sample is kept only if it
        // lies more than 800 m from every one already kept, so one strait isn't listed five times.
        var strongest = races.OrderByDescending(r => r.strength).Aggregate(new List<(float strength, float x, float z)>(), (kept, r) =>
        {
          if (kept.Count < 5 && kept.All(k => (k.x - r.x) * (k.x - r.x) + (k.z - r.z) * (k.z - r.z) > 800f * 800f))
            kept.Add(r);
          return kept;
        });
        var pools = Whirlpools.Find(sea, s.Generated, s.Ocean, s.World);
        Status.Write($"currents survey: tide levels (TideRange {TideLevels.Range.Value} m): {sea.LevelSummary}");
        Status.Write($"currents survey: tides (Tides {Tides.Value} m/s) solved with the sea in {tides} ms; {pools.Count} whirlpools" +
          (pools.Stilled > 0 ? $" ({pools.Stilled} kept still by the Deep North's ice)" : "") + $"; {runs * 100 / Math.Max(1, cells)}% of the sea runs over 0.2 m/s at full flood; " +
          "strongest races: " + string.Join(", ", strongest.Select(r => $"({r.x:0}, {r.z:0}) {r.strength:0.00}")));

        var speeds = new List<float>();
        var n = 0;
        var still = 0;
        for (var ox = -s.Extent.Radius; ox <= s.Extent.Radius; ox += 96f)
          for (var oz = -s.Extent.Radius; oz <= s.Extent.Radius; oz += 96f)
          {
            if (ox * ox + oz * oz > s.Extent.Radius * s.Extent.Radius || s.Generated(ox, oz) > s.Ocean - 1f)
              continue;

            n++;
            var v = sea.At(ox, oz);
            // The gyre's speed times the local openness (Fetch) times OceanSpeed, the same product
            // the survey reports for a single spot.
            var below = v.magnitude * sea.Fetch(ox, oz) * OceanSpeed.Value;
            // Spots under 0.05 m/s count as still and stay out of the percentiles.
            if (below < 0.05f) { still++; continue; }
            speeds.Add(below);
          }
        speeds.Sort();
        Status.Write($"currents survey: sea (OceanSpeed {OceanSpeed.Value}): {still * 100 / Math.Max(1, n)}% of the sea still (sheltered), " +
          $"elsewhere p10 {At(0.1f)} / median {At(0.5f)} / p90 {At(0.9f)} m/s; at (1169, 3908): gyre {sea.At(1169, 3908).magnitude:0.00} x openness {sea.Fetch(1169, 3908):0.00}");

        // Picks index (int)(p*(Count-1)) of the sorted speeds: with 11 speeds the median is index
        // 5. With none it prints "-".
        string At(float p) => speeds.Count == 0 ? "-" : speeds[(int)(p * (speeds.Count - 1))].ToString("0.00");
      }
      catch (Exception e) { Status.Write($"currents survey failed: {e}"); }
    });
  }

  static void Run(Field f, Channel[] rivers)
  {
    try
    {
      var total = Stopwatch.StartNew();
      var report = BuildPoints(f, rivers);
      // Ready goes up once the river points exist, before the sea is solved. River flows can be
      // read while the sea is still pending.
      f.Ready = true;
      Status.Write($"currents: {report}; {total.ElapsedMilliseconds} ms");

      // The sea solve runs on its own task, so tile building starts without waiting for it.
      if (SeaWanted()) _ = Task.Run(() =>
      {
        try
        {
          var clock = Stopwatch.StartNew();
          var sea = OceanCurrents.Solve(f.Generated, f.Ocean, f.Extent.Edge, f.Seed);
          f.Pools = Whirlpools.Find(sea, f.Generated, f.Ocean, f.World);
          // Pools and Sea are both set before SeaDone, which the finally block raises on success
          // or failure.
          f.Sea = sea;
          Status.Write($"currents: sea solved in {clock.ElapsedMilliseconds} ms ({f.Pools.Count} whirlpools)");

          // Re-queues every tile already built, so each is rebuilt with the sea's currents.
          foreach (var key in f.Tiles.Keys) f.Queue.Add(key);
        }
        catch (InvalidOperationException) { }
        catch (Exception e) { Status.Write($"currents: sea failed: {e}"); }
        finally { f.SeaDone = true; }
      });
      else
        f.SeaDone = true;

      foreach (var key in f.Queue.GetConsumingEnumerable())
      {
        // Once the queue is completed, keys still waiting are dropped rather than built for a
        // retired field.
        if (f.Queue.IsAddingCompleted) break;
        if (key == Invalidate) { Rebuild(f); continue; }
        // Each tile is built and stored under its packed key, replacing any earlier build of that
        // tile.
        f.Tiles[key] = Build(f, key);
      }
    }
    catch (Exception e) { Status.Write($"currents failed: {e}"); }
  }
}
