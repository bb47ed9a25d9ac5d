/*
 * Remembers the last firmware speed mode and percent reported for the running job, and copies them
 * into status snapshots while they are fresh. Accept reads status and info messages and print
 * acknowledgements, clearing everything when the job or task changes. Apply then shows the values
 * only if their stamp is under 35 seconds old.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Channels;

namespace DorlaLix.Core;

internal sealed class FirmwareSpeedTelemetry
{
    int? mode;
    double? percent;
    DateTimeOffset? stamp, readback;
    string? filename, taskId;

    /// <summary>
    /// Numbers may arrive as JSON numbers or as strings and are parsed invariantly; non-finite
    /// values and missing keys give null.
    /// </summary>
    static double? Number(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) && double.IsFinite(n) ? n : null;
    static string? Str(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number ? v.ToString() : null;
    /// <summary>
    /// A missing or non-object child yields a default element, which makes Number and Str return
    /// null.
    /// </summary>
    static JsonElement Child(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    public void Accept(string kind, JsonElement root, JsonElement data, PrinterStatus job, DateTimeOffset now)
    {
        bool active = PrinterSpeedPlan.Active(job.State) && job.Filename != "—";
        string? nextFile = active ? job.Filename : null;
        string? nextTask = active ? job.TaskId : null;
        if (nextFile != filename || nextTask != taskId) { mode = null; percent = null; stamp = null; readback = null; filename = nextFile; taskId = nextTask; }
        bool status = kind is "info" or "status";
        string? printAction = Str(root, "action");
        // An acknowledgement counts only for a start or update action with state updated while a
        // job is active.
        bool ack = kind == "print" && printAction is "start" or "update" && Str(root, "state") == "updated" && active;
        if (!status && !ack) return;
        if (ack)
        {
            string? ack_task = Str(data, "taskid") ?? Str(data, "task_id");
            // An acknowledgement naming another task is ignored; one without a task id is
            // accepted.
            if (ack_task is not null && ack_task != taskId) return;
        }
        var project = Child(data, "project");
        var settings = Child(data, "settings");
        double? newMode = Number(settings, "print_speed_mode") ?? Number(data, "print_speed_mode") ?? Number(project, "print_speed_mode");
        double? newPercent = Number(settings, "print_speed_pct") ?? Number(data, "print_speed_pct") ?? Number(project, "print_speed_pct");
        // The mode must be a whole number from 1 to 255. A different mode drops the old percent
        // and readback, since they belonged to the previous mode.
        if (newMode is >= 1 and <= 255 && newMode == Math.Truncate(newMode!.Value))
        {
            int value = (int)newMode.Value;
            if (mode != value) { percent = null; readback = null; }
            mode = value; stamp = now;
            // Only status reports set the readback time; an acknowledgement only refreshes the
            // stamp.
            if (status) readback = now;
        }
        // A percent above 0 and up to 1000 is kept only while a job is active and a mode was
        // stamped under 35 seconds ago.
        if (active && newPercent is > 0 and <= 1000 && mode is not null && stamp is { } fresh && now - fresh < TimeSpan.FromSeconds(35))
            percent = newPercent;
    }
    public PrinterStatus Apply(PrinterStatus s, DateTimeOffset now)
    {
        bool current = stamp is { } v && now - v >= TimeSpan.Zero && now - v < TimeSpan.FromSeconds(35);
        return s with
        {
            FirmwareSpeedMode = current ? mode : null,
            FirmwareSpeedPercent = current ? percent : null,
            LastFirmwareSpeed = current ? stamp : null,
            LastFirmwareSpeedReadback = current ? readback : null,
        };
    }
}
