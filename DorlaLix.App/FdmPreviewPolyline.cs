/*
 * Thins a print path for the 3D preview: Ramer-Douglas-Peucker keeps both ends and every point that
 * lies farther than the tolerance from the chord of its range. A closed path (last point equal to the
 * first) keeps its farthest point, so it stays closed and does not collapse to one chord.
 */
using System.Numerics;

namespace DorlaLix.App;

internal static class FdmPreviewPolyline
{
    public static Vector2[] Simplify(Vector2[] points, float tolerance, CancellationToken ct)
    {
        if (points.Length < 3) return points;
        var keep = new bool[points.Length];
        keep[0] = keep[^1] = true;
        var ranges = new Stack<(int First, int Stop)>();
        ranges.Push((0, points.Length - 1));
        float tolerance2 = tolerance * tolerance;
        while (ranges.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (first, stop) = ranges.Pop();
            if (stop - first < 2) continue;
            var ab = points[stop] - points[first];
            float ab2 = ab.LengthSquared();
            int far = -1;
            float farDistance = tolerance2;
            for (int i = first + 1; i < stop; i++)
            {
                // A chord of zero length (closed path) measures the distance to its end point.
                float u = ab2 > 0 ? Math.Clamp(Vector2.Dot(points[i] - points[first], ab) / ab2, 0f, 1f) : 0f;
                float distance = Vector2.DistanceSquared(points[i], points[first] + ab * u);
                if (distance > farDistance) { farDistance = distance; far = i; }
            }
            if (far < 0) continue;
            keep[far] = true;
            ranges.Push((first, far));
            ranges.Push((far, stop));
        }
        return points.Where((_, i) => keep[i]).ToArray();
    }
}
