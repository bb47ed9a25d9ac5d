/*
 * Inspect first merges vertices with identical positions into shared ids. It then sorts each face
 * into invalid, degenerate or valid, counting exact duplicate triples and recording every directed
 * edge of the valid faces. The edge counts then give open, multiply shared and inconsistently
 * wound edges. Cancellation is polled every 4096 items and yields null instead of a report.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class MeshGeometryCheck
{
    public sealed record Report(int Triangles, int Open, int Multiple, int Orientation, int Degenerate, int Duplicate, int Invalid)
    {
        /// <summary>
        /// An empty mesh never passes, even when every fault count is zero.
        /// </summary>
        public bool Passed => Triangles > 0 && Open == 0 && Multiple == 0 && Orientation == 0 && Degenerate == 0 && Duplicate == 0 && Invalid == 0;
    }
    public static Report? Inspect(Mesh mesh, CancellationToken ct = default)
    {
        var positions = new Dictionary<Vector3, int>();
        var vertices = new int[mesh.Vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            if ((i & 4095) == 0 && ct.IsCancellationRequested)
                return null;
            var vertex = mesh.Vertices[i];
            if (!float.IsFinite(vertex.X) || !float.IsFinite(vertex.Y) || !float.IsFinite(vertex.Z))
            {
                // Marks a non-finite position so that any face using it is counted as invalid.
                vertices[i] = -1;
                continue;
            }
            if (!positions.TryGetValue(vertex, out var value))
            {
                value = positions.Count;
                positions.Add(vertex, value);
            }
            vertices[i] = value;
        }
        var edges = new Dictionary<(int, int), (int Faces, int Same)>();
        void Edge(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            edges.TryGetValue(key, out var count);
            // Same counts traversals from the lower id to the higher one. Two correctly wound
            // neighbours cross a shared edge in opposite directions, giving Same 1: for example,
            // faces (0,1,2) and (0,2,3) traverse that edge as 2→0 and 0→2.
            edges[key] = (count.Faces + 1, count.Same + (a < b ? 1 : 0));
        }
        var exact = new HashSet<(int, int, int)>();
        int orientation = 0, degenerate = 0, duplicate = 0, invalid = 0;
        for (var i = 0; i < mesh.Faces.Length; i++)
        {
            if ((i & 4095) == 0 && ct.IsCancellationRequested)
                return null;
            var face = mesh.Faces[i];
            // The uint cast also rejects negative indices.
            if ((uint)face.A >= (uint)vertices.Length || (uint)face.B >= (uint)vertices.Length || (uint)face.C >= (uint)vertices.Length)
            {
                invalid++;
                continue;
            }
            var a = vertices[face.A];
            var b = vertices[face.B];
            var c = vertices[face.C];
            if (a < 0 || b < 0 || c < 0)
            {
                invalid++;
                continue;
            }
            var area = Vector3.Cross(mesh.Vertices[face.B] - mesh.Vertices[face.A], mesh.Vertices[face.C] - mesh.Vertices[face.A]);
            if (a == b || b == c || a == c || area.LengthSquared() == 0)
            {
                degenerate++;
                continue;
            }
            // Sorting the ids makes (1,2,0) and (0,2,1) equal, so duplicates are found whatever
            // their starting vertex or winding. Duplicates still add their edges.
            var sorted = (a, b, c);
            if (sorted.a > sorted.b) (sorted.a, sorted.b) = (sorted.b, sorted.a);
            if (sorted.b > sorted.c) (sorted.b, sorted.c) = (sorted.c, sorted.b);
            if (sorted.a > sorted.b) (sorted.a, sorted.b) = (sorted.b, sorted.a);
            if (!exact.Add(sorted)) duplicate++;
            Edge(a, b);
            Edge(b, c);
            Edge(c, a);
        }
        int open = 0, multiple = 0;
        var edgeIndex = 0;
        foreach (var edge in edges.Values)
        {
            if ((edgeIndex++ & 4095) == 0 && ct.IsCancellationRequested)
                return null;
            // Each edge is counted in at most one class, checked in this order.
            if (edge.Faces == 1)
                open++;
            else if (edge.Faces > 2)
                multiple++;
            else if (edge.Same != 1)
                orientation++;
        }
        return ct.IsCancellationRequested ? null : new(
            mesh.Faces.Length, open, multiple, orientation, degenerate, duplicate, invalid);
    }
}
