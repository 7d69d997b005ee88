/*
 * Tests CutPlanner.Solve end to end: containment and overlap, guillotine bands and cut counts, and
 * the layout each goal picks. It also covers progress and cancellation, evaluation counts on small
 * tasks, result figures and input error messages. Request and Part build inputs with CutParams
 * defaults and are shared with EdgeFitTests. Placements flattens a result into one string, so two
 * layouts compare by plain equality.
 */
using PrivaTia.Core.Cutting;

namespace PrivaTia.Core.Tests;

public class SolveTests
{
  internal static CutRequest Request(double length, double width, params CutPartItem[] parts)
    => new() { SheetLengthMm = length, SheetWidthMm = width, Parts = parts.ToList() };

  internal static CutPartItem Part(string name, double length, double width, int quantity = 1, bool canRotate = true)
    => new() { Name = name, LengthMm = length, WidthMm = width, Quantity = quantity, CanRotate = canRotate };

  static string Placements(CutResult res)
    => string.Join(";", res.Sheets.SelectMany(s => s.Parts.Select(p => $"{s.Index}:{p.Name}:{p.PhysW}x{p.PhysH}@{p.X},{p.Y}")));

  sealed class ListProgress : IProgress<CutProgress>
  {
    public List<CutProgress> Reports { get; } = new();
    /// <summary>
    /// Keeps every report in arrival order for the assertions that follow.
    /// </summary>
    public void Report(CutProgress value) => Reports.Add(value);
  }

  [Fact]
  public void FreeLayoutPlacesEveryPartOnceInsideTheZoneWithoutOverlap()
  {
    // Fifteen parts in all; "Полка" and "Фасад" may not rotate.
    var req = Request(2800, 2070, Part("Бок", 720, 560, 4), Part("Полка", 1200, 300, 6, canRotate: false),
      Part("Дно", 900, 560, 3), Part("Фасад", 300, 700, 2, canRotate: false));
    req.Params.EdgeTrimMm = 10;
    req.Params.KerfMm = 4;

    var res = CutPlanner.Solve(req);

    Assert.Null(res.Error);
    Assert.False(res.Guillotine);
    Assert.Equal("Негильотинный (Skyline)", res.Algorithm);
    var placed = res.Sheets.SelectMany(s => s.Parts.Select(p => (s.Index, p))).ToList();
    Assert.Equal(15, placed.Count);
    Assert.Equal(4, placed.Count(x => x.p.Name == "Бок"));
    Assert.Equal(6, placed.Count(x => x.p.Name == "Полка"));
    foreach (var (_, p) in placed)
    {
      // A 10 mm trim on 2800×2070 leaves a zone of 10..2790 by 10..2060, so each part's far edge
      // must stay inside it; 1e-6 absorbs rounding.
      Assert.InRange(p.X, 10 - 1e-6, 2790 - p.PhysW + 1e-6);
      Assert.InRange(p.Y, 10 - 1e-6, 2060 - p.PhysH + 1e-6);
    }
    // A non-rotatable part keeps its length as PhysW.
    Assert.All(placed.Where(x => x.p.Name == "Полка"), x => Assert.True(!x.p.Rotated && x.p.PhysW == 1200));
    Assert.All(placed.Where(x => x.p.Name == "Фасад"), x => Assert.Equal((false, 300.0, 700.0), (x.p.Rotated, x.p.PhysW, x.p.PhysH)));
    // Same test as RectMath.Intersects: touching edges pass, and any positive-area overlap fails.
    foreach (var (sheet, a) in placed)
      foreach (var (otherSheet, b) in placed)
        if (sheet == otherSheet && !ReferenceEquals(a, b))
          Assert.False(a.X < b.X + b.PhysW - 1e-6 && b.X < a.X + a.PhysW - 1e-6
                    && a.Y < b.Y + b.PhysH - 1e-6 && b.Y < a.Y + a.PhysH - 1e-6, $"{a.Name} overlaps {b.Name}");
  }

