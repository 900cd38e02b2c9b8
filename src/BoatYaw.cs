using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

// Boats turn with the water: the end of the hull in the faster stream is carried further, so a boat lying
// across a river swings to lie along it, and one held at its bow (anchored, or aground there) swings to
// lie head to the current. On the owner's machine, while someone is aboard, as the current's own carry.
[HarmonyPatch]
static class BoatYaw
{
    internal static ConfigEntry<float> Strength;

    sealed class Given { public float Value, At; }

    static readonly ConditionalWeakTable<Ship, Given> given = new();

    // How fast a held boat swings head to the current, per m/s of current, in radians a second at a right angle.
    const float Vane = 0.15f;

    internal static void Bind(ConfigFile config) => Strength = config.Bind("Currents", "BoatYaw", 1f,
        "How strongly the current turns boats with someone aboard: where the water runs faster at one end of the hull than at the other (a bend, the edge of a stream, an eddy), the boat swings, and a boat held at anchor or aground swings to lie head to the current. 0 = none, up to 3.");

    // The hull's ends: half its float collider's length fore and aft of the centre of mass.
    static float HalfLength(BoxCollider col) => 0.5f * Math.Abs(col.size.z * col.transform.lossyScale.z);

    /// <summary>
    /// A boat held where it is: at anchor (BoatAnchor), or its keel on the ground at the bow, the
    /// middle or the stern.
    /// </summary>
    internal static bool Moored(Ship ship, Rigidbody body, BoxCollider col)
    {
        if (BoatAnchor.Holds(ship)) return true;
        if (body == null || col == null || ZoneSystem.instance == null) return false;
        var keel = col.bounds.min.y;
        var com = body.worldCenterOfMass;
        var along = ship.transform.forward * HalfLength(col);
        foreach (var at in new[] { com + along, com, com - along })
            if (ZoneSystem.instance.GetGroundHeight(at) >= keel - 0.2f) return true;
        return false;
    }

    // First in the boat's step: the turn given last step is taken back, so it doesn't pile up in the spin.
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void TakeBack(Ship __instance, Rigidbody ___m_body)
    {
        if (___m_body == null || !given.TryGetValue(__instance, out var last) || last.Value == 0) return;
        // Only last step's turn goes back; an older one, or one given while another machine owned
        // the boat, is just forgotten.
        if (Time.fixedTime - last.At < 1.5f * Time.fixedDeltaTime && __instance.IsOwner())
            ___m_body.angularVelocity -= new Vector3(0, last.Value, 0);
        last.Value = 0;
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate)), HarmonyPostfix]
    static void Turn(Ship __instance, Rigidbody ___m_body, List<Player> ___m_players)
    {
        var strength = CurrentPush.Factor(Strength.Value);
        var col = __instance.m_floatCollider;
        if (strength <= 0 || ___m_body == null || col == null || !__instance.IsOwner() || !CurrentPush.Aboard(__instance, ___m_players)) return;
        var com = ___m_body.worldCenterOfMass;
        // Clear of the water, nothing turns it.
        if (com.y - Floating.GetLiquidLevel(com, 1, LiquidType.All) - __instance.m_waterLevelOffset > __instance.m_disableLevel) return;
        var half = HalfLength(col);
        if (half < 0.5f) return;
        var forward = __instance.transform.forward;
        var right = new Vector2(forward.z, -forward.x);
        var along = forward * half;
        CurrentPush.Flow(com + along, out var bow);
        CurrentPush.Flow(com - along, out var stern);
        // The water across the hull at the bow less at the stern, over the hull's length: the spin
        // that keeps both ends going with their water. Positive turns the bow to starboard.
        var spin = (Vector2.Dot(bow, right) - Vector2.Dot(stern, right)) / (2 * half);
        if (__instance.GetSpeedSetting() == Ship.Speed.Stop && Moored(__instance, ___m_body, col))
        {
            // Held: the bow swings into the current, faster the faster it runs.
            var flow = (bow + stern) * 0.5f;
            if (flow.sqrMagnitude > 1e-4f)
            {
                var heading = new Vector2(forward.x, forward.z);
                var off = Vector2.SignedAngle(-flow, heading) * Mathf.Deg2Rad;
                spin += Vane * flow.magnitude * Mathf.Sin(off);
            }
        }
        spin *= strength;
        if (spin == 0 || float.IsNaN(spin)) return;
        ___m_body.angularVelocity += new Vector3(0, spin, 0);
        var last = given.GetOrCreateValue(__instance);
        last.Value = spin;
        last.At = Time.fixedTime;
    }
}
