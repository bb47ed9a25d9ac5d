/*
 * Bounding-volume tree over one mesh's triangles, built once per mesh for the cut outline. It
 * answers whether a ray from the eye hits any triangle between a near and a far distance, so the
 * outline is drawn only where no model surface lies in front of it.
 */
using System.Numerics;
using DorlaLix.Core;

namespace DorlaLix.App;

internal sealed class CutOcclusionIndex
{
    /// <summary>
    /// Count 0 marks an inner node whose children are at index + 1 and Right; a leaf holds Count
    /// faces from order[Start].
    /// </summary>
    private readonly record struct Node(Vector3 Min, Vector3 Max, int Start, int Count, int Right);

    private readonly Mesh mesh;
    private readonly int[] order;
    private readonly List<Node> nodes = [];

    public CutOcclusionIndex(Mesh mesh)
    {
        this.mesh = mesh;
        order = Enumerable.Range(0, mesh.Faces.Length).ToArray();
        var centers = mesh.Faces.Select(f => (mesh.Vertices[f.A] + mesh.Vertices[f.B] + mesh.Vertices[f.C]) / 3).ToArray();
        if (order.Length > 0) Build(0, order.Length, centers);
    }

    /// <summary>
    /// Splits at the median of the longest centre extent until at most eight faces remain.
    /// </summary>
    private int Build(int start, int count, Vector3[] centers)
    {
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        var low = min; var high = max;
        for (var i = start; i < start + count; i++)
        {
            var f = mesh.Faces[order[i]];
            foreach (var v in (ReadOnlySpan<Vector3>)[mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C]]) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            low = Vector3.Min(low, centers[order[i]]); high = Vector3.Max(high, centers[order[i]]);
        }
        var index = nodes.Count;
        nodes.Add(new Node(min, max, start, count, 0));
        if (count <= 8) return index;
        var extent = high - low;
        var axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
        Array.Sort(order, start, count, Comparer<int>.Create((a, b) => centers[a][axis].CompareTo(centers[b][axis])));
        var half = count / 2;
        Build(start, half, centers);
        var right = Build(start + half, count - half, centers);
        nodes[index] = new Node(min, max, start, 0, right);
        return index;
    }

    /// <summary>
    /// True when the ray origin + t·direction (direction of unit length) hits a triangle other
    /// than skipFace with near &lt; t &lt; far.
    /// </summary>
    public bool Occludes(Vector3 origin, Vector3 direction, float near, float far, int skipFace)
    {
        if (nodes.Count == 0 || far <= near) return false;
        var inverse = Vector3.One / direction;
        var stack = new Stack<int>(); stack.Push(0);
        while (stack.Count > 0)
        {
            var at = stack.Pop(); var node = nodes[at];
            // Slab test: the ray's entry and exit distances of the box must overlap (near, far).
            var t1 = (node.Min - origin) * inverse; var t2 = (node.Max - origin) * inverse;
            var enter = Vector3.Min(t1, t2); var leave = Vector3.Max(t1, t2);
            var from = MathF.Max(near, MathF.Max(enter.X, MathF.Max(enter.Y, enter.Z)));
            var to = MathF.Min(far, MathF.Min(leave.X, MathF.Min(leave.Y, leave.Z)));
            if (!(from <= to)) continue;
            if (node.Count == 0)
            {
                stack.Push(node.Right); stack.Push(at + 1);
                continue;
            }
            for (var i = node.Start; i < node.Start + node.Count; i++)
            {
                var face = order[i];
                if (face == skipFace) continue;
                var f = mesh.Faces[face];
                if (CreatorVertexPick.Hit(origin, direction, mesh.Vertices[f.A], mesh.Vertices[f.B], mesh.Vertices[f.C], out var t)
                    && t > near && t < far) return true;
            }
        }
        return false;
    }
}
