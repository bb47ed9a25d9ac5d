/*
 * Stores calibrated limits per printer, filament, feed, nozzle, temperature and flow setting in a
 * JSON array file, and uses them to cap requested print settings. Load rejects the whole file if
 * any entry fails Valid, and Save goes through Load, so a single bad entry also blocks saving.
 * Save replaces any entry with the same key and writes through a temporary file that is then moved
 * over the target. Apply takes the lowest limit from the material profiles, the machine motion
 * data and the speed mode.
 */
using System.Text.Json;

namespace DorlaLix.Core;

/// <summary>
/// Keys compare by record value equality over all six fields, so Nozzle must match exactly as a
/// double.
/// </summary>
public sealed record FdmPerformanceKey(string Printer, string Filament, string Feed, double Nozzle, int Temperature, int FlowPercent);

public sealed record FdmPerformanceProfile(
    FdmPerformanceKey Key, int Flow, int Speed, int Acceleration, int CornerPercent, int Travel, DateTime VerifiedAt)
{
    /// <summary>
    /// Speed below 50 and Flow 0 pass validation and are read by Apply as having no measurement for
    /// that value.
    /// </summary>
    public bool Valid() =>
        Key is not null
        && !string.IsNullOrWhiteSpace(Key.Printer)
        && !string.IsNullOrWhiteSpace(Key.Filament)
        && Key.Feed is "ACE" or "Direkte Spule"
        && Key.Nozzle is >= 0.2 and <= 1.0
        && Key.Temperature is >= 150 and <= 300
        && Key.FlowPercent is >= 50 and <= 150
        && Flow is >= 0 and <= 60
        && Speed is >= 0 and <= 600
        && Acceleration is >= 2000 and <= 10000
        && CornerPercent is >= 40 and <= 70
        && Travel is >= 50 and <= 600;
}

public static class FdmPerformanceProfiles
{
    public static FdmPerformanceProfile[] Load(string path)
    {
        if (!File.Exists(path)) return [];
        var profiles = JsonSerializer.Deserialize<FdmPerformanceProfile[]>(File.ReadAllText(path)) ?? [];
        if (profiles.Any(p => p is null || !p.Valid()))
            throw new InvalidDataException("Ungültiges Leistungsprofil.");
        return profiles;
    }

    /// <summary>
    /// Returns the last matching entry, so with duplicate keys the later one wins; a null key gives
    /// null.
    /// </summary>
    public static FdmPerformanceProfile? Find(IEnumerable<FdmPerformanceProfile> profiles, FdmPerformanceKey key) =>
        key is null ? null : profiles.LastOrDefault(p => p.Key == key);

    public static void Save(string path, FdmPerformanceProfile profile)
    {
        if (!profile.Valid()) throw new ArgumentException("Ungültige Kalibrierwerte.");
        // Replacing by key leaves at most one entry per key in files written here, with the new
        // profile placed at the end.
        var profiles = Load(path).Where(p => p.Key != profile.Key).Append(profile).ToArray();
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The random name keeps concurrent saves from sharing a temp file, and the target is
        // replaced only after the full text has been written.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temp file is still present here only when writing or moving failed; the
            // exception still propagates.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Fahrgeschwindigkeit der jüngsten gültigen Messung mit Geschwindigkeitswert für Drucker und Zuführung.</summary>
    public static int? VerifiedTravel(IEnumerable<FdmPerformanceProfile> profiles, string printer, string feed) =>
        profiles.Where(p => p.Valid() && p.Key.Printer == printer && p.Key.Feed == feed && p.Speed >= 50)
            .OrderByDescending(p => p.VerifiedAt).Select(p => (int?)p.Travel).FirstOrDefault();

    public static PrintSettings Apply(PrintSettings requested, int machineMax, IEnumerable<FdmPerformanceProfile> materialProfiles,
        bool useManualFlow = false, int? verifiedMachineTravel = null, FdmMachineMotionProfile? verifiedMachineMotion = null)
    {
        if (verifiedMachineMotion is not null && !verifiedMachineMotion.Valid()) verifiedMachineMotion = null;
        var profiles = materialProfiles.ToArray();
        // A single null stands for no material profile, so every Min below falls back to its
        // default instead of throwing on an empty sequence.
        if (profiles.Length == 0) profiles = [null!];
        // The fallback is 13 unless manual flow is enabled and a positive flow was requested.
        int fallback = useManualFlow && requested.MaxVolumetricFlow > 0 ? requested.MaxVolumetricFlow : 13;
        int flow = profiles.Min(p => p is not null && p.Flow > 0 ? p.Flow : fallback);
        // A profile with Speed below 50 counts as having no motion measurement, so the machine
        // motion profile, or else 200, 2000 and 40, fills in speed, acceleration and corner.
        int speed = profiles.Min(p => p is null || p.Speed < 50 ? verifiedMachineMotion?.Speed ?? 200 : p.Speed);
        int acceleration = profiles.Min(p => p is null || p.Speed < 50 ? verifiedMachineMotion?.Acceleration ?? 2000 : p.Acceleration);
        int corner = profiles.Min(p => p is null || p.Speed < 50 ? verifiedMachineMotion?.CornerPercent ?? 40 : p.CornerPercent);
        // A verified machine travel within 50–600 takes precedence over material travel; otherwise
        // 200 applies to any profile without a speed measurement.
        int travel = verifiedMachineTravel is >= 50 and <= 600
            ? verifiedMachineTravel.Value
            : profiles.Min(p => p is not null && p.Speed >= 50 ? p.Travel : 200);
        if (verifiedMachineMotion is not null)
        {
            speed = Math.Min(speed, verifiedMachineMotion.Speed);
            acceleration = Math.Min(acceleration, verifiedMachineMotion.Acceleration);
            corner = Math.Min(corner, verifiedMachineMotion.CornerPercent);
            // Machine motion data caps speed, acceleration and corner but replaces travel
            // outright, overriding verifiedMachineTravel as well.
            travel = verifiedMachineMotion.Travel;
        }
        // Any mode name other than the two listed allows up to 600.
        int mode = requested.SpeedMode switch { "Qualität" => 200, "Standard" => 300, _ => 600 };
        // Each value becomes the smallest of its limits, e.g. requested Speed 500, machineMax 400,
        // profile 350 and Standard mode 300 give 300. Flow only caps a positive requested flow and
        // replaces a zero or negative one.
        return requested with
        {
            MaxVolumetricFlow = requested.MaxVolumetricFlow > 0 ? Math.Min(requested.MaxVolumetricFlow, flow) : flow,
            Speed = Math.Min(Math.Min(requested.Speed, machineMax), Math.Min(speed, mode)),
            FastAcceleration = Math.Min(requested.FastAcceleration, acceleration),
            FastCornerPercent = Math.Min(requested.FastCornerPercent, corner),
            TravelSpeed = Math.Min(Math.Min(requested.TravelSpeed, machineMax), travel),
        };
    }
}
