using System;
using System.Linq;
using System.Reflection;
using Dalvavo;
using UnityEngine;
using Xunit;

/// <summary>
/// The river stage, the tides and levels, and the things on the water that follow them: run through frames
/// on a world, at a river (seed DalvavoTest's first river, its middle) or on the coast east of the centre.
/// </summary>
public class WaterLevelTests
{
    static readonly Vector2 River = new Vector2(5593.79f, 4295.30f);
    static readonly Vector2 Coast = new Vector2(6500f, 0f);

    // A world with its currents worked out round the player (the field is built off the main thread).
    static void Settled(Vector2 at, bool dedicated = false)
    {
        Start.World(x: at.x, z: at.y, dedicated: dedicated);
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!(CurrentField.Ready && RiverLevels.Ready) && DateTime.UtcNow < until)
        {
            Start.Frames(1);
            System.Threading.Thread.Sleep(10);
        }
        Assert.True(CurrentField.Ready, "the currents weren't worked out");
        // Other tests bind the tide's clock to files of their own: this one keeps the plugin's.
        TideTime.Bind(Plugin.Config);
    }

    static DalvavoPlugin Plugin => UnityEngine.Object.FindObjectsOfType<DalvavoPlugin>()[0];

    // Frames over this many seconds of wall time, which the plugin's per-second steps run on.
    static void Seconds(float seconds, float frame = 0.1f)
    {
        for (float t = 0f; t < seconds; t += frame)
        {
            Time.realtimeSinceStartup += frame;
            Start.Frames(1, frame);
        }
    }

    static readonly FieldInfo cheat = typeof(Terminal).GetField("m_cheat", BindingFlags.Static | BindingFlags.NonPublic);

    static string Cheating(Func<string> run)
    {
        object was = cheat.GetValue(null);
        cheat.SetValue(null, true);
        try { return run(); }
        finally { cheat.SetValue(null, was); }
    }

    static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action run)
    {
        T was = entry.Value;
        entry.Value = value;
        try { run(); }
        finally { entry.Value = was; }
    }

    // F16
    [Fact]
    public void ATestStormSwellsTheRiversAndTheStageRunsThemFaster()
    {
        Start.World(x: River.x, z: River.y);
        Seconds(1.2f);
        float before = Stage.Factor;
        Assert.Contains("rain: a test thunder", Cheating(() => Start.Type("dalvavo rain thunder")));
        Seconds(1.2f);
        Assert.True(Stage.Swell > 0.3f, "creeks swell " + Stage.Swell);
        Assert.True(Stage.Factor > before + 0.2f, $"creeks run x{Stage.Factor}, were x{before}");
        Assert.Equal(Stage.Factor, Stage.For(3f, 0f), 3);
        // Great rivers fill later: their swell stays under the creeks'.
        Assert.True(Stage.For(90f, 0f) < Stage.Factor);
    }

    [Fact]
    public void WithoutWeatherOrSeasonsTheRiversRunAtTheirUsualSpeed()
    {
        Start.World(x: River.x, z: River.y);
        Cheating(() => Start.Type("dalvavo rain thunder"));
        With(Stage.Weather, false, () =>
        {
            Seconds(1.2f);
            Assert.Equal(0f, Stage.Swell);
            Assert.Equal(1f, Stage.Factor);
            Assert.Equal(-1, Stage.Season);
            Assert.Contains("Weather off", Stage.Describe());
        });
    }

    // F17
    [Fact]
    public void EachFrameTheTideTakesItsAngleAndStrengthFromTheWorldsClock()
    {
        Settled(Coast);
        double day = EnvMan.instance.m_dayLengthSec;
        ZNet.instance.SetNetTime(3.25 * day);
        Start.Frames(1);
        Assert.Equal(TideTime.Angle(3.25 + 0.02 / day), CurrentField.TideAngle, 2);
        Assert.Equal(TideTime.Strength(3.25), CurrentField.TideStrength, 2);
        Assert.Equal(Mathf.Sin(CurrentField.TideAngle), CurrentField.TidePhase, 4);
        float angle = CurrentField.TideAngle;
        ZNet.instance.SetNetTime(3.375 * day);
        Start.Frames(1);
        Assert.NotEqual(angle, CurrentField.TideAngle, 2);
        // A held tide stands whatever the clock says.
        Cheating(() => Start.Type("dalvavo tide high"));
        ZNet.instance.SetNetTime(5 * day);
        Start.Frames(1);
        Assert.Equal(Mathf.PI, CurrentField.TideAngle, 4);
    }

    // F18
    [Fact]
    public void TheSeaSheetRisesAtHighTideAndFallsAtLow()
    {
        Settled(Coast);
        WaterVolume sheet = TideLevels.SeaSheet(Player.m_localPlayer.transform.position);
        Assert.NotNull(sheet);
        float Surface() => sheet.transform.position.y + sheet.m_surfaceOffset;
        Cheating(() => Start.Type("dalvavo tide high"));
        Seconds(12f, 0.5f);
        float high = Surface();
        Cheating(() => Start.Type("dalvavo tide low"));
        Seconds(12f, 0.5f);
        float low = Surface();
        Assert.True(high > 30.5f, "high water at " + high);
        Assert.True(low < 29.5f, "low water at " + low);
        Assert.Equal(TideLevels.SheetAt(Player.m_localPlayer.transform.position), low, 2);
    }

    [Fact]
    public void WithNoTideRangeAndNoSurgeTheSeaKeepsItsLevel()
    {
        Settled(Coast);
        With(TideLevels.Range, 0f, () => With(TideLevels.Surge, 0f, () =>
        {
            Cheating(() => Start.Type("dalvavo tide high"));
            Seconds(8f, 0.5f);
            WaterVolume sheet = TideLevels.SeaSheet(Player.m_localPlayer.transform.position);
            Assert.Equal(30f, sheet.transform.position.y + sheet.m_surfaceOffset, 2);
        }));
    }

    // F19
    [Fact]
    public void RiversStandOverTheSeaAtTheirOwnLevelsAndTheFloodReportSaysSo()
    {
        Settled(River);
        Seconds(3f, 0.5f);
        var wg = WorldGenerator.instance;
        var r = wg.GetRivers()[0];
        float best = 0f; Vector2 at = Vector2.zero;
        for (float t = 0f; t <= 1f; t += 0.02f)
        {
            Vector2 p = Vector2.Lerp(r.p0, r.p1, t);
            float h = RiverLevels.Here(p.x, p.y);
            if (h > best) { best = h; at = p; }
        }
        Assert.True(best > 0.01f, "highest river level " + best + " at " + at);
        string said = Start.Type("dalvavo flood");
        Assert.Contains("the river here wants +", said);
    }

    // F20
    [Fact]
    public void ByTidalWaterTheClockUnderTheMinimapTellsHowTheTideRuns()
    {
        Settled(Coast);
        Cheating(() => Start.Type("dalvavo tide flood"));
        Seconds(1.2f);
        Assert.NotNull(TideClock.Shown);
        string text = TideClock.Shown.GetComponent<TMPro.TMP_Text>().text;
        Assert.StartsWith("Flood tide", text);
        Assert.Contains(" m", text);
        With(TideClock.Enabled, false, () =>
        {
            Seconds(1.2f);
            Assert.Null(TideClock.Shown);
        });
    }

    // F22
    [Fact]
    public void ARunningRiverMurmursNearThePlayer()
    {
        Settled(River);
        AudioSource murmur = null;
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until && !(murmur != null && murmur.isPlaying && murmur.volume > 0.05f))
        {
            Start.Frames(10, 0.1f);
            murmur = UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.name == "Dalvavo_murmur");
        }
        Assert.NotNull(murmur);
        Assert.True(murmur.isPlaying && murmur.volume > 0.05f, "murmur at volume " + murmur.volume);
        With(RiverSounds.Volume, 0f, () =>
        {
            Start.Frames(1);
            Assert.Equal(0f, murmur.volume);
        });
    }

    static ParticleSystem Particles(string name) =>
        UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name == name);

    // F23
    [Fact]
    public void MistRisesOnTheWaterAtDawn()
    {
        Settled(River);
        ParticleSystem mist = Particles("Dalvavo_Mist");
        mist.Clear();
        ZNet.instance.SetNetTime(10 * EnvMan.instance.m_dayLengthSec + 0.27 * EnvMan.instance.m_dayLengthSec);
        Start.Frames(50, 0.1f);
        Assert.True(mist.particleCount > 5, "puffs " + mist.particleCount);
        With(RiverMist.Enabled, false, () =>
        {
            Start.Frames(1);
            Assert.Equal(0, mist.particleCount);
        });
    }

    // F24
    [Fact]
    public void FoamDriftsWithTheCurrentOnTheRiver()
    {
        Settled(River);
        int made = FlowFlecks.MadeEver;
        Start.Frames(40, 0.05f);
        Assert.True(FlowFlecks.MadeEver > made, "no flecks made");
        Assert.True(FlowFlecks.Alive > 0);
        Assert.NotNull(FlowFlecks.CurrentsCheck(out bool ok));
        Assert.True(ok, FlowFlecks.CurrentsCheck(out _));
        With(FlowFlecks.Enabled, false, () =>
        {
            Start.Frames(1);
            Assert.Equal(0, Particles("Dalvavo_Foam").particleCount);
        });
    }

    // F25
    [Fact]
    public void TheFlowOverlayLiesOnTheWaterUntilToggledOff()
    {
        Settled(River);
        Assert.Contains("flow overlay on", Start.Type("dalvavo overlay"));
        try
        {
            Start.Frames(10, 0.1f);
            string grid = FlowOverlay.GridCheck(out bool ok);
            Assert.NotNull(grid);
            Assert.True(ok, grid);
        }
        finally { Assert.Contains("flow overlay off", Start.Type("dalvavo overlay")); }
        Assert.Null(FlowOverlay.GridCheck(out _));
    }
}
