using System;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// The sea solved as each game solves it, on a game with no field of its own (a dedicated
    /// server): the same ground, level, edge and seed, so its tide is the players' tide.
    /// </summary>
    internal static class GameSea
    {
        internal static OceanCurrents Exact(float edge, int seed, float ocean, Func<float, float, float> ground)
        {
            return OceanCurrents.Solve(ground, ocean, edge, seed);
        }
    }
}
