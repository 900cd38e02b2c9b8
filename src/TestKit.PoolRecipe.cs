using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace Dalvavo
{
	internal static partial class TestKit
	{
		private static IEnumerator<float> Recipe(PoolPlan plan, int id, bool lab)
		{
			var p = string.Format("kit pool {0}", id);
			// The floor sits one unit under the water, e.g. level 12.50 gives floor 11.50.
			var floor = plan.Level - 1f;
			var step = 0;
			// The basin, dug to the floor.
			foreach (var stroke in Dig(plan.Op, plan.Basin, (_, h) => floor, id, true))
				if (++step % 1 == 0) yield return 0f;
			Say(FormattableString.Invariant($"{p}: the basin dug at ({plan.Middle.x:0}, {plan.Middle.y:0}), {plan.Basin.Count} strokes to {floor:0.00} (the water {plan.Level:0.00})"), lab);
			yield return 3f;
			// The channel from the water to the basin, its floor like the basin's.
			var before = new Dictionary<Vector2, float>();
			foreach (var v in plan.Fill) before[v] = Ground(v);
			foreach (var stroke in Dig(plan.Op, plan.Channel, (_, h) => h < floor ? h : floor, id, true))
				if (++step % 1 == 0) yield return 0f;
			var open = plan.Water + plan.Out * plan.Edge;
			var enabled = KeptPools.Enabled.Value;
			var ponded = enabled && plan.Pond;
			Say(FormattableString.Invariant($"{p}: the channel dug from the water at ({open.x:0}, {open.y:0}) to the basin, its floor {floor:0.00} like the basin's; ") + (ponded ? "waiting for the server's record of the basin joined to the pond (up to 30 s)" : enabled ? "three of the server's looks (6 s) for it to see the basin's water joined to the river's" : "[Pools] Enabled is off on the server: waiting 10 s"), lab);
			KeptPools.Pool rec = null;
			// Each pass waits one second: 30 passes when ponded, 6 when enabled, else 10.
			for (var i = 0; i < (ponded ? 30 : enabled ? 6 : 10); i++)
			{
				yield return 1f;
				rec = PoolAt(plan.Middle);
				// Only the ponded wait ends early; the other waits always run in full.
				if (ponded && rec != null && rec.State == KeptPools.Phase.Joined) break;
			}
			Say(
				rec != null
					? FormattableString.Invariant($"{p}: the server has it as kept pool {rec.Id}, {State(rec)}; filling the channel")
					: ponded
						? $"{p}: no joined record after 30 s (`dalvavo pools` says what the server's look found); filling the channel all the same"
						: $"{p}: filling the channel",
				lab);
			// The channel's ground put back.
			var wl = WaterNow(open);
			// With no water reading (NaN), the plan's level stands in; Embed goes over it or the highest water, whichever is higher.
			var cut = Math.Max(float.IsNaN(wl) ? plan.Level : wl, plan.Bank) + Embed;
			// Each vertex goes back to its ground before the channel; where that was under cut, to cut.
			foreach (var stroke in Dig(plan.Point, plan.Fill, (v, _) => before[v] < cut ? cut : before[v], id, false))
				if (++step % 8 == 0) yield return 0f;
			Say(FormattableString.Invariant($"{p}: the channel's ground put back, {plan.Fill.Count} vertices (the bank's at least {cut:0.00}, the basin's own ground left as dug)")
				+ (enabled ? "; waiting for the server to keep the basin's water (up to 30 s)" : ""), lab);
			// With pools disabled the server keeps no record, so nothing further is awaited.
			if (!enabled) yield break;
			for (var i = 0; i < 30; i++)
			{
				yield return 1f;
				rec = PoolAt(plan.Middle);
				// Here success is the Pending state, not Joined as in the first wait.
				if (rec != null && rec.State == KeptPools.Phase.Pending) { Say(FormattableString.Invariant($"{p}: done: kept pool {rec.Id}, {State(rec)}"), lab); yield break; }
			}
			Say(rec != null ? FormattableString.Invariant($"{p}: after 30 s the server has kept pool {rec.Id} {State(rec)}") : $"{p}: no kept pool there after 30 s (`dalvavo pools`)", lab);
		}
	}
}
