namespace DorlaLix.Core;

public sealed class ResinMeshSweep(Mesh mesh)
{
    public LayerSegment[] Intersect(double z, CancellationToken ct) => throw new NotImplementedException();
}
