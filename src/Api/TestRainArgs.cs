namespace Dalvavo.Api
{
    /// <summary>The test rain's state.</summary>
    public struct TestRainArgs
    {
        public bool On;
        public float Pulse;         // the swell it gives the rivers
        public float MinutesLeft;
    }
}
