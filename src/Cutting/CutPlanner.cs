using PrivaTia.Core.Geometry;
namespace PrivaTia.Core.Cutting;
public static class CutPlanner
{
  public static CutResult Solve(CutRequest req, IProgress<CutProgress>? progress = null, CancellationToken ct = default)
  {
    var res = new CutResult { SheetLengthMm = req.SheetLengthMm, SheetWidthMm = req.SheetWidthMm,
      Algorithm = req.Params.Guillotine ? "Гильотинный" : "Негильотинный (Skyline)" };
    var pr = req.Params;
    double pl = req.SheetLengthMm, pw = req.SheetWidthMm;
    if (pl <= 0 || pw <= 0) { res.Error = "Некорректный размер листа."; return res; }

    // Режимы кромки по осям: Full — обрезка с двух сторон, OneSide — с одной, WholeSheet — без обрезки.
    EdgeFitReport fit = CheckEdgeFit(req);
    // CanFit is false either when there are no parts or when some part exceeds even the untrimmed
    // sheet; a null TriggerPart marks the empty case.
    if (!fit.CanFit) { res.Error = fit.TriggerPart is string tp
      ? $"Деталь «{tp}» не помещается в лист {pl:0.##}×{pw:0.##} мм даже без обрезки кромки."
      : "Нет деталей для раскроя."; return res; }

    double trim = Math.Max(0, pr.EdgeTrimMm);
    // Sticking to the sheet edge implies consent to relaxed trimming, so either flag lets a layout
    // proceed when (Full, Full) does not fit.
    bool relax = pr.AllowEdgeRelax || pr.StickToEdge;
    // Without consent the run stops and only hints at the relaxed mode CheckEdgeFit found, rather
    // than silently trimming less.
    if (!fit.FitsFull && !relax)
    { res.Error = BuildRelaxHint(req, fit, pl, pw, trim); return res; }

    // Modes are re-derived here, so with StickToEdge the axes can use less trimming than
    // CheckEdgeFit chose.
    SheetEdgeMode usedX = EffectiveMode(fit.XMode, pr.StickToEdge, trim);
    SheetEdgeMode usedY = EffectiveMode(fit.YMode, pr.StickToEdge, trim);

    double wx = AxisWidth(usedX, pl, trim);
    double wy = AxisWidth(usedY, pw, trim);
    // Full mode removes 2·trim, so a 20 mm trim on a 30 mm side leaves -10 mm and the sheet cannot
    // be used.
    if (wx <= 1e-6 || wy <= 1e-6) { res.Error = "Полезная зона листа пуста: кромка с двух сторон больше размера листа."; return res; }

    // Смещение полезной зоны: только при обрезке кромки с двух сторон.
    double offX = usedX == SheetEdgeMode.Full ? trim : 0;
    double offY = usedY == SheetEdgeMode.Full ? trim : 0;

    // ─── Разворачиваем задание в экземпляры по урезанному листу ───
    string? overErr;
    // Parts are checked again against the zone actually used, which can differ from the one
    // CheckEdgeFit tested.
    var instances = Expand(req, pr, wx, wy, out overErr);
    if (overErr != null) { res.Error = overErr; return res; }

    LayoutBest lb = SolveLayout(instances, wx, wy, pl, pw, pr, progress, ct, res);

    res.Cancelled = lb.Cancelled;
    res.Evaluations = lb.Evaluations;
    // ??= keeps any error SolveLayout already wrote into res.
    if (lb.Layout == null || lb.Layout.Count == 0) { res.Error ??= "Не удалось построить раскладку."; return res; }
    // The sheet limit is applied after solving, so a layout over the limit is discarded rather
    // than constrained.
    if (pr.MaxSheets > 0 && lb.Layout.Count > pr.MaxSheets)
    { res.Error = $"Превышен лимит листов: требуется минимум {lb.Layout.Count}, задан максимум {pr.MaxSheets}."; res.Evaluations = lb.Evaluations; return res; }

    FillResult(res, lb.Layout, wx, wy, offX, offY, pr.MinRemnantMm);
    res.Guillotine = pr.Guillotine;
    res.GapHalfMm = (Math.Max(0, pr.KerfMm) + Math.Max(0, pr.AllowanceMm)) / 2.0;
    return res;
  }

  /// <summary>Ширина полезной зоны по оси: обрезка с одной стороны / без обрезки / обрезка с двух сторон.</summary>
  private static double AxisWidth(SheetEdgeMode mode, double physical, double trim) => mode switch
  {
    SheetEdgeMode.OneSide => physical - trim,
    SheetEdgeMode.WholeSheet => physical,
    _ => physical - 2 * trim,
  };

