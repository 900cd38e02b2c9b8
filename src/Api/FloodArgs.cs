namespace Dalvavo.Api
{
    /// <summary>A settled change of flood stage.</summary>
    public struct FloodArgs
    {
        public FloodStage Stage;
        public FloodStage Previous;
        public float Swell;         // over the usual flow, 0.3 = 30% more
        public float Creeks;        // the rain's swell of small rivers
        public float GreatRivers;   // the swell of great rivers
        public float Snowmelt;      // the snowmelt's share over the rain
    }
}
