/*
 * Walks each layer's segments in order and cuts them into chained runs of at most 128 segments,
 * each run ending as soon as the chain returns to its first start point. A closed run of 12 or
 * more segments goes to Circle, and a non-null result replaces it, while every other run is copied
 * unchanged.
 */
using System.Numerics;
namespace DorlaLix.Core;

public static partial class FdmSupportCompaction
{
    public static LayerSegment[][] Apply(LayerSegment[][] input, double nozzle, CancellationToken ct = default)
    {
        var output = new LayerSegment[input.Length][];
        for (int z = 0; z < input.Length; z++) {
            ct.ThrowIfCancellationRequested();
            var src = input[z];
            var dst = new List<LayerSegment>(src.Length);
            for (int i = 0; i < src.Length;) {
                // This check fires only when i lands on a multiple of 1024, because i advances by
                // whole runs.
                if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                int j = i + 1;
                const int Max = 128;
                while (j < src.Length && j - i < Max && src[j - 1].B != src[i].A && src[j - 1].B == src[j].A) j++;
                var run = src.AsSpan(i, j - i);
                var circleRing = run.Length >= 12 && run[^1].B == run[0].A ? Circle(run, nozzle) : null;
                if (circleRing != null) {
                    dst.AddRange(circleRing);
                } else {
                    for (int k = i; k < j; k++) dst.Add(src[k]);
                }
                i = j;
            }
            output[z] = dst.ToArray();
        }
        return output;
    }
}
