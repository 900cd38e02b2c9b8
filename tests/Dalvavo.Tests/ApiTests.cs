using System;
using System.Collections.Generic;
using Dalvavo.Api;
using UnityEngine;
using Xunit;
using static Start;

// The public API called as another plugin would: after the world has loaded and the field is built, at places
// where the answer is known from the stand-in's terrain (the rivers run outward from inland to the coast).
public class ApiTests
{
    const string Seed = "DalvavoTest";

    // The lowest point of the bed across river 0 at `share` of its length, and the river's way down.
    // A fifth of the way down the river outruns the tide, which turns the stream further down.
    static Vector3 RiverPoint(float share, out Vector2 down)
    {
        var ground = new WorldGenerator(new World("Dalvavo", Seed));
        var r = ground.GetRivers()[0];
        down = (r.p1 - r.p0).normalized;
        Vector2 side = new Vector2(-down.y, down.x), mid = r.p0 + (r.p1 - r.p0) * share, best = mid;
        float low = float.MaxValue;
        for (float a = -80f; a <= 80f; a += 0.5f)
        {
            Vector2 p = mid + side * a;
            float h = ground.GetHeight(p.x, p.y);
            if (h < low) { low = h; best = p; }
        }
        return new Vector3(best.x, 29f, best.y);
    }

    // A new world with the player standing at `at`, run until the field has water there (it is built
    // around the player on a worker thread).
    static void WorldAt(Vector3 at)
    {
        Start.World(Seed, x: at.x, z: at.z);
        WaitFor(() => DalvavoApi.Sample(at).InWater, "the water there", 40, 0.02f, 0.1f);
    }

    // Past the API's quiet minute after a world change, when it starts raising events.
    static void PastQuiet()
    {
        Time.realtimeSinceStartup += 61f;
        Start.Frames(1);
    }

    static float Along(Vector3 a, Vector3 b, Vector2 down) => (b.x - a.x) * down.x + (b.z - a.z) * down.y;

    [Fact]
    public void ReadyOnlyOnceTheNewWorldsFieldIsBuilt()
    {
        Start.World(Seed);
        Assert.False(DalvavoApi.Ready);
        WaitFor(() => DalvavoApi.Ready, "the API", 40, 0.02f, 0.1f);
        Assert.True(DalvavoApi.Ready);
    }

    [Fact]
    public void ASampleOnTheRiverRunsDownstreamAndALineOfSamplesKeepsItsStep()
    {
        Vector3 at = RiverPoint(0.2f, out Vector2 down);
        WorldAt(at);
        FlowSample s = DalvavoApi.Sample(at);
        Assert.True(s.InWater);
        Assert.Equal(at, s.Position);
        Assert.True(s.Kind == WaterKind.River && s.Source == WaterSource.RiverChannel,
            $"{s.Kind} {s.Source}, speed {s.Speed}, tidal stream {s.TidalStream}, white {s.Whiteness}");
        Assert.True(s.Depth > 1f, "depth " + s.Depth);
        Assert.True(s.Speed > 0.05f && Vector2.Dot(new Vector2(s.Velocity.x, s.Velocity.z).normalized, down) > 0.3f, "velocity " + s.Velocity);
        Assert.Equal(s.Speed / Mathf.Sqrt(9.81f * Math.Max(s.Depth, 0.5f)), s.Froude, 4);
        Assert.InRange(s.SurfaceHeight, 29f, 31f);
        Assert.True(s.Discharge > 0f);

        // Up on the land there is no water, and the sample keeps only its position.
        Vector3 land = at + new Vector3(down.y, 0f, -down.x) * 300f;
        FlowSample dry = DalvavoApi.Sample(land);
        Assert.False(dry.InWater);
        Assert.Equal(Vector3.zero, dry.Velocity);

        Vector3 to = at + new Vector3(down.x, 0f, down.y) * 120f;
        var into = new List<FlowSample>();
        // 120 m at a step of 50 is 3 parts: 4 samples, at 0, 40, 80 and 120 m.
        Assert.Equal(4, DalvavoApi.SampleAlong(at, to, 50f, into));
        Assert.Equal(at, into[0].Position);
        Assert.Equal(to, into[3].Position);
        Assert.Equal(40f, Vector3.Distance(into[0].Position, into[1].Position), 2);
        Assert.True(into[0].InWater);
        // A NaN step is read as 50, a step under 1 as 1; no list gives nothing; a point gives one sample.
        Assert.Equal(4, DalvavoApi.SampleAlong(at, to, float.NaN, new List<FlowSample>()));
        Assert.Equal(6, DalvavoApi.SampleAlong(at, at + new Vector3(5f, 0f, 0f), 0f, new List<FlowSample>()));
        Assert.Equal(0, DalvavoApi.SampleAlong(at, to, 50f, null));
        Assert.Equal(1, DalvavoApi.SampleAlong(at, at, 50f, new List<FlowSample>()));
    }

