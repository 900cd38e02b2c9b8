using UnityEngine;

namespace Dalvavo.Api
{
    /// <summary>
    /// What the water is doing at one point. A dry or failed sample keeps only its Position (and,
    /// on land, the river level ranges and discharge), with InWater false.
    /// </summary>
    public struct FlowSample
    {
        public Vector3 Position;
        public bool InWater;
        public Vector3 Velocity;        // m/s, horizontal
        public float Speed;             // m/s
        public float Depth;             // metres of water
        public float Froude;            // speed / √(g·depth)
        public float Whiteness;         // 0..1
        public float Openness;          // 0 in a channel, 1 out in open water
        public float SurfaceHeight;     // world height of the water's surface
        public Vector3 SurfaceFall;     // the surface's fall, metres a metre, downhill
        public bool Frozen;
        public WaterKind Kind;
        public WaterSource Source;
        public float Confidence;        // 0..1, how sure the source is
        public float TideHeight;        // metres over the sea's still level
        public float TideRate;          // m/s the tide is rising (negative: falling)
        public float TidalStream;       // m/s, + flooding, − ebbing
        public float RiverStage;        // the river's stage factor near here
        public float Discharge;         // m³/s
        public float RiverRise;         // metres the river stands over its usual level
        public float RiverRiseUsual;    // metres the river rises here in an ordinary season
        public float RiverRiseHigh;     // metres it rises here at its highest
        public bool FloodPlain;         // ground that the river floods at its highest
        public float FloodDepth;        // metres of flood water over the ground
        public bool Flooded;
    }
}
