/*
 * Stores the output of CutPlanner.Solve: one CutSheetResult per packed sheet, the leftover
 * rectangles across all sheets, and batch totals. Solve fills Sheets, Remnants and the cut and
 * edge sums only after layout succeeds; on an early Error they stay empty. Area and percentage
 * properties are recomputed from the sheets on every read. CutProgress carries the snapshots
 * reported during the genetic run.
 */
using PrivaTia.Core.Geometry;
namespace PrivaTia.Core.Cutting;

/// <summary>Результат раскроя одного листа.</summary>
public sealed class CutSheetResult
{
  public List<PlacedPart> Parts { get; } = new();
  public int Index { get; set; }
  public int CutCount { get; set; }
  /// <summary>
  /// Recomputed on every read from the stored parts; UsedAllowMm2 instead sums each part's
  /// AllowAreaMm2 taken from the layout.
  /// </summary>
  public double UsedPhysMm2 => Parts.Sum(p => p.PhysW * p.PhysH);
  public double UsedAllowMm2 => Parts.Sum(p => p.AllowAreaMm2);
  public double CutLengthMm { get; set; }
  public double EdgeLengthMm { get; set; }
}

/// <summary>Свободный остаток листа, пригодный для повторного использования.</summary>
public sealed class RemnantRect
{
  public double X, Y, W, H;
  /// <summary>
  /// Checks only for positive size; the minimum-remnant filter is applied earlier, in
  /// DecomposeRemnants.
  /// </summary>
  public bool IsValid => W > 0 && H > 0;
}

/// <summary>Итог раскроя партии листов.</summary>
public sealed class CutResult
{
  public double SheetLengthMm { get; set; }
  public double SheetWidthMm { get; set; }
  public string? Error { get; set; }
  public bool Cancelled { get; set; }
  public int Evaluations { get; set; }
  public string? Algorithm { get; set; }
  public List<CutSheetResult> Sheets { get; } = new();
  public List<RemnantRect> Remnants { get; } = new();

  public double SheetAreaMm2 => SheetLengthMm * SheetWidthMm;
  public int SheetCount => Sheets.Count;
  public double TotalPhysAreaMm2 => Sheets.Sum(s => s.UsedPhysMm2);
  public double TotalAllowAreaMm2 => Sheets.Sum(s => s.UsedAllowMm2);
  /// <summary>
  /// Divides by the full physical area of every sheet, trim included, and returns 0 when there are
  /// no sheets. Example: two 1000×500 sheets holding 500000 mm² of parts give 500000/(2·500000)·100
  /// = 50%.
  /// </summary>
  public double UsedAreaPhysPct => SheetCount == 0 ? 0 : TotalPhysAreaMm2 / (SheetCount * SheetAreaMm2) * 100.0;
  public double UsedAreaAllowPct => SheetCount == 0 ? 0 : TotalAllowAreaMm2 / (SheetCount * SheetAreaMm2) * 100.0;
  /// <summary>= SheetCount·SheetArea − TotalPhysAreaMm2.</summary>
  public double WasteMm2 => SheetCount * SheetAreaMm2 - TotalPhysAreaMm2;
  /// <summary>
  /// Solve sets this to (kerf + allowance)/2; a part's extra allowance is not included.
  /// </summary>
  public double GapHalfMm { get; set; }
  public double CutLengthMm { get; set; }
  public double TotalEdgeMm { get; set; }
  public bool Guillotine { get; set; }
  public int TotalCuts => Sheets.Sum(s => s.CutCount);
}

/// <summary>Прогресс оптимизатора: лучший найденный вариант по цели пользователя.</summary>
public sealed class CutProgress
{
  public int Generation { get; init; }
  public int BestSheets { get; init; }
  public double BestAllowPct { get; init; }
  public int Evaluations { get; init; }
}
