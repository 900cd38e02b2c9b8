/*
 * Each test starts a world at the river or the coast spot, drives frames by hand, and reads the
 * plugin's static state. Settled pumps frames until the off-thread current field and river levels
 * are ready, and then until the depth under the player is known. Seconds moves
 * Time.realtimeSinceStartup on with each frame, so the plugin's timed steps fire as if wall time
 * had passed. Cheating flips Terminal's private cheat flag around commands that need it. Hole and
 * Brought plant a marked swallow-hole rock and wait for what the rivers bring, and With runs
 * checks under a changed setting.
 */
using System;
using System.Linq;
using System.Reflection;
using Dalvavo;
using UnityEngine;
using Xunit;
using static Start;

/// <summary>
/// The river stage, the tides and levels, and the things on the water that follow them: run through frames
/// on a world, by a river (the fastest water near the middle of seed DalvavoTest's first river) or on the coast east of the centre.
/// </summary>
public class WaterLevelTests
{
    static readonly Vector2 River = new Vector2(5503.79f, 4235.30f);
    static readonly Vector2 Coast = new Vector2(6500f, 0f);

    // A world with its currents worked out round the player (the field is built off the main thread).
    static void Settled(Vector2 at, bool dedicated = false, Action made = null, bool seasonality = false)
    {
        Start.World(x: at.x, z: at.y, dedicated: dedicated, seasonality: seasonality);
        made?.Invoke();
        // One 60-second wall-clock budget covers both waits below, so a field that never finishes
        // fails the assert instead of hanging the run.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!(CurrentField.Ready && RiverLevels.Ready) && DateTime.UtcNow < until)
        {
            // Frames are pumped and the thread sleeps a little, which gives the background work
            // time to finish between checks.
            Start.Frames(1);
            System.Threading.Thread.Sleep(10);
        }
        Assert.True(CurrentField.Ready, "the currents weren't worked out");
        // The field's tiles round the player are built off the main thread too, asked for every half second.
        Vector3 here = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : new Vector3(at.x, 0f, at.y);
        while (!CurrentField.TryGetDepth(here, out _) && DateTime.UtcNow < until)
        {
            // Each frame moves the clock on by a quarter second, so the half-second request for
            // tiles fires every other frame.
            Time.realtimeSinceStartup += 0.25f;
            Start.Frames(1);
            System.Threading.Thread.Sleep(5);
        }
        Assert.True(CurrentField.TryGetDepth(here, out _), "the water round the player wasn't worked out");
        // Other tests bind the tide's clock to files of their own: this one keeps the plugin's.
        TideTime.Bind(Plugin.Config);
    }

    // A rock marked as a swallow hole's slab, as the rocks command leaves one, at a spot of the river 60 to 120 m
    // from the player with a bank within 10 m.
    static ZDO Hole(Vector3 near, float reach = 20f)
    {
        var wg = WorldGenerator.instance;
        Vector3 hole = Vector3.zero;
        // The search runs in rings 5 m apart from 60 to 120 m, with 36 bearings 10° apart on each
        // ring, and both loop conditions stop it at the first spot found.
        for (float r = 60f; r <= 120f && hole == Vector3.zero; r += 5f)
            for (int a = 0; a < 36 && hole == Vector3.zero; a++)
            {
                var p = near + Quaternion.Euler(0f, a * 10f, 0f) * new Vector3(r, 0f, 0f);
                // Points whose ground is above 28 are not low enough to count as river.
                if (wg.GetHeight(p.x, p.z) > 28f) continue;
                for (int b = 0; b < 16; b++)
                {
                    // Sixteen points 22.5° apart, 8 m out, are tried as the bank, and one whose
                    // height falls in the band below is enough.
                    var q = p + Quaternion.Euler(0f, b * 22.5f, 0f) * new Vector3(8f, 0f, 0f);
                    if (wg.GetHeight(q.x, q.z) > 30.6f && wg.GetHeight(q.x, q.z) < 33f) { hole = new Vector3(p.x, wg.GetHeight(p.x, p.z), p.z); break; }
                }
            }
        // A zero vector means no ring gave a spot, so the test stops here instead of planting the
        // rock at the origin.
        Assert.NotEqual(Vector3.zero, hole);
        int rock = "rock1".GetStableHashCode();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(hole, rock);
        zdo.SetPrefab(rock);
        // The marker and the hole and reach keys are what make the plugin treat this rock as a
        // swallow hole's slab.
        zdo.Set(Rocks.Marker, 1);
        zdo.Set(Sinks.Hole, hole);
        zdo.Set(Sinks.Reach, reach);
        return zdo;
    }

