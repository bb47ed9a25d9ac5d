/*
 * Scores candidate bridge directions for a roof layer against the coverage of the layer below, and
 * proposes a bounded list of angles to try. Measure samples each path as a straight line and
 * groups consecutive unsupported samples into spans. Spans with support on both sides count as
 * anchored, and spans touching a path end count as free. Score turns those totals into a cost in
 * which free length dominates. Angles supplies the candidates: fixed axis and diagonal angles, the
 * perpendicular of an earlier bridge rib, and then the directions of the longest wall edges below.
 * All angles are undirected and normalized into [0, π).
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class FdmRoofBridgeDirection
{
    internal readonly record struct Score(
        double Anchored, double Free, double SpanCost, bool Complete)
    {
        /// <summary>
        /// A bridge is needed once the total unsupported length reaches two nozzle widths.
        /// </summary>
        public bool NeedsBridge(double nozzle) => Anchored + Free >= nozzle * 2;
        /// <summary>
        /// Free length is weighted 1000x, so any free span outweighs anchored cost; the nozzle is
        /// clamped at 0.1. Example: Free 0, SpanCost 4 and nozzle 0.4 give 10.
        /// </summary>
        public double Cost(double nozzle) => Free * 1000 + SpanCost / Math.Max(nozzle, 0.1);
    }

    internal static Score Measure(FdmPath[] paths, FdmLayer previous, double nozzle,
        CancellationToken ct, bool strict = false)
    {
        bool overBridge = previous.Paths.Any(p => p.Kind == FdmPathKind.Bridge);
        // Over an earlier bridge the coverage fraction is relaxed to 0.6; strict mode uses 0.65,
        // otherwise 0.8.
        double coverage = overBridge ? 0.6 : strict ? 0.65 : 0.8;
        var supported = new FdmBridgePlanner.Coverage(previous, nozzle, ct, coverage);
        double anchored = 0, free = 0, span = 0;
        long samples = 0;
        // Over bridges even quarter-nozzle gaps count; elsewhere, gaps shorter than two nozzle
        // widths are ignored.
        double minUnsupported = overBridge ? nozzle * 0.25 : nozzle * 2;
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            // Only the first and last points are used, so each path is treated as one straight
            // segment.
            var a = path.Points[0];
            var b = path.Points[^1];
            double length = Vector2.Distance(a, b);
            // Check multiple positions per extrusion. Only the two endpoints
            // or one midpoint are not a sufficient build-quality criterion.
            int sampleCount = Math.Max(1, (int)Math.Ceiling(
                length / (nozzle * (overBridge ? 0.25 : 0.5))));
            // The sample budget is shared across all paths; exceeding it returns a default Score,
            // which is all zeros with Complete false.
            if ((samples += sampleCount + 1) > 1_000_000) return default;
            var supportedAt = new bool[sampleCount + 1];
            for (int sample = 0; sample <= sampleCount; sample++)
                supportedAt[sample] = supported.Supported(Vector2.Lerp(
                    a, b, (float)sample / sampleCount));
            // An incomplete coverage lookup makes the whole measurement unusable.
            if (!supported.Complete) return default;
            int start = 0;
            while (start <= sampleCount)
            {
                if (supportedAt[start]) { start++; continue; }
                int stop = start;
                while (stop <= sampleCount && !supportedAt[stop]) stop++;
                // A span reaches from the last supported sample before it to the first supported
                // sample after it, clamped to the path ends. Example: with 10 intervals and
                // samples 3..5 unsupported, start is 3 and stop is 6, so part = (6 - 2) * length /
                // 10.
                double part = (Math.Min(stop, sampleCount) -
                               Math.Max(0, start - 1)) * length / sampleCount;
                if (part >= minUnsupported)
                {
                    // A span counts as anchored only with support on both sides; squaring it makes
                    // long spans cost more than several short ones.
                    if (start > 0 && stop <= sampleCount)
                    {
                        anchored += part;
                        span += part * part;
                    }
                    else
                    {
                        free += part;
                        // Strict mode also penalizes free spans, at four times the squared length.
                        if (strict) span += part * part * 4;
                    }
                }
                start = stop;
            }
        }
        return new(anchored, free, span, supported.Complete);
    }

    internal static double? RibAngle(FdmLayer layer)
    {
        foreach (var path in layer.Paths)
            if (path.Kind == FdmPathKind.Bridge && path.Points.Length >= 2)
            {
                var dir = path.Points[^1] - path.Points[0];
                if (dir.LengthSquared() > 1e-8f)
                {
                    // Atan2 returns values in [-π, π]; adding π and taking the result mod π folds
                    // opposite directions onto one angle in [0, π).
                    return (Math.Atan2(dir.Y, dir.X) + Math.PI) % Math.PI;
                }
            }
        return null;
    }

    // 0 = candidate follows the rib, 1 = candidate is perpendicular to it.
    internal static double Crossing(double candidate, double? ribAngle) =>
        ribAngle is { } rib ? Math.Abs(Math.Sin(candidate - rib)) : 0;

    internal static IEnumerable<double> Angles(FdmLayer previous)
    {
        // Cheap established angles remain first. A fixed cap with early
        // termination keeps the search deterministic and bounded.
        var angles = new List<double> { 0, Math.PI / 2, Math.PI / 4, 3 * Math.PI / 4 };
        if (RibAngle(previous) is { } rib)
        {
            // The perpendicular of a previous bridge rib is tried first.
            var perpendicular = (rib + Math.PI / 2) % Math.PI;
            // The rib perpendicular goes to the front only when it does not duplicate a fixed
            // angle.
            if (!angles.Any(a => Math.Abs(a - perpendicular) < 1e-6))
                angles.Insert(0, perpendicular);
        }
        // Takes the edge vectors of the previous layer's wall loops longer than 1 unit (squared
        // length > 1), longest first, and uses at most 24 of them.
        foreach (var direction in previous.Paths
            .Where(p => p.Kind is FdmPathKind.Outer or FdmPathKind.Inner)
            .SelectMany(p => Enumerable.Range(1, p.Points.Length - 1)
                .Select(i => p.Points[i] - p.Points[i - 1]))
            .Where(d => d.LengthSquared() > 1)
            .OrderByDescending(d => d.LengthSquared())
            .Take(24))
        {
            double angle = Math.Atan2(direction.Y, direction.X);
            // These two steps fold the edge direction into [0, π), matching the other candidates.
            if (angle < 0) angle += Math.PI;
            if (angle >= Math.PI) angle -= Math.PI;
            // The underlying material direction is the first useful anchor,
            // followed by its perpendicular so that a clean path can span
            // between two supported neighbors.
            foreach (double candidate in
                     new[] { angle, (angle + Math.PI / 2) % Math.PI })
            {
                // Equivalent undirected fills must not absorb the whole
                // direction budget.
                if (angles.Any(x =>
                    Math.Min(Math.Abs(x - candidate),
                        Math.PI - Math.Abs(x - candidate)) < Math.PI / 36))
                    continue;
                angles.Add(candidate);
                // The list is capped at 8 angles, fixed ones included.
                if (angles.Count >= 8) return angles;
            }
        }
        return angles;
    }
}
