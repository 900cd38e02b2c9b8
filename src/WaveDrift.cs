using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

[HarmonyPatch]
static class WaveDrift
{
    internal static ConfigEntry<float> Strength;

    static readonly ConditionalWeakTable<Component, Look> looks = new();
    static readonly ConditionalWeakTable<Ship, Given> given = new();
    static readonly AccessTools.FieldRef<Floating, float> floatDamping = AccessTools.FieldRefAccess<Floating, float>("m_damping");
    static readonly AccessTools.FieldRef<Floating, float> floatForceDistance = AccessTools.FieldRefAccess<Floating, float>("m_forceDistance");
    static readonly Func<Floating, float> floatDepth = FloatDepth();
    const float Omega = 0.5f, Gravity = 9.81f, MeanSquare = 0.063f, Refresh = 0.25f;

    sealed class Look { public Vector2 Drift; public float Surf, Next; }
    sealed class Given { public Vector2 Value; public float At; }

    internal static void Bind(ConfigFile config) => Strength = config.Bind("Currents", "WaveDrift", 1f,
        "Floating things, and small boats a little, drift slowly the way the waves run: downwind on open water, turning in toward the shore over the shallows as the waves do, so with the wind onshore driftwood, wreckage and felled logs wash up; in the surf, where the waves break, swimmers are pushed the way the waves run too. 1 = the drift Valheim's own waves would carry (it grows with the wave height squared): in a full gale about 0.05 m/s far out, up to 0.3 m/s over about 10 m of water, 0.07-0.1 m/s in the last metre or two; a quarter of that at half wind. 0 = none, up to 3.");

    static Func<Floating, float> FloatDepth()
    {
        var m = AccessTools.Method(typeof(Floating), "GetFloatDepth");
        // Binding failure yields null instead of throwing, and the item patch then does nothing.
        return m == null ? null : (Func<Floating, float>)Delegate.CreateDelegate(typeof(Func<Floating, float>), m, false);
    }

