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
        string said = Start.ServerCommand("perf");
        Assert.Contains("[Dalvavo] perf: ", said);
        Assert.Contains("WorldGenCommand = \n", System.IO.File.ReadAllText(Start.ConfigFile).Replace("\r", "") + "\n");
    }
}
