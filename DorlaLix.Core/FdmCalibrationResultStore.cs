/*
 * Keeps the measurements recorded after printing a calibration tower in a JSON array file
 * (calibration-results.json): printer, the recipe by its object-name tag, the chosen stage with
 * its target value, the job's nozzle and bed temperature, the measured value and the observation.
 * Load rejects the whole file if any entry fails Valid. Save appends one entry and writes through a
 * temporary file that is then moved over the target, as the process settings store does.
 */
using System.Text.Json;

namespace DorlaLix.Core;

/// <summary>
/// Recipe holds FdmCalibrationRecipe.Name, so the tower's kind, range and template come back through
/// FdmCalibrationRecipe.Parse. Measured is null when only an observation was noted; ReachedDomain is
/// set for flow towers only.
/// </summary>
public sealed record FdmCalibrationResult(
    string Printer, string Recipe, int Stage, int Value, string Unit, int Temperature, int BedTemperature,
    double? Measured, string Observation, bool? ReachedDomain, DateTime RecordedAt)
{
    public bool Valid() =>
        !string.IsNullOrWhiteSpace(Printer) && !string.IsNullOrWhiteSpace(Recipe) && Stage >= 0
        && Observation is not null && (Measured is null || Measured is >= 0 and <= 100_000);
}

public static class FdmCalibrationResultStore
{
    public static FdmCalibrationResult[] Load(string path)
    {
        if (!File.Exists(path)) return [];
        var results = JsonSerializer.Deserialize<FdmCalibrationResult[]>(File.ReadAllText(path)) ?? [];
        if (results.Any(r => r is null || !r.Valid()))
            throw new InvalidDataException("Ungültige Kalibrierergebnisse.");
        return results;
    }

    /// <summary>
    /// The stage must exist in the recipe; a measured value outside 0–100000 is refused before the
    /// file is touched.
    /// </summary>
    public static void Save(string path, int stage, FdmCalibrationRecipe recipe, PrinterProfile profile,
        int temperature, int bedTemperature, double? measured, string observation, bool? reachedDomain = null)
    {
        var values = recipe.Values();
        if (stage < 0 || stage >= values.Length) throw new ArgumentException("Ungültige Kalibrierstufe.");
        var result = new FdmCalibrationResult(profile.Model, recipe.Name, stage, values[stage], recipe.Unit,
            temperature, bedTemperature, measured, observation ?? "", reachedDomain, DateTime.Now);
        if (!result.Valid()) throw new ArgumentException("Messwert: 0–100000.");
        PrinterProcessSettingsStore.Write(path, Load(path).Append(result).ToArray());
    }
}