  [Fact]
  public void GuillotineLayoutStacksBandsAndCountsTheirCuts()
  {
    var req = Request(2800, 2070, Part("Бок", 720, 560, 5), Part("Полка", 1200, 300, 7), Part("Дно", 900, 400, 4));
    req.Params.Guillotine = true;

    var res = CutPlanner.Solve(req);

    Assert.Null(res.Error);
    Assert.True(res.Guillotine);
    Assert.Equal("Гильотинный", res.Algorithm);
    Assert.Equal(16, res.Sheets.Sum(s => s.Parts.Count));
    foreach (var sheet in res.Sheets)
    {
      // Parts sharing a Y form one band; each band must start at or after the previous band's Y
      // plus its tallest part.
      var bands = sheet.Parts.GroupBy(p => p.Y).OrderBy(g => g.Key).ToList();
      for (int i = 1; i < bands.Count; i++)
        Assert.True(bands[i].Key >= bands[i - 1].Key + bands[i - 1].Max(p => p.PhysH) - 1e-6);
      // Expected cuts are one between each pair of adjacent bands plus one between adjacent parts
      // within a band. For example, bands of 3 and 2 parts give 1 + 2 + 1 = 4.
      Assert.Equal(bands.Count - 1 + bands.Sum(b => b.Count() - 1), sheet.CutCount);
    }
  }

  [Fact]
  public void GoalsChooseTheirOwnLayout()
  {
    CutResult SolveFor(CutGoal goal, int population = 60)
    {
      // All four parts fit on one sheet, so the goals differ only in layout.
      var req = Request(2800, 2070, Part("Стойка", 2070, 600), Part("Полка", 800, 500, 3));
      req.Params.Goal = goal;
      req.Params.Population = population;
      return CutPlanner.Solve(req);
    }
    var minSheets = SolveFor(CutGoal.MinSheets);

    Assert.Equal(Placements(minSheets), Placements(SolveFor(CutGoal.MaxUtil)));
    Assert.Equal(Placements(minSheets), Placements(SolveFor(CutGoal.MinCost)));
    Assert.True(SolveFor(CutGoal.MinCut).CutLengthMm < minSheets.CutLengthMm);
    // On equal sheet counts MinCut takes the guillotine decode, which counts its cuts; skyline does not.
    Assert.Equal(3, SolveFor(CutGoal.MinCut, population: 1).Sheets.Single().CutCount);
    Assert.Equal(0, SolveFor(CutGoal.MinSheets, population: 1).Sheets.Single().CutCount);
    // The full-side candidate stands the part along the whole sheet width.
    var post = minSheets.Sheets[0].Parts.Single(p => p.Name == "Стойка");
    Assert.Equal((2070.0, 600.0), (post.PhysW, post.PhysH));
    // BigRemnant instead stands the part upright at the corner, 600 wide and 2070 tall.
    post = SolveFor(CutGoal.BigRemnant).Sheets[0].Parts.Single(p => p.Name == "Стойка");
    Assert.Equal((600.0, 2070.0, 0.0, 0.0), (post.PhysW, post.PhysH, post.X, post.Y));
  }

  [Fact]
  public void SearchReportsEachGenerationAndStopsOnCancel()
  {
    var req = Request(2800, 2070, Part("Бок", 720, 560, 4), Part("Дно", 900, 560, 3));
    var progress = new ListProgress();

    var res = CutPlanner.Solve(req, progress);

    Assert.False(res.Cancelled);
    Assert.True(progress.Reports.Count > 1);
    // Generations are numbered from 0 without gaps, and the last report carries the result's total
    // evaluations.
    Assert.Equal(Enumerable.Range(0, progress.Reports.Count), progress.Reports.Select(r => r.Generation));
    Assert.Equal(res.Evaluations, progress.Reports[^1].Evaluations);
    Assert.True(res.Evaluations > req.Params.Population);

    // An already cancelled token stops after one evaluation and marks the result Cancelled.
    var cancelled = CutPlanner.Solve(req, null, new CancellationToken(canceled: true));
    Assert.True(cancelled.Cancelled);
    Assert.Equal(1, cancelled.Evaluations);

    // A smaller shared cut on the same sheets is progress for MinCut, so the search runs past the
    // stall limit.
    req.Params.Goal = CutGoal.MinCut;
    var minCutProgress = new ListProgress();
    CutPlanner.Solve(req, minCutProgress);
    Assert.True(minCutProgress.Reports.Count > req.Params.StallGenerations + 1);
  }

