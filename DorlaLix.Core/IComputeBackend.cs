/*
 * Declares the contract engines use to compute one normal per mesh face asynchronously, with
 * cancellation, on a named backend.
 */
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaLix.Core;

/// <summary>
/// Compute backend used by engines for heavier mesh workloads such as face normals.
/// </summary>
public interface IComputeBackend
{
    string Name { get; }
    Task<Vector3[]> FaceNormalsAsync(Mesh mesh, CancellationToken ct);
}
