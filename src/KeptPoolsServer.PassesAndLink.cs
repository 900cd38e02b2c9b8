/*
 * Declares a three-value Passes enum stored as a byte, and a Link struct holding ints A and B,
 * Sill, Width, X and Z.
 */
using UnityEngine;

namespace Dalvavo;

internal static partial class KeptPoolsServer
{
    internal enum Passes : byte
    {
        Left,
        Nothing,
        Course,
    }

    internal struct Link
    {
        public int A, B;
        public float Sill;
        public float Width;
        public float X, Z;
    }
}
