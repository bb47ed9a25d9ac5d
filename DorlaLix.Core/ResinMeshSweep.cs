/*
 * Cuts one resin model at a layer height: the per-mesh form of LayerContours.Intersect, whose
 * segments are returned in face order. Cancellation throws instead of returning null, so every
 * caller gets an array.
 */
namespace DorlaLix.Core;

public sealed class ResinMeshSweep(Mesh mesh)
{
    public LayerSegment[] Intersect(double z, CancellationToken ct)
        => LayerContours.Intersect([mesh], z, ct) ?? throw new OperationCanceledException(ct);
}
