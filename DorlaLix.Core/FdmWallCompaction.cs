/*
 * Drops wall points that lie on the straight chord of their run, so the machine gets fewer, longer
 * wall moves. Each raw outer or inner wall is walked with a moving anchor as in FdmInfillCompaction's
 * near-straight pass: a point goes when every point of the run stays within 0.0005 mm of the chord,
 * keeps its direction along it, and the chord keeps 99.99 % of the run's length. End points, and so
 * seams and closed loops, stay as they are; narrow and overhang-marked walls are left untouched.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmWallCompaction
{
    public static FdmJob Apply(FdmJob job, CancellationToken ct = default)
    {
        long before = 0, after = 0;
        var layers = new FdmLayer[job.Layers.Length];
        for (int z = 0; z < layers.Length; z++)
        {
            ct.ThrowIfCancellationRequested();
            var paths = (FdmPath[])job.Layers[z].Paths.Clone();
            for (int q = 0; q < paths.Length; q++)
            {
                var p = paths[q];
                if (!FdmLocalRoute.Wall(p) || p.Points.Length < 3 || !FdmLocalRoute.Raw(p) || p.OverhangSegments is not null || p.Width > 0) continue;
                var src = p.Points; var points = new List<Vector2> { src[0] }; int anchor = 0; double runLength = 0;
                for (int i = 1; i < src.Length; i++)
                {
                    if ((i & 255) == 0) ct.ThrowIfCancellationRequested();
                    runLength += Vector2.Distance(src[i - 1], src[i]);
                    if (i == anchor + 1) continue;
                    var span = src[i] - src[anchor]; double spanLengthSq = span.LengthSquared();
                    bool safe = spanLengthSq > 1e-12 && i - anchor <= 128;
                    double previousT = 0;
                    if (safe) for (int j = anchor + 1; j < i; j++)
                    {
                        double t = Vector2.Dot(src[j] - src[anchor], span) / spanLengthSq;
                        if (t < previousT || t > 1 || Vector2.DistanceSquared(src[j], src[anchor] + (float)t * span) > 0.0005 * 0.0005) { safe = false; break; }
                        previousT = t;
                    }
                    if (safe && Math.Sqrt(spanLengthSq) >= runLength * 0.9999) continue;
                    points.Add(src[i - 1]); anchor = i - 1; runLength = Vector2.Distance(src[i - 1], src[i]);
                }
                points.Add(src[^1]); before += src.Length - 1L; after += points.Count - 1L;
                if (points.Count < src.Length) paths[q] = p with { Points = [.. points] };
            }
            layers[z] = job.Layers[z] with { Paths = paths };
        }
        return job with { Layers = layers, Warnings = [.. job.Warnings, $"Wände kompakt: {before:N0} → {after:N0} Wandsegmente; nur gerade Zwischenpunkte (max. 0,0005 mm Abweichung) entfernt, Nähte und Breiten unverändert."] };
    }
}
