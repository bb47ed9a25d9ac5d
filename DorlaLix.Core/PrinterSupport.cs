/*
 * Estimates how long a running print still needs and formats that time, builds a speed plan from a
 * native print file, stores process settings per printer and keeps the printer template list.
 * Remaining picks the first usable source: the printer's own remaining time, then the plan's
 * remaining motion time, then an extrapolation from progress and elapsed time. The plan comes from
 * PrinterNativeGcodePlan.Read, which walks the toolpath once and records cumulative path length at
 * each layer boundary. The settings store keys files by a hash of technology and upper-cased
 * printer name, so every load, save, migration and rename goes through PathFor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DorlaLix.Core;

/// <summary>Restzeitschätzung laufender Drucke: Firmwarewert vor Bahnplan der<br />
/// nativen Druckdatei vor Hochrechnung aus Fortschritt und Laufzeit.</summary>
public static class PrinterMonitorEstimates
{
    /// <summary>
    /// Returns days, hours and minutes as "dd:hh.mm" after rounding to whole minutes; null,
    /// negative and values of a year or more give a dash. Example: 1500.4 rounds to 1500, giving 1
    /// day, 25 % 24 = 1 hour and 0 minutes, so "01:01.00".
    /// </summary>
    public static string FormatDuration(double? minutes)
    {
        if (minutes is not double value || value < 0 || value >= 1440 * 365)
            return "—";
        // AwayFromZero makes 0.5 minutes round up to 1 instead of to the even 0.
        long total = (long)Math.Round(value, MidpointRounding.AwayFromZero);
        return $"{total / 1440:00}:{total / 60 % 24:00}.{total % 60:00}";
    }

    /// <summary>
    /// A status counts only if it was received less than 35 seconds ago and its state is one the
    /// speed plan treats as active; a missing timestamp is never fresh.
    /// </summary>
    public static bool FreshActive(PrinterStatus s, DateTimeOffset now)
        => s.LastStatus is { } last && now - last < TimeSpan.FromSeconds(35)
           && PrinterSpeedPlan.Active(s.State);

    /// <summary>
    /// The printer's layer count wins when positive; the plan's count is used only for the same
    /// file and when positive, otherwise the result is null.
    /// </summary>
    public static double? TotalLayers(PrinterStatus s, PrinterSpeedPlan? plan)
        => s.TotalLayers is > 0 ? s.TotalLayers
           : plan is not null && plan.Matches(s.Filename) && plan.TotalLayers > 0
               ? plan.TotalLayers : null;

    /// <summary>
    /// Returns minutes plus a display label naming the source; null with an empty label means no
    /// estimate, which is also the result for any stale or inactive status.
    /// </summary>
    public static (double? Minutes, string Source) Remaining(
        PrinterStatus s, PrinterSpeedPlan? plan, DateTimeOffset now)
    {
        if (!FreshActive(s, now))
            return (null, "");

        // 1) Firmwarewert (absolut < 1 Jahr).
        if (s.RemainingMinutes is double remaining
            && remaining > 0 && remaining < 1440 * 365)
        {
            // Sources 2 and 3 are never consulted once the printer reports a plausible value.
            return (s.RemainingMinutes, "Drucker");
        }

        // Fertig gemeldet: keine Restzeit.
        if (s.Progress is >= 100) return (null, "");

        // 2) Bahnplan der nativen Datei, optional mit frischem Firmware-Geschwindigkeitsfaktor.
        if (plan is not null && plan.Matches(s.Filename)
            && plan.RemainingMotionSeconds(s.CurrentLayer, s.Progress) is double r && r > 0)
        {
            // The plan's time assumes full speed, so a fresh speed percent scales it: at 200 % the
            // minutes are multiplied by 100 / 200 = 0.5.
            double minutes = r / 60.0;
            // The speed reading must be no older than 35 seconds and not in the future, and the
            // percent must lie in 1..1000, which also keeps the division below away from zero.
            bool freshSpeedFactor = s.LastFirmwareSpeed is { } at
                && now - at >= TimeSpan.Zero
                && now - at < TimeSpan.FromSeconds(35)
                && s.FirmwareSpeedPercent is > 0 and <= 1000;
            // With the factor missing or stale the plan time stays unscaled; FirmwareSpeedMode
            // then only changes the label, not the minutes.
            if (freshSpeedFactor)
                minutes *= 100.0 / s.FirmwareSpeedPercent!.Value;

            string source = freshSpeedFactor
                ? "geschätzt aus Bahnplan · Firmwarefaktor · ohne Startzeit"
                : s.FirmwareSpeedMode is 1 or 3
                    ? "geschätzt aus Bahnplan · ohne Firmwarekorrektur"
                    : "geschätzt aus Bahnplan · ohne Startzeit";

            // Experimenteller ACE-Zuschlag (Testwert).
            double aceMinutes = plan.RemainingAceSeconds(s.CurrentLayer) / 60.0;
            // The surcharge is added after speed scaling, so it is not affected by the speed
            // percent.
            if (aceMinutes > 0)
            {
                // The surcharge is added to the motion time, so the label has to mention it too.
                minutes += aceMinutes;
                source += " · ACE-Zuschlag (Testwert)";
            }

            // A non-finite or year-long result falls through to the extrapolation instead of being
            // shown.
            if (double.IsFinite(minutes) && minutes < 1440 * 365)
                return (minutes, source);
        }

        // 3) Hochrechnung aus Fortschritt und bisheriger Laufzeit.
        if (s.Progress is >= 10 and < 100
            && s.ElapsedMinutes is >= 5 and < 1440 * 365
            && s.ElapsedMinutes.Value * (100.0 - s.Progress) / s.Progress.Value is double last
            && double.IsFinite(last) && last > 0 && last < 1440 * 365)
        {
            // Extrapolation: remaining = elapsed × (100 − progress) / progress. Example: 30
            // minutes at 25 % gives 30 × 75 / 25 = 90 minutes. At least 10 % and 5 minutes are
            // required, which also rules out division by zero.
            return (last, "geschätzt aus Fortschritt / Laufzeit");
        }

        return (null, "");
    }
}

/// <summary>Liest den Bahnplan aus einer nativen Druckdatei (G-Code oder<br />
/// Metadata/plate_1.gcode im 3MF).</summary>
public static class PrinterNativeGcodePlan
{
    /// <summary>
    /// Files ending in ".gcode.3mf" are read as zip archives and must contain the plate entry;
    /// every other path is read as plain text.
    /// </summary>
    public static PrinterSpeedPlan Read(string path, string printerFilename)
    {
        if (path.EndsWith(".gcode.3mf", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            ZipArchiveEntry gcode = zip.GetEntry("Metadata/plate_1.gcode")
                ?? throw new InvalidDataException("Keine native Druckdatei im 3MF.");
            using var gcodeReader = new StreamReader(gcode.Open());
            return Read(gcodeReader, printerFilename);
        }
        using var reader = new StreamReader(path);
        return Read(reader, printerFilename);
    }

    /// <summary>
    /// Scans line by line with a small state machine: header lines set the native flag, layer total
    /// and motion estimate; the start-gcode end marker starts motion tracking; layer markers must
    /// run 0, 1, 2 … without gaps; the end-gcode marker stops the scan. Anything inconsistent
    /// throws InvalidDataException, never a partial plan.
    /// </summary>
    public static PrinterSpeedPlan Read(TextReader reader, string printerFilename)
    {
        bool native = false, end = false, inMotion = false;
        int maxIndex = -1, total = 0;
        // Position, feed rate (mm/min) and knowledge of each axis persist across lines because
        // G-code coordinates and F are modal.
        double x = 0, y = 0, z = 0, feed = 0, distance = 0, seconds = 0, estimate = 0, peak = 0;
        bool knownX = false, knownY = false, knownZ = false;
        // Schichtgrenzen als kumulierte Bahnlänge (ab 0).
        var cp = new List<double> { 0 };
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            line = line.Trim();
            // Without this header any layer marker throws, so only files written in this native
            // form are accepted.
            if (line.StartsWith("; DorlaLix 2.0 Native", StringComparison.Ordinal)) native = true;
            if (line.StartsWith("; total layer number: ", StringComparison.Ordinal))
                int.TryParse(line["; total layer number: ".Length..],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out total);
            // Vom Slicer geschätzte Bewegungszeit in Sekunden.
            const string est = "; motion estimate s: ";
            // This header form is matched anywhere in the line and parsed without a range check; a
            // later matching line of either form replaces the value.
            int en = line.IndexOf(est, StringComparison.Ordinal);
            if (en >= 0) double.TryParse(line.AsSpan(en + est.Length),
                NumberStyles.Float, CultureInfo.InvariantCulture, out estimate);
            if (line.StartsWith("; estimated motion s: ", StringComparison.Ordinal)
                && double.TryParse(line["; estimated motion s: ".Length..],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double motion)
                && double.IsFinite(motion) && motion > 0)
                estimate = motion;
            // Motion starts from a fixed position with X and Y marked known, because the start
            // block itself is not tracked.
            if (line == "; END START G-CODE") { inMotion = true; x = 110; y = 2; knownX = knownY = true; }
            else
            {
                string? layer = line.StartsWith(";LAYER:", StringComparison.Ordinal)
                    ? line[7..]
                    : line.StartsWith("; DorlaLix index: ", StringComparison.Ordinal)
                        ? line["; DorlaLix index: ".Length..] : null;
                if (layer is not null)
                {
                    // A layer marker is accepted only after the native header and the start-block
                    // end marker, and only as the next index with the first being 0; a skip,
                    // repeat or index of 100000 or more rejects the file.
                    if (!native || !inMotion
                        || !int.TryParse(layer,
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                        || idx != maxIndex + 1 || idx >= 100000)
                        throw new InvalidDataException("Keine durchgehende native Schichtfolge.");
                    // Each new layer stores the distance reached so far as the end of the previous
                    // one. Example: layers of 10, 20 and 5 mm give cp = [0, 10, 30, 35] once the
                    // final entry is added after the loop.
                    if (maxIndex >= 0) cp.Add(distance);   // Ende der vorigen
                    maxIndex = idx;
                }
                else if (line == "; BEGIN END G-CODE") { end = true; break; }
                else if (inMotion && line.Length > 0 && line[0] != ';')
                {
                    // Inline comments are cut off and parameters split on spaces; unparsable or
                    // non-finite parameters are skipped and the old coordinate is kept.
                    string[] p = line.Split(';')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length > 0 && (p[0] == "G0" || p[0] == "G1"))
                    {
                        double nx = x, ny = y, nz = z, e = 0;
                        bool moveX = false, moveY = false, moveZ = false;
                        for (int i = 1; i < p.Length; i++)
                        {
                            string token = p[i];
                            if (token.Length < 2 || !double.TryParse(token.AsSpan(1),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                                || !double.IsFinite(value)) continue;
                            switch (token[0])
                            {
                                case 'X': nx = value; moveX = true; break;
                                case 'Y': ny = value; moveY = true; break;
                                case 'Z': nz = value; moveZ = true; break;
                                case 'E': e = value; break;
                                case 'F': feed = value; break;
                            }
                        }
                        // Only extruding G1 moves in X or Y after the first layer marker count;
                        // travel moves, Z-only moves and retractions just update the position.
                        if (maxIndex >= 0 && p[0] == "G1" && e > 0 && (moveX || moveY))
                        {
                            // A printing move needs a known start and a positive feed, otherwise
                            // its length and time cannot be computed.
                            if (!knownX || !knownY || feed <= 0)
                                throw new InvalidDataException("Druckbahn ohne bekannte Startposition/Geschwindigkeit.");
                            // Z contributes only once a Z value has been seen, so an unknown
                            // height never inflates the length.
                            double dx = nx - x, dy = ny - y, dz = knownZ ? nz - z : 0;
                            double step = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                            if (step > 0 && double.IsFinite(step))
                            {
                                distance += step;
                                // Feed is in mm/min, so feed / 60 is mm/s. Example: 30 mm at F1800
                                // is 30 mm/s, adding 1 second.
                                seconds += step / (feed / 60);
                                peak = Math.Max(peak, feed / 60);
                            }
                        }
                        // Every G0/G1 updates the position, including moves before the first layer
                        // and non-printing moves.
                        x = nx; y = ny; z = nz; knownX |= moveX; knownY |= moveY; knownZ |= moveZ;
                    }
                }
            }
        }
        // A complete file needs the native header, the end marker, at least one layer, positive
        // print time and, if a layer total was declared, a matching layer count.
        if (!native || !end || maxIndex < 0 || seconds <= 0
            || (total > 0 && total != maxIndex + 1))
            throw new InvalidDataException("Keine vollständige native DorlaLix-2-Druckdatei.");
        cp.Add(distance);                         // Ende der letzten Schicht
        // The speed passed in is the average: total extruding length divided by total extruding
        // time. A missing or non-positive estimate is stored as 0.
        var plan = new PrinterSpeedPlan(printerFilename, distance / seconds,
            cp.ToArray()) { MotionSeconds = double.IsFinite(estimate) && estimate > 0 ? estimate : 0,
            PeakMmPerSecond = peak };
        if (!plan.IsValid())
            throw new InvalidDataException("Ungültige Bahnstatistik.");
        return plan;
    }
}

/// <summary>Prozesseinstellungen je Drucker, abgelegt unter einem Hash aus<br />
/// Technologie und Druckername.</summary>
public static class PrinterProcessSettingsStore
{
    /// <summary>
    /// The identity upper-cases the name, so names differing only in case share one file; the
    /// SHA-256 hash gives a 64-character hex file name whatever characters the name contains.
    /// </summary>
    public static string PathFor(string directory, PrinterProfile printer)
    {
        string identity = printer.Technology + "|" + printer.Name.ToUpperInvariant();
        return Path.Combine(directory, "printer-process",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(identity))) + ".json");
    }

    /// <summary>
    /// Writes to a unique temporary file first and then moves it over the target, so the target is
    /// replaced only after the full JSON has been written.
    /// </summary>
    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Only left over when writing or moving failed; deleting it keeps stray temporary
            // files from piling up next to the settings.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static PrintSettings LoadFdm(string directory, PrinterProfile printer)
        => FdmProcessSettingsStore.Load(PathFor(directory, printer));

    public static void SaveFdm(string directory, PrinterProfile printer,
        PrintSettings settings)
    {
        // The technology check keeps FDM settings from being stored under a resin printer's path.
        if (printer.Technology != PrintTechnology.Fdm)
            throw new ArgumentException("FDM-Drucker erwartet.");
        FdmProcessSettingsStore.Save(PathFor(directory, printer), settings);
    }

    public static ResinPrintSettings LoadResin(string directory, PrinterProfile printer)
    {
        string path = PathFor(directory, printer);
        // A printer without a stored file gets its preset instead of an error.
        if (!File.Exists(path))
            return ResinProcessPresets.For(printer).Settings;
        var settings = JsonSerializer.Deserialize<ResinPrintSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Leere Resin-Einstellungen.");
        // A stored file that no longer fits the printer is rejected rather than silently
        // corrected.
        string? error = settings.ValidateFor(printer);
        if (error is not null) throw new InvalidDataException(error);
        return settings;
    }

    public static void SaveResin(string directory, PrinterProfile printer,
        ResinPrintSettings settings)
    {
        // Saving validates first, so an invalid setting never replaces the last valid file.
        if (printer.Technology != PrintTechnology.Resin)
            throw new ArgumentException("Resin-Drucker erwartet.");
        string? error = settings.ValidateFor(printer);
        if (error is not null) throw new InvalidOperationException(error);
        Write(PathFor(directory, printer), settings);
    }

    /// <summary>Die frühere globale Datei wird einmalig auf den übergebenen<br />
    /// Drucker übertragen.</summary>
    public static void MigrateLegacy(string directory, PrinterProfile printer)
    {
        bool fdm = printer.Technology == PrintTechnology.Fdm;
        string legacy = Path.Combine(directory, fdm ? "print-settings.json" : "resin-settings.json");
        string marker = Path.Combine(directory, fdm
            ? "printer-process-fdm-migrated.json" : "printer-process-resin-migrated.json");
        // The marker is per technology, so only the first printer of each technology that gets
        // here can receive the old global file.
        if (File.Exists(marker)) return;
        // Existing per-printer settings are never overwritten by the old file.
        if (File.Exists(legacy) && !File.Exists(PathFor(directory, printer)))
        {
            if (fdm)
                SaveFdm(directory, printer, FdmProcessSettingsStore.Load(legacy));
            else
            {
                var settings = JsonSerializer.Deserialize<ResinPrintSettings>(
                    File.ReadAllText(legacy))
                    ?? throw new InvalidDataException("Leere Resin-Einstellungen.");
                SaveResin(directory, printer, settings);
            }
        }
        // The marker is written even when there was nothing to migrate; if loading or saving
        // threw, it is not written and the migration runs again next time.
        Write(marker, printer.Name);
    }

    /// <summary>Ein gespeichertes Prozessprofil wandert bei Umbenennung des<br />
    /// Druckers mit; ein vorhandenes Ziel wird nicht überschrieben.</summary>
    public static void CopyOnRename(string directory, PrinterProfile old,
        PrinterProfile updated)
    {
        // A case-only rename keeps the same hashed path, so there is nothing to copy; a technology
        // change is skipped as well.
        if (old.Technology != updated.Technology
            || string.Equals(old.Name, updated.Name, StringComparison.OrdinalIgnoreCase)) return;
        string source = PathFor(directory, old), target = PathFor(directory, updated);
        // The old file stays in place; an existing target keeps its own settings.
        if (!File.Exists(source) || File.Exists(target)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: false);
    }
}

/// <summary>Druckervorlagen für FDM und Resin sowie Zusammenführen<br />
/// gespeicherter Druckerprofile.</summary>
public static class PrinterProfileCatalog
{
    /// <summary>
    /// Built-in defaults come first, followed by the additional FDM and resin templates; resin
    /// entries also describe the screen resolution and, where given, the layer-height range and
    /// plate size.
    /// </summary>
    public static readonly PrinterProfile[] Templates =
    [
        // Die vorhandenen Standardprofile bleiben zuerst.
        .. Profiles.Defaults,

        // FDM-Ergänzungen.
        new("Anycubic Kobra 3", PrintTechnology.Fdm, 250, 250, 260) { MaxSpeed = 600 },
        new("Anycubic Kobra 3 V2", PrintTechnology.Fdm, 255, 255, 260) { MaxSpeed = 600 },
        new("Bambu Lab A1", PrintTechnology.Fdm, 256, 256, 256) { MaxSpeed = 500 },
        new("Bambu Lab A1 mini", PrintTechnology.Fdm, 180, 180, 180) { MaxSpeed = 500 },
        new("Creality Ender-3 V3 SE", PrintTechnology.Fdm, 220, 220, 250) { MaxSpeed = 250 },
        new("Creality Ender-3 V3", PrintTechnology.Fdm, 220, 220, 250) { MaxSpeed = 600 },
        new("Creality K1 Max", PrintTechnology.Fdm, 300, 300, 300) { MaxSpeed = 600 },
        new("Original Prusa MK4S", PrintTechnology.Fdm, 250, 210, 220) { MaxSpeed = 600 },

        // LCD-Resinvorlagen.
        new("Anycubic Photon Zero", PrintTechnology.Resin, 97, 54, 150)
        {
            ResinScreen = new ResinScreenProfile(854, 480, false, false)
            { MinLayerMicrons = 10, MaxLayerMicrons = 200,
              PlateWidthMm = 103, PlateDepthMm = 60 }
        },
        new("Anycubic Photon Mono", PrintTechnology.Resin, 130, 80, 165)
        {
            ResinScreen = new ResinScreenProfile(2560, 1620, false, false)
            { MinLayerMicrons = 10, MaxLayerMicrons = 150 }
        },
        new("Anycubic Photon Mono 2", PrintTechnology.Resin, 143, 89, 165)
        {
            ResinScreen = new ResinScreenProfile(4096, 2560, false, false)
        },
        new("Anycubic Photon Mono X", PrintTechnology.Resin, 192, 120, 245)
        {
            ResinScreen = new ResinScreenProfile(3840, 2400, false, false)
            { MinLayerMicrons = 10, MaxLayerMicrons = 150 }
        },
        new("ELEGOO Mars 4", PrintTechnology.Resin, 153.36f, 77.76f, 175)
        {
            ResinScreen = new ResinScreenProfile(8520, 4320, false, false)
            { MinLayerMicrons = 10, MaxLayerMicrons = 200 }
        },
        new("ELEGOO Saturn 4", PrintTechnology.Resin, 218.88f, 122.88f, 220)
        {
            ResinScreen = new ResinScreenProfile(11520, 5120, false, false)
            { MinLayerMicrons = 10, MaxLayerMicrons = 200 }
        },
        new("Anycubic Photon Mono M5s Pro", PrintTechnology.Resin,
            223.78f, 126.38f, 200)
        {
            ResinScreen = new ResinScreenProfile(13312, 5120, false, false)
        },
        new("Anycubic Photon Mono M5s", PrintTechnology.Resin, 218.88f, 122.88f, 200)
        {
            ResinScreen = new ResinScreenProfile(11520, 5120, false, false)
            { MinLayerMicrons = 10, MaxLayerMicrons = 150 }
        },
    ];

    /// <summary>
    /// Starts from the built-in defaults and appends saved profiles that are non-null, pass
    /// Validate and whose name is not taken, compared without case; the first profile with a name
    /// wins, including duplicates within the saved list.
    /// </summary>
    public static PrinterProfile[] Merge(IEnumerable<PrinterProfile>? saved)
    {
        var result = Profiles.Defaults.ToList();
        if (saved != null) foreach (PrinterProfile p in saved)
        {
            if (p is null || p.Validate() is not null) continue;
            // Built-in/already saved remain authoritative.
            if (!result.Any(x => string.Equals(x.Name, p.Name,
                                               StringComparison.OrdinalIgnoreCase)))
                result.Add(p);
        }
        return result.ToArray();
    }

    /// <summary>Create from a hardware template: copy its resin screen and network<br />
    /// settings; name and build volume supplied by the user.</summary>
    public static PrinterProfile Create(PrinterProfile template, string name,
        float width, float depth, float height, int speed)
    {
        // The name is trimmed before validation, so leading or trailing spaces never reach the
        // profile.
        var copy = new PrinterProfile(name.Trim(), template.Technology,
                                      width, depth, height)
        { MaxSpeed = speed,
          ResinScreen = template.ResinScreen,
          ResinNetwork = template.ResinNetwork,
        // Templates whose model starts with "Generisch" leave HardwareModel unset; all others
        // record the template's model.
          HardwareModel = template.Model.StartsWith("Generisch", StringComparison.Ordinal)
            ? null : template.Model };
        string? error = copy.Validate();
        // An invalid result throws instead of returning a profile the catalog would later skip.
        if (error != null) throw new ArgumentException(error);
        return copy;
    }
}
