/*
 * Lists cutting optimisation goals, each pinned to an explicit integer value.
 */
namespace PrivaTia.Core.Cutting
{
    public enum CutGoal
    {
        MinSheets = 0,
        MaxUtil = 1,
        MinCost = 2,
        MinCut = 3,
        BigRemnant = 4,
    }
}
