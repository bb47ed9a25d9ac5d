/*
 * Computes unit face normals on the thread pool with one parallel slot per face; degenerate faces
 * get a zero vector, and the token can stop the loop.
 */
using System.Numerics;
namespace DorlaLix.Core;
public sealed class CpuComputeBackend:IComputeBackend
{
    public string Name=>"CPU · parallel";
    public Task<Vector3[]> FaceNormalsAsync(Mesh mesh,CancellationToken ct)=>Task.Run(()=>
    {
        var n=new Vector3[mesh.Faces.Length];
        Parallel.For(0,n.Length,new ParallelOptions{CancellationToken=ct},i=>{var f=mesh.Faces[i];var v=Vector3.Cross(mesh.Vertices[f.B]-mesh.Vertices[f.A],mesh.Vertices[f.C]-mesh.Vertices[f.A]);n[i]=v.LengthSquared()>0?Vector3.Normalize(v):Vector3.Zero;});
        return n;
    },ct);
}
