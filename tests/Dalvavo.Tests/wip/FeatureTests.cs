using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using Dalvavo;
using UnityEngine;
using Xunit;

public class FeatureTests
{
    // A fast reach of the default seed's sixth river (about 1.4 m/s, 2.7 m deep), running east-south-east.
    static readonly Vector2 Reach = new Vector2(3850.97f, -3049.21f);

    /// <summary>A new world with the player at (x, z), run until the current is known there; gives the current.</summary>
    static Vector2 InRiver(float x, float z)
    {
        Start.World(x: x, z: z);
        return Settle(new Vector3(x, 29f, z));
    }

    // The field is built and its tiles filled on threads of its own, so frames run until it answers here.
    static Vector2 Settle(Vector3 at)
    {
        var clock = Stopwatch.StartNew();
        Vector2 flow;
        while (!CurrentField.TryGet(at, out flow) && clock.ElapsedMilliseconds < 15000)
        {
            Time.realtimeSinceStartup += 0.6f; // the wanted tiles are renewed every half second of realtime
            Start.Frames(1);
            Thread.Sleep(5);
        }
        Assert.True(CurrentField.TryGet(at, out flow), "the current field never answered at " + at);
        return flow;
    }

    /// <summary>Runs a config entry at a value for the length of a test.</summary>
    static void With<T>(ConfigEntry<T> entry, T value, Action run)
    {
        T was = entry.Value;
        entry.Value = value;
        try { run(); }
        finally { entry.Value = was; }
    }

    static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

