/*
 * Watches status updates and returns true once when a job that was seen running later reports
 * finished.
 */
namespace DorlaLix.Core;
/// <summary>Reports once when the tracked active print job finishes.</summary>
public sealed class PrinterCompletionWatcher
{
    /// <summary>
    /// Job names are remembered case-insensitively for the watcher's lifetime, so a finished job is
    /// reported at most once.
    /// </summary>
    readonly HashSet<string> notified = new(StringComparer.OrdinalIgnoreCase);
    string? active;
    public bool Accept(PrinterStatus status, DateTimeOffset now)
    {
        // Status 35 seconds old or more is ignored without touching the tracked job.
        if (status.LastStatus is not { } received || now - received >= TimeSpan.FromSeconds(35)) return false;
        if (PrinterAbortGuard.Idle(status.State) || PrinterAbortGuard.Stopped(status.State) || status.State is "failed" or "error")
        {
            active = null;
            return false;
        }
        if (status.Filename == "—" || string.IsNullOrWhiteSpace(status.Filename)) return false;
        string job = PrinterSpeedPlan.JobName(status.Filename);
        if (PrinterSpeedPlan.Active(status.State)) { active = job; return false; }
        // A finish for a job never seen running, or for a different job, is ignored.
        if (!string.Equals(job, active, StringComparison.OrdinalIgnoreCase)) return false;
        if (status.State is "finished" or "completed" or "complete")
        {
            active = null;
            return notified.Add(job);
        }
        if (status.State is "stopped" or "stoped" or "failed" or "error" or "cancelled" or "canceled")
            active = null;
        return false;
    }
}
