namespace Dalvavo.Api
{
    /// <summary>The tides have become springs or neaps, or left them.</summary>
    public struct SpringNeapArgs
    {
        public float Strength;
        public bool Spring;
        public bool Neap;
    }
}
