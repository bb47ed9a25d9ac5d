/*
 * Adds rounded-edge top paths along the structural roof wall loop, at places near the lowest wall
 * loop that no wall loop or skin raster covers. Nothing is produced unless wall join is enabled,
 * layers exist above, and the skin holds a Top or Skin path. Each loop edge is sampled in steps of
 * 0.15 nozzle widths, and consecutive admissible samples grow runs. A sample pair joins a run only
 * if its midpoint also qualifies and the mask validator accepts the corridor. Runs become Top
 * paths, a run ending where the first one starts is joined across the seam, and short results are
 * dropped. The whole result is empty if the check budget runs out or any coverage lookup is
 * incomplete.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmRoofEdgeFill
{
    public static FdmPath[] Build(
        LayerWallResult interior,
        IReadOnlyList<LayerSegment[]> above,
        FdmPath[] skin,
        PrintSettings settings,
        CancellationToken ct = default)
    {
        if (!LayerSkin.WallJoinEnabled(settings) || above.Count == 0)
            return [];
        // A skin centerline already establishes the intended one-dimensional
        // extrusion skeleton. Without such an anchor there is no defined
        // rounded shell centerline, so automatic filling must not invent one.
        if (!skin.Any(p => p.Kind is FdmPathKind.Top or FdmPathKind.Skin))
            return [];

        double nozzle = settings.Nozzle;
        // Structural loops have Index equal to WallLoops, one past the highest optional loop
        // index.
        var structural = interior.Paths.Where(p => p.Index == settings.WallLoops &&
            p.Closed && p.Points.Length >= 3).ToArray();
        var optional = interior.Paths.Where(p =>
            p.Index >= 0 && p.Index < settings.WallLoops && p.Points.Length >= 2).ToArray();
        var lowestWallGuide = optional.Where(p =>
                p.Index == settings.WallLoops - 1 && p.Closed)
            .Select(Guide)
            .ToArray();
        // Both the structural loop and the closed lowest wall guide are needed to define the edge.
        if (structural.Length == 0 || lowestWallGuide.Length == 0)
            return [];
        // Keep the already verified allowed material itself as the raster
        // guide. A bounding box around both loops can bridge across the concave
        // printed outline and cover a hole, falsely declaring that it is busy.
        var allowedSegments = structural.SelectMany(p => p.Points.Select((a, i) =>
            new LayerSegment(a, p.Points[(i + 1) % p.Points.Length]))).ToArray();
        // One discretization step around a point of tangential departure.
        const double departure = 0.15;
        // A point qualifies when it lies near the lowest wall loop but is
        // neither covered by any wall loop nor by the skin raster.
        var near = new FdmBridgePlanner.Coverage(
            new FdmLayer(0, settings.Layer, lowestWallGuide), nozzle, ct, 0.95);
        var clear = new FdmBridgePlanner.Coverage(
            new FdmLayer(0, settings.Layer, optional.Select(Guide).ToArray()), nozzle, ct, 0.52);
        var raster = new FdmBridgePlanner.Coverage(
            new FdmLayer(0, settings.Layer, skin), nozzle, ct, 0.68);
        var corridorSupported = FdmRowSerpentine.MaskValidator(allowedSegments,
            [], above, ct, false, true, 8_000_000);
        var emitted = new List<FdmPath>();
        long checks = 0;
        foreach (var path in structural)
        {
            ct.ThrowIfCancellationRequested();
            var runs = new List<List<Vector2>>();
            var run = new List<Vector2>();
            void FlushRun()
            {
                if (run.Count > 1) runs.Add(run);
                run = [];
            }
            void AddRunSegment(Vector2 a, Vector2 b)
            {
                // A segment that does not start at the run's last vertex begins a new run.
                if (run.Count > 0 && run[^1] != a) FlushRun();
                if (run.Count == 0) run.Add(a);
                // Merge exactly collinear continuations, but keep every real
                // join/turn corner as a vertex of the skin path.
                if (run.Count >= 2)
                {
                    var first = run[^1] - run[^2];
                    var second = b - run[^1];
                    // A zero cross product with a positive dot product means the same direction.
                    // Example: a run (0,0),(1,0) with b = (2,0) becomes (0,0),(2,0).
                    if (Math.Abs((double)first.X * second.Y - (double)first.Y * second.X) < 1e-8 &&
                        Vector2.Dot(first, second) > 0)
                    {
                        run[^1] = b;
                        return;
                    }
                }
                if (run[^1] != b) run.Add(b);
            }
            for (int i = 0; i < path.Points.Length; i++)
            {
                var a = path.Points[i];
                var b = path.Points[(i + 1) % path.Points.Length];
                double length = Vector2.Distance(a, b);
                if (length < 1e-6) continue;
                // Example: an edge of length 3 with nozzle 0.4 uses a step of 0.06, giving 50
                // samples.
                int samples = Math.Max(1, (int)Math.Ceiling(
                    length / (nozzle * departure)));
                // The budget covers all loops; exceeding 300,000 samples discards the whole layer,
                // not just this loop.
                if ((checks += samples) > 300_000) return [];
                // Lazy run construction below avoids an array of all sample
                // points and materializes every emitted vertex once.
                var previous = a;
                bool previousOk = Admits(a);
                bool inRun = false;
                for (int sample = 1; sample <= samples; sample++)
                {
                    if ((sample & 255) == 0) ct.ThrowIfCancellationRequested();
                    // The final sample uses b exactly, so run ends equal loop vertices and the
                    // seam comparison below can match.
                    var next = sample == samples ? b :
                        Vector2.Lerp(a, b, (float)sample / samples);
                    bool nextOk = Admits(next);
                    if (previousOk && nextOk && Admits((previous + next) * 0.5f) &&
                        corridorSupported(previous, next, FdmPathKind.Top))
                    {
                        // Samples on one edge are collinear, so inside a run only the last vertex
                        // moves. The first accepted piece goes through AddRunSegment, which
                        // continues the previous edge's run when it ends at this point.
                        if (inRun) run[^1] = next;
                        else AddRunSegment(previous, next);
                        inRun = true;
                    }
                    else
                    {
                        // Any failing piece ends the current run, so runs never skip over covered
                        // or unsupported stretches.
                        FlushRun();
                        inRun = false;
                    }
                    previous = next;
                    previousOk = nextOk;
                }
            }
            // Flushes the loop's final run before the seam join.
            FlushRun();
            // A join produced exactly at the loop seam is one continuous
            // closed trajectory. Do not print a duplicate stationary contact.
            if (runs.Count > 1 && runs[^1][^1] == runs[0][0])
            {
                runs[^1].AddRange(runs[0].Skip(1));
                runs.RemoveAt(0);
            }
            foreach (var coordinates in runs)
            {
                var candidate = new FdmPath(coordinates.ToArray(),
                    FdmPathKind.Top, -1);
                // Skip candidates shorter than half the extrusion width.
                if (FdmSkinMinimum.Length(candidate) >= nozzle * 0.5)
                    emitted.Add(candidate);
            }
        }
        // Paths are returned only when all three coverage lookups completed.
        return near.Complete && clear.Complete && raster.Complete
            ? emitted.ToArray() : [];

        // A point is admitted when it is near the lowest wall loop, not on any optional wall loop,
        // and not on the skin raster.
        bool Admits(Vector2 p) => near.Supported(p) &&
            !clear.Supported(p) && !raster.Supported(p);
    }

    /// <summary>
    /// Closed loops repeat their first point at the end so the guide path includes the closing
    /// segment.
    /// </summary>
    internal static FdmPath Guide(WallPath p) =>
        new FdmPath(p.Closed ? [.. p.Points, p.Points[0]] : p.Points, FdmPathKind.Inner, -1);
}
