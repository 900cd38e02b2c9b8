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

    /// <summary>Runs frames in real time (the plugin's workers run beside them) until the check holds.</summary>
    static void Until(Func<bool> done, float seconds = 20f)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { Start.Frames(1, 0.05f); System.Threading.Thread.Sleep(20); }
    }

    static string Newest(string folder, string pattern) =>
        new DirectoryInfo(folder).GetFiles(pattern).OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

    [Fact]
    public void WhatThePluginSaysGoesToItsStreamFile()
    {
        Start.World();
        Rights();
        Start.Type("dalvavo seamtest");
        string said = Start.Type("dalvavo report");
        Assert.Contains("report written", said);
        // The stream file is written behind the game's frames.
        Until(() => File.ReadAllText(InConfig("Dalvavo-stream.txt")).Contains("report written: "));
        Assert.Contains("report written: ", File.ReadAllText(InConfig("Dalvavo-stream.txt")));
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
    public void TheLocationCheckWritesItsScreeningOfTheWorld()
    {
        Start.World(dedicated: true);
        var check = (BepInEx.Configuration.ConfigEntry<bool>)typeof(DalvavoPlugin)
            .GetField("locationCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance)
            .GetValue(typeof(Start).GetField("plugin", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        check.Value = true;
        try
        {
            Start.World(dedicated: true);
            string path = InConfig("Dalvavo-locations-Dalvavo.json");
            File.Delete(path);
            Start.ServerCommand("perf");
            Until(() => File.Exists(path));
            Assert.Contains("\"zones\":{\"biome\":", File.ReadAllText(path));
        }
        finally { check.Value = false; }
    }

    [Fact]
    public void ThePieceScreensAreListed()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("screens");
        Assert.Contains("screens: 8 piece prefabs", said);
        Assert.NotEmpty(File.ReadAllLines(InConfig("Dalvavo-screens.txt")));
    }

    [Fact]
    public void ASceneDumpIsWrittenForThePlace()
    {
        Start.World(dedicated: true);
        DateTime asked = DateTime.UtcNow.AddSeconds(-1);
        string folder = InConfig("Dalvavo-scenes");
        // Asked again while an earlier dump is still being written.
        string said = "";
        Until(() => (said += Start.ServerCommand("scenedump 1340 -235")).Contains("scenedump: reading"), 60f);
        // It reads the place a slice a frame and writes the file on a worker.
        Until(() => Directory.Exists(folder) && Directory.GetFiles(folder, "Dalvavo-1340_-235-*.json.gz").Any(f => File.GetLastWriteTimeUtc(f) >= asked), 60f);
        Assert.True(Directory.Exists(folder) && Directory.GetFiles(folder, "Dalvavo-1340_-235-*.json.gz").Any(f => File.GetLastWriteTimeUtc(f) >= asked), said);
        string path = Newest(folder, "Dalvavo-1340_-235-*.json.gz");
        using var text = new StreamReader(new System.IO.Compression.GZipStream(File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress));
        Assert.Contains("dalvavo-scene/2", text.ReadToEnd());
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
