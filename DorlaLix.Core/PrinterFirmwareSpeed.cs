/*
 * Checks whether the firmware speed mode of a running print may be changed, and builds the change
 * request. Only modes 1 to 3 are accepted.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Channels;

namespace DorlaLix.Core;

/// <summary>Firmware speed-mode labels, validation and command payload.</summary>
public static class PrinterFirmwareSpeed
{
    public static string Label(int? mode) => mode switch { 1 => "Leise", 2 => "Standard", 3 => "Sport", null => "nicht gemeldet", _ => $"Modus {mode}" };
    public static bool Supported(int? mode) => mode is 1 or 2 or 3;

    /// <summary>Current print with a fresh, honest firmware telemetry sample.</summary>
    public static bool CanChange(PrinterStatus? s, DateTimeOffset now) =>
        s?.State == "printing" && PrinterAbortGuard.CanAbort(s, now) && Supported(s.FirmwareSpeedMode) &&
        s.LastFirmwareSpeed is { } stamp && now - stamp >= TimeSpan.Zero && now - stamp < TimeSpan.FromSeconds(35);

    /// <summary>
    /// Null task ids count as empty, so two statuses with no task id match, while an em-dash
    /// filename never matches.
    /// </summary>
    public static bool SameJob(PrinterStatus? current, PrinterStatus expected) =>
        current is not null && current.Filename != "—" &&
        string.Equals(current.Filename, expected.Filename, StringComparison.Ordinal) &&
        string.Equals(current.TaskId ?? "", expected.TaskId ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Throws for unsupported modes, so no request is built for them. A missing task id is sent as
    /// -1.
    /// </summary>
    public static object BuildPayload(PrinterStatus current, int mode) =>
        Supported(mode)
            ? new { taskid = string.IsNullOrWhiteSpace(current.TaskId) ? "-1" : current.TaskId, settings = new { print_speed_mode = mode } }
            : throw new ArgumentOutOfRangeException(nameof(mode));
}
