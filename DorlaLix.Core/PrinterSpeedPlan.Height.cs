/*
 * The Z values that a motion plan takes from a path: a finite height on or above the bed.
 */
namespace DorlaLix.Core;

public sealed partial record PrinterSpeedPlan
{
    private static bool IsFdmHeight(float z) => float.IsFinite(z) && z >= 0;
}
