/*
 * Console self-tests are run inside a freshly generated world, and the tests check the counts and
 * key phrases in what the commands print. Most tests open a world with Start.World, turn
 * devcommands on with Rights, and read the console text that Start.Type returns. The pool test and
 * the log-spawn test use a dedicated world instead, and they read their text through
 * Start.ServerCommand. Rivers polls frames until the river lines exist, which the drive tests
 * depend on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Start;

public class LabTests
{
    /// <summary>Runs frames until the world's rivers are worked out (on a background thread, a few seconds).</summary>
    internal static void Rivers()
    {
        // The Stopwatch measures wall-clock time rather than game time, so the 30 s limit holds
        // however many frames are run.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Dalvavo.CurrentField.Lines.For(WorldGenerator.instance) == null)
        {
            if (clock.Elapsed.TotalSeconds > 30) throw new System.TimeoutException("the rivers not worked out in 30 s");
            // Each pass runs one 0.1 s frame and then sleeps 10 ms, which gives real time to the
            // work being waited on between polls.
            Start.Frames(1, 0.1f);
            System.Threading.Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Counts lines whose first word is exactly `word`. For example, "  PASS a" and "PASS\n" both
    /// count, but "PASSED" does not, because `\s` must follow the word.
    /// </summary>
    static int Count(string said, string word) => Regex.Matches(said, @"^\s*" + word + @"\s", RegexOptions.Multiline).Count;

    [Fact]
    public void TheSelfTestChecksThePointItIsAskedAt()
    {
        Start.World();
        Rights();
        string said = Start.Type("dalvavo selftest");
        Assert.Contains("selftest at (0, 0):", said);
        // The whole output is passed as the failure message, so a failing run shows every case it
        // printed.
        Assert.True(Count(said, "PASS") >= 10, said);
    }

    [Fact]
    public void TheSeamSelfTestPassesEveryCase()
    {
        Start.World();
        string said = Start.Type("dalvavo seamtest");
        Assert.Equal(0, Count(said, "FAIL"));
        Assert.Equal(20, Count(said, "PASS"));
        Assert.Contains("all passed", said);
    }

    [Fact]
    public void TheDamsSelfTestRunsItsCases()
    {
        // Typed in the world's first seconds, while the pieces it made wait to be looked at.
        Start.World();
        Rights();
        string said = Start.Type("dalvavo damtest");
        // Every case passes but (ck), which README names with its reason.
        Assert.Single(said.Split('\n'), l => l.StartsWith("  FAIL  "));
        Assert.Contains("  FAIL  (ck) ", said);
        // The count covers only lines that begin with "ok" as a separate word.
        Assert.True(Count(said, "ok") >= 106, said);
    }

    [Fact]
    public void TheKeptPoolsSelfTestRunsItsCases()
    {
        // A dedicated world has no console player, so the command goes through the config-file
        // route and does not need Rights.
        Start.World(dedicated: true);
        string said = Start.ServerCommand("pooltest");
        Assert.True(Count(said, "PASS") >= 29, said);
        Assert.DoesNotContain("FAIL", said);
    }

    [Fact]
    public void TheSpillTestRunsItsCases()
    {
        Start.World();
        Rights();
        string said = Start.Type("dalvavo spilltest");
        Assert.Contains("spilltest: nothing failed", said);
    }

    [Fact]
    public void TheOwnWaterTestDrawsItsPondAndPool()
    {
        Start.World();
        Rights();
        string said = Start.Type("dalvavo ownwater test");
        Assert.Contains("ok   the test pond", said);
        Assert.Contains("ok   the test pool", said);
    }

    [Fact]
    public void TheLogDriveSelfTestPassesEveryCase()
    {
        Start.World();
        Rights();
        // The drive test reads the worked-out rivers, so they must exist before it is typed.
        Rivers();
        string said = Start.Type("dalvavo drivetest");
        Assert.Equal(7, Count(said, "PASS"));
        Assert.Contains("drivetest: all passed", said);
    }

    [Fact]
    public void LogsAreSpawnedInTheRiverForTheDrive()
    {
        Start.World(dedicated: true);
        Rivers();
        // Asks for 5 logs at (6167, 4715). The reply names river 0, so that point is expected to
        // lie in the first river.
        string said = Start.ServerCommand("drivespawn 6167 4715 5");
        Assert.Contains("drivespawn: 5 FirTree_log made in river 0", said);
        // With only x given, the command answers with its usage line instead of spawning anything.
        Assert.Contains("drivespawn x z n [items]", Start.ServerCommand("drivespawn 6167"));
    }

    [Fact]
    public void TheSheetTestSaysWhatItShowsAndChecksItsFlow()
    {
        Start.World();
        Rights();
        Assert.Contains("sheets: ", Start.Type("dalvavo sheettest info"));
        // The value 9 lies outside the range 0.1 to 2.5, so the reply is the usage text.
        Assert.Contains("dalvavo sheettest flow <0.1..2.5>", Start.Type("dalvavo sheettest flow 9"));
    }
}
