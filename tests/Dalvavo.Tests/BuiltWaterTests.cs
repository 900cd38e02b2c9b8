using System;
using System.IO;
using Dalvavo;
using UnityEngine;
using Xunit;
using static Start;

public class BuiltWaterTests
{
    // On river 5 of the seed DalvavoTest, above where a stream comes in: a dam here holds.
    const float RiverX = 3768f, RiverZ = -2992f;
    // On its bank 30 m off, the river ahead (+z): the player isn't carried off by its current.
    const float BankX = 3749f, BankZ = -3015f;

    [Fact]
    public void ANewWorldTakesTheConfiguredSeed()
    {
        Start.World();
        var entry = Entry<string>("newWorldSeed");
        try
        {
            entry.Value = " pLDaB3MAS5 ";
            Assert.Equal("pLDaB3MAS5", new World("fresh", "").m_seedName);
        }
        finally { entry.Value = ""; }
    }

    [Fact]
    public void PerfCountersTimeTheLookupsOnlyWhenOn()
    {
        Start.World(x: RiverX, z: RiverZ);
        Start.Type("dalvavo here");
        Assert.Contains("nothing timed: [Diagnostics] PerfCounters is off", Start.Type("dalvavo perf"));
        try
        {
            Diagnostics.PerfCounters.Value = true;
            Start.Type("dalvavo here");
            string perf = Start.Type("dalvavo perf");
            Assert.DoesNotContain("nothing timed", perf);
            var calls = System.Text.RegularExpressions.Regex.Match(perf, @"Sample\(\): (\d+) calls");
            Assert.True(calls.Success && int.Parse(calls.Groups[1].Value) > 0, perf);
        }
        finally { Diagnostics.PerfCounters.Value = false; }
    }

    [Fact]
    public void AKitDamAcrossTheRiverIsFoundAndHoldsBackAPoolKeptInTheWorldsFile()
    {
        Start.World(x: BankX, z: BankZ);
        string file = Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-water", "Dalvavo.dams.txt");
        try
        {
            KitDamFound();
            string said = Start.Type("dalvavo dam");
            Assert.Contains("knows 1 dam", said);
            Assert.Contains("holds back a pool of", said);
            ZNet.instance.Save(true);
            Start.Frames(1);
            Assert.Contains("dam 1 ", File.ReadAllText(file));
        }
        finally { Rights(false); if (File.Exists(file)) File.Delete(file); }
    }

    // A gate set in the kit dam is the dam's gate, and the API's dam work there is the gate's.
    [Fact]
    public void AKitGateIsTheDamsGateAndItsWorkIsTold()
    {
        Start.World(x: BankX, z: BankZ);
        try
        {
            KitDamFound();
            Assert.Contains("kit gate: kit dam 1's piece at", Start.Type("dalvavo kit gate"));
            Assert.True(Until(() => Dams.Live.Length > 0 && Dams.Live[0].Gates.Length > 0, 60f, 0.25f, 0.25f), Start.Type("dalvavo dam"));
            var at = new Vector3(Dams.Live[0].Gates[0].X, 30f, Dams.Live[0].Gates[0].Z);
            Assert.True(Until(() => Dalvavo.Api.DalvavoApi.Work(at, out var w) && w.Kind == Dalvavo.Api.WorkKind.Gate, 60f, 0.25f, 0.25f), Start.Type("dalvavo dam"));
            Dalvavo.Api.DalvavoApi.Work(at, out var work);
            Assert.True(work.Head > 0f, "head " + work.Head);
            Assert.Equal(Dalvavo.Api.DalvavoApi.HydraulicPower(work.Flow, work.Head), work.Power, 0);
            // A point that is no place answers none, not the dam's work.
            var nowhere = new Vector3(float.NaN, 30f, float.NaN);
            Assert.False(Dalvavo.Api.DalvavoApi.Work(nowhere, out _));
            Assert.False(Dalvavo.Api.DalvavoApi.BestDrop(nowhere, 200f, out _));
        }
        finally { Rights(false); }
    }