  /// <summary>При «прилегании к краю листа» режим оси, кроме WholeSheet, заменяется на OneSide (или WholeSheet, если кромки нет).</summary>
  private static SheetEdgeMode EffectiveMode(SheetEdgeMode required, bool stickToEdge, double trim)
  {
    if (!stickToEdge) return required;
    if (required == SheetEdgeMode.WholeSheet) return required;
    // With zero trim, OneSide and WholeSheet give the same width, so WholeSheet is reported.
    return trim <= 1e-6 ? SheetEdgeMode.WholeSheet : SheetEdgeMode.OneSide;
  }

  /// <summary>Совпадает ли хоть в одном из двух поворотов (если деталь «можно вращать») с зоной по осям.</summary>
  private static bool PartFits(double big, double small, bool canRotate, double wx, double wy)
  {
    // The 1e-6 tolerance lets a part exactly as long as the zone fit despite rounding.
    if (big <= wx + 1e-6 && small <= wy + 1e-6) return true;
    return canRotate && small <= wx + 1e-6 && big <= wy + 1e-6;
  }

  /// <summary>
  /// Вычисляет, во что должен встать каждый ось листа, ПЕРЕД всякой раскладкой: размеры каждой
  /// детали сопоставляются с двумя осями в обоих поворотах; ось выбирается из режимов
  /// Full → OneSide → WholeSheet в порядке перебора (Full, Full) → (OneSide, Full) → (Full, OneSide) → … →
  /// (WholeSheet, WholeSheet). Возвращает первый подходящий вариант; если подходящего нет,
  /// назначает (WholeSheet, WholeSheet) на обе оси + TriggerPart.
  /// </summary>
  public static EdgeFitReport CheckEdgeFit(CutRequest req)
  {
    double pl = req.SheetLengthMm, pw = req.SheetWidthMm;
    double trim = Math.Max(0, req.Params.EdgeTrimMm);

    // An empty part list yields CanFit = false with no TriggerPart, which Solve reports as "no
    // parts".
    if (req.Parts.Count == 0)
      return new EdgeFitReport { CanFit = false };

    // Order runs from most to least trimming, so the first fitting option keeps the most trimming
    // possible.
    var options = new[]
    {
      (SheetEdgeMode.Full, SheetEdgeMode.Full),
      (SheetEdgeMode.OneSide, SheetEdgeMode.Full),
      (SheetEdgeMode.Full, SheetEdgeMode.OneSide),
      (SheetEdgeMode.WholeSheet, SheetEdgeMode.Full),
      (SheetEdgeMode.OneSide, SheetEdgeMode.OneSide),
      (SheetEdgeMode.Full, SheetEdgeMode.WholeSheet),
      (SheetEdgeMode.WholeSheet, SheetEdgeMode.OneSide),
      (SheetEdgeMode.OneSide, SheetEdgeMode.WholeSheet),
      (SheetEdgeMode.WholeSheet, SheetEdgeMode.WholeSheet),
    };

    // Деталь, не поместившаяся в варианте (Full, Full), и в последнем проверенном варианте.
    string? fallbackTrigger = null, lastTrigger = null;

    foreach (var (mx, my) in options)
    {
      double wx = AxisWidth(mx, pl, trim);
      double wy = AxisWidth(my, pw, trim);

      // Options whose zone is empty after trimming are skipped rather than counted as failures.
      if (wx <= 1e-6 || wy <= 1e-6)
        continue;

      bool fits = true;
      string? trigger = null;

      foreach (var part in req.Parts)
      {
        var (big, small) = InstanceSides(part);
        if (!PartFits(big, small, part.CanRotate, wx, wy))
        {
          fits = false;
          // Only the first failing part is named; the scan stops there.
          trigger ??= part.Name;
          break;
        }
      }

      if (fits)
        return new EdgeFitReport
        {
          XMode = mx,
          YMode = my,
          CanFit = true,
          TriggerPart = fallbackTrigger,
        };

      // Триггер запоминается только из варианта (Full, Full).
      if (mx == SheetEdgeMode.Full && my == SheetEdgeMode.Full)
        fallbackTrigger = trigger;
      lastTrigger = trigger;
    }

    // Ни одна опция не подошла — назначаем (WholeSheet, WholeSheet) + деталь, не поместившаяся без обрезки.
    return new EdgeFitReport
    {
      XMode = SheetEdgeMode.WholeSheet,
      YMode = SheetEdgeMode.WholeSheet,
      CanFit = false,
      TriggerPart = lastTrigger,
    };
  }

