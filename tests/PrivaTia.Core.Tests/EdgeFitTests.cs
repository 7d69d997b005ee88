/*
 * Tests how CutPlanner.CheckEdgeFit picks a trim mode per axis, and how Solve treats a part that
 * only fits with relaxed trimming. Both tests use a 1000×500 mm sheet with a 10 mm edge trim,
 * which leaves a 980×480 mm zone.
 */
using PrivaTia.Core.Cutting;
using static PrivaTia.Core.Tests.SolveTests;

namespace PrivaTia.Core.Tests;

public class EdgeFitTests
{
  [Fact]
  public void CheckEdgeFitTakesTheFirstFittingModePair()
  {
    EdgeFitReport Check(CutPartItem part)
    {
      var req = Request(1000, 500, Part("Бок", 400, 300), part);
      req.Params.EdgeTrimMm = 10;
      return CutPlanner.CheckEdgeFit(req);
    }

    // 980×480 fills the trimmed zone exactly, so both axes stay Full and no part is named.
    var fits = Check(Part("Полка", 980, 480, canRotate: false));
    Assert.True(fits.CanFit && fits.FitsFull);
    Assert.Null(fits.TriggerPart);

    // 985 exceeds the 980 mm zone but fits the 990 mm left after trimming one side, so X drops to
    // OneSide and this part is named.
    var oneSide = Check(Part("Полка", 985, 400, canRotate: false));
    Assert.Equal((SheetEdgeMode.OneSide, SheetEdgeMode.Full, true, "Полка"),
      (oneSide.XMode, oneSide.YMode, oneSide.CanFit, oneSide.TriggerPart));
    Assert.False(oneSide.FitsFull);

    // A 500 mm width equals the whole sheet width, so Y needs WholeSheet while X stays Full.
    var wholeWidth = Check(Part("Полка", 900, 500, canRotate: false));
    Assert.Equal((SheetEdgeMode.Full, SheetEdgeMode.WholeSheet), (wholeWidth.XMode, wholeWidth.YMode));
  }

  [Fact]
  public void RelaxedTrimmingNeedsConsentAndMovesTheZone()
  {
    CutResult SolveWith(double partLength, bool allowEdgeRelax = false, bool stickToEdge = false)
    {
      var req = Request(1000, 500, Part("Полка", partLength, 400, canRotate: false));
      req.Params.EdgeTrimMm = 10;
      req.Params.AllowEdgeRelax = allowEdgeRelax;
      req.Params.StickToEdge = stickToEdge;
      return CutPlanner.Solve(req);
    }

    // Without AllowEdgeRelax the same 985 mm part is refused with an error naming it, and no
    // sheets are produced.
    var refused = SolveWith(985);
    Assert.Contains("«Полка»", refused.Error);
    Assert.Contains("только с одной стороны", refused.Error);
    Assert.Empty(refused.Sheets);

    // With consent the part starts at X = 0 on the untrimmed side, while Y keeps the 10 mm trim.
    var relaxed = SolveWith(985, allowEdgeRelax: true).Sheets.Single().Parts.Single();
    Assert.Equal((0.0, 10.0), (relaxed.X, relaxed.Y));
    var full = SolveWith(900).Sheets.Single().Parts.Single();
    Assert.Equal((10.0, 10.0), (full.X, full.Y));
    // StickToEdge moves even a fully fitting part to the sheet corner.
    var stuck = SolveWith(900, stickToEdge: true).Sheets.Single().Parts.Single();
    Assert.Equal((0.0, 0.0), (stuck.X, stuck.Y));
  }
}
