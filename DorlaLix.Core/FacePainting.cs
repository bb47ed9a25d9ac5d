/*
 * Assigns material slots to mesh faces. Paint tests each face centroid against a single brush
 * point, while the stroke path uses StrokeHits with cached centers and normals to mark faces near
 * any stroke point, then ApplyHits turns those marks into a new color array. Both paths work on a
 * copy of the input and return null when nothing changed. The caches are weakly keyed on the Mesh
 * instance and depend on its geometry not changing after first use.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DorlaLix.Core;

/// <summary>Recolors the faces whose centroid lies within a brush radius of a point and returns
/// the recolored per-face slot array, or null if no face actually changed.</summary>
public static class FacePainting
{
    // Every stroke point may brush-test all faces, so the per-face centres and
    // normals are cached per mesh instead of being recomputed.
    private static readonly ConditionalWeakTable<Mesh, Vector3[]> centerCache = new();
    private static readonly ConditionalWeakTable<Mesh, Vector3[]> normalCache = new();

    public static byte[]? Paint(Mesh mesh, byte[] colors, Vector3 point, float radius, byte slot)
    {
        // Only slots 0 to 7 are accepted.
        if (radius <= 0 || slot >= Palette.Size) throw new ArgumentException("Ungültiger Pinsel.");
        byte[] result = (byte[])colors.Clone();
        int changed = 0;
        float r2 = radius * radius;
        // Each iteration writes only its own index, so the parallel writes never overlap; the
        // shared counter is updated with Interlocked.
        Parallel.For(0, mesh.Faces.Length, i =>
        {
            Face f = mesh.Faces[i];
            Vector3 center = (mesh.Vertices[f.A] + mesh.Vertices[f.B] + mesh.Vertices[f.C]) / 3f;
            if (Vector3.DistanceSquared(center, point) <= r2 && result[i] != slot)
            {
                result[i] = slot;
                Interlocked.Increment(ref changed);
            }
        });
        return changed == 0 ? null : result;
    }

    /// <summary>Cached precomputed per-face centroid of the immutable mesh geometry.</summary>
    public static Vector3[] Centers(Mesh mesh) =>
        centerCache.GetValue(mesh, BuildCenters);

    private static Vector3[] BuildCenters(Mesh mesh)
    {
        Vector3[] centers = new Vector3[mesh.Faces.Length];
        Parallel.For(0, centers.Length, i =>
        {
            Face f = mesh.Faces[i];
            centers[i] = (mesh.Vertices[f.A] + mesh.Vertices[f.B] + mesh.Vertices[f.C]) / 3f;
        });
        return centers;
    }

    /// <summary>Cached precomputed per-face unit normals; degenerate faces map to zero.</summary>
    public static Vector3[] Normals(Mesh mesh) =>
        normalCache.GetValue(mesh, static m => m.Faces.Select(f =>
        {
            Vector3 n = Vector3.Cross(m.Vertices[f.B] - m.Vertices[f.A], m.Vertices[f.C] - m.Vertices[f.A]);
            return n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.Zero;
        }).ToArray());

    /// <summary>
    /// A cos below -1, such as the default -2, turns off the normal test, so normals and samples
    /// are only read when cos is -1 or more. samples[s] is paired with points[s]. A face is marked
    /// 1 once any point is within radius.
    /// </summary>
    public static int[] StrokeHits(Vector3[] centers, Vector3[] points, float radius,
        Vector3[]? normals = null, Vector3[]? samples = null, float cos = -2)
    {
        int[] hits = new int[centers.Length];
        float r2 = radius * radius;
        Parallel.For(0, centers.Length, i =>
        {
            for (int s = 0; s < points.Length; s++)
                if (Vector3.DistanceSquared(centers[i], points[s]) <= r2
                    && (cos < -1 || Vector3.Dot(normals![i], samples![s]) >= cos)) { hits[i] = 1; break; }
        });
        return hits;
    }

    /// <summary>
    /// hits must be at least as long as colors; a zero entry leaves that face unchanged.
    /// </summary>
    public static byte[]? ApplyHits(byte[] colors, int[] hits, byte slot)
    {
        byte[] r = (byte[])colors.Clone();
        bool c = false;
        for (int i = 0; i < colors.Length; i++) if (hits[i] != 0 && r[i] != slot) { r[i] = slot; c = true; }
        return c ? r : null;
    }
}
