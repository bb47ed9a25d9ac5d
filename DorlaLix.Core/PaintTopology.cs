/*
 * Builds, once per mesh instance, a record of which faces share an edge, and uses it to keep only
 * the painted faces reachable from seed faces. Vertices are matched by position rounded to six
 * decimals, so duplicated seam vertices still connect. FindFace instead looks up a face by its raw
 * vertex indices.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
namespace DorlaLix.Core;
/// <summary>Edge adjacency for a (possibly loaded, un-subdivided) mesh.
/// Coincident vertices are welded by position, so painting never stops at a
/// duplicated vertex.</summary>
public sealed class PaintTopology
{
    /// <summary>
    /// Keyed on the mesh object itself, so a new mesh gets new topology and an entry lives only as
    /// long as its mesh.
    /// </summary>
    static readonly ConditionalWeakTable<Mesh, PaintTopology> cache = new();
    readonly List<int>[] neighbors;
    readonly Dictionary<(int, int, int), int> faces = new();
    public static PaintTopology For(Mesh mesh) => cache.GetValue(mesh, static m => new PaintTopology(m));
    public IReadOnlyList<int> Neighbors(int face) => neighbors[face] is { } n ? n : Array.Empty<int>();
    static (int, int, int) FaceKey(int a, int b, int c)
    {
        // Three swaps sort the indices, so any order of the same corners gives one key: (9,5,2)
        // becomes (5,9,2), then (5,2,9), then (2,5,9).
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }
    public int FindFace(int a, int b, int c) => faces.TryGetValue(FaceKey(a, b, c), out int index) ? index : -1;
    PaintTopology(Mesh mesh)
    {
        neighbors = new List<int>[mesh.Faces.Length];
        var ids = new int[mesh.Vertices.Length];
        var byPosition = new Dictionary<(double, double, double), int>();
        for (int i = 0; i < ids.Length; i++)
        {
            var v = mesh.Vertices[i];
            var key = (Math.Round(v.X, 6), Math.Round(v.Y, 6), Math.Round(v.Z, 6));
            if (!byPosition.TryGetValue(key, out int id))
            {
                id = byPosition.Count;
                byPosition.Add(key, id);
            }
            ids[i] = id;
        }
        var edges = new Dictionary<(int, int), int>();
        for (int i = 0; i < mesh.Faces.Length; i++)
        {
            var face = mesh.Faces[i];
            // For duplicate faces over the same indices, the first index is kept.
            faces.TryAdd(FaceKey(face.A, face.B, face.C), i);
            link(face.A, face.B, i);
            link(face.B, face.C, i);
            link(face.C, face.A, i);
        }
        void link(int x, int y, int i)
        {
            x = ids[x]; y = ids[y];
            // An edge whose ends weld together has no length and links nothing.
            if (x == y) return;
            var key = x < y ? (x, y) : (y, x);
            // Only the last face seen on each welded edge is remembered, so three faces on one
            // edge link as a chain: the second to the first, and the third to the second.
            if (edges.TryGetValue(key, out int other) && i != other)
            {
                (neighbors[i] ??= new()).Add(other);
                (neighbors[other] ??= new()).Add(i);
            }
            edges[key] = i;
        }
    }
    /// <summary>
    /// Breadth-first search runs from the seeds over neighbours whose hits entry is nonzero, and
    /// any face not reached is cleared. Seeds are marked even if unhit, and seeds outside hits are
    /// skipped. With no seeds, every entry becomes zero.
    /// </summary>
    public void KeepConnected(int[] hits, IReadOnlyList<int> seeds)
    {
        var visited = new bool[hits.Length];
        var queue = new Queue<int>();
        foreach (int seed in seeds)
        {
            if (seed < 0 || seed >= hits.Length || visited[seed]) continue;
            hits[seed] = 1;
            visited[seed] = true;
            queue.Enqueue(seed);
        }
        while (queue.Count > 0)
        {
            int face = queue.Dequeue();
            foreach (int next in Neighbors(face))
            {
                if (hits[next] == 0 || visited[next]) continue;
                visited[next] = true;
                queue.Enqueue(next);
            }
        }
        for (int i = 0; i < hits.Length; i++)
            if (!visited[i]) hits[i] = 0;
    }
}
