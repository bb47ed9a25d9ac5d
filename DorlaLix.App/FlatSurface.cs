/*
 * Turns chosen mesh faces into WPF preview geometry and maps each registered geometry back to its
 * source mesh.
 */
using System.Runtime.CompilerServices;

namespace DorlaLix.App;

/// Builds disconnected per-face geometry for a subset of mesh faces and remembers the source mesh
/// of each registered geometry.
internal static class FlatSurface
{
    /// <summary>
    /// The weak table does not keep geometries alive. Add throws if a geometry is already
    /// registered.
    /// </summary>
    private static readonly ConditionalWeakTable<System.Windows.Media.Media3D.MeshGeometry3D, DorlaLix.Core.Mesh> Source = new();
    public static void Register(System.Windows.Media.Media3D.MeshGeometry3D g, DorlaLix.Core.Mesh m) => Source.Add(g, m);
    public static bool TryMesh(System.Windows.Media.Media3D.MeshGeometry3D g, out DorlaLix.Core.Mesh mesh) => Source.TryGetValue(g, out mesh!);
    /// <summary>
    /// The face normal is the cross product of (B−A) and (C−A). A degenerate face falls back to
    /// UnitZ.
    /// </summary>
    public static System.Numerics.Vector3 Normal(DorlaLix.Core.Mesh mesh, int i) { var f = mesh.Faces[i]; var n = System.Numerics.Vector3.Cross(mesh.Vertices[f.B] - mesh.Vertices[f.A], mesh.Vertices[f.C] - mesh.Vertices[f.A]); return n.LengthSquared() > 0 ? System.Numerics.Vector3.Normalize(n) : System.Numerics.Vector3.UnitZ; }
    public static System.Windows.Media.Media3D.MeshGeometry3D Geometry(DorlaLix.Core.Mesh mesh, System.Collections.Generic.IEnumerable<int> faces)
    {
        var geometry = new System.Windows.Media.Media3D.MeshGeometry3D();
        // Each face gets its own three vertices carrying its flat normal, so faces {2,5} give six
        // positions indexed 0 to 5.
        foreach (int index in faces) { var f = mesh.Faces[index]; var n = Normal(mesh, index);
            foreach (int v in new[] { f.A, f.B, f.C }) { var p = mesh.Vertices[v]; geometry.TriangleIndices.Add(geometry.Positions.Count); geometry.Positions.Add(new System.Windows.Media.Media3D.Point3D(p.X, p.Y, p.Z)); geometry.Normals.Add(new System.Windows.Media.Media3D.Vector3D(n.X, n.Y, n.Z)); }
        }
        // Freezing makes the geometry immutable and usable from other threads.
        geometry.Freeze(); return geometry;
    }
}
