/*
 * Replaces a closed support ring that lies on a circle by a coarser regular polygon on the same
 * circle. The new ring starts and ends at the run's first point and keeps its direction; its side
 * count is the smallest one whose chords stay within a fortieth of the nozzle of the circle.
 */
using System.Numerics;
namespace DorlaLix.Core;

public static partial class FdmSupportCompaction
{
    /// <summary>
    /// Returns null when the points stray from their mean radius by more than the tolerance, do not
    /// turn once around the centre in one direction, or would not lose any segment.
    /// </summary>
    private static LayerSegment[]? Circle(Span<LayerSegment> run, double nozzle)
    {
        double tolerance = nozzle * 0.025;
        var center = Vector2.Zero;
        foreach (var s in run) center += s.A;
        center /= run.Length;
        double radius = 0;
        foreach (var s in run) radius += Vector2.Distance(s.A, center);
        radius /= run.Length;
        if (radius <= tolerance * 2) return null;
        double sweep = 0;
        foreach (var s in run)
        {
            if (Math.Abs(Vector2.Distance(s.A, center) - radius) > tolerance) return null;
            var a = s.A - center; var b = s.B - center;
            double turn = Math.Atan2((double)a.X * b.Y - (double)a.Y * b.X, (double)a.X * b.X + (double)a.Y * b.Y);
            // Every step must turn the same way as the first one.
            if (turn == 0 || sweep != 0 && Math.Sign(turn) != Math.Sign(sweep)) return null;
            sweep += turn;
        }
        if (Math.Abs(Math.Abs(sweep) - 2 * Math.PI) > 1e-3) return null;
        // Sagitta r(1 - cos(pi/m)) <= tolerance; for example r 2 with a 0.4 nozzle gives 32 sides.
        int sides = Math.Max(8, (int)Math.Ceiling(Math.PI / Math.Acos(1 - tolerance / radius)));
        if (sides >= run.Length) return null;
        var start = run[0].A - center;
        double angle = Math.Atan2(start.Y, start.X), step = Math.Sign(sweep) * 2 * Math.PI / sides;
        var points = new Vector2[sides + 1];
        points[0] = points[sides] = run[0].A;
        for (int i = 1; i < sides; i++)
            points[i] = center + (float)radius * new Vector2((float)Math.Cos(angle + i * step), (float)Math.Sin(angle + i * step));
        var result = new LayerSegment[sides];
        for (int i = 0; i < sides; i++) result[i] = new LayerSegment(points[i], points[i + 1]);
        return result;
    }
}
