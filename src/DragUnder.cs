using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo;

// A hole broken low in a dam's wall with pieces still standing over it (or an open gate under its lintel)
// has more than a current carrying things toward it: under the pool's surface, swimmers near it are drawn
// down toward it, and one that's big enough takes them through, out below the dam on its jet.
// Off: nobody is taken below the surface (the current still carries them, everywhere it always did).
//
// The server's setting is everyone's.
[HarmonyPatch]
internal static class DragUnder {
	internal static ConfigEntry<bool> Enabled;

	// When this swimmer was last taken through: not again until a little while after.
	private sealed class Passed {
		public float Until = -1f;
	}
	/// <summary>
	/// Keyed weakly, so an entry goes when its character does; nothing has to clear it.
	/// </summary>
	private static readonly ConditionalWeakTable<Character, Passed> passed = new ConditionalWeakTable<Character, Passed>();

	/// <summary>
	/// Null when Character has no such field; the fall height is then left alone.
	/// </summary>
	private static readonly AccessTools.FieldRef<Character, float> maxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude")
		!= null ? AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude")
		: null;

	/// <summary>
	/// Zero until the first pass through builds the mask.
	/// </summary>
	private static int solid;

	internal static void Bind(ConfigFile config) {
		Enabled = config.Bind("Dams", "DragUnder", true,
			"A hole broken low in a dam's wall with pieces still standing over it (or an open gate under its lintel), under the pool's surface, drags swimmers within one and a half times its height of it down toward it, harder the more it passes, and takes them through when they come close (out below the dam, on its jet) if it's a metre or more each way; a smaller one holds them against it. Off: nobody is dragged under (the current toward it still carries them). The server's setting is everyone's.");
	}

	[HarmonyPatch(typeof(Character), "UpdateSwimming")]
	[HarmonyPostfix]
	private static void Drag(Character __instance, ZNetView ___m_nview, Rigidbody ___m_body) {
		if (!Dams.Any || !Enabled.Value) {
			return;
		}

		float strength = CurrentPush.Factor((__instance.IsPlayer() ? CurrentPush.Players : CurrentPush.Mobs).Value);
		// Only the machine owning the swimmer moves it, so one body isn't pushed from two places.
		if (strength <= 0 || ___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) {
			return;
		}

		Vector3 at = __instance.GetCenterPoint();
		Dams.Draw draw;
		if (!Dams.Draws(at, out draw)) {
			return;
		}

		// A new entry's Until of -1 lets the first pass through happen at once.
		Passed got = passed.GetOrCreateValue(__instance);
		float now = Time.time;
		// Two seconds before another pass; returning skips the drag for this frame.
		if (draw.Through && now >= got.Until && Through(__instance, ___m_body, at, draw)) {
			got.Until = now + 2;
			return;
		}

		// Toward the hole, across the water.
		if (draw.More.sqrMagnitude > 0) {
			___m_body.AddForce(new Vector3(draw.More.x, 0, draw.More.y) * strength, ForceMode.VelocityChange);
		}

		// Down toward it, never faster than the current's own limit.
		if (draw.Pull.y <= 0) {
			Vector3 velocity = ___m_body.linearVelocity;
			// Min never slows someone already sinking faster, Max caps the sink at the current's
			// limit, and Hold blends between old and new: velocity 0, pull −3, limit 2 and Hold
			// 0.5 give −1.
			velocity.y = Mathf.Lerp(velocity.y, Math.Min(velocity.y, Math.Max(draw.Pull.y * strength, -CurrentField.MaxSpeed.Value)), draw.Hold);
			___m_body.linearVelocity = velocity;
		}
	}

	// Puts the swimmer on the far side of the hole, at the first clear place along its jet (up to three metres
	// out), moving with the jet; false when the way through is blocked or there's no room for them.
	private static bool Through(Character swimmer, Rigidbody body, Vector3 middle, Dams.Draw draw) {
		if (solid == 0) {
			solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
		}

		if (Physics.Linecast(draw.Mouth, draw.Out, solid, QueryTriggerInteraction.Ignore)) {
			return false;
		}

		// The jet's flat direction; zero when Out is straight above or below Mouth.
		Vector3 along = new Vector3(draw.Out.x - draw.Mouth.x, 0, draw.Out.z - draw.Mouth.z);
		if (along.sqrMagnitude < 1e-6f) {
			return false;
		}

		along.Normalize();
		float radius = swimmer.GetRadius();
		// CheckCapsule takes its end spheres' centres: height 1.8 and radius 0.4 give 0.5 each
		// way.
		float half = Math.Max(0, 0.5f * swimmer.GetHeight() - radius);
		// Tries Out itself, then every half metre up to 3 m beyond it.
		for (int i = 0; i <= 6; i++) {
			Vector3 place = draw.Out + along * (0.5f * i);
			if (Physics.CheckCapsule(place - Vector3.up * half, place + Vector3.up * half, radius, solid, QueryTriggerInteraction.Ignore)) {
				continue;
			}

			// A later place must be reachable from Out, not behind something.
			if (i > 0 && Physics.Linecast(draw.Out, place, solid, QueryTriggerInteraction.Ignore)) {
				continue;
			}

			// Moves the whole swimmer by the centre's offset, so their middle lands on place.
			Vector3 to = swimmer.transform.position + (place - middle);
			body.position = to;
			swimmer.transform.position = to;
			// Vertical speed is zeroed; only the jet's flat carry remains.
			body.linearVelocity = new Vector3(draw.Carry.x, 0, draw.Carry.y);
			// A fall is measured from here, not from where they went under.
			if (maxAir != null) {
				maxAir(swimmer) = to.y;
			}

			return true;
		}

		return false;
	}
}
