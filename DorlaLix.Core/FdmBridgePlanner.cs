/*
 * Checks the bridges of a sliced job. Overhanging wall and bottom segments are first marked through
 * FdmOverhangPlanner. Every Bridge path then gets all its segments marked as bridge spans, and each
 * one is tested for support under both ends against the layer below. The bridged length, the runs
 * not anchored on both ends and the layers whose coverage could not be built completely go into
 * the BridgeReport and one "Brückenprüfung" warning. Coverage answers whether a point lies on the
 * extruded material of one layer, through a grid of that layer's path segments.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmBridgePlanner
{
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        job = FdmOverhangPlanner.Apply(job, ct);
        var layers = (FdmLayer[])job.Layers.Clone();
        double nozzle = job.Settings.Nozzle, bridgeMm = 0;
        int runs = 0, unanchored = 0, incomplete = 0;
        for (int i = 0; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = layers[i];
            if (!layer.Paths.Any(p => p.Kind == FdmPathKind.Bridge)) continue;
            // The first layer rests on the bed, so its ends need no check. The 0.8 overlap is the
            // one the interior bridge planner uses for its supports.
            var below = i > 0 ? new Coverage(layers[i - 1], nozzle, ct, 0.8) : null;
            var paths = (FdmPath[])layer.Paths.Clone();
            for (int k = 0; k < paths.Length; k++)
            {
                var path = paths[k];
                if (path.Kind != FdmPathKind.Bridge || path.Points.Length < 2) continue;
                paths[k] = path with { BridgeSegments = Enumerable.Repeat(true, path.Points.Length - 1).ToArray() };
                bridgeMm += FdmSkinMinimum.Length(path); runs++;
                if (below is not null && !(below.Supported(path.Points[0]) && below.Supported(path.Points[^1]))) unanchored++;
            }
            if (below is { Complete: false }) incomplete++;
            layers[i] = layer with { Paths = paths };
        }
        return job with
        {
            Layers = layers,
            BridgeReport = new FdmBridgeReport(bridgeMm, unanchored, incomplete),
            Warnings = [.. job.Warnings, $"Brückenprüfung: {runs:N0} Brückenbahnen mit {bridgeMm:F1} mm; {unanchored:N0} nicht beidseitig verankert; {incomplete} Schichten nicht vollständig prüfbar."]
        };
    }

    /// <summary>
    /// A point is supported when it lies within factor times the extrusion width of a path centre
    /// line of the layer; for example factor 0.8 with a 0.4 nozzle reaches 0.32 mm. Past the index
    /// budget the coverage is incomplete and supports nothing. Callers may also clear Complete when
    /// their own sampling budget runs out.
    /// </summary>
    public sealed class Coverage
    {
        private const int MaxEntries = 4_000_000;
        private readonly Dictionary<(int, int), List<(Vector2 A, Vector2 B, float Reach)>> cells = new();
        private readonly float cell;

        public bool Complete { get; set; } = true;

        public Coverage(FdmLayer layer, double nozzle, CancellationToken ct, double factor)
        {
            cell = (float)Math.Max(1, nozzle * 4);
            long entries = 0;
            foreach (var path in layer.Paths)
            {
                ct.ThrowIfCancellationRequested();
                float reach = (float)(factor * (path.Width > 0 ? path.Width : nozzle));
                for (int i = path.Points.Length == 1 ? 0 : 1; i < path.Points.Length; i++)
                {
                    if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                    var a = path.Points[Math.Max(0, i - 1)]; var b = path.Points[i];
                    int x0 = Cell(Math.Min(a.X, b.X) - reach), x1 = Cell(Math.Max(a.X, b.X) + reach);
                    int y0 = Cell(Math.Min(a.Y, b.Y) - reach), y1 = Cell(Math.Max(a.Y, b.Y) + reach);
                    if ((entries += (long)(x1 - x0 + 1) * (y1 - y0 + 1)) > MaxEntries) { Complete = false; cells.Clear(); return; }
                    for (int x = x0; x <= x1; x++)
                        for (int y = y0; y <= y1; y++)
                        {
                            if (!cells.TryGetValue((x, y), out var list)) cells[(x, y)] = list = [];
                            list.Add((a, b, reach));
                        }
                }
            }
        }

        private int Cell(float v) => (int)MathF.Floor(v / cell);

        public bool Supported(Vector2 point)
        {
            if (!Complete || !cells.TryGetValue((Cell(point.X), Cell(point.Y)), out var list)) return false;
            foreach (var (a, b, reach) in list)
            {
                var e = b - a; float q = e.LengthSquared();
                var nearest = q > 0 ? a + e * Math.Clamp(Vector2.Dot(point - a, e) / q, 0, 1) : a;
                if (Vector2.DistanceSquared(point, nearest) <= reach * reach) return true;
            }
            return false;
        }
    }
}
