using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

// The current pushes the local player while wading: on the ground, in water deeper than the
// ankle, along the flow, harder with depth and speed.
[HarmonyPatch]
internal static class Wading
{
  // How hard the current pushes; clamped to [0, 2] where it is read.
  internal static ConfigEntry<float> Strength;

  internal static void Bind(ConfigFile config)
  {
    Strength = config.Bind("Currents", "Wading", 1.0f,
      "How hard the current pushes players wading in it (walking in water over the ankle, not yet swimming): the push grows with the depth and with the current's speed squared, so knee-deep water at a usual river's speed holds you while a metre of fast water walks you off downstream, and walking upstream is slower. Never more than half your slowest walking pace, so you can always walk out (0 = off, up to 2).");
  }

  internal const float AnkleDepth = 0.25f;   // below this depth there is no push
  internal const float Grip = 0.5f;          // (depth over the ankle) x speed squared below which there is no push
  internal const float Give = 0.4f;          // the share of the excess that becomes the push
  internal const float MostOfPace = 0.5f;    // of the slowest walking pace: the limit however deep and swift

  // The push speed: nothing until (depth - ankle) * speed^2 passes the grip, then a share of the
  // excess, never more than half the slowest pace.
  internal static float Drift(float depth, float speed, float strength, float slowest)
  {
    // Knee-deep (0.5 m) at 1 m/s gives 0.25, under the grip: no push. At 1 m deep and 1.5 m/s:
    // 0.75·2.25 = 1.6875, so the push is 0.4·1.1875 = 0.475 at strength 1.
    float acceleration = (depth - AnkleDepth) * speed * speed;
    if (acceleration <= Grip) return 0.0f;
    return Math.Min(strength * Give * (acceleration - Grip), MostOfPace * slowest);
  }

  /// <summary>
  /// Clamped so it is never negative.
  /// </summary>
  internal static float SwimFrom(Character c) { return Math.Max(0.0f, c.m_swimDepth); }

  // Swim depth and the slowest pace of the local player, or else of the player prefab.
  internal static void Remember()
  {
    Player player = Player.m_localPlayer;
    // Before a local player exists, the prefab's values stand in. If none is found the fields stay
    // NaN and Json reports null.
    if (player == null)
    {
      GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
      if (prefab == null && FejdStartup.instance != null) prefab = FejdStartup.instance.m_playerPrefab;
      if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab("Player");
      player = prefab != null ? prefab.GetComponent<Player>() : null;
    }
    if (player == null) return;
    swimFrom = SwimFrom(player);
    pace = Math.Min(player.m_walkSpeed, player.m_crouchSpeed);
  }

  private static volatile float swimFrom = float.NaN;
  private static volatile float pace = float.NaN;
  internal static float SwimDepthKnown { get { return swimFrom; } }

  internal static string Json()
  {
    return "{\"swim\":" + Num(swimFrom) + ",\"pace\":" + Num(pace)
      + ",\"ankle\":" + Num(AnkleDepth) + ",\"grip\":" + Num(Grip) + ",\"give\":" + Num(Give)
      + ",\"most\":" + Num(MostOfPace) + ",\"strength\":" + Num(Mathf.Clamp(Strength.Value, 0.0f, 2.0f)) + "}";
  }

  private static string Num(float v)
  {
    // Invariant culture keeps '.' as the decimal mark. NaN becomes JSON null.
    return float.IsNaN(v) ? "null" : v.ToString("0.###", CultureInfo.InvariantCulture);
  }

  // After the game's walking update: a velocity change along the flow.
  [HarmonyPatch(typeof(Character), "UpdateWalking")]
  [HarmonyPostfix]
  private static void Push(Character __instance, Rigidbody ___m_body, Rigidbody ___m_lastGroundBody)
  {
    float strength = Mathf.Clamp(Strength.Value, 0.0f, 2.0f);
    // Only the local player, grounded on terrain rather than on a rigidbody, not attached, and in
    // water.
    if (strength <= 0.0f || __instance != Player.m_localPlayer || ___m_body == null
      || ___m_lastGroundBody != null || !__instance.IsOnGround() || __instance.IsAttached() || !__instance.InWater())
      return;

    Vector3 at = __instance.transform.position;
    float depth = __instance.GetLiquidLevel() - at.y;
    Vector2 flow;
    if (depth <= AnkleDepth || !CurrentPush.Flow(at, out flow)) return;

    float speed = flow.magnitude;
    float force = Drift(depth, speed, strength,
      Math.Min(__instance.m_walkSpeed, __instance.m_crouchSpeed));
    if (force <= 0.0f) return;

    // Scales the flow to length force. Speed is non-zero here, because force > 0 needs speed² > 0.
    Vector2 push = flow * (force / speed);
    // VelocityChange adds to velocity directly, ignoring mass, on every walking update.
    ___m_body.AddForce(new Vector3(push.x, 0f, push.y), ForceMode.VelocityChange);
  }
}
