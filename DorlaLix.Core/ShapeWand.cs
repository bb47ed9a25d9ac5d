/*
 * Selects a connected patch of faces by breadth-first growth from a seed face over
 * shared-neighbour topology. A face is accepted only if it passes both cone tests, against the
 * face it was reached from and against the seed. The boolean array holds the selection and also
 * serves as the visited set, so each face is queued at most once.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Region growing by surface orientation: a face joins when its normal stays within
/// a cone around the normal of the selected neighbour it is reached from and within
/// a wider cone around the seed normal.
/// Sensitivity 0–100: neighbour cone 2°→80°, seed cone 8°→170° (half angles).
/// </summary>
public static class ShapeWand
{
    /// <summary>Select around a hit face. A canceled run returns the faces reached so far.</summary>
    public static bool[] Select(Mesh mesh, int seed, double sensitivity,
        CancellationToken ct = default)
    {
        if (seed < 0 || seed >= mesh.Faces.Length)
            throw new ArgumentOutOfRangeException(nameof(seed));
        // A run cancelled before it starts selects nothing, not even the seed.
        if (ct.IsCancellationRequested)
            return new bool[mesh.Faces.Length];
        // Sensitivity is clamped to 0–100, so out-of-range values act as the nearest end.
        double scale = Math.Clamp(sensitivity, 0, 100) / 100;
        var normals = FacePainting.Normals(mesh);
        var topology = PaintTopology.For(mesh);
        // The cone half-angles are turned into cosine limits for the dot-product tests. At
        // sensitivity 50, the neighbour cone is 41° (cos ≈ 0.755) and the seed cone is 89° (cos ≈
        // 0.017).
        float neighborLimit = (float)Math.Cos((2 + 78 * scale) * Math.PI / 180);
        float seedLimit = (float)Math.Cos((8 + 162 * scale) * Math.PI / 180);
        var selected = new bool[mesh.Faces.Length];
        var queue = new Queue<int>();
        selected[seed] = true;
        queue.Enqueue(seed);
        while (queue.Count > 0)
        {
            if (ct.IsCancellationRequested)
                return selected;
            int face = queue.Dequeue();
            foreach (int neighbor in topology.Neighbors(face))
            {
                // Faces with a zero normal are never selected. The neighbour test alone would let
                // gradual curvature drift without bound, and the seed cone limits that drift.
                if (selected[neighbor] || normals[neighbor] == Vector3.Zero
                    || Vector3.Dot(normals[face], normals[neighbor]) < neighborLimit
                    || Vector3.Dot(normals[seed], normals[neighbor]) < seedLimit)
                    continue;
                selected[neighbor] = true;
                queue.Enqueue(neighbor);
            }
        }
        return selected;
    }
}
