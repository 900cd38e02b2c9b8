using System;

namespace Dalvavo
{
    /// <summary>The charts the sea is solved over.</summary>
    internal static class ChartPatch
    {
        /// <summary>
        /// The generated ground, exactly as the world generator gives it (the ground a game's own
        /// field reads the sea from), taken from the world loaded when asked.
        /// </summary>
        internal static Func<float, float, float> ExactHalf
        {
            get
            {
                WorldGenerator world = WorldGenerator.instance;
                if (world == null) throw new InvalidOperationException("no world generator");
                return world.GetHeight;
            }
        }
    }
}
