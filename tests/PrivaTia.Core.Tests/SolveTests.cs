using PrivaTia.Core.Cutting;

namespace PrivaTia.Core.Tests;

public class SolveTests
{
  internal static CutRequest Request(double length, double width, params CutPartItem[] parts)
    => new() { SheetLengthMm = length, SheetWidthMm = width, Parts = parts.ToList() };

  internal static CutPartItem Part(string name, double length, double width, int quantity = 1, bool canRotate = true)
    => new() { Name = name, LengthMm = length, WidthMm = width, Quantity = quantity, CanRotate = canRotate };

  [Fact]
  public void FreeLayoutPlacesEveryPartOnceInsideTheZoneWithoutOverlap()
  {
    var req = Request(2800, 2070, Part("Бок", 720, 560, 4), Part("Полка", 1200, 300, 6, canRotate: false),
      Part("Дно", 900, 560, 3));
    req.Params.EdgeTrimMm = 10;
    req.Params.KerfMm = 4;

    var res = CutPlanner.Solve(req);

    Assert.Null(res.Error);
    Assert.False(res.Guillotine);
    Assert.Equal("Негильотинный (Skyline)", res.Algorithm);
    var placed = res.Sheets.SelectMany(s => s.Parts.Select(p => (s.Index, p))).ToList();
    Assert.Equal(13, placed.Count);
    Assert.Equal(4, placed.Count(x => x.p.Name == "Бок"));
    Assert.Equal(6, placed.Count(x => x.p.Name == "Полка"));
    foreach (var (_, p) in placed)
    {
      Assert.InRange(p.X, 10 - 1e-6, 2790 - p.PhysW + 1e-6);
      Assert.InRange(p.Y, 10 - 1e-6, 2060 - p.PhysH + 1e-6);
    }
    Assert.All(placed.Where(x => x.p.Name == "Полка"), x => Assert.True(!x.p.Rotated && x.p.PhysW == 1200));
    foreach (var (sheet, a) in placed)
      foreach (var (otherSheet, b) in placed)
        if (sheet == otherSheet && !ReferenceEquals(a, b))
          Assert.False(a.X < b.X + b.PhysW - 1e-6 && b.X < a.X + a.PhysW - 1e-6
                    && a.Y < b.Y + b.PhysH - 1e-6 && b.Y < a.Y + a.PhysH - 1e-6, $"{a.Name} overlaps {b.Name}");
  }
}
