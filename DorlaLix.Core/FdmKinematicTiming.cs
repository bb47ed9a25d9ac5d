/*
 * Estimates one toolpath's print time. It plans a squared speed at each joint between segments
 * under a corner-speed rule and the acceleration limit, then adds each segment's trapezoid or
 * triangle time. JunctionSpeedSquared gives the corner cap. PathSeconds combines that cap with
 * each segment's commanded speed, then runs forward and backward acceleration passes.
 */
namespace DorlaLix.Core;

using System;
using System.Linq;
using System.Numerics;
using System.Threading;

public static class FdmKinematicTiming
{
    public const double ReferenceSquareCornerSpeed = 9.0;
    public const double ReferenceZAcceleration = 3000.0;
    public const double ReferenceEAcceleration = 10000.0;

    /// <summary>
    /// Returns a squared speed limit for a joint, where dot is the cosine between the two unit
    /// directions; a straight joint gets no limit and a full reversal must stop. At a right angle
    /// (dot 0) cosHalfTheta is about 0.7071, so junctionLimit equals cornerSpeed squared, which is
    /// 81 by default. For acceleration 3000 and a 1 mm segment, curvatureLimit is 1500, so the
    /// result is 81.
    /// </summary>
    public static double JunctionSpeedSquared(double dot, double aLength, double bLength, double acceleration, double cornerSpeed = ReferenceSquareCornerSpeed)
    {
        dot = Math.Clamp(dot, -1, 1);
        if (dot >= 0.999999999) return double.PositiveInfinity;
        if (dot <= -0.999999999) return 0;
        double cosHalfTheta = Math.Sqrt((1 + dot) * 0.5);
        double sinHalfTheta = Math.Sqrt((1 - dot) * 0.5);
        double junctionLimit = cornerSpeed * cornerSpeed * (Math.Sqrt(2.0) - 1.0) * cosHalfTheta / (1.0 - cosHalfTheta);
        double curvatureLimit = acceleration * Math.Min(aLength, bLength) * 0.5 * cosHalfTheta / sinHalfTheta;
        return Math.Min(junctionLimit, curvatureLimit);
    }

    public static double PathSeconds(FdmJob job, int layer, FdmPath p, CancellationToken ct = default)
    {
        int n = p.Points.Length - 1;
        // Returns zero for a path with no segment, a missing or mismatched speed array, per-point
        // Z, or any negative or non-finite speed.
        if (n <= 0 || p.SegmentSpeeds is null || p.SegmentSpeeds.Length != n || p.PointZ is not null || p.SegmentSpeeds.Any(v => !float.IsFinite(v) || v < 0))
            return 0;
        double acceleration = FdmSpeedPlanner.PrintAcceleration(job.Settings, layer, p);
        if (n == 1)
        {
            double step = Vector2.Distance(p.Points[0], p.Points[1]);
            double speed = FdmMachineWriter.CommandSpeed(job, layer, p, 0);
            return step <= 1e-8 || !double.IsFinite(speed) || speed <= 0 ? 0 : FdmMotionStatistics.MoveSeconds(step, speed, acceleration);
        }
        var lengths = new System.Collections.Generic.List<double>(n);
        var units = new System.Collections.Generic.List<Vector2>(n);
        var limits = new System.Collections.Generic.List<double>(n);
        for (int i = 0; i < n; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            Vector2 delta = p.Points[i + 1] - p.Points[i];
            double step = delta.Length();
            // Segments under 1e-8 are dropped, so later indices count kept segments only, while
            // CommandSpeed still reads the original index i.
            if (step < 1e-8) continue;
            double speed = FdmMachineWriter.CommandSpeed(job, layer, p, i);
            if (!double.IsFinite(speed) || speed <= 0) return 0;
            lengths.Add(step);
            units.Add(delta / (float)step);
            limits.Add(speed * speed);
        }
        n = lengths.Count;
        if (n == 0) return 0;
        // Slots 0 and n stay zero, so the path starts and ends at rest; slot i is the squared
        // speed at the joint before kept segment i.
        var entryLimits = new double[n + 1];
        for (int i = 1; i < n; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            double junction = JunctionSpeedSquared(Vector2.Dot(units[i - 1], units[i]), lengths[i - 1], lengths[i], acceleration, ReferenceSquareCornerSpeed);
            entryLimits[i] = Math.Min(Math.Min(limits[i - 1], limits[i]), junction);
        }
        // The forward pass caps each joint by what accelerating over the previous segment can
        // reach (v² ≤ v0² + 2ad); the backward pass applies the same rule for braking.
        for (int i = 0; i < n; i++) entryLimits[i + 1] = Math.Min(entryLimits[i + 1], entryLimits[i] + 2 * acceleration * lengths[i]);
        for (int i = n - 1; i >= 0; i--) entryLimits[i] = Math.Min(entryLimits[i], entryLimits[i + 1] + 2 * acceleration * lengths[i]);
        double total = 0;
        for (int i = 0; i < n; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            double entry = entryLimits[i], exit = entryLimits[i + 1];
            // Preserve the peak its adjacent corners allow, cruising only if the
            // machine really reaches that square speed before braking.
            double peak = Math.Min(limits[i], acceleration * lengths[i] + (entry + exit) * 0.5);
            double peakSpeed = Math.Sqrt(peak);
            // This is the time to accelerate from entry to peak plus the time to brake to exit.
            // From rest, a 10 mm segment at 100 mm/s and 3000 mm/s² spends 0.067 s over 3.33 mm;
            // cruising the other 6.67 mm adds 0.067 s.
            double requiredMoveTime = (2 * peakSpeed - Math.Sqrt(entry) - Math.Sqrt(exit)) / acceleration;
            double requiredAccelerationDistance = (2 * peak - entry - exit) / (2 * acceleration);
            total += Math.Max(0, requiredMoveTime) + Math.Max(0, lengths[i] - requiredAccelerationDistance) / peakSpeed;
        }
        return total;
    }
}
