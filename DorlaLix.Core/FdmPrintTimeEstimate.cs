/*
 * Print time estimate of a sliced FDM job, layer by layer: the motion report's cumulative seconds
 * plus the reference-calibrated allowances of FdmKobraTimeCalibration, the tool changes the machine
 * writer will emit, and a provisional allowance per ACE change. Every prefix array has one entry
 * per layer boundary: index 0 is the start and index n the total after layer n. ProgressCommand
 * turns elapsed and total seconds into the M73 progress line of the G-code.
 */
using System.Globalization;

namespace DorlaLix.Core;

public static class FdmPrintTimeEstimate
{
    /// <summary>Provisional firmware time of one ACE change (cut, unload, load, flush); heating and setup excluded.</summary>
    public const double AceChangeSeconds = 75;

    /// <summary>
    /// A job without a motion report covering every layer gets one computed first. The calibrated
    /// allowances only apply on a profile the machine writer supports.
    /// </summary>
    public static double[] CumulativeEstimatedMotion(FdmJob job, PrinterProfile? profile)
    {
        if (job.MotionReport is not { } report || report.Layers.Length != job.Layers.Length)
        {
            job = FdmMotionStatistics.Apply(job);
            report = job.MotionReport!;
        }
        double scale = profile is not null && FdmMachineWriter.Supports(profile) ? FdmKobraTimeCalibration.Scale(job) : 0;
        var prefix = new double[job.Layers.Length + 1];
        double extras = 0;
        for (int i = 0; i < report.Layers.Length; i++)
        {
            var (extra, command, skin, retract) = FdmKobraTimeCalibration.LayerExtras(job, report.Layers[i], i, scale);
            extras += extra + command + skin + retract;
            prefix[i + 1] = report.Layers[i].CumulativeSeconds + extras;
        }
        return prefix;
    }

    /// <summary>
    /// Counts the tool changes the machine writer emits: with the ACE feed and more than one slot,
    /// every path whose slot differs from the active one, starting from the first slot used.
    /// </summary>
    public static int[] CumulativeChanges(FdmJob job)
    {
        var prefix = new int[job.Layers.Length + 1];
        int[] slots = FdmAceTools.Slots(job);
        bool multiColor = job.Settings.Feed == "ACE" && slots.Length > 1;
        int tool = slots.Length != 0 ? slots[0] : -1, changes = 0;
        for (int i = 0; i < job.Layers.Length; i++)
        {
            if (multiColor)
                foreach (var path in job.Layers[i].Paths)
                    if (path.Slot != tool) { tool = path.Slot; changes++; }
            prefix[i + 1] = changes;
        }
        return prefix;
    }

    /// <summary>Only a multi-colour ACE job on a profile the machine writer supports gets an allowance.</summary>
    public static double AllowancePerChange(FdmJob job, PrinterProfile profile)
        => job.Settings.Feed == "ACE" && FdmAceTools.Slots(job).Length > 1 && FdmMachineWriter.Supports(profile) ? AceChangeSeconds : 0;

    /// <summary>Motion prefix plus the change allowance of the changes made so far.</summary>
    public static double[] CumulativeEstimatedPrint(FdmJob job, PrinterProfile profile)
    {
        double[] motion = CumulativeEstimatedMotion(job, profile);
        int[] changes = CumulativeChanges(job);
        double allowance = AllowancePerChange(job, profile);
        return [.. motion.Select((seconds, i) => seconds + changes[i] * allowance)];
    }

    public static double EstimatedSeconds(FdmJob job, PrinterProfile profile) => CumulativeEstimatedPrint(job, profile)[^1];

    /// <summary>
    /// M73 with the percentage done and the minutes left, for example 600 s of 2400 s gives
    /// "M73 P25 R30". The finished line always reports 100 % and 0 minutes.
    /// </summary>
    public static string ProgressCommand(double elapsed, double total, bool finished = false)
    {
        if (finished) return "M73 P100 R0";
        double done = total > 0 && double.IsFinite(total) ? Math.Clamp(elapsed / total, 0, 1) : 0;
        int percent = Math.Min(99, (int)Math.Floor(done * 100));
        int minutes = double.IsFinite(total) ? (int)Math.Ceiling(Math.Max(0, total - elapsed) / 60) : 0;
        return string.Create(CultureInfo.InvariantCulture, $"M73 P{percent} R{minutes}");
    }
}
