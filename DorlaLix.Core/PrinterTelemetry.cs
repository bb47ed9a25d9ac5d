/*
 * Merges JSON printer reports into two timestamped key stores, one for job and state and one for
 * temperatures, and builds a PrinterStatus from them on request. Accept drops failed or unrelated
 * messages, picks the job object, decides the state and passes accepted messages with a fresh
 * snapshot to the speed tracker. Snapshot reads only entries younger than 35 seconds, so old
 * values disappear without being deleted. Both methods take the caller's clock, so their times
 * must be consistent.
 */
using System.Text.Json;

namespace DorlaLix.Core;

public sealed class PrinterTelemetry
{
    private readonly FirmwareSpeedTelemetry firmwareSpeed = new();
    /// <summary>
    /// Each value is cloned and stored with the time it was written, so it outlives the parsed
    /// document.
    /// </summary>
    private readonly Dictionary<string, (JsonElement Value, DateTimeOffset Time)> fields = new();
    private readonly Dictionary<string, (JsonElement Value, DateTimeOffset Time)> temperatures = new();
    private DateTimeOffset? lastStatus, lastTemperature;
    private static readonly string[] ProjectKeys = ["state", "filename", "progress", "curr_layer", "total_layers", "remain_time", "print_time"];
    private static readonly string[] TempKeys = ["curr_nozzle_temp", "target_nozzle_temp", "curr_hotbed_temp", "target_hotbed_temp"];
    /// <summary>
    /// A missing key, a non-object element (including default) or a value that is neither string
    /// nor number gives null.
    /// </summary>
    private static string? Str(JsonElement j, string key) => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var v) && (v.ValueKind is JsonValueKind.String or JsonValueKind.Number) ? v.ToString() : null;
    private static bool Idle(string? s) => s is "free" or "idle" or "ready" or "standby";
    /// <summary>
    /// True for a non-blank state other than the placeholder results; idle states also pass.
    /// </summary>
    private static bool State(string? s) => !string.IsNullOrWhiteSpace(s) && s is not ("ok" or "success" or "unknown" or "unbekannt");
    private static void Include(Dictionary<string, (JsonElement Value, DateTimeOffset Time)> target, JsonElement j, string[] keys, DateTimeOffset now)
    {
        if (j.ValueKind != JsonValueKind.Object) return;
        foreach (var key in keys)
            if (j.TryGetProperty(key, out var v)) target[key] = (v.Clone(), now);
    }
    public void Accept(string kind, JsonElement root, DateTimeOffset now)
    {
        if (root.ValueKind != JsonValueKind.Object) return;
        var action = Str(root, "action");
        if (action == "getSliceParam") return;
        // Any code other than 0 or 200 drops the message; a message without code passes.
        if (root.TryGetProperty("code", out var code) && code.ToString() is not ("0" or "200")) return;
        var data = root.TryGetProperty("data", out var d) ? d : root;
        if (data.ValueKind != JsonValueKind.Object) return;
        if (kind == "print" && action == "update")
        {
            firmwareSpeed.Accept(kind, root, data, Snapshot(now), now);
            return;
        }
        if (kind is "info" or "status" or "print")
        {
            var topState = Str(data, "state")?.ToLowerInvariant();
            // An empty project falls back to last_project, and then to default, from which Str and
            // Include read nothing.
            var project = data.TryGetProperty("project", out var p) && p.ValueKind == JsonValueKind.Object && p.EnumerateObject().Any() ? p
                : data.TryGetProperty("last_project", out var lp) && lp.ValueKind == JsonValueKind.Object ? lp : default;
            var state = Str(project, "state")?.ToLowerInvariant();
            // An idle top-level state wipes the job and keeps only that state; a later print
            // message with no recordable state leaves it untouched.
            if (Idle(topState))
            {
                fields.Clear();
                fields["state"] = (JsonSerializer.SerializeToElement(topState), now);
                lastStatus = now;
            }
            else if (kind == "print" && fields.TryGetValue("state", out var active) && Idle(active.Value.ToString()) && !State(state) && !State(topState)) { }
            else
            {
                var file = Str(project, "filename") ?? Str(data, "filename");
                // A new filename starts a fresh job: with a.gcode stored, a report of b.gcode
                // clears every field first.
                if (file != null && fields.TryGetValue("filename", out var old) && old.Value.ToString() != file) fields.Clear();
                Include(fields, data, ProjectKeys.Where(k => k != "state").ToArray(), now);
                // Project values are written after top-level ones, so they win when both carry a
                // key.
                Include(fields, project, ProjectKeys.Where(k => k != "state").ToArray(), now);
                var taskId = Str(project, "task_id") ?? Str(project, "taskid") ?? Str(data, "task_id") ?? Str(data, "taskid");
                if (!string.IsNullOrWhiteSpace(taskId)) fields["taskid"] = (JsonSerializer.SerializeToElement(taskId), now);
                string? resolvedState = State(state) ? state : State(topState) ? topState : null;
                // A busy printer with no state, a finished state or an idle one is shown as busy.
                if (topState == "busy" && (resolvedState == null || resolvedState is "complete" or "completed" or "finished" || Idle(resolvedState))) resolvedState = "busy";
                // A busy report without project state keeps a printing, paused or heating state
                // stored under 35 seconds earlier: stored at 10 s and reported busy at 30 s, it
                // stays printing; at 45 s it becomes busy.
                if (topState == "busy" && state == null && fields.TryGetValue("state", out var previous) && now - previous.Time < TimeSpan.FromSeconds(35) && previous.Value.ToString() is "printing" or "paused" or "preheating" or "heating")
                    resolvedState = previous.Value.ToString();
                if (resolvedState != null) { fields["state"] = (JsonSerializer.SerializeToElement(resolvedState), now); lastStatus = now; }
            }
        }
        // The snapshot is taken after the state update above.
        firmwareSpeed.Accept(kind, root, data, Snapshot(now), now);
        if (kind == "tempature" || (kind == "info" && data.TryGetProperty("temp", out var legacyTemp)))
        {
            var temp = kind == "info" ? data.GetProperty("temp") : data;
            // Temperatures are stored only when a known key exists, so lastTemperature marks a
            // real reading.
            if (temp.ValueKind == JsonValueKind.Object && TempKeys.Any(k => temp.TryGetProperty(k, out _)))
            {
                Include(temperatures, temp, TempKeys, now);
                lastTemperature = now;
            }
        }
    }
    public PrinterStatus Snapshot(DateTimeOffset now, string notice = "")
    {
        double? N(IReadOnlyDictionary<string, (JsonElement Value, DateTimeOffset Time)> map, string key)
        {
            // Negative, infinite, unparsable or expired values give null.
            if (!map.TryGetValue(key, out var item) || now - item.Time >= TimeSpan.FromSeconds(35)) return null;
            var text = item.Value.ToString();
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) && v >= 0 ? v : null;
        }
        string? Text(IReadOnlyDictionary<string, (JsonElement Value, DateTimeOffset Time)> map, string key) => map.TryGetValue(key, out var item) && now - item.Time < TimeSpan.FromSeconds(35) ? item.Value.ToString() : null;
        var printerState = Text(fields, "state") ?? "unbekannt";
        // unbekannt is the fallback when the state is missing or expired, and counts as inactive.
        var active = !Idle(printerState) && printerState != "unbekannt";
        var progress = active ? N(fields, "progress") : null;
        // Progress outside 0 to 100 is dropped, job fields are null while inactive, and
        // LastJobIdentity is when the filename was last written.
        return firmwareSpeed.Apply(new PrinterStatus(printerState, active ? Text(fields, "filename") ?? "—" : "—", progress is >= 0 and <= 100 ? progress : null,
            active ? N(fields, "curr_layer") : null, active ? N(fields, "total_layers") : null, active ? N(fields, "remain_time") : null, active ? N(fields, "print_time") : null,
            N(temperatures, "curr_nozzle_temp"), N(temperatures, "target_nozzle_temp"), N(temperatures, "curr_hotbed_temp"), N(temperatures, "target_hotbed_temp"),
            lastStatus, lastTemperature, notice)
        { TaskId = active ? Text(fields, "taskid") : null, LastJobIdentity = active && fields.TryGetValue("filename", out var file) ? file.Time : null }, now);
    }
}
