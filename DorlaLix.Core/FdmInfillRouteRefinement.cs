/*
 * Reorders and flips a group of infill paths to cut travel time between them, using a local search
 * that reverses a contiguous block of paths together with their point order. Move prices one
 * travel move, and RouteCost prices a whole ordering from entry to exit. Apply runs up to eight
 * best-improvement passes, then compares the final ordering with the input as a whole. Either the
 * input array or the reordered copy is returned.
 */
namespace DorlaLix.Core;

using System.Numerics;

// Reverses runs of same-extruder infill paths when that saves travel time
// without adding travel distance or retractions.
public static class FdmInfillRouteRefinement
{
    /// <summary>
    /// Paths whose first point equals their last are excluded, since reversing one would leave its
    /// endpoints where they are.
    /// </summary>
    public static bool Eligible(FdmPath p) => p.Kind == FdmPathKind.Infill && FdmLocalRoute.Raw(p) && p.Width == 0 && p.OverhangSegments is null && p.Points[0] != p.Points[^1];

    // Travel cost between paths: seconds, millimetres and retraction count. A
    // retraction is counted when the travel is long enough to trigger one.
    private readonly record struct Cost(double Seconds, double Mm, int Pulls)
    {
        public static Cost operator +(Cost a, Cost b) => new(a.Seconds + b.Seconds, a.Mm + b.Mm, a.Pulls + b.Pulls);
    }
    /// <summary>
    /// A null end or a move under 1e-6 mm costs nothing. When a retraction fires, the retraction
    /// length (RetractLengthTenths in tenths of a millimetre, so 8 is 0.8 mm) is timed twice at
    /// retract speed.
    /// </summary>
    private static Cost Move(Vector2? a, Vector2? b, PrintSettings s)
    {
        if (a is not Vector2 x || b is not Vector2 y) return default;
        double d = Vector2.Distance(x, y); if (d < 1e-6) return default;
        bool lift = s.RetractLengthTenths > 0 && d >= s.RetractMinTravel;
        double seconds = FdmMotionStatistics.MoveSeconds(d, s.TravelSpeed, FdmSpeedPlanner.TravelAcceleration(s)) + (lift ? 2 * FdmMotionStatistics.MoveSeconds(s.RetractLengthTenths / 10d, s.RetractSpeed, FdmSpeedPlanner.Acceleration(s)) : 0);
        return new(seconds, d, lift ? 1 : 0);
    }
    /// <summary>
    /// Sums the move from start into each path and from each path's end to the next start, then
    /// adds the final move to end.
    /// </summary>
    private static Cost RouteCost(FdmPath[] paths, Vector2? start, Vector2? end, PrintSettings s)
    {
        Cost c = default;
        foreach (var p in paths) { c += Move(start, p.Points[0], s); start = p.Points[^1]; }
        return c + Move(start, end, s);
    }
    public static FdmPath[] Apply(FdmPath[] input, Vector2? entry, Vector2? exit, PrintSettings s, CancellationToken ct = default)
    {
        // Run only for small same-extruder infill groups so large models stay on
        // the linear path.
        if (input.Length < 2 || input.Length > 192 || input.Any(p => !Eligible(p) || p.Slot != input[0].Slot)) return input;
        // Array.Reverse works on this copy, so the caller's array keeps its order.
        var paths = (FdmPath[])input.Clone();
        for (int pass = 0; pass < 8; pass++)
        {
            // Maximum benefit, not first benefit. The whole route is compared
            // again at the end before the result is accepted.
            ct.ThrowIfCancellationRequested();
            // best starts at 1e-6 s, so a candidate must save more than that to be chosen.
            int bi = -1, bj = -1; double best = 1e-6;
            for (int i = 0; i < paths.Length; i++)
            {
                if ((i & 31) == 0) ct.ThrowIfCancellationRequested();
                var before = i == 0 ? entry : paths[i - 1].Points[^1];
                // j == i allows flipping a single path in place.
                for (int j = i; j < paths.Length; j++)
                {
                    var next = j + 1 == paths.Length ? exit : (Vector2?)paths[j + 1].Points[0];
                    // Reversing block i..j keeps every travel inside it at the same length,
                    // because each inner move runs between the same two points in the other
                    // direction. Only the moves into and out of the block change, so only those
                    // are compared.
                    var old = Move(before, paths[i].Points[0], s) + Move(paths[j].Points[^1], next, s);
                    var alt = Move(before, paths[j].Points[^1], s) + Move(paths[i].Points[0], next, s);
                    // A reversal adds no retraction and no distance, and saves
                    // the most time of all candidates.
                    if (alt.Pulls <= old.Pulls && alt.Mm <= old.Mm + 1e-6 && old.Seconds - alt.Seconds > best)
                    { best = old.Seconds - alt.Seconds; bi = i; bj = j; }
                }
            }
            // A pass with no improving reversal ends the search early.
            if (bi < 0) break;
            Array.Reverse(paths, bi, bj - bi + 1);
            // Each path in the block is flipped too, so the block now starts at what was its last
            // path's end.
            for (int i = bi; i <= bj; i++) paths[i] = paths[i] with { Points = paths[i].Points.Reverse().ToArray() };
        }
        // Passes judge only boundary moves, so the full route is recomputed. The copy is kept only
        // if it is faster by more than 1e-6 s with no more distance and no more retractions.
        var incumbent = RouteCost(input, entry, exit, s); var result = RouteCost(paths, entry, exit, s);
        return result.Seconds + 1e-6 < incumbent.Seconds && result.Mm <= incumbent.Mm + 1e-6 && result.Pulls <= incumbent.Pulls ? paths : input;
    }
}
