namespace Dalvavo.Api
{
    /// <summary>What a piece of dam work is.</summary>
    public enum WorkKind
    {
        None,       // no work: the river's own fall
        Gate,       // a door in a dam's wall
        Crest,      // a dam's spilling crest
        Breach      // a gap broken in a dam
    }
}
