using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// One river as Dalvavo reads it: points along it, which way is upstream,
    /// and how wide and deep it is at each.
    /// </summary>
    internal sealed class Channel
    {
        public float[] Drained;
        public float[] FlowWidth;
        public byte[] Order;
        public bool Strait;
        public bool Riverheim;

        /// <summary>
        /// Count follows At alone. The arrays start empty rather than null, so a new channel has
        /// Count 0.
        /// </summary>
        public int Count
        {
            get { return At.Length; }
        }

        public Vector2[] At = new Vector2[0];
        public Vector2[] Up = new Vector2[0];
        public float[] Width = new float[0];
        public float[] Depth = new float[0];
        public float SpeedScale = 1f;
    }
}