    /// <summary>
    /// The first DalvavoPlugin in the scene is taken, and indexing [0] throws if there is none.
    /// </summary>
    static DalvavoPlugin Plugin => UnityEngine.Object.FindObjectsOfType<DalvavoPlugin>()[0];

    // Frames over this many seconds of wall time, which the plugin's per-second steps run on.
    static void Seconds(float seconds, float frame = 0.1f)
    {
        // For example, 12 s in 0.5 s steps runs 24 frames.
        for (float t = 0f; t < seconds; t += frame)
        {
            // The wall clock and the frame's own length move on together, so the per-second steps
            // and the per-frame easing agree.
            Time.realtimeSinceStartup += frame;
            Start.Frames(1, frame);
        }
    }

    /// <summary>
    /// Terminal's cheat flag is a private static field, so it is reached by reflection.
    /// </summary>
    static readonly FieldInfo cheat = typeof(Terminal).GetField("m_cheat", BindingFlags.Static | BindingFlags.NonPublic);

    static string Cheating(Func<string> run)
    {
        // The old value is saved and put back in finally, even when the command throws, so no
        // later test inherits cheats.
        object was = cheat.GetValue(null);
        cheat.SetValue(null, true);
        try { return run(); }
        finally { cheat.SetValue(null, was); }
    }

    [Fact]
    public void ATestStormSwellsTheRiversAndTheStageRunsThemFaster()
    {
        Start.World(x: River.x, z: River.y);
        // About a second of frames lets the stage take its first reading before the baseline is
        // taken.
        Seconds(1.2f);
        float before = Stage.Factor;
        Assert.Contains("rain: a test thunder", Cheating(() => Start.Type("dalvavo rain thunder")));
        Seconds(1.2f);
        Assert.True(Stage.Swell > 0.3f, "creeks swell " + Stage.Swell);
        Assert.True(Stage.Factor > before + 0.2f, $"creeks run x{Stage.Factor}, were x{before}");
        // The overall factor equals what For gives for the arguments 3 and 0, and the larger first
        // argument 90 gives less.
        Assert.Equal(Stage.Factor, Stage.For(3f, 0f), 3);
        // Great rivers fill later: their swell stays under the creeks'.
        Assert.True(Stage.For(90f, 0f) < Stage.Factor);
    }

    [Fact]
    public void WithoutWeatherOrSeasonsTheRiversRunAtTheirUsualSpeed()
    {
        Start.World(x: River.x, z: River.y);
        // The storm is started before weather is switched off, so the zero swell shows that the
        // setting overrides a storm already running.
        Cheating(() => Start.Type("dalvavo rain thunder"));
        With(Stage.Weather, false, () =>
        {
            Seconds(1.2f);
            Assert.Equal(0f, Stage.Swell);
            Assert.Equal(1f, Stage.Factor);
            // Season reads -1 when no season is in use.
            Assert.Equal(-1, Stage.Season);
            Assert.Contains("Weather off", Stage.Describe());
        });
    }

