/*
 * Works out two pushes that the surface of deep water gives at a point, from position, time, depth
 * and the wind alone, with no stored state. Boils scans the 16 m cell holding the point and its
 * eight neighbours; each cell hashes to one boil with its own centre, period and phase, and their
 * outward pushes are added up. Windrows blends a wave laid across the wind from the four 128 m
 * cells around the point and returns a sideways drift, plus how much of a row's line lies there.
 * Hash gives both repeatable randomness for each cell, so a cell always gets the same boil and the
 * same row offset.
 */
using System;
using UnityEngine;

namespace Dalvavo
{
    // What the surface of deep water shows: boils welling up and spreading out where a current runs,
    // and rows the wind lays along open water.
    internal static class Surface
    {
        private const float BoilCell = 16f;
        private const float RowCell = 128f;

        /// <summary>
        /// Mixes a cell's two coordinates into one repeatable 32-bit value; unchecked lets the
        /// multiplications wrap instead of throwing.
        /// </summary>
        private static uint Hash(int x, int z)
        {
            unchecked
            {
                uint h = (uint)(x * 73856093 ^ z * 19349663);
                h = (h ^ h >> 13) * 1540483477u;
                return h ^ h >> 15;
            }
        }

        // The push of the boils around a point: each cell holds one that wells up now and then,
        // grows and fades, pushing outwards from its centre.
        internal static Vector2 Boils(float x, float z, float depth, float speed, float t)
        {
            if (depth < 2.5f || speed < 0.8f) return Vector2.zero;
            Vector2 push = Vector2.zero;
            int cellX = (int)Math.Floor(x / BoilCell);
            int cellZ = (int)Math.Floor(z / BoilCell);
            float size = Mathf.Clamp(1.2f * depth, 3f, 8f);
            // Only this cell and its neighbours are checked: a boil reaches at most 1.5 times its
            // largest size of 8 m, which is 12 m, less than one 16 m cell, so a boil two cells
            // away can't reach the point.
            for (int cx = cellX - 1; cx <= cellX + 1; cx++)
            {
                for (int cz = cellZ - 1; cz <= cellZ + 1; cz++)
                {
                    uint seed = Hash(cx, cz);
                    // Each cell's period lies between 15 and 50 s, taken from ten hash bits; the
                    // top 16 bits of the seed shift its phase so that neighbouring boils don't
                    // rise together.
                    float period = 15f + 35f * (Hash((int)seed, cz ^ 11291) & 1023u) / 1024f;
                    float phase = t / period + (seed >> 16) / 65536f;
                    phase -= Mathf.Floor(phase);
                    // A boil lives only for the first 35 % of its cycle. Age runs from 0 to 1
                    // across that time while the radius grows from 30 % to all of size: depth 5 m
                    // gives a size of 6 m, so 1.8 m at birth and 6 m at the end.
                    if (phase > 0.35f) continue;
                    float age = phase / 0.35f;
                    float radius = size * (0.3f + 0.7f * age);
                    float centreX = (cx + (seed & 255u) / 256f) * BoilCell;
                    float centreZ = (cz + (seed >> 8 & 255u) / 256f) * BoilCell;
                    float dx = x - centreX;
                    float dz = z - centreZ;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    // A point right at the centre is skipped so the division by dist below stays
                    // finite; beyond 1.5 times the radius the boil gives nothing.
                    if (dist < 0.05f || dist > 1.5f * radius) continue;
                    // The push rises linearly from the centre to its peak at the radius, falls
                    // back to zero at 1.5 times the radius, and fades by (1 - age) as the boil
                    // grows old.
                    float strength = 0.35f * speed * (1f - age) * (dist < radius ? dist / radius : (1.5f * radius - dist) / (0.5f * radius));
                    push += new Vector2(dx, dz) * (strength / dist);
                }
            }
            return push;
        }

        // The drift across the wind's rows on open water, and how much of a row's line is here.
        internal static Vector2 Windrows(float x, float z, float depth, float open, out float line)
        {
            line = 0f;
            if (open <= 0.2f || EnvMan.instance == null) return Vector2.zero;
            float wind = EnvMan.instance.GetWindIntensity() * 15f;
            if (wind < 3f) return Vector2.zero;
            Vector3 windDir = EnvMan.instance.GetWindDir();
            var along = new Vector2(windDir.x, windDir.z);
            if (along.sqrMagnitude < 1e-6f) return Vector2.zero;
            // Rows lie turned 10 degrees from the wind; across is the unit direction across them,
            // along which the wave's phase is measured.
            along = Rotate(along.normalized, -10f);
            var across = new Vector2(-along.y, along.x);
            float u = x / RowCell;
            float v = z / RowCell;
            int cellX = (int)Math.Floor(u);
            int cellZ = (int)Math.Floor(v);
            float fx = u - cellX;
            float fz = v - cellZ;
            float cos = 0f;
            float sin = 0f;
            for (int dx = 0; dx <= 1; dx++)
            {
                for (int dz = 0; dz <= 1; dz++)
                {
                    // Each of the four surrounding cells lays its own wave, offset by its hash.
                    // The waves are blended as unit phasors with bilinear weights, so the rows
                    // shift smoothly from one cell to the next.
                    float weight = (dx == 0 ? 1f - fx : fx) * (dz == 0 ? 1f - fz : fz);
                    float offset = (x - (cellX + dx) * RowCell) * across.x + (z - (cellZ + dz) * RowCell) * across.y;
                    float phase = 0.15707964f * offset + (Hash(cellX + dx, cellZ + dz) >> 8) * 3.7450704e-07f;
                    cos += weight * Mathf.Cos(phase);
                    sin += weight * Mathf.Sin(phase);
                }
            }
            // Where the corners' phases disagree, their phasors cancel. Coherence is the length of
            // the sum: below 0.05 the rows simply stop there, and above it the sum is scaled back
            // to unit length.
            float coherence = Mathf.Sqrt(cos * cos + sin * sin);
            if (coherence < 0.05f) return Vector2.zero;
            cos /= coherence;
            sin /= coherence;
            // Shallower water gets finer rows: a depth of 20 m or more gives octave 0, 10 m gives
            // 1, and 5 m or less gives 2; a fractional octave blends the two nearest harmonics.
            float octave = Mathf.Clamp(Mathf.Log(40f / Mathf.Clamp(2f * depth, 10f, 40f), 2f), 0f, 2f);
            float slope = 0f;
            float crest = 0f;
            for (int k = 0; k <= 2; k++)
            {
                float w = Mathf.Clamp01(1f - Mathf.Abs(octave - k));
                if (w > 0f)
                {
                    slope += w * sin;
                    crest += w * Mathf.Max(0f, -cos);
                }
                // Each pass turns the phasor into the next harmonic: the new angle is twice the
                // old one plus a half turn, worked out from cos and sin without calling trig
                // functions.
                float nextCos = 1f - 2f * cos * cos;
                float nextSin = -2f * sin * cos;
                cos = nextCos;
                sin = nextSin;
            }
            // Crest keeps only the part of the wave where cos is below zero, which is the row's
            // line. A wind of 3 to 6 (intensity times 15, so intensity 0.4 gives 6) brings the
            // line in, and the drift also grows with the wind.
            float strength = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.3f, coherence)) * Mathf.Clamp01(open);
            line = crest * strength * Mathf.InverseLerp(3f, 6f, wind);
            return across * (0.005f * wind * slope * strength);
        }

        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            float radians = degrees * 0.017453292f;
            float c = Mathf.Cos(radians);
            float s = Mathf.Sin(radians);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
