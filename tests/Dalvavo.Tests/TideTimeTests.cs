using System;
using System.IO;
using BepInEx.Configuration;
using Dalvavo;
using Xunit;

public class TideTimeTests
{
    static ConfigFile Config(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), "dalvavo-test-" + Guid.NewGuid().ToString("N") + ".cfg");
        if (text != null) File.WriteAllText(path, text);
        return new ConfigFile(path, false);
    }

    [Fact]
    public void SpringsComeTwiceATidalMonthAndNeapsAtItsQuarters()
    {
        TideTime.Bind(Config(null));
        Assert.Equal(1.35f, TideTime.Strength(0), 3);
        Assert.Equal(1.35f, TideTime.Strength(8), 3);
        Assert.Equal(0.65f, TideTime.Strength(4), 3);
        Assert.Equal("spring", TideTime.Kind(TideTime.Strength(0)));
        Assert.Equal("neap", TideTime.Kind(TideTime.Strength(12)));
        Assert.Null(TideTime.Kind(TideTime.Strength(2)));
        Assert.Equal(3.2f, TideTime.DaysToSpring(0.3 * 16), 3);
    }

    [Fact]
    public void WithoutASwingNoDayIsNamedAndTheMonthIsAtLeastTwoDays()
    {
        TideTime.Bind(Config("[Currents]\nSpringNeap = 0\nTidalMonth = 0.5\n"));
        Assert.Null(TideTime.Kind(TideTime.Strength(0)));
        // A month under two days is read as two: the tide comes back to its angle after two days' set-back.
        Assert.Equal(TideTime.Angle(0.25), TideTime.Angle(2.25), 3);
    }
}