    [Fact]
    public void LeavingAWorldDropsItsTestRainAndTideHold()
    {
        Start.World();
        try
        {
            Rights(true);
            Assert.Contains("rain: a test rain", Start.Type("dalvavo rain"));
            Start.Type("dalvavo tide high");
            Assert.True(TestRain.From >= 0 && !float.IsNaN(Commands.TideHold));
            Start.World();
            Assert.Equal(-1L, TestRain.From);
            Assert.True(float.IsNaN(Commands.TideHold));
            Rights(true); // a new game starts without devcommands
            Assert.Contains("the tide follows the moon", Start.Type("dalvavo tide"));
        }
        finally { Rights(false); }
    }

    [Fact]
    public void AJoiningPlayerCanAskTheServerForTestRainOnlyAsItsAdmin()
    {
        Start.World();
        ZNetPeer ann = GameStart.Join("Ann", 100f, 100f);
        // What the player's end invokes runs the server's handler for it.
        var player = (ZRpc)typeof(ZRpc).GetField("m_remote", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ann.m_rpc);
        string said = Start.Printed(() => player.Invoke("Dalvavo_TestRain", "rain"));
        Assert.Contains("[Ann] Dalvavo: rain: only the server's admins may", said);
        Assert.Equal(-1L, TestRain.From);
        ZNet.instance.AddAdmin("ann.local");
        said = Start.Printed(() => player.Invoke("Dalvavo_TestRain", "rain"));
        Assert.Contains("[Ann] Dalvavo: rain: a test rain for everyone here (this game and the 1 connected to it)", said);
        Assert.True(TestRain.From >= 0);
        said = Start.Printed(() => player.Invoke("Dalvavo_TestRain", "off"));
        Assert.Contains("[Ann] Dalvavo: rain: the test rain is over", said);
        Assert.Equal(-1L, TestRain.From);
    }

