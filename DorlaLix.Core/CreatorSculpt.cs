/*
 * Computes per-vertex sculpt fields and constrains offsets. Field groups vertices by exact
 * position and gives each position either a smoothing offset toward the average of its distinct
 * neighbors or a normalized, area-weighted normal. It maps the result back, so coincident vertices
 * get the same value. Restrict locks an offset to one axis and snaps it to a grid.
 */
using System.Numerics;

namespace DorlaLix.Core;
/// <summary>
/// Pure local sculpt mathematics. Radius/feather are UI policy;
/// core receives the already-selected dose and returns a deterministic field.
/// </summary>
public static class CreatorSculpt
{
    public static Vector3[] Field(Vector3[] points, Face[] faces, bool smooth)
    {
        var index = new Dictionary<Vector3, int>(); int[] map = new int[points.Length]; var group = new List<Vector3>();
        // Grouping by exact position lets split copies of a vertex, such as seam duplicates, share
        // neighbors and normals.
        for (int i = 0; i < points.Length; i++) { if (!index.TryGetValue(points[i], out int g)) { g = group.Count; index.Add(points[i], g); group.Add(points[i]); } map[i] = g; }
        var sums = new Vector3[group.Count]; var counts = new int[group.Count]; var edges = smooth ? new HashSet<(int, int)>() : null;
        // The set counts each undirected neighbor pair once, even when two faces share the edge.
        void Edge(int a, int b) { if (a == b) return; if (a > b) (a, b) = (b, a); if (!edges!.Add((a, b))) return; sums[a] += group[b]; sums[b] += group[a]; counts[a]++; counts[b]++; }
        foreach (var f in faces)
        {
            int a = map[f.A], b = map[f.B], c = map[f.C];
            // In normal mode the unnormalized face cross product is added, so larger faces weigh
            // more.
            if (smooth) { Edge(a, b); Edge(b, c); Edge(c, a); }
            else { var normal = Vector3.Cross(group[b] - group[a], group[c] - group[a]); sums[a] += normal; sums[b] += normal; sums[c] += normal; }
        }
        for (int i = 0; i < sums.Length; i++)
            if (smooth) sums[i] = counts[i] > 0 ? sums[i] / counts[i] - group[i] : Vector3.Zero;
            else sums[i] = sums[i].LengthSquared() > 1e-20f ? Vector3.Normalize(sums[i]) : Vector3.Zero;
        return map.Select(i => sums[i]).ToArray();
    }
    public static Vector3 Restrict(Vector3 v, int axis, float snap = 0)
    {
        if (axis is >= 1 and <= 3) v = axis switch { 1 => new Vector3(v.X, 0, 0), 2 => new Vector3(0, v.Y, 0), _ => new Vector3(0, 0, v.Z) };
        // MathF.Round sends halves to even. With snap 0.25, 0.37 gives 1.48, rounds to 1, and
        // becomes 0.25. Axis values outside 1 to 3 keep all components.
        if (snap > 0) v = new Vector3(MathF.Round(v.X / snap) * snap, MathF.Round(v.Y / snap) * snap, MathF.Round(v.Z / snap) * snap);
        return v;
    }
}
