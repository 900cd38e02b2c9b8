/*
 * Dalvavo's server commands are given through the config file, and these tests check what the
 * plugin reports to its status log. Heard taps Status.Tap while a command runs. It then keeps
 * running frames, pushing the real-time clock on, until a caller's condition appears in the log or
 * a time limit passes. OnRiver picks a low point across the first generated river, so commands
 * that need water get a spot inside the channel. Tests that change config entries, the plugin's
 * command hook, or the reflected Rivers and Lakes fields put them back in finally blocks, because
 * these are static and carry over to the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dalvavo;
using UnityEngine;
using Xunit;

public class ServerCommandTests
{
    /// <summary>What the status log says while a server command runs and until `done` holds (or the time is up).</summary>
    static string Heard(string command, Func<string, bool> done, double seconds = 30)
    {
        // Status messages may arrive from other threads, so every append and read of this builder
        // happens under its lock.
        var heard = new StringBuilder();
        var was = Status.Tap;
        // The previous tap is still called, so any listener that was already attached keeps
        // receiving messages.
        Status.Tap = m => { lock (heard) heard.Append(m).Append('\n'); was?.Invoke(m); };
        try
        {
            Start.ServerCommand(command);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The loop stops when the condition holds or time runs out. It never throws: on
            // timeout it returns what it heard, and the asserts decide.
            while (!done(Said()) && clock.Elapsed.TotalSeconds < seconds)
            {
                // The real-time clock moves 1 s per frame, so anything waiting on real time goes
                // ahead while the test spends only about 10 ms of wall time.
                Time.realtimeSinceStartup += 1f;
                Start.Frames(1);
                System.Threading.Thread.Sleep(10);
            }
            return Said();
        }
        finally { Status.Tap = was; }
        string Said() { lock (heard) return heard.ToString(); }
    }

    /// <summary>
    /// The condition is always true, so the loop never runs and only the output of the command's
    /// own frames is returned.
    /// </summary>
    static string Heard(string command) => Heard(command, _ => true);

    /// <summary>A point on the first river, at `share` of its way down.</summary>
    static Vector2 OnRiver(float share)
    {
        var wg = WorldGenerator.instance;
        var r = wg.GetRivers()[0];
        // `side` is `down` turned by 90 degrees, so moving along it crosses the river at point c.
        Vector2 c = Vector2.Lerp(r.p0, r.p1, share), down = (r.p1 - r.p0).normalized, side = new Vector2(-down.y, down.x);
        Vector2 best = c;
        // Samples 121 points, from 60 m on one side to 60 m on the other in 1 m steps, and keeps
        // the lowest ground. Because the comparison is strict, c itself is returned when no sample
        // is lower.
        for (float s = -60; s <= 60; s += 1f)
            if (wg.GetHeight((c + side * s).x, (c + side * s).y) < wg.GetHeight(best.x, best.y)) best = c + side * s;
        return best;
    }

    [Fact]
    public void AServerCommandDalvavoDoesNotKnowIsSaidToBeNoneOfItsOwnUnlessAnAddOnTakesIt()
    {
        Start.World(dedicated: true);
        Assert.Contains("server command 'bogus': not one of Dalvavo's", Heard("bogus"));
        // "survey" must be the whole command.
        Assert.Contains("server command 'survey x': not one of Dalvavo's", Heard("survey x"));
        var was = DalvavoPlugin.ServerCommand;
        string taken = null;
        // The add-on hook takes every command by returning true, so Dalvavo must not call the
        // command unknown.
        DalvavoPlugin.ServerCommand = c => { taken = c; return true; };
        try { Assert.DoesNotContain("not one of Dalvavo's", Heard("addon go")); }
        finally { DalvavoPlugin.ServerCommand = was; }
        // The hook receives the whole command text, including its argument.
        Assert.Equal("addon go", taken);
    }

    [Fact]
    public void TheSurveyReportsTheRiversTheTidesAndTheSea()
    {
        Start.World(dedicated: true);
        // The sea line comes last, so the test waits for it, up to 60 s.
        string said = Heard("survey", s => s.Contains("currents survey: sea ("), 60);
        // The seed is Start.World's default "DalvavoTest", and that seed yields 12 rivers.
        Assert.Contains("currents survey: 12 rivers", said);
        // Its mouths lie far inside the world's edge: none on its ring, each down the sea map's water.
        Assert.Matches(@"heads: 0 mouths on open sea, [1-9]\d* down wide water", said);
        Assert.Contains("currents survey: tide levels (TideRange", said);
        Assert.Contains("solved with the sea in", said);
        Assert.Contains("currents survey: sea (OceanSpeed", said);
    }

    [Fact]
    public void AFlowmapCommandWritesTheFlowMapCentredOnTheTwoNumbersGiven()
    {
        // Without the sea wanted, the map skips the sea's slow solve.
        float ocean = CurrentField.OceanSpeed.Value, tides = CurrentField.Tides.Value, range = TideLevels.Range.Value;
        string path = Path.Combine(Path.GetDirectoryName(Start.ConfigFile), "Dalvavo-flowmap.json");
        try
        {
            // These are set before the world is made, so that world starts with no ocean speed, no
            // tides and no tide range.
            CurrentField.OceanSpeed.Value = 0f; CurrentField.Tides.Value = 0f; TideLevels.Range.Value = 0f;
            Start.World(dedicated: true);
            // The empty command only runs frames until the river levels are reported, so the flow
            // map has them to draw on.
            Heard("", s => s.Contains("river levels: "));
            // The old file is deleted, so the read below can only find a file written by this run.
            File.Delete(path);
            // The wait also ends on "failed", so a failure shows up at once instead of after 60 s.
            string said = Heard("flowmap 100 200", s => s.Contains("flow map written") || s.Contains("flow map failed"), 60);
            Assert.Contains("flow map written: ", said);
            string json = File.ReadAllText(path);
            Assert.Contains("{\"format\":\"dalvavo-flowmap-1\"", json);
            Assert.Contains("\"rivers\":{\"count\":", json);
            // (100, 200) is in zone (2, 3): the level tables run 6 zones either side of it.
            Assert.Contains("\"surface\":{\"x0\":-4,\"z0\":-3,\"side\":13", json);
        }
        finally
        {
            // All three entries are static config, so they are put back even when an assert fails.
            CurrentField.OceanSpeed.Value = ocean; CurrentField.Tides.Value = tides; TideLevels.Range.Value = range;
        }
    }

    [Fact]
    public void TheAtlasStartsOnceWithAKeyFileAndStopsTakingItAway()
    {
        int port = Atlas.Port.Value;
        try
        {
            // Gives a port from 20000 to 39999 taken from the process id. For example, id 45123
            // gives 25123, so separate test processes are unlikely to collide.
            Atlas.Port.Value = 20000 + Environment.ProcessId % 20000;
            Start.World(dedicated: true);
            string said = Heard("atlas");
            Assert.Contains("atlas: running on http://localhost:" + Atlas.Port.Value + "/", said);
            // A single "running" line shows that the atlas started only once.
            Assert.Single(said.Split('\n'), l => l.StartsWith("atlas: running"));
            string key = Path.Combine(Path.GetDirectoryName(Start.ConfigFile), "Dalvavo-atlas-key.txt");
            // The key file holds 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", File.ReadAllText(key).Trim());
            Assert.Contains("atlas stopped (the server's \"atlas stop\" command)", Heard("atlas stop"));
            Assert.False(File.Exists(key));
        }
        finally { Atlas.Stop("the test's end"); Atlas.Port.Value = port; }
    }

    [Fact]
    public void RocksNeedTheirPrefabsNamedAndKnowOnlyTheirWords()
    {
        Start.World(dedicated: true);
        Assert.Contains("rocks: unknown \"bogus\" (survey, check, sample, remove, or nothing for all)", Heard("rocks bogus"));
        // With Big left empty, the bare command asks for a survey first.
        Assert.Contains("rocks: set [Rocks] Big (and Small) to rocks from \"rocks survey\" first", Heard("rocks"));
        Assert.Contains("rocks survey: 2 boulders: BigRock 4x3 m solid; widestone 6x1.5 m solid", Heard("rocks survey"));
        // Nothing has been placed yet, so removing finds none.
        Assert.Contains("rocks: removed 0", Heard("rocks remove"));
        Rocks.Big.Value = "BigRock";
        // Big is now set, but without the Rivers and Lakes plugin the command stops at the missing
        // API.
        try { Assert.Contains("rocks: Rivers and Lakes' API isn't installed", Heard("rocks")); }
        finally { Rocks.Big.Value = ""; }
    }

    // With Rivers and Lakes loaded before the world, the rocks go to its sinks and springs, listed in a file.
    [Fact]
    public void RocksAreSetAtRiversAndLakesSinksAndSpringsAndListed()
    {
        var lookup = typeof(DalvavoPlugin).Assembly.GetType("Dalvavo.RiversAndLakes");
        var looked = lookup.GetField("looked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var getBodies = lookup.GetField("getBodies", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // The current getBodies value is kept so it can be restored after the test.
        object found = getBodies.GetValue(null);
        var loader = new GameObject("RiversAndLakesPlugin");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        // The component is added before the world, as a plugin would be.
        loader.AddComponent<RiversAndLakes.RiversAndLakesPlugin>();
        try
        {
            // Clearing `looked` lets the next world look the API up afresh, now that the plugin is
            // present.
            looked.SetValue(null, false);
            Start.World(dedicated: true);
            Rocks.Big.Value = "BigRock";
            string said = Heard("rocks", s => s.Contains("list in"), 60);
            // Group 1 is the number of rocks, and group 2 is the number of places.
            var placed = System.Text.RegularExpressions.Regex.Match(said, @"rocks: placed (\d+) rocks at (\d+) sinks and springs");
            Assert.True(placed.Success && int.Parse(placed.Groups[1].Value) > 0, said);
            var listed = File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-rocks.txt"));
            // The file holds one line for each sink or spring.
            Assert.Equal(int.Parse(placed.Groups[2].Value), listed.Length);
            Assert.All(listed, l => Assert.Matches(@"^(sink|spring) -?\d+ -?\d+$", l));
        }
        finally
        {
            Rocks.Big.Value = "";
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(RiverSources.RiversAndLakesGuid);
            UnityEngine.Object.Destroy(loader);
            // Setting `looked` back to true, together with the restored getBodies, stops later
            // worlds from finding the removed plugin.
            looked.SetValue(null, true);
            getBodies.SetValue(null, found);
        }
    }

    [Fact]
    public void ADamFloodWorksOutThePoolADamWouldHoldBack()
    {
        Start.World(dedicated: true);
        Assert.Contains("damflood x z [height", Heard("damflood"));
        // Both no numbers and a single number get the usage line.
        Assert.Contains("damflood x z [height", Heard("damflood 100"));
        Vector2 at = OnRiver(0.5f);
        // Invariant formatting keeps the decimal point independent of culture, and ":0" rounds
        // each coordinate to a whole metre.
        string said = Heard(FormattableString.Invariant($"damflood {at.x:0} {at.y:0} 2"), s => s.Contains("damflood at ("), 60);
        // This reply comes at once, and the pool itself is reported later from the background.
        Assert.Contains(FormattableString.Invariant($"damflood ({at.x:0}, {at.y:0}) +2.00 m: working it out in the background"), said);
        Assert.Matches(@"damflood at \(.*\) across river \d+, a \d+ m line 2\.00 m over its ordinary level [\d.]+ \(crest [\d.]+\)", said);
        Assert.Contains("+2.00 m: ", said);
    }

    [Fact]
    public void ADatumCheckGivesTheGroundAndTheRiversLevelsThere()
    {
        Start.World();
        // The empty command only runs frames, for up to 60 s, until a datum exists.
        Heard("", _ => Cofferdams.DatumNow() != null, 60);
        Assert.Contains("datumcheck x z: the levels the water at (x, z) is judged by", Heard("datumcheck 5"));
        Vector2 at = OnRiver(0.5f);
        // This is the ground height the reply should give, to two decimals.
        float ground = WorldGenerator.instance.GetHeight(at.x, at.y);
        string said = Heard(FormattableString.Invariant($"datumcheck {at.x:0} {at.y:0}"));
        Assert.Contains(FormattableString.Invariant($"datumcheck ({at.x:0}, {at.y:0}): the ground {ground:0.00}"), said);
        Assert.Contains("no dam's pool over it", said);
        // Far from the player, where no look has been, the river's level is worked out.
        Assert.True(said.Contains(" m of water"), said);
    }

    // On a server with nobody on it, where no look has been made: the rivers' levels are worked out for it.
    [Fact]
    public void ADatumCheckOnAnEmptyServerGivesTheRiversLevels()
    {
        Start.World(dedicated: true);
        Vector2 at = OnRiver(0.5f);
        // An empty server has no datum, so the test waits up to 60 s for the worked-out reply.
        string said = Heard(FormattableString.Invariant($"datumcheck {at.x:0} {at.y:0}"), s => s.Contains("datumcheck ("), 60);
        Assert.Matches(@"the river's level there \d+\.\d\d, ordinarily \d+\.\d\d; no datum yet", said);
        Assert.Matches(@"; [\d.]+ m of water", said);
    }
}
