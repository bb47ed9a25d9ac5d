/*
 * Plans the route through each layer. Closed wall loops first get their seam per SeamMode: at the
 * back (largest Y) or at the vertex nearest to where the nozzle arrives. With OptimizeTravel on,
 * each run of consecutive paths of one slot and class is then reordered: model paths as wall
 * families or island groups (FdmWallFamilies, FdmLocalRoute), support as touching groups, and
 * infill by reversing blocks of paths (FdmInfillRouteRefinement). A reordered run whose travels
 * cross the layer's outer walls more often than before is rejected. The travel distances before,
 * after the seams and at the end, with the counts, go into the RouteReport and one "Bahnroute"
 * warning.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmRoutePlanner
{
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        var s = job.Settings;
        var layers = new FdmLayer[job.Layers.Length];
        double before = 0, seamed = 0, after = 0;
        int seams = 0, reordered = 0, reversed = 0, rejected = 0;
        // The nozzle enters each layer where the previous routed layer ended.
        Vector2? entry = null;
        for (int i = 0; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = job.Layers[i]; var paths = (FdmPath[])layer.Paths.Clone();
            before += FdmLocalRoute.Distance(layer.Paths, entry, null);
            Vector2? cursor = entry;
            for (int k = 0; k < paths.Length; k++)
            {
                if (Seam(paths[k], cursor, s.SeamMode) is { } moved) { paths[k] = moved; seams++; }
                cursor = paths[k].Points[^1];
            }
            seamed += FdmLocalRoute.Distance(paths, entry, null);
            if (s.OptimizeTravel)
            {
                FdmOuterCrossings? outer = null;
                for (int start = 0; start < paths.Length;)
                {
                    ct.ThrowIfCancellationRequested();
                    int kind = Class(paths[start]), end = start + 1;
                    while (end < paths.Length && paths[end].Slot == paths[start].Slot && Class(paths[end]) == kind) end++;
                    var run = paths[start..end];
                    Vector2? from = start > 0 ? paths[start - 1].Points[^1] : entry, to = end < paths.Length ? paths[end].Points[0] : null;
                    var routed = kind switch
                    {
                        1 => run.All(p => FdmLocalRoute.Wall(p) && FdmLocalRoute.Closed(p))
                            ? FdmWallFamilies.Group(run, from, to, s, i, ct)
                            : FdmLocalRoute.Group(run, from, to, s, i, ct),
                        2 => FdmLocalRoute.Group(run, from, to, s, i, ct),
                        3 => FdmInfillRouteRefinement.Apply(run, from, to, s, ct),
                        _ => run
                    };
                    if (!ReferenceEquals(routed, run))
                    {
                        outer ??= new FdmOuterCrossings(layer, ct);
                        if (Crossings(routed, from, to, outer, ct) > Crossings(run, from, to, outer, ct)) rejected++;
                        else
                        {
                            if (kind == 3) reversed += routed.Where((p, k) => p.Points[0] != run[k].Points[0]).Count();
                            else reordered++;
                            routed.CopyTo(paths, start);
                        }
                    }
                    start = end;
                }
            }
            after += FdmLocalRoute.Distance(paths, entry, null);
            if (paths.Length > 0) entry = paths[^1].Points[^1];
            layers[i] = layer with { Paths = paths };
        }
        var report = new FdmRouteReport(before, seamed, after, seams, reordered, reversed, rejected);
        return job with
        {
            Layers = layers,
            RouteReport = report,
            Warnings = [.. job.Warnings, $"Bahnroute: Leerfahrt {before / 1000:F2} m → Nähte {seamed / 1000:F2} m → {after / 1000:F2} m; {seams:N0} Nähte verlegt ({s.SeamMode}), {reordered:N0} Bahngruppen umsortiert, {reversed:N0} Infillbahnen umgedreht, {rejected:N0} Umstellungen wegen Außenwandkreuzung verworfen."]
        };
    }

    /// <summary>1 model paths, 2 support, 3 infill, 0 everything else, which keeps its place.</summary>
    private static int Class(FdmPath p) => FdmLocalRoute.Model(p) ? 1 : p.Kind == FdmPathKind.Support ? 2 : p.Kind == FdmPathKind.Infill ? 3 : 0;

    /// <summary>
    /// Rotates a raw closed wall loop so it starts at the seam vertex; null when the mode keeps the
    /// start or the loop already starts there. Back means the largest Y, ties within 0.001 mm going
    /// to the smaller X.
    /// </summary>
    private static FdmPath? Seam(FdmPath p, Vector2? cursor, string mode)
    {
        if (!FdmLocalRoute.Wall(p) || !FdmLocalRoute.Closed(p) || !FdmLocalRoute.Raw(p) || p.Width > 0 || p.OverhangSegments is not null) return null;
        var ring = p.Points[..^1]; int best = 0;
        for (int k = 1; k < ring.Length; k++)
        {
            bool better = mode switch
            {
                "Rückseite" => ring[k].Y > ring[best].Y + 0.001f || Math.Abs(ring[k].Y - ring[best].Y) <= 0.001f && ring[k].X < ring[best].X,
                "Nächster Punkt" => cursor is Vector2 c && Vector2.DistanceSquared(ring[k], c) < Vector2.DistanceSquared(ring[best], c),
                _ => false
            };
            if (better) best = k;
        }
        if (best == 0) return null;
        return p with { Points = [.. ring[best..], .. ring[..best], ring[best]] };
    }

    /// <summary>Travels that cross an outer wall; a crossing test that cannot answer counts as one.</summary>
    private static int Crossings(FdmPath[] paths, Vector2? from, Vector2? to, FdmOuterCrossings outer, CancellationToken ct)
    {
        int count = 0;
        void Hop(Vector2? a, Vector2? b) { if (a is Vector2 x && b is Vector2 y && outer.Crosses(x, y, ct) != false) count++; }
        foreach (var p in paths) { Hop(from, p.Points[0]); from = p.Points[^1]; }
        Hop(from, to);
        return count;
    }
}
