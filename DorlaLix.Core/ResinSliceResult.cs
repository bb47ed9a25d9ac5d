namespace DorlaLix.Core;

/// <summary>
/// Diagnostics recorded when a physical slice cannot become a resin mask.
/// </summary>
public sealed record ResinSliceFailure(
    string Message,
    int? ModelIndex = null,
    bool NeedsRepair = false,
    MeshGeometryCheck.Report? Geometry = null);

/// <summary>
/// A physical slice paired with its resin-mask generation outcome.
/// </summary>
public sealed record ResinSliceResult(
    ResinSliceJob Job,
    ResinSliceFailure? Failure)
{
    /// <summary>
    /// Resin-ready layout prepared for this slice, when available.
    /// </summary>
    public ResinMaskPreparation.Layout? Layout { get; init; }
}

/// <summary>
/// Prepared resin-ready layout plus optional failure diagnostics.
/// </summary>
public sealed record ResinPreparationResult(
    ResinMaskPreparation.Layout? Layout,
    ResinSliceFailure? Failure);
