/*
 * Adds the model, infill, support and tower volumes in mm³ and converts them to grams as volume ×
 * density / 1000, so 10 000 mm³ at density 1.24 gives 12.4 g.
 */
namespace DorlaLix.Core;

public readonly record struct FilamentVolume(double ModelMm3, double InfillMm3, double SupportMm3, double TowerMm3 = 0)
{
    public double TotalMm3 => ModelMm3 + InfillMm3 + SupportMm3 + TowerMm3;
    public static double Grams(double volumeMm3, double density) => volumeMm3 * density / 1000.0;
    public double TotalGrams(double density) => Grams(TotalMm3, density);
}
