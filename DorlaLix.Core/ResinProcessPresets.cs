/*
 * Maps resin printer profiles to starting print settings plus a source label, and flags exposures
 * below the Photon Zero reference values. For picks the table entry for the exact model name, else
 * the Photon Zero entry when ResinPhotonZeroExport.Supports accepts the profile, else default
 * settings. It then clamps the layer to the screen's limits and turns on supports and raft.
 */
namespace DorlaLix.Core;

public static class ResinProcessPresets
{
    public sealed record Preset(ResinPrintSettings Settings, string Source);

    /// <summary>
    /// Keys are compared ignoring case, so model names that differ only in letter case find the
    /// same preset.
    /// </summary>
    private static readonly Dictionary<string, Preset> Models = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Anycubic Photon Zero"] = Standard(8.0, 60.0, 5, 6.0, 60, 150, 1.0, "Photon Zero · Handbuch, vorsichtiger Hub"),
        ["Anycubic Photon Mono"] = Standard(2.0, 40.0, 6, 6.0, 240, 360, 0.5, "Anycubic · Standard Resin"),
        ["Anycubic Photon Mono 2"] = Standard(2.5, 25.0, 5, 6.0, 240, 360, 1.0, "Anycubic · Standard Resin"),
        ["Anycubic Photon Mono X"] = Standard(2.0, 28.0, 4, 8.0, 120, 180, 0.5, "Anycubic · Standard Resin"),
        ["Anycubic Photon Mono M5s"] = Standard(2.8, 25.0, 5, 8.0, 360, 360, 0.5, "Anycubic · Standard Resin"),
        ["Anycubic Photon Mono M5s Pro"] = Standard(3.6, 30.0, 5, 8.0, 360, 360, 0.5, "Anycubic · Standard Resin"),
        ["ELEGOO Mars 4"] = Standard(2.5, 32.0, 2, 5.0, 75, 75, 0.5, "ELEGOO · Handbuch, einstufiger Hub"),
        ["ELEGOO Saturn 4"] = Standard(2.5, 30.0, 5, 7.0, 60, 150, 1.0, "DorlaLix · vorläufiger Richtwert"),
    };
    /// <summary>
    /// Arguments are, in order: exposure, bottom exposure, bottom layers, lift distance, lift
    /// speed, retract speed and wait. Every preset gets a 0.05 mm layer and keeps the record's
    /// other defaults.
    /// </summary>
    private static Preset Standard(double exposure, double bottom, int layers, double lift, double up, double down, double wait, string source)
        => new(new ResinPrintSettings(0.05, exposure, bottom, layers, lift, up) { RetractSpeed = down, WaitBeforeExposure = wait }, source);

    public static Preset For(PrinterProfile profile)
    {
        if (profile.Technology != PrintTechnology.Resin) throw new ArgumentException("Resin-Drucker erwartet.");
        var p = Models.TryGetValue(profile.Model, out var exact) ? exact
            : ResinPhotonZeroExport.Supports(profile) ? Models["Anycubic Photon Zero"]
            : new Preset(new ResinPrintSettings(), "DorlaLix · generisches Beispiel");
        var screen = profile.ResinScreen;
        // Example: a screen limited to 20–40 µm gives 0.02–0.04 mm, so the preset's 0.05 mm
        // becomes 0.04 mm.
        var layer = Math.Clamp(p.Settings.Layer, screen.EffectiveMinLayerMicrons / 1000.0, screen.EffectiveMaxLayerMicrons / 1000.0);
        // The nested with-expressions produce new records, so the shared table entries stay
        // unchanged for later calls.
        return p with { Settings = p.Settings with { Layer = layer, SupportsEnabled = true, RaftEnabled = true } };
    }

    public static bool IsPhotonZero(PrinterProfile profile) =>
        profile.Technology == PrintTechnology.Resin
        && (string.Equals(profile.Model, "Anycubic Photon Zero", StringComparison.OrdinalIgnoreCase) || ResinPhotonZeroExport.Supports(profile));

    /// <summary>
    /// Warns only at layers of 0.05 mm or more, with a small tolerance for rounding, and only when
    /// either exposure falls below the 6 s normal or 30 s bottom reference.
    /// </summary>
    public static bool ExposureBelowZeroReference(PrinterProfile profile, ResinPrintSettings settings)
        => IsPhotonZero(profile)
           && settings.Layer >= 0.05 - 1e-6
           && (settings.ExposureSeconds < 6.0 || settings.BottomExposureSeconds < 30.0);
}
