/*
 * Reorders one layer's paths as whole groups to cut travel time. Paths whose bounding boxes touch
 * are merged with union-find, and the groups are tried in a few orders. Each order is scored by
 * travel seconds and travel distance, and is kept only if it is faster than the input order
 * without being longer. Paths inside a group keep their input order and direction.
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class FdmLocalRoute
{
    /// <summary>
    /// Holds a path's axis-aligned bounds; Overlaps counts touching edges and widens the test by
    /// gap on every side.
    /// </summary>
    internal readonly record struct Box(float X0, float Y0, float X1, float Y1)
    {
        public static Box Of(FdmPath p) => new(p.Points.Min(v => v.X), p.Points.Min(v => v.Y), p.Points.Max(v => v.X), p.Points.Max(v => v.Y));
        public bool Overlaps(Box b, float gap = 0) => X0 <= b.X1 + gap && b.X0 <= X1 + gap && Y0 <= b.Y1 + gap && b.Y0 <= Y1 + gap;
        public bool Contains(Box b, float gap = 0) => X0 <= b.X0 + gap && Y0 <= b.Y0 + gap && X1 >= b.X1 - gap && Y1 >= b.Y1 - gap;
    }
    /// <summary>
    /// A path is closed when it has at least four points and its last point exactly equals its
    /// first.
    /// </summary>
    internal static bool Closed(FdmPath p) => p.Points.Length >= 4 && p.Points[0] == p.Points[^1];
    internal static bool Wall(FdmPath p) => p.Kind is FdmPathKind.Outer or FdmPathKind.Inner;
    internal static bool Model(FdmPath p) => p.Kind is FdmPathKind.Outer or FdmPathKind.Inner or FdmPathKind.Top or FdmPathKind.Bridge;
    /// <summary>
    /// Only paths without per-point Z, segment speeds, segment timings or bridge data are grouped.
    /// </summary>
    internal static bool Raw(FdmPath p) => p.Points.Length >= 2 && p.PointZ is null && p.SegmentSpeeds is null && p.SegmentSeconds is null && p.BridgeSegments is null;

    /// <summary>
    /// Returns the travel seconds for the given order. Each hop from one path's end to the next
    /// path's start costs move time at travel speed plus two Z hops. A retract with recovery is
    /// added when retraction is on and the hop is at least the minimum travel. Hops under 1e-6 are
    /// free, and with no start the first approach is not charged.
    /// </summary>
    internal static double Cost(FdmPath[] paths, Vector2? start, Vector2? end, PrintSettings s, int layerIndex)
    {
        double seconds = 0;
        void Move(Vector2 p)
        {
            if (start is not Vector2 previous) return;
            double d = Vector2.Distance(previous, p);
            if (d <= 1e-6) return;
            seconds += FdmMotionStatistics.MoveSeconds(d, s.TravelSpeed, FdmSpeedPlanner.TravelAcceleration(s)) + 2 * FdmMachineWriter.TravelHopForLayer(layerIndex) / 10.0;
            if (s.RetractLengthTenths > 0 && d >= s.RetractMinTravel) seconds += 2 * s.RetractLengthTenths / 10.0 / s.RetractSpeed;
        }
        foreach (var p in paths)
        {
            Move(p.Points[0]);
            start = p.Points[^1];
        }
        if (end is Vector2 finish) Move(finish);
        return seconds;
    }

    /// <summary>
    /// Uses the same hop convention as Cost; the final leg counts only when both a last point and
    /// an end exist.
    /// </summary>
    internal static double Distance(FdmPath[] paths, Vector2? start, Vector2? end)
    {
        double distance = 0;
        foreach (var path in paths)
        {
            if (start is Vector2 previous) distance += Vector2.Distance(previous, path.Points[0]);
            start = path.Points[^1];
        }
        if (start is Vector2 last && end is Vector2 finish) distance += Vector2.Distance(last, finish);
        return distance;
    }

    internal static FdmPath[] Group(FdmPath[] input, Vector2? start, Vector2? end, PrintSettings s, int layerIndex, CancellationToken ct)
    {
        // Returns the input unchanged when it is too small, too large, or holds any path that is
        // not raw.
        if (input.Length < 3 || input.Length > 30000 || input.Any(p => !Raw(p))) return input;
        // The first path sets the mode. In support mode every path joins the collision set;
        // otherwise all paths must be model kinds and only closed wall loops collide.
        bool support = input[0].Kind == FdmPathKind.Support;
        if (!support && input.Any(p => !Model(p))) return input;
        var boxes = input.Select(Box.Of).ToArray();
        var collision = Enumerable.Range(0, input.Length).Where(i => support || Wall(input[i]) && Closed(input[i])).ToArray();
        if (collision.Length < 2 || (!support && collision.Length > 2048)) return input;
        var roots = Enumerable.Range(0, input.Length).ToArray();
        // Find shortens paths as it walks (path halving); Union keeps the smaller index as root.
        int Find(int i) { while (roots[i] != i) { roots[i] = roots[roots[i]]; i = roots[i]; } return i; }
        void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) roots[Math.Max(ra, rb)] = Math.Min(ra, rb); }
        float supportGap = support ? (float)s.Nozzle * 1.1f : 0;
        // Sweeps boxes sorted by left edge; once b starts right of a's right edge plus the gap, no
        // later box can overlap a. A shared budget of 3,000,000 tests, also spent by the
        // containment pass, aborts grouping when exceeded.
        var sorted = collision.OrderBy(i => boxes[i].X0).ToArray();
        long pairBudget = 3_000_000;
        for (int x = 0; x < sorted.Length; x++)
        {
            ct.ThrowIfCancellationRequested();
            int a = sorted[x];
            for (int y = x + 1; y < sorted.Length; y++)
            {
                int b = sorted[y];
                if (boxes[b].X0 > boxes[a].X1 + supportGap) break;
                if (--pairBudget < 0) return input;
                if (boxes[a].Overlaps(boxes[b], supportGap)) Union(a, b);
            }
        }
        if (!support)
        {
            for (int i = 0; i < input.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Each open or non-wall path must overlap some closed wall box within a tenth of
                // the nozzle width. Every wall it overlaps is merged with it into one group, and a
                // path that overlaps none aborts the grouping.
                if (!Wall(input[i]) || !Closed(input[i]))
                {
                    int container = -1;
                    foreach (int j in collision)
                    {
                        if (--pairBudget < 0) return input;
                        if (boxes[i].Overlaps(boxes[j], (float)s.Nozzle * .1f))
                        {
                            if (container < 0) container = j;
                            else Union(container, j);
                        }
                    }
                    if (container < 0) return input;
                    Union(i, container);
                }
            }
        }
        // GroupBy keeps first-seen order, so groups follow their lowest input index and keep their
        // paths in input order.
        var groups = Enumerable.Range(0, input.Length).GroupBy(Find).Select(g => g.Select(i => input[i]).ToArray()).ToArray();
        return OrderGroups(input, groups, start, end, s, layerIndex, ct);
    }

    internal static FdmPath[] OrderGroups(FdmPath[] input, FdmPath[][] groups, Vector2? start, Vector2? end, PrintSettings s, int layerIndex, CancellationToken ct)
    {
        if (groups.Length < 2 || groups.Length > 2048) return input;
        var ordered = new List<FdmPath[]>(groups.Length);
        var used = new bool[groups.Length];
        Vector2? cursor = start;
        for (int n = 0; n < groups.Length; n++)
        {
            ct.ThrowIfCancellationRequested();
            int best = -1;
            double bestDistance = double.PositiveInfinity;
            for (int j = 0; j < groups.Length; j++)
            {
                if (used[j]) continue;
                // Picks the nearest start by squared distance; with no cursor, d is the index, so
                // the first unused group wins.
                double d = cursor is null ? j : Vector2.DistanceSquared(cursor.Value, groups[j][0].Points[0]);
                if (d < bestDistance) { bestDistance = d; best = j; }
            }
            used[best] = true;
            ordered.Add(groups[best]);
            cursor = groups[best][^1].Points[^1];
        }
        var forwardGroups = ordered.SelectMany(g => g).ToArray();
        var reverseGroups = ordered.AsEnumerable().Reverse().SelectMany(g => g).ToArray();
        double baseline = Cost(input, start, end, s, layerIndex);
        double baselineDistance = Distance(input, start, end);
        FdmPath[] best1 = input; double bestCost = baseline;
        // Tries the greedy order, its reverse and the plain group order. A candidate wins only if
        // it beats the best so far by more than 1e-6 s without exceeding the input's travel
        // distance, so ties keep the input.
        foreach (var candidate in new[] { forwardGroups, reverseGroups, groups.SelectMany(g => g).ToArray() })
        {
            double c = Cost(candidate, start, end, s, layerIndex);
            if (c + 1e-6 < bestCost && Distance(candidate, start, end) <= baselineDistance + 1e-6) { best1 = candidate; bestCost = c; }
        }
        return best1;
    }

}
