/*
 * Checks and builds target temperature requests for a running print: Valid bounds the targets,
 * CanChange gates on a fresh printing status, BuildPayload forms the request body, and Matches
 * confirms the printer took the new targets.
 */
namespace DorlaLix.Core;

public static class PrinterTemperature
{
    public static bool Valid(int? nozzle, int? bed) => (nozzle.HasValue || bed.HasValue) &&
        (!nozzle.HasValue || nozzle is >= 150 and <= 260) && (!bed.HasValue || bed is >= 20 and <= 90);
    public static bool CanChange(PrinterStatus? s, DateTimeOffset now)
    {
        // Both current targets must be known, and the last temperature report must be under 15 s
        // old and not in the future.
        if (s?.State != "printing" || !PrinterAbortGuard.CanAbort(s, now) || s.NozzleTarget is not { } nozzle || s.BedTarget is not { } bed || s.LastTemperature is not { } last || now - last < TimeSpan.Zero) return false;
        return now - last < TimeSpan.FromSeconds(15);
    }
    public static bool Matches(PrinterStatus s, int? nozzle, int? bed) =>
        (!nozzle.HasValue || s.NozzleTarget == nozzle.Value) && (!bed.HasValue || s.BedTarget == bed.Value);
    public static object BuildPayload(PrinterStatus s, int? nozzle, int? bed)
    {
        if (!Valid(nozzle, bed)) throw new ArgumentOutOfRangeException(nameof(nozzle));
        var changes = new Dictionary<string, int>();
        if (nozzle.HasValue) changes["target_nozzle_temp"] = nozzle.Value;
        if (bed.HasValue) changes["target_hotbed_temp"] = bed.Value;
        return new { taskid = string.IsNullOrWhiteSpace(s.TaskId) ? "-1" : s.TaskId, settings = changes };
    }
}