  /// <summary>Подсказка для сообщения об ошибке, когда не хватает кромок листа + запасов.</summary>
  private static string BuildRelaxHint(CutRequest req, EdgeFitReport report, double pl, double pw, double trim)
  {
    // Any WholeSheet axis means some part spans a full side; otherwise a single-side trim is
    // enough.
    string modeHint = (report.XMode == SheetEdgeMode.WholeSheet || report.YMode == SheetEdgeMode.WholeSheet)
      ? "деталь в точности занимает сторону листа — обрезку кромки можно не делать (деталь во весь лист)"
      : "достаточно обрезки кромки только с одной стороны листа (один рез, второй край — заводской)";

    if (report.TriggerPart is string tp)
      return $"Деталь «{tp}» не помещается в полезную зону листа {pl:0.##}×{pw:0.##} мм (кромка {trim:0.##} мм). " +
             $"Подойдёт вариант «{modeHint}». Подтвердите раскладку вплотную к краю листа.";
    return $"Некоторые детали не помещаются в полезную зону листа {pl:0.##}×{pw:0.##} мм (кромка {trim:0.##} мм). " +
           $"Подойдёт вариант «{modeHint}». Подтвердите раскладку вплотную к краю листа.";
  }

  /// <summary>
  /// Instances are stored as big × small, or length × width when the part may not rotate; rotation
  /// is tracked separately by the genome.
  /// </summary>
  private static (double Big, double Small) InstanceSides(CutPartItem part) => part.CanRotate
    ? (Math.Max(part.LengthMm, part.WidthMm), Math.Min(part.LengthMm, part.WidthMm))
    : (part.LengthMm, part.WidthMm);

  /// <summary>Разворачивает задание в список одиночных экземпляров. wx/wy — тесный урезанный лист.</summary>
  private static List<Instance> Expand(CutRequest req, CutParams pr, double wx, double wy, out string? error)
  {
    error = null;
    var list = new List<Instance>();
    if (req.Parts.Count == 0) { error = "Нет деталей для раскроя."; return list; }
    foreach (var pc in req.Parts)
    {
      // The first invalid part aborts expansion; the partial list is returned but Solve ignores it
      // once error is set.
      if (pc.Quantity <= 0) { error = $"Деталь «{pc.Name}»: количество должно быть больше нуля."; return list; }
      var (big, small) = InstanceSides(pc);
      if (big <= 0 || small <= 0) { error = $"Деталь «{pc.Name}»: размеры должны быть больше нуля."; return list; }
      if (!PartFits(big, small, pc.CanRotate, wx, wy))
      {
        double trim = Math.Max(0, pr.EdgeTrimMm);
        error = $"Деталь «{pc.Name}» {big:0.##}×{small:0.##} мм не помещается в лист {req.SheetLengthMm:0.##}×{req.SheetWidthMm:0.##} мм (с учётом кромки {trim:0.##} мм) ни в каком повороте.";
        return list;
      }
      double extra = Math.Max(0, pc.ExtraAllowanceMm);
      // Половина полного зазора (рез + запас + доп. запас) на каждую деталь.
      double half = (Math.Max(0, pr.KerfMm) + Math.Max(0, pr.AllowanceMm) + extra) / 2.0;
      for (int q = 0; q < pc.Quantity; q++)
        list.Add(new Instance { SourceId = pc.SourceId, Name = pc.Name, W = big, H = small,
                                CanRotate = pc.CanRotate, EdgeBanding = pc.EdgeBanding, HalfGap = half });
    }
    return list;
  }

