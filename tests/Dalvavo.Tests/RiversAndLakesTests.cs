using System;
using System.Linq;
using System.Reflection;
using Dalvavo;
using UnityEngine;
using Xunit;

public class RiversAndLakesTests
{
    [Fact]
    public void RiversAndLakesWaterIsReadAndItsOpenLakesDriftWithTheWindOnlyWhileTheModIsLoaded()
    {
        // The API is looked up once a session: this session is one with the mod installed, loaded
        // as BepInEx loads it, before the world.
        var lookup = typeof(Dalvavo.DalvavoPlugin).Assembly.GetType("Dalvavo.RiversAndLakes");
        FieldInfo looked = lookup.GetField("looked", BindingFlags.NonPublic | BindingFlags.Static);
        FieldInfo getBodies = lookup.GetField("getBodies", BindingFlags.NonPublic | BindingFlags.Static);
        object found = getBodies.GetValue(null);
        var loader = new GameObject("RiversAndLakesPlugin");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<RiversAndLakes.RiversAndLakesPlugin>();
        Vector2 at;
        try
        {
            looked.SetValue(null, false);
            Start.World();
            Start.Frames(1);
            var water = Dalvavo.RiversAndLakes.Read();
            Assert.NotNull(water);
            Assert.NotEmpty(water.Rivers);
            Assert.DoesNotContain("no Rivers and Lakes water", Start.Type("dalvavo seam"));
            // The largest lake, open to the wind, at the middle of its shore.
            var lake = water.Lakes.OrderByDescending(l => Area(l.Outline)).First();
            at = new Vector2(lake.Outline.Average(p => p.x), lake.Outline.Average(p => p.y));
            Assert.True(LakeWind.TryGet(at.x, at.y, null, out Vector2 drift, out float level), $"no lake at {at}");
            Assert.Equal(lake.Level, level);
            Vector3 wind = EnvMan.instance.GetWindDir();
            Assert.True(drift.x * wind.x + drift.y * wind.z > 0f, $"drift {drift}, wind {wind}");
            // A height more than 3 m off the lake's level isn't on the lake.
            Assert.False(LakeWind.TryGet(at.x, at.y, lake.Level + 5f, out _, out _));
        }
        finally
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(RiverSources.RiversAndLakesGuid);
            UnityEngine.Object.Destroy(loader);
            looked.SetValue(null, true);
            getBodies.SetValue(null, found);
        }
        // Without it the next world has no lakes of its own.
        Start.World();
        Start.Frames(1);
        Assert.False(LakeWind.TryGet(at.x, at.y, null, out _, out _));
    }

    static float Area(Vector2[] outline)
    {
        float twice = 0f;
        for (int i = 0; i < outline.Length; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Length];
            twice += a.x * b.y - b.x * a.y;
        }
        return Math.Abs(twice) * 0.5f;
    }
}
