using System;
using System.IO;
using System.Linq;
using Dalvavo;
using Dalvavo.Api;
using UnityEngine;
using Xunit;
using static Start;

public class ConsoleTests
{
    // River 5 of the test seed runs here, about 30 m wide and 1.2 km above its mouth.
    const float RiverX = 4510f, RiverZ = -3580f;

    /// <summary>
    /// A world with the player on the river, once its currents and the water's tile round the player are
    /// worked out (on background threads, a couple of seconds).
    /// </summary>
    static void OnTheRiver()
    {
        Start.World(x: RiverX, z: RiverZ);
        WaitFor(() => DalvavoApi.Sample(Player.m_localPlayer.transform.position) is { InWater: true, Speed: > 0f }, "the water here", 60f);
    }

    [Fact]
    public void UnknownWordsAndTheRightsAreCheckedBeforeAnythingRuns()
    {
        Start.World();
        bool was = Rights(false);
        try
        {
            Assert.Contains("dalvavo nosuch: devcommands first (or, on a server, be one of its admins)", Start.Type("dalvavo nosuch"));
            Assert.Contains("dalvavo races: devcommands first", Start.Type("dalvavo races"));
            Rights(true);
            string said = Start.Type("dalvavo nosuch");
            Assert.Contains("dalvavo: no 'nosuch' (dalvavo here | report | selftest", said);
            // Without a player every word but atlas answers with the usage.
            Start.World(dedicated: true);
            Assert.Contains("dalvavo here | report | selftest", Start.Type("dalvavo here"));
        }
        finally { Rights(was); }
    }

    [Fact]
    public void HereNamesTheRiverItsCurrentDepthAndTide()
    {
        OnTheRiver();
        string said = Start.Type("dalvavo here");
        Assert.True(System.Text.RegularExpressions.Regex.IsMatch(said, @"here \(45\d\d, -35\d\d\): \d\.\d\d m/s toward [NESW]+ .*; River, from RiverChannel .*; \d\.\d m deep"), said);
        Assert.Contains("river 5's water", said);
        Assert.Contains("river type: a small river", said);
        Assert.Contains("\n  tide: ", said);
        Assert.DoesNotContain("NaN", said);
    }

    [Fact]
    public void ReportWritesTheFileAndShowsTheSeedOnlyWithRights()
    {
        OnTheRiver();
        bool was = Rights(false);
        try
        {
            string said = Start.Type("dalvavo report");
            string path = said.Split('\n').First(l => l.StartsWith("report written: ")).Substring("report written: ".Length).Trim();
            Assert.Matches(@"Dalvavo-report-\d{8}-\d{6}\.txt$", path);
            string text = File.ReadAllText(path);
            Assert.Contains("[world]", text);
            Assert.Contains("seed not shown (fingerprint #" + Atlas.Fingerprint("DalvavoTest"), text);
            Assert.DoesNotContain("DalvavoTest", text);
            Assert.Contains("[the water here]\nSample: InWater True", text);
            Assert.DoesNotContain("couldn't be read", text);
            File.Delete(path);
            Rights(true);
            said = Start.Type("dalvavo report");
            path = said.Split('\n').First(l => l.StartsWith("report written: ")).Substring("report written: ".Length).Trim();
            Assert.Contains("seed DalvavoTest (", File.ReadAllText(path));
            File.Delete(path);
        }
        finally { Rights(was); }
    }

    [Fact]
    public void WaterLevelWeighsTheTideAndTheRiverAgainstTheGamesLevel()
    {
        OnTheRiver();
        string said = Start.Type("dalvavo waterlevel");
        var m = System.Text.RegularExpressions.Regex.Match(said,
            @"the game's fixed level 30\.00; Dalvavo wants (\d+\.\d\d) here \(tide ([-+]\d\.\d\d) m, river ([-+]\d\.\d\d) m\)");
        Assert.True(m.Success, said);
        // The wanted level is the sea's plus the tide plus the river's rise.
        float wanted = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        float sum = 30f + float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
                        + float.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(wanted, sum - 0.011f, sum + 0.011f);
        Assert.Contains("  the river: its rise here", said);
        Assert.Contains("\n  all agree", said);
    }

