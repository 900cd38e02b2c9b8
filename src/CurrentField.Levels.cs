using System;
using System.Collections.Generic;

namespace Dalvavo
{
    internal static partial class CurrentField
    {
        /// <summary>
        /// The rise (metres over the sea, before RiverLevelScale) of a field's resolved river
        /// point nearest (x, z) within reach; 0 where none is. The field is passed as an object
        /// since RiverLevels, which asks, can't name it.
        /// </summary>
        internal static float RiseNear(object field, float x, float z, float reach)
        {
            Field f = field as Field;
            if (f == null || f.Points == null || f.Grid == null) return 0f;
            Point[] points = f.Points;
            float best = reach * reach;
            int found = -1;
            // The grid's cells are 64 m, keyed by floor(X / 64).
            for (int cx = (int)Math.Floor((x - reach) / 64f); cx <= (int)Math.Floor((x + reach) / 64f); cx++)
                for (int cz = (int)Math.Floor((z - reach) / 64f); cz <= (int)Math.Floor((z + reach) / 64f); cz++)
                {
                    if (!f.Grid.TryGetValue(Key(cx, cz), out List<int> cell)) continue;
                    foreach (int i in cell)
                    {
                        if (points[i].Dry) continue;
                        float dx = points[i].X - x, dz = points[i].Z - z;
                        float d = dx * dx + dz * dz;
                        if (d < best) { best = d; found = i; }
                    }
                }
            return found >= 0 ? points[found].Rise : 0f;
        }
    }
}
