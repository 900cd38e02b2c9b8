// Stand-in of Riverheim's utilities: its double-precision vector, the square tiling its basins sit on, and its river splines.
using System;
using System.Collections.Generic;
using Riverheim.Util.Tilings;

namespace Riverheim
{
    /// <summary>A point or direction on the map: x east, y north (the game's z).</summary>
    public struct Rfloat2
    {
        public double x, y;

        public Rfloat2(double x, double y) { this.x = x; this.y = y; }

        public double Length => Math.Sqrt(x * x + y * y);

        public static Rfloat2 operator +(Rfloat2 a, Rfloat2 b) => new Rfloat2(a.x + b.x, a.y + b.y);
        public static Rfloat2 operator -(Rfloat2 a, Rfloat2 b) => new Rfloat2(a.x - b.x, a.y - b.y);
        public static Rfloat2 operator *(Rfloat2 a, double s) => new Rfloat2(a.x * s, a.y * s);

        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }
}

namespace Riverheim.Util.Tilings
{
    public struct Tile : IEquatable<Tile>
    {
        public readonly int x, y;

        public Tile(int x, int y) { this.x = x; this.y = y; }

        public bool Equals(Tile other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Tile t && Equals(t);
        public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    }

    /// <summary>Square tiles of one size over a square of the map centred on the origin.</summary>
    public sealed class SquareTiling
    {
        public readonly double size;
        public readonly int count;
        private readonly double origin;

        public SquareTiling(double size, double halfExtent)
        {
            this.size = size;
            count = (int)Math.Ceiling(2.0 * halfExtent / size);
            origin = -0.5 * count * size;
        }

        public int Length => count * count;

        public Tile? GetTile(Rfloat2 p)
        {
            int x = (int)Math.Floor((p.x - origin) / size), y = (int)Math.Floor((p.y - origin) / size);
            return Contains(x, y) ? new Tile(x, y) : (Tile?)null;
        }

        public bool Contains(int x, int y) => x >= 0 && y >= 0 && x < count && y < count;

        public int IndexOf(Tile t) => t.y * count + t.x;

        public Tile At(int index) => new Tile(index % count, index / count);

        public Rfloat2 Center(Tile t) => new Rfloat2(origin + (t.x + 0.5) * size, origin + (t.y + 0.5) * size);

        public IEnumerable<Tile> Tiles
        {
            get
            {
                for (int y = 0; y < count; y++)
                    for (int x = 0; x < count; x++)
                        yield return new Tile(x, y);
            }
        }
    }

    /// <summary>One value per tile of a tiling; default (null) where nothing was set.</summary>
    public sealed class TileMap<T>
    {
        private readonly SquareTiling tiling;
        private readonly T[] values;

        public TileMap(SquareTiling tiling)
        {
            this.tiling = tiling;
            values = new T[tiling.Length];
        }

        public T this[Tile tile]
        {
            get => values[tiling.IndexOf(tile)];
            set => values[tiling.IndexOf(tile)] = value;
        }

        public T this[int index]
        {
            get => values[index];
            set => values[index] = value;
        }
    }
}

namespace Riverheim.Util.Splines
{
    /// <summary>A place along a polyline: the segment and how far along it (0..1).</summary>
    public struct PolylineProgress
    {
        public readonly int segment;
        public readonly double t;

        public PolylineProgress(int segment, double t) { this.segment = segment; this.t = t; }
    }

    /// <summary>A Catmull-Rom spline through the knots, passing through every one of them.</summary>
    public sealed class Spline
    {
        private readonly Rfloat2[] knots;

        public Spline(Rfloat2[] knots)
        {
            if (knots.Length < 2) throw new ArgumentException("a spline needs two knots");
            this.knots = knots;
        }

        public int Segments => knots.Length - 1;

        private void Around(int segment, out Rfloat2 p0, out Rfloat2 p1, out Rfloat2 p2, out Rfloat2 p3)
        {
            p1 = knots[segment];
            p2 = knots[segment + 1];
            // The ends are continued by reflecting the neighbouring knot.
            p0 = segment > 0 ? knots[segment - 1] : p1 * 2.0 - p2;
            p3 = segment + 2 < knots.Length ? knots[segment + 2] : p2 * 2.0 - p1;
        }

        public Rfloat2 EvaluatePosition(PolylineProgress at)
        {
            Around(at.segment, out var p0, out var p1, out var p2, out var p3);
            double t = at.t, t2 = t * t, t3 = t2 * t;
            return (p1 * 2.0 + (p2 - p0) * t + (p0 * 2.0 - p1 * 5.0 + p2 * 4.0 - p3) * t2
                + (p1 * 3.0 - p0 - p2 * 3.0 + p3) * t3) * 0.5;
        }

        /// <summary>The derivative along the segment (not normalised).</summary>
        public Rfloat2 EvaluateTangent(PolylineProgress at)
        {
            Around(at.segment, out var p0, out var p1, out var p2, out var p3);
            double t = at.t, t2 = t * t;
            return ((p2 - p0) + (p0 * 2.0 - p1 * 5.0 + p2 * 4.0 - p3) * (2.0 * t)
                + (p1 * 3.0 - p0 - p2 * 3.0 + p3) * (3.0 * t2)) * 0.5;
        }
    }

    public static class SplineWalk
    {
        /// <summary>
        /// Places along the spline about <paramref name="step"/> apart by arc length, from its
        /// start to its end, both included.
        /// </summary>
        public static IEnumerable<PolylineProgress> Walk(Spline spline, double step)
        {
            if (!(step > 0)) throw new ArgumentOutOfRangeException(nameof(step));
            yield return new PolylineProgress(0, 0);
            double since = 0;
            const int fine = 32;
            for (int s = 0; s < spline.Segments; s++)
            {
                Rfloat2 last = spline.EvaluatePosition(new PolylineProgress(s, 0));
                for (int k = 1; k <= fine; k++)
                {
                    double t = (double)k / fine;
                    Rfloat2 next = spline.EvaluatePosition(new PolylineProgress(s, t));
                    double piece = (next - last).Length, from = (double)(k - 1) / fine;
                    // Every whole step inside this piece yields a place, interpolated within it.
                    while (since + piece >= step)
                    {
                        double at = from + (step - since) / piece * (t - from);
                        yield return new PolylineProgress(s, at);
                        piece -= step - since;
                        from = at;
                        since = 0;
                    }
                    since += piece;
                    last = next;
                }
            }
            // The end is given unless the last place already lies within a quarter step of it.
            if (since > 0.25 * step) yield return new PolylineProgress(spline.Segments - 1, 1);
        }
    }
}
