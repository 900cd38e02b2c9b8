namespace Dalvavo.Api
{
    /// <summary>What a sample's velocity comes from.</summary>
    public enum WaterSource
    {
        None,           // nothing moves it
        RiverChannel,   // a river line's own channel
        Tidal,          // the tide's stream
        OpenSea,
        Lake,
        Local,          // inflows and sinks close by
        OtherWater,     // another mod's water (a Rivers and Lakes lake)
        Fallback        // the field with no river line or sea to tell it by
    }
}
