namespace Dalvavo.Api
{
    /// <summary>The river levels were worked out again.</summary>
    public struct LevelsChangedArgs
    {
        public bool Raised;     // rivers stand over the sea's level somewhere
    }
}
