/*
 * Validates user-editable start and end g-code templates against a fixed set of brace
 * placeholders, then expands them into machine code for one slicing job. Default supplies the
 * built-in template pair, or two empty strings when FdmMachineWriter does not support the profile,
 * and in that case blank templates pass validation. Expand revalidates first, computes purge
 * height and extrusion, and substitutes the values. Only for the unchanged default start code does
 * it also travel at a safe height to the purge line and insert the ACE tool selection. Start or
 * end code counts as custom when its trimmed text, with line endings normalized, differs from the
 * default.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorlaLix.Core;

/// <summary>
/// Slice-time g-code template for machines that cannot run embedded profiles.
/// Placeholders are fixed identifiers, never C# or print-script syntax.
/// </summary>
public sealed record FdmMachineCode(string Start, string End)
{
    /// <summary>
    /// These coordinates match the X10 Y2 to X110 moves written literally in the default start
    /// code, so changing one without the other puts them out of step.
    /// </summary>
    public const double PurgeX0 = 10, PurgeX1 = 110, PurgeY = 2;
    public const string Variables = "{bed_temperature} = Bett-Soll (°C)\n{nozzle_temperature} = Düse-Soll der ersten Schicht (°C)\n{prime_z} = Höhe der Spüllinie\n{prime_e} = Filamentmenge für 100 mm Spüllinie (mm, relativ)\n{last_z} = letzte Druckhöhe\n{end_lift} = komplette Z-Anhebungszeile (+2 mm, sofern Platz)\n{ace_select} = einmalige logische T0-Auswahl (nur ACE; nach Homing und Aufheizen, vor Spüllinie)";

    public static FdmMachineCode Default(PrinterProfile profile) => !FdmMachineWriter.Supports(profile)
        ? new FdmMachineCode("", "")
        : new FdmMachineCode(
            "G9111 bedTemp={bed_temperature} extruderTemp={nozzle_temperature}\nM117\nG21\nG90\nM83\nG92 E0\nM140 S{bed_temperature}\nM104 S{nozzle_temperature}\nM190 S{bed_temperature}\nM109 S{nozzle_temperature}\nM107\nM204 S500\n; 100 mm Spuellinie vorne\nG1 Z{prime_z} F600\nG1 X10 Y2 F6000\nG1 X110 E{prime_e} F1200\nG92 E0",
            "M400\nG92 E0\nG1 E-2 F3600\n{end_lift}\nG1 X420 Y420 F12000\nM140 S0\nM104 S0\nM107\nM84");

    /// <summary>
    /// Lookup is ordinal, so placeholder names are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal) { "bed_temperature", "nozzle_temperature", "prime_z", "prime_e", "last_z", "end_lift", "ace_select" };
    /// <summary>
    /// Matches a brace pair with no braces inside; in "{{prime_z}}" only the inner "{prime_z}"
    /// matches, and the outer braces are caught by the final check.
    /// </summary>
    private static readonly Regex Token = new(@"\{([^{}]*)\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null when valid, otherwise the first error message; allowEmpty lets blank text pass.
    /// </summary>
    private static string? Check(string value, bool start, bool allowEmpty)
    {
        if (string.IsNullOrWhiteSpace(value))
            return allowEmpty ? null : "Start- und Endcode dürfen nicht leer sein.";
        // Caps text at 65,536 characters and allows only tab, CR and LF among control characters.
        if (value.Length > 65_536 || value.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t'))
            return "G-Code-Text zu groß oder enthält ungültige Steuerzeichen.";
        foreach (Match match in Token.Matches(value))
        {
            string name = match.Groups[1].Value;
            if (!Known.Contains(name)) return $"Unbekannter Platzhalter: {match.Value}";
            if (start && name is "last_z" or "end_lift") return $"{match.Value} steht nur im Endcode zur Verfügung.";
            if (name == "ace_select" && !start) return "{ace_select} steht nur im Startcode zur Verfügung.";
            if (name is "end_lift" or "ace_select")
            {
                // LastIndexOf returns -1 on the first line, giving 0. For "M400\n{end_lift}\nG1"
                // the slice is "{end_lift}", which passes; other text on that line fails,
                // surrounding whitespace does not.
                int lineStart = value.LastIndexOf('\n', match.Index) + 1;
                int lineEnd = value.IndexOf('\n', match.Index + match.Length);
                if (value[lineStart..(lineEnd < 0 ? value.Length : lineEnd)].Trim() != match.Value)
                    return $"{match.Value} muss allein in einer Zeile stehen.";
            }
        }
        // Once well-formed tokens are removed, any brace left over, as in "{prime_z" or a lone
        // "}", marks an unclosed placeholder.
        return Token.Replace(value, "").IndexOfAny(['{', '}']) < 0 ? null : "Unvollständiger Platzhalter im G-Code.";
    }

    /// <summary>
    /// Start is checked before End, and only the first error is reported.
    /// </summary>
    public string? Validate(PrinterProfile profile)
        => Check(Start, true, !FdmMachineWriter.Supports(profile)) ?? Check(End, false, !FdmMachineWriter.Supports(profile));

    /// <summary>ACE owns tool selection: custom start code uses {ace_select} exactly once,
    /// and neither start nor end code issues its own T tool commands.</summary>
    public string? ValidateAce(PrinterProfile profile)
    {
        // Unchanged default start code passes this rule even without {ace_select}, because Expand
        // inserts the selection itself.
        if (Normalize(Start) != Normalize(Default(profile).Start) &&
            Token.Matches(Start).Cast<Match>().Count(m => m.Groups[1].Value == "ace_select") != 1)
            return "Eigener ACE-Startcode benötigt genau einmal {ace_select} nach Homing und Aufheizen, vor der Spüllinie.";
        // The multiline, case-insensitive pattern flags any line starting with a tool command such
        // as "T0" or "  t 1" in either template.
        return Regex.IsMatch($"{Start}\n{End}", @"(?im)^\s*T\s*\d+\b") ? "ACE-Test: keine eigenen T-Werkzeugbefehle; {ace_select} übernimmt die Auswahl." : null;
    }

    internal (string Start, string End, bool CustomStart, bool CustomEnd, double PurgeE, double PurgeZ) Expand(FdmJob job, PrinterProfile profile)
    {
        // Invariant culture with up to six decimals: 0.24 gives "0.24", 2.0 gives "2".
        static string F(double n) => n.ToString("0.######", CultureInfo.InvariantCulture);
        if (Validate(profile) is { } error) throw new InvalidOperationException(error);
        var settings = job.Settings;
        // Capped at 0.3: a 0.4 nozzle gives 0.24, and a 0.6 nozzle gives 0.36, capped to 0.3.
        double primeZ = Math.Min(0.3, settings.Nozzle * 0.6);
        double primeE = FdmSliceJob.Extrusion(105, primeZ, settings, 0);
        // Throws if job.Layers is empty.
        double lastZ = job.Layers[^1].Z;
        // ace_select selects T0, restores units and modes, and waits for the first-layer nozzle
        // temperature. end_lift lifts only within profile.Height: lastZ 248 with height 250 gives
        // "G1 Z250 F900", while 249 gives a comment line.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["bed_temperature"] = F(settings.BedTemp),
            ["nozzle_temperature"] = F(job.Layers[0].PlannedNozzleTemp),
            ["prime_z"] = F(primeZ),
            ["prime_e"] = F(primeE),
            ["last_z"] = F(lastZ),
            ["ace_select"] = settings.Feed == "ACE"
                ? $"; Einmalige logische Werkzeugwahl (LAN ordnet physisches ACE-Fach zu)\nT0\nM400\nG21\nG90\nM83\nG92 E0\nM109 S{job.Layers[0].PlannedNozzleTemp}"
                : "; direkte Spule – keine ACE-Auswahl",
            ["end_lift"] = lastZ + 2 <= profile.Height ? $"G1 Z{F(lastZ + 2)} F900" : "; Z-Maximum: keine weitere Anhebung"
        };

        FdmMachineCode defaults = Default(profile);
        bool customStart = Normalize(Start) != Normalize(defaults.Start);
        // Validation has passed, so every matched name is a dictionary key.
        string start = Token.Replace(Start, m => values[m.Groups[1].Value]).Trim();
        // Normalize converts CRLF so the \n literal can match. The XY move then runs at
        // TravelHeight, and Z drops to primeZ only afterwards.
        if (!customStart)
            start = Normalize(start).Replace($"G1 Z{F(primeZ)} F600\nG1 X10 Y2 F6000",
                $"G1 Z{F(FdmMachineWriter.TravelHeight(primeZ, primeZ, profile.Height, 0))} F600\nG1 X10 Y2 F6000\nG1 Z{F(primeZ)} F600", StringComparison.Ordinal);
        // The default template has no {ace_select}, so the selection and M75 go in front of every
        // "M107"; the default contains exactly one.
        if (settings.Feed == "ACE" && !customStart)
            start = start.Replace("M107", $"{values["ace_select"]}\nM75 ; first extruder ready\nM107", StringComparison.Ordinal);
        bool customEnd = Normalize(End) != Normalize(defaults.End);
        string end = Token.Replace(End, m => values[m.Groups[1].Value]).Trim();
        return (start, end, customStart, customEnd, primeE, primeZ);
    }

    /// <summary>
    /// Null becomes empty, so comparisons never throw.
    /// </summary>
    private static string Normalize(string code) => (code ?? "").Replace("\r\n", "\n").Trim();
    public bool IsCustom(PrinterProfile profile)
    {
        var defaults = Default(profile);
        // Either template differing from the default makes the whole code custom.
        return Normalize(Start) != Normalize(defaults.Start) || Normalize(End) != Normalize(defaults.End);
    }
}
