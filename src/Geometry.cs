using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dalvavo;

internal static class Geometry {
    internal static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    internal static float FlatLength(Vector3[] knots) {
        float total = 0f;
        for (int i = 1; i < knots.Length; i++) total += Flat(knots[i] - knots[i - 1]);
        return total;
    }
    internal static float Length3D(Vector3[] knots) {
        float total = 0f;
        for (int i = 1; i < knots.Length; i++) total += Vector3.Distance(knots[i - 1], knots[i]);
        return total;
    }

    // horizontal distance from (x, z) to the nearest point of the polyline
    internal static float DistanceToLine(Vector3[] knots, float x, float z) {
        // With fewer than two knots no segment is tested and float.MaxValue comes back.
        float nearest = float.MaxValue;
        for (int i = 1; i < knots.Length; i++) {
            float ax = knots[i - 1].x, az = knots[i - 1].z;
            float dx = knots[i].x - ax, dz = knots[i].z - az;
            // The 1e-6 floor avoids dividing by zero on repeated knots; t is then 0 and the
            // distance is measured to the knot itself.
            float t = Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / Math.Max(1e-6f, dx * dx + dz * dz));
            float ex = x - ax - t * dx, ez = z - az - t * dz;
            nearest = Math.Min(nearest, Mathf.Sqrt(ex * ex + ez * ez));
        }
        return nearest;
    }

    // even-odd ray cast
    internal static bool Inside(Vector2[] outline, float x, float z) {
        bool inside = false;
        for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++) {
            // The straddle test means the two y values differ, so the division below is never by
            // zero.
            if ((outline[i].y > z) != (outline[j].y > z)
                && x < (outline[j].x - outline[i].x) * (z - outline[i].y) / (outline[j].y - outline[i].y) + outline[i].x)
                inside = !inside;
        }
        return inside;
    }

    // every knot where the river (heading read three knots back and forward)
    // turns at least turn degrees AND is at least half wide. Yields the knot,
    // the direction pointing into the bend, and the half-width read there.
    internal static IEnumerable<(Vector2 at, Vector2 inward, float half)> Bends(Channel river, float turn, float half) {
        // Knots within three of either end are never tested, so a channel needs at least seven
        // knots to yield anything.
        for (int i = 3; i + 3 < river.Count; i++) {
            Vector2 before = river.At[i - 3], at = river.At[i], after = river.At[i + 3];
            Vector2 previous = (at - before).normalized;
            Vector2 next = (after - at).normalized;
            float signed = Vector2.SignedAngle(previous, next);
            // Width holds the full width; it is halved before comparing with half.
            float width = 0.5f * river.Width[i];
            if (Math.Abs(signed) < turn || width < half) continue;
            Vector2 bisector = (previous + next).normalized;
            // Left is the bisector turned 90° counter-clockwise; a positive signed angle is a left
            // turn, so inward is left.
            Vector2 left = new(-bisector.y, bisector.x);
            yield return (at, signed > 0 ? left : -left, width);
        }
    }
}