    [Fact]
    public void LevelVelocityAndPowerDensityAgreeWithTheSample()
    {
        Vector3 at = RiverPoint(0.2f, out Vector2 down);
        WorldAt(at);
        FlowSample s = DalvavoApi.Sample(at);
        Assert.Equal(s.SurfaceHeight, DalvavoApi.WaterLevel(at), 3);
        Vector3 v = DalvavoApi.Velocity(at);
        Assert.Equal(s.Velocity.x, v.x, 4);
        Assert.Equal(s.Velocity.z, v.z, 4);
        Assert.Equal(0.5f * 1000f * Mathf.Pow(v.magnitude, 3f), DalvavoApi.KineticPowerDensity(at), 2);
        Assert.True(DalvavoApi.KineticPowerDensity(at) > 0f);

        Vector3 land = at + new Vector3(down.y, 0f, -down.x) * 300f;
        Assert.Equal(Vector3.zero, DalvavoApi.Velocity(land));
        Assert.Equal(0f, DalvavoApi.KineticPowerDensity(land));
    }

    [Fact]
    public void TheSeaCurrentFlowsOffshoreAndIsNoneOnLand()
    {
        Vector3 river = RiverPoint(0.2f, out Vector2 down);
        var ground = new WorldGenerator(new World("Dalvavo", Seed));
        Vector2 off = ground.GetRivers()[0].p1 + down * 600f;
        Vector3 sea = new Vector3(off.x, 29f, off.y);
        Start.World(Seed, x: sea.x, z: sea.z);
        // The sea is solved on a worker thread, after the rivers.
        WaitFor(() => DalvavoApi.SeaCurrent(sea) != Vector3.zero, "the sea's current", 60, 0.02f, 0.1f);
        Assert.InRange(DalvavoApi.SeaCurrent(sea).magnitude, 0.01f, 3f);
        Assert.Equal(0f, DalvavoApi.SeaCurrent(sea).y);
        Vector3 land = river + new Vector3(down.y, 0f, -down.x) * 300f;
        Assert.Equal(Vector3.zero, DalvavoApi.SeaCurrent(land));
    }

    [Fact]
    public void OpenSeaTakesFullWavesTheShallowRiverLessAndNothingIsFrozenInSummer()
    {
        // The wave factor is read off the sea's sheets, which load round the player.
        Vector3 river = RiverPoint(0.2f, out Vector2 down);
        WorldAt(river);
        Assert.InRange(DalvavoApi.WaveFactor(river), 0.01f, 0.99f);
        Assert.Equal(0f, DalvavoApi.WaveShelter(river));
        Assert.False(DalvavoApi.IsFrozen(river));

        Vector2 off = new WorldGenerator(new World("Dalvavo", Seed)).GetRivers()[0].p1 + down * 600f;
        Vector3 sea = new Vector3(off.x, 29f, off.y);
        Start.World(Seed, x: sea.x, z: sea.z);
        Start.Frames(5);
        Assert.Equal(1f, DalvavoApi.WaveFactor(sea), 3);
        Assert.Equal(0f, DalvavoApi.WaveShelter(sea));
    }

