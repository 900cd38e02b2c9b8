namespace Dalvavo.Api
{
    /// <summary>The kinds of drop that are not across dam work.</summary>
    public static class DropKind
    {
        public const WorkKind Fall = WorkKind.None;     // down the river itself
    }
}
