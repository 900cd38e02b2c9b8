using System;
using System.IO;
using System.Linq;
using Dalvavo;
using UnityEngine;
using Xunit;

public class BuiltWaterTests
{
    // On river 5 of the seed DalvavoTest, above where a stream comes in: a dam here holds.
    const float RiverX = 3768f, RiverZ = -2992f;
    // On its bank 30 m off, the river ahead (+z): the player isn't carried off by its current.
    const float BankX = 3749f, BankZ = -3015f;

    [Fact]
    public void ANewWorldTakesTheConfiguredSeedAndABlankOneKeepsItRandom()
    {
        Start.World();
        var entry = (BepInEx.Configuration.ConfigEntry<string>)typeof(DalvavoPlugin)
            .GetField("newWorldSeed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        try
        {
            entry.Value = " pLDaB3MAS5 ";
            Assert.Equal("pLDaB3MAS5", new World("fresh", "").m_seedName);
            entry.Value = "  ";
            string a = new World("fresh", "").m_seedName, b = new World("fresh", "").m_seedName;
            Assert.Equal(10, a.Length);
            Assert.NotEqual(a, b);
        }
        finally { entry.Value = ""; }
    }

    [Fact]
    public void PerfCountersTimeTheLookupsOnlyWhenOn()
    {
        Start.World(x: RiverX, z: RiverZ);
        Start.Type("dalvavo here");
        Assert.Contains("nothing timed: [Diagnostics] PerfCounters is off", Start.Type("dalvavo perf"));
        try
        {
            Diagnostics.PerfCounters.Value = true;
            Start.Type("dalvavo here");
            string perf = Start.Type("dalvavo perf");
            Assert.DoesNotContain("nothing timed", perf);
            var calls = System.Text.RegularExpressions.Regex.Match(perf, @"Sample\(\): (\d+) calls");
            Assert.True(calls.Success && int.Parse(calls.Groups[1].Value) > 0, perf);
        }
        finally { Diagnostics.PerfCounters.Value = false; }
    }

    [Fact]
    public void AKitDamAcrossTheRiverIsFoundAndHoldsBackAPoolKeptInTheWorldsFile()
    {
        Start.World(x: BankX, z: BankZ);
        string file = Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-water", "Dalvavo.dams.txt");
        try
        {
            Ready();
            Cheats(true);
            Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 30f), "no river lines");
            string kit = Start.Type("dalvavo kit dam"); Assert.Contains("kit dam: a ", kit);
            Assert.True(Until(() => Dams.Live.Length > 0, 400f), "no dam found");
            string said = Start.Type("dalvavo dam");
            Assert.Contains("knows 1 dam", said);
            Assert.Contains("holds back a pool of", said);
            ZNet.instance.Save(true);
            Start.Frames(1);
            Assert.Contains("dam 1 ", File.ReadAllText(file));
        }
        finally { Cheats(false); if (File.Exists(file)) File.Delete(file); }
    }

    [Fact]
    public void LeavingAWorldDropsItsTestRainAndTideHold()
    {
        Start.World();
        try
        {
            Cheats(true);
            Assert.Contains("rain: a test rain", Start.Type("dalvavo rain"));
            Start.Type("dalvavo tide high");
            Assert.True(TestRain.From >= 0 && !float.IsNaN(Commands.TideHold));
            Start.World();
            Assert.Equal(-1L, TestRain.From);
            Assert.True(float.IsNaN(Commands.TideHold));
            Assert.Contains("the tide follows the moon", Start.Type("dalvavo tide"));
        }
        finally { Cheats(false); }
    }

    [Fact]
    public void AJoiningPlayerCanAskTheServerForTestRainOnlyAsItsAdmin()
    {
        Start.World();
        ZNetPeer ann = GameStart.Join("Ann", 100f, 100f);
        // What the player's end invokes runs the server's handler for it.
        var player = (ZRpc)typeof(ZRpc).GetField("m_remote", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ann.m_rpc);
        string said = Start.Printed(() => player.Invoke("Dalvavo_TestRain", "rain"));
        Assert.Contains("[Ann] Dalvavo: rain: only the server's admins may", said);
        Assert.Equal(-1L, TestRain.From);
        ZNet.instance.AddAdmin("ann.local");
        said = Start.Printed(() => player.Invoke("Dalvavo_TestRain", "rain"));
        Assert.Contains("[Ann] Dalvavo: rain: a test rain for everyone here (this game and the 1 connected to it)", said);
        Assert.True(TestRain.From >= 0);
        said = Start.Printed(() => player.Invoke("Dalvavo_TestRain", "off"));
        Assert.Contains("[Ann] Dalvavo: rain: the test rain is over", said);
        Assert.Equal(-1L, TestRain.From);
    }

    [Fact]
    public void TheServerCarriesLogsDownTheRiverWhereNobodyIsNear()
    {
        Start.World(); // the player at (0, 0), far from the river
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 30f), "no river lines");
        Assert.Contains("drivespawn: 3 FirTree_log made in river 5", Start.ServerCommand($"drivespawn {RiverX} {RiverZ} 3"));
        var at = new Vector3(RiverX, 30f, RiverZ);
        Until(() => false, 20f);
        var carried = System.Text.RegularExpressions.Regex.Match(LogDrive.Describe(at), @"following 3 floating things .*, (\d+) m carried by the drive");
        Assert.True(carried.Success && int.Parse(carried.Groups[1].Value) > 0, LogDrive.Describe(at));
    }

    [Fact]
    public void ARingOfWallsInTheRiverIsDrained()
    {
        Start.World(x: BankX, z: BankZ);
        Ready();
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 30f), "no river lines");
        Ring(RiverX, RiverZ, 4, 26.5f, 6);
        bool drained = Until(() => Start.Type("dalvavo cofferdam").Contains("drain"), 120f);
        Assert.True(drained, Start.Type("dalvavo cofferdam"));
    }

    // A square ring of 1 m wall pieces round (x, z), `half` m out each way, `courses` high from `bottom`.
    static void Ring(float x, float z, int half, float bottom, int courses)
    {
        int hash = "stone_wall_1x1".GetStableHashCode();
        for (int c = 0; c < courses; c++)
            for (int i = -2 * half; i <= 2 * half; i++)
                for (int j = -2 * half; j <= 2 * half; j++)
                {
                    if (Math.Abs(i) != 2 * half && Math.Abs(j) != 2 * half) continue;
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x + 0.5f * i, bottom + c, z + 0.5f * j), hash);
                    zdo.Type = ZDO.ObjectType.Solid;
                    zdo.Persistent = true;
                    zdo.SetPrefab(hash);
                    zdo.SetRotation(Quaternion.identity);
                }
    }

    static void Cheats(bool on)
    {
        if (Start.Terminal.IsCheatsEnabled() != on) Start.Type("devcommands");
    }

    // The server's steps wait ten seconds of realtime after a world shows.
    static void Ready()
    {
        for (int i = 0; i < 6; i++) { Time.realtimeSinceStartup += 2.5f; Start.Frames(1); }
    }

    // Frames with realtime moving on a second each, until `done` or `seconds` of it have passed. The
    // field and the dams' pools are worked out on threads in real time, so each frame waits a little too.
    static bool Until(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += 1f)
        {
            if (done()) return true;
            Time.realtimeSinceStartup += 1f;
            Start.Frames(1, 1f);
            System.Threading.Thread.Sleep(10);
        }
        return done();
    }
}
