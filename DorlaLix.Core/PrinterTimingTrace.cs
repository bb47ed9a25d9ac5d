/*
 * Appends one semicolon-separated row per accepted status report to a per-job monitor file, in the
 * given folder or the archive default. Record picks the test job to track, throttles repeated
 * reports and closes tracking after the first end-state row, keeping that state in the fields
 * between calls.
 */
namespace DorlaLix.Core;

/// <summary>Neutraler Beobachtungslog zur post-hoc-Auswertung der später vom Drucker gemeldeten Laufzeit und Fortschreibung.</summary>
public sealed class PrinterTimingTrace {
    /// <summary>
    /// stem is the tracked job or null; last, lastState and lastLayer describe the last written row
    /// and are cleared when stem changes.
    /// </summary>
    private string? folder, stem, lastState;
    /// <summary>
    /// Tells whether the file's header ends with the total-layers column, so a row has that column
    /// only when its header does.
    /// </summary>
    private bool extended;
    private double? lastLayer;
    private DateTimeOffset? last;

    public PrinterTimingTrace(string? folder = null) {
        this.folder = folder;
    }

    // Der Zusatzwert (Gesamtschichten) ist hinter der bisherigen Spaltenbasis angehängt.
    private static string N(double? n) => n?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public void Record(PrinterStatus s, DateTimeOffset now) {
        // Berichte ohne Zeitstempel, ab 35 s Alter oder aus der Zukunft werden nicht aufgezeichnet.
        if (s.LastStatus is not DateTimeOffset origin || now - origin >= TimeSpan.FromSeconds(35) || now < origin) return;
        var jobName = PrinterSpeedPlan.JobName(s.Filename);
        // Bezeichnung unseres eigenen Testauftrags („DorlaLix_Test_…", alnum/Unterstrich, < 100 Zeichen).
        var isTestJob = jobName.StartsWith("DorlaLix_Test_", StringComparison.Ordinal) && jobName.Length < 100 && System.Linq.Enumerable.All(jobName, c => char.IsAsciiLetterOrDigit(c) || c == '_');
        var isEndState = s.State is "finished" or "complete" or "canceled" or "completed" or "cancelled" or "free" or "idle" or "ready" or "error" or "standby" or "stopped" or "failed"; var dir = folder ?? PrinterSpeedPlanArchive.DefaultFolder;
        // An end state with no tracked job has nothing to close, so it is dropped.
        if (isEndState && stem is null) return;
        // Nur eigene Testaufträge mit vorhandener G-Code-Datei werden verfolgt.
        if (isTestJob && File.Exists(Path.Combine(dir, jobName + ".gcode"))) { if (stem != jobName) { stem = jobName; last = null; lastLayer = null; lastState = null; } } else if (!isEndState || stem is null) return;
        // With equal state and layer, reports at 12:00:00 and 12:00:04 give one row, and one at
        // 12:00:10 gives a second.
        if (stem is not null && (last is null || origin > last) && (lastState != s.State || lastLayer != s.CurrentLayer || last is null || origin - last.Value >= TimeSpan.FromSeconds(10))) {
            var p = Path.Combine(dir, stem + ".monitor.csv"); var st = s.State.Replace(";", "_").Replace("\r", "").Replace("\n", "");
            if (!File.Exists(p)) { File.WriteAllText(p, "Zeit;Status;Schicht;Fortschritt_pct;Drucker_Rest_min;Drucker_Laufzeit_min;Duese_C;Duese_Soll_C;Bett_C;Bett_Soll_C;Firmwaremodus;Firmware_pct;Gesamtschichten" + Environment.NewLine); extended = true; }
            else if (last is null) { using var r = new StreamReader(p); extended = r.ReadLine()?.EndsWith(";Gesamtschichten", StringComparison.Ordinal) == true; }
            // Clearing stem on an end state makes later end reports return early.
            File.AppendAllText(p, string.Join(";", origin.ToLocalTime().ToString("O"), st, N(s.CurrentLayer), N(s.Progress), N(s.RemainingMinutes), N(s.ElapsedMinutes), N(s.Nozzle), N(s.NozzleTarget), N(s.Bed), N(s.BedTarget), N(s.FirmwareSpeedMode is { } f ? f : (double?)null), N(s.FirmwareSpeedPercent)) + (extended ? ";" + N(s.TotalLayers) : "") + Environment.NewLine); last = origin; lastState = s.State; lastLayer = s.CurrentLayer; if (isEndState) stem = null;
        }
    }
}
