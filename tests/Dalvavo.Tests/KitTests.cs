using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static Start;

public class KitTests : IDisposable
{
    // The kit's checks take seconds of real time while the frames run the game's clock far faster: the player
    // is kept from drifting off down the river meanwhile, and the current carries players again after.
    public void Dispose() { if (Dalvavo.CurrentPush.Players != null) Dalvavo.CurrentPush.Players.Value = 1f; }

    // River 5 of the test seed runs here, about 30 m wide and 1.2 km above its mouth.
    const float RiverX = 4510f, RiverZ = -3580f;
    // Near river 2's mouth its banks rise gently enough for a basin beside it.
    const float LowBankX = -6520f, LowBankZ = 2707.5f;

    /// <summary>A world with the player at (x, z), devcommands on, once the rivers' lines are worked out.</summary>
    static void Player(float x = RiverX, float z = RiverZ, string seed = "DalvavoTest")
    {
        Start.World(seed, x: x, z: z);
        Dalvavo.CurrentPush.Players.Value = 0f;
        Rights();
        WaitFor(() => Dalvavo.CurrentField.Lines.For(WorldGenerator.instance) != null, "the rivers' lines", 30f);
    }

    /// <summary>
    /// Runs frames until `word` is printed, each frame `skip` s of realtime on (the kit's long jobs wait on
    /// realtime); gives all that was printed.
    /// </summary>
    static string Awaiting(string word, float skip = 0f, float seconds = 30f)
    {
        var said = "";
        var clock = Stopwatch.StartNew();
        while (!said.Contains(word))
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("'" + word + "' not said in " + seconds + " s: " + said);
            said += Start.Printed(() => { Time.realtimeSinceStartup += skip; Start.Frames(1, 0.1f); });
            System.Threading.Thread.Sleep(5);
        }
        return said;
    }

    /// <summary>A kit dam built ahead of the player whatever the server's check says; gives what was said.</summary>
    static string Dam()
    {
        string said = Start.Type("dalvavo kit dam 3 anyway");
        Assert.Contains("built there whatever that says", said);
        return said + Awaiting("layout read back", 0f, 600f);
    }

    [Fact]
    public void KitDamBuildsAWallAcrossTheRiverLaidOnTheHammersSteps()
    {
        Player();
        string said = Dam();
        var built = Regex.Match(said, @"kit dam 1: (\d+) stone_wall_4x2 across river 5 .* courses .* to its crest [\d.]+, 3\.00 m over the river");
        Assert.True(built.Success, said);
        Assert.Contains("checked first:", said);
        // The layout read back from the world finds every piece that was laid.
        Assert.Contains("layout read back from " + built.Groups[1].Value + " of " + built.Groups[1].Value + " built pieces", said);
        Assert.Equal(int.Parse(built.Groups[1].Value), Piece.s_allPieces.Count(p => p.name.StartsWith("stone_wall_4x2")));
    }

    // A kit dam's wall is about one cell of the dams' look thick. On this stretch of Kvernfoss7's river 0, a wall laid
    // a few centimetres one way or the other along the line was stepped over by the line's points and never found.
    [Fact]
    public void KitDamIsFoundWhereverAlongTheRiversLineItsWallStands()
    {
        foreach (float t in new[] { 0.5225f, 0.525f, 0.5275f })
        {
            float x = 4200.7383f + 7.1889f * t, z = 1917.1213f + 3.5158f * t;
            Player(x, z, "Kvernfoss7");
            Transform me = global::Player.m_localPlayer.transform;
            me.position = new Vector3(x, me.position.y, z);
            Assert.Matches(@"kit dam: a \d+ m wall across river 0 at \(420[45], 1919\)", Start.Type("dalvavo kit dam"));
            Awaiting("kit dam 1: the server found it", 0f, 90f);
        }
    }

    [Fact]
    public void KitVerbsTurnDownWhatTheyCantDo()
    {
        Player();
        Assert.Contains("dalvavo kit dam [height] [anyway] | breach", Start.Type("dalvavo kit dig"));
        Assert.Contains("kit dam [height] [anyway]: 0.5 to 6 m", Start.Type("dalvavo kit dam 9"));
        Assert.Contains("kit breach [width]: 1 to 16 m", Start.Type("dalvavo kit breach 20"));
        Assert.Contains("kit breach: no kit dam within 80 m", Start.Type("dalvavo kit breach"));
        Assert.Contains("kit hole: no kit dam within 80 m", Start.Type("dalvavo kit hole"));
        Assert.Contains("kit gate: no kit dam within 80 m", Start.Type("dalvavo kit gate"));
        Assert.Contains("kit logs [n]: 1 to 200", Start.Type("dalvavo kit logs 500"));
        Assert.Contains("kit clear [radius] [ground]: up to 1000 m", Start.Type("dalvavo kit clear -1"));
        Assert.Contains("kit torture [keep] [minutes]: 1 to 30 minutes", Start.Type("dalvavo kit torture 50"));
        Assert.Contains("kit stop: nothing running", Start.Type("dalvavo kit stop"));
        Assert.Contains("kit pool: no place for a basin beside river 5", Start.Type("dalvavo kit pool"));
        // The server's lab form wants a place.
        Assert.Contains("kit torture x z [keep] [minutes] | kit base x z", Start.ServerCommand("kit torture 4510"));
    }

    // Both on one kit dam, since a kit dam takes some seconds to build and check.
    [Fact]
    public void KitGateBreachAndHoleWorkOnTheKitDam()
    {
        Player();
        Dam();
        int before = Piece.s_allPieces.Count;
        // Looking away from the wall, the gate takes the lowest piece in the middle, under the courses over it; a slow
        // frame right after the swap runs all its fixed steps before the scene makes the gate's object.
        Vector3 look = global::Player.m_localPlayer.GetLookDir();
        global::Player.m_localPlayer.SetLookDir(-look);
        Assert.Contains("kit gate: kit dam 1's piece at", Start.Printed(() => { Start.Terminal.TryRunCommand("dalvavo kit gate"); Start.Frames(1, 0.3f); }));
        global::Player.m_localPlayer.SetLookDir(look);
        Start.Frames(2);
        Assert.Single(Piece.s_allPieces, p => p.name.StartsWith("wood_gate"));
        Assert.Equal(before, Piece.s_allPieces.Count);
        string knocked = Start.Type("dalvavo kit breach 4");
        var breach = Regex.Match(knocked, @"kit breach: (\d+) pieces of kit dam 1 knocked out .* a gap 4\.0 m wide");
        Assert.True(breach.Success, knocked);
        Start.Frames(2);
        Assert.Equal(before - int.Parse(breach.Groups[1].Value), Piece.s_allPieces.Count);
        // What the breach leaves with nothing under it (the gate, when it stood over the gap) falls once the support
        // check's grace is over; so do the pieces left over the hole, the courses stacked straight.
        Start.Frames(10);
        int standing = Piece.s_allPieces.Count;
        string hole = Start.Type("dalvavo kit hole");
        Assert.Contains("kit hole: one piece of kit dam 1 knocked out", hole);
        Start.Frames(2);
        Assert.Equal(standing - 1, Piece.s_allPieces.Count);
        var over = Regex.Match(hole, @"(\d+) pieces? over it with nothing under");
        Assert.True(over.Success, hole);
        Start.Frames(10);
        Assert.Equal(standing - 1 - int.Parse(over.Groups[1].Value), Piece.s_allPieces.Count);
    }

    [Fact]
    public void KitPoolDigsABasinBesideTheRiver()
    {
        Player(LowBankX, LowBankZ);
        string said = Start.Type("dalvavo kit pool");
        Assert.Contains("kit pool 1: beside river 2: a 8 x 8 m basin dug at", said);
        Assert.Contains("its floor 1 m under the water", said);
    }

    // The strokes a clear finds out of the loaded zones stay noted, so a clear from nearer levels them back.
    [Fact]
    public void KitClearLevelsBackFromNearerWhatLayOutOfTheLoadedZones()
    {
        Player(LowBankX, LowBankZ);
        Start.Type("dalvavo kit pool");
        Awaiting("the basin dug");
        Start.Type("dalvavo kit stop");
        var me = global::Player.m_localPlayer.transform;
        Vector3 home = me.position;
        me.position = home + new Vector3(600f, 0f, 0f);
        Start.Frames(20);
        string far = Start.Type("dalvavo kit clear 1000 ground");
        if (!far.Contains("out of the loaded zones")) far += Awaiting("out of the loaded zones");
        Assert.Contains("0 strokes of the kit's digging levelled back to the heights noted before; 4 out of the loaded zones left as they are", far);
        me.position = home;
        Start.Frames(20);
        Assert.Contains("levelling back 4 strokes of its digging", Start.Type("dalvavo kit clear 1000 ground"));
    }

    [Fact]
    public void KitLogsLaysLogsUpstreamAndKitClearTakesThemAway()
    {
        Player();
        Assert.Contains("kit logs 1: 5 FirTree_log laid in river 5", Start.Type("dalvavo kit logs 5"));
        Start.Frames(2);
        Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<ZNetView>().Count(v => v.name.StartsWith("FirTree_log")));
        Assert.Contains("0 wall pieces, 0 doors, 0 filling stones and 5 logs the kit made taken away", Start.Type("dalvavo kit clear"));
        Start.Frames(2);
        Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<ZNetView>().Count(v => v.name.StartsWith("FirTree_log")));
    }

    [Fact]
    public void KitTortureBuildsDamsMeasuresAndSumsUp()
    {
        Player();
        Assert.Contains("kit torture: setting up round", Start.Type("dalvavo kit torture 1"));
        Assert.Contains("kit torture: one is running", Start.Type("dalvavo kit torture"));
        string said = Awaiting("kit torture: the summary", skip: 1f);
        if (!said.Contains("kit clear:")) said += Awaiting("kit clear:", skip: 1f);
        var dams = Regex.Match(said, @"kit torture: (\d+) dams, (\d+) logs, 0 kept pools under way; measuring for 1 min");
        Assert.True(dams.Success, said);
        Assert.Contains("kit torture: reading 1 at", said);
        Assert.Contains("the summary over 1.0 min (1 readings", said);
        // What it built is taken away when it ends.
        Assert.Contains("and " + dams.Groups[2].Value + " logs the kit made taken away", said);
        Assert.Contains("kit stop: nothing running", Start.Type("dalvavo kit stop"));
    }

    [Fact]
    public void KitStopEndsTheRunningJobsAndKitTestPassesItsLayouts()
    {
        Player();
        Start.Type("dalvavo kit torture");
        Assert.Contains("kit stop: 1 job stopped", Start.Type("dalvavo kit stop"));
        Assert.Contains("kit torture: setting up", Start.Type("dalvavo kit torture"));
        Start.Type("dalvavo kit stop");
        string test = Start.Type("dalvavo kit test");
        Assert.Contains("PASS  (c)", test);
        Assert.DoesNotContain("FAIL", test);
        Assert.Contains("PASS  (c)", Start.ServerCommand("kit test"));
    }

    [Fact]
    public void SceneDumpWritesTheGroundRoundThePlayer()
    {
        Player();
        Assert.Contains("scenedump: reading 8 m round", Start.Type("dalvavo scenedump 8"));
        string said = Awaiting("KB; ground");
        var file = Regex.Match(said, @"scenedump: (\S+\.json) \(\d+ KB; ground (\d+) of (\d+) points loaded");
        Assert.True(file.Success, said);
        Assert.Equal(file.Groups[3].Value, file.Groups[2].Value);
        Assert.Contains("\"loaded\":" + file.Groups[2].Value, File.ReadAllText(file.Groups[1].Value).Replace(" ", ""));
    }

    [Fact]
    public void SceneDumpTurnsDownABadRadiusOrPlace()
    {
        Player();
        Assert.Contains("scenedump: a radius from 4 to 128 m", Start.Type("dalvavo scenedump 200"));
        Assert.Contains("dalvavo scenedump [radius m", Start.Type("dalvavo scenedump soon"));
        Assert.Contains("scenedump x z [radius]", Start.ServerCommand("scenedump 4510"));
    }

    [Fact]
    public void SceneDumpSeriesDumpsEverySecondIntoOneFolder()
    {
        Player();
        Assert.Contains("dalvavo scenedump series <seconds, 1 to 1800>", Start.Type("dalvavo scenedump series 0"));
        // In real time, so not while the sea is still being solved on the workers the dumps are written on.
        WaitFor(() => !Dalvavo.CurrentField.SeaPending, "the sea", 180f);
        Assert.Contains("a dump every 1 s (8 m each way) into", Start.Type("dalvavo scenedump series 3 1 8"));
        // In real time: the dumps are written on a worker, one a second.
        string said = Awaiting("scenario series: over");
        var over = Regex.Match(said, @"over \(its steps are done\): (\d+) frames in (\S+);");
        Assert.True(over.Success, said);
        Assert.True(int.Parse(over.Groups[1].Value) >= 2, said);
        // The dumps are written on a worker: the last may land just after the word.
        WaitFor(() => Directory.GetFiles(over.Groups[2].Value, "0*.json").Length >= int.Parse(over.Groups[1].Value), "the series' files", 10f);
        Assert.Equal(int.Parse(over.Groups[1].Value), Directory.GetFiles(over.Groups[2].Value, "0*.json").Length);
    }

    [Fact]
    public void AScenarioRunsItsStepsWithADumpEverySecondIntoItsFolder()
    {
        Start.World(dedicated: true);
        Directory.CreateDirectory(Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-scenarios"));
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-scenarios", "kitwait.txt"), "# two seconds of the river\r\nwait 2");
        string said = Start.ServerCommand("scenario kitwait " + RiverX + " " + RiverZ + " every 1 radius 8");
        Assert.Contains("scenario kitwait: 1 steps round (4510, -3580), a dump every 1 s (8 m each way)", said);
        Assert.Contains("scenario: kitwait is running", Start.ServerCommand("scenario kitwait"));
        // The steps wait up to 180 real seconds for the zones, the rivers' lines and the server's plan; the clock skips on after.
        WaitFor(() => ZoneSystem.instance.IsZoneLoaded(new Vector3(RiverX, 0f, RiverZ)) && Dalvavo.CurrentField.Lines.For(WorldGenerator.instance) != null && Dalvavo.Cofferdams.Plan != null, "the server round the scenario", 180f);
        said += Awaiting("kitwait: over", skip: 1f);
        var over = Regex.Match(said, @"scenario kitwait: over \(its steps are done\): (\d+) frames in (\S+);");
        Assert.True(over.Success, said);
        string folder = over.Groups[2].Value;
        Assert.Equal(int.Parse(over.Groups[1].Value), Directory.GetFiles(folder, "0*.json").Length);
        string events = File.ReadAllText(Path.Combine(folder, "events.jsonl"));
        Assert.Contains("\"kind\":\"begin\",\"name\":\"kitwait\"", events);
        Assert.Contains("\"kind\":\"step\",\"line\":2,\"step\":\"wait 2\"", events);
    }

    [Fact]
    public void TheScenarioCommandListsAndTurnsDownWhatItCantRun()
    {
        Start.World(dedicated: true);
        Assert.Contains("scenario: built in: series, corner, routine", Start.ServerCommand("scenario list"));
        Assert.Contains("scenario <name> [x z] [every s]", Start.ServerCommand("scenario"));
        Assert.Contains("scenario nosuch: no such scenario (built in:", Start.ServerCommand("scenario nosuch"));
        Assert.Contains("scenario series: 'bogus' isn't x z, every s", Start.ServerCommand("scenario series 1 2 bogus"));
        Assert.Contains("scenario stop: none running", Start.ServerCommand("scenario stop"));
    }

    [Fact]
    public void FlumeChecksPassAndTheStateFileIsWritten()
    {
        Start.World(dedicated: true);
        string sync = Start.ServerCommand("flume configsync");
        Assert.Contains("flume configsync: PASS", sync);
        Assert.DoesNotContain("FAIL", sync);
        string late = Start.ServerCommand("flume latejoin");
        Assert.Contains("flume latejoin: PASS", late);
        Assert.DoesNotContain("FAIL", late);
        var state = Regex.Match(Start.ServerCommand("flume state"), @"flume state: 0 dams \(0 judged\), 0 kept pools, 0 cofferdams written to (\S+\.json)");
        Assert.True(state.Success);
        Assert.Contains("dalvavo-state/1", File.ReadAllText(state.Groups[1].Value));
        Assert.Contains("flume configsync | flume net | flume latejoin", Start.ServerCommand("flume spill"));
    }

    [Fact]
    public void LookBenchTimesTheServersLook()
    {
        Start.World(dedicated: true);
        Assert.Contains("lookbench x z [n] [cold] [verify]", Start.ServerCommand("lookbench 4510"));
        Assert.Contains("lookbench: 'x' isn't a count, cold or verify", Start.ServerCommand("lookbench 4510 -3580 x"));
        string said = "";
        // The look waits for the levels and the sea's tide, worked out once in the background; the
        // count alternates so each saved command differs from the last.
        for (int i = 0; i < 30 && !said.Contains("lookbench at"); i++)
        {
            said = Start.ServerCommand("lookbench 4510 -3580 " + (2 + i % 2));
            System.Threading.Thread.Sleep(500);
        }
        Assert.Matches(@"lookbench at \(4510, -3580\), [23] looks: the first [\d.]+ ms, then [\d.]+ ms mean", said);
        Assert.Contains("the levels and the sea ready (Prepared)", said);
    }

    [Fact]
    public void BasinBenchTimesThePassesAndTheFlood()
    {
        Start.World(dedicated: true);
        Assert.Contains("basinbench [x z [r]]: times GetHeight", Start.ServerCommand("basinbench 1"));
        var said = Start.ServerCommand("basinbench 4510 -3580 200");
        Assert.Matches(@"basinbench: GetHeight [\d.]+ µs a call \(100000 calls\); 16 m pre-pass over the world \d+x\d+ cells \d+ ms; round \(4510, -3580\) 200 m each way: 4 m pass 100x100 cells \d+ ms, plain flood \d+ ms \(\d+ cells under water", said);
    }

    [Fact]
    public void ScreensDumpListsEveryPiecePrefabInItsFile()
    {
        Player();
        var said = Regex.Match(Start.Type("dalvavo screens"), @"screens: (\d+) piece prefabs, .* the dump in \d+ ms: (\S+Dalvavo-screens\.txt)");
        Assert.True(said.Success);
        string file = File.ReadAllText(said.Groups[2].Value);
        Assert.Contains("stone_wall_4x2", file);
        Assert.Contains("screens:", Start.ServerCommand("screens"));
    }

    [Fact]
    public void PerfSaysWhatEachPartCostsAFrame()
    {
        Player();
        Start.Frames(20);
        string said = Start.Type("dalvavo perf");
        Assert.Contains("perf: what Dalvavo costs in this game, over the last minute", said);
        Assert.Matches(@"Dalvavo's own update \(DalvavoPlugin.Update, all of it\): [\d.]+ ms a frame", said);
        Assert.Contains("[Diagnostics] PerfCounters is off", said);
        Assert.Matches(@"the field ready, \d+ river points", said);
    }

    // By a river's mouth the check's pool reaches past its first box, and is worked out over a bigger one.
    [Fact]
    public void KitDamsCheckByAMouthWorksThePoolOutOverABiggerBox()
    {
        Player(5340f, -4240f);
        string said = Start.Type("dalvavo kit dam 2 anyway") + Awaiting("layout read back", 0f, 600f);
        Assert.Contains("checked first:", said);
        Assert.DoesNotContain("the check failed", said);
    }
}
