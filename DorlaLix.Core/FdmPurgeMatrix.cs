/*
 * The 8 x 8 purge matrix of the ACE slots: VolumeMm3[from*8+to] is the volume purged when the
 * print changes from one slot to another, charged to the new filament; the diagonal stays 0.
 * Create starts from a suggestion derived from the two colours (more purge when the new colour is
 * lighter than the old one) and applies the stored overrides of this printer whose colour pair
 * still matches the slots. The overrides live as a JSON list in one file.
 */
using System.Text.Json;

namespace DorlaLix.Core;

public sealed record PurgeOverride(string PrinterKey, int From, int To, uint FromColor, uint ToColor, double VolumeMm3);

public sealed record FdmPurgeMatrix(double[] VolumeMm3)
{
    public const double MinimalFactor = 1.0 / 3.0;
    public const double MaximumMm3 = 2000;

    /// <summary>True for the cells that hold a stored (or edited) value instead of the suggestion.</summary>
    public bool[] IsCustom { get; init; } = new bool[64];

    public double Get(int from, int to) => from == to ? 0 : VolumeMm3[from * 8 + to];

    public static double MinimalVolume(double volume) => volume * MinimalFactor;

    /// <summary>Uncalibrated start value for a change between two RGB colours, in mm³.</summary>
    private static double Suggested(uint from, uint to)
    {
        static double Channel(uint c, int shift) => ((c >> shift) & 0xFF) / 255.0;
        static double Luma(uint c) => 0.2126 * Channel(c, 16) + 0.7152 * Channel(c, 8) + 0.0722 * Channel(c, 0);
        double distance = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(Channel(from, i * 8) - Channel(to, i * 8), 2)) / 3);
        double lighter = Math.Max(0, Luma(to) - Luma(from));
        return Math.Round(140 + 160 * distance + 400 * lighter);
    }

    public static FdmPurgeMatrix Create(uint[] colors, string printerKey, PurgeOverride[] overrides)
    {
        var volumes = new double[64];
        var custom = new bool[64];
        for (int from = 0; from < 8; from++)
            for (int to = 0; to < 8; to++)
            {
                if (from == to) continue;
                uint a = colors[from] & 0xFFFFFF, b = colors[to] & 0xFFFFFF;
                int i = from * 8 + to;
                volumes[i] = Suggested(a, b);
                if (overrides.LastOrDefault(o => o.PrinterKey == printerKey && o.From == from && o.To == to
                    && o.FromColor == a && o.ToColor == b) is { } stored)
                {
                    volumes[i] = stored.VolumeMm3;
                    custom[i] = true;
                }
            }
        return new(volumes) { IsCustom = custom };
    }

    /// <summary>A missing file holds no overrides.</summary>
    public static PurgeOverride[] Load(string path)
        => File.Exists(path)
            ? JsonSerializer.Deserialize<PurgeOverride[]>(File.ReadAllText(path)) ?? throw new InvalidDataException("Leere Spülmengen-Datei.")
            : [];

    public static void Save(string path, PurgeOverride[] overrides)
    {
        if (overrides.Any(o => o.From is < 0 or > 7 || o.To is < 0 or > 7 || o.From == o.To
            || !double.IsFinite(o.VolumeMm3) || o.VolumeMm3 < 0 || o.VolumeMm3 > MaximumMm3))
            throw new InvalidDataException("Alle Spülmengen müssen zwischen 0 und 2000 mm³ liegen.");
        PrinterProcessSettingsStore.Write(path, overrides);
    }
}