    [Fact]
    public void TheServerCarriesLogsDownTheRiverWhereNobodyIsNear()
    {
        Start.World(); // the player at (0, 0), far from the river
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 20f, 0.25f, 0.25f), "no river lines");
        Assert.Contains("drivespawn: 3 FirTree_log made in river 5", Start.ServerCommand($"drivespawn {RiverX} {RiverZ} 3"));
        var at = new Vector3(RiverX, 30f, RiverZ);
        Until(() => false, 0.3f, 0.25f, 0.25f); // a dozen of the drive's steps
        var carried = System.Text.RegularExpressions.Regex.Match(LogDrive.Describe(at), @"following 3 floating things .*, (\d+) m carried by the drive");
        Assert.True(carried.Success && int.Parse(carried.Groups[1].Value) > 0, LogDrive.Describe(at));
    }

    [Fact]
    public void TheSeedAtlasAnswersOnlyAsksWithItsKeyAndDropsTheKeyWhenStopped()
    {
        Start.World();
        int port = Atlas.Port.Value;
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        Atlas.Port.Value = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string keyFile = Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-atlas-key.txt");
        try
        {
            Assert.Contains("atlas: running on http://localhost:" + Atlas.Port.Value + "/", Start.Type("dalvavo atlas"));
            Assert.Contains("atlas: already running", Start.Type("dalvavo atlas"));
            string key = File.ReadAllText(keyFile).Trim();
            using var http = new System.Net.Http.HttpClient();
            string map = "http://localhost:" + Atlas.Port.Value + "/map?seed=@here";
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, http.GetAsync(map + "&key=wrong").Result.StatusCode);
            var asked = http.GetAsync(map + "&key=" + key);
            Assert.True(Until(() => asked.IsCompleted, 90f, 0.02f), "no map");
            Assert.Equal(System.Net.HttpStatusCode.OK, asked.Result.StatusCode);
            Assert.Contains("\"Dalvavo\"", asked.Result.Content.ReadAsStringAsync().Result);
            Assert.Contains("atlas stopped", Start.Type("dalvavo atlas stop"));
            Assert.False(File.Exists(keyFile));
            Assert.Contains("atlas: not running", Start.Type("dalvavo atlas stop"));
        }
        finally
        {
            Atlas.Stop("the test is over");
            Atlas.Port.Value = port;
        }
    }

    [Fact]
    public void TheRiversAreRiverheimsInAWorldItMadeAndValheimsWithoutIt()
    {
        Start.World();
        Assert.Contains("rivers: Valheim's own (no Riverheim)", Start.Type("dalvavo selftest"));
        // Riverheim loaded as BepInEx loads it, before the world, and the world made Riverheim's as the world menu does.
        var loader = new GameObject("RiverheimPlugin");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Riverheim.Plugin.RiverheimPlugin>();
        try
        {
            Start.World(x: RiverX, z: RiverZ, chosen: world => Riverheim.Plugin.WorldExtensions.SetCustomWorldgen(world, true));
            Assert.Contains("this world is Riverheim's", Start.Type("dalvavo selftest"));
            Assert.Equal("Riverheim's", RiverSources.Name);
        }
        finally
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(RiverSources.RiverheimGuid);
            UnityEngine.Object.Destroy(loader);
        }
        Start.World();
        Assert.Equal("Valheim's", RiverSources.Name);
    }

    [Fact]
    public void APoolStandsNoHigherThanTheCeilingOverTheRiver()
    {
        Start.World(x: BankX, z: BankZ);
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 20f, 0.25f, 0.25f), "no river lines");
        try
        {
            // The river stands at 30.46 here, the sea at 30: a ceiling of 0.75 m lets a pool
            // rise no more than 0.29 m however high the dam.
            WaterCeiling.Ceiling.Value = 0.75f;
            var said = new StringWriter();
            var was = System.Console.Out;
            System.Console.SetOut(said);
            try
            {
                Start.ServerCommand($"damflood {RiverX} {RiverZ} 3");
                Assert.True(Until(() => said.ToString().Contains("damflood at ("), 30f, 0.02f), said.ToString());
            }
            finally { System.Console.SetOut(was); }
            string flood = said.ToString();
            Assert.Contains("3.00 m over its ordinary level 30.46", flood);
            Assert.Contains("+0.05 m: ", flood);
            Assert.DoesNotContain("+0.50 m: ", flood);
            // A built dam's pool too: its tables end at the ceiling over the sea.
            KitDamFound();
            var curve = Dams.Live[0].Pool.Curve;
            Assert.True(curve.H0 + (curve.V.Length - 1) * curve.Dh < 30.75f + curve.Dh, "tables up to " + (curve.H0 + (curve.V.Length - 1) * curve.Dh));
        }
        finally { WaterCeiling.Ceiling.Value = 16f; Rights(false); }
    }

    // One of the plugin's own config entries.
    static BepInEx.Configuration.ConfigEntry<T> Entry<T>(string field) =>
        (BepInEx.Configuration.ConfigEntry<T>)typeof(DalvavoPlugin)
            .GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance)
            .GetValue(UnityEngine.Object.FindObjectsOfType<DalvavoPlugin>()[0]);

    // A ring of wall pieces standing over the water in the river is found closed and
    // its water drawn down under the water outside; the API and the surface there say so.
    [Fact]
    public void ARingOfWallsInTheRiverIsDrained()
    {
        Start.World(x: BankX, z: BankZ);
        Ready();
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 30f, 0.25f, 0.25f), "no river lines");
        // Past the API's quiet minute after a world change.
        Time.realtimeSinceStartup += 61f;
        Start.Frames(1);
        var middle = new Vector3(RiverX, 0f, RiverZ);
        float before = TideLevels.SurfaceAt(middle);
        int told = 0;
        Action<Dalvavo.Api.CofferdamArgs> tell = a => { if (a.Sealed) told++; };
        Dalvavo.Api.DalvavoApi.CofferdamChanged += tell;
        try
        {
            Ring(RiverX, RiverZ, 4, 26.5f, 6);
            Assert.True(Until(() => told > 0 && Dalvavo.Api.DalvavoApi.Cofferdam(middle, out var s) && s.Sealed, 60f, 0.25f, 0.25f), Start.Type("dalvavo cofferdam"));
        }
        finally { Dalvavo.Api.DalvavoApi.CofferdamChanged -= tell; }
        Dalvavo.Api.DalvavoApi.Cofferdam(middle, out var state);
        Assert.Equal(49f, state.Area, 0);
        Assert.True(state.Level < state.Outside - 0.5f, $"{state.Level} against {state.Outside}");
        Assert.True(TideLevels.SurfaceAt(middle) < before - 0.5f);
        Assert.Contains("1 closed ring", Start.Type("dalvavo cofferdam"));
        Rights(true);
        // Found closed, it is taken as long drained, and the ships' mask lids it.
        try { Assert.Contains(": on (1 rectangle)", Start.Type("dalvavo mask")); }
        finally { Rights(false); }
    }

    // A closed ring whose east side is taken down to its foot is breached there and refills.
    [Fact]
    public void ARingWithItsSideTakenDownIsBreachedAndRefills()
    {
        Start.World(x: BankX, z: BankZ);
        Ready();
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 30f, 0.25f, 0.25f), "no river lines");
        var middle = new Vector3(RiverX, 0f, RiverZ);
        var laid = Ring(RiverX, RiverZ, 4, 26.5f, 6);
        Assert.True(Until(() => Dalvavo.Api.DalvavoApi.Cofferdam(middle, out var s) && s.Sealed, 60f, 0.25f, 0.25f), "not closed");
        foreach (var zdo in laid.FindAll(p => p.GetPosition().x > RiverX + 3.9f && Math.Abs(p.GetPosition().z - RiverZ) < 1.6f))
            ZDOMan.instance.DestroyZDO(zdo);
        Assert.True(Until(() => Dalvavo.Api.DalvavoApi.Cofferdam(middle, out var s) && !s.Sealed, 60f, 0.25f, 0.25f), Start.Type("dalvavo cofferdam"));
        string said = Start.Type("dalvavo cofferdam");
        Assert.Matches(@"breached [\d.]+ min ago \([\d.]+ m gap at \(377[12], -299\d\)", said);
        Assert.Contains("full in", said);
    }

    // A closed ring across a zone's edge stays closed when its player drifts off and only part of it is looked at.
    [Fact]
    public void ARingHalfOutOfTheLookStaysClosed()
    {
        Start.World("Kvernfoss7", x: 4195f, z: 1916f);
        Ready();
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 30f, 0.25f, 0.25f), "no river lines");
        var middle = new Vector3(4195f, 0f, 1916f);
        Ring(4195f, 1916f, 5, 26f, 7);
        Assert.True(Until(() => Dalvavo.Api.DalvavoApi.Cofferdam(middle, out var s) && s.Sealed, 60f, 0.25f, 0.25f), "not closed");
        // Held in zone 67, the player looks at zones 66 to 68: the ring's west side, in zone 65 (x under 4192), isn't looked at.
        var off = new Vector3(4280f, 30f, 1950f);
        Assert.False(Until(() => { Player.m_localPlayer.transform.position = off; return !Dalvavo.Api.DalvavoApi.Cofferdam(middle, out var s) || !s.Sealed; }, 15f, 0.25f, 0.25f), Start.Type("dalvavo cofferdam"));
    }

    [Fact]
    public void ADamsPondIsDrawnAsABodyOfItsOwnWhereTheWaterIsFelt()
    {
        Start.World(x: BankX, z: BankZ);
        try
        {
            KitDamFound();
            var dam = Dams.Live[0];
            var down = new Vector2(dam.DownX, dam.DownZ).normalized;
            var pond = new Vector3(dam.X - 12f * down.x, 31f, dam.Z - 12f * down.y);
            Assert.True(Until(() => (BuiltSurfaces.PondHere(pond) ?? "").StartsWith("Drawn as a body"), 20f, 0.25f, 0.25f), BuiltSurfaces.PondHere(pond) ?? "no pond");
            // What floats there meets the water at the body's level (as it is now: the pond still fills), not the sheet's under it.
            Assert.True(Until(() => BuiltSurfaces.TryLevel(pond.x, pond.z, out float drawn) && Math.Abs(Floating.GetLiquidLevel(new Vector3(pond.x, drawn - 0.5f, pond.z)) - drawn) < 0.1f, 10f, 0.25f, 0.25f), Start.Type("dalvavo ownwater show"));
            // The zone's water (its wave aside) and the API feel it at the pond's level, while the sheet under it isn't drawn up.
            float level = Dams.Live[0].Level;
            Assert.True(Math.Abs(TideLevels.SeaSheet(pond).GetWaterSurface(pond, 0f) - level) < 0.05f, BuiltSurfaces.PondHere(pond));
            Assert.True(Math.Abs(Dalvavo.Api.DalvavoApi.WaterLevel(pond) - level) < 0.05f, $"{Dalvavo.Api.DalvavoApi.WaterLevel(pond)} against {level}");
            // Seen from beside the pond (the sheets nearest the player are bent first, within the frame's budget).
            var me = Player.m_localPlayer.transform;
            me.position = new Vector3(pond.x, me.position.y, pond.z);
            Assert.True(Until(() => TideLevels.DrawnNear(pond, out _) < level - 0.1f, 10f, 0.25f, 0.25f), $"{TideLevels.DrawnNear(pond, out _)} against {level}");
        }
        finally { Rights(false); }
    }

    // A ring of a few hundred pieces standing in the water, the frames run as host/ runs them (each the time the last took):
    // the pieces' support is looked at a little after they are placed, not walked through again in every frame, so the
    // frames go on at their pace (without it a few frames take all the seconds).
    [Fact]
    public void AWideRingInTheWaterLeavesTheFramesQuick()
    {
        Start.World(x: BankX, z: BankZ);
        Ring(RiverX, RiverZ, 7, 26.5f, 5);
        Start.Frames(100);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double last = 0;
        int frames = 0;
        for (; clock.Elapsed.TotalSeconds < 3; frames++)
        {
            System.Threading.Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            Loop.Frame((float)(now - last));
            last = now;
        }
        Assert.True(frames > 40, $"{frames} frames in 3 s");
    }

    // A square ring of 1 m wall pieces round (x, z), `half` m out each way, `courses` high from `bottom`.
    static System.Collections.Generic.List<ZDO> Ring(float x, float z, int half, float bottom, int courses)
    {
        var laid = new System.Collections.Generic.List<ZDO>();
        int hash = "stone_wall_1x1".GetStableHashCode();
        for (int c = 0; c < courses; c++)
            for (int i = -2 * half; i <= 2 * half; i++)
                for (int j = -2 * half; j <= 2 * half; j++)
                {
                    if (Math.Abs(i) != 2 * half && Math.Abs(j) != 2 * half) continue;
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x + 0.5f * i, bottom + c, z + 0.5f * j), hash);
                    zdo.Type = ZDO.ObjectType.Solid;
                    zdo.Persistent = true;
                    zdo.SetPrefab(hash);
                    zdo.SetRotation(Quaternion.identity);
                    laid.Add(zdo);
                }
        return laid;
    }

    // Once the server is ready, devcommands on: the test kit's dam across the river, found by the server.
    static void KitDamFound()
    {
        Ready();
        Rights(true);
        Assert.True(Until(() => CurrentField.Lines.For(WorldGenerator.instance) != null, 20f, 0.25f, 0.25f), "no river lines");
        Assert.Contains("kit dam: a ", Start.Type("dalvavo kit dam"));
        Assert.True(Until(() => Dams.Live.Length > 0, 60f, 0.25f, 0.25f), "no dam found");
    }

    // The server's steps wait ten seconds of realtime after a world shows.
    static void Ready()
    {
        for (int i = 0; i < 6; i++) { Time.realtimeSinceStartup += 2.5f; Start.Frames(1); }
    }
}
