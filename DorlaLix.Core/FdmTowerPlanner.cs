/*
 * Plans a square tower beside the model for multi-filament prints and builds its paths into the
 * job. It first checks that the tower lies on the bed and clear of every model path. It then walks
 * the layers to record each slot change and its matrix purge volume, and derives a required raster
 * length per layer, from the top down. When adaptive, it may shrink the square layer by layer. A
 * per-layer Tape then hands out raster: purge segments at each change come first, then structural
 * fill or sparse ribs. Apply runs Plan up to three times and keeps a variant only if it purges as
 * well and uses no more material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DorlaLix.Core;

public static class FdmTowerPlanner
{
    /// <summary>
    /// Caps each change's planned tower volume when FdmMachineWriter.Supports(profile) is true; the
    /// full matrix amount is still counted as requested.
    /// </summary>
    public const double KobraPrimeVolumeMm3 = 41.0;
    public const string SingleAceTowerNote = "Reinigungsturm: bei einem einzigen ACE-Filament nicht benötigt; automatisch ausgelassen. Gespeicherte Turmeinstellung bleibt erhalten.";
    /// <summary>
    /// BeforePath is the index, within its layer, of the path that needs the new slot, and the
    /// purge goes before it; Volume is the capped amount and Requested is the uncapped matrix
    /// amount.
    /// </summary>
    private sealed record Change(int BeforePath, int Slot, double Volume, double Requested);
    /// <summary>
    /// Capacity and ShellLength are path lengths in mm, not volumes; multiply them by CrossSection
    /// to get mm³.
    /// </summary>
    private sealed record Section(double Side, Vector2[][] Shells, Vector2[] Raster, double Capacity, double ShellLength);

    private static double Length(FdmPath p) => FdmSkinMinimum.Length(p);
    /// <summary>
    /// Paths on slots outside 0–7 are counted as rejected and block completion.
    /// </summary>
    private static bool Known(int slot) => slot is >= 0 and < 8;

    /// <summary>
    /// Returns the slot only when Feed is "ACE", Supports is "Aus" and exactly one distinct slot,
    /// within 0–7, occurs; an empty sequence gives null. Take(2) stops enumerating once a second
    /// slot appears.
    /// </summary>
    public static int? SingleAceSlot(PrintSettings settings, IEnumerable<int> slots)
    {
        if (settings.Feed != "ACE" || settings.Supports != "Aus") return null;
        var distinct = slots.Distinct().Take(2).ToArray();
        return distinct.Length == 1 && Known(distinct[0]) ? distinct[0] : null;
    }

    /// <summary>
    /// Example: nozzle 0.4 gives 5.0 mm and nozzle 0.6 gives 7.5 mm; only a purge path at least
    /// this long counts as primed.
    /// </summary>
    public static double MinimumPrimeLength(PrintSettings settings) => Math.Max(5.0, settings.Nozzle * 12.5);

    /// <summary>
    /// Compares the bounding box of each segment with the square grown by margin, so a diagonal
    /// segment whose box overlaps the square counts as a hit even if the line misses it. A path
    /// with one point never touches.
    /// </summary>
    private static bool Touches(FdmPath p, FdmTowerPlacement t, double margin)
    {
        for (var i = 1; i < p.Points.Length; i++)
        {
            var a = p.Points[i - 1]; var b = p.Points[i];
            if (Math.Max(a.X, b.X) >= t.X - margin && Math.Min(a.X, b.X) <= t.X + t.Size + margin &&
                Math.Max(a.Y, b.Y) >= t.Y - margin && Math.Min(a.Y, b.Y) <= t.Y + t.Size + margin) return true;
        }
        return false;
    }

    /// <summary>
    /// Hands out consecutive pieces of one polyline by length; each piece starts where the last
    /// ended. Within a layer, purges and structure take from the same Tape so they never overlap.
    /// The source needs at least one point.
    /// </summary>
    private sealed class Tape
    {
        private readonly Vector2[] points;
        private Vector2 current;
        public double Remaining { get; private set; }
        private int i = 1;
        public Tape(Vector2[] source)
        {
            points = source; current = source[0];
            for (var j = 1; j < source.Length; j++) Remaining += Vector2.Distance(source[j - 1], source[j]);
        }
        public Vector2[] Take(double distance)
        {
            // A request of zero or less returns only the current point, which is why callers check
            // for at least two points.
            var target = Math.Clamp(distance, 0, Remaining);
            var output = new List<Vector2> { current };
            var need = target;
            while (i < points.Length && need > 0.0000001)
            {
                var next = points[i]; var d = Vector2.Distance(current, next);
                // A whole segment is used and repeated points are skipped; otherwise the segment
                // is split at need/d. If float rounding makes the split point equal the current
                // point, the loop stops so it cannot spin forever.
                if (d <= need + 0.0000001) { if (current != next) output.Add(next); need = Math.Max(0, need - d); current = next; i++; }
                else { var p = Vector2.Lerp(current, next, (float)(need / d)); if (p == current) break; output.Add(p); current = p; need = 0; }
            }
            // Remaining is reduced by the measured length handed out, not by the request, so float
            // rounding cannot drift it.
            var taken = 0.0; for (var j = 1; j < output.Count; j++) taken += Vector2.Distance(output[j - 1], output[j]);
            Remaining = Math.Max(0, Remaining - taken);
            return output.ToArray();
        }
    }

    public static FdmJob Apply(FdmJob job, FdmTowerPlacement placement, PrinterProfile profile,
        FdmPurgeMatrix? matrix, CancellationToken ct = default, bool adaptive = true, bool sparse = true,
        bool compact = true)
    {
        // The baseline is always the non-compact plan with the caller's adaptive and sparse
        // choices.
        var plan = Plan(job, placement, profile, matrix, ct, adaptive, sparse, false);
        // Alternatives are tried only for ACE feed with adaptive and compact set, and only when
        // the baseline built a tower and is complete.
        if (!compact || !adaptive || job.Settings.Feed != "ACE" || plan.TowerReport is not { } default_report || !plan.Complete) return plan;

        // The compact solid variant must keep the change counts and leave no less purge on the
        // tower, no more residue and no more total material, and it must have a strictly smaller
        // base (0.001 tolerances).
        var compactMaximum = Plan(job, placement, profile, matrix, ct, true, false, true);
        if (compactMaximum.Complete && compactMaximum.TowerReport is { } maximum
            && maximum.Changes == default_report.Changes
            && maximum.ChangesWithTowerPurge == default_report.ChangesWithTowerPurge
            && maximum.PurgeMm3 >= default_report.PurgeMm3 - 0.001
            && maximum.RemainingPurgeMm3 <= default_report.RemainingPurgeMm3 + 0.001
            && maximum.StructureMm3 + maximum.PurgeMm3 <=
                default_report.StructureMm3 + default_report.PurgeMm3 + 0.001
            && maximum.LayerSizes[0] < default_report.LayerSizes[0] - 0.001) plan = compactMaximum;

        // The compact sparse variant is compared with whichever plan won so far: its base must not
        // be wider and its total material must be strictly lower.
        var sparseCompact = Plan(job, placement, profile, matrix, ct, true, true, true);
        if (sparseCompact.Complete && sparseCompact.TowerReport is { } sparse_report
            && plan.TowerReport is { } best
            && sparse_report.Changes == best.Changes
            && sparse_report.ChangesWithTowerPurge == best.ChangesWithTowerPurge
            && sparse_report.PurgeMm3 >= best.PurgeMm3 - 0.001
            && sparse_report.RemainingPurgeMm3 <= best.RemainingPurgeMm3 + 0.001
            && sparse_report.LayerSizes[0] <= best.LayerSizes[0] + 0.001
            && sparse_report.StructureMm3 + sparse_report.PurgeMm3 <
                best.StructureMm3 + best.PurgeMm3 - 0.001) return sparseCompact;
        return plan;
    }

    private static FdmJob Plan(FdmJob job, FdmTowerPlacement placement, PrinterProfile profile,
        FdmPurgeMatrix? matrix, CancellationToken ct, bool adaptive, bool sparse, bool compact)
    {
        // A tower setting of "Aus" or a job with no layers returns the job unchanged.
        if (job.Settings.Tower == "Aus" || job.Layers.Length == 0) return job;
        // Supports is forced to "Aus" so that only the feed and the slots decide; a single-slot
        // print only gains a note, and its layers and Complete stay as they were.
        var singleColorPrint = SingleAceSlot(
            job.Settings with { Supports = "Aus" },
            job.Layers.SelectMany(layer => layer.Paths).Select(path => path.Slot));
        if (singleColorPrint is not null)
            return job with { Warnings = job.Warnings.Append(SingleAceTowerNote).ToArray() };
        var ace = job.Settings.Feed == "ACE";
        // Rib spacing in nozzle widths: 6 when the machine writer supports the profile and the
        // nozzle is at most 0.4, else 3.
        var sparseSpacing = FdmMachineWriter.Supports(profile) && job.Settings.Nozzle <= 0.4 ? 6 : 3;
        // The failure text is added twice, once plainly and once with the print-block prefix, and
        // the layers are left untouched.
        static FdmJob Fail(FdmJob source, string text) => source with
        {
            Complete = false,
            Warnings = source.Warnings.Append("Reinigungsturm: " + text).Append("DRUCKSPERRE: Reinigungsturm: " + text).ToArray()
        };
        if (ace && matrix is null) return Fail(job, "Spülmatrix fehlt; keine Turmbahnen erzeugt.");
        var w = job.Settings.Nozzle; var x = placement.X; var y = placement.Y; var s = placement.Size;
        // At least six widths are needed because the shells sit at insets of 0.5w and 1.5w and the
        // raster starts at 2.5w from each side; NaN and infinite values also fail here.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(s) || s < 6 * w ||
            x < 0 || y < 0 || x + s > profile.Width || y + s > profile.Depth)
            return Fail(job, "Reservierung liegt außerhalb des gültigen Bauraums oder ist zu klein.");
        foreach (var layer in job.Layers)
        foreach (var path in layer.Paths)
        {
            ct.ThrowIfCancellationRequested();
            // Any path within one nozzle width of the square fails the whole plan.
            if (Touches(path, placement, w))
                return Fail(job, "Reservierung kollidiert mit Modell-/Stützbahnen. Bitte Turm verschieben und neu slicen.");
        }

        // source carries the last known slot across layer boundaries, touched ends as the highest
        // layer with a change, and rejected counts paths on unknown slots.
        var count = job.Layers.Length; int source = -1, touched = -1, rejected = 0;
        var changes = new List<Change>[count]; var pathSlot = new int[count]; var layerSlot = new int[count];
        var volume = new double[count]; var requested = 0.0;
        for (var z = 0; z < count; z++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = job.Layers[z]; var list = changes[z] = new(); pathSlot[z] = source;
            for (var p = 0; p < layer.Paths.Length; p++)
            {
                var path = layer.Paths[p];
                // Zero-length paths are skipped so they cannot break the slot chain; without ACE
                // feed no changes are ever recorded.
                if (Length(path) <= 1e-8 || !ace) continue;
                var slot = path.Slot;
                // An unknown slot resets source, so the next known path is not treated as a change
                // from the slot before the gap.
                if (!Known(slot)) { rejected++; source = -1; continue; }
                if (!Known(pathSlot[z])) pathSlot[z] = slot;
                if (Known(source) && source != slot)
                {
                    // Example: the matrix gives 60 mm³ and the writer supports the profile, so
                    // Volume is 41 and Requested is 60; otherwise both are 60.
                    var requestedVolume = matrix!.Get(source, slot); requested += requestedVolume;
                    var cappedVolume = FdmMachineWriter.Supports(profile) ? Math.Min(KobraPrimeVolumeMm3, requestedVolume) : requestedVolume;
                    list.Add(new(p, slot, cappedVolume, requestedVolume)); volume[z] += cappedVolume; touched = z;
                }
                source = slot;
            }
            // pathSlot holds the layer's first known slot (or the one carried in), and layerSlot
            // holds its last.
            layerSlot[z] = source;
        }
        // Without ACE feed touched stays -1, so an automatic tower is always omitted here for
        // other feeds.
        if (job.Settings.Tower == "Automatisch" && touched < 0)
            return job with { Warnings = job.Warnings.Append("Reinigungsturm: keine erfassten Filamentwechsel; automatisch nicht benötigt.").ToArray() };

        // "Ein" builds to the top layer; otherwise the tower stops at the last layer with a
        // change.
        var topZ = job.Settings.Tower == "Ein" ? count - 1 : touched;
        var full = MakeSection(s, x, y, w);
        var fullCapacity = full.Capacity;
        var requiredCapacity = new double[topZ + 1];
        var needed = 0.0;
        // Walking down keeps a running maximum, so no layer holds less raster than any layer above
        // it and the tower never widens upward. Example: cross 0.08 mm² and 41 mm³ need 512.5 mm
        // of raster, capped at full capacity.
        for (var z = topZ; z >= 0; z--)
        {
            var cross = CrossSection(job.Layers[z].Height, job.Settings);
            if (cross <= 0 || !double.IsFinite(cross)) return Fail(job, "Ungültige Schichthöhe oder Extrusionsmenge.");
            needed = Math.Max(needed, Math.Min(fullCapacity, volume[z] / cross));
            requiredCapacity[z] = needed;
            // Without compact, the two bottom layers always get the full raster.
            if (z < 2 && !compact) requiredCapacity[z] = fullCapacity;
        }

        var sections = Enumerable.Repeat(full, topZ + 1).ToArray();
        var taperSaving = 0.0;
        var shrunk = false;
        // Tapering needs ACE feed and adaptive mode, plus either compact or at least three layers.
        if (ace && adaptive && (compact || topZ >= 2))
        {
            // Ein Design pro Raster: konstant große obere Schichten generiert daher
            // keinen einzigen weiteren Tape-Parse oder Polygon-Allocationslauf.
            var maxStep = (int)Math.Ceiling(s / w);
            var shapes = new Dictionary<int, Section>();
            // Sections are cached by step count, and every count of maxStep or more reuses the
            // full section.
            Section Shape(int stepCount) => stepCount >= maxStep
                ? full
                : shapes.GetValueOrDefault(stepCount) ?? (shapes[stepCount] = MakeSection(Math.Min(s, stepCount * w), x, y, w));
            for (var z = 0; z <= topZ; z++)
            {
                ct.ThrowIfCancellationRequested();
                if (compact || z >= 2)
                {
                    // heightToTop is the height from this layer's base to the top layer. In
                    // compact mode the side must be at least max(8, height/8) mm, expressed in
                    // widths and kept between 6 and maxStep; for example, 120 mm at 0.4 gives 15
                    // mm, or 38 steps.
                    var heightToTop = job.Layers[topZ].Z - (z == 0 ? 0 : job.Layers[z - 1].Z);
                    var minSteps = compact
                        ? Math.Min(maxStep, Math.Max(6, (int)Math.Ceiling(Math.Max(8.0, heightToTop / 8.0) / w)))
                        : 6;
                    var stepLow = minSteps; var stepHigh = maxStep;
                    // Binary search for the smallest step count whose capacity meets the
                    // requirement, relying on capacity growing with the side; if none does, it
                    // ends at maxStep and gives the full section.
                    while (stepLow < stepHigh)
                    {
                        var mid = stepLow + ((stepHigh - stepLow) >> 1);
                        if (Shape(mid).Capacity >= requiredCapacity[z]) stepHigh = mid;
                        else stepLow = mid + 1;
                    }
                    sections[z] = Shape(stepLow);
                    // A layer is never wider than the one below it.
                    if (z > 0 && sections[z].Side > sections[z - 1].Side) sections[z] = sections[z - 1];
                }
                var cross = CrossSection(job.Layers[z].Height, job.Settings);
                var section = sections[z];
                // Adds the volume a full solid layer would use beyond this section's; a positive
                // total means tapering saves material.
                taperSaving += (full.ShellLength + requiredCapacity[z] - section.ShellLength - section.Capacity) * cross;
                shrunk |= section.Side < s - 1e-7;
            }
            // Without compact, the taper is kept only if it saves more than 1e-5 mm³; otherwise
            // every layer goes back to full size.
            shrunk &= compact || taperSaving > 1e-5;
            if (!shrunk) { Array.Fill(sections, full); taperSaving = 0; }
        }

        // Layers above topZ stay as they were.
        var adapted = (FdmLayer[])job.Layers.Clone();
        // structure is tower shell and fill volume, direct is purge laid on the tower, and residue
        // is requested purge not laid there. solid and returned are comparison volumes for solid
        // fill and for the untapered tower.
        var structure = 0.0; var direct = 0.0; var residue = 0.0; var solid = 0.0; var returned = 0.0; var solidSaved = 0.0;
        var changeCount = 0; var primed = 0; var supported = 0;
        var sparseRequested = ace && adaptive && sparse; var sparseLayers = 0;
        var bridgeNext = false;
        for (var z = 0; z <= topZ; z++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = adapted[z]; var cross = CrossSection(layer.Height, job.Settings);
            var section = sections[z];
            var tape = new Tape(section.Raster);
            var patterned = new List<FdmPath>(layer.Paths.Length + changes[z].Count + 2);
            var towerPaths = new List<FdmPath>();
            var pendingPurge = -1;
            // For ACE feed the shells take the layer's last slot; otherwise they get -1.
            var layerTower = ace ? layerSlot[z] : -1;
            var layerTowerPath = ace ? pathSlot[z] : -1;
            foreach (var shell in section.Shells)
            {
                var continuation = new FdmPath(shell, FdmPathKind.Tower, ace ? layerTower : layerTowerPath);
                towerPaths.Add(continuation);
                structure += Length(continuation) * cross;
            }
            // Scales all changes in the layer so their purges fit the required raster. Example:
            // 300 mm × 0.08 mm² = 24 mm³ against 48 mm³ gives a share of 0.5.
            var purgeShare = volume[z] > 0 ? Math.Min(1, requiredCapacity[z] * cross / volume[z]) : 0;
            var changeCursor = 0;
            for (var p = 0; p < layer.Paths.Length; p++)
            {
                ct.ThrowIfCancellationRequested();
                // Changes were recorded in path order, so one cursor matches them to the paths in
                // sequence.
                if (changeCursor < changes[z].Count && changes[z][changeCursor].BeforePath == p)
                {
                    var change = changes[z][changeCursor++]; changeCount++;
                    // Volume divided by cross gives mm of path, capped by what the raster has
                    // left; under half a width no purge is laid and the full request becomes
                    // residue.
                    var want = Math.Min(tape.Remaining, change.Volume * purgeShare / cross);
                    var laidPurge = 0.0;
                    if (want >= w * 0.5)
                    {
                        var points = tape.Take(want);
                        if (points.Length >= 2)
                        {
                            var purge = new FdmPath(points, FdmPathKind.TowerPurge, change.Slot);
                            // Keeps the index of the layer's last purge so the tower paths can be
                            // inserted right after it.
                            patterned.Add(purge); pendingPurge = patterned.Count - 1;
                            laidPurge = Length(purge) * cross; direct += laidPurge;
                            if (Length(purge) >= MinimumPrimeLength(job.Settings) - 0.001) primed++;
                        }
                    }
                    // Residue uses the uncapped matrix amount, so the firmware cap also shows up
                    // here.
                    residue += Math.Max(0, change.Requested - laidPurge);
                }
                patterned.Add(layer.Paths[p]);
            }

            // used is the raster length taken by this layer's purges.
            var used = section.Capacity - tape.Remaining;
            var targetCapacity = shrunk ? section.Capacity : requiredCapacity[z];
            var sectionSize = section.ShellLength + Math.Max(0, targetCapacity - used);
            solid += sectionSize * cross;
            returned += (full.ShellLength + Math.Max(0, requiredCapacity[z] - used)) * cross;
            var thisLayerTower = new List<FdmPath>();
            var sparseLayer = false;
            // Ribs start at layer 2 and only where the layer above has the same side; a layer
            // under a narrower one keeps dense fill.
            if (sparseRequested && z >= 2 && (z >= topZ || sections[z + 1].Side >= section.Side - 1e-7))
            {
                // bed is the raster length the next layer will purge onto; the dense part must
                // reach at least this far so those purges rest on it.
                var bed = z < topZ
                    ? Math.Min(sections[z + 1].Capacity, Math.Min(requiredCapacity[z + 1], volume[z + 1] / CrossSection(job.Layers[z + 1].Height, job.Settings)))
                    : 0.0;
                var tail = SparseTail(section, used, Math.Max(used, bed), w, sparseSpacing);
                // Ribs are used only if there are at least two rib points and dense plus rib
                // length is shorter than filling the rest solidly.
                if (tail.Ribs.Length >= 2 &&
                    tail.DenseEnd - used + PolylineLength(tail.Ribs) < section.Capacity - used - 0.00001)
                {
                    var denseLength = Math.Clamp(tail.DenseEnd - used, 0, tape.Remaining);
                    if (denseLength > 1e-6)
                    {
                        var dense = tape.Take(denseLength);
                        // Segments are flagged as bridges when the layer below was ribbed, because
                        // they span gaps between ribs.
                        if (dense.Length >= 2) thisLayerTower.Add(Structural(dense, layerTower, bridgeNext));
                    }
                    thisLayerTower.Add(Structural(tail.Ribs, layerTower, bridgeNext));
                    sparseLayer = true; sparseLayers++;
                }
            }
            if (!sparseLayer)
            {
                // With sparse or compact the whole section is filled; otherwise filling stops at
                // the target capacity.
                var fill = sparseRequested || compact ? section.Capacity : targetCapacity;
                var fillLength = Math.Min(tape.Remaining, Math.Max(0, fill - used));
                if (fillLength > 1e-6)
                {
                    var points = tape.Take(fillLength);
                    if (points.Length >= 2) thisLayerTower.Add(Structural(points, layerTower, bridgeNext));
                }
            }
            foreach (var tower in thisLayerTower)
            {
                towerPaths.Add(tower);
                structure += Length(tower) * cross;
            }
            // Structure follows the layer's last purge, so the tower is visited once per layer.
            // Without a purge it goes first if the layer below ended on the tower, else last.
            if (pendingPurge >= 0) patterned.InsertRange(pendingPurge + 1, towerPaths);
            else
            {
                if (z > 0 && adapted[z - 1].Paths.LastOrDefault()?.Kind == FdmPathKind.Tower)
                    patterned.InsertRange(0, towerPaths); else patterned.AddRange(towerPaths);
            }
            bridgeNext = sparseLayer;
            adapted[z] = layer with { Paths = patterned.ToArray() };
        }
        // If ribs saved nothing over solid fill, the layer is replanned without sparse; this
        // recursion runs at most once.
        if (sparseRequested && structure >= solid - 0.00001)
            return Plan(job, placement, profile, matrix, ct, adaptive, false, compact);
        solidSaved = Math.Max(0, returned - structure);
        var sparseSaved = Math.Max(0, solid - structure);
        var report = new FdmTowerReport(topZ + 1, changeCount, primed, direct, residue, structure)
        {
            FlushVolumes = matrix?.VolumeMm3.ToArray(),
            LayerSizes = sections.Select(section => section.Side).ToArray(),
            StructureSavedMm3 = solidSaved,
            SparseSavedMm3 = sparseSaved,
            SparseLayers = sparseLayers,
            CompactSolid = compact && sparseLayers == 0,
            FirmwareRequestedMm3 = requested
        };
        // The summary line reports tower size, layer count, purged changes, structure, purge and
        // requested volumes.
        var warnings = job.Warnings.Append($"Reinigungsturm {placement.SizeMode ?? job.Settings.TowerSizeMode}: {sections[0].Side:F1} × {sections[0].Side:F1} mm, {report.Layers} Schichten, {report.ChangesWithTowerPurge}/{report.Changes} Wechsel mit Turmspülung. Turmstruktur {structure:F1} mm³; Spülung auf Turm {direct:F1} mm³; Firmware-Spülmatrix angefordert {requested:F1} mm³ (separat; tatsächliche Menge am Drucker prüfen).");
        if (compact) warnings = warnings.Append($"Reinigungsturm: kompakter {(sparseLayers > 0 ? "Rippenturm" : "Vollturm")}, Basis {sections[0].Side:F1} × {sections[0].Side:F1} mm; Spülmatrix unverändert.");
        warnings = warnings.Append("Reinigungsturm: Struktur und Spülung bei letztem Farbwechsel der Schicht gebündelt; ohne Wechsel nur ein Turmbesuch.");
        if (shrunk) warnings = warnings.Append($"Reinigungsturm: nach oben verjüngt auf {sections[topZ].Side:F1} × {sections[topZ].Side:F1} mm.");
        if (sparseLayers > 0)
            warnings = warnings.Append($"Reinigungsturm: {sparseLayers:N0} Schichten mit sparsamen Querrippen (Abstand höchstens {sparseSpacing} Düsenbreiten). Spülbahnen unverändert; ca. {sparseSaved:F1} mm³ weniger Strukturmaterial gegenüber der bisherigen Füllung.");
        // A job without ACE feed or without any change always gets the print block here.
        var complete = ace && rejected == 0 && changeCount > 0 && changeCount == primed;
        if (!complete) warnings = warnings.Append("DRUCKSPERRE: Reinigungsturm: nicht alle Wechsel mit Spülbahn abgesichert.");
        if (rejected > 0) warnings = warnings.Append($"Reinigungsturm: {rejected} nicht zugeordnete Modellbahnen; vollständige Spülplanung nicht möglich.");
        // Complete can only stay true or turn false; it never turns a job that was already
        // incomplete into a complete one.
        return job with { Layers = adapted, TowerReport = report, Warnings = warnings.ToArray(), Complete = job.Complete && complete };
    }

    /// <summary>
    /// Area in mm² per mm of path. Example: 0.2 height, 0.4 nozzle and 100 % flow give 0.08.
    /// </summary>
    private static double CrossSection(double h, PrintSettings settings) => h * settings.Nozzle * settings.FlowPercent / 100;
    private static double PolylineLength(Vector2[] points)
    {
        var length = 0.0;
        for (var i = 1; i < points.Length; i++) length += Vector2.Distance(points[i - 1], points[i]);
        return length;
    }

    /// <summary>
    /// Walks the raster until the length reaches required, then moves on to the end of that pass;
    /// the rest is replaced by one zigzag of vertical ribs. DenseEnd is the raster length kept
    /// dense, never less than used.
    /// </summary>
    private static SparseTailPlan SparseTail(Section section, double used, double required, double w, int ribWidths)
    {
        var raster = section.Raster;
        var rasterLength = 0.0; var edge = 0;
        if (required > 0.0000001)
            for (var i = 1; i < raster.Length; i++)
            {
                rasterLength += Vector2.Distance(raster[i - 1], raster[i]);
                // Stopping only at odd indices ends the dense part at the end of a full pass; edge
                // is the first point after it.
                if ((i & 1) == 1 && rasterLength >= required - 0.0000001) { edge = i + 1; break; }
                if (i == raster.Length - 1) edge = raster.Length;
            }
        // No ribs are made if required is never reached or fewer than two further rows remain.
        if (edge >= raster.Length || edge + 3 >= raster.Length)
            return new SparseTailPlan(section.Capacity, Array.Empty<Vector2>());
        // The first row runs from the left end to the right end, so raster[0] and raster[1] give
        // the fill's x range.
        var left = raster[0].X; var right = raster[1].X;
        var low = raster[edge].Y; var high = raster[^1].Y;
        if (right - left < 2 * w || high - low < w * 0.99)
            return new SparseTailPlan(section.Capacity, Array.Empty<Vector2>());
        // Example: a 15 mm span with 6 widths of 0.4 mm gives ceil(6.25) = 7 segments, so 8 ribs.
        var segments = Math.Max(1, (int)Math.Ceiling((right - left) / (ribWidths * w)));
        var ribs = new List<Vector2>();
        for (var j = 0; j <= segments; j++)
        {
            var x = j == segments ? right : (float)(left + (double)(right - left) * j / segments);
            // Odd ribs run from high to low, so the ribs join into one continuous polyline.
            var bottom = (j & 1) == 1;
            ribs.Add(new Vector2(x, bottom ? high : low));
            ribs.Add(new Vector2(x, bottom ? low : high));
        }
        return new SparseTailPlan(Math.Max(used, rasterLength), ribs.ToArray());
    }
    private static FdmPath Structural(Vector2[] points, int slot, bool bridge) => new(points, FdmPathKind.Tower, slot)
    {
        BridgeSegments = bridge ? Enumerable.Repeat(true, points.Length - 1).ToArray() : null
    };

    /// <summary>
    /// The shells are the centerlines of two perimeter lines. Raster rows run w apart from 2.5w to
    /// side − 2.5w, alternating direction, so Capacity counts each row plus the w-long hop between
    /// rows.
    /// </summary>
    private static Section MakeSection(double side, double x, double y, double w)
    {
        Vector2[] Shell(double inset)
        {
            var e = inset;
            return [P(e, e), P(side - e, e), P(side - e, side - e), P(e, side - e), P(e, e)];
        }
        Vector2 P(double a, double b) => new((float)(x + a), (float)(y + b));
        var io = w * 0.5; var mi = w * 1.5;
        var shells = new[] { Shell(io), Shell(mi) };
        var raster = new List<Vector2>(); var first = w * 2.5; var last = side - w * 2.5; var edge = false;
        // The tiny tolerance keeps the last row when repeated float addition lands just past it.
        for (var ax = first; ax <= last + 0.00000001; ax += w)
        {
            raster.Add(P(edge ? last : first, ax));
            raster.Add(P(edge ? first : last, ax));
            edge = !edge;
        }
        var allRaster = raster.ToArray();
        return new(side, shells, allRaster, new Tape(allRaster).Remaining, shells.Sum(shell => Length(new(shell, FdmPathKind.Tower, -1))));
    }

    /// <summary>
    /// DenseEnd is raster length in mm from the start of the raster; an empty Ribs array means no
    /// sparse tail.
    /// </summary>
    private sealed record SparseTailPlan(double DenseEnd, Vector2[] Ribs);
}
