/*
 * These xUnit tests type `dalvavo` console words into a fresh `Start.World` and check the printed
 * replies with substring or pattern matches. Words that need rights are first tried without them,
 * to see the refusal, and then run inside `WithRights`. Any setting or mode a test changes (tide
 * hold, mask, own water, water steps, sea settings) is put back in a `finally`, so later tests
 * start from the defaults. `Until` waits on background work by pumping frames and collecting what
 * they print.
 */
using System;
using System.IO;
using System.Linq;
using Dalvavo;
using UnityEngine;
using Xunit;
using static Start;

public class ConsoleMoreTests
{
    /// <summary>Frames, with the clock run on, until what was printed holds `done`.</summary>
    static string Until(Func<string, bool> done, double seconds = 30)
    {
        string all = "";
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done(all) && clock.Elapsed.TotalSeconds < seconds)
        {
            // Each pass moves the game's realtime clock on one second before one frame, so work
            // timed on realtime comes due every frame instead of after a real wait.
            all += Start.Printed(() => { Time.realtimeSinceStartup += 1f; Start.Frames(1); });
            // The short sleep lets the background threads make progress between frames.
            System.Threading.Thread.Sleep(10);
        }
        return all;
    }

    [Fact]
    public void ThePoolsReportSaysWhatTheServerKeepsAndWhatIsNear()
    {
        Start.World();
        string said = Start.Type("dalvavo pools");
        // With no pools kept, the report still names the 300 m radius it searched.
        Assert.Contains("pools: the server (this game) keeps 0 pools", said);
        Assert.Contains("none within 300 m", said);
    }

    [Fact]
    public void WorkReportsTheDamWorkNearAndTheBestDropWithinReach()
    {
        Start.World();
        string said = Start.Type("dalvavo work");
        Assert.Contains("work: none within 10 m", said);
        Assert.Contains("best drop within 30 m: ", said);
        // A reach that isn't a number falls back to 30 m.
        Assert.Contains("best drop within 30 m: ", Start.Type("dalvavo work far"));
        Assert.Contains("best drop within 80 m: ", Start.Type("dalvavo work 80"));
    }

    [Fact]
    public void TheDriveReportCountsWhatTheDriveCarriesNearYou()
    {
        Start.World();
        string said = Start.Type("dalvavo drive");
        Assert.Contains("log drive: ", said);
        Assert.Contains("no barriers within 200 m (0 known)", said);
        Assert.Contains("following 0 floating things", said);
    }

    [Fact]
    public void TheTideIsHeldAtANamedPointOrANumberAndLetGoOnAuto()
    {
        Start.World();
        Assert.Contains("dalvavo tide: devcommands first", Start.Type("dalvavo tide flood"));
        // A refused word leaves the hold unset: NaN means the tide isn't held.
        Assert.True(float.IsNaN(Commands.TideHold));
        WithRights(() =>
        {
            try
            {
                Assert.Contains("tide held at flood (stream +1.00", Start.Type("dalvavo tide flood"));
                // Flood is held as the phase π/2, the point where the stream reads +1.00.
                Assert.Equal(Mathf.PI / 2f, Commands.TideHold, 4);
                Assert.Contains("dalvavo tide flood | ebb | high | low", Start.Type("dalvavo tide bogus").Trim());
                // Numbers past full flood are held at it.
                Start.Type("dalvavo tide 5");
                Assert.Equal(Mathf.PI / 2f, Commands.TideHold, 4);
                Start.Type("dalvavo tide auto");
                Assert.True(float.IsNaN(Commands.TideHold));
                Assert.Contains("the tide follows the moon", Start.Type("dalvavo tide"));
            }
            finally { Start.Type("dalvavo tide auto"); }
        });
    }

    [Fact]
    public void RacesAreReadFromTheSolvedSea()
    {
        // In this world a whirlpool turns at (4510, -6282), off the sound behind the island at (4059, -6708).
        Start.World(x: 4510f, z: -6282f);
        WithRights(() =>
        {
            // Right after the world is made the sea has no solution yet, and the report says so
            // instead of listing races.
            Assert.Contains("the sea isn't solved yet", Start.Type("dalvavo races"));
            // Only the condition matters here; the printed text is dropped. Up to 60 s is allowed
            // for the sea's solve.
            Until(_ => CurrentField.SeaNow != null, 60);
            string said = Start.Type("dalvavo races");
            Assert.Contains("tidal races within 1 km (m/s at full flood): ", said);
            Assert.Contains("whirlpools within 1 km: (4510, -6282)", said);
        });
    }

    [Fact]
    public void TheMapIsWrittenInTheBackgroundAndSaidWhenDone()
    {
        // Without the sea wanted, the map skips the sea's slow solve.
        float ocean = CurrentField.OceanSpeed.Value, tides = CurrentField.Tides.Value, range = TideLevels.Range.Value;
        string path = Path.Combine(Path.GetDirectoryName(Start.ConfigFile), "Dalvavo-flowmap.json");
        try
        {
            CurrentField.OceanSpeed.Value = 0f; CurrentField.Tides.Value = 0f; TideLevels.Range.Value = 0f;
            Start.World();
            // Deleting the old file means the JSON read below can only come from this run.
            File.Delete(path);
            WithRights(() =>
            {
                Assert.Contains("writing the flow map in the background", Start.Type("dalvavo map"));
                // Ends the wait on failure as well as success, so a failed write stops early and
                // the next assert shows its message.
                string said = Until(s => s.Contains("Dalvavo: flow map written") || s.Contains("flow map failed"), 60);
                Assert.Contains("Dalvavo: flow map written: ", said);
            });
            string json = File.ReadAllText(path);
            Assert.Contains("{\"format\":\"dalvavo-flowmap-1\"", json);
            // The player at (0, 0) is in the map.
            Assert.Contains("\"you\":[0,", json);
        }
        finally
        {
            CurrentField.OceanSpeed.Value = ocean; CurrentField.Tides.Value = tides; TideLevels.Range.Value = range;
        }
    }

    [Fact]
    public void TheMaskAnswersItsWordsAndGivesItsUsageForOthers()
    {
        Start.World();
        Assert.Contains("dalvavo mask: devcommands first", Start.Type("dalvavo mask"));
        WithRights(() =>
        {
            Assert.Contains("water mask: on while each one's zones are loaded", Start.Type("dalvavo mask"));
            // Mask off is tried inside `try` so the mask is switched back on whatever happens.
            try { Assert.Contains("water mask: off", Start.Type("dalvavo mask off")); }
            finally { Start.Type("dalvavo mask on"); }
            Assert.Contains("dalvavo mask [on | off | far | show | plane]", Start.Type("dalvavo mask bogus"));
        });
    }

    [Fact]
    public void OwnWaterIsToggledAndGivesItsUsageForOtherWords()
    {
        Start.World();
        WithRights(() =>
        {
            Assert.Contains("own water: on", Start.Type("dalvavo ownwater"));
            try { Assert.Contains("own water (from the next frame): off", Start.Type("dalvavo ownwater off")); }
            finally { Start.Type("dalvavo ownwater on"); }
            Assert.Contains("dalvavo ownwater [on | off | show | tint | test]", Start.Type("dalvavo ownwater bogus"));
        });
    }

    [Fact]
    public void SeamsNeedRiversAndLakesWaterAndGiveTheirUsageForOtherWords()
    {
        Start.World();
        Assert.Contains("seams: no Rivers and Lakes water to meet", Start.Type("dalvavo seam"));
        // The plural `seams` is taken as the same word and answers with the same usage.
        Assert.Contains("dalvavo seam [on | off | show]", Start.Type("dalvavo seams bogus"));
    }

    [Fact]
    public void WaterStepsRaiseTheSheetsEastAndNorthAndComeOff()
    {
        Start.World();
        WithRights(() =>
        {
            try
            {
                string said = Start.Type("dalvavo waterstep 50 20");
                // One call sets six zones: two east and four north of the player.
                Assert.Contains("the 2 zones east of it stand at +50, +70 cm, the 4 north of it at +10, +20, +30, +40 cm", said);
                // The six zones named in the reply are six entries in `TideLevels.Steps`.
                Assert.Equal(6, TideLevels.Steps.Count);
                // Each step is held to 2 m.
                Assert.Contains("stand at +200 cm", Start.Type("dalvavo waterstep 500"));
                Assert.Contains("dalvavo waterstep [cm ...] | off", Start.Type("dalvavo waterstep x"));
                // NaN is turned away like text that isn't a number, rather than being held to a
                // bound.
                Assert.Contains("dalvavo waterstep [cm ...] | off", Start.Type("dalvavo waterstep NaN"));
            }
            finally { Assert.Contains("water steps off", Start.Type("dalvavo waterstep off")); }
            // After `off`, no steps are left behind for other tests.
            Assert.Empty(TideLevels.Steps);
        });
    }
}
