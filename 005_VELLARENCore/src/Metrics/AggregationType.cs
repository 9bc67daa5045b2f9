/*
 * Flag values that combine bitwise. Avg is Sum | Count = 1 | 2 = 3, so it sets both bits.
 */
namespace VELLAREN.Core.Metrics
{
    [Flags]
    public enum AggregationType
    {
        Sum = 1,
        Count = 2,
        Min = 4,
        Max = 8,
        First = 16,
        Last = 32,
        Avg = Sum | Count
    }
}
