/*
 * Totals filament volume per feeder slot and feature from a job's layer paths, and for the "ACE"
 * feed adds a colour-change purge estimate. Calculate walks every non-purge path, sums its
 * polyline length, converts that to volume with FdmSliceJob.Extrusion times a fixed factor, and
 * adds it into a slot-by-category table. CalculateFinal starts from that result and attaches a
 * purge estimate only when the colour plan reports changes or unknown paths. It then adds
 * tower-purge path volumes onto that estimate. The remaining records carry per-layer and
 * per-feature travel and timing figures.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;

namespace DorlaLix.Core;

// FDM-Materialschätzung und Bewegungsprojektion.

public sealed record FdmMaterialEstimate(
    FilamentVolume[] Slots,
    FilamentVolume Unknown,
    FdmPurgeEstimate? Purge = null,
    string? PurgeError = null)
{
    public bool HasUnknown => Unknown.TotalMm3 > 0;
    public bool HasPaths => Slots.Any(static s => s.TotalMm3 > 0) || HasUnknown;

    public static FdmMaterialEstimate CalculateFinal(FdmJob job, FdmPurgeMatrix? matrix, CancellationToken ct = default)
    {
        FdmMaterialEstimate exact = Calculate(job, ct);
        // Any feed other than "ACE" returns the exact estimate with Purge left null.
        if (job.Settings.Feed != "ACE") return exact;
        FdmColorPlan plan = FdmColorOrder.Inspect(job, ct);
        if (plan.PlannedChanges == 0 && plan.UnknownPaths == 0) return exact;
        if (matrix is null) return exact with { PurgeError = "Spülmatrix des Druckauftrags fehlt." };
        // Only a 64-entry flush array from the tower report replaces the matrix volumes; any other
        // length keeps the matrix as given.
        if (job.TowerReport?.FlushVolumes is { Length: 64 } report)
            matrix = matrix with { VolumeMm3 = report };
        FdmPurgeEstimate purge = FdmPurgeEstimate.Calculate(plan, matrix);
        foreach (FdmLayer layer in job.Layers)
            foreach (FdmPath p in layer.Paths)
            {
                ct.ThrowIfCancellationRequested();
                if (p.Kind != FdmPathKind.TowerPurge) continue;
                int slot = p.Slot;
                // Tower-purge paths whose slot lies outside 0–7 add nothing.
                if (slot < 0 || slot >= 8) continue;
                double length = 0;
                for (int i = 1; i < p.Points.Length; i++) length += Vector2.Distance(p.Points[i - 1], p.Points[i]);
                double v = FdmSliceJob.Extrusion(length, layer.Height, job.Settings, p.Width) *
                           2.405281875404685;
                // The volume goes into both Volumes and OriginalVolumes, so the two stay in step
                // for tower purges.
                purge.Volumes[p.Slot] += v;
                purge.OriginalVolumes[p.Slot] += v;
            }
        return exact with { Purge = purge };
    }

    public static FdmMaterialEstimate Calculate(FdmJob job, CancellationToken ct = default)
    {
        // Rows 0–7 are slots, row 8 takes every path for non-"ACE" feeds, and row 9 takes "ACE"
        // paths with an out-of-range slot; columns are other, infill, support, tower.
        double[,] totals = new double[10, 4];
        bool isAce = job.Settings.Feed == "ACE";
        foreach (FdmLayer layer in job.Layers)
        {
            ct.ThrowIfCancellationRequested();
            foreach (FdmPath p in layer.Paths)
            {
                ct.ThrowIfCancellationRequested();
                if (p.Kind == FdmPathKind.TowerPurge) continue;
                // For example, under "ACE" slot 3 goes to row 3 and slot -1 to row 9; otherwise
                // any slot goes to row 8.
                int slot = isAce ? (p.Slot is >= 0 and < 8 ? p.Slot : 9) : 8;
                int category = p.Kind switch
                {
                    FdmPathKind.Infill => 1,
                    FdmPathKind.Support => 2,
                    FdmPathKind.Tower => 3,
                    _ => 0
                };
                double length = 0;
                for (int i = 1; i < p.Points.Length; i++)
                {
                    // Checks cancellation only every 4096 points to keep long paths cheap.
                    if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                    length += Vector2.Distance(p.Points[i - 1], p.Points[i]);
                }
                double mm3 = FdmSliceJob.Extrusion(length, layer.Height, job.Settings, p.Width) *
                             2.405281875404685;
                // NaN, infinite or negative volume aborts the whole estimate.
                if (!double.IsFinite(mm3) || mm3 < 0)
                    throw new InvalidDataException("Ungültige Druckbahn für die Materialschätzung.");
                totals[slot, category] += mm3;
            }
        }
        // Slots receives rows 0–8, nine entries, so HasPaths also counts row 8, while Unknown
        // receives row 9.
        return new(Enumerable.Range(0, 9).Select(i => new FilamentVolume(totals[i, 0], totals[i, 1], totals[i, 2], totals[i, 3])).ToArray(), new(totals[9, 0], totals[9, 1], totals[9, 2], totals[9, 3]));
    }
}

/// <summary>Berechnete Düsenbewegung im Eilgang ohne Extrusion.</summary>
public readonly record struct FdmTravel(Vector2 From, Vector2 To, bool Retract, bool ToolChange, bool LayerChange);

public sealed record FdmLayerMotion(FdmTravel[] Travels, double ExtrusionSeconds, double TravelSeconds,
    double RetractSeconds, double ZSeconds, double CumulativeSeconds)
{
    public long MotionCommands { get; init; }
    public double KinematicExtraSeconds { get; init; }
    public double KobraSkinExtraSeconds { get; init; }
    public long RegularRetracts { get; init; }
}

public sealed record FdmFeatureMotion(FdmPathKind Kind, long Paths, double LengthMm, double VolumeMm3, double Seconds);