    // Linear wave theory at this place: the deep-water wave that would be there, slowed as the depth gets
    // small, and the drift it carries, bent toward the shore over the shallows.
    internal static bool At(Vector3 at, out Vector2 drift, out float surf)
    {
        drift = Vector2.zero;
        surf = 0;
        if (Strength.Value <= 0 || !CurrentField.Enabled.Value || EnvMan.instance == null || (Stage.Frozen && !OpenWater.Open(at))) return false;
        // The ramp runs over OpenAt from 0 to 0.25, reusing Refresh's value.
        var open = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, Refresh, CurrentField.OpenAt(at)));
        if (open <= 0 || !CurrentField.WaterDepth(at, out var depth) || depth < 0.1f || LakeWind.OverSea(at, out _)) return false;
        var wind = EnvMan.instance.GetWindDir();
        var heading = new Vector2(wind.x, wind.z);
        var speed = EnvMan.instance.GetWindIntensity();
        if (heading.sqrMagnitude < 1e-6f || speed <= 0) return false;
        heading.Normalize();
        // Waves grow with depth up to 10 m, then stay full size.
        var shelter = Mathf.Clamp01(depth / 10);
        var sea = TideLevels.SeaSheet(at);
        if (sea != null) shelter = Math.Min(shelter, sea.Depth(at));
        var wave = 8 * speed * shelter * (1 - WorldGenerator.DeepNorthWaveFade(at.x, at.z));
        if (wave <= 0) return false;
        var k = WaveNumber(depth);
        // The cap at 6 keeps cosh(2h) from overflowing a float, and past it the ratio already
        // equals 1 to float precision. The 0.1 m depth floor keeps sinh away from zero.
        var h = Math.Min(k * depth, 6);
        var sinh = (float)Math.Sinh(h);
        // This is the surface Stokes drift, with 0.5 matching Omega. In deep water cosh(2h)/(2
        // sinh²h) tends to 1, so a full gale (wave 8) gives 0.5 × 0.0255 × 0.063 × 64 ≈ 0.05 m/s.
        // At 10 m depth, k ≈ 0.052 and the ratio ≈ 2.7, which gives about 0.28 m/s.
        var group = 0.5f * k * MeanSquare * wave * wave * (float)Math.Cosh(2 * h) / (2 * sinh * sinh);
        // Strength above 3 acts as 3 here.
        drift = Refracted(at, heading, (float)Math.Tanh(h)) * (group * open * Math.Min(Strength.Value, 3));
        // In the shallows wave/depth is 0.8 × wind × fade. Full wind then gives full surf, and
        // half wind (0.4) gives none.
        surf = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.4f, 0.8f, wave / depth));
        return true;
    }

    // The dispersion relation w^2 = g k tanh(k H), approximated explicitly:
    // k = k0 / tanh((k0 H)^(3/4))^(2/3) with k0 = w^2/g.
    static float WaveNumber(float depth)
    {
        var target = Mathf.Pow(Omega * Omega * depth / Gravity, 0.75f);
        return Omega * Omega / Gravity / Mathf.Pow((float)Math.Tanh(target), 2.0f / 3);
    }

    // The heading bent toward the depth gradient, the way the crests bend onto a shoal; `slowed` is tanh(kH),
    // which trims a glancing wave's speed along the heading to that of a real slowed crest.
    static Vector2 Refracted(Vector3 at, Vector2 heading, float slowed)
    {
        const float step = 4;
        var gradient = new Vector2(DepthAt(at.x + step, at.z) - DepthAt(at.x - step, at.z),
            DepthAt(at.x, at.z + step) - DepthAt(at.x, at.z - step)) / (2 * step);
        if (gradient.sqrMagnitude < 1e-4f) return heading;
        var shoreward = -gradient.normalized;
        var toShore = Vector2.Dot(heading, shoreward);
        // A heading already running offshore is not bent.
        if (toShore <= 0) return heading;
        var along = heading - shoreward * toShore;
        var ride = along * slowed;
        // Ride is perpendicular to shoreward and at most 1 long, so the result stays a unit
        // vector.
        return shoreward * Mathf.Sqrt(Math.Max(0, 1 - ride.sqrMagnitude)) + ride;
    }

    /// <summary>
    /// Off-water points read as depth 0, so the gradient points toward land.
    /// </summary>
    static float DepthAt(float x, float z) => CurrentField.WaterDepth(new Vector3(x, 0, z), out var depth) ? depth : 0;

    // The drift and the surf at a thing's own place, refreshed a few times a second per thing, so between
    // refreshes it costs only the lookup.
    internal static Vector2 Cached(Component thing, Vector3 at, out float surf)
    {
        var look = looks.GetOrCreateValue(thing);
        var now = Time.fixedTime;
        // A false result leaves zero drift and zero surf until the next refresh.
        if (now >= look.Next) { look.Next = now + Refresh; At(at, out look.Drift, out look.Surf); }
        surf = look.Surf;
        return look.Drift;
    }

    // Logs and wreckage, on the owner's machine: extra on the body's own velocity.
    [HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate)), HarmonyPostfix]
    static void DriftItem(Floating __instance, Rigidbody ___m_body, ZNetView ___m_nview)
    {
        if (Strength.Value <= 0 || floatDepth == null || ___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || !__instance.HaveLiquidLevel()) return;
        var submerged = floatDepth(__instance);
        if (submerged > 0) return; // clear of the water
        var drift = Cached(__instance, __instance.transform.position, out _);
        if (drift == Vector2.zero) return;
        // Full weight once sunk by the force distance. The floor avoids dividing by zero.
        var weight = Mathf.Clamp01(-submerged / Mathf.Max(floatForceDistance(__instance), 0.0001f));
        var push = drift * Mathf.Clamp01(floatDamping(__instance) * weight);
        ___m_body.linearVelocity += new Vector3(push.x, 0, push.y);
    }

    // Swimmers, on the owner's machine, pushed only in the surf where the waves break.
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming)), HarmonyPostfix]
    static void SurfSwimmer(Character __instance, ZNetView ___m_nview, Rigidbody ___m_body)
    {
        var boost = Mathf.Clamp((__instance.IsPlayer() ? CurrentPush.Players : CurrentPush.Mobs).Value, 0, 3);
        if (Strength.Value <= 0 || boost <= 0 || ___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
        var drift = Cached(__instance, __instance.transform.position, out var surf);
        if (surf <= 0) return;
        var push = drift * (surf * boost);
        ___m_body.AddForce(new Vector3(push.x, 0, push.y), ForceMode.VelocityChange);
    }

    // First in the boat's update: takes back the drift given in the last step, so it does not pile up
    // in the velocity.
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void TakeBack(Ship __instance, Rigidbody ___m_body)
    {
        if (___m_body == null || !given.TryGetValue(__instance, out var last) || last.Value == Vector2.zero) return;
        // Only last step's value is subtracted. Anything older, or given while another machine
        // owned the boat, is just cleared, so it is never taken back twice.
        if (Time.fixedTime - last.At < 1.5f * Time.fixedDeltaTime && __instance.IsOwner())
            ___m_body.linearVelocity -= new Vector3(last.Value.x, 0, last.Value.y);
        last.Value = Vector2.zero;
    }

    // Boats, on the owner's machine while someone is aboard (see CurrentPush.Aboard); shorter boats drift
    // more, and a moored boat at stop is left alone.
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void DriftBoat(Ship __instance, Rigidbody ___m_body, System.Collections.Generic.List<Player> ___m_players)
    {
        var col = __instance.m_floatCollider;
        // The negated comparison also stops on NaN.
        if (!(Strength.Value > 0) || ___m_body == null || col == null || !__instance.IsOwner() || !CurrentPush.Aboard(__instance, ___m_players)) return;
        // Full at 6 m or less, none at 16 m or more, half at 11 m. Abs covers a mirrored scale.
        var boost = Mathf.Clamp(CurrentPush.Boats.Value, 0, 3) * Mathf.InverseLerp(16, 6, Math.Abs(col.size.z * col.transform.lossyScale.z));
        if (!(boost > 0)) return;
        var com = ___m_body.worldCenterOfMass;
        var drift = Cached(__instance, com, out _) * boost;
        // Skipped while the hull sits above its disable level, clear of the water.
        if (drift == Vector2.zero || com.y - Floating.GetLiquidLevel(com, 1, LiquidType.All) - __instance.m_waterLevelOffset > __instance.m_disableLevel) return;
        if (__instance.GetSpeedSetting() == Ship.Speed.Stop && BoatYaw.Moored(__instance, ___m_body, col)) return;
        ___m_body.linearVelocity += new Vector3(drift.x, 0, drift.y);
        var last = given.GetOrCreateValue(__instance);
        last.Value = drift;
        last.At = Time.fixedTime;
    }
}
