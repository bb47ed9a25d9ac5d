/*
 * Moves vertices toward the average of their neighbours over several passes, keeping each within
 * tolerance of its starting position. Before smoothing, it locks vertices on colour borders, sharp
 * edges, open or non-manifold edges and the lowest Z level. After each pass, triangles that would
 * flip or nearly collapse have their vertices reset. A cancellation seen at any check returns the
 * input mesh unchanged.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Begrenzte Laplace‑Glättung; benachbarte Farbgrenzen, offene Ränder, Boden und Winkelbereiche bleiben fix.</summary>
public static class MeshRepair
{
    public static Mesh Smooth(Mesh mesh, byte[] colors, float tolerance, int passes, float angle, CancellationToken ct = default)
    {
        if (tolerance < 0 || passes < 0 || angle is < 0 or > 180) throw new ArgumentException("Ungültige Reparatureinstellung.");
        // Zero tolerance or zero passes returns the same instance.
        if (tolerance == 0 || passes == 0) return mesh;
        var original = mesh.Vertices;
        var current = (Vector3[])original.Clone();
        var locked = new bool[current.Length];
        var adjacent = new List<int>[current.Length];
        var edges = new Dictionary<(int A, int B), (int Triangle, int Count)>();
        var normals = new Vector3[mesh.Faces.Length];
        float bed = mesh.Bounds().Item1.Z;
        // Example: angle 30 gives a cos of about 0.866, and neighbouring faces whose unit normals
        // have a smaller dot product lock their shared edge.
        float cos = MathF.Cos(angle * MathF.PI / 180);
        for (int i = 0; i < mesh.Faces.Length; i++)
        {
            var f = mesh.Faces[i];
            var n = Vector3.Cross(original[f.B] - original[f.A], original[f.C] - original[f.A]);
            normals[i] = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.Zero;
        }
        for (int i = 0; i < mesh.Faces.Length; i++)
        {
            var f = mesh.Faces[i];
            void Edge(int a, int b)
            {
                // Orders the pair as (smaller, larger), so both directions share one entry.
                var key = Math.Min(a, b) < Math.Max(a, b) ? (Math.Min(a, b), Math.Max(a, b)) : (Math.Max(a, b), Math.Min(a, b));
                if (edges.TryGetValue(key, out var e))
                {
                    // A second face locks the edge when its colour or normal differs too much; any
                    // third face always locks it, because Count is then no longer 1.
                    if (e.Count != 1 || colors[e.Triangle] != colors[i] || Vector3.Dot(normals[e.Triangle], normals[i]) < cos) locked[a] = locked[b] = true;
                    edges[key] = (e.Triangle, e.Count + 1);
                }
                else
                {
                    // Neighbour lists grow only on an edge's first occurrence, so each edge adds
                    // one link in each direction.
                    edges[key] = (i, 1); (adjacent[a] ??= []).Add(b); (adjacent[b] ??= []).Add(a);
                }
            }
            Edge(f.A, f.B); Edge(f.B, f.C); Edge(f.C, f.A);
        }
        // Open edges with one face and non-manifold edges lock their endpoints.
        foreach (var e in edges)
            if (e.Value.Count != 2) locked[e.Key.A] = locked[e.Key.B] = true;
        // Vertices at the lowest Z, within 0.0001, stay on the bed.
        for (int i = 0; i < current.Length; i++) if (original[i].Z <= bed + .0001f) locked[i] = true;
        for (int p = 0; p < passes; p++)
        {
            if (ct.IsCancellationRequested) return mesh;
            var next = (Vector3[])current.Clone();
            // Each iteration writes only next[i] and reads only current, so iterations don't
            // interfere; vertices in no face have null adjacency and are skipped.
            Parallel.For(0, current.Length, i =>
            {
                if (ct.IsCancellationRequested || locked[i] || adjacent[i] is null) return;
                Vector3 avg = Vector3.Zero;
                foreach (int j in adjacent[i]) avg += current[j];
                // Moves the vertex 35% of the way toward its neighbours' mean.
                var v = Vector3.Lerp(current[i], avg / adjacent[i].Count, .35f);
                var d = v - original[i]; float len = d.Length();
                // Clamps to a sphere around the original position; for example, tolerance 0.1 and
                // an offset of length 0.4 scale the offset by 0.25.
                if (len > tolerance) v = original[i] + d * (tolerance / len);
                v.Z = MathF.Max(v.Z, bed); next[i] = v;
            });
            if (ct.IsCancellationRequested) return mesh;
            bool ok = false;
            // Up to eight rounds: a face that flips (non-positive dot of old and new normal) or
            // whose area falls under 1% of before has all three vertices reset, which can make
            // neighbouring faces fail in the next round.
            for (int shrink = 0; shrink < 8; shrink++)
            {
                if (ct.IsCancellationRequested) return mesh;
                ok = true;
                foreach (var f in mesh.Faces)
                {
                    var before = Vector3.Cross(current[f.B] - current[f.A], current[f.C] - current[f.A]);
                    var after = Vector3.Cross(next[f.B] - next[f.A], next[f.C] - next[f.A]);
                    if (before.LengthSquared() > 0 && (Vector3.Dot(before, after) <= 0 || after.LengthSquared() < before.LengthSquared() * .0001f))
                    { next[f.A] = current[f.A]; next[f.B] = current[f.B]; next[f.C] = current[f.C]; ok = false; }
                }
                if (ok) break;
            }
            // If faces still fail after eight rounds, smoothing stops and the last accepted
            // positions are kept.
            if (!ok) break;
            current = next;
        }
        return new Mesh(current, mesh.Faces);
    }
}