    static T Place<T>(string prefab, Vector3 at, Quaternion? turn = null) where T : Component
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, turn ?? Quaternion.identity);
        go.SetActive(true);
        return go.GetComponent<T>();
    }

    [Fact]
    public void TheRiverRunsDownstreamAtARiversPace()
    {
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
        Vector2 flow = InRiver(Reach.x, Reach.y);
        Player player = Player.m_localPlayer;
        Assert.True(player.IsSwimming());
        Vector3 from = player.transform.position;
        Start.Frames(50);
        Vector2 moved = Flat(player.transform.position - from);
        Assert.True(Vector2.Dot(moved, flow.normalized) > 0.5f, "moved " + moved + " in a current of " + flow);

        With(CurrentPush.Players, 0f, () =>
        {
            Start.Frames(10); // the drift it had dies away
            from = player.transform.position;
            Start.Frames(50);
            Assert.True(Flat(player.transform.position - from).magnitude < 0.05f);
        });
    }

    [Fact]
    public void AFloatingItemIsCarriedAtTheSurfacesPace()
    {
        Vector2 flow = InRiver(Reach.x, Reach.y);
        var wood = Place<Rigidbody>("Wood", new Vector3(Reach.x, 29.8f, Reach.y));
        Vector3 from = wood.position;
        Start.Frames(100);
        Vector2 moved = Flat(wood.position - from);
        Assert.True(Vector2.Dot(moved, flow.normalized) > 1f, "moved " + moved + " in a current of " + flow);
        // Items at 0: it floats where it lies.
        With(CurrentPush.Items, 0f, () =>
        {
            var still = Place<Rigidbody>("Wood", new Vector3(Reach.x, 29.8f, Reach.y));
            from = still.position;
            Start.Frames(100);
            Assert.True(Flat(still.position - from).magnitude < 0.3f, "moved " + Flat(still.position - from));
        });
    }

    [Fact]
    public void ABoatIsCarriedOnlyWithSomeoneAboard()
    {
        Vector2 flow = InRiver(Reach.x, Reach.y);
        // Sails set, so the anchor stays up; two boats side by side, one manned.
        var empty = Place<Ship>("Karve", new Vector3(Reach.x, 29.6f, Reach.y));
        var manned = Place<Ship>("Karve", new Vector3(Reach.x + 1f, 29.6f, Reach.y + 1f));
        empty.SetSpeedSetting(Ship.Speed.Back);
        manned.SetSpeedSetting(Ship.Speed.Back);
        manned.GetPlayers().Add(Player.m_localPlayer);
        Vector3 emptyFrom = empty.transform.position, mannedFrom = manned.transform.position;
        Start.Frames(100);
        Vector2 carried = Flat(manned.transform.position - mannedFrom), left = Flat(empty.transform.position - emptyFrom);
        Assert.True(Vector2.Dot(carried - left, flow.normalized) > 1f, "manned " + carried + ", empty " + left + ", current " + flow);
    }

    [Fact]
    public void SwimmingAgainstTheCurrentCostsMoreStaminaThanWithIt()
    {
        Vector2 flow = InRiver(Reach.x, Reach.y);
        Player player = Player.m_localPlayer;
        float Spend(Vector2 way)
        {
            player.SetMoveDir(new Vector3(way.x, 0f, way.y));
            float before = player.GetStamina();
            Start.Frames(10);
            return before - player.GetStamina();
        }
        With(SwimEffort.Against, 2f, () => With(SwimEffort.With, 0.5f, () =>
        {
            float against = Spend(-flow.normalized), along = Spend(flow.normalized), across = Spend(new Vector2(-flow.y, flow.x).normalized);
            // The plain cost is 5 a second: 1 for ten frames; across the current it stays that.
            Assert.Equal(1f, across, 2);
            Assert.True(against > 1.3f && along < 0.85f, "against " + against + ", along " + along);
        }));
        // At 1 both ways the stroke costs the same either way.
        Assert.Equal(Spend(-flow.normalized), Spend(flow.normalized), 3);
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
            if (world.GetHeight(p.x, p.y) >= 28.9f) return p;
        }
        throw new InvalidOperationException("no shallows");
    }

    [Fact]
    public void AWaderIsWalkedOffDownstreamAndNotWhenWadingIsOff()
    {
        Vector2 at = Shallows();
        Vector2 flow = InRiver(at.x, at.y);
        Player player = Player.m_localPlayer;
        Start.Frames(5);
        Assert.True(player.InWater() && !player.IsSwimming() && player.IsOnGround(), "not wading at " + player.transform.position);
        Vector3 from = player.transform.position;
        Start.Frames(50);
        Vector2 moved = Flat(player.transform.position - from);
        Assert.True(Vector2.Dot(moved, flow.normalized) > 0.1f, "moved " + moved + " in a current of " + flow + " at depth " + (player.GetLiquidLevel() - from.y));
        Assert.True(moved.magnitude < 0.5f * 1.6f + 0.05f, "faster than half the slowest pace: " + moved);
        With(Wading.Strength, 0f, () =>
        {
            from = player.transform.position;
            Start.Frames(50);
            Assert.True(Flat(player.transform.position - from).magnitude < 0.01f);
        });
    }

    // A karve (its hull 8 m long) at (x, z), the local player aboard.
    static Ship Karve(Vector3 at, Quaternion turn, Ship.Speed speed)
    {
        var ship = Place<Ship>("Karve", at, turn);
        ship.GetComponent<BoxCollider>().size = new Vector3(2.5f, 1f, 8f);
        ship.SetSpeedSetting(speed);
        ship.GetPlayers().Add(Player.m_localPlayer);
        return ship;
    }

    [Fact]
    public void AStoppedBoatAnchorsAndSwingsHeadToTheCurrent()
    {
        Vector2 flow = InRiver(Reach.x, Reach.y);
        // Lying across the river, stopped.
        var across = Quaternion.LookRotation(new Vector3(-flow.y, 0f, flow.x));
        var ship = Karve(new Vector3(Reach.x, 29.6f, Reach.y), across, Ship.Speed.Stop);
        Vector3 from = ship.transform.position;
        float Off() => Vector2.Angle(Flat(ship.transform.forward), -flow);
        float before = Off();
        Start.Frames(500);
        // The rope is twice the depth (2.7 m) and at least 4 m; the bow is 4 m ahead of the middle.
        Assert.True(Flat(ship.transform.position - from).magnitude < 2f * 2.7f + 4f + 1f, "dragged " + Flat(ship.transform.position - from));
        Assert.True(Off() < before - 20f, "turned from " + before + " to " + Off() + " degrees off the current");

        // Without the anchor (and without the yaw) the same boat drifts off with the water and keeps its heading.
        With(BoatAnchor.Enabled, false, () => With(BoatYaw.Strength, 0f, () =>
        {
            var free = Karve(new Vector3(Reach.x + 3f, 29.6f, Reach.y + 3f), across, Ship.Speed.Stop);
            Vector3 start = free.transform.position;
            float heading = Vector2.SignedAngle(Flat(free.transform.forward), flow);
            Start.Frames(250);
            Assert.True(Vector2.Dot(Flat(free.transform.position - start), flow.normalized) > 8f, "drifted " + Flat(free.transform.position - start));
            Assert.Equal(heading, Vector2.SignedAngle(Flat(free.transform.forward), flow), 1);
        }));
    }
}
