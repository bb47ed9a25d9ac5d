/*
 * Builds a per-layer plan of cumulative printed distance, command time, estimated motion time and
 * change counts from a sliced FDM job, checks it, and stores it as JSON on disk keyed by printer
 * address and job name. FromJob fills the plan. The archive's Save requires IsValid before
 * writing, and Read drops files that fail IsValid or do not match the requested job. During a
 * print, Values turns a fresh, active status into the current layer's planned speed and the
 * average speed so far. RemainingMotionSeconds and RemainingAceSeconds read the cumulative rows to
 * estimate the time left.
 */
using System.Numerics;
using System.Text.Json;

namespace DorlaLix.Core;

public sealed partial record PrinterSpeedPlan(string Filename, double? PlannedMmPerSecond, double[] CompletedDistanceMm)
{
    /// <summary>
    /// Each Completed* array is cumulative with one row per layer boundary: index 0 is the start
    /// and index n the total after layer n, so an n-layer plan has n+1 entries; only
    /// CompletedDistanceMm is required.
    /// </summary>
    public string Filename { get; init; } = Filename; public double? PlannedMmPerSecond { get; init; } = PlannedMmPerSecond; public double[] CompletedDistanceMm { get; init; } = CompletedDistanceMm;public double MotionSeconds { get; init; } public double[] CompletedCommandSeconds { get; init; }
    public double[] CompletedMotionSeconds { get; init; }
    public int[] CompletedChangeCounts { get; init; }
    public double AllowanceSecondsPerChange { get; init; }
    public double? PeakMmPerSecond { get; init; }
    public int? RequestedMmPerSecond { get; init; }
    public double? FlowMm3PerSecond { get; init; }
    public double? NominalLayerMm { get; init; }
    public double? NozzleMm { get; init; }
    public string SpeedMode { get; init; }
    public double? TravelMmPerSecond { get; init; }
    /// <summary>
    /// Reads the motion row when the layer is in range and CompletedMotionSeconds has TotalLayers+1
    /// entries. Otherwise it scales MotionSeconds by completed layers, or by percent progress when
    /// the layer is unknown. Example: 600 s over 10 layers at layer 4 with no row gives
    /// 600*(1-3/10)=420.
    /// </summary>
    public double? RemainingMotionSeconds(double? currentLayer, double? progress)
    {
        if (MotionSeconds <= 0 || TotalLayers <= 0) return null;
        if (currentLayer >= 1 && currentLayer <= TotalLayers)
        {
            // Layers are 1-based and the one in progress is not done yet, so layer 4 reads row 3;
            // a fractional layer is truncated.
            var completedLayers = (int)currentLayer.Value - 1;
            if (CompletedMotionSeconds is { Length: var recordedLayers } && recordedLayers == TotalLayers + 1) return Math.Max(0, MotionSeconds - CompletedMotionSeconds[completedLayers]);
            return MotionSeconds * (1 - (double)completedLayers / TotalLayers);
        }
        // progress is a percentage: 150 clamps to 1 and leaves 0, and null counts as 0 and leaves
        // all of MotionSeconds.
        var motionProgress = Math.Clamp((progress ?? 0) / 100, 0, 1);
        return MotionSeconds * (1 - motionProgress);
    }
    /// <summary>
    /// Multiplies the changes still ahead by the per-change allowance and returns 0 unless the
    /// count row has TotalLayers+1 entries and the allowance is positive. Example: counts ending at
    /// 12, with 5 reached before layer 4 and 30 s each, give (12-5)*30=210 s.
    /// </summary>
    public double RemainingAceSeconds(double? currentLayer)
    {
        if (CompletedChangeCounts is not { Length: var count } || count != TotalLayers + 1 || AllowanceSecondsPerChange <= 0) return 0;
        // An unknown or out-of-range layer counts as nothing completed, so every change remains.
        var completed = currentLayer >= 1 && currentLayer <= TotalLayers ? (int)currentLayer.Value - 1 : 0;
        return Math.Max(0, CompletedChangeCounts[^1] - CompletedChangeCounts[completed]) * AllowanceSecondsPerChange;
    }
    /// <summary>
    /// An empty distance array gives 0 layers rather than -1.
    /// </summary>
    public int TotalLayers => Math.Max(0, CompletedDistanceMm.Length - 1);
    /// <summary>
    /// Compares names case-insensitively after JobName strips folders and extensions, so
    /// "C:\jobs\Part.gcode" matches "part.3mf"; a blank plan filename or "—" never matches.
    /// </summary>
    public bool Matches(string filename) =>
        !string.IsNullOrWhiteSpace(Filename) && filename != "—" &&
        string.Equals(JobName(Filename), JobName(filename), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Requires 1 to 100,000 layers, distances that start at 0 and are finite, non-negative and
    /// non-decreasing, and a planned speed in (0, 10,000], so a null speed fails. Each optional
    /// cumulative array must be null, or match the distance length, start at 0 and never decrease.
    /// The motion row must also end within 0.01 s of MotionSeconds.
    /// </summary>
    public bool IsValid() =>
        CompletedDistanceMm is { Length: >= 2 and <= 100_001 } &&
        CompletedDistanceMm[0] == 0 &&
        CompletedDistanceMm.All(v => double.IsFinite(v) && v >= 0) &&
        CompletedDistanceMm.Zip(CompletedDistanceMm.Skip(1), static (a, b) => b >= a).All(v => v) &&
        PlannedMmPerSecond is > 0 and <= 10_000 &&
        double.IsFinite(MotionSeconds) && MotionSeconds >= 0 &&
        double.IsFinite(AllowanceSecondsPerChange) && AllowanceSecondsPerChange >= 0 &&
        (CompletedChangeCounts is { Length: var changeCount } &&
         changeCount == CompletedDistanceMm.Length &&
         CompletedChangeCounts[0] == 0 &&
         CompletedChangeCounts.Zip(CompletedChangeCounts.Skip(1), static (a, b) => b >= a).All(v => v) ||
         CompletedChangeCounts is null) &&
        (CompletedCommandSeconds is { Length: var timeCount } &&
         timeCount == CompletedDistanceMm.Length &&
         CompletedCommandSeconds[0] == 0 &&
         CompletedCommandSeconds.All(static v => double.IsFinite(v) && v >= 0) &&
         CompletedCommandSeconds.Zip(CompletedCommandSeconds.Skip(1), static (a, b) => b >= a).All(static v => v) ||
         CompletedCommandSeconds is null) &&
        (CompletedMotionSeconds is null || (CompletedMotionSeconds is { Length: var motionCount } &&
         motionCount == CompletedDistanceMm.Length &&
         CompletedMotionSeconds[0] == 0 &&
         CompletedMotionSeconds.All(static v => double.IsFinite(v) && v >= 0) &&
         CompletedMotionSeconds.Zip(CompletedMotionSeconds.Skip(1), static (a, b) => b >= a).All(static v => v) &&
         Math.Abs(CompletedMotionSeconds[^1] - MotionSeconds) < 0.01));
    /// <summary>
    /// Sums each segment's 3D length, and that length over its command speed, into cumulative
    /// distance and command-time rows, and tracks the peak speed. Segments under 1e-8 mm, without a
    /// speed entry, or with a non-finite or non-positive speed are skipped. Filename stays empty,
    /// so Save throws and Matches fails until it is set.
    /// </summary>
    public static PrinterSpeedPlan FromJob(FdmJob job, PrinterProfile? profile = null)
    {
        double distance = 0, seconds = 0, peak = 0;
        var completed = new double[job.Layers.Length + 1]; var completedSeconds = new double[completed.Length];
        for (var layer = 0; layer < job.Layers.Length; layer++)
        {
            foreach (var path in job.Layers[layer].Paths)
            {
                for (var index = 1; index < path.Points.Length; index++)
                {
                    var xy = Vector2.Distance(path.Points[index - 1], path.Points[index]);
                    if (xy < 0.00000001f) continue;
                    // Z only counts when both endpoints pass IsFdmHeight; otherwise the segment is
                    // flat. Example: xy 3 and dz 4 give 5 mm.
                    var dz = path.PointZ is { } z && IsFdmHeight(z[index]) && IsFdmHeight(z[index - 1]) ? z[index] - z[index - 1] : 0f; var regularLength = Math.Sqrt((double)xy * xy + (double)dz * dz);
                    // SegmentSpeeds must reach segment index-1 before its speed is looked up.
                    if (path.SegmentSpeeds is not { } speeds || speeds.Length < index) continue;
                    var segmentSpeed = FdmMachineWriter.CommandSpeed(job, layer, path, index - 1);
                    if (!double.IsFinite(segmentSpeed) || segmentSpeed <= 0) continue;
                    distance += regularLength;
                    seconds += regularLength / segmentSpeed;
                    peak = Math.Max(peak, segmentSpeed);
                }
            }
            // Written after every layer, even an empty one, so the rows stay cumulative and row
            // layer+1 matches 1-based layer numbers.
            completed[layer + 1] = distance; completedSeconds[layer + 1] = seconds;
        }
        var settings = job.Settings;
        var motionByLayer = FdmPrintTimeEstimate.CumulativeEstimatedMotion(job, profile);
        // The planned speed is total distance over total command time, a time-weighted average;
        // with no timed segment it is null, which IsValid rejects. MotionSeconds is the last
        // motion row, so it agrees with CompletedMotionSeconds[^1]. Without a profile the
        // allowance is 0, so RemainingAceSeconds returns 0.
        return new PrinterSpeedPlan("", seconds > 0 ? distance / seconds : null, completed)
        {
            MotionSeconds = motionByLayer[^1],
            CompletedCommandSeconds = completedSeconds, CompletedMotionSeconds = motionByLayer,
            CompletedChangeCounts = FdmPrintTimeEstimate.CumulativeChanges(job),
            AllowanceSecondsPerChange = profile is null ? 0 : FdmPrintTimeEstimate.AllowancePerChange(job, profile),
            PeakMmPerSecond = peak > 0 ? peak : null,
            RequestedMmPerSecond = settings.Speed,
            FlowMm3PerSecond = FdmMachineWriter.FlowLimit(settings),
            NominalLayerMm = settings.Layer,
            NozzleMm = settings.Nozzle,
            SpeedMode = settings.SpeedMode,
            TravelMmPerSecond = settings.TravelSpeed
        };
    }
    /// <summary>
    /// Keeps the text after the last slash or backslash. ".gcode.3mf" is tested before ".gcode" and
    /// ".3mf", so "Part.gcode.3mf" becomes "Part" rather than "Part.gcode".
    /// </summary>
    public static string JobName(string name)
    {
        name = name.Replace('\\', '/').Split('/')[^1];
        foreach (var suffix in new[] { ".gcode.3mf", ".gcode", ".3mf" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return name[..^suffix.Length];
        return name;
    }
    /// <summary>
    /// Any other state makes Values return nothing.
    /// </summary>
    public static bool Active(string state) => state is "busy" or "printing" or "resuming" or "leveling" or "paused" or "pausing" or "heating" or "loading" or "preheating" or "auto_leveling" or "nozzle_purging";
    /// <summary>
    /// Returns nothing unless the status is under 35 s old, active and for this plan's file. The
    /// second value is the distance finished before the current layer over elapsed seconds, e.g.
    /// 1,200 mm after 2 minutes gives 10. The first is the current layer's distance over its
    /// command time, falling back to PlannedMmPerSecond.
    /// </summary>
    public (double? PlannedMmPerSecond, double? AverageMmPerSecond) Values(PrinterStatus status, DateTimeOffset now)
    {
        if (status.LastStatus is not { } last || now - last >= TimeSpan.FromSeconds(35) ||
            !Active(status.State) || !Matches(status.Filename))
            return (null, null);
        double? average = null;
        // The layer index is clamped, so a layer beyond the plan reads the total distance.
        if (status.ElapsedMinutes is > 0 and < 525600 && status.CurrentLayer is >= 1 and < int.MaxValue && CompletedDistanceMm.Length > 0)
        {
            var completedLayers = Math.Clamp((int)status.CurrentLayer.Value - 1, 0, CompletedDistanceMm.Length - 1);
            average = CompletedDistanceMm[completedLayers] / (status.ElapsedMinutes.Value * 60);
        }
        var planned = PlannedMmPerSecond;
        // A layer with zero command time, or missing or misaligned command rows, keeps the
        // plan-wide speed.
        if (status.CurrentLayer >= 1 && status.CurrentLayer <= TotalLayers &&
            CompletedCommandSeconds is { Length: var timingCount } && timingCount == CompletedDistanceMm.Length)
        {
            var row = (int)status.CurrentLayer.Value;
            var delta = CompletedCommandSeconds[row] - CompletedCommandSeconds[row - 1];
            if (delta > 0) planned = (CompletedDistanceMm[row] - CompletedDistanceMm[row - 1]) / delta;
        }
        return (planned, average);
    }
}

/// <summary>
/// Keeps one JSON plan per printer address and job name under MonitorPlans in the given or default
/// folder.
/// </summary>
public static class PrinterSpeedPlanArchive
{
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "PrintJobs");
    /// <summary>
    /// The name is the SHA-256 hex of ip, a bar and the upper-cased job name, so other folders,
    /// extensions or letter case map to one file per printer.
    /// </summary>
    static string FilePath(string folder, string ip, string filename)
    {
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ip + "|" + PrinterSpeedPlan.JobName(filename).ToUpperInvariant())));
        return Path.Combine(folder, "MonitorPlans", key + ".json");
    }
    /// <summary>
    /// Throws InvalidDataException unless LanDiscovery.Private accepts the ip, the plan has a
    /// filename and IsValid holds. Writing to a uniquely named temp file and then moving it means
    /// the target is only replaced by a fully written file; the finally removes the temp file when
    /// the write or move fails.
    /// </summary>
    public static void Save(string ip, PrinterSpeedPlan plan, string? folder = null)
    {
        if (!LanDiscovery.Private(ip) || string.IsNullOrWhiteSpace(plan.Filename) || !plan.IsValid()) throw new InvalidDataException("Ungültige Druckdateizuordnung.");
        var path = FilePath(folder ?? DefaultFolder, ip, plan.Filename);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(plan));
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Gives null for a rejected ip, a blank or "—" name, a missing file, or a plan that fails
    /// Matches or IsValid. It throws for files over 20,000,000 bytes before reading them, and the
    /// serializer throws on malformed JSON.
    /// </summary>
    public static PrinterSpeedPlan? Read(string ip, string filename, string? folder = null)
    {
        if (!LanDiscovery.Private(ip) || string.IsNullOrWhiteSpace(filename) || filename == "—") return null;
        var path = FilePath(folder ?? DefaultFolder, ip, filename);
        if (!File.Exists(path)) return null;
        var info = new FileInfo(path); if (info.Length > 20_000_000) throw new InvalidDataException("Tacho-Archiv zu groß.");
        var plan = JsonSerializer.Deserialize<PrinterSpeedPlan>(File.ReadAllText(path));
        return plan is not null && plan.Matches(filename) && plan.IsValid() ? plan : null;
    }
}
