/*
 * Scores a cutting layout and ranks two scores. Compare returns a negative value when a is better.
 * Fewer sheets always wins first. On a tie, the goal decides: lower Cut under MinCut; higher
 * Stand, then higher Big, under BigRemnant; higher UsedArea for any other goal.
 */
namespace PrivaTia.Core.Cutting;

internal readonly struct Fitness
{
    public readonly int Sheets; public readonly double UsedArea, Cut, Big; public readonly int Stand;
    public Fitness(int sheets, double usedArea) : this(sheets, usedArea, 0, 0, 0) { }
    public Fitness(int sheets, double usedArea, double cut) : this(sheets, usedArea, cut, 0, 0) { }
    public Fitness(int sheets, double usedArea, double cut, double big) : this(sheets, usedArea, cut, big, 0) { }
    public Fitness(int sheets, double usedArea, double cut, double big, int stand)
    { Sheets = sheets; UsedArea = usedArea; Cut = cut; Big = big; Stand = stand; }
    public static int Compare(in Fitness a, in Fitness b, CutGoal goal = CutGoal.MinSheets)
    {
        // Example: a layout on 3 sheets beats one on 4, whatever the other fields hold.
        if (a.Sheets != b.Sheets) return a.Sheets < b.Sheets ? -1 : 1;
        if (goal == CutGoal.MinCut) return a.Cut < b.Cut ? -1 : a.Cut > b.Cut ? 1 : 0;
        if (goal == CutGoal.BigRemnant)
        {
            if (a.Stand != b.Stand) return a.Stand > b.Stand ? -1 : 1;
            return a.Big > b.Big ? -1 : a.Big < b.Big ? 1 : 0;
        }
        return a.UsedArea > b.UsedArea ? -1 : a.UsedArea < b.UsedArea ? 1 : 0;
    }
}