    [Fact]
    public void FloodTellsTheStepAndTheRiverHere()
    {
        OnTheRiver();
        string said = Start.Type("dalvavo flood");
        Assert.Matches(@"flood at \(45\d\d, -35\d\d\): the levels step once a weather spell, five minutes into it; this step began \d+ s ago, the next in \d+ s", said);
        Assert.Contains("  river 5 (30 m wide), as the levels run it: now x1.", said);
        Assert.Contains("  held by: this zone's banks", said);
        Assert.Contains("flood at (", Start.Type("dalvavo floods"));
    }

    [Fact]
    public void WeatherTellsTheSpellTheLowlandsAndTheNextRains()
    {
        Start.World();
        string said = Start.Type("dalvavo weather");
        Assert.Matches(@"(?m)^weather: spell \d+ of \d+ s; the next in \d+\.\d min", said);
        Assert.Contains("\n  the lowlands now: Meadows ", said);
        Assert.Contains("\n  here (Meadows): the sky shows ", said);
        Assert.Contains("AGREE", said);
        Assert.Contains("\n  the next rains in the lowlands: spell ", said);
    }

    [Fact]
    public void DriftFollowsTheRiverDownForTheMinutesAsked()
    {
        OnTheRiver();
        // The field's tiles down the river come in on the next renewals.
        Until(() => false, 3f, 0.1f, 0.6f);
        // One minute when none is given.
        string said = Start.Type("dalvavo drift");
        var m = System.Text.RegularExpressions.Regex.Match(said,
            @"as the water runs now: 1 min \((\d+), (-\d+)\); ends at \((\d+), (-\d+)\) after 60 s: (\d+) m travelled, (\d+) m from here$");
        Assert.True(m.Success, said);
        // River 5 runs to the south-east here, and the item goes with it.
        int x = int.Parse(m.Groups[3].Value), z = int.Parse(m.Groups[4].Value);
        Assert.True(x > RiverX + 3f && z < RiverZ - 3f, said);
        Assert.True(int.Parse(m.Groups[5].Value) >= int.Parse(m.Groups[6].Value) && int.Parse(m.Groups[6].Value) > 3, said);
        Assert.Contains("ends at (", Start.Type("dalvavo drift 0.5"));
        Assert.Contains("after 30 s", Start.Type("dalvavo drift 0.5"));
    }

    [Fact]
    public void DriftTurnsAwayMinutesThatAreNoneAndLandThatCarriesNothing()
    {
        Start.World();
        foreach (string bad in new[] { "x", "0", "-1", "NaN" })
            Assert.Contains("dalvavo drift [minutes]: where a thing dropped here floats to", Start.Type("dalvavo drift " + bad));
        Assert.Contains("drift: no current here to carry anything", Start.Type("dalvavo drift"));
    }

    [Fact]
    public void TestRainStartsAndStopsWithRightsOnly()
    {
        Start.World();
        bool was = Rights(false);
        try
        {
            Assert.Contains("dalvavo rain: devcommands first", Start.Type("dalvavo rain storm"));
            Assert.False(DalvavoApi.TestRain.On);
            Rights(true);
            Assert.Contains("dalvavo rain [light | rain | thunder] | off", Start.Type("dalvavo rain hail"));
            string said = Start.Type("dalvavo rain storm");
            Assert.Contains("thunder", said);
            Assert.True(DalvavoApi.TestRain.On, said);
            Assert.True(DalvavoApi.TestRain.Pulse > 0f, said);
            Start.Type("dalvavo rain off");
            Assert.False(DalvavoApi.TestRain.On);
        }
        finally
        {
            Start.Type("dalvavo rain off");
            Rights(was);
        }
    }

    [Fact]
    public void CofferdamTellsHowTheServersLookStandsAndWhatItSawNearby()
    {
        Start.World(x: RiverX, z: RiverZ);
        // The server looks every two seconds.
        WaitFor(() => Start.Type("dalvavo cofferdam").Contains("cofferdams: the server (this game) last looked"), "the server's look", 60f, ahead: 0.5f);
        string said = Start.Type("dalvavo cofferdam");
        Assert.Matches(@"(?m)^cofferdams: the server \(this game\) last looked \d+ s ago, in \d+\.\d ms", said);
        Assert.Contains("\n  none within 300 m", said);
        Assert.Contains("\n  no pieces standing in the water near you", said);
        Assert.Contains("cofferdams: the server (this game) last looked", Start.Type("dalvavo cofferdams"));
    }

