using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // The current carries what is in the water: swimmers and swimming creatures, boats with someone
    // aboard, floating items, and other add-ons' rafts. Each is moved on the machine that owns it,
    // by the same current the API reports.
    [HarmonyPatch]
    internal static class CurrentPush
    {
        internal static ConfigEntry<float> Players;
        internal static ConfigEntry<float> Mobs;
        internal static ConfigEntry<float> Boats;
        internal static ConfigEntry<float> Items;

        /// <summary>
        /// The surface runs a little faster than the water's mean, so what floats on it is
        /// carried at this times the current.
        /// </summary>
        private const float Surface = 1.18f;

        /// <summary>
        /// The share of the gap to the current a floating thing or a boat makes up each second.
        /// </summary>
        private const float Grip = 2f;

        private sealed class Given
        {
            public Vector2 Value;
            public float At;
        }

        /// <summary>
        /// What each boat was given in its last step, taken back first in the next, so the carry
        /// never piles up in its velocity. Weak keys: nothing to clear when a boat goes.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, Given> given = new ConditionalWeakTable<Ship, Given>();

        internal static void Bind(ConfigFile config)
        {
            Players = config.Bind("Currents", "Players", 1f, "How strongly the current carries players swimming in it (1 = drifting with the water, as in a real river; 0 = not at all; up to 3).");
            Mobs = config.Bind("Currents", "Mobs", 1f, "How strongly the current carries swimming creatures (0 to 3).");
            Boats = config.Bind("Currents", "Boats", 1f, "How strongly the current carries boats and rafts with someone aboard (0 to 3).");
            Items = config.Bind("Currents", "Items", 1f, "How strongly the current carries floating things: dropped items, logs, wreckage (0 to 3). They ride the surface, a little faster than the water's mean.");
        }

        /// <summary>
        /// A setting as a push's strength: 0 to 3, and NaN as nothing.
        /// </summary>
        internal static float Factor(float setting) => float.IsNaN(setting) ? 0f : Mathf.Clamp(setting, 0f, 3f);

        /// <summary>
        /// The current that carries things here, as the API gives it; false where none runs.
        /// </summary>
        internal static bool Flow(Vector3 at, out Vector2 flow) => Flow(at, out flow, out _);

        /// <summary>
        /// The same, and whether it is another mod's water (a Rivers and Lakes lake) that
        /// carries it rather than Dalvavo's own field.
        /// </summary>
        internal static bool Flow(Vector3 at, out Vector2 flow, out bool other)
        {
            other = false;
            // The field's current counts unless the spot is another mod's water over the sea;
            // there, and where the field has none, that water's drift answers.
            if (CurrentField.TryGet(at, out flow) && !LakeWind.OverSea(at, out _)) return true;
            return other = LakeWind.TryGet(at.x, at.z, at.y, out flow, out _);
        }

        /// <summary>
        /// Someone is on board: only then is a boat carried (a boat left alone stays where it was
        /// moored or beached).
        /// </summary>
        internal static bool Aboard(Ship ship, List<Player> players)
        {
            if (ship == null || players == null) return false;
            foreach (Player p in players)
                if (p != null) return true;
            return false;
        }

        /// <summary>
        /// Holds a swimmer under: their rise stopped and a sink of up to how m/s, never faster
        /// than the current's own limit.
        /// </summary>
        internal static void HoldUnder(Character swimmer, Rigidbody body, float how)
        {
            if (swimmer == null || body == null || !(how > 0f)) return;
            Vector3 velocity = body.linearVelocity;
            velocity.y = Math.Min(velocity.y, -Math.Min(how, CurrentField.MaxSpeed.Value));
            body.linearVelocity = velocity;
        }

        // Swimmers, on the machine that owns them: carried with the water.
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        [HarmonyPostfix]
        private static void Swim(Character __instance, ZNetView ___m_nview, Rigidbody ___m_body)
        {
            float strength = Factor((__instance.IsPlayer() ? Players : Mobs).Value);
            if (strength <= 0f || ___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            if (!Flow(__instance.transform.position, out Vector2 flow) || flow == Vector2.zero) return;
            // The game sets a swimmer's velocity from the stroke every step, so the current is
            // added on top of it each step.
            ___m_body.AddForce(new Vector3(flow.x, 0f, flow.y) * strength, ForceMode.VelocityChange);
        }

        // Floating things (items, logs, wreckage), on the owner's machine: drawn toward the
        // surface's speed while in the water.
        [HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate))]
        [HarmonyPostfix]
        private static void Float(Floating __instance, Rigidbody ___m_body, ZNetView ___m_nview)
        {
            float strength = Factor(Items.Value);
            if (strength <= 0f || ___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || !__instance.HaveLiquidLevel()) return;
            Vector3 at = ___m_body.worldCenterOfMass;
            // Only what sits in the water: clear of it by half a metre, nothing.
            if (at.y > Floating.GetLiquidLevel(at, 1f, LiquidType.All) + 0.5f) return;
            if (!Flow(at, out Vector2 flow) || flow == Vector2.zero) return;
            Carry(___m_body, flow * (Surface * strength));
        }

        // First in the boat's step: what the current gave last step is taken back, so the boat's
        // own speed is what the game works with.
        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        [HarmonyPrefix]
        private static void TakeBack(Ship __instance, Rigidbody ___m_body)
        {
            if (___m_body == null || !given.TryGetValue(__instance, out Given last) || last.Value == Vector2.zero) return;
            // Only last step's gift goes back; anything older, or given while another machine
            // owned the boat, is just forgotten.
            if (Time.fixedTime - last.At < 1.5f * Time.fixedDeltaTime && __instance.IsOwner())
                ___m_body.linearVelocity -= new Vector3(last.Value.x, 0f, last.Value.y);
            last.Value = Vector2.zero;
        }

        // Boats with someone aboard, on the owner's machine: the water's speed added to the boat's
        // own while its hull is in the water.
        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        [HarmonyPostfix]
        private static void Boat(Ship __instance, Rigidbody ___m_body, List<Player> ___m_players)
        {
            float strength = Factor(Boats.Value);
            if (strength <= 0f || ___m_body == null || !__instance.IsOwner() || !Aboard(__instance, ___m_players)) return;
            Vector3 at = ___m_body.worldCenterOfMass;
            if (at.y - Floating.GetLiquidLevel(at, 1f, LiquidType.All) - __instance.m_waterLevelOffset > __instance.m_disableLevel) return;
            if (!Flow(at, out Vector2 flow) || flow == Vector2.zero) return;
            Vector2 carry = flow * strength;
            ___m_body.linearVelocity += new Vector3(carry.x, 0f, carry.y);
            Given last = given.GetOrCreateValue(__instance);
            last.Value = carry;
            last.At = Time.fixedTime;
        }

        /// <summary>
        /// Draws a body's level velocity toward a target, Grip of the gap a second.
        /// </summary>
        private static void Carry(Rigidbody body, Vector2 target)
        {
            Vector3 velocity = body.linearVelocity;
            float share = Mathf.Clamp01(Grip * Time.fixedDeltaTime);
            velocity.x += (target.x - velocity.x) * share;
            velocity.z += (target.y - velocity.z) * share;
            body.linearVelocity = velocity;
        }

        /// <summary>
        /// Other add-ons' rafts and vehicles that float without being the game's ships: every
        /// loaded component type named for a raft or a vehicle that steps its own physics. Their
        /// bodies are drawn toward the current while in the water, like boats, on the owner's
        /// machine. With no such add-on there is nothing to patch.
        /// </summary>
        [HarmonyPatch]
        internal static class RaftVehicles
        {
            private static List<MethodBase> targets;

            private static bool Prepare()
            {
                targets = Find();
                return targets.Count > 0;
            }

            private static IEnumerable<MethodBase> TargetMethods() => targets ?? Find();

            private static List<MethodBase> Find()
            {
                var found = new List<MethodBase>();
                Assembly own = typeof(CurrentPush).Assembly, game = typeof(Ship).Assembly;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly == own || assembly == game || assembly.IsDynamic) continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    catch (Exception) { continue; }
                    foreach (Type type in types)
                    {
                        if (type.IsAbstract || type.IsGenericTypeDefinition || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                        if (type.Name.IndexOf("raft", StringComparison.OrdinalIgnoreCase) < 0
                            && type.Name.IndexOf("vehicle", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        MethodInfo step = type.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (step != null && !step.IsAbstract) found.Add(step);
                    }
                }
                return found;
            }

            private static void Postfix(MonoBehaviour __instance)
            {
                float strength = Factor(Boats.Value);
                if (strength <= 0f || __instance == null) return;
                Rigidbody body = __instance.GetComponent<Rigidbody>();
                ZNetView view = __instance.GetComponentInParent<ZNetView>();
                if (body == null || body.isKinematic || view == null || !view.IsValid() || !view.IsOwner()) return;
                Vector3 at = body.worldCenterOfMass;
                if (at.y > Floating.GetLiquidLevel(at, 1f, LiquidType.All) + 0.5f) return;
                if (!Flow(at, out Vector2 flow) || flow == Vector2.zero) return;
                Carry(body, flow * strength);
            }
        }
    }
}
