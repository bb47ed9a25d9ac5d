/*
 * Turns the layers of a vase-mode job above its bottom layers into one continuous Z spiral. Each
 * such layer keeps only its single closed outer wall, which starts at the vertex nearest to where
 * the previous layer ended, begins with the previous spiral's end point and rises linearly along
 * its length from the previous layer's top to its own. A layer with no or several outer walls
 * cannot be spiralled and blocks the job.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmVasePlanner
{
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        if (!job.Settings.VaseMode || job.Layers.Length == 0) return job;
        var layers = (FdmLayer[])job.Layers.Clone();
        int bottom = Math.Min(layers.Length, Math.Max(1, job.Settings.BottomSolidLayers)), dropped = 0;
        var warnings = new List<string>(job.Warnings); bool complete = job.Complete;
        // The first spiral starts next to the end of the last bottom layer, without a joining point.
        Vector2? end = layers[bottom - 1].Paths.LastOrDefault()?.Points[^1]; bool spiral = false;
        for (int i = bottom; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = layers[i];
            var outer = layer.Paths.Where(p => p.Kind == FdmPathKind.Outer && FdmLocalRoute.Closed(p)).ToArray();
            if (outer.Length != 1)
            {
                warnings.Add($"DRUCKSPERRE: Vasenmodus: Schicht {i + 1} hat {outer.Length} geschlossene Außenwände; die Z-Spirale braucht genau eine.");
                complete = false; break;
            }
            dropped += layer.Paths.Length - 1;
            var ring = new List<Vector2>();
            foreach (var v in outer[0].Points[..^1]) if (ring.Count == 0 || ring[^1] != v) ring.Add(v);
            if (ring.Count > 1 && ring[^1] == ring[0]) ring.RemoveAt(ring.Count - 1);
            int first = 0;
            if (end is Vector2 e) for (int k = 1; k < ring.Count; k++) if (Vector2.DistanceSquared(ring[k], e) < Vector2.DistanceSquared(ring[first], e)) first = k;
            var points = new List<Vector2>();
            if (spiral && end is Vector2 join && join != ring[first]) points.Add(join);
            points.AddRange(ring.Skip(first)); points.AddRange(ring.Take(first + 1));
            // Z follows the travelled length, so the nozzle climbs one layer height per turn.
            double total = 0; var arc = new double[points.Count];
            for (int k = 1; k < points.Count; k++) arc[k] = total += Vector2.Distance(points[k - 1], points[k]);
            double low = layers[i - 1].Z;
            float[] z = [.. arc.Select(a => (float)(low + (layer.Z - low) * (total > 0 ? a / total : 1)))];
            z[0] = (float)low; z[^1] = (float)layer.Z;
            layers[i] = layer with { Paths = [outer[0] with { Points = [.. points], PointZ = z, Width = 0 }] };
            end = points[^1]; spiral = true;
        }
        if (spiral) warnings.Add($"Vasenmodus: Schichten {bottom + 1}–{layers.Length} als durchgehende Z-Spirale; {dropped:N0} Bahnen oberhalb der {bottom} Bodenschichten entfallen.");
        return job with { Layers = layers, Warnings = [.. warnings], Complete = complete };
    }
}
