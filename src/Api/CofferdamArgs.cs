using UnityEngine;

namespace Dalvavo.Api
{
    /// <summary>An enclosure of built walls in water, drained or refilling.</summary>
    public struct CofferdamArgs
    {
        public int Id;
        public bool Sealed;
        public bool Gone;
        public Vector3 Middle;          // at the middle of its bed
        public float Area;              // m²
        public float Bed;               // height of its bed
        public float Crest;             // height of its lowest wall top
        public float Outside;           // the water level outside
        public float Level;             // the water level inside
        public float MinutesSince;      // since it was sealed or broken
        public float MinutesToDry;      // −1 when not draining
        public float MinutesToFull;     // −1 when not refilling
        public float BreachWidth;       // metres, 0 while sealed
    }
}
