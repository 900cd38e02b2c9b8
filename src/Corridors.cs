/*
 * Two plain data holders made only of public fields, with no behaviour and nothing that checks or
 * links their values.
 */
using BepInEx;

namespace Dalvavo
{
    internal sealed class FreeBook
    {
        public long Key;
        public string Name;
        public double In;
        public double Out;
        public double StepIn;
        public double StepOut;
    }

    internal sealed class FreeSource
    {
        public int Book;
        public int[] Cells;
        public double Q;
    }
}