    [Fact]
    public void DownstreamRunsTowardTheMouthAtTheCoast()
    {
        // Below the stream's join: the direction is the river line's, whatever the tide does.
        Vector3 at = RiverPoint(0.5f, out Vector2 down);
        WorldAt(at);
        Vector3 d = DalvavoApi.DownstreamDirection(at);
        Assert.Equal(1f, d.magnitude, 2);
        Assert.True(Vector2.Dot(new Vector2(d.x, d.z), down) > 0.3f, "down " + d);
        Assert.Equal(-d, DalvavoApi.UpstreamDirection(at));

        // The caller's own entries stay; the path adds up to maxPoints, each at the water's surface.
        var path = new List<Vector3> { Vector3.one };
        Assert.True(DalvavoApi.DownstreamPath(at, 20, path));
        Assert.Equal(Vector3.one, path[0]);
        Assert.InRange(path.Count, 2, 21);
        for (int i = 1; i < path.Count; i++) Assert.Equal(DalvavoApi.WaterLevel(path[i]), path[i].y, 3);
        Assert.True(Along(at, path[path.Count - 1], down) > 0f);

        // The mouth lies near where the river meets the sea, far down from here.
        var r = new WorldGenerator(new World("Dalvavo", Seed)).GetRivers()[0];
        Vector3? mouth = DalvavoApi.RiverMouth(at);
        Assert.NotNull(mouth);
        Assert.True(Vector2.Distance(new Vector2(mouth.Value.x, mouth.Value.z), r.p1) < 500f, "mouth " + mouth);
        // From above the stream's join the walk goes on past the water the stream holds, to the mouth the
        // outlook names there.
        Vector3 above = RiverPoint(0.2f, out _);
        Vector3? far = DalvavoApi.RiverMouth(above);
        Vector2 named = DalvavoApi.Outlook(above).Mouth;
        Assert.True(far.HasValue && Vector2.Distance(new Vector2(far.Value.x, far.Value.z), named) < 20f, "mouth " + far + ", the outlook's " + named);

        Vector3 land = at + new Vector3(down.y, 0f, -down.x) * 300f;
        Assert.Equal(Vector3.zero, DalvavoApi.DownstreamDirection(land));
        Assert.False(DalvavoApi.DownstreamPath(at, 0, new List<Vector3>()));
        Assert.False(DalvavoApi.DownstreamPath(at, 20, null));
    }

    [Fact]
    public void ADriftGoesDownstreamOnePointASecond()
    {
        Vector3 at = RiverPoint(0.2f, out Vector2 down);
        WorldAt(at);
        var drift = new List<Vector3>();
        int n = DalvavoApi.DriftPath(at, 10f, drift);
        // The start and one point per second, unless it comes to a stop or leaves the water.
        Assert.InRange(n, 2, 11);
        Assert.Equal(n, drift.Count);
        Assert.Equal(at.x, drift[0].x);
        Assert.Equal(DalvavoApi.WaterLevel(at), drift[0].y, 3);
        Assert.True(Along(at, drift[n - 1], down) > 0.5f, "end " + drift[n - 1]);
        // 2.5 s is three steps, however far each carries.
        var twice = new List<Vector3>();
        DalvavoApi.DriftPath(at, 2.5f, twice, 2f);
        Assert.InRange(twice.Count, 2, 4);

        Assert.Equal(0, DalvavoApi.DriftPath(at, 0f, drift));
        Assert.Equal(0, DalvavoApi.DriftPath(at, float.NaN, drift));
        Assert.Equal(0, DalvavoApi.DriftPath(at, 10f, drift, float.PositiveInfinity));
        Assert.Equal(0, DalvavoApi.DriftPath(at, 10f, null));
        Assert.Equal(0, DalvavoApi.DriftPath(at + new Vector3(down.y, 0f, -down.x) * 300f, 10f, drift));
        Assert.Equal(n, drift.Count);
    }

