namespace Dalvavo.Api
{
    /// <summary>Which water a sample is in, which decides what its depth and speed mean.</summary>
    public enum WaterKind
    {
        None,       // no water (a dry sample)
        River,
        Lake,
        OpenSea,
        Whirlpool,
        Rapids,
        Rip,
        TidalRace,
        Eddy
    }
}