    // The dam report and the dam marks share one dam: building it and the server judging it take
    // ten seconds or more of real time.
    [Fact]
    public void ADamIsReportedWithItsCrestAndMarkedWhereItSpills()
    {
        OnTheRiver();
        bool was = Rights(true);
        try { Assert.Matches(@"(?m)^kit dam: a \d+ m wall across river 5 at \(45\d\d, -35\d\d\), its crest 32\.\d\d", Start.Type("dalvavo kit dam 2 anyway")); }
        finally { Rights(was); }
        // It holds the river back there: the server works out its pool, its flood up the river in a box that
        // grows to 4 km round it, which takes minutes of real time on a slow machine, waited on as long as the
        // kit's own watch (the player kept by it meanwhile, as the frames run the game's clock faster).
        With(CurrentPush.Players, 0f, () => WaitFor(() => Dams.Records.Count == 1 && Dams.Records[0].State == Dams.Verdict.Judged, "the dam's pool", 600f, ahead: 0.5f));

        string said = Start.Type("dalvavo dam");
        Assert.Contains("dams: the server (this game) knows 1 dam;", said);
        Assert.Matches(@"\n  1: across river 5 at \(45\d\d, -35\d\d\), \d+ m off; crest 32\.\d\d, the river's ordinary level 30\.\d\d", said);
        // Closed when the server found it, on the game's clock.
        Assert.Matches(@"; closed \d+\.\d real min ago;", said);
        Assert.Contains("it holds back a pool of ", said);
        // The gate with no value is the same report (the server's latest looks may add a line).
        Assert.Contains("dams: the server (this game) knows 1 dam;", Start.Type("dalvavo gate"));

        Assert.Contains("dalvavo dam [show | off]: the dams near you", Start.Type("dalvavo dam on"));
        said = Start.Type("dalvavo dam show");
        Assert.Matches(@"\n  dam 1 spills at 32\.\d\d over its wall at \(\d+, -\d+\): \d+ m [NESW]+ of you", said);
        Assert.Single(Marks());
        // A run at the wall's top whose middle lies on its cells' edge spills over the wall.
        Assert.Equal(Dams.Over.Wall, Dams.Spots(Dams.TestDam(new[] { 36.36f }, new[] { (5f, 7f) }, Dams.Open()))[0].Kind);
        Assert.Contains("dam marks: taken away", Start.Type("dalvavo dam off"));
        Assert.Empty(Marks());
    }

    static GameObject[] Marks() => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(o => o.name == "Dalvavo dam 1 spill mark").ToArray();

    [Fact]
    public void GateSetsTheDoorLookedAtAndTurnsAwayWhatItCantTake()
    {
        Start.World();
        Player player = Player.m_localPlayer;
        GameObject door = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_door"), player.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity);
        door.SetActive(true);
        ZDO zdo = door.GetComponent<ZNetView>().GetZDO();
        bool was = Rights(false);
        try
        {
            Assert.Contains("dalvavo gate <0..1 | off>: devcommands first", Start.Type("dalvavo gate 0.5"));
            Rights(true);
            Assert.Contains("dalvavo gate: look at a door first", Start.Type("dalvavo gate 0.5"));
            player.SetLookDir(new Vector3(2f, -1f, 0f));
            foreach (string bad in new[] { "-0.1", "1.5", "NaN", "half" })
                Assert.Contains("dalvavo gate <0..1 | off>: the door you look at", Start.Type("dalvavo gate " + bad));
            Assert.Equal(-1f, zdo.GetFloat(Cofferdams.GateSetting, -1f));
            Assert.Contains("gate: this door set 50% open for Dalvavo", Start.Type("dalvavo gate 0.5"));
            Assert.Equal(0.5f, zdo.GetFloat(Cofferdams.GateSetting, -1f));
            Assert.Contains("gate: this door goes by its own state again", Start.Type("dalvavo gate off"));
            Assert.Equal(-1f, zdo.GetFloat(Cofferdams.GateSetting, 0f));
            // A ward that doesn't know the player keeps the door as it is.
            var ward = new GameObject("ward");
            ward.transform.position = door.transform.position;
            ward.AddComponent<PrivateArea>();
            try
            {
                Assert.Contains("dalvavo gate: a ward keeps you from this door", Start.Type("dalvavo gate 1"));
                Assert.Equal(-1f, zdo.GetFloat(Cofferdams.GateSetting, 0f));
            }
            finally { UnityEngine.Object.Destroy(ward); }
        }
        finally { Rights(was); }
    }
}