    [Fact]
    public void TheOutlookNamesTheRiverItsWidthAndTheSeaItReaches()
    {
        Vector3 at = RiverPoint(0.2f, out Vector2 down);
        WorldAt(at);
        RiverOutlook o = DalvavoApi.Outlook(at);
        Assert.True(o.RiverId >= 0 && o.TrunkRiverId >= 0, "ids " + o.RiverId + " " + o.TrunkRiverId);
        Assert.True(o.ReachesSea);
        Assert.InRange(o.Width, 20f, 120f);
        Assert.True(o.Stage > 0f && o.Discharge > 0f);
        var r = new WorldGenerator(new World("Dalvavo", Seed)).GetRivers()[0];
        Assert.True(Vector2.Distance(o.Mouth, r.p1) < 500f, "mouth " + o.Mouth);
    }

    [Fact]
    public void ATestRainFromAPluginRunsServerWideUntilStopped()
    {
        Vector3 at = RiverPoint(0.2f, out _);
        WorldAt(at);
        PastQuiet();
        var seen = new List<TestRainArgs>();
        Action<TestRainArgs> h = a => seen.Add(a);
        DalvavoApi.TestRainChanged += h;
        try
        {
            Assert.False(DalvavoApi.StartTestRain(0f));
            Assert.False(DalvavoApi.StartTestRain(float.NaN));
            Assert.False(DalvavoApi.TestRain.On);
            string said = Start.Printed(() => Assert.True(DalvavoApi.StartTestRain(9f)));
            Assert.Contains("by a mod (Dalvavo.Tests, through the API)", said);
            TestRainArgs on = DalvavoApi.TestRain;
            Assert.True(on.On);
            Assert.Equal(3f, on.Pulse); // capped
            Assert.True(on.MinutesLeft > 0f);
            Time.realtimeSinceStartup += 1.1f;
            Start.Frames(1);
            Assert.Contains(seen, a => a.On);

            Assert.True(DalvavoApi.StopTestRain());
            Assert.False(DalvavoApi.TestRain.On);
            Time.realtimeSinceStartup += 1.1f;
            Start.Frames(1);
            Assert.False(seen[seen.Count - 1].On);
        }
        finally
        {
            DalvavoApi.TestRainChanged -= h;
            DalvavoApi.StopTestRain();
        }
    }

    [Fact]
    public void OpenRiverIsNoCofferdam()
    {
        Vector3 at = RiverPoint(0.2f, out _);
        Start.World(Seed, x: at.x, z: at.z);
        WaitFor(() => DalvavoApi.Ready, "the API", 40, 0.02f, 0.1f);
        Assert.False(DalvavoApi.Cofferdam(at, out CofferdamArgs state));
        Assert.Equal(default(CofferdamArgs), state);
    }

    [Fact]
    public void AKitDamIsListedFoundAboveAndBelowAndAnnounced()
    {
        Vector3 at = RiverPoint(0.2f, out Vector2 down);
        WorldAt(at);
        PastQuiet();
        var changed = new List<DamArgs>();
        Action<DamArgs> h = a => changed.Add(a);
        DalvavoApi.DamChanged += h;
        try
        {
            WithRights(() => Assert.Contains("kit dam: a ", Start.Type("dalvavo kit dam 3 anyway")));
            var dams = new List<DamArgs>();
            WaitFor(() => { dams.Clear(); return DalvavoApi.Dams(dams) > 0; }, "the dam", 60, 0.02f, 0.1f);
            Assert.Single(dams);
            Vector3 step = new Vector3(down.x, 0f, down.y) * 40f;
            // The pool behind it is worked out next.
            WaitFor(() => DalvavoApi.Dam(at - step, out _), "the dam's pool", 60, 0.02f, 0.1f);
            Time.realtimeSinceStartup += 1.1f;
            Start.Frames(1);
            Assert.Contains(changed, a => a.Id == dams[0].Id);
            Assert.True(DalvavoApi.Dam(at - step, out DamArgs above));
            Assert.Equal(dams[0].Id, above.Id);
            Assert.False(above.Below);
            Assert.True(DalvavoApi.Dam(at + step, out DamArgs below));
            Assert.Equal(dams[0].Id, below.Id);
            Assert.True(below.Below);
            Assert.Equal(0, DalvavoApi.Dams(null));
        }
        finally { DalvavoApi.DamChanged -= h; }
    }