    [Fact]
    public void EachFrameTheTideTakesItsAngleAndStrengthFromTheWorldsClock()
    {
        Settled(Coast);
        double day = EnvMan.instance.m_dayLengthSec;
        // The clock is set to a quarter of the way into day 3.
        ZNet.instance.SetNetTime(3.25 * day);
        Start.Frames(1);
        // One frame moves the clock 0.02 s past the time set, so the expected angle is taken at
        // 3.25 days plus 0.02 s counted in days.
        Assert.Equal(TideTime.Angle(3.25 + 0.02 / day), CurrentField.TideAngle, 2);
        Assert.Equal(TideTime.Strength(3.25), CurrentField.TideStrength, 2);
        // The phase is the sine of the angle, to four places.
        Assert.Equal(Mathf.Sin(CurrentField.TideAngle), CurrentField.TidePhase, 4);
        float angle = CurrentField.TideAngle;
        ZNet.instance.SetNetTime(3.375 * day);
        Start.Frames(1);
        // An eighth of a day later the angle must have moved.
        Assert.NotEqual(angle, CurrentField.TideAngle, 2);
        // A held tide stands whatever the clock says.
        Cheating(() => Start.Type("dalvavo tide high"));
        ZNet.instance.SetNetTime(5 * day);
        Start.Frames(1);
        // A held high tide pins the angle at π, whatever the clock reads.
        Assert.Equal(Mathf.PI, CurrentField.TideAngle, 4);
    }

    [Fact]
    public void TheSeaSheetRisesAtHighTideAndFallsAtLow()
    {
        Settled(Coast);
        WaterVolume sheet = TideLevels.SeaSheet(Player.m_localPlayer.transform.position);
        Assert.NotNull(sheet);
        // The water's surface is the sheet's height plus its surface offset.
        float Surface() => sheet.transform.position.y + sheet.m_surfaceOffset;
        Cheating(() => Start.Type("dalvavo tide high"));
        // Twelve seconds in half-second steps give the sheet time to ease to the held level.
        Seconds(12f, 0.5f);
        float high = Surface();
        Cheating(() => Start.Type("dalvavo tide low"));
        Seconds(12f, 0.5f);
        float low = Surface();
        // The two bounds sit half a metre either side of 30, the level the sea keeps when there is
        // no range and no surge.
        Assert.True(high > 30.5f, "high water at " + high);
        Assert.True(low < 29.5f, "low water at " + low);
        // Once settled, SheetAt's figure for the spot matches the sheet's actual surface to two
        // places.
        Assert.Equal(TideLevels.SheetAt(Player.m_localPlayer.transform.position), low, 2);
    }

    [Fact]
    public void WithNoTideRangeAndNoSurgeTheSeaKeepsItsLevel()
    {
        Settled(Coast);
        // Both the range and the surge are set to 0 for the block, so a held high tide has nothing
        // to raise the sea with.
        With(TideLevels.Range, 0f, () => With(TideLevels.Surge, 0f, () =>
        {
            Cheating(() => Start.Type("dalvavo tide high"));
            Seconds(8f, 0.5f);
            WaterVolume sheet = TideLevels.SeaSheet(Player.m_localPlayer.transform.position);
            Assert.Equal(30f, sheet.transform.position.y + sheet.m_surfaceOffset, 2);
        }));
    }

    [Fact]
    public void RiversStandOverTheSeaAtTheirOwnLevelsAndTheFloodReportSaysSo()
    {
        Settled(River);
        Seconds(31f, 1f); // the rise eases in over half a minute
        Assert.Equal(1f, RiverLevels.Presence);
        var r = WorldGenerator.instance.GetRivers()[0];
        float best = 0f;
        // The straight line between the first river's two end points is sampled every 0.02 of its
        // length, and the highest standing level is kept.
        for (float t = 0f; t <= 1f; t += 0.02f)
        {
            Vector2 p = Vector2.Lerp(r.p0, r.p1, t);
            best = Math.Max(best, RiverLevels.Here(p.x, p.y));
        }
        Assert.True(best > 0.05f, "the river stands at most " + best + " m over the sea");
        Vector3 me = Player.m_localPlayer.transform.position;
        string said = Start.Type("dalvavo flood");
        // The invariant culture keeps the decimal point a dot, so the expected text matches the
        // report's two-decimal figure.
        Assert.Contains(FormattableString.Invariant($"drawn +{RiverLevels.Here(me.x, me.z):0.00} (100% present)"), said);
    }

