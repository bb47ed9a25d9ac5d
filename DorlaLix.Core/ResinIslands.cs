/*
 * Counts the connected pixel regions of the current layer mask that touch nothing exposed in the
 * previous layer, and sums their pixel area. Each row span gets a union-find node carrying its
 * length and a flag for contact with the previous mask. Spans are then merged with overlapping
 * spans of the row above, and merged components keep the OR of their flags. Both masks must be the
 * same size, with rows of sorted, non-overlapping spans whose ends are exclusive.
 */
namespace DorlaLix.Core;

/// <summary>Region an exposed layer does not reach (floating islands). Each span
/// of a mask row is joined with the overlapping spans of the row above; union-find
/// counts the connected components that have no contact with the previous layer.</summary>
public static class ResinIslands
{
    public readonly record struct Result(int Count, long Pixels);

    public static Result Analyze(ResinRasterMask current, ResinRasterMask previous,
        CancellationToken ct = default)
    {
        if (current.Width != previous.Width || current.Height != previous.Height)
            throw new ArgumentException("Maskenauflösung stimmt nicht überein.");
        var parent = new List<int>(); var size = new List<long>(); var contact = new List<bool>();
        int Find(int w)
        {
            // Path halving keeps the trees shallow, and Union attaches the smaller tree to the
            // larger, so a root's size always holds its component's pixel count.
            while (w != parent[w]) { parent[w] = parent[parent[w]]; w = parent[w]; }
            return w;
        }
        void Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a == b)
                return;
            if (size[a] < size[b])
                (a, b) = (b, a);
            parent[b] = a;
            size[a] += size[b];
            contact[a] |= contact[b];
        }

        var above = Array.Empty<int>();
        for (var y = 0; y < current.Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var rows = current.Rows[y];
            var ids = new int[rows.Length];
            for (var index = 0; index < rows.Length; index++)
            {
                var span = rows[index];
                var id = parent.Count;
                ids[index] = id;
                parent.Add(id);
                size.Add(span.End - span.Start);
                var touches = false;
                for (var ny = Math.Max(0, y - 1); ny <= Math.Min(current.Height - 1, y + 1) && !touches; ny++)
                {
                    var source = previous.Rows[ny];
                    var left = 0;
                    var right = source.Length;
                    // A binary search finds the first previous-layer span that ends at or after
                    // this span's start, and contact holds if that span also starts at or before
                    // this span's end. Both comparisons are inclusive, so merely adjacent pixels
                    // count: previous span 0..5 touches current span 5..8 in the same row or one
                    // row up or down.
                    while (left < right)
                    {
                        var mid = (left + right) / 2;
                        if (source[mid].End < span.Start) left = mid + 1; else right = mid;
                    }
                    touches = left < source.Length && source[left].Start <= span.End;
                }
                contact.Add(touches);
            }

            if (y > 0)
            {
                var upper = current.Rows[y - 1];
                var p = 0;
                for (var index = 0; index < rows.Length; index++)
                {
                    while (p < upper.Length && upper[p].End <= rows[index].Start) p++;
                    for (var q = p; q < upper.Length && upper[q].Start < rows[index].End; q++)
                        Union(ids[index], above[q]);
                }
            }
            above = ids;
        }

        var count = 0; long pixels = 0;
        for (var id = 0; id < parent.Count; id++)
            if (parent[id] == id && !contact[id])
            {
                count++;
                pixels += size[id];
            }

        return new Result(count, pixels);
    }
}
