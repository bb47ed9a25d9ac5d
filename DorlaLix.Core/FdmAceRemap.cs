/*
 * Moves a finished ACE job from project color slots to physical changer slots while keeping the
 * sliced model paths. It replans everything that depends on which filament prints where. Apply
 * validates the mapping, rewrites the slots of the remaining paths, and drops tower, purge and
 * adhesion paths. It then reruns color ordering, routing, an optional purge tower, bridges,
 * adhesion, cooling, speed and motion statistics in that order. It returns the new job together
 * with a project whose object colors and support slot follow the same mapping.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
namespace DorlaLix.Core;
/// <summary>Remaps an already sanitized ACE plan to the physical ACE slots without re-slicing.</summary>
public static class FdmAceRemap
{
    public static FdmAceRemapResult Apply(FdmJob source, WorkspaceProject project, PrinterProfile profile,
        IReadOnlyDictionary<int, int> mapping, FdmTowerPlacement? reserved, FdmPurgeMatrix matrix, CancellationToken ct = default)
    {
        if (source.Settings.Feed != "ACE" || !source.Complete) throw new InvalidOperationException("ACE: kein vollständiger Ausgangsbahnplan.");
        int[] old = FdmAceTools.ProjectSlots(source, project);
        // Every slot the job prints with, including a support slot, needs a target in 0..7. Values
        // absent from the mapping are left unchanged below.
        if (old.Any(s => !mapping.TryGetValue(s, out int p) || p is < 0 or >= 8)) throw new InvalidOperationException("ACE: nicht alle Projektfächer sind zugeordnet.");
        PrintSettings s = source.Settings with { SupportSlot = mapping.TryGetValue(source.Settings.SupportSlot, out int support) ? support : source.Settings.SupportSlot };
        WorkspaceProject remappedProject = project with { Objects = project.Objects.Select(o => o with { Colors = [.. o.Colors.Select(c => (byte)(mapping.TryGetValue(c, out int v) ? v : c))] }).ToArray(), Process = s };
        // An identity mapping needs no replanning when only one slot prints or the stored flush
        // volumes already equal the matrix. In that case the source job and the unmodified project
        // are returned.
        if (old.All(s => mapping[s] == s) && (old.Length == 1 || source.TowerReport?.FlushVolumes?.SequenceEqual(matrix.VolumeMm3) == true)) return new FdmAceRemapResult(source, project);
        if (source.Calibration is not null || source.Settings.VaseMode) throw new InvalidOperationException("ACE: Kalibrierung und Vasenmodus benötigen das ursprüngliche Fach.");
        // Project slots sent to the same physical slot collapse here, so used can be shorter than
        // old; e.g. {0→2, 1→2} gives one physical slot and no tower.
        int[] used = [.. old.Select(s => mapping[s]).Distinct()];
        // Tower, purge and adhesion paths are removed because they are planned again below.
        // Per-segment speeds, times and bridge segments are cleared along with them.
        FdmLayer[] layers = source.Layers.Select(l => l with { Paths = l.Paths.Where(p => p.Kind is not FdmPathKind.Tower and not FdmPathKind.TowerPurge and not FdmPathKind.Adhesion)
            .Select(p => p with { Slot = mapping.TryGetValue(p.Slot, out int v) ? v : p.Slot, SegmentSpeeds = null, SegmentSeconds = null, BridgeSegments = null }).ToArray() }).ToArray();
        // Warnings starting with these prefixes (ordinal match) are dropped together with the
        // reports nulled below, since those stages run again.
        string[] obsolete = ["Reinigungsturm", "Bodenhaftung:", "Brim-Route:", "Brückenprüfung", "Überhänge:", "Bahnroute", "Bewegungsmodell", "Kurze Einzelbahnen", "Lüfter-Sollwerte", "Druckmodus", "ACE-Bahnplanung", "Stützfilament:"];
        FdmJob routed = source with { Layers = layers, Settings = s, TowerReport = null, RouteReport = null, BridgeReport = null, MotionReport = null,
            Warnings = [.. source.Warnings.Where(w => !obsolete.Any(p => w.StartsWith(p, StringComparison.Ordinal))), $"ACE-Umlenkung: {old.Length} Projektfächer → {used.Length} physische Fächer."] };
        routed = FdmColorOrder.Optimize(routed, matrix, ct).Job; routed = FdmRoutePlanner.Apply(routed, ct);
        if (used.Length > 1)
        {
            if (reserved is null || s.Tower == "Aus") throw new InvalidOperationException("ACE: für die verbleibenden Farbwechsel fehlt ein Reinigungsturm.");
            string rule = FdmTowerFootprint.ResolveMode(s with { Supports = "Aus" }, used);
            double size = FdmTowerFootprint.Size(s with { TowerSizeMode = rule }, profile.Width, profile.Depth);
            // The computed size can only shrink the tower; it never exceeds the reserved
            // footprint.
            FdmTowerPlacement placed = reserved with { Size = Math.Min(size, reserved.Size), SizeMode = rule };
            var attempt = routed;
            routed = FdmTowerPlanner.Apply(attempt, placed, profile, matrix, ct, true, true, true);
            // If the smaller tower left the job incomplete, planning restarts from the pre-tower
            // job using the full reservation.
            if (!routed.Complete && placed.Size < reserved.Size)
            {
                routed = FdmTowerPlanner.Apply(attempt, reserved, profile, matrix, ct, true, true, true);
                if (routed.Complete) routed = routed with { Warnings = [.. routed.Warnings, "Reinigungsturm: größere vorhandene Reservierung für ausreichende Spülbahnen verwendet."] };
            }
        }
        else routed = routed with { Warnings = [.. routed.Warnings, "Reinigungsturm: bei einem einzigen ACE-Filament nicht benötigt; automatisch ausgelassen. Gespeicherte Turmeinstellung bleibt erhalten."] };
        // Adhesion runs after the tower stage, and motion statistics run last, after every path
        // change made here.
        routed = FdmBridgePlanner.Apply(routed, ct);
        routed = FdmBedAdhesion.Apply(routed, profile, ct);
        routed = FdmCoolingPlanner.Apply(routed, ct);
        routed = FdmSpeedPlanner.Apply(routed, ct);
        routed = FdmMotionStatistics.Apply(routed, ct);
        return new FdmAceRemapResult(routed, remappedProject);
    }
}
