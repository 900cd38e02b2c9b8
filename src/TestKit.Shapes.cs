using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    // The test kit: `dalvavo kit` — lay building pieces directly, by name, without the hammer's menu
    // and clicks.
    internal static partial class TestKit
    {
        private static void Say(string text, bool lab)
        {
            Status.Write(text);
            if (!lab && Console.instance != null) Console.instance.AddString("Dalvavo: " + text);
        }

        // The first of the names that is a piece Screens does not hold back.
        private static Shape FirstShape(string[] names)
        {
            return names.Select(n => ShapeOf(n)).FirstOrDefault(s => s != null && s.IsPiece && !Screens.Maybe(s.Hash));
        }

        // The smallest piece among the names.
        private static Shape SmallestShape(string[] names)
        {
            // Ties keep the order of names. The result is null when none is a piece.
            return names.Select(n => ShapeOf(n)).Where(s => s != null && s.IsPiece)
                .OrderBy(s => s.Width * s.Height).FirstOrDefault();
        }

        // The shape of a prefab by its hash, read through its name.
        private static Shape ShapeOf(int prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return go != null ? ShapeOf(go.name) : null;
        }

        // What a shape is, read off its prefab once and kept; null when there is none. With any,
        // every solid collider counts, whatever its layer and whether it is shown; otherwise only
        // those on the solid layers and active up to the prefab's root.
        private static Shape ShapeOf(string name, bool any = false)
        {
            int hash = StringExtensionMethods.GetStableHashCode(name);
            if (shapes.TryGetValue(hash, out Shape known)) return known;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            Shape made = null;
            if (view != null)
            {
                if (solidMask == 0) solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                Vector3 mn = new (float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
                Matrix4x4 toRoot = go.transform.worldToLocalMatrix;
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                {
                    // Triggers never count, even with any.
                    if (c.isTrigger || !(any || ((solidMask & (1 << c.gameObject.layer)) != 0 && Shown(c.transform, go.transform)))) continue;
                    Vector3 center, size;
                    switch (c)
                    {
                        case BoxCollider b: center = b.center; size = b.size; break;
                        // Across its axis a capsule spans its diameter. Along direction (0, 1 or 2
                        // for x, y or z) it spans its height, but never less than that diameter.
                        case CapsuleCollider p: center = p.center; size = Vector3.one * 2f * p.radius; size[p.direction] = Math.Max(p.height, 2f * p.radius); break;
                        case SphereCollider s: center = s.center; size = Vector3.one * 2f * s.radius; break;
                        case MeshCollider m when m.sharedMesh != null: center = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; break;
                        default: continue;
                    }
                    Matrix4x4 m2r = toRoot * c.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z. The eight corners are
                        // carried into root space, so rotated or scaled children still give
                        // root-aligned bounds.
                        Vector3 corner = m2r.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                        mn = Vector3.Min(mn, corner); mx = Vector3.Max(mx, corner);
                    }
                }
                // This holds only if some collider counted. Otherwise mn is still MaxValue and the
                // shape stays null.
                if (mn.x <= mx.x)
                {
                    Vector3 s = mx - mn;
                    made = new Shape
                    {
                        Name = go.name, Hash = hash, View = view,
                        Middle = 0.5f * (mn + mx), Height = s.y, AlongZ = s.z > s.x,
                        Width = Math.Max(s.x, s.z), Thick = Math.Min(s.x, s.z),
                        IsPiece = go.GetComponent<Piece>() != null && go.GetComponent<WearNTear>() != null,
                        IsDoor = go.GetComponentInChildren<Door>(true) != null,
                    };
                    Snap(made, go, toRoot);
                }
            }
            // A null shape is kept too, so a missing prefab is not looked up again. The key is the
            // hash alone, so the first call for a name fixes whether any applied.
            shapes[hash] = made;
            return made;
        }

        private static void Snap(Shape shape, GameObject go, Matrix4x4 toRoot)
        {
            shape.Pitch = shape.Width; shape.Rise = shape.Height; shape.Anchor = shape.Middle;
            List<Vector3> pts = new();
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Transform t = go.transform.GetChild(i);
                // Only direct children tagged snappoint count, and their world positions are taken
                // into root space.
                if (t.CompareTag("snappoint")) pts.Add(toRoot.MultiplyPoint3x4(t.position));
            }
            if (pts.Count < 2) return;
            int along = shape.AlongZ ? 2 : 0, thick = shape.AlongZ ? 0 : 2;
            float lo = pts.Min(p => p[along]), hi = pts.Max(p => p[along]);
            float yLo = pts.Min(p => p.y), yHi = pts.Max(p => p.y);
            float tLo = pts.Min(p => p[thick]), tHi = pts.Max(p => p[thick]);
            // Snap points spanning under 0.5 along or in height leave the collider-based pitch,
            // rise and anchor set above.
            if (hi - lo < 0.5f || yHi - yLo < 0.5f) return;
            shape.Snapped = true;
            shape.Pitch = hi - lo; shape.Rise = yHi - yLo;
            Vector3 anchor = default;
            anchor[along] = 0.5f * (lo + hi);
            anchor.y = 0.5f * (yLo + yHi);
            anchor[thick] = 0.5f * (tLo + tHi);
            shape.Anchor = anchor;
            // Does lying this one on that one close the bond? Its bottom points on that one's
            // top, half a pitch away along it — the dam rule, shown not assumed
            float eps = 0.05f, half = 0.5f * shape.Pitch;
            // Every bottom point, moved half a pitch along, must meet a top point with the same
            // thick position within 0.05, allowing a whole pitch either way. With pitch 2, a
            // bottom point at 0 needs a top point at 1, 3 or −1. With no bottom points, All is
            // true.
            shape.Bond = pts.Where(p => p.y < yLo + eps).All(low =>
                new[] { -shape.Pitch, 0f, shape.Pitch }.Any(c =>
                    pts.Any(top => top.y > yHi - eps && Math.Abs(top[along] + c - (low[along] + half)) < eps && Math.Abs(top[thick] - low[thick]) < eps)));
        }

        private static bool Shown(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            // This is also reached when root is not an ancestor of t.
            return true;
        }

        // The hammer's rotation step, read off the player; the kit's own step when it cannot be
        // read or is out of reason.
        private static float RotationStep()
        {
            Player player = Player.m_localPlayer;
            try
            {
                // A step outside 0.5 to 90 degrees, or a failed read, falls back to DefaultStep.
                if (player != null && StepField != null && StepField.GetValue(player) is float step && step >= 0.5f && step <= 90f)
                    return step;
            }
            catch (Exception) { }
            return DefaultStep;
        }

        // The wall's direction turned onto the nearest of the hammer's steps.
        private static Vector2 Held(Vector2 across, bool alongZ, float step)
        {
            float yaw = alongZ ? Mathf.Atan2(across.x, across.y) : Mathf.Atan2(-across.y, across.x);
            // Snaps the yaw to the nearest step, then to the nearest half degree, then adds 0.01°.
            // With a step of 22.5 and a yaw of 30°: 30/22.5 rounds to 1, giving 22.5, which stays
            // 22.5 at half-degree rounding and ends as 22.51°.
            float a = (Mathf.Round(Mathf.Round(yaw * Mathf.Rad2Deg / step) * step * 2f) * 0.5f + 0.01f) * Mathf.Deg2Rad;
            return alongZ ? new Vector2(Mathf.Sin(a), Mathf.Cos(a)) : new Vector2(Mathf.Cos(a), -Mathf.Sin(a));
        }

        // How far a yaw lies from the nearest multiple of the step, in degrees.
        private static float StepOff(float yaw, float step)
        {
            return Math.Abs(Mathf.DeltaAngle(yaw, Mathf.Round(yaw / step) * step));
        }

        private static float Yaw(DamPlan plan, Shape wall)
        {
            return Facing(plan.Across, wall.AlongZ).eulerAngles.y;
        }

        private static float OnStep(DamPlan plan, Shape wall)
        {
            // Repeat keeps the result in [0, 360).
            return Mathf.Repeat(Mathf.Round(Yaw(plan, wall) / plan.Step) * plan.Step, 360f);
        }

        // How far the wall stands from square to the flow, in degrees.
        private static float OffSquare(DamPlan plan)
        {
            // A flow of near zero length has no angle, so it counts as square.
            if (plan.Flow.sqrMagnitude < 1e-06f) return 0f;
            float angle = Vector2.Angle(plan.Down, plan.Flow);
            // The angle folds into 0 to 90, since a wall facing either way along the flow is
            // equally square.
            return angle > 90f ? 180f - angle : angle;
        }

        private static Quaternion Facing(Vector2 along, bool alongZ)
        {
            Vector3 dir = new Vector3(along.x, 0f, along.y);
            return alongZ
                ? Quaternion.LookRotation(dir, Vector3.up)
                : Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up);
        }

        private static string Stop()
        {
            int stopped = jobs.Count;
            // The list is copied because jobs is changed inside the loop.
            foreach (Job job in jobs.ToList()) { jobs.Remove(job); job.Steps.Dispose(); }
            measure = null; tortured = false; Ended(running, "stopped");
            Leave();
            return stopped == 0 ? "kit stop: nothing running" : $"kit stop: {stopped} job{(stopped == 1 ? "" : "s")} stopped; what they built stays (`dalvavo kit clear`)";
        }

        // The world was left: every job, dig and measure the kit held is dropped.
        internal static void Reset()
        {
            jobs.Clear();
            digs.Clear();
            measure = null; tortured = false;
            labAt = null; labView = null;
            Ended(running, "the world was left");
        }
    }
}