    [Fact]
    public void TheBestDropIsTheMostPowerDownTheRiver()
    {
        Assert.Equal(98100f, DalvavoApi.HydraulicPower(2f, 5f), 1);
        Vector3 at = RiverPoint(0.2f, out Vector2 down);
        WorldAt(at);
        Assert.True(DalvavoApi.BestDrop(at, 200f, out DropArgs drop));
        Assert.True(drop.Head > 0f && drop.Flow > 0f);
        Assert.Equal(DalvavoApi.HydraulicPower(drop.Flow, drop.Head), drop.Power, 0);
        Assert.True(drop.Intake.y > drop.Outlet.y);
        Assert.False(DalvavoApi.BestDrop(at, 0f, out _));
        Assert.False(DalvavoApi.BestDrop(at, float.NaN, out _));

        // The head between two points in the river is the fall of the surface between them; dry ground has none.
        Vector3 step = new Vector3(down.x, 0f, down.y) * 40f;
        float head = DalvavoApi.Head(at - step, at + step);
        Assert.Equal(DalvavoApi.Sample(at - step).SurfaceHeight - DalvavoApi.Sample(at + step).SurfaceHeight, head, 4);
        Assert.True(float.IsNaN(DalvavoApi.Head(at, at + new Vector3(down.y, 0f, -down.x) * 300f)));
        // No dam, no dam work.
        Assert.False(DalvavoApi.Work(at, out _));
    }

