/*
 * Purge volume per slot for a colour plan: each counted transition from*8+to is charged with the
 * matrix cell's volume to the new slot. Volumes follow the planned transitions, OriginalVolumes
 * the transitions before the colour order was optimized. DefaultChanges counts the planned
 * changes whose cell still holds an uncalibrated suggestion, Changes the planned changes to each slot.
 */
namespace DorlaLix.Core;

public sealed record FdmPurgeEstimate(double[] Volumes, double[] OriginalVolumes, int OriginalChanges,
    int PlannedChanges, int DefaultChanges, int UnknownPaths)
{
    public bool OrderNeedsReplan { get; init; }

    public int[] Changes { get; init; } = new int[8];

    public double Volume(int slot) => slot is >= 0 and < 8 ? Volumes[slot] : 0;

    public double OriginalVolume(int slot) => slot is >= 0 and < 8 ? OriginalVolumes[slot] : 0;

    public static FdmPurgeEstimate Calculate(FdmColorPlan plan, FdmPurgeMatrix matrix)
    {
        double[] volumes = new double[8], original = new double[8];
        int[] changes = new int[8];
        int defaults = 0;
        for (int i = 0; i < 64; i++)
        {
            if (i / 8 == i % 8) continue;
            volumes[i % 8] += plan.Transitions[i] * matrix.VolumeMm3[i];
            original[i % 8] += plan.OriginalTransitions[i] * matrix.VolumeMm3[i];
            changes[i % 8] += plan.Transitions[i];
            if (!matrix.IsCustom[i]) defaults += plan.Transitions[i];
        }
        return new(volumes, original, plan.OriginalChanges, plan.PlannedChanges, defaults, plan.UnknownPaths) { Changes = changes };
    }
}
