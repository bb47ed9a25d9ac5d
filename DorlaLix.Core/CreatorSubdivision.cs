/*
 * Splits every triangle into four by inserting one shared vertex at the middle of each edge.
 */
namespace DorlaLix.Core;

using System.Numerics;

public static class CreatorSubdivision
{
    public static Mesh Split(Mesh mesh, int limit = 1_500_000)
    {
        // Keeps the result within limit: with the default of 1,500,000, at most 375,000 input
        // faces are accepted.
        if (mesh.Faces.Length > limit / 4) throw new InvalidOperationException("Netzunterteilung: Dreieckslimit erreicht.");
        var vertices = new List<Vector3>(mesh.Vertices);
        var faces = new Face[mesh.Faces.Length * 4];
        var cache = new Dictionary<(int A, int B), int>();
        int Mid(int a, int b)
        {
            // Sorting the pair makes both directions of an edge hit one cache entry, so
            // neighbouring triangles share the midpoint and no cracks appear.
            if (a > b) (a, b) = (b, a);
            if (cache.TryGetValue((a, b), out int result)) return result;
            result = vertices.Count;
            vertices.Add(vertices[a] * .5f + vertices[b] * .5f);
            cache.Add((a, b), result);
            return result;
        }
        int index = 0;
        foreach (var face in mesh.Faces)
        {
            int ab = Mid(face.A, face.B), bc = Mid(face.B, face.C), ca = Mid(face.C, face.A);
            faces[index++] = new Face(face.A, ab, ca);
            faces[index++] = new Face(ab, face.B, bc);
            faces[index++] = new Face(ca, bc, face.C);
            faces[index++] = new Face(ab, bc, ca);
        }
        return new Mesh(vertices.ToArray(), faces);
    }
}
