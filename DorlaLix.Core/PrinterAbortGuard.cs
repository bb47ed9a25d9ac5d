/*
 * Decides whether a stop-print request may be sent, requiring fresh status for a running job and
 * that the job is still the one the user chose. It also builds the request body and groups printer
 * state strings.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace DorlaLix.Core;

/// <summary>Pure guard for the irreversible stop-print request.</summary>
public static class PrinterAbortGuard
{
    /// <summary>True only for an active, non-busy job whose status and identity are fresh; fail closed if stale.</summary>
    public static bool CanAbort(PrinterStatus? status, DateTimeOffset now)
    {
        if (status is null || !PrinterSpeedPlan.Active(status.State) || string.Equals(status.State, "busy", StringComparison.Ordinal))
            return false;
        // A timestamp in the future, or one 15 seconds old or more, fails; the job identity must
        // be equally fresh.
        if (status.LastStatus is not { } received || now - received < TimeSpan.Zero || now - received >= TimeSpan.FromSeconds(15))
            return false;
        if (status.LastJobIdentity is not { } identity || now - identity < TimeSpan.Zero || now - identity >= TimeSpan.FromSeconds(15))
            return false;
        // An em dash stands for no reported file.
        return !string.IsNullOrWhiteSpace(status.Filename) && status.Filename != "—";
    }

    /// <summary>A changed file or task must never leave this application as an abort command.</summary>
    public static string? Validate(PrinterStatus? current, PrinterStatus expected, DateTimeOffset now)
    {
        if (!CanAbort(current, now))
            return "Kein aktuell bestätigter laufender Druck.";
        // current is not null here because CanAbort passed. The task id is compared only when the
        // expected status has one.
        if (!string.Equals(current!.Filename, expected.Filename, StringComparison.Ordinal) ||
            (!string.IsNullOrWhiteSpace(expected.TaskId) && !string.Equals(current.TaskId, expected.TaskId, StringComparison.Ordinal)))
            return "Der laufende Druckauftrag hat sich geändert. Kein Abbruchbefehl gesendet.";
        return null;
    }

    /// <summary>
    /// -1 is sent when no task id is known.
    /// </summary>
    public static object BuildPayload(PrinterStatus current) =>
        new { taskid = string.IsNullOrWhiteSpace(current.TaskId) ? "-1" : current.TaskId };

    /// <summary>
    /// Both spellings of stopped are accepted.
    /// </summary>
    public static bool Stopped(string? state) =>
        state is "stoped" or "stopped" or "cancelled" or "canceled";
    public static bool Idle(string? state) =>
        state is "free" or "idle" or "ready" or "standby";
    public static bool Finished(string? state) =>
        state is "finished" or "completed" or "complete";
}
