/*
 * Picks the purge-tower size mode from the feed and the material slots in use, and turns a mode
 * into a size clamped to the bed.
 */
namespace DorlaLix.Core;

public static class FdmTowerFootprint
{
    public const double Standard = 28;
    public const double Minimal = 16;

    public static string ResolveMode(PrintSettings settings, IEnumerable<int> modelSlots)
    {
        settings = settings.Effective();
        // Only the ACE feed overrides the configured mode.
        if (settings.Feed != "ACE") return settings.TowerSizeMode;
        var slots = modelSlots.Where(s => s is >= 0 and < 8).ToHashSet();
        if (settings.Supports != "Aus" && settings.SupportSlot is >= 0 and < 8) slots.Add(settings.SupportSlot);
        // Counts distinct slots 0 to 7 from the models, plus the support slot when Supports is not
        // "Aus". No slots keeps the configured mode, one to four gives Minimal, and five or more
        // gives Standard.
        if (slots.Count < 5) return slots.Count < 1 ? settings.TowerSizeMode : "Minimal";
        return "Standard";
    }

    public static double Size(PrintSettings settings, double bedWidth, double bedDepth)
    {
        double nominal = settings.TowerSizeMode == "Minimal" ? Minimal : Standard;
        // Reads TowerSizeMode as given and caps the nominal 28 or 16 at the smaller bed side minus
        // 10, never going below 1. For example, a 20 by 30 bed gives min(28, 10) = 10.
        return Math.Max(1, Math.Min(nominal, Math.Min(bedWidth, bedDepth) - 10));
    }
}

public sealed record FdmTowerPlacement(double X, double Y, double Size)
{
    public string SizeMode { get; init; }
}

public sealed record FdmTowerReport(
    int Layers, int Changes, int ChangesWithTowerPurge,
    double PurgeMm3, double RemainingPurgeMm3, double StructureMm3)
{
    public double[] FlushVolumes { get; init; }
    public double[] LayerSizes { get; init; }
    public double StructureSavedMm3 { get; init; }
    public double SparseSavedMm3 { get; init; }
    public int SparseLayers { get; init; }
    public bool CompactSolid { get; init; }
    public double FirmwareRequestedMm3 { get; init; }
}
