/*
 * Reorders and joins the closed adhesion rings of one layer so the nozzle travels less between
 * them. Order keeps overlapping rings in input order and greedily picks the nearest free ring,
 * rotating each ring to start at the point nearest the previous end. It keeps whichever is
 * shortest to the destination: that sequence, the rotated input order, or the untouched input.
 * Connect then merges consecutive rings whose gap is within about one nozzle width into single
 * paths.
 */
using System.Numerics;
namespace DorlaLix.Core;
internal static class FdmAdhesionRoute
{
    /// <summary>
    /// Squared distance from a point to an axis-aligned box, zero inside; e.g. box X 0..10, Y 0..10
    /// and point (13, 5) gives 9.
    /// </summary>
    private static double BoxDistance(Vector2 p, FdmLocalRoute.Box b)
    {
        double x = Math.Max(0, Math.Max(b.X0 - p.X, p.X - b.X1)), y = Math.Max(0, Math.Max(b.Y0 - p.Y, p.Y - b.Y1));
        return x * x + y * y;
    }
    /// <summary>
    /// Rotates a closed ring so it starts and ends at its point nearest to from. It projects from
    /// onto each segment with the parameter clamped to 0..1, and zero-length segments use their
    /// start point.
    /// </summary>
    private static FdmPath Near(FdmPath p, Vector2 from, CancellationToken ct)
    {
        var old = p.Points; int segs = old.Length - 1; int a = 0; float best = float.PositiveInfinity; Vector2 pt = old[0];
        for (int i = 0; i < segs; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            var d = old[i + 1] - old[i]; float len = d.LengthSquared();
            var q = len > 0 ? old[i] + d * Math.Clamp(Vector2.Dot(from - old[i], d) / len, 0, 1) : old[i];
            float dist = Vector2.DistanceSquared(from, q); if (dist < best) { best = dist; a = i; pt = q; }
        }
        // Projections within 1e-5 of a vertex snap to that vertex, so no near-duplicate point is
        // inserted.
        if (Vector2.DistanceSquared(pt, old[a]) < 1e-10f) pt = old[a];
        else if (Vector2.DistanceSquared(pt, old[a + 1]) < 1e-10f) pt = old[a + 1];
        // A hit on a segment's end vertex moves to the next segment, and the modulo wraps the
        // closing point back to index 0.
        if (pt == old[a + 1]) a = (a + 1) % segs;
        if (pt == old[a])
        {
            if (a == 0) return p;
            var same = new Vector2[segs + 1];
            // Rotating to a vertex keeps the point count: segs distinct vertices plus the repeated
            // first one.
            for (int i = 0; i < segs; i++) same[i] = old[(a + i) % segs];
            same[segs] = same[0]; return p with { Points = same };
        }
        // Start and end at the nearest point on the ring.
        var n = new Vector2[segs + 2]; n[0] = pt;
        // The ring gains one point; e.g. a five-point square hit on segment 1 becomes pt, old[2],
        // old[3], old[0], old[1], pt.
        for (int i = 0; i < segs; i++) n[i + 1] = old[(a + 1 + i) % segs];
        n[^1] = pt;
        return p with { Points = n };
    }
    internal static FdmPath[] Order(FdmPath[] rings, Vector2 destination, CancellationToken ct)
    {
        // Only 2 to 2048 raw closed rings on a single slot are reordered; otherwise the input is
        // returned unchanged.
        if (rings.Length is < 2 or > 2048 || rings.Any(p => !FdmLocalRoute.Raw(p) || !FdmLocalRoute.Closed(p)) ||
            rings.Select(p => p.Slot).Distinct().Take(2).Count() > 1) return rings;
        var boxes = rings.Select(FdmLocalRoute.Box.Of).ToArray();
        var after = new List<int>[rings.Length]; var parents = new int[rings.Length];
        for (int i = 0; i < rings.Length; i++)
        {
            ct.ThrowIfCancellationRequested(); after[i] = [];
            // Ring i must follow every earlier ring whose box overlaps its own. parents counts
            // these pending predecessors, and after lists the rings each one unblocks.
            for (int j = 0; j < i; j++) if (boxes[i].Overlaps(boxes[j], 0)) { parents[i]++; after[j].Add(i); }
        }
        var outp = new FdmPath[rings.Length]; var done = new bool[rings.Length]; Vector2? cur = null;
        for (int n = 0; n < outp.Length; n++)
        {
            ct.ThrowIfCancellationRequested(); int pick = -1; double bestD = double.PositiveInfinity;
            for (int i = 0; i < rings.Length; i++) if (!done[i] && parents[i] == 0)
            {
                // Only rings whose overlapping predecessors are done may start; the nearest by box distance wins.
                double d = cur is { } c ? BoxDistance(c, boxes[i]) : i;
                if (d < bestD) { bestD = d; pick = i; }
            }
            if (pick < 0) return rings; // Defensive: no legal order; keep the deterministic input instead of discarding adhesion.
            done[pick] = true; outp[n] = cur is { } c0 ? Near(rings[pick], c0, ct) : rings[pick];
            // Because the ring is closed, its end equals its entry point, which becomes the
            // reference for the next choice.
            cur = outp[n].Points[^1]; foreach (int k in after[pick]) parents[k]--;
        }
        // Alternative: keep the input order, entering each ring at its point nearest the previous end.
        var previous = (FdmPath[])rings.Clone();
        for (int i = 1; i < previous.Length; i++) previous[i] = Near(previous[i], previous[i - 1].Points[^1], ct);
        // Use the shorter order, but never one longer than the input.
        double d0 = FdmLocalRoute.Distance([.. previous], null, destination), d1 = FdmLocalRoute.Distance([.. outp], null, destination);
        var chosen = d1 < d0 ? outp : previous;
        // The 1e-4 tolerance accepts orders that tie with the input within rounding.
        return FdmLocalRoute.Distance([.. chosen], null, destination) <= FdmLocalRoute.Distance([.. rings], null, destination) + 1e-4 ? chosen : rings;
    }
    /// <summary>
    /// Even-odd ray test: each edge crossing the horizontal line through p to the right of p flips
    /// inside. Edges with both ends on the same side are skipped, horizontal ones included, so the
    /// division never sees a zero.
    /// </summary>
    private static bool Inside(Vector2 p, Vector2[] ring, CancellationToken ct)
    {
        bool inside = false;
        for (int i = 1; i < ring.Length; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            var a = ring[i - 1]; var b = ring[i];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
        }
        return inside;
    }
    internal static FdmPath[] Connect(FdmPath[] ordered, double nozzle, Func<Vector2, Vector2, bool> safe,
        CancellationToken ct, out int joins, out double addedMm)
    {
        joins = 0; addedMm = 0;
        if (ordered.Length < 2) return ordered;
        var outp = new List<FdmPath>(); var pts = new List<Vector2>(ordered[0].Points);
        var last = ordered[0]; var lastBase = last;
        for (int i = 1; i < ordered.Length; i++)
        {
            ct.ThrowIfCancellationRequested(); var next = ordered[i];
            Vector2 a = last.Points[^1], b = next.Points[0]; double d = Vector2.Distance(a, b);
            // E.g. a 0.4 nozzle allows gaps up to 0.42, while coincident ends (d ≤ 1e-6) are not
            // joined. The box containment check runs before the point-in-ring test, and safe is
            // only called once all other checks pass.
            bool join = next.Slot == last.Slot && FdmLocalRoute.Closed(last) && FdmLocalRoute.Closed(next) && d > 1e-6 && d <= nozzle * 1.05 &&
                // Only join into a ring that encloses the previous one.
                FdmLocalRoute.Box.Of(next).Contains(FdmLocalRoute.Box.Of(last), 1e-4f) && Inside(a, next.Points, ct) && safe(a, b);
            // Appending next's points turns the gap into a printed connecting move, which joins
            // and addedMm record.
            if (join) { pts.AddRange(next.Points); joins++; addedMm += d; }
            else { outp.Add(lastBase with { Points = pts.ToArray() }); pts = [.. next.Points]; lastBase = next; }
            // The next check compares against the ring just added, so a chain can grow outward
            // ring by ring.
            last = next;
        }
        outp.Add(lastBase with { Points = pts.ToArray() });
        // With no joins the original array is returned as is.
        return joins == 0 ? ordered : [.. outp];
    }
}