  [Fact]
  public void SmallTasksCompareOnlyTheSeeds()
  {
    var progress = new ListProgress();
    var single = CutPlanner.Solve(Request(2800, 2070, Part("Бок", 720, 560)), progress);
    var req = Request(2800, 2070, Part("Бок", 720, 560, 4));
    req.Params.Population = 1;

    // A single part, or four parts with Population 1, takes exactly three evaluations and no
    // progress reports.
    Assert.Equal(3, single.Evaluations);
    Assert.Equal(3, CutPlanner.Solve(req, progress).Evaluations);
    Assert.Empty(progress.Reports);
  }

  [Fact]
  public void ResultFiguresFollowTheZoneAndTheGap()
  {
    var banded = Part("Бок", 600, 400, canRotate: false);
    banded.EdgeBanding = true;
    var req = Request(1020, 640, banded, Part("Полка", 600, 200, canRotate: false));
    req.Params.Population = 1;
    req.Params.EdgeTrimMm = 10;
    req.Params.KerfMm = 6;
    req.Params.AllowanceMm = -2;
    req.Params.MinRemnantMm = 150;

    var res = CutPlanner.Solve(req);

    Assert.Null(res.Error);
    // Kerf 6 gives a gap half of 3.
    Assert.Equal(3, res.GapHalfMm);
    // Parts start at trim 10 + 3 = 13. "Полка" sits at 13 + 400 + 6 = 419.
    Assert.Equal("0:Бок:600x400@13,13;0:Полка:600x200@13,419", Placements(res));
    // The 606×8 strip under the parts is below MinRemnantMm and is dropped.
    var remnant = Assert.Single(res.Remnants);
    // The remnant starts at 13 + 600 + 3 = 616 and runs to 1020 − 10 = 1010, giving 394 wide. It
    // is 640 − 20 = 620 tall.
    Assert.Equal((616.0, 10.0, 394.0, 620.0), (remnant.X, remnant.Y, remnant.W, remnant.H));
    Assert.Equal(606, res.CutLengthMm);
    // 2000 is the perimeter of the banded 600×400 part, 2 × (600 + 400); "Полка" has no banding.
    Assert.Equal(2000, res.TotalEdgeMm);
    // Parts cover 600×400 + 600×200 = 360000 mm² of the 1020×640 = 652800 mm² sheet.
    Assert.Equal(360000 / 652800.0 * 100, res.UsedAreaPhysPct, 6);
    // Waste is the remainder: 652800 − 360000 = 292800.
    Assert.Equal(292800, res.WasteMm2);
  }

  [Fact]
  public void InputErrorsGiveTheirMessageAndNoSheets()
  {
    void AssertError(CutRequest req, string message)
    {
      var res = CutPlanner.Solve(req);
      Assert.Equal(message, res.Error);
      Assert.Empty(res.Sheets);
    }
    AssertError(Request(0, 2070, Part("Бок", 720, 560)), "Некорректный размер листа.");
    AssertError(Request(2800, 2070), "Нет деталей для раскроя.");
    // Neither 3000×600 nor the rotated 600×3000 fits in 2800×2070.
    AssertError(Request(2800, 2070, Part("Бок", 720, 560), Part("Столешница", 3000, 600)),
      "Деталь «Столешница» не помещается в лист 2800×2070 мм даже без обрезки кромки.");
    AssertError(Request(2800, 2070, Part("Бок", 720, 560, quantity: 0)), "Деталь «Бок»: количество должно быть больше нуля.");
    AssertError(Request(2800, 2070, Part("Бок", 720, -560)), "Деталь «Бок»: размеры должны быть больше нуля.");
    var overLimit = Request(1000, 1000, Part("Бок", 720, 560, quantity: 3));
    overLimit.Params.MaxSheets = 2;
    // Two 720×560 parts never fit side by side within 1000 mm in either orientation, so three
    // parts need three sheets, above the limit of 2.
    AssertError(overLimit, "Превышен лимит листов: требуется минимум 3, задан максимум 2.");
  }
}
