using System;
using System.IO;
using System.Linq;
using BepInEx;
using Dalvavo;
using UnityEngine;
using Xunit;

public class FilesTests
{
    static string InConfig(string name) => Path.Combine(Paths.ConfigPath, name);

    /// <summary>Turns devcommands on (the console's own toggle).</summary>
    static void Rights()
    {
        if (!Start.Terminal.IsCheatsEnabled()) Start.Type("devcommands");
    }

    static string Newest(string folder, string pattern) =>
        new DirectoryInfo(folder).GetFiles(pattern, SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

    [Fact]
    public void WhatThePluginSaysGoesToItsStreamFile()
    {
        Start.World();
        Rights();
        Start.Type("dalvavo seamtest");
        string said = Start.Type("dalvavo report");
        Assert.Contains("report written", said);
        string stream = File.ReadAllText(InConfig("Dalvavo-stream.txt"));
        Assert.Contains("report written: ", stream);
    }

    [Fact]
    public void TheBugReportIsWrittenWithTheGameStateInIt()
    {
        Start.World();
        string said = Start.Type("dalvavo report");
        string path = said.Split("report written: ")[1].Split('\n')[0].Trim();
        Assert.Matches(@"Dalvavo-report-\d{8}-\d{6}\.txt$", path);
        string text = File.ReadAllText(path);
        Assert.Contains("Dalvavo 0.1.6", text);
    }

    [Fact]
    public void TheFlowMapIsWrittenAsJson()
    {
        Start.World(dedicated: true);
        string path = InConfig("Dalvavo-flowmap.json");
        File.Delete(path);
        Start.ServerCommand("flowmap");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!File.Exists(path) && clock.Elapsed.TotalSeconds < 60) { Start.Frames(1); System.Threading.Thread.Sleep(50); }
        Assert.Contains("dalvavo-flowmap-1", File.ReadAllText(path));
    }

    [Fact]
    public void TheLocationCheckWritesItsScreeningOfTheWorld()
    {
        var check = (BepInEx.Configuration.ConfigEntry<bool>)typeof(DalvavoPlugin)
            .GetField("locationCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance)
            .GetValue(typeof(Start).GetField("plugin", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        check.Value = true;
        try
        {
            Start.World(dedicated: true);
            string path = InConfig("Dalvavo-locations-DalvavoTest.json");
            File.Delete(path);
            Start.ServerCommand("perf");
            Assert.Contains("\"zones\":{\"biome\":", File.ReadAllText(path));
        }
        finally { check.Value = false; }
    }

    [Fact]
    public void ThePieceScreensAreListed()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("screens");
        Assert.Contains("screens: 7 piece prefabs", said);
        Assert.NotEmpty(File.ReadAllLines(InConfig("Dalvavo-screens.txt")));
    }

    [Fact]
    public void TheRocksAreListed()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("rocks");
        Assert.Contains("rocks", File.ReadAllText(InConfig("Dalvavo-rocks.txt")));
    }

    [Fact]
    public void ASceneDumpIsWrittenForThePlace()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("scenedump 1340 -235");
        string folder = InConfig("Dalvavo-scenes");
        string path = Newest(folder, "DalvavoTest-1340_-235-*");
        Assert.Contains("dalvavo-scene/2", path.EndsWith(".gz")
            ? new StreamReader(new System.IO.Compression.GZipStream(File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress)).ReadToEnd()
            : File.ReadAllText(path));
    }

    [Fact]
    public void AScenarioRunKeepsItsFolder()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("scenario series");
        Assert.Contains("scenario", said);
        string folder = Directory.GetDirectories(InConfig("Dalvavo-scenes")).OrderBy(Directory.GetLastWriteTimeUtc).Last();
        Assert.True(File.Exists(Path.Combine(folder, "scenario.txt")), said);
        Start.ServerCommand("scenario stop");
    }

    [Fact]
    public void TheStateFileHoldsTheServersRecords()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("flume state");
        Assert.Contains("flume state: 0 dams", said);
        Assert.Contains("dalvavo-state/1", File.ReadAllText(InConfig("Dalvavo-state.json")));
    }

    [Fact]
    public void TheDamsAreWrittenWhenTheWorldIsSaved()
    {
        Start.World(x: 1340f, z: -235f);
        Rights();
        string built = Start.Type("dalvavo kit dam");
        Start.Frames(10, 0.1f);
        ZNet.instance.Save(true);
        string text = File.ReadAllText(InConfig(Path.Combine("Dalvavo-water", "DalvavoTest.dams.txt")));
        Assert.Contains("DM", text);
    }

    [Fact]
    public void TheKeptPoolsAreWrittenWhenTheWorldIsSaved()
    {
        Start.World(x: 1340f, z: -235f);
        Rights();
        Start.Type("dalvavo kit pool");
        Start.Frames(10, 0.1f);
        ZNet.instance.Save(true);
        string text = File.ReadAllText(InConfig(Path.Combine("Dalvavo-water", "DalvavoTest.txt")));
        Assert.NotEmpty(text);
    }

    [Fact]
    public void TheAtlasKeepsItsKeyInAFileWhileItRuns()
    {
        Start.World(dedicated: true);
        string path = InConfig("Dalvavo-atlas-key.txt");
        try
        {
            Start.ServerCommand("atlas");
            Assert.Matches("^[0-9a-f]{32}$", File.ReadAllText(path).Trim());
        }
        finally { Start.ServerCommand("atlas stop"); }
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ARunCommandIsClearedAndTheRestOfTheConfigKept()
    {
        Start.World(dedicated: true);
        string before = File.ReadAllText(Start.ConfigFile);
        Start.ServerCommand("perf");
        string after = File.ReadAllText(Start.ConfigFile);
        Assert.Contains("WorldGenCommand = \n", after.Replace("\r", "") + "\n");
        Assert.Equal(before.Split('\n').Length, after.Split('\n').Length);
    }
}
