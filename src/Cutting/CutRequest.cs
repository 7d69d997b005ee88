namespace PrivaTia.Core.Cutting;

/// <summary>Задание на раскрой: лист, параметры и детали.</summary>
public sealed class CutRequest
{
  public double SheetLengthMm { get; set; }
  public double SheetWidthMm { get; set; }
  public CutParams Params { get; set; } = new();
  public List<CutPartItem> Parts { get; set; } = new();
}

/// <summary>Строка задания: деталь с размерами и количеством.</summary>
public sealed class CutPartItem
{
  public long SourceId { get; set; }
  public string Name { get; set; } = string.Empty;
  public double LengthMm { get; set; }
  public double WidthMm { get; set; }
  public int Quantity { get; set; }
  public bool CanRotate { get; set; }
  public bool EdgeBanding { get; set; }
  public double ExtraAllowanceMm { get; set; }
}

/// <summary>
/// Параметры раскроя. The defaults run the genetic search for real and repeat a plan for the same
/// request; trims, kerf and allowances start at 0.
/// </summary>
public sealed class CutParams
{
  public bool Guillotine { get; set; }
  public bool AllowEdgeRelax { get; set; }
  public bool StickToEdge { get; set; }
  public double EdgeTrimMm { get; set; }
  public double KerfMm { get; set; }
  public double AllowanceMm { get; set; }
  public double MinRemnantMm { get; set; }
  /// <summary>0 = no limit.</summary>
  public int MaxSheets { get; set; }
  public CutGoal Goal { get; set; } = CutGoal.MinSheets;
  public int Population { get; set; } = 60;
  public int Generations { get; set; } = 200;
  public int StallGenerations { get; set; } = 30;
  public int Seed { get; set; } = 1;
  public TimeSpan TimeLimit { get; set; } = TimeSpan.FromSeconds(20);
}
