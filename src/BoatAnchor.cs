using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

// A boat set to stop in water shallow enough drops anchor at its bow: the current and the waves carry it no
// further than its rope lets it, it swings round the anchor (BoatYaw), and the anchor comes up when the sail
// is set again. On the owner's machine, where the boat's physics runs.
[HarmonyPatch]
static class BoatAnchor
{
    internal static ConfigEntry<bool> Enabled;

    sealed class Anchor { public Vector2 At; public float Rope; }

    static readonly ConditionalWeakTable<Ship, Anchor> anchors = new();

    // The deepest water an anchor reaches the bottom in, and the rope paid out: twice the depth, at least this.
    const float Deepest = 30f, ShortestRope = 4f;

    internal static void Bind(ConfigFile config) => Enabled = config.Bind("Currents", "BoatAnchor", true,
        "A boat set to stop in water up to 30 m deep drops anchor at its bow: the current and the waves carry it no further than the rope (twice the depth) lets it, it swings to lie head to the current, and the anchor comes up when you set sail. Off = a stopped boat drifts with the water.");

    /// <summary>Whether the boat lies at anchor now.</summary>
    internal static bool Holds(Ship ship) => ship != null && Enabled != null && Enabled.Value && anchors.TryGetValue(ship, out _);

    // Last in the boat's step, after the current and the waves have given it their push.
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate)), HarmonyPostfix, HarmonyPriority(Priority.Low)]
    static void Hold(Ship __instance, Rigidbody ___m_body)
    {
        if (___m_body == null || !__instance.IsOwner()) return;
        if (!Enabled.Value || __instance.GetSpeedSetting() != Ship.Speed.Stop)
        {
            // Sail set: the anchor comes up.
            anchors.Remove(__instance);
            return;
        }
        var col = __instance.m_floatCollider;
        var half = col != null ? 0.5f * Math.Abs(col.size.z * col.transform.lossyScale.z) : 0;
        var bow = ___m_body.worldCenterOfMass + __instance.transform.forward * half;
        if (!anchors.TryGetValue(__instance, out var anchor))
        {
            if (ZoneSystem.instance == null) return;
            var level = Floating.GetLiquidLevel(bow, 1, LiquidType.All);
            var depth = level - ZoneSystem.instance.GetGroundHeight(bow);
            // Afloat in water the anchor reaches: it goes down under the bow.
            if (!(depth > 0.3f) || depth > Deepest || bow.y - level > __instance.m_disableLevel) return;
            anchor = new Anchor { At = new Vector2(bow.x, bow.z), Rope = Math.Max(ShortestRope, 2 * depth) };
            anchors.Add(__instance, anchor);
        }
        // At the rope's end, the bow goes no further out: its way outward is taken off.
        var out_ = new Vector2(bow.x, bow.z) - anchor.At;
        var reach = out_.magnitude;
        if (reach <= anchor.Rope || reach < 1e-3f) return;
        var away = out_ / reach;
        var v = ___m_body.linearVelocity;
        var outward = v.x * away.x + v.z * away.y;
        // A little pull back in as well, so a boat past its rope (from a gust, or a push) comes back to it.
        var back = Math.Max(outward, 0) + Math.Min(reach - anchor.Rope, 1f) * 0.5f;
        ___m_body.linearVelocity = new Vector3(v.x - away.x * back, v.y, v.z - away.y * back);
    }
}