  /// <summary>Раскладка генетическим алгоритмом со стартовыми эвристическими сидами; для малых заданий — лучший из сидов.</summary>
  private static LayoutBest SolveLayout(IReadOnlyList<Instance> items, double uw, double uh, double pl, double pw, CutParams pr,
      IProgress<CutProgress>? progress, CancellationToken ct, CutResult res)
  {
    int count = items.Count;
    var seeds = BuildSeeds(items, count, uw, uh, pr);
    bool bigRemnant = pr.Goal == CutGoal.BigRemnant;
    bool minCut = pr.Goal == CutGoal.MinCut;

    // With one part, a population under 2 or no generations, the GA is skipped and only the seeds
    // are decoded and compared.
    if (count < 2 || pr.Population < 2 || pr.Generations <= 0)
    {
      // The starting fitness uses int.MaxValue sheets so any decoded seed beats it.
      List<PackedSheet>? best = null; var bestFit = new Fitness(int.MaxValue, 0); int ev = 0;
      foreach (var s in seeds)
      {
        var lay = LayoutDecoder.DecodeForGoal(items, s.Order, s.Rot, uw, uh, pl, pw, pr);
        ev++;
        var fit = LayoutDecoder.Measure(lay, minCut, bigRemnant);
        if (Fitness.Compare(fit, bestFit, pr.Goal) < 0) { bestFit = fit; best = lay; }
      }
      return new LayoutBest(best, ev, Cancelled: false);
    }

    GaResult ga = GeneticSolver.Run(items, uw, uh, pl, pw, pr.Guillotine, pr, seeds, (gen, best, pct, ev) =>
      progress?.Report(new CutProgress { Generation = gen, BestSheets = best, BestAllowPct = pct, Evaluations = ev }), ct);
    return new LayoutBest(ga.Layout, ga.Evaluations, ga.Cancelled);
  }

  /// <summary>Эвристические сиды: сортировки по площади, длине и ширине; для BigRemnant — дополнительные.</summary>
  private static List<Genome> BuildSeeds(IReadOnlyList<Instance> items, int n, double uw, double uh, CutParams pr)
  {
    var seeds = new List<Genome>();
    var order = Enumerable.Range(0, n).ToArray();
    void AddOrdered(Func<int, double> key)
    {
      var ord = (int[])order.Clone();
      // Sorting is descending by key, with ties broken by index so seeds are deterministic.
      Array.Sort(ord, (x, y) => { int c = key(y).CompareTo(key(x)); return c != 0 ? c : x.CompareTo(y); });
      seeds.Add(new Genome { Order = ord, Rot = new bool[n] });
    }
    AddOrdered(i => items[i].W * items[i].H);
    AddOrdered(i => items[i].W);
    AddOrdered(i => items[i].H);
    if (pr.Goal == CutGoal.BigRemnant)
    {
      // Детали во всю длину или ширину зоны ставятся первыми.
      const double eps = 1e-6;
      // double.MaxValue pushes parts that span the zone's full length ahead of all others.
      AddOrdered(i => items[i].W >= uw - eps ? double.MaxValue : items[i].W * items[i].H);
      AddOrdered(i => items[i].H >= uh - eps ? double.MaxValue : items[i].W * items[i].H);
      AddOrdered(i => Math.Max(items[i].W >= uw - eps ? double.MaxValue : items[i].W,
                               items[i].H >= uh - eps ? double.MaxValue : items[i].H));
    }
    return seeds;
  }

  /// <summary>Заполняет <c>CutResult</c> из раскладки, сдвигая координаты на смещение полезной зоны.</summary>
  private static void FillResult(CutResult res, List<PackedSheet> layout, double uw, double uh, double ox, double oy, double minRemnant)
  {
    int idx = 0;
    double cutSum = 0, edgeSum = 0;
    foreach (var ps in layout)
    {
      var sheet = new CutSheetResult { Index = idx++ };
      foreach (var p in ps.Parts)
      {
        double px = ox + p.X;
        // When there is no offset and the part sits at the zone edge, it is snapped to exactly 0
        // to drop float drift.
        if (ox <= 1e-6 && p.Sx <= 1e-6) px = 0;
        double py = oy + p.Y;
        if (oy <= 1e-6 && p.Sy <= 1e-6) py = 0;
        sheet.Parts.Add(new PlacedPart { SourceId = p.Inst.SourceId, Name = p.Inst.Name, PhysW = p.W, PhysH = p.H,
          Rotated = p.Rot, X = px, Y = py, EdgeBanding = p.Inst.EdgeBanding, AllowAreaMm2 = p.AllowArea });
      }
      sheet.CutCount = ps.CutCount;
      sheet.CutLengthMm = CutLength(ps);
      // Banding length is the full perimeter 2·(W+H) of each banded part, e.g. 600×400 gives 2000
      // mm.
      sheet.EdgeLengthMm = ps.Parts.Where(x => x.Inst.EdgeBanding).Sum(x => 2.0 * (x.W + x.H));
      cutSum += sheet.CutLengthMm;
      edgeSum += sheet.EdgeLengthMm;
      foreach (var rr in DecomposeRemnants(ps, uw, uh, ox, oy, minRemnant))
        res.Remnants.Add(rr);
      res.Sheets.Add(sheet);
    }
    res.CutLengthMm = cutSum;
    res.TotalEdgeMm = edgeSum;
  }

