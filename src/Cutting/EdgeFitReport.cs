namespace PrivaTia.Core.Cutting;

/// <summary>Режимы кромки по осям, выбранные <c>CutPlanner.CheckEdgeFit</c>.</summary>
public sealed class EdgeFitReport
{
  public SheetEdgeMode XMode { get; init; }
  public SheetEdgeMode YMode { get; init; }
  public bool CanFit { get; init; }
  /// <summary>
  /// The part that failed (Full, Full), or, when nothing fits, the part that fails untrimmed;
  /// else null.
  /// </summary>
  public string? TriggerPart { get; init; }
  public bool FitsFull => XMode == SheetEdgeMode.Full && YMode == SheetEdgeMode.Full;
}
