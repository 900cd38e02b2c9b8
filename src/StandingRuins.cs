/*
 * A Harmony postfix on WearNTear's support check reports world-placed pieces as supported, so Bind
 * must set Enabled before the patch first runs.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Riverheim;

namespace Dalvavo
{
    // Pieces the world placed itself (no builder recorded) are treated as supported, so
    // locations hanging over lower ground don't crumble. Player-built pieces are left alone.
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    static class StandingRuins
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = config.Bind("World", "StandingRuins", true,
                "Stonework the world placed (ruins, towers, the pieces of other locations: anything with no builder recorded) " +
                "never collapses for lack of support. On steep, cliffed worlds a location's edge can hang over ground lower than " +
                "it was made for, and the game would crumble it as soon as a player came near. What players build keeps the game's " +
                "building physics. Works on any world, Riverheim's or not; on a server, the server's value applies to everyone.");
        }

        static void Postfix(WearNTear __instance, ref bool __result)
        {
            // Pieces the game already finds supported, or a disabled setting, keep the original
            // result.
            if (__result || !Enabled.Value) return;
            var nview = __instance.GetComponent<ZNetView>();
            // With no valid network view there is no stored data to read a builder from, so the
            // result stays false.
            if (nview == null || !nview.IsValid()) return;
            // Any nonzero creator id marks a player-built piece; a missing id reads as 0 and
            // counts as world-placed.
            if (nview.GetZDO().GetLong(ZDOVars.s_creator, 0) != 0) return;
            __result = true;
        }
    }
}