  private static double CutLength(PackedSheet sheet) => LayoutDecoder.SharedCut(sheet);

  /// <summary>Выделяет из тесной рамки свободные прямоугольники и сдвигает их на <paramref name="ox"/>/<paramref name="oy"/>.</summary>
  private static List<RemnantRect> DecomposeRemnants(PackedSheet sheet, double uw, double uh, double ox, double oy, double minRemnant)
  {
    // Slots are subtracted top-to-bottom, left-to-right; each subtraction splits free rectangles
    // into left, right, below and above pieces.
    var placed = sheet.Parts.Select(p => p.Slot).OrderBy(r => r.Y).ThenBy(r => r.X).ToList();
    var free = new List<Rect> { new(0, 0, uw, uh) };
    foreach (var r in placed)
    {
      var next = new List<Rect>();
      foreach (var f in free)
      {
        if (!RectMath.Intersects(f, r)) { next.Add(f); continue; }
        double ix1 = Math.Max(f.X, r.X), ix2 = Math.Min(f.X + f.W, r.X + r.W);
        // Left and right pieces take the full height of f, while top and bottom pieces span only
        // the overlap width, so pieces do not overlap.
        if (r.X > f.X + 1e-6) next.Add(new Rect(f.X, f.Y, r.X - f.X, f.H));
        if (r.X + r.W < f.X + f.W - 1e-6) next.Add(new Rect(r.X + r.W, f.Y, f.X + f.W - (r.X + r.W), f.H));
        if (ix2 > ix1 + 1e-6)
        {
          if (r.Y > f.Y + 1e-6) next.Add(new Rect(ix1, f.Y, ix2 - ix1, r.Y - f.Y));
          if (r.Y + r.H < f.Y + f.H - 1e-6) next.Add(new Rect(ix1, r.Y + r.H, ix2 - ix1, (f.Y + f.H) - (r.Y + r.H)));
        }
      }
      free = next;
    }
    free = MergeFree(free);
    var outList = new List<RemnantRect>();
    foreach (var f in free)
    {
      // A remnant is kept only if both sides reach minRemnant.
      if (f.W < minRemnant - 1e-6 || f.H < minRemnant - 1e-6) continue;
      outList.Add(new RemnantRect { X = ox + f.X, Y = oy + f.Y, W = f.W, H = f.H });
    }
    return outList;
  }

  /// <summary>Объединяет смежные свободные прямоугольники, выравнивая их по сторонам, чтобы остаток остался одним листом.</summary>
  private static List<Rect> MergeFree(List<Rect> rects)
  {
    var list = new List<Rect>(rects);
    bool merged = true; int guard = 0;
    // At most 20 merge passes; each pass merges one pair and restarts the scan.
    while (merged && guard++ < 20)
    {
      merged = false;
      for (int i = 0; i < list.Count; i++)
      {
        for (int j = i + 1; j < list.Count; j++)
        {
          var a = list[i]; var b = list[j];
          // Rectangles merge only when they share a whole edge: same Y and height and touching
          // horizontally, or same X and width and touching vertically.
          if (Math.Abs(a.Y - b.Y) <= 1e-6 && Math.Abs(a.H - b.H) <= 1e-6 && (Math.Abs(a.X + a.W - b.X) <= 1e-6 || Math.Abs(b.X + b.W - a.X) <= 1e-6))
          { double nx = Math.Min(a.X, b.X); list[i] = new Rect(nx, a.Y, Math.Max(a.X + a.W, b.X + b.W) - nx, a.H); list.RemoveAt(j); merged = true; break; }
          if (Math.Abs(a.X - b.X) <= 1e-6 && Math.Abs(a.W - b.W) <= 1e-6 && (Math.Abs(a.Y + a.H - b.Y) <= 1e-6 || Math.Abs(b.Y + b.H - a.Y) <= 1e-6))
          { double ny = Math.Min(a.Y, b.Y); list[i] = new Rect(a.X, ny, a.W, Math.Max(a.Y + a.H, b.Y + b.H) - ny); list.RemoveAt(j); merged = true; break; }
        }
        if (merged) break;
      }
    }
    return list;
  }

  private sealed record LayoutBest(List<PackedSheet>? Layout, int Evaluations, bool Cancelled);
}
