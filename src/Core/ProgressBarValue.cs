/*
 * A read-only progress reading made of a value, a maximum and a Known flag, all fixed at
 * construction.
 */
namespace PCSolver.Core
{
    public struct ProgressBarValue
    {
        public ProgressBarValue(double value, double max, bool known)
        {
            Value = value;
            Max = max;
            Known = known;
        }

        public readonly double Value;
        public readonly double Max;
        public readonly bool Known;
    }
}
