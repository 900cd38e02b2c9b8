namespace Dalvavo.Api
{
    /// <summary>Where the rivers are in a flood.</summary>
    public enum FloodStage
    {
        Normal,
        Rising,
        Peak,
        Falling
    }
}
