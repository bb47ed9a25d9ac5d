/*
 * Holds one layer's infill segments, an optional warning and an optional continuous track result.
 */
using System.Numerics;

namespace DorlaLix.Core;

public sealed record LayerInfillResult(LayerSegment[] Paths, string? Warning)
{
    /// <summary>Parallel (translatorisch) angelegte, zeilenbasiert verkettete Tracks.</summary>
    public FdmRowSerpentine.Result? Continuous { get; init; }
}
