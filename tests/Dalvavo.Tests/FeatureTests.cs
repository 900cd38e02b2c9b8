using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using Dalvavo;
using UnityEngine;
using Xunit;
using static Start;

public partial class FeatureTests
{

    // A fast reach of the default seed's sixth river (about 1.4 m/s, 3.1 m deep), running east-south-east.
    static readonly Vector2 Reach = new Vector2(3850.97f, -3049.21f);

    /// <summary>
    /// A sea without tides or currents, so a river runs the same whenever it's read (the sea is then not solved
    /// at all, which also spares each world its seconds). When disposed the settings come back, and what the test
    /// placed goes: things made outside the game's root outlive its world.
    /// </summary>
    sealed class Calm : IDisposable
    {
        readonly float tides, ocean, range;
        // sea: the sea solved as usual (what the waves need), only its currents still
        public Calm(bool sea = false)
        {
            if (CurrentField.Tides == null) Start.World(); // the plugin loaded, so its settings are there
            (tides, ocean, range) = (CurrentField.Tides.Value, CurrentField.OceanSpeed.Value, TideLevels.Range.Value);
            CurrentField.Tides.Value = 0f; CurrentField.OceanSpeed.Value = 0f;
            if (!sea) TideLevels.Range.Value = 0f;
        }
        public void Dispose()
        {
            CurrentField.Tides.Value = tides; CurrentField.OceanSpeed.Value = ocean; TideLevels.Range.Value = range;
            foreach (var go in placed) if (go != null) UnityEngine.Object.Destroy(go);
            placed.Clear();
        }
    }

    static readonly System.Collections.Generic.List<GameObject> placed = new System.Collections.Generic.List<GameObject>();

    static GameObject Keep(GameObject go)
    {
        placed.Add(go);
        return go;
    }

    /// <summary>A new world with the player at (x, z), run until the current is known there; gives the current.</summary>
    static Vector2 InRiver(float x, float z)
    {
        Start.World(x: x, z: z);
        return Settle(new Vector3(x, 29f, z));
    }

    // The field is built and its tiles filled on threads of its own, so frames run until it answers here.
    static Vector2 Settle(Vector3 at, bool still = false)
    {
        var clock = Stopwatch.StartNew();
        Vector2 flow;
        // Until the river's own tiles are in, the spot may read as still water.
        while (!(CurrentField.TryGet(at, out flow) && (still || flow != Vector2.zero)) && clock.ElapsedMilliseconds < 15000)
        {
            Time.realtimeSinceStartup += 0.6f; // the wanted tiles are renewed every half second of realtime
            Start.Frames(1);
            Thread.Sleep(5);
        }
        Assert.True(CurrentField.TryGet(at, out flow) && (still || flow != Vector2.zero), "the current field never answered at " + at);
        return flow;
    }

    // Game time in tenths of a second: five physics steps to each frame's update.
    static void Run(float seconds) => Start.Frames(Mathf.RoundToInt(seconds * 10f), 0.1f);

    static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

