/*
 * Scales the local player's stamina cost for swimming by how the stroke lines up with the current,
 * in three steps around one Player.OnSwimming call. The prefix Measure works out the factor and
 * remembers the player's SEMan. The postfix on SEMan.ModifySwimStaminaUsage multiplies the cost
 * for that SEMan only. The finalizer then clears it so no other SEMan or later call picks up a
 * stale factor.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // The local player's swimming stamina, scaled by how much of the stroke goes with or against
    // the current.
    [HarmonyPatch]
    internal static class SwimEffort
    {
        internal static ConfigEntry<float> With;
        internal static ConfigEntry<float> Against;

        private static SEMan swimmer;
        private static float scale = 1f;

        internal static void Bind(ConfigFile config)
        {
            With = config.Bind("Currents", "SwimWithCurrent", 1f, "Swimming with the current costs this times the usual stamina (1 = the same, as in real water: the current changes where a stroke takes you, not what it costs). In full swimming straight downstream in a current as fast as you swim, less in a slower one or across it; 0.85 makes going with a river a little easier (0 to 3).");
            Against = config.Bind("Currents", "SwimAgainstCurrent", 1f, "Swimming against the current costs this times the usual stamina (1 = the same). In full swimming straight into a current as fast as you swim, less in a slower one or across it; 1.25 makes fighting a river a little harder (0 to 3).");
        }

        [HarmonyPatch(typeof(Player), "OnSwimming")]
        [HarmonyPrefix]
        private static void Measure(Player __instance, Vector3 targetVel)
        {
            // Cleared first, so any early return leaves the cost untouched.
            swimmer = null;
            float with = Setting(With.Value);
            float against = Setting(Against.Value);
            if (with == 1f && against == 1f || __instance != Player.m_localPlayer) return;
            var stroke = new Vector2(targetVel.x, targetVel.z);
            float speed = stroke.magnitude;
            if (speed < 0.1f || !CurrentPush.Flow(__instance.transform.position, out Vector2 current)) return;
            // Share is the current's speed along the stroke as a fraction of the stroke's own
            // speed, clamped to ±1. Swimming at 2 straight downstream in a current of 1 gives 0.5,
            // so SwimWithCurrent 0.85 yields 0.925. Swimming straight into a current as fast as
            // the stroke gives -1 and the full SwimAgainstCurrent.
            float share = Mathf.Clamp(Vector2.Dot(stroke, current) / (speed * speed), -1f, 1f);
            scale = share >= 0f ? 1f + (with - 1f) * share : 1f + (against - 1f) * -share;
            swimmer = __instance.GetSEMan();
        }

        [HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage")]
        [HarmonyPostfix]
        private static void Scale(SEMan __instance, ref float staminaUse)
        {
            if (swimmer != null && __instance == swimmer)
                staminaUse *= scale;
        }

        [HarmonyPatch(typeof(Player), "OnSwimming")]
        [HarmonyFinalizer]
        private static void Done()
        {
            swimmer = null;
        }

        private static float Setting(float value)
        {
            // NaN counts as 1; any other value is clamped to 0 to 3.
            return float.IsNaN(value) ? 1f : Mathf.Clamp(value, 0f, 3f);
        }
    }
}
