/*
 * Computes a time allowance that applies only to one exact reference setup. One factor scales
 * per-layer kinematic extras, a fixed 0.005 s per motion command, skin slowdowns and retract time.
 * Scale derives that factor from the whole motion report, and LayerExtras and Totals apply it
 * layer by layer. Totals therefore equals the factor times the summed raw allowance.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmKobraTimeCalibration
{
    public const double SkinReferenceMmPerSecond = 21.0;
    public const double RegularRetractAllowanceSeconds = .020;
    public const double FullReferenceMotionSeconds = 360.0;
    public const double EndReferenceMotionSeconds = 720.0;
    public const double MaxReferenceExtraFraction = .55;

    public static bool Eligible(FdmJob job) => job.Calibration is null && !job.Settings.VaseMode;
    /// <summary>
    /// Returns the extra seconds for printing mm of skin at the reference 21 mm/s instead of
    /// commandSpeed. For example, 42 mm at 42 mm/s gives 42 × (1/21 − 1/42) = 1 s; speeds at or
    /// below 21 give none.
    /// </summary>
    public static double SkinAllowance(double mm, double commandSpeed)
    {
        return !double.IsFinite(mm) || mm <= 0 || !double.IsFinite(commandSpeed) || commandSpeed <= SkinReferenceMmPerSecond
            ? 0
            : mm * (1 / SkinReferenceMmPerSecond - 1 / commandSpeed);
    }

    public static (double Skin, double Retract) RawAllowances(FdmJob job, FdmLayerMotion motion, int layerIndex)
    {
        // The first layer gets no skin or retract allowance.
        if (layerIndex == 0 || !Eligible(job)) return (0, 0);
        return (Math.Max(0, motion.KobraSkinExtraSeconds), Math.Max(0, motion.RegularRetracts) * RegularRetractAllowanceSeconds);
    }

    public static double Scale(FdmJob job)
    {
        var s = job.Settings;
        // Any setting that differs from the exact reference values returns zero, which disables
        // every allowance.
        if (!Eligible(job) || s.SpeedMode != "Standard" || s.Speed != 300 || s.TravelSpeed != 300 || FdmSpeedPlanner.Acceleration(s) != 3000 || Math.Abs(s.Nozzle - .4) > .000001 || Math.Abs(s.Layer - .2) > .000001)
            return 0;
        var r = job.MotionReport;
        // The report must cover every layer and contain no changes.
        if (r is null || r.Layers.Length != job.Layers.Length || r.Changes != 0) return 0;
        double rawMotion = r.TotalSeconds;
        if (!double.IsFinite(rawMotion) || rawMotion <= 0 || rawMotion >= EndReferenceMotionSeconds) return 0;
        // Weight is full up to 360 s of raw motion and falls linearly to zero at 720 s; 540 s
        // gives 0.5.
        double timeWeight = Math.Clamp((EndReferenceMotionSeconds - rawMotion) / FullReferenceMotionSeconds, 0, 1);
        double raw = 0;
        for (int i = 0; i < r.Layers.Length; i++)
        {
            var l = r.Layers[i];
            (double skin, double retract) = RawAllowances(job, l, i);
            raw += Math.Max(0, l.KinematicExtraSeconds) + Math.Max(0, l.MotionCommands) * .005 + skin + retract;
        }
        // The factor keeps the scaled allowance within 55% of motion time (counted up to 360 s)
        // and never exceeds 1. For example, 300 s of motion with 200 s of raw allowance gives 0.55
        // × 300 / 200 = 0.825, which adds 165 s.
        return !double.IsFinite(raw) || raw <= 0 ? 0 : timeWeight * Math.Min(1, MaxReferenceExtraFraction * Math.Min(rawMotion, FullReferenceMotionSeconds) / raw);
    }

    public static (double Extra, double Command, double Skin, double Retract) LayerExtras(FdmJob job, FdmLayerMotion l, int i, double scale)
    {
        // Uses the same terms as the raw sum in Scale, so per-layer results add up to the scaled
        // total.
        if (scale <= 0) return (0, 0, 0, 0);
        (double skinAllowance, double retractAllowance) = RawAllowances(job, l, i);
        return (
            scale * Math.Max(0, l.KinematicExtraSeconds),
            scale * Math.Max(0, l.MotionCommands) * .005,
            scale * skinAllowance,
            scale * retractAllowance);
    }

    public static (double Extra, double Command, double Skin, double Retract) Totals(FdmJob job)
    {
        double scale = Scale(job);
        if (scale <= 0 || job.MotionReport is null) return (0, 0, 0, 0);
        double extra = 0, command = 0, skin = 0, retract = 0;
        for (int i = 0; i < job.MotionReport.Layers.Length; i++)
        {
            (double e, double c, double k, double r) = LayerExtras(job, job.MotionReport.Layers[i], i, scale);
            extra += e; command += c; skin += k; retract += r;
        }
        return (extra, command, skin, retract);
    }
}
