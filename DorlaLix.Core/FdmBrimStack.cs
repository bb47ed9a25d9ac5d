/*
 * Stacks the first-layer adhesion outline onto later layers and filters candidate travel links,
 * both by testing segments against printed paths within 0.75 × nozzle. Apply indexes a layer's
 * segments into a grid of 4-unit cells and checks each copied outline segment only against
 * segments in the cells its widened box touches. Clear copies are put in front of the layer's
 * paths and become the input for the next layer. ClearLinks prefilters paths by bounding box
 * instead. Both count work against Budget, per call or per layer, and stop early when it runs out.
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class FdmBrimStack
{
    /// <summary>
    /// Grid pitch in path units; Cell floors, so x = -0.5 maps to cell -1 and x = 4.0 to cell 1.
    /// </summary>
    private const double CellSize = 4.0;
    private const long Budget = 2_000_000;

    private static int Cell(double x) => (int)Math.Floor(x / CellSize);
    /// <summary>
    /// Twice the signed area of triangle a, b, c in double: positive when a→b→c turns
    /// counter-clockwise, negative when it turns clockwise, zero when the points are collinear.
    /// </summary>
    private static double Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (double)(c.Y - a.Y) - (double)(b.Y - a.Y) * (double)(c.X - a.X);

    /// <summary>
    /// Squared distance from p to segment ab. t is p's projection clamped to [0,1], and a
    /// zero-length segment falls back to a. Example: p=(1,1), a=(0,0), b=(2,0) gives t=0.5 and a
    /// result of 1.
    /// </summary>
    private static double D2(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var l2 = ab.LengthSquared();
        var t = l2 > 0 ? Math.Clamp(Vector2.Dot(p - a, ab) / l2, 0f, 1f) : 0f;
        return Vector2.DistanceSquared(p, a + ab * t);
    }

    /// <summary>
    /// True when the segments strictly cross, or when any endpoint lies within sqrt(limit2) of the
    /// other segment. With a positive limit2, touching or collinear overlaps reach the distance
    /// test at distance zero and count as near.
    /// </summary>
    private static bool Near(Segment p, Segment q, double limit2)
    {
        var d1 = Cross(p.A, p.B, q.A);
        var d2 = Cross(p.A, p.B, q.B);
        var d3 = Cross(q.A, q.B, p.A);
        var d4 = Cross(q.A, q.B, p.B);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            return true;
        return Math.Min(
                Math.Min(D2(p.A, q.A, q.B), D2(p.B, q.A, q.B)),
                Math.Min(D2(q.A, p.A, p.B), D2(q.B, p.A, p.B)))
            < limit2;
    }

    /// <summary>
    /// Keeps only the candidate links that pass no closer than the neighbourhood to any
    /// non-adhesion path with at least two points. Only paths whose box overlaps the link's box
    /// within that margin are scanned segment by segment.
    /// </summary>
    internal static HashSet<(Vector2 A, Vector2 B)> ClearLinks(FdmLayer layer,
        HashSet<(Vector2 A, Vector2 B)> candidates, double nozzle, CancellationToken ct)
    {
        var free = new HashSet<(Vector2, Vector2)>();
        var neighbourhood = nozzle * 0.75;
        var limit2 = neighbourhood * neighbourhood;
        var objects = layer.Paths.Where(p => p.Kind != FdmPathKind.Adhesion && p.Points.Length >= 2)
            .Select(p => (Path: p, Bounds: FdmLocalRoute.Box.Of(p))).ToArray();
        var budget = Budget;
        foreach (var (a, b) in candidates)
        {
            ct.ThrowIfCancellationRequested();
            var seg = new Segment(a, b);
            var bounds = new FdmLocalRoute.Box(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            var clear = true;
            foreach (var (path, box) in objects)
            {
                if (--budget < 0) return free;  // lieber unvollständige Freiheit als einen blockierten Druckkopf melden
                if (!bounds.Overlaps(box, (float)neighbourhood))
                    continue;
                for (var i = 1; i < path.Points.Length; i++)
                {
                    // Cancellation is polled only every 1024 points to keep the inner loop cheap.
                    if ((i & 1023) == 0)
                        ct.ThrowIfCancellationRequested();
                    if (--budget < 0)
                        return free;
                    if (Near(seg, new(path.Points[i - 1], path.Points[i]), limit2))
                    {
                        clear = false;
                        break;
                    }
                }
                if (!clear) break;
            }
            if (clear)
                free.Add((a, b));
        }
        return free;
    }

    /// <summary>
    /// Returns the index after the last layer that received copies, plus the number of copies
    /// dropped. A copy reaches layer n only if it was clear on every earlier layer. Stacking stops
    /// at an empty layer, a path with PointZ, a rejected slot, a failed index or when no copy
    /// survives. Example: desired 4, all copies clear on layers 1 and 2 and none on 3, returns (3,
    /// count).
    /// </summary>
    public static (int LayerIndex, int Blocked) Apply(FdmLayer[] layers, FdmPath[] first,
        int desired, PrintSettings settings, CancellationToken ct)
    {
        var used = first;
        var at = 1;
        var blocked = 0;
        var neighbourhood = settings.Nozzle * 0.75;
        var limit2 = neighbourhood * neighbourhood;
        for (var current = 1; current < Math.Min(desired, layers.Length) && used.Length > 0; current++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = layers[current];
            if (layer.Paths.Length == 0) break;
            if (layer.Paths.Any(p => p.PointZ != null)) break;

            // A layer that starts with a purge path takes its slot from the last path of the
            // previous layer.
            var topSlot = layer.Paths[0].Kind == FdmPathKind.TowerPurge
                ? layers[current - 1].Paths[^1].Slot
                : layer.Paths[0].Slot;
            // With this feed value only slots 0–7 are accepted; any other slot ends stacking
            // without counting blocked copies.
            if (settings.Feed == "ACE" && (topSlot < 0 || topSlot >= 8)) break;

            // Every segment is listed under each cell of its unwidened box; the query side adds
            // the margin.
            var cells = new Dictionary<(int, int), List<Segment>>();
            var budget = Budget;
            var complete = true;
            foreach (var path in layer.Paths)
            {
                for (var i = 1; i < path.Points.Length; i++)
                {
                    if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                    var seg = new Segment(path.Points[i - 1], path.Points[i]);
                    // A non-finite coordinate makes the cell range meaningless, so the layer is
                    // treated like an exhausted budget.
                    if (!float.IsFinite(seg.A.X) || !float.IsFinite(seg.A.Y) || !float.IsFinite(seg.B.X) || !float.IsFinite(seg.B.Y)) { complete = false; break; }
                    if (!ForSegment(seg, 0, ref budget, key =>
                    {
                        if (!cells.TryGetValue(key, out var list))
                            cells[key] = list = new();
                        list.Add(seg);
                        return true;
                    }))
                    {
                        complete = false;
                        break;
                    }
                }
                if (!complete) break;
            }
            // If the index is incomplete, all remaining copies count as blocked.
            if (!complete)
            {
                blocked += used.Length;
                break;
            }

            var next = new List<FdmPath>();
            foreach (var copy in used)
            {
                var clear = true;
                for (var i = 1; i < copy.Points.Length; i++)
                {
                    if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                    var seg = new Segment(copy.Points[i - 1], copy.Points[i]);
                    // Widening the query box by the neighbourhood ensures any indexed segment
                    // within reach shares a visited cell. Each comparison also spends budget, and
                    // exhausting it marks the copy blocked.
                    if (!ForSegment(seg, neighbourhood, ref budget, key =>
                    {
                        if (!cells.TryGetValue(key, out var neighbours)) return true;
                        foreach (var n in neighbours)
                            if (--budget < 0 || Near(seg, n, limit2))
                                return false;
                        return true;
                    }))
                    {
                        clear = false;
                        break;
                    }
                }
                // Blocked copies are dropped for good; clear copies take this layer's slot.
                if (!clear) blocked++;
                else next.Add(copy with { Slot = topSlot });
            }
            if (next.Count == 0) break;
            used = [.. next];
            // The layer record is replaced in the array, with the copies placed ahead of its own
            // paths.
            layers[current] = layer with { Paths = [.. used, .. layer.Paths] };
            at = current + 1;
        }
        return (at, blocked);
    }

    /// <summary>
    /// Visits the cells of the segment's box grown by extra on each side and fails if the cell
    /// count exceeds budget or the action returns false. Example: (1,1)–(9,2) with extra 0 covers x
    /// cells 0..2 and y cell 0, costing 3.
    /// </summary>
    private static bool ForSegment(Segment seg, double extra, ref long budget, Func<(int, int), bool> action)
    {
        var minX = Cell(Math.Min(seg.A.X, seg.B.X) - extra);
        var maxX = Cell(Math.Max(seg.A.X, seg.B.X) + extra);
        var minY = Cell(Math.Min(seg.A.Y, seg.B.Y) - extra);
        var maxY = Cell(Math.Max(seg.A.Y, seg.B.Y) + extra);
        var count = (long)(maxX - minX + 1) * (maxY - minY + 1);
        if (count > budget) return false;
        // Das Budget beschränkt tatsächlich besuchte Zellen, nicht den
        // rein deklarativen Umkreis; sonst wäre die Schranke beliebig groß.
        budget -= count;
        for (var x = minX; x <= maxX; x++)
            for (var y = minY; y <= maxY; y++)
                if (!action((x, y))) return false;
        return true;
    }

    private readonly record struct Segment(Vector2 A, Vector2 B);
}
