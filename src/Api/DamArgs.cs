namespace Dalvavo.Api
{
    /// <summary>A dam, or the river below one.</summary>
    public struct DamArgs
    {
        public int Id;
        public bool Below;      // the point is on the river below the dam, not in its pool
        public float Share;     // of the river's water that passes it: 1 all, over 1 the pool pouring out
        public float Surge;     // metres the dam raises (or, negative, lowers) the river below
    }
}
