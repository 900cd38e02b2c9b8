/*
 * Checks the tide's spring-neap cycle and how it behaves at the edges of its settings. Strength
 * swings about 1, Kind names only its extremes, and the month setting sets how far apart they
 * fall.
 */
using Dalvavo;
using Xunit;

public class TideTimeTests
{
    [Fact]
    public void SpringsComeTwiceATidalMonthAndNeapsAtItsQuarters()
    {
        Start.World();
        Assert.Equal(1.35f, TideTime.Strength(0), 3);
        Assert.Equal(1.35f, TideTime.Strength(8), 3);
        Assert.Equal(0.65f, TideTime.Strength(4), 3);
        Assert.Equal("spring", TideTime.Kind(TideTime.Strength(0)));
        Assert.Equal("neap", TideTime.Kind(TideTime.Strength(12)));
        Assert.Null(TideTime.Kind(TideTime.Strength(2)));
        // Springs fall 8 days apart here (at 0 and 8), so a day 4.8 into the cycle leaves 8 − 4.8
        // = 3.2 days to the next spring.
        Assert.Equal(3.2f, TideTime.DaysToSpring(0.3 * 16), 3);
    }

    [Fact]
    public void WithoutASwingNoDayIsNamedAndTheMonthIsAtLeastTwoDays()
    {
        Start.World();
        // The two shared settings are saved here and put back in the finally block, so later tests
        // see the usual cycle even when an assert fails.
        float swing = TideTime.SpringNeap.Value, month = TideTime.Month.Value;
        try
        {
            TideTime.SpringNeap.Value = 0f;
            TideTime.Month.Value = 0.5f;
            // With a swing of 0, strength stays at its middle, so the day is neither spring nor
            // neap.
            Assert.Null(TideTime.Kind(TideTime.Strength(0)));
            // A month under two days is read as two: the tide comes back to its angle after two days' set-back.
            Assert.Equal(TideTime.Angle(0.25), TideTime.Angle(2.25), 3);
        }
        finally
        {
            TideTime.SpringNeap.Value = swing;
            TideTime.Month.Value = month;
        }
    }
}