    [Fact]
    public void AGateOpeningIsWrittenOnTheDoorClampedOrLeftToTheDoor()
    {
        Vector3 at = RiverPoint(0.2f, out _);
        WorldAt(at);
        // Made under the world's root, so they go with the world.
        GameObject gate = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_gate"), at, Quaternion.identity);
        gate.transform.SetParent(GameStart.Root.transform);
        ZNetView view = gate.GetComponent<ZNetView>();
        Assert.True(DalvavoApi.SetGateOpening(view, 0.4f));
        Assert.Equal(0.4f, view.GetZDO().GetFloat(Dalvavo.Cofferdams.GateSetting, 9f), 4);
        // Clamped to 0..1; NaN or negative hands the gate back to the door's own state.
        Assert.True(DalvavoApi.SetGateOpening(view, 7f));
        Assert.Equal(1f, view.GetZDO().GetFloat(Dalvavo.Cofferdams.GateSetting, 9f), 4);
        Assert.True(DalvavoApi.SetGateOpening(view, float.NaN));
        Assert.Equal(-1f, view.GetZDO().GetFloat(Dalvavo.Cofferdams.GateSetting, 9f), 4);

        // No view, or a view with no door.
        Assert.False(DalvavoApi.SetGateOpening(null, 0.5f));
        GameObject wood = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), at, Quaternion.identity);
        wood.transform.SetParent(GameStart.Root.transform);
        Assert.False(DalvavoApi.SetGateOpening(wood.GetComponent<ZNetView>(), 0.5f));
        // Nor inside someone else's ward; the door keeps what it had.
        var ward = new GameObject("guard_stone");
        ward.transform.SetParent(GameStart.Root.transform);
        ward.transform.position = at;
        ward.AddComponent<PrivateArea>();
        Assert.False(DalvavoApi.SetGateOpening(view, 0.5f));
        Assert.Equal(-1f, view.GetZDO().GetFloat(Dalvavo.Cofferdams.GateSetting, 9f), 4);
    }

    [Fact]
    public void WithoutAWorldEveryCallAnswersNeutral()
    {
        Vector3 at = RiverPoint(0.2f, out _);
        Start.World(Seed);
        GameStart.Forget();
        Start.Frames(1);
        Assert.False(DalvavoApi.Ready);
        Assert.False(DalvavoApi.Sample(at).InWater);
        Assert.Equal(Vector3.zero, DalvavoApi.Velocity(at));
        Assert.Equal(0f, DalvavoApi.TideHeight(at));
        Assert.Equal(1f, DalvavoApi.TideStrength);
        Assert.False(DalvavoApi.DownstreamPath(at, 10, new List<Vector3>()));
        Assert.Null(DalvavoApi.RiverMouth(at));
        Assert.True(float.IsNaN(DalvavoApi.Head(at, at)));
        RiverOutlook o = DalvavoApi.Outlook(at);
        Assert.Equal(-1, o.RiverId);
        Assert.Equal(-1f, o.MinutesToOverBanks);
        Assert.False(DalvavoApi.StartTestRain(1f));
    }

    // The tide held at its turns and strengths shows in the queries.
    [Fact]
    public void TideHoldsShowInPhaseHeightTurnAndSpringNeap()
    {
        Vector3 at = RiverPoint(0.2f, out _);
        WorldAt(at);
        WithRights(() =>
        {
            try
            {
                // The phase follows the stream: held at full flood and then at full ebb, it only changes sign.
                Start.Type("dalvavo tide flood");
                float flood = DalvavoApi.TidePhase(at);
                float toTurn = DalvavoApi.MinutesToTideTurn(at);
                Start.Type("dalvavo tide ebb");
                Assert.True(flood > 0.5f, "flood " + flood);
                Assert.Equal(-flood, DalvavoApi.TidePhase(at), 2);
                // Half a cycle apart, so the next turn is as far from either.
                Assert.True(toTurn > 0f, "to turn " + toTurn);
                Assert.Equal(toTurn, DalvavoApi.MinutesToTideTurn(at), 1);

                // The level is the cosine's: higher at high water than at low.
                Start.Type("dalvavo tide high");
                float high = DalvavoApi.TideHeight(at);
                Start.Type("dalvavo tide low");
                float low = DalvavoApi.TideHeight(at);
                Assert.True(high > low + 0.5f, high + " / " + low);

                Start.Type("dalvavo tide spring");
                Assert.True(DalvavoApi.TideStrength > 1f, "spring strength " + DalvavoApi.TideStrength);
                Assert.True(DalvavoApi.SpringTides);
                Assert.False(DalvavoApi.NeapTides);
                Start.Type("dalvavo tide neap");
                Assert.True(DalvavoApi.TideStrength < 1f, "neap strength " + DalvavoApi.TideStrength);
                Assert.True(DalvavoApi.NeapTides);
                Assert.False(DalvavoApi.SpringTides);
            }
            finally { Start.Type("dalvavo tide off"); }
        });
    }

    // The tide's events wait out the quiet minute, and a failing handler doesn't stop the others.
    [Fact]
    public void TideEventsWaitOutTheQuietMinuteAndHandlersStandAlone()
    {
        // Right after the world starts, within the quiet minute (waiting for the field would eat into it).
        Vector3 at = RiverPoint(0.2f, out _);
        Start.World(Seed, x: at.x, z: at.z);
        var turns = new List<TideTurnedArgs>();
        Action<TideTurnedArgs> bad = a => throw new InvalidOperationException("boom");
        Action<TideTurnedArgs> good = a => turns.Add(a);
        DalvavoApi.TideTurned += bad;
        DalvavoApi.TideTurned += good;
        WithRights(() =>
        {
            try
            {
                Start.Type("dalvavo tide flood");
                Time.realtimeSinceStartup += 1.1f;
                Start.Type("dalvavo tide ebb");
                Time.realtimeSinceStartup += 1.1f;
                Start.Frames(1);
                Assert.Empty(turns); // still within the minute after the world loaded

                PastQuiet();
                string said = Start.Printed(() =>
                {
                    Start.Type("dalvavo tide flood");
                    Time.realtimeSinceStartup += 1.1f;
                    Start.Frames(1);
                });
                // From ebb to flood passes low water; the throwing handler doesn't stop the other.
                Assert.Single(turns);
                Assert.False(turns[0].HighWater);
                Assert.True(turns[0].MinutesToNextTurn > 0f);
                Assert.Contains("api: a TideTurned handler failed (boom)", said);
                Assert.Equal(FloodStage.Normal, DalvavoApi.Flood);
            }
            finally
            {
                DalvavoApi.TideTurned -= bad;
                DalvavoApi.TideTurned -= good;
                Start.Type("dalvavo tide off");
            }
        });
    }
}
