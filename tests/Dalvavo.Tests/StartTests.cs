/*
 * Tests the plugin's console command and the server command read from the config file, each on a
 * freshly started world.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void TheConsoleCommandAloneAnswersWithItsUsage()
    {
        Start.World();
        string said = Start.Type("dalvavo");
        Assert.Contains("dalvavo here | report | selftest", said);
    }

    [Fact]
    public void AServerCommandSavedInTheConfigFileRunsOnceAndIsCleared()
    {
        Start.World(dedicated: true);
        // The config is read before the command runs so that its line count can be compared with
        // the config afterwards.
        string before = System.IO.File.ReadAllText(Start.ConfigFile);
        string said = Start.ServerCommand("perf");
        Assert.Contains("[Dalvavo] perf: ", said);
        string after = System.IO.File.ReadAllText(Start.ConfigFile);
        // Dropping carriage returns and adding a newline lets this match on both line-ending
        // styles and when the key is on the last line.
        Assert.Contains("WorldGenCommand = \n", after.Replace("\r", "") + "\n");
        // The rest of the config is kept.
        Assert.Equal(before.Split('\n').Length, after.Split('\n').Length);
    }
}
