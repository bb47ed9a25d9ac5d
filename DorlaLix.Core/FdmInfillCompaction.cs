/*
 * Simplifies raw infill polylines layer by layer by walking each path with a moving anchor and
 * dropping the points whose run stays within a deviation and length budget of the chord from the
 * anchor. Apply decides once per job whether the looser corner limits may apply, then runs the
 * greedy merge on every eligible infill path. On layers past the first, RetainsSkin compares
 * support before and after against the next layer's skin and bridge paths. A layer that fails that
 * check is recompacted by a recursive Apply on a one-layer job. Segment totals are summed into a
 * warning appended to the job.
 */
namespace DorlaLix.Core;

using System.Numerics;

// Merges infill points that lie close to the direct chord of their run. Speed,
// start points and layer order are unchanged. On second and higher layers of a
// single-coloured model, corners may be merged more loosely. If that leaves the
// next layer's skin without support, the layer falls back to near-straight
// compaction.
public static class FdmInfillCompaction
{
    /// <summary>
    /// Returns false as soon as a sample on a skin or bridge segment of the next layer is supported
    /// by the original layer but not by the compacted one, or when either coverage reports itself
    /// incomplete. With no skin or bridge paths there is nothing to support, so the answer is true.
    /// </summary>
    private static bool RetainsSkin(FdmLayer before, FdmLayer after, FdmLayer next, double nozzle, CancellationToken ct)
    {
        var skins = next.Paths.Where(p => FdmSkinMinimum.IsSkin(p.Kind) || p.Kind == FdmPathKind.Bridge).ToArray();
        if (skins.Length == 0) return true;
        // Test at two coverage overlaps. At the lower one only model paths count
        // as a foundation, and the skin is sampled more densely.
        foreach (double overlap in new[] { 0.72d, 0.45d })
        {
            static FdmLayer Foundation(FdmLayer r, double o)
                => o == 0.45d ? r with { Paths = r.Paths.Where(p => FdmLocalRoute.Model(p)).ToArray() } : r;
            var earlier = new FdmBridgePlanner.Coverage(Foundation(before, overlap), nozzle, ct, overlap);
            var later = new FdmBridgePlanner.Coverage(Foundation(after, overlap), nozzle, ct, overlap);
            // The sample budget restarts for each overlap. Past 100,000 samples the check gives up
            // and reports false, so the caller reverts the layer.
            long checks = 0;
            foreach (var s in skins) for (int j = 1; j < s.Points.Length; j++)
            {
                var a = s.Points[j - 1]; var b = s.Points[j];
                // The sample step is a tenth of the nozzle at overlap 0.45 and half of it at 0.72.
                // With a 0.4 mm nozzle, a 2 mm segment gets n = 50 (51 samples) and n = 10 (11
                // samples).
                int n = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(a, b) / (nozzle * (overlap == 0.45d ? 0.1d : 0.5d))));
                if ((checks += n + 1) > 100_000) return false;
                for (int i = 0; i <= n; i++)
                {
                    if ((i & 255) == 0) ct.ThrowIfCancellationRequested();
                    var p = Vector2.Lerp(a, b, i / (float)n);
                    // Only lost support fails the test. A point unsupported in both layers, or
                    // newly supported, is accepted.
                    if (earlier.Supported(p) && !later.Supported(p) || !earlier.Complete || !later.Complete) return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns a copy of the job with a new layer array and one extra warning. Paths are cloned per
    /// layer before any replacement, so the input layers are not altered.
    /// </summary>
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        // Calibration markings and vase rolls stay byte-stable.
        if (!job.Complete || job.Settings.VaseMode || job.Calibration is not null) return job;
        // before and after count infill segments over all layers. retained counts segments removed
        // on layers that kept the corner limits, and reverted counts layers that failed the
        // support check.
        long before = 0, after = 0, retained = 0; int reverted = 0;
        var settings = job.Settings;
        // Gate the corner pass on single-coloured models. With a second extruder
        // in use, or in hollow or empty-interior mode, or without an interior
        // acceleration, only near-straight points are merged.
        bool interiorCorners = settings.OptimizeTravel && !settings.HollowMode
            && !settings.EmptyInterior && settings.KobraInteriorAcceleration > 0
            && job.Layers.SelectMany(l => l.Paths).Where(FdmLocalRoute.Model).Select(p => p.Slot).Distinct().Take(2).Count() <= 1;
        var layers = new FdmLayer[job.Layers.Length];
        for (int z = 0; z < layers.Length; z++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = job.Layers[z]; var paths = (FdmPath[])layer.Paths.Clone();
            // The first layer never uses the corner limits. This is also what makes the one-layer
            // recursive call below fall back to near-straight merging.
            bool testSupport = interiorCorners && z > 0;
            // Built on the first deviating merge and then reused for every later path of this
            // layer.
            FdmOuterCrossings outer = null!;
            // l0 and l1 count this layer's segments before and after. removed records whether any
            // replaced path took a merge beyond the near-straight limit.
            long l0 = 0, l1 = 0; bool removed = false;
            for (int q = 0; q < paths.Length; q++)
            {
                ct.ThrowIfCancellationRequested();
                // Only raw infill with at least three points, no overhang segments and zero width
                // is touched; every other path keeps its points.
                var p = paths[q]; if (p.Kind != FdmPathKind.Infill || p.Points.Length < 3 || !FdmLocalRoute.Raw(p) || p.OverhangSegments is not null || p.Width > 0) continue;
                // anchor is the index of the last kept point, and runLength is the travelled length
                // from it up to src[i].
                var src = p.Points; var points = new List<Vector2> { src[0] }; int anchor = 0; double runLength = 0d;
                // With the corner pass, a merged point may lie up to 0.01 mm (at most
                // a fortieth of the nozzle) off the chord and the chord may be 0.5 %
                // shorter than the run; otherwise the limits are 0.0005 mm and 0.01 %.
                double maxDeviation = testSupport ? Math.Min(0.01d, settings.Nozzle * 0.025d) : 0.0005d;
                // For example, a 10 mm run allows a straight span down to 9.95 mm with the
                // corner limits and 9.999 mm without them.
                double maxShortening = testSupport ? 0.995d : 0.9999d;
                bool lostLength = false;
                for (int i = 1; i < src.Length; i++)
                {
                    if ((i & 255) == 0) ct.ThrowIfCancellationRequested(); runLength += Vector2.Distance(src[i - 1], src[i]);
                    // A point directly after the anchor is always accepted, since there is nothing
                    // between them to drop.
                    if (i == anchor + 1) continue;
                    var span = src[i] - src[anchor]; double spanLengthSq = span.LengthSquared();
                    // Spans of 1e-6 mm or less, and runs of more than 128 points, are not tested
                    // and end the current run.
                    bool safe = spanLengthSq > 1e-12 && i - anchor <= 128;
                    double previousT = 0d, maximumDeviation = 0d;
                    if (safe) for (int j = anchor + 1; j < i; j++)
                    {
                        // t is each skipped point's projection onto the span as a fraction of its
                        // length. It must not go backwards or pass the end, so the merged run
                        // keeps its direction.
                        double t = Vector2.Dot(src[j] - src[anchor], span) / spanLengthSq;
                        // Distances are squared, hence the comparison with maxDeviation squared.
                        double distance = Vector2.DistanceSquared(src[j], src[anchor] + (float)t * span);
                        if (t < previousT || t > 1 || distance > maxDeviation * maxDeviation) { safe = false; break; }
                        previousT = t; maximumDeviation = Math.Max(maximumDeviation, distance);
                    }
                    // A merge that leaves the chord noticeably is only taken when the
                    // new segment crosses no outer boundary; such a merge marks the
                    // layer for the support check against the next layer's skin.
                    if (safe && testSupport && maximumDeviation > 2.5e-7)
                    {
                        // 2.5e-7 is the square of the 0.0005 mm near-straight limit, so this
                        // branch runs only for merges the near-straight pass would refuse.
                        outer ??= new(layer, ct);
                        // Spans past nine square millimetres are kept as corners.
                        safe = spanLengthSq <= 9d && outer.Crosses(src[anchor], src[i], ct) is false;
                        // lostLength is set only when the length test below will actually take the
                        // merge.
                        if (safe && Math.Sqrt(spanLengthSq) >= runLength * maxShortening) lostLength = true;
                    }
                    // Continuing extends the run: src[i-1] is dropped and the next point is tested
                    // against the same anchor.
                    if (safe && Math.Sqrt(spanLengthSq) >= runLength * maxShortening) continue;
                    // Otherwise the previous point stays as a corner and a new span
                    // starts there.
                    points.Add(src[i - 1]); anchor = i - 1; runLength = Vector2.Distance(src[i - 1], src[i]);
                }
                // The last point is always kept, and the first was added at the start, so a path
                // never loses its endpoints.
                points.Add(src[^1]); l0 += src.Length - 1L; l1 += points.Count - 1L;
                // A path is replaced only when at least one point was dropped; otherwise the
                // original path stays in the cloned array.
                if (points.Count < src.Length) { paths[q] = p with { Points = points.ToArray() }; removed |= lostLength; }
            }
            var result = layer with { Paths = paths };
            // The last layer has no next layer to check and keeps its result.
            if (removed && z + 1 < job.Layers.Length && !RetainsSkin(layer, result, job.Layers[z + 1], settings.Nozzle, ct))
            {
                // The one-layer job places this layer at index zero, where the corner limits are
                // off, so the rerun merges only near-straight points. Its warning is discarded and
                // only the layer is kept. Both counts are then recomputed from the rerun and from
                // the original layer.
                result = Apply(job with { Layers = [layer] }, ct).Layers[0]; reverted++; l1 = 0;
                foreach (var r in result.Paths)
                    if (r.Kind == FdmPathKind.Infill && r.Points.Length > 1 && FdmLocalRoute.Raw(r) && r.OverhangSegments is null && r.Width == 0) l1 += r.Points.Length - 1L;
                l0 = layer.Paths.Where(p => p.Kind == FdmPathKind.Infill && p.Points.Length > 1 && FdmLocalRoute.Raw(p) && p.OverhangSegments is null && p.Width == 0).Sum(p => p.Points.Length - 1L);
            }
            else if (testSupport) retained += l0 - l1;
            before += l0; after += l1; layers[z] = result;
        }
        // Existing warnings come first. The summary states the corner limits as fixed figures.
        return job with { Layers = layers, Warnings = [.. job.Warnings, $"Infill kompakt: {before:N0} → {after:N0} Segmente; nach erster Schicht {retained:N0} Segmente in einfarbigen Kobra-Innenbahnen reduziert (max. 0,01 mm Kurvenabweichung, max. 0,5 % lokale Längenreduktion); {reverted} Schichten wegen Auflagerprüfung auf reine Geradenkompaktierung zurückgesetzt; keine neuen Verbindungen, Deck- und Bodenbahnen unverändert."] };
    }
}
