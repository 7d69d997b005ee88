/*
 * Names three sheet edge modes, each with an explicit integer value.
 */
namespace PrivaTia.Core.Cutting
{
    public enum SheetEdgeMode
    {
        Full = 0,
        OneSide = 1,
        WholeSheet = 2,
    }
}
