/*
 * Builds one cutting request for a 2800×2070 mm sheet with four part lines and solves it while
 * printing each progress report. It then prints either the error, or every sheet's placed parts
 * followed by the remnants and the totals. The printing after the check runs only when Error is
 * null.
 */
using PrivaTia.Core.Cutting;

// Kerf, edge trim and minimum remnant are in millimetres. The "Полка" line may not rotate, so it
// keeps its 1164 mm length as its placed width.
var request = new CutRequest
{
  SheetLengthMm = 2800,
  SheetWidthMm = 2070,
  Params = new CutParams { KerfMm = 4, EdgeTrimMm = 10, MinRemnantMm = 200 },
  Parts =
  {
    new CutPartItem { SourceId = 1, Name = "Бок", LengthMm = 720, WidthMm = 560, Quantity = 4, CanRotate = true, EdgeBanding = true },
    new CutPartItem { SourceId = 2, Name = "Полка", LengthMm = 1164, WidthMm = 540, Quantity = 6, CanRotate = false },
    new CutPartItem { SourceId = 3, Name = "Дно", LengthMm = 1200, WidthMm = 560, Quantity = 2, CanRotate = true },
    new CutPartItem { SourceId = 4, Name = "Фасад", LengthMm = 716, WidthMm = 596, Quantity = 4, CanRotate = true },
  },
};

var result = CutPlanner.Solve(request, new ConsoleProgress());
if (result.Error != null)
{
  Console.WriteLine($"Error: {result.Error}");
  return;
}

Console.WriteLine($"Algorithm: {result.Algorithm}; sheets: {result.SheetCount}");
foreach (var sheet in result.Sheets)
{
  // Index is zero-based, so one is added for display.
  Console.WriteLine($"Sheet {sheet.Index + 1}: {sheet.Parts.Count} parts, {sheet.CutCount} cuts");
  foreach (var part in sheet.Parts)
    Console.WriteLine($"  {part.Name,-6} {part.PhysW:0.#}x{part.PhysH:0.#} at ({part.X:0.#}, {part.Y:0.#}){(part.Rotated ? " rotated" : "")}");
}
foreach (var remnant in result.Remnants)
  Console.WriteLine($"Remnant {remnant.W:0.#}x{remnant.H:0.#} at ({remnant.X:0.#}, {remnant.Y:0.#})");
Console.WriteLine($"Cut length: {result.CutLengthMm:0.#} mm; edge banding: {result.TotalEdgeMm:0.#} mm");
// WasteMm2 is in square millimetres; dividing by 1e6 gives square metres.
Console.WriteLine($"Utilisation: {result.UsedAreaPhysPct:0.##}%; waste: {result.WasteMm2 / 1e6:0.###} m²");

/// <summary>Prints each generation's best as the search reports it.</summary>
sealed class ConsoleProgress : IProgress<CutProgress>
{
  public void Report(CutProgress value)
    => Console.WriteLine($"Generation {value.Generation}: {value.BestSheets} sheets, {value.BestAllowPct:0.##}%");
}
