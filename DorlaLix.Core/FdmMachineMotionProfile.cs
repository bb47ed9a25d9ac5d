/*
 * Keeps hand-verified speed, acceleration, corner and travel limits per printer and feed in a JSON
 * file. Load rejects the whole file if any entry is null or out of range. Find returns the last
 * valid match. Save replaces any entry with the same printer and feed and writes via a temporary
 * file moved over the target.
 */
namespace DorlaLix.Core;
using System.Text.Json;

/// <summary>Human-verified hardware speed ceiling; never an assumed field.</summary>
public sealed record FdmMachineMotionProfile(string Printer, string Feed, int Speed, int Acceleration, int CornerPercent, int Travel, DateTime VerifiedAt)
{ public bool Valid() => !string.IsNullOrWhiteSpace(Printer) && Feed is "ACE" or "Direkte Spule" && Speed is >= 50 and <= 600 && Acceleration is >= 2000 and <= 10000 && CornerPercent is >= 40 and <= 70 && Travel is >= 50 and <= 600; }

public static class FdmMachineMotionProfiles
{
    public static FdmMachineMotionProfile[] Load(string path)
    {
        // A missing file means no profiles rather than an error.
        if (!File.Exists(path)) return [];
        var loaded = JsonSerializer.Deserialize<FdmMachineMotionProfile[]>(File.ReadAllText(path)) ?? [];
        if (loaded.Any(p => p is null || !p.Valid())) throw new InvalidDataException("Ungültiges Maschinen-Leistungsprofil.");
        return loaded;
    }
    public static FdmMachineMotionProfile? Find(IEnumerable<FdmMachineMotionProfile> profiles, string printer, string feed) => profiles.LastOrDefault(p => p.Printer == printer && p.Feed == feed && p.Valid());
    public static void Save(string path, FdmMachineMotionProfile profile)
    {
        if (!profile.Valid()) throw new ArgumentException("Ungültige Maschinenwerte.");
        // Load throws on an invalid file, so Save fails too instead of overwriting it.
        var profiles = Load(path).Where(p => p.Printer != profile.Printer || p.Feed != profile.Feed).Append(profile).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target; finally removes it if writing or the overwrite
        // move fails.
        string temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
