using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dalvavo;
using Dalvavo.Api;
using UnityEngine;
using Xunit;

public class ConsoleTests
{
    // River 5 of the test seed runs here, about 30 m wide and 1.2 km above its mouth.
    const float RiverX = 4510f, RiverZ = -3580f;

    /// <summary>A world with the player on the river, once its currents are worked out (a background thread).</summary>
    static void OnTheRiver()
    {
        Start.World(x: RiverX, z: RiverZ);
        WaitFor(() => DalvavoApi.Ready, "the currents");
    }

    static void WaitFor(Func<bool> done, string what, float seconds = 20f)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what + " not ready in " + seconds + " s");
            Start.Frames(1, 0.1f);
            System.Threading.Thread.Sleep(5);
        }
    }

    /// <summary>Turns devcommands on or off (the console's own toggle) and gives what it was.</summary>
    static bool Rights(bool on)
    {
        bool was = Start.Terminal.IsCheatsEnabled();
        if (was != on) Start.Type("devcommands");
        return was;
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
            Assert.StartsWith("dalvavo here | report | selftest", Start.Type("dalvavo here"));
        }
        finally { Rights(was); }
    }

    [Fact]
    public void AtlasStartsWithAKeyFileAndStopsTakingItAway()
    {
        Start.World();
        int port = FreePort();
        int before = Atlas.Port.Value;
        Atlas.Port.Value = port;
        try
        {
            string said = Start.Type("dalvavo atlas");
            Assert.Contains($"atlas: running on http://localhost:{port}/", said);
            string keyFile = Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-atlas-key.txt");
            Assert.Matches("^[0-9a-f]{32}$", File.ReadAllText(keyFile).Trim());
            Assert.Contains("atlas: already running", Start.Type("dalvavo atlas"));
            // An ask without the key is turned away.
            using (var http = new System.Net.Http.HttpClient())
                Assert.Equal(HttpStatusCode.Forbidden, http.GetAsync($"http://localhost:{port}/map?seed=x").Result.StatusCode);
            Assert.Contains("atlas stopped (`dalvavo atlas stop`)", Start.Type("dalvavo atlas stop"));
            Assert.False(File.Exists(keyFile));
            Assert.Contains("atlas: not running", Start.Type("dalvavo atlas stop"));
        }
        finally
        {
            Atlas.Stop("test");
            Atlas.Port.Value = before;
        }
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void HereNamesTheRiverItsCurrentDepthAndTide()
    {
        OnTheRiver();
        string said = Start.Type("dalvavo here");
        Assert.Matches(@"here \(45\d\d, -35\d\d\): \d\.\d\d m/s toward [NESW]+ .*; River, from RiverChannel .*; \d\.\d m deep", said);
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
        Assert.Equal(said, Start.Type("dalvavo floods").Replace("floods", "flood"));
    }

    [Fact]
    public void WeatherTellsTheSpellTheLowlandsAndTheNextRains()
    {
        OnTheRiver();
        string said = Start.Type("dalvavo weather");
        Assert.Matches(@"^weather: spell \d+ of \d+ s; the next in \d+\.\d min", said);
        Assert.Contains("\n  the lowlands now: Meadows ", said);
        Assert.Contains("\n  here (Meadows): the sky shows", said);
        Assert.Contains("AGREE", said);
        Assert.Contains("\n  the next rains in the lowlands: spell ", said);
    }

    [Fact]
    public void DriftFollowsTheRiverDownForTheMinutesAsked()
    {
        OnTheRiver();
        string said = Start.Type("dalvavo drift 2.5");
        var m = System.Text.RegularExpressions.Regex.Match(said,
            @"1 min \((\d+), (-\d+)\); 2 min \((\d+), (-\d+)\); ends at \((\d+), (-\d+)\) after 150 s: (\d+) m travelled, (\d+) m from here");
        Assert.True(m.Success, said);
        // River 5 runs to the south-east here, and the path goes on down it.
        int x1 = int.Parse(m.Groups[1].Value), z1 = int.Parse(m.Groups[2].Value), x2 = int.Parse(m.Groups[5].Value), z2 = int.Parse(m.Groups[6].Value);
        Assert.True(x1 > RiverX && z1 < RiverZ && x2 > x1 && z2 < z1, said);
        Assert.True(int.Parse(m.Groups[7].Value) >= int.Parse(m.Groups[8].Value) && int.Parse(m.Groups[8].Value) > 0, said);
        // Longer walks are held to ten minutes.
        Assert.Matches(@"after 600 s|stopped early", Start.Type("dalvavo drift 25"));
    }

    [Fact]
    public void DriftTurnsAwayMinutesThatAreNoneAndLandThatCarriesNothing()
    {
        OnTheRiver();
        foreach (string bad in new[] { "x", "0", "-1", "NaN" })
            Assert.Contains("dalvavo drift [minutes]: where a thing dropped here floats to", Start.Type("dalvavo drift " + bad));
        Player.m_localPlayer.transform.position = new Vector3(0f, 40f, 0f);
        Assert.Contains("drift: no current here to carry anything", Start.Type("dalvavo drift"));
    }

    [Fact]
    public void TestRainStartsAndStopsWithRightsOnly()
    {
        OnTheRiver();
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
}
