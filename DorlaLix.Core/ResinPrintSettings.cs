/*
 * Holds resin print parameters as an immutable record whose init-only properties are set through
 * object initializers or with-expressions. Validate checks each value against a fixed range and
 * returns the message of the first failing group, or null when all pass. ValidateFor runs Validate
 * first and only then checks the layer height against the profile's screen limits, so a screen
 * message appears only for settings that are otherwise valid.
 */
namespace DorlaLix.Core;

public sealed record ResinPrintSettings(double Layer = 0.05, double ExposureSeconds = 2.5, double BottomExposureSeconds = 25.0, int BottomLayers = 5, double LiftDistance = 5.0, double LiftSpeed = 60.0)
{
    public double ResinPricePerLiter { get; init; }
    public double RetractSpeed { get; init; } = 150.0;
    public double WaitBeforeExposure { get; init; } = 1.0;
    public bool RaftEnabled { get; init; }
    public double RaftThickness { get; init; } = 0.6;
    public double RaftMargin { get; init; } = 2.0;
    public bool RaftContour { get; init; } = true;
    public bool RaftEdgeLift { get; init; } = true;
    public bool SupportsEnabled { get; init; }
    public double ModelLift { get; init; } = 3.0;
    public double SupportSpacing { get; init; } = 2.5;
    public double SupportDiameter { get; init; } = 0.8;
    public double SupportTipDiameter { get; init; } = 0.4;
    public bool SupportBracing { get; init; } = true;
    public double BraceDiameter { get; init; } = 0.65;
    public bool DenseSupports { get; init; } = true;
    public bool OptimizeSupports { get; init; } = true;
    public double SupportTipLength { get; init; } = 1.0;
    public int SupportFootPercent { get; init; } = 180;
    public double SupportFootHeight { get; init; } = 0.6;
    public bool HollowEnabled { get; init; } = false;
    public double WallThickness { get; init; } = 2.0;

    /// <summary>
    /// True only for finite values inside the inclusive range from min to max.
    /// </summary>
    private static bool In(double v, double min, double max) => double.IsFinite(v) && v >= min && v <= max;

    public string? ValidateFor(PrinterProfile profile)
    {
        var generic = Validate();
        if (generic is not null) return generic;
        var s = profile.ResinScreen;
        // Layer is in millimetres and the screen limits are in microns, so the layer is multiplied
        // by 1000; the 1e-6 tolerance keeps rounding in that scaling from rejecting a layer that
        // sits exactly on a limit.
        if (Layer * 1000.0 < s.EffectiveMinLayerMicrons - 1e-6 || Layer * 1000.0 > s.EffectiveMaxLayerMicrons + 1e-6)
            return $"Schichthöhe für {profile.Name}: {s.EffectiveMinLayerMicrons}–{s.EffectiveMaxLayerMicrons} µm.";
        return null;
    }

    public string? Validate()
    {
        // The IsFinite checks are needed because NaN fails both arms of each is-pattern and would
        // otherwise pass. Zero is rejected for times, distances and speeds, but zero bottom layers
        // and zero wait are allowed.
        if (!double.IsFinite(Layer) || Layer < 0.01 || Layer > 0.2
            || !double.IsFinite(ExposureSeconds) || ExposureSeconds is <= 0 or > 120
            || !double.IsFinite(BottomExposureSeconds) || BottomExposureSeconds is <= 0 or > 300
            || BottomLayers is < 0 or > 100
            || !double.IsFinite(LiftDistance) || LiftDistance is <= 0 or > 50
            || !double.IsFinite(LiftSpeed) || LiftSpeed is <= 0 or > 1000
            || !double.IsFinite(RetractSpeed) || RetractSpeed is <= 0 or > 1000
            || !double.IsFinite(WaitBeforeExposure) || WaitBeforeExposure is < 0 or > 120)
            return "Ungültige Resin-Werte. Bitte die zulässigen Bereiche beachten.";
        if (!In(ResinPricePerLiter, 0, 10000)) return "Harzpreis: 0–10000 pro Liter.";
        if (!In(RaftThickness, 0.2, 3) || !In(RaftMargin, 0, 10)) return "Raft: Dicke 0,2–3 mm und Rand 0–10 mm.";
        // The upper bound for the tip is the current shaft diameter, so a tip wider than the shaft
        // fails. Spacing must also exceed the shaft by at least 0.2 mm: a 3 mm shaft needs a
        // spacing of 3.2 mm or more, even though the range itself starts at 1.5 mm.
        if (!In(ModelLift, 1, 15) || !In(SupportSpacing, 1.5, 10) || !In(SupportDiameter, 0.4, 3) || !In(SupportTipDiameter, 0.2, SupportDiameter) || SupportSpacing < SupportDiameter + 0.2)
            return "Stützen: Anhebung 1–15 mm, Abstand 1,5–10 mm, Schaft 0,4–3 mm, Spitze 0,2 mm bis Schaftdurchmesser; Abstand größer als Schaft.";
        if (!In(BraceDiameter, 0.4, 2)) return "Querstreben: Durchmesser 0,4–2 mm.";
        // SupportFootPercent is a whole-number percentage, so the default 180 is compared with
        // 100–250 directly.
        if (!In(SupportTipLength, 0.2, 3) || SupportFootPercent is < 100 or > 250 || !In(SupportFootHeight, 0.1, 1))
            return "Stützen: Spitzenlänge 0,2–3 mm, Fußbreite 100–250 %, Fußhöhe 0,1–1 mm.";
        // WallThickness is checked even when HollowEnabled is false, just as raft and support
        // values are checked whatever their toggles say.
        if (!In(WallThickness, 0.8, 8)) return "Hohlraum: Wandstärke 0,8–8 mm.";
        return null;
    }
}
