/*
 * Tests that the plugin's commands leave their files under BepInEx's config folder: the stream
 * file, the location screening, gzipped scene dumps and a scenario's run folder. Each test starts
 * a world, sends a command through Start, waits with Until for a file written behind the frames,
 * and reads it back. InConfig builds each path except the scenario's, whose folder is taken from
 * what the command printed.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Dalvavo;
using UnityEngine;
using Xunit;
using static Start;

public class FilesTests
{
    static string InConfig(string name) => Path.Combine(Paths.ConfigPath, name);

    /// <summary>
    /// Picks the file in the folder with the latest write time; Last throws if nothing matches the
    /// pattern.
    /// </summary>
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
        Until(() => File.ReadAllText(InConfig("Dalvavo-stream.txt")).Contains("report written: "), 20f, 0.05f);
        // The assert repeats the wait's condition, so the test fails here if the file never holds
        // the line.
        Assert.Contains("report written: ", File.ReadAllText(InConfig("Dalvavo-stream.txt")));
    }

    [Fact]
    public void TheLocationCheckWritesItsScreeningOfTheWorld()
    {
        Start.World(dedicated: true);
        // Reads the plugin's private locationCheck entry from the instance in Start's static
        // plugin field, so the test can turn the check on.
        var check = (BepInEx.Configuration.ConfigEntry<bool>)typeof(DalvavoPlugin)
            .GetField("locationCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance)
            .GetValue(typeof(Start).GetField("plugin", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        check.Value = true;
        // The finally turns the entry off again, so it doesn't stay on after this test.
        try
        {
            Start.World(dedicated: true);
            string path = InConfig("Dalvavo-locations-Dalvavo.json");
            // Deleted first, so the wait below passes only on a file written in this run.
            File.Delete(path);
            Start.ServerCommand("perf");
            Until(() => File.Exists(path), 20f, 0.05f);
            Assert.Contains("\"zones\":{\"biome\":", File.ReadAllText(path));
        }
        finally { check.Value = false; }
    }

    [Fact]
    public void ASceneDumpIsWrittenForThePlace()
    {
        Start.World(dedicated: true);
        // Dumps stamped from a second before now count as this ask's; older ones in the folder
        // don't.
        DateTime asked = DateTime.UtcNow.AddSeconds(-1);
        string folder = InConfig("Dalvavo-scenes");
        // Asked again while an earlier dump is still being written.
        string said = "";
        // said gathers every reply, and the assert below shows them all if no dump turns up.
        Until(() => (said += Start.ServerCommand("scenedump 1340 -235")).Contains("scenedump: reading"), 60f, 0.05f);
        // It reads the place a slice a frame and writes the file on a worker.
        Until(() => Directory.Exists(folder) && Directory.GetFiles(folder, "Dalvavo-1340_-235-*.json.gz").Any(f => File.GetLastWriteTimeUtc(f) >= asked), 60f, 0.05f);
        Assert.True(Directory.Exists(folder) && Directory.GetFiles(folder, "Dalvavo-1340_-235-*.json.gz").Any(f => File.GetLastWriteTimeUtc(f) >= asked), said);
        // With several dumps of the place in the folder, the newest is read.
        string path = Newest(folder, "Dalvavo-1340_-235-*.json.gz");
        using var text = new StreamReader(new System.IO.Compression.GZipStream(File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress));
        Assert.Contains("dalvavo-scene/2", text.ReadToEnd());
    }

    [Fact]
    public void AScenarioRunKeepsItsFolder()
    {
        Start.World(dedicated: true);
        string said = Start.ServerCommand("scenario series");
        // The run folder is the reply's last word, ending in run-series- with eight and six
        // digits.
        var into = System.Text.RegularExpressions.Regex.Match(said, @"scenario series: .* into (\S+run-series-\d{8}-\d{6})");
        Assert.True(into.Success, said);
        Assert.StartsWith("# series (", File.ReadAllText(Path.Combine(into.Groups[1].Value, "scenario.txt")));
        // Stops the scenario so it doesn't keep running after the test.
        Start.ServerCommand("scenario stop");
    }
}