    [Fact]
    public void ByTidalWaterTheClockUnderTheMinimapTellsHowTheTideRuns()
    {
        Settled(Coast);
        // The sea's tides are solved a few seconds after the rivers.
        var until = DateTime.UtcNow.AddSeconds(20);
        // The wait has its own 20-second limit and moves the clock a quarter second a frame, so
        // the sea's later solve has a chance to run.
        while (CurrentField.SeaNow == null && DateTime.UtcNow < until)
        {
            Time.realtimeSinceStartup += 0.25f;
            Start.Frames(1);
            System.Threading.Thread.Sleep(10);
        }
        // A flood tide is held so that the clock shows a known state.
        Cheating(() => Start.Type("dalvavo tide flood"));
        Seconds(1.2f);
        Assert.NotNull(TideClock.Shown);
        string text = TideClock.Shown.GetComponent<TMPro.TMP_Text>().text;
        Assert.Contains("Flood tide", text);
        Assert.Contains(" m", text);
        // With the clock disabled, its shown object is gone within about a second.
        With(TideClock.Enabled, false, () =>
        {
            Seconds(1.2f);
            Assert.Null(TideClock.Shown);
        });
    }

    [Fact]
    public void ARunningRiverMurmursNearThePlayer()
    {
        Settled(River);
        AudioSource murmur = null;
        var until = DateTime.UtcNow.AddSeconds(10);
        // Each check runs 10 frames of 0.1 s, then looks for the murmur by name, until it plays
        // above 0.05 volume or 10 s pass.
        while (DateTime.UtcNow < until && !(murmur != null && murmur.isPlaying && murmur.volume > 0.05f))
        {
            Start.Frames(10, 0.1f);
            murmur = UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.name == "Dalvavo_murmur");
        }
        Assert.NotNull(murmur);
        Assert.True(murmur.isPlaying && murmur.volume > 0.05f, "murmur at volume " + murmur.volume);
        // A zero volume setting applies within a single frame.
        With(RiverSounds.Volume, 0f, () =>
        {
            Start.Frames(1);
            Assert.Equal(0f, murmur.volume);
        });
    }

    static ParticleSystem Particles(string name) =>
        UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name == name);

    [Fact]
    public void MistRisesOnTheWaterAtDawn()
    {
        Settled(River);
        ParticleSystem mist = Particles("Dalvavo_Mist");
        // Clearing first means the count below holds only puffs made after the clock is set.
        mist.Clear();
        // The clock is set 0.27 of the way through day 10, the hour this test takes for dawn.
        ZNet.instance.SetNetTime(10 * EnvMan.instance.m_dayLengthSec + 0.27 * EnvMan.instance.m_dayLengthSec);
        // Fifty frames of 0.1 s give five seconds for puffs to appear.
        Start.Frames(50, 0.1f);
        Assert.True(mist.particleCount > 5, "puffs " + mist.particleCount);
        With(RiverMist.Enabled, false, () =>
        {
            Start.Frames(1);
            // Disabling the mist empties the system in one frame, rather than letting the puffs
            // fade out.
            Assert.Equal(0, mist.particleCount);
        });
    }

    [Fact]
    public void FoamDriftsWithTheCurrentOnTheRiver()
    {
        Settled(River);
        // MadeEver is a running total across tests, so only its rise is checked.
        int made = FlowFlecks.MadeEver;
        Start.Frames(40, 0.05f);
        Assert.True(FlowFlecks.MadeEver > made, "no flecks made");
        Assert.True(FlowFlecks.Alive > 0);
        // CurrentsCheck returns a text and reports in ok whether the flecks follow the currents,
        // and the text serves as the failure message.
        Assert.NotNull(FlowFlecks.CurrentsCheck(out bool ok));
        Assert.True(ok, FlowFlecks.CurrentsCheck(out _));
        With(FlowFlecks.Enabled, false, () =>
        {
            Start.Frames(1);
            Assert.Equal(0, Particles("Dalvavo_Foam").particleCount);
        });
    }

    [Fact]
    public void TheFlowOverlayLiesOnTheWaterUntilToggledOff()
    {
        Settled(River);
        // The command toggles the overlay, so this first call turns it on.
        Assert.Contains("flow overlay on: the water's flow within 48 m of you", Start.Type("dalvavo overlay"));
        try
        {
            Start.Frames(10, 0.1f);
            string grid = FlowOverlay.GridCheck(out bool ok);
            Assert.NotNull(grid);
            Assert.True(ok, grid);
        }
        finally { Assert.Contains("flow overlay off", Start.Type("dalvavo overlay")); }
        // Once the overlay is off, GridCheck has no grid to report.
        Assert.Null(FlowOverlay.GridCheck(out _));
    }

    [Fact]
    public void InWinterAZoneWhoseRiverRunsFastEnoughStaysOpen()
    {
        Settled(River, seasonality: true);
        var here = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        // Single requires exactly one frozen-zone instance in the player's zone.
        var zone = Seasonality.FrozenZones.Instances.Single(z => ZoneSystem.GetZone(z.transform.position).Equals(here));
        // The open-water speed threshold is set to 0.3 for this block.
        With(OpenWater.Speed, 0.3f, () =>
        {
            // Seasonality's own winter comes.
            ZNet.instance.SetNetTime(3.1 * Seasonality.SeasonTime.GetSeasonLength());
            Start.Frames(1);
            Assert.False(zone.m_frozen, "the winter froze running water");
            // Some zone with water still freezes, so the open zone is not open merely because
            // nothing froze.
            Assert.Contains(Seasonality.FrozenZones.Instances, z => z.m_frozen && z.m_waterVolume != null);
            // Frozen all the same (before the setting, say): the sweep thaws it within three seconds.
            zone.m_frozen = true;
            Seconds(3.5f, 0.5f);
            Assert.False(zone.m_frozen, "the sweep left running water frozen");
        });
    }

    // What the rivers bring near the player by the marker: its spots are looked for off the main thread once the
    // world is ready, and it comes half a minute after.
    static System.Collections.Generic.List<ZDO> Brought(int marker)
    {
        // The swallow-hole rock is planted right after the world starts, before the waits for
        // readiness.
        Settled(River, made: () => Hole(new Vector3(River.x, 0f, River.y)));
        var until = DateTime.UtcNow.AddSeconds(60);
        // Bursts of 31 s of frames run until something with the marker exists or 60 s of wall time
        // pass.
        while (Marked.All(marker).Count == 0 && DateTime.UtcNow < until)
        {
            Seconds(31f, 1f);
            System.Threading.Thread.Sleep(20);
        }
        return Marked.All(marker);
    }

    // A second player in the 250 m cell diagonally next to the spot's, at its far corner: the spot lies among
    // that player's neighbouring cells but more than 250 m from them.
    static void JoinInTheNextCellButOne(Vector3 spot)
        => GameStart.Join("Ann", (Mathf.Floor(spot.x / 250f) + 2f) * 250f - 1f, (Mathf.Floor(spot.z / 250f) + 2f) * 250f - 1f);

    [Fact]
    public void DriftwoodWashesUpNearThePlayerButOutOfSight()
    {
        var wood = Brought(Driftwood.Marker);
        Assert.NotEmpty(wood);
        Vector3 me = Player.m_localPlayer.transform.position;
        foreach (ZDO z in wood)
        {
            float far = Vector2.Distance(new Vector2(z.GetPosition().x, z.GetPosition().z), new Vector2(me.x, me.z));
            // Each branch must lie between 40 m and 375 m (1.5 × 250) from the player.
            Assert.InRange(far, 40f, 250f * 1.5f);
            Assert.Equal("Pickable_Branch".GetStableHashCode(), z.GetPrefab());
        }
        // The remove command reports how many branches it took, which must match the count found.
        Assert.Contains("driftwood: removed " + wood.Count, Start.ServerCommand("driftwood remove"));
        Assert.Empty(Marked.All(Driftwood.Marker));
        // Asked for, it washes up again at once.
        var came = System.Text.RegularExpressions.Regex.Match(Start.ServerCommand("driftwood"), @"driftwood: the rivers brought ([1-9]\d*) branches near 1 player\(s\)");
        Assert.True(came.Success);
        Assert.Contains("driftwood: removed " + came.Groups[1].Value, Start.ServerCommand("driftwood remove"));
        // A second player more than 250 m off: the spot is still filled for the near one.
        Vector3 spot = wood[0].GetPosition();
        JoinInTheNextCellButOne(spot);
        Assert.Contains("near 2 player(s)", Start.ServerCommand("driftwood"));
        // A branch back within half a metre of the old spot shows the spot was filled again
        // despite the far second player.
        Assert.Contains(Marked.All(Driftwood.Marker), z => Vector2.Distance(new Vector2(z.GetPosition().x, z.GetPosition().z), new Vector2(spot.x, spot.z)) < 0.5f);
    }

    [Fact]
    public void FishAreKeptAtTheRiversPoolsNearThePlayer()
    {
        var fish = Brought(Shoals.Marker);
        Assert.NotEmpty(fish);
        // Each fish must lie below 30, in the water.
        foreach (ZDO z in fish) Assert.True(z.GetPosition().y < 30f, "a fish above the water");
        Assert.Contains("fish: removed " + fish.Count, Start.ServerCommand("fish remove"));
        // Asked for, they come up again at once.
        var came = System.Text.RegularExpressions.Regex.Match(Start.ServerCommand("fish"), @"fish: ([1-9]\d*) fish came up to the pools near 1 player\(s\)");
        Assert.True(came.Success);
        Assert.Contains("fish: removed " + came.Groups[1].Value, Start.ServerCommand("fish remove"));
        // A second player more than 250 m off: the pool is still stocked for the near one.
        int spotAt = "Dalvavo.fishSpotAt".GetStableHashCode();
        Vector3 spot = fish[0].GetVec3(spotAt, Vector3.zero);
        Assert.NotEqual(Vector3.zero, spot); // the key is Shoals' own, retyped: a stale one would match every fish
        JoinInTheNextCellButOne(spot);
        Assert.Contains("near 2 player(s)", Start.ServerCommand("fish"));
        // A fish carrying the same spot shows the pool was stocked again for the near player.
        Assert.Contains(Marked.All(Shoals.Marker), z => z.GetVec3(spotAt, Vector3.zero) == spot);
    }

    [Fact]
    public void ALoadedSwallowHolePullsTheWaterRoundIt()
    {
        Settled(River);
        Vector3 me = Player.m_localPlayer.transform.position;
        // The hole is placed at the player's own position, on the river.
        Vector3 hole = new Vector3(me.x, me.y, me.z);
        int rock = "rock1".GetStableHashCode();
        ZDO zdo = ZDOMan.instance.CreateNewZDO(hole + new Vector3(0f, 0f, 0f), rock);
        zdo.SetPrefab(rock);
        zdo.Set(Rocks.Marker, 1);
        zdo.Set(Sinks.Hole, hole);
        zdo.Set(Sinks.Reach, 20f);
        // The pull is sampled 6 m east of the hole.
        Vector3 at = hole + new Vector3(6f, 0f, 0f);
        var until = DateTime.UtcNow.AddSeconds(5);
        // The pull is polled for up to 5 s, since the rock may take a few frames to be picked up.
        while (Sinks.At(at.x, at.z) == Vector2.zero && DateTime.UtcNow < until) { Start.Frames(1); System.Threading.Thread.Sleep(10); }
        Vector2 pull = Sinks.At(at.x, at.z);
        // The pull points back west toward the hole, with almost no sideways part.
        Assert.True(pull.x < -0.05f && Mathf.Abs(pull.y) < 0.01f, "pull " + pull);
        // A point 1 m from the hole counts as swallowed.
        Assert.True(Sinks.Swallowed(hole + new Vector3(1f, 0f, 0f)));
        ZDOMan.instance.DestroyZDO(zdo);
        Start.Frames(2);
        // Two frames after the rock's data is destroyed, the pull there is gone.
        Assert.Equal(Vector2.zero, Sinks.At(at.x, at.z));
    }

    [Fact]
    public void StoneworkTheWorldPlacedStandsUnsupportedWhatPlayersBuildFalls()
    {
        Start.World(x: River.x, z: River.y);
        Vector3 me = Player.m_localPlayer.transform.position;
        int wall = "stone_wall_2x1".GetStableHashCode();
        ZDO Wall(float dx, long creator)
        {
            // Each wall is placed 20 m north of the player and 8 m above the ground there, so
            // nothing holds it up.
            var at = new Vector3(me.x + dx, WorldGenerator.instance.GetHeight(me.x + dx, me.z + 20f) + 8f, me.z + 20f);
            ZDO z = ZDOMan.instance.CreateNewZDO(at, wall);
            z.SetPrefab(wall);
            // The creator key is set only for a non-zero id, which leaves the ruin with no
            // creator.
            if (creator != 0) z.Set(ZDOVars.s_creator, creator);
            return z;
        }
        ZDO ruin = Wall(0f, 0), built = Wall(10f, 12345);
        Start.Frames(10);
        Assert.True(ruin.IsValid(), "the ruin fell");
        Assert.False(built.IsValid(), "the player's wall stands in the air");
        // Saved off long after the last piece was placed: the game still looks at the ruin's support now and then.
        Start.Frames(100);
        With(StandingRuins.Enabled, false, () =>
        {
            // With the setting off, 75 more frames are enough for the game's support check to
            // bring the ruin down.
            Start.Frames(75);
            Assert.False(ruin.IsValid(), "the ruin stands with StandingRuins off");
        });
    }

    /// <summary>
    /// Fish's water-level method is private, so it is called by reflection.
    /// </summary>
    static readonly MethodInfo fishLevel = typeof(Fish).GetMethod("GetWaterLevel", BindingFlags.Instance | BindingFlags.NonPublic);

    [Fact]
    public void AFishFindsTheWaterWhereTheTideHasIt()
    {
        Settled(Coast);
        Cheating(() => Start.Type("dalvavo tide high"));
        Seconds(12f, 0.5f);
        Vector3 at = Player.m_localPlayer.transform.position;
        // A bare Fish component on a new object is enough to call the method.
        Fish fish = new GameObject("fish").AddComponent<Fish>();
        float level = (float)fishLevel.Invoke(fish, new object[] { at });
        Assert.True(level > 30.3f, "the fish's water at " + level);
        Assert.Equal(TideLevels.SurfaceAt(at), level, 3);
        // With FollowTide off, the fish's water stays at 30, whatever the tide.
        With(CreatureWater.FollowTide, false, () => Assert.Equal(30f, (float)fishLevel.Invoke(fish, new object[] { at })));
    }

    [Fact]
    public void WithNaturalShelterTheLandCalmsTheWavesInItsLee()
    {
        Settled(Coast);
        With(Breakwaters.Natural, true, () =>
        {
            Seconds(6f, 0.5f);
            Vector3 me = Player.m_localPlayer.transform.position;
            float best = 0f; Vector3 calm = me;
            // The scan covers a 31 × 31 grid, 4 m apart and up to 60 m each way, and keeps the
            // most sheltered point.
            for (float dx = -60f; dx <= 60f; dx += 4f)
                for (float dz = -60f; dz <= 60f; dz += 4f)
                {
                    var p = me + new Vector3(dx, 0f, dz);
                    float s = Breakwaters.ShelterAt(p);
                    if (s > best) { best = s; calm = p; }
                }
            Assert.True(best > 0.05f, "no lee: shelter " + best);
            // The description at the calmest point says the waves are lower in a lee.
            Assert.Contains("lower here in a lee", Breakwaters.Describe(calm));
        });
    }

    [Fact]
    public void TheRiversRunWithSeasonalitysSeasons()
    {
        Start.World(x: River.x, z: River.y, seasonality: true);
        double season = Seasonality.SeasonTime.GetSeasonLength();
        // Half a season in falls 50% through spring.
        ZNet.instance.SetNetTime(0.5 * season);
        Seconds(1.2f);
        Assert.StartsWith("Seasonality's spring, 50% through; creeks", Stage.Describe());
        // During spring the seasonal factor equals the Spring setting.
        Assert.Equal(Stage.Spring.Value, Stage.Seasonal, 2);
        // Three and a half seasons in falls 50% through winter, when the rivers read as frozen.
        ZNet.instance.SetNetTime(3.5 * season);
        Seconds(1.2f);
        Assert.StartsWith("Seasonality's winter, 50% through; the water is frozen", Stage.Describe());
    }
}
