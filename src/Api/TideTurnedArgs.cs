namespace Dalvavo.Api
{
    /// <summary>The tide has turned.</summary>
    public struct TideTurnedArgs
    {
        public bool HighWater;          // true at high water, false at low water
        public float Strength;          // the tide's strength, 1 an average tide
        public bool Spring;
        public bool Neap;
        public float MinutesToNextTurn;
    }
}
