/*
 * Joins closed wall paths whose edges cross or come within 1.35 nozzle widths, using a uniform
 * grid of short edge pieces and a union-find over path indices. Each path's pieces first query the
 * grid for earlier paths and are then inserted, so every pair of paths is tested once. A failed
 * precondition or a spent work budget returns the input unchanged; otherwise the families go to
 * FdmLocalRoute.OrderGroups.
 */
using System.Numerics;

namespace DorlaLix.Core;

// Groups closed walls that touch or overlap into families, then hands the
// families on for ordering. The search stops early when its work budget runs out.
internal static class FdmWallFamilies
{
    private readonly record struct Edge(Vector2 A, Vector2 B, int Path);

    /// <summary>
    /// Squared distance from p to segment ab; a zero-length segment measures to a.
    /// </summary>
    private static double D2(Vector2 p, Vector2 a, Vector2 b)
    {
        var v = b - a;
        float den = v.LengthSquared();
        Vector2 q = den > 0 ? a + v * Math.Clamp(Vector2.Dot(p - a, v) / den, 0, 1) : a;
        return Vector2.DistanceSquared(p, q);
    }

    /// <summary>
    /// Twice the signed triangle area, in double; its sign says which side of ab c lies on.
    /// </summary>
    private static double Cross(Vector2 a, Vector2 b, Vector2 c)
        => (double)(b.X - a.X) * (c.Y - a.Y) - (double)(b.Y - a.Y) * (c.X - a.X);

    private static bool Near(Edge p, Edge q, double lim)
    {
        // Only strict sign changes count as a crossing; touching or collinear edges fall through
        // to the endpoint distance test against the squared limit.
        double c1 = Cross(p.A, p.B, q.A), c2 = Cross(p.A, p.B, q.B), c3 = Cross(q.A, q.B, p.A), c4 = Cross(q.A, q.B, p.B);
        bool proper = ((c1 > 0 && c2 < 0) || (c1 < 0 && c2 > 0)) && ((c3 > 0 && c4 < 0) || (c3 < 0 && c4 > 0));
        return proper || Math.Min(Math.Min(D2(p.A, q.A, q.B), D2(p.B, q.A, q.B)), Math.Min(D2(q.A, p.A, p.B), D2(q.B, p.A, p.B))) <= lim;
    }

    internal static FdmPath[] Group(FdmPath[] input, Vector2? start, Vector2? end, PrintSettings s, int layerIndex, CancellationToken ct)
    {
        if (input.Length < 3 || input.Length > 2048 || input.Any(p => !FdmLocalRoute.Raw(p) || !FdmLocalRoute.Closed(p) || !FdmLocalRoute.Wall(p))) return input;
        // With a 0.4 nozzle, cells are 1.2 wide and reach is 0.54, so lim is about 0.29.
        double cell = Math.Max(1, s.Nozzle * 3), reach = s.Nozzle * 1.35, lim = reach * reach; long budget = 4_000_000;
        var grid = new Dictionary<(int, int), List<Edge>>(); int[] roots = Enumerable.Range(0, input.Length).ToArray();
        // fi halves paths while walking; union keeps the lower index as root.
        int ci(double x) => (int)Math.Floor(x / cell); int fi(int k) { while (roots[k] != k) { roots[k] = roots[roots[k]]; k = roots[k]; } return k; }
        void union(int a, int b) { a = fi(a); b = fi(b); if (a != b) roots[Math.Max(a, b)] = Math.Min(a, b); }
        bool ForEachCell(Edge e, double expand, Func<(int, int), bool> action)
        {
            int i0 = ci(Math.Min(e.A.X, e.B.X) - expand), i1 = ci(Math.Max(e.A.X, e.B.X) + expand);
            int j0 = ci(Math.Min(e.A.Y, e.B.Y) - expand), j1 = ci(Math.Max(e.A.Y, e.B.Y) + expand);
            // Each cell visited costs one unit of budget; false means the budget is spent or the
            // action stopped.
            for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++) { if (--budget < 0 || !action((i, j))) return false; }
            return true;
        }
        for (int i = 0; i < input.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var pts = input[i].Points; var segs = new List<Edge>();
            for (int k = 1; k < pts.Length; k++)
            {
                if ((k & 1023) == 0) ct.ThrowIfCancellationRequested();
                // A 3.0-long segment with 1.2 cells becomes n = 3 pieces of 1.0, keeping each
                // piece's cell box small.
                var a = pts[k - 1]; var b = pts[k]; if (a == b) continue; int n = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(a, b) / cell));
                for (int m = 0; m < n; m++) { if (--budget < 0) return input; var e = new Edge(Vector2.Lerp(a, b, (float)m / n), Vector2.Lerp(a, b, (float)(m + 1) / n), i); if (!ForEachCell(e, reach, key => { if (!grid.TryGetValue(key, out var bucket)) return true; foreach (var o in bucket) { if (--budget < 0) return false; if (fi(i) != fi(o.Path) && Near(e, o, lim)) union(i, o.Path); } return true; })) return input; segs.Add(e); }
            }
            // Inserting after the query keeps a path from matching its own pieces.
            foreach (var e in segs) if (!ForEachCell(e, 0, key => { if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = []; bucket.Add(e); return true; })) return input;
        }
        var groups = Enumerable.Range(0, input.Length).GroupBy(fi).Select(g => g.Select(i => input[i]).ToArray()).ToArray();
        return FdmLocalRoute.OrderGroups(input, groups, start, end, s, layerIndex, ct);
    }
}