    static T Place<T>(string prefab, Vector3 at, Quaternion? turn = null) where T : Component
    {
        var go = Keep(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, turn ?? Quaternion.identity));
        go.SetActive(true);
        return go.GetComponent<T>();
    }

    [Fact]
    public void TheRiverRunsDownstreamAtARiversPace()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        var river = WorldGenerator.instance.GetRivers()[5];
        Vector2 down = (river.p1 - river.p0).normalized;
        Assert.InRange(flow.magnitude, 0.5f, 3f);
        Assert.True(Vector2.Dot(flow.normalized, down) > 0.8f, "flow " + flow + " against the river's way " + down);
        // Off, the river still counts as water but carries nothing.
        With(CurrentField.Enabled, false, () =>
        {
            Start.Frames(1);
            Assert.True(CurrentField.TryGet(new Vector3(Reach.x, 29f, Reach.y), out Vector2 off));
            Assert.Equal(Vector2.zero, off);
        });
    }

    [Fact]
    public void ASwimmerDriftsWithTheRiverAndNotWhenPlayersIsZero()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        Player player = Player.m_localPlayer;
        Assert.True(player.IsSwimming());
        Vector3 from = player.transform.position;
        Run(1f);
        Vector2 moved = Flat(player.transform.position - from);
        Assert.True(Vector2.Dot(moved, flow.normalized) > 0.5f, "moved " + moved + " in a current of " + flow);
        // At 1 it drifts at the water's own pace, not faster.
        Assert.True(moved.magnitude < 1.2f * flow.magnitude, "moved " + moved + " in a current of " + flow);

        With(CurrentPush.Players, 0f, () =>
        {
            Run(0.2f); // the drift it had dies away
            from = player.transform.position;
            Run(1f);
            Assert.True(Flat(player.transform.position - from).magnitude < 0.05f);
        });
    }

    [Fact]
    public void AFloatingItemIsCarriedAtTheSurfacesPace()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        var wood = Place<Rigidbody>("Wood", new Vector3(Reach.x, 29.8f, Reach.y));
        Vector3 from = wood.position;
        Run(2f);
        Vector2 moved = Flat(wood.position - from);
        Assert.True(Vector2.Dot(moved, flow.normalized) > 1f, "moved " + moved + " in a current of " + flow);
        // Items at 0: it floats where it lies.
        With(CurrentPush.Items, 0f, () =>
        {
            var still = Place<Rigidbody>("Wood", new Vector3(Reach.x, 29.8f, Reach.y));
            from = still.position;
            Run(2f);
            Assert.True(Flat(still.position - from).magnitude < 0.3f, "moved " + Flat(still.position - from));
        });
    }

    [Fact]
    public void ABoatIsCarriedOnlyWithSomeoneAboard()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        // Sails set, so the anchor stays up; two boats side by side, one manned.
        var empty = Place<Ship>("Karve", new Vector3(Reach.x, 29.6f, Reach.y));
        var manned = Place<Ship>("Karve", new Vector3(Reach.x + 1f, 29.6f, Reach.y + 1f));
        empty.SetSpeedSetting(Ship.Speed.Back);
        manned.SetSpeedSetting(Ship.Speed.Back);
        manned.GetPlayers().Add(Player.m_localPlayer);
        Vector3 emptyFrom = empty.transform.position, mannedFrom = manned.transform.position;
        Run(2f);
        Vector2 carried = Flat(manned.transform.position - mannedFrom), left = Flat(empty.transform.position - emptyFrom);
        Assert.True(Vector2.Dot(carried - left, flow.normalized) > 1f, "manned " + carried + ", empty " + left + ", current " + flow);
    }

    [Fact]
    public void SwimmingAgainstTheCurrentCostsMoreStaminaThanWithIt()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        Player player = Player.m_localPlayer;
        Rigidbody body = player.GetComponent<Rigidbody>();
        Vector3 start = player.transform.position;
        // Each stroke from the same place in the reach, so the swimmer never drifts into the shallows.
        float Spend(Vector2 way)
        {
            body.position = start;
            body.linearVelocity = Vector3.zero;
            player.SetMoveDir(new Vector3(way.x, 0f, way.y));
            float before = player.GetStamina();
            Run(0.2f);
            return before - player.GetStamina();
        }
        With(SwimEffort.Against, 2f, () => With(SwimEffort.With, 0.5f, () =>
        {
            // The plain cost is 5 a second: 1 for ten physics steps.
            float against = Spend(-flow.normalized), along = Spend(flow.normalized);
            Assert.True(against > 1.3f && along < 0.85f, "against " + against + ", along " + along);
        }));
        // At 1 both ways the stroke costs the same either way.
        float up = Spend(-flow.normalized), down = Spend(flow.normalized);
        Assert.True(Math.Abs(up - down) < 1e-3f, "against " + up + ", along " + down + " at 1 both ways; swimming " + player.IsSwimming() + " at " + player.transform.position);
    }

    // A place on the bank at Reach where the water stands about a metre deep.
    static Vector2 Shallows()
    {
        var world = new WorldGenerator(new World("probe", "DalvavoTest"));
        var river = world.GetRivers()[5];
        Vector2 down = (river.p1 - river.p0).normalized, side = new Vector2(-down.y, down.x);
        for (float l = 0f; l < 40f; l += 0.25f)
        {
            Vector2 p = Reach + side * l;
            if (world.GetHeight(p.x, p.y) >= 29.15f) return p;
        }
        throw new InvalidOperationException("no shallows");
    }

    [Fact]
    public void AWaderIsWalkedOffDownstreamAndNotWhenWadingIsOff()
    {
        using var calm = new Calm();
        Vector2 at = Shallows();
        Vector2 flow = InRiver(at.x, at.y);
        Player player = Player.m_localPlayer;
        Run(0.1f);
        Assert.True(player.InWater() && !player.IsSwimming() && player.IsOnGround(), "not wading at " + player.transform.position);
        Vector3 from = player.transform.position;
        // Two seconds: at this depth (about 1.2 m, as the river's level stands) the push is some 7 cm a second.
        Run(2f);
        Vector2 moved = Flat(player.transform.position - from);
        Assert.True(Vector2.Dot(moved, flow.normalized) > 0.1f, "moved " + moved + " in a current of " + flow + " at depth " + (player.GetLiquidLevel() - from.y));
        Assert.True(moved.magnitude < 2f * (0.5f * 1.6f) + 0.05f, "faster than half the slowest pace: " + moved);
        With(Wading.Strength, 0f, () =>
        {
            from = player.transform.position;
            Run(1f);
            Assert.True(Flat(player.transform.position - from).magnitude < 0.01f);
        });
    }

    // A karve (its hull 8 m long) at (x, z), the local player aboard.
    static Ship Karve(Vector3 at, Quaternion turn, Ship.Speed speed)
    {
        var ship = Place<Ship>("Karve", at, turn);
        ship.SetSpeedSetting(speed);
        ship.GetPlayers().Add(Player.m_localPlayer);
        return ship;
    }

    [Fact]
    public void AStoppedBoatHoldsAtItsAnchorAndDriftsOffWithoutIt()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        var along = Quaternion.LookRotation(new Vector3(-flow.x, 0f, -flow.y));
        var ship = Karve(new Vector3(Reach.x, 29.6f, Reach.y), along, Ship.Speed.Stop);
        Vector3 from = ship.transform.position;
        Run(6f);
        // The rope is twice the depth (3.1 m), at least 4 m, from the bow 4 m ahead of the middle.
        Assert.True(Flat(ship.transform.position - from).magnitude < 2f * 3.1f + 1f, "dragged " + Flat(ship.transform.position - from));
        With(BoatAnchor.Enabled, false, () =>
        {
            from = ship.transform.position;
            Run(6f);
            Assert.True(Vector2.Dot(Flat(ship.transform.position - from), flow.normalized) > 5f, "drifted " + Flat(ship.transform.position - from));
        });
    }

    [Fact]
    public void AnAnchoredBoatSwingsHeadToTheCurrentAndNotWhenBoatYawIsZero()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        // Lying across the river, stopped, so it anchors.
        var across = Quaternion.LookRotation(new Vector3(-flow.y, 0f, flow.x));
        float Off(Ship s) => Vector2.Angle(Flat(s.transform.forward), -flow);
        With(BoatYaw.Strength, 0f, () =>
        {
            var held = Karve(new Vector3(Reach.x + 3f, 29.6f, Reach.y + 3f), across, Ship.Speed.Stop);
            Run(4f);
            Assert.Equal(90f, Off(held), 0);
        });
        var ship = Karve(new Vector3(Reach.x, 29.6f, Reach.y), across, Ship.Speed.Stop);
        Run(6f);
        Assert.True(Off(ship) < 70f, "still " + Off(ship) + " degrees off the current");
    }

    [Fact]
    public void AboardABoatTheHudShowsItsSpeedAndTheCurrent()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        var ship = Karve(new Vector3(Reach.x, 29.6f, Reach.y), Quaternion.LookRotation(new Vector3(flow.x, 0f, flow.y)), Ship.Speed.Back);
        for (int i = 0; i < 10; i++) { Time.realtimeSinceStartup += 0.3f; Run(0.2f); }
        Transform label = Minimap.instance.m_smallRoot.transform.Find("Dalvavo_BoatSpeed");
        Assert.NotNull(label);
        string text = label.GetComponent<TMPro.TMP_Text>().text;
        Assert.Matches(@"^Boat \d+\.\d m/s \(\d+\.\d kn\) over ground · \d+\.\d through the water · current 1\.\d m/s with you$", text);
        // Ashore, off the boat, it goes.
        ship.GetPlayers().Clear();
        Time.realtimeSinceStartup += 0.3f;
        Run(0.1f);
        Assert.False(label.gameObject.activeSelf);
    }

    [Fact]
    public void AFelledLogFloatsTwoThirdsUnderAndDriftsDownstream()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        var body = Place<Rigidbody>("FirTree_log", new Vector3(Reach.x, 29.5f, Reach.y));
        Vector3 from = body.position;
        Run(4f);
        float level = Floating.GetLiquidLevel(body.position);
        // Two-thirds under: the middle a little below the surface, never sunk nor riding on top.
        Assert.InRange(body.position.y - level, -0.45f, 0.1f);
        Assert.True(Vector2.Dot(Flat(body.position - from), flow.normalized) > 2f, "moved " + Flat(body.position - from));
    }

    [Fact]
    public void AWallInTheRiverLeavesSlackWaterBehindIt()
    {
        using var calm = new Calm();
        Vector2 flow = InRiver(Reach.x, Reach.y);
        Vector2 down = flow.normalized;
        Vector3 behind = new Vector3(Reach.x + down.x * 2f, 29f, Reach.y + down.y * 2f);
        Assert.True(CurrentField.TryGet(behind, out Vector2 open));
        // A wall 4 m across the stream, standing a metre out of the water at whatever level the river has now.
        float level = TideLevels.SurfaceAt(new Vector3(Reach.x, 0f, Reach.y));
        Place<BoxCollider>("stone_wall_4x2", new Vector3(Reach.x, level, Reach.y), Quaternion.LookRotation(new Vector3(down.x, 0f, down.y)));
        Time.realtimeSinceStartup += 1.1f;
        Start.Frames(1);
        Assert.True(CurrentField.TryGet(behind, out Vector2 slack));
        Assert.True(slack.magnitude < 0.6f * open.magnitude, "behind the wall " + slack + ", before it " + open);
        With(Obstacles.Enabled, false, () =>
        {
            Time.realtimeSinceStartup += 1.1f;
            Start.Frames(1);
            Assert.True(CurrentField.TryGet(behind, out Vector2 off));
            Assert.True(off.magnitude > 0.8f * open.magnitude, "with obstacles off " + off);
        });
    }

    [Fact]
    public void AJoiningPlayerFollowsTheServersSharedSettingsAndGetsItsOwnBackOnLeaving()
    {
        using var calm = new Calm();
        Start.World();
        ZNetPeer ann = GameStart.Join("Ann", 0f, 0f);
        // The player's end of the connection: what the server sends it is kept.
        var end = (ZRpc)typeof(ZRpc).GetField("m_remote", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ann.m_rpc);
        ZPackage got = null;
        end.Register<ZPackage>("Dalvavo_Settings", (rpc, pkg) => got = pkg);
        // The server's admin turns the swimmers' push up: the file changes and everyone in is sent the settings.
        With(CurrentPush.Players, 2.5f, () =>
        {
            for (int i = 0; i < 3 && got == null; i++) { Time.realtimeSinceStartup += 2.1f; Start.Frames(1); }
        });
        Assert.NotNull(got);
        var word = ConfigSync.Read(new ZPackage(got.GetArray()));
        Assert.Equal("2.5", word.Settings[new ConfigDefinition("Currents", "Players")]);
        Assert.Equal("0.1.6", word.Version);
        Assert.False(word.Settings.ContainsKey(new ConfigDefinition("Cofferdams", "WaterMask"))); // each player's own
        Assert.True(word.Settings.ContainsKey(new ConfigDefinition("Flecks", "WhiteFrom")));

        // On a client, the package from its server: followed in play, the file left as the player set it.
        GameStart.Forget();
        Start.Frames(1);
        GameStart.Setup("DalvavoTest", server: false, player: Vector2.zero);
        try
        {
            var server = (ZRpc)typeof(ZRpc).GetField("m_remote", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ZNet.instance.GetServerPeer().m_rpc);
            server.Invoke("Dalvavo_Settings", got);
            Assert.Equal(2.5f, CurrentPush.Players.Value);
            Assert.Contains("Players = 1\n", System.IO.File.ReadAllText(Start.ConfigFile).Replace("\r", ""));
        }
        finally
        {
            GameStart.Forget();
            Start.Frames(1);
        }
        Assert.Equal(1f, CurrentPush.Players.Value);
    }

    // Open sea about nine metres deep, off the coast east of the world's middle.
    static Vector2 Offshore()
    {
        var world = new WorldGenerator(new World("probe", "DalvavoTest"));
        for (float x = 6000f; x < 9000f; x += 5f)
            if (world.GetHeight(x, 0f) < 21f) return new Vector2(x, 0f);
        throw new InvalidOperationException("no sea");
    }

    [Fact]
    public void WavesDriftAFloatingThingTheWayTheyRunAndNotWhenWaveDriftIsOff()
    {
        using var calm = new Calm(sea: true);
        Vector2 sea = Offshore();
        Start.World(x: sea.x, z: sea.y);
        Settle(new Vector3(sea.x, 29f, sea.y), still: true);
        // The waves reach as far as the open sea's fetch, known once the sea is solved.
        var clock = Stopwatch.StartNew();
        while (CurrentField.OpenAt(new Vector3(sea.x, 29f, sea.y)) <= 0f && clock.ElapsedMilliseconds < 30000)
        {
            Time.realtimeSinceStartup += 0.6f;
            Start.Frames(1);
            Thread.Sleep(20);
        }
        // The current's own carry off, so what moves the wood is the waves alone.
        With(CurrentPush.Items, 0f, () =>
        {
            Vector3 at = new Vector3(sea.x, 29.8f, sea.y);
            Assert.True(WaveDrift.At(at, out Vector2 drift, out _), "no wave drift at " + at);
            var wood = Place<Rigidbody>("Wood", at);
            Run(1f);
            Vector3 from = wood.position;
            With(WaveDrift.Strength, 3f, () => Run(5f));
            Vector2 moved = Flat(wood.position - from);
            Assert.True(Vector2.Dot(moved, drift.normalized) > 0.2f, "moved " + moved + " with a wave drift of " + drift);
            With(WaveDrift.Strength, 0f, () =>
            {
                Run(2f);
                from = wood.position;
                Run(5f);
                Assert.True(Flat(wood.position - from).magnitude < 0.05f, "moved " + Flat(wood.position - from));
            });
        });
    }

    // The grip and the funnel are checked as the pools work them.
    [Fact]
    public void AWhirlpoolDrawsASwimmerInFasterThanHeSwimsNearItsEyeAndDipsItsSurface()
    {
        using var calm = new Calm();
        // At grip 1, turning at 1.5 m/s: gentle at the rim, faster than the 2 m/s swum within 0.4 of the core.
        Assert.InRange(Whirlpools.Inward(1f, 1f, 1.5f), 0.5f, Whirlpools.Swim);
        Assert.True(Whirlpools.Inward(0.3f, 1f, 1.5f) > Whirlpools.Swim);
        Assert.True(Whirlpools.Inward(0.3f, 0f, 1.5f) < Whirlpools.Swim); // grip 0: only the drift of old
        Assert.True(Whirlpools.GripTest(new System.Collections.Generic.List<string>(), out string grip), grip);
        // The eye's dip as the setting's text gives it: 0.37 m at 1.5 m/s and 0.66 m at 2 m/s, three times that at 3.
        Assert.Equal(0.37f, Whirlpools.EyeDip(1f, 1.5f), 2);
        Assert.Equal(0.66f, Whirlpools.EyeDip(1f, 2f), 2);
        Assert.Equal(1.1f, Whirlpools.EyeDip(3f, 1.5f), 1);
        Assert.Equal(0f, Whirlpools.EyeDip(0f, 2f));
        Assert.Equal(Whirlpools.MostDip, Whirlpools.EyeDip(6f, 5f));
        Assert.True(Whirlpools.FunnelTest(new System.Collections.Generic.List<string>(), out string funnel), funnel);
    }

    // Levels the ground in a square of half-width r round (x, z) to at.y, as a terrain tool does.
    static void Level(Vector3 at, float r)
    {
        var go = new GameObject("level");
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_level = true, m_levelRadius = r, m_square = true };
        go.SetActive(true);
    }

    [Fact]
    public void AFastSlotPullsASwimmerUnderNowAndThenButOpenWaterNever()
    {
        using var calm = new Calm();
        Start.World();
        With(CurrentField.Speed, 2.4f, () => // a river at twice the usual pace: past the 2 m/s a slot pulls in full at
        {
            Vector2 flow = InRiver(Reach.x, Reach.y);
            Vector2 down = flow.normalized;
            Player player = Player.m_localPlayer;
            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 upstream = new Vector3(Reach.x - down.x * 10f, 27f, Reach.y - down.y * 10f);
            // Held in the reach (put back upstream every 3 s): true while a pull holds the swimmer under.
            bool Pulled(int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    if (i % 30 == 0) { body.position = upstream; player.transform.position = upstream; }
                    Run(0.1f);
                    if (body.linearVelocity.y < -1f) return true;
                }
                return false;
            }
            // The open river, its banks 15 m off: nothing pulls however fast it runs.
            Assert.False(Pulled(150));
            // A slot dug through the reach: banks a metre over the water, a channel about 4 m wide and 4 deep.
            Level(new Vector3(Reach.x, 32.5f, Reach.y), 14f);
            for (float d = -14f; d <= 14f; d += 1f) Level(new Vector3(Reach.x + down.x * d, 26.3f, Reach.y + down.y * d), 1.5f);
            for (int i = 0; i < 20; i++) { Time.realtimeSinceStartup += 0.6f; Start.Frames(1); Thread.Sleep(10); } // the field takes in the new ground
            With(Strid.Strength, 0f, () => Assert.False(Pulled(100)));
            Assert.True(Pulled(1500), "never pulled under in the slot");
        });
    }
}
