namespace PrivaTia.Core.Cutting;

/// <summary>
/// The GA's best layout and its bookkeeping.
/// </summary>
internal sealed record GaResult(
    List<PackedSheet> Layout,
    Fitness Fit,
    int Evaluations,
    bool Cancelled);
