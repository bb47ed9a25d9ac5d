/*
 * Turns meshes into a layered FDM path plan. Each layer is cut at its mid-height, using a
 * per-layer contour cache, and retried at shifted heights when the cut will not close. Walls,
 * skin, infill and optional interior bridges are built from that cut, and support is then added
 * and audited across all layers. Blocking conditions become "DRUCKSPERRE:" warnings that clear the
 * completeness flag instead of throwing, while extrusion and time totals are summed per segment.
 * Build runs the pipeline with the optional injected slicer and distance field, and repeats it
 * without them when contour blocks appear. WritePreviewGcode accepts only complete jobs.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Baut aus Meshes die geplante FDM-Geometrie: Wände, Deck-/Bodenflächen, Infill und
/// Stützen. Fehlt eine Voraussetzung, wird der Auftrag mit einer Drucksperre markiert.
/// </summary>
public static class FdmSliceJob
{
    // Querschnitt von 1,75-mm-Filament in mm² (π · 0,875²).
    private const double FilamentArea = 2.405281875404685;

    public static FdmJob Build(Mesh[] meshes, PrinterProfile profile, PrintSettings settings,
        IProgress<int>? progress = null, CancellationToken ct = default,
        Func<double, CancellationToken, LayerSegment[]>? intersect = null,
        LayerDistanceWalls.FieldProvider? field = null)
    {
        // If the fast-path job needs review, repeat the entire job on the CPU path.
        FdmJob? job = BuildCore(meshes, profile, settings, progress, ct, intersect, field);
        // A null result means cancellation or a null from some stage. It is passed on as null,
        // with no warnings.
        if (job == null || ct.IsCancellationRequested) return null;
        // The rerun happens only when a fast provider was actually supplied and the job failed
        // with one of the contour-related block messages. Other blocks, such as support failures,
        // are returned as they are.
        if ((intersect != null || field != null) && RequiresCpuReview(job))
        {
            // Both providers are passed as null, so every layer is recomputed with
            // LayerContours.Intersect and the default wall field. This rerun result is returned
            // even if it is itself incomplete.
            FdmJob? control = BuildCore(meshes, profile, settings, progress, ct, null, null);
            return control == null || ct.IsCancellationRequested
                ? null
                : control with { Warnings = control.Warnings.Prepend("Konturprüfung 0.23y: vollständiger CPU-Kontrolllauf nach fehlerhaftem GPU-Bahnplan.").ToArray() };
        }

        // The marker is prepended so it is always the first warning of a job that did not need the
        // rerun.
        return job with { Warnings = job.Warnings.Prepend("Konturprüfung 0.23y: konsistente Schichtkonturen.").ToArray() };
    }

    /// <summary>
    /// Conservative pre-print discriminator: only actual slice problems,
    /// never support-material acceptance heuristics.
    /// </summary>
    public static bool RequiresCpuReview(FdmJob job) =>
        !job.Complete &&
        job.Warnings.Any(w => w.StartsWith("DRUCKSPERRE:", StringComparison.Ordinal) &&
            (w.Contains("Nachbarschicht", StringComparison.OrdinalIgnoreCase) ||
             w.Contains("benachbarte Schicht", StringComparison.OrdinalIgnoreCase) ||
             w.Contains("Scanlinien nicht eindeutig", StringComparison.OrdinalIgnoreCase) ||
             w.Contains("Offene Schichtkontur", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Returns null only when cancelled or when a stage returns null. Every validation problem
    /// instead produces an FdmJob carrying warnings.
    /// </summary>
    private static FdmJob? BuildCore(Mesh[] meshes, PrinterProfile profile, PrintSettings settings,
        IProgress<int>? progress, CancellationToken ct,
        Func<double, CancellationToken, LayerSegment[]>? intersect,
        LayerDistanceWalls.FieldProvider? field)
    {
        // A wall result counts as printable when it has no warning, contains an outer loop (Index
        // 0), and has no positive-width path narrower than the layer thickness. Paths with
        // Width 0 are exempt from the width test.
        bool Printable(LayerWallResult walls, double thickness) =>
            walls.Warning == null && walls.Paths.Any(p => p.Index == 0) &&
            !walls.Paths.Any(p => p.Width > 0 && p.Width < thickness);

        // Converts Stopwatch ticks to seconds. For example, with a frequency of 10,000,000, a
        // value of 25,000,000 ticks gives 2.5 s.
        double Sec(long ticks) => (double)ticks / Stopwatch.Frequency;

        // Rejects NaN or infinite coordinates and anything outside the rectangle from 0 to
        // profile.Width and 0 to profile.Depth.
        bool OutsideBuild(Vector2 v) =>
            !float.IsFinite(v.X) || !float.IsFinite(v.Y) ||
            v.X < 0 || v.Y < 0 || v.X > profile.Width || v.Y > profile.Depth;

        // From here on the normalized settings are used, and they are also what every returned job
        // carries.
        settings = settings.Effective();
        // A set, so identical messages raised on many layers collapse into one entry.
        var warnings = new HashSet<string>();
        bool complete = true;
        // Adds the block prefix and marks the job incomplete. Processing continues, so several
        // blocks can accumulate.
        void Block(string s) { warnings.Add("DRUCKSPERRE: " + s); complete = false; }

        string? problem = settings.Validate();
        // An invalid setting stops before any geometry work; the returned job holds only this
        // block message.
        if (problem != null) { Block(problem); return new FdmJob(Array.Empty<FdmLayer>(), settings, warnings.ToArray()); }
        // A non-FDM printer or an empty mesh list gives a plain notice, not a block warning.
        if (profile.Technology != PrintTechnology.Fdm || meshes.Length == 0)
            return new FdmJob(Array.Empty<FdmLayer>(), settings, new[] { "Keine FDM-Geometrie." });

        double top = 0;
        foreach (var mesh in meshes)
        {
            // Every mesh must have vertices and faces and lie fully inside the build volume. Z may
            // dip 0.001 mm below the bed to tolerate rounding.
            if (mesh.Vertices.Length == 0 || mesh.Faces.Length == 0)
                return new FdmJob(Array.Empty<FdmLayer>(), settings, new[] { "Leeres Modell." });
            var (min, max) = mesh.Bounds();
            if (!float.IsFinite(min.X) || !float.IsFinite(min.Y) || !float.IsFinite(min.Z) ||
                !float.IsFinite(max.X) || !float.IsFinite(max.Y) || !float.IsFinite(max.Z) ||
                min.X < 0 || min.Y < 0 || min.Z < -0.001 ||
                max.X > profile.Width || max.Y > profile.Depth || max.Z > profile.Height)
                return new FdmJob(Array.Empty<FdmLayer>(), settings, new[] { "Modell außerhalb des Bauraums." });
            // top is the highest point of all meshes, and it drives the layer count and the
            // thickness of the last layer.
            top = Math.Max(top, max.Z);
        }

        // Kleine Extrusionstoleranzen dürfen keine zusätzliche Schicht erzeugen
        // (12.000000001 mm / 0.2 mm ergibt sonst eine geometrisch leere 13. Schicht).
        int count = (int)Math.Ceiling(top / settings.Layer - 1e-6);
        if (count <= 0) return new FdmJob(Array.Empty<FdmLayer>(), settings, new[] { "Keine Schichten." });
        // This blocks the job but slicing still continues, so the remaining diagnostics are still
        // collected.
        if (settings.WallLoops < 1) Block("Mindestens eine Wandlinie erforderlich.");
        if (!settings.FillGaps && (settings.BottomSolidLayers == 0 || settings.TopSolidLayers == 0))
            warnings.Add("Lücken auffüllen aus: bei 0 Boden-/Deckschichten können Modellflächen offen bleiben.");
        // The notices from here down are informational only and never clear the completeness flag.
        warnings.Add("Deck/Boden und Infill: Füllmaske überlappt die letzte Wand um 25 % der Düsenbreite; Außenwand bleibt unverändert.");
        if (LayerSkin.WallJoinEnabled(settings))
            warnings.Add("Deckflächen: Wandanschluss der Bahnenden lokal um bis zu 15 % der Düsenbreite verstärkt, nur an gesicherten Innenwänden; Außenkonturen unverändert.");
        if (LayerSkin.WallJoinEnabled(settings))
            warnings.Add("Deckflächen: Rasterabstand maximal 85 % der Düsenbreite (vorher 92 %), auf Dachlagen; Deckbahnen max. 35/45/50 mm/s je nach Druckmodus. Reine Bodenschichten, Außenwände und Infill unverändert.");
        if (LayerSkin.WallJoinEnabled(settings))
            warnings.Add("Deckflächen: lokale Randlücken zwischen letzter Innenwand und Raster werden entlang der geprüften Füllmaske ergänzt (keine zusätzliche Vollkontur).");
        warnings.Add(string.Create(CultureInfo.InvariantCulture,
            $"Außenhaut: Lücken auffüllen={(settings.FillGaps ? "Ein" : "Aus")}; Boden {settings.BottomSolidLayers} eingestellt / {settings.EffectiveBottomSkinLayers} lokal wirksam, Deckel {settings.TopSolidLayers} eingestellt / {settings.EffectiveTopSkinLayers} lokal wirksam."));
        if (settings.RoofFoundationLayers > 0)
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"Deckflächen: {settings.EffectiveTopSkinLayers} eingestellte Deckschichten + {settings.RoofFoundationLayers} lokale innere Vollmaterial-Auflage unter dünnen Dächern über Infill. Füllung an dieser Stelle entsprechend ausgespart."));
        if (settings.HollowMode && settings.WallLoops < 4)
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"Hohlraum: {settings.WallLoops} Wandlinie(n) wie eingestellt; 4 empfohlen. Stabilität individuell prüfen."));
        if (settings.EmptyInteriorBridges && settings.TopSolidLayers < 4)
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"Brückendruck ohne Infill: {settings.TopSolidLayers} Deckschicht(en) wie eingestellt; mindestens 4 empfohlen (keine Pflicht)."));
        if (settings.HollowMode)
            warnings.Add("Hohlraum: Infill aus; Baumstützen automatisch innen und außen. Modellauflager zulässig.");
        if (settings.Feed == "ACE")
            warnings.Add("ACE: Maschinenaufträge mit geprüftem Bahnplan und Reinigungsturm bei Farbwechseln möglich.");

        // Layer contours cached by layer index. The cache is bounded to 32 entries below.
        var cache = new Dictionary<int, LayerSegment[]>();
        // Contours accepted after a shifted or CPU control cut. They take precedence over the
        // cache and are never evicted, so later lookups for that layer see the same geometry.
        var recovered = new Dictionary<int, LayerSegment[]>();
        // The height actually cut for each recovered layer, later stored as the layer's SampleZ.
        var recoveredZ = new Dictionary<int, double>();
        // Layer index for a height. For example, with 0.2 mm layers, z = 0.5 gives index 2.
        // Callers pass mid-layer heights, which keeps the floor stable against rounding.
        int Key(double z) => (int)Math.Floor(z / settings.Layer);
        void Recover(double nominal, double actual, LayerSegment[] lines)
        {
            int k = Key(nominal);
            // Canonicalized contour, falling back to the raw lines when canonicalization returns
            // null. The stale cache entry is dropped so the recovered one wins.
            recovered[k] = LayerContourRepair.Canonicalize(lines, ct) ?? lines;
            recoveredZ[k] = actual; cache.Remove(k);
        }
        // Lookup order is recovered, then cache, then a fresh cut. It returns null on cancellation
        // or when any cut or repair returns null, which makes the caller abandon the whole build.
        LayerSegment[]? Lines(double z, CancellationToken token)
        {
            if (token.IsCancellationRequested) return null;
            int key = Key(z);
            if (recovered.TryGetValue(key, out var exact)) return exact;
            if (cache.TryGetValue(key, out var hit)) return hit;
            var lines = intersect == null
                ? LayerContours.Intersect(meshes, z, token)
                : intersect(z, token);
            if (lines == null) return null;
            // An empty result from the injected slicer is checked against the CPU cut. This keeps
            // a layer from silently vanishing.
            if (lines.Length == 0 && intersect != null)
            {
                var exactLines = LayerContours.Intersect(meshes, z, token);
                if (exactLines == null) return null;
                if (exactLines.Length > 0)
                {
                    lines = exactLines;
                    warnings.Add($"Kontur-Kontrollschnitt Z={z:F6}: GPU-Schnitt leer, CPU lieferte {exactLines.Length} Segmente.");
                }
            }
            // Zero wall loops are requested, so this build serves only as a closure probe on the
            // raw contour. A warning here starts the offset search.
            var direct = LayerWalls.Build(lines, settings.Nozzle, 0, token);
            if (direct == null) return null;
            if (direct.Warning != null)
            {
                // For example, with a 0.2 mm layer, scale is 0.002 and the tried offsets are 0,
                // ±0.002, ±0.004, ±0.005 and ±0.01 mm.
                double scale = Math.Min(0.002, settings.Layer * 0.01);
                foreach (var delta in new[] { 0, scale, -scale, scale * 2, -scale * 2,
                    settings.Layer * 0.025, -settings.Layer * 0.025, settings.Layer * 0.05, -settings.Layer * 0.05 })
                {
                    if (token.IsCancellationRequested) return null;
                    double layerStart = Math.Floor(z / settings.Layer) * settings.Layer;
                    // An offset cut must stay strictly inside this layer's slab and below the
                    // model top, so it can never borrow a neighbouring layer's contour. Offset 0
                    // always passes for a mid-layer z.
                    if (z + delta <= layerStart || z + delta >= Math.Min(top, layerStart + settings.Layer))
                        continue;
                    var moved = LayerContours.Intersect(meshes, z + delta, token);
                    if (moved == null) return null;
                    if (moved.Length == 0) continue;
                    var movedWalls = LayerWalls.Build(moved, settings.Nozzle, 0, token);
                    if (movedWalls == null) return null;
                    bool repairedOverlaps = false;
                    if (movedWalls.Warning != null)
                    {
                        var normalized = LayerContourRepair.NormalizeOverlaps(moved, settings.Nozzle, token);
                        // If overlaps cannot be normalized at this height, the next offset is
                        // tried.
                        if (normalized == null) continue;
                        moved = normalized;
                        repairedOverlaps = true;
                    }
                    // A null from canonicalization ends the build rather than falling back to the
                    // unrepaired cut.
                    moved = LayerContourRepair.Canonicalize(moved, token);
                    if (moved == null) return null;
                    // The first usable offset is stored under the nominal height's key, and the
                    // loop stops.
                    Recover(z, z + delta, moved);
                    warnings.Add($"Kontur-Kontrollschnitt Z={z:F6}: geschlossene Kontur nach CPU-Kontrolle, Versatz {delta:F6} mm, {lines.Length} -> {moved.Length} Segmente{(repairedOverlaps ? "; überlappende Schnittkanten normalisiert" : "")}; Wandbahnen werden separat geprüft.");
                    return moved;
                }
            }
            // When no offset worked, the raw lines are cached uncanonicalized; the wall warning
            // then surfaces later as a layer block.
            if (direct.Warning == null)
            {
                lines = LayerContourRepair.Canonicalize(lines, token);
                if (lines == null) return null;
            }
            // Once 32 entries exist, the first enumerated key is dropped before inserting.
            if (cache.Count >= 32) cache.Remove(cache.Keys.First());
            cache[key] = lines;
            return lines;
        }

        // One stopwatch for the whole build; each phase adds its elapsed ticks to its own counter.
        var phase = Stopwatch.StartNew();
        long Ticks() => phase.ElapsedTicks;
        long contourTicks = 0, wallTicks = 0, skinTicks = 0, fillTicks = 0, supportTicks = 0;
        // Only the infill stage uses the substituted pattern; the job keeps the selected pattern
        // in its settings.
        var infillSettings = settings;
        if (!settings.HollowMode && settings.InfillEnabled && settings.Infill > 0 && settings.InfillShape == "Adaptiv kubisch")
        {
            infillSettings = settings with { InfillShape = "Kubisch" };
            warnings.Add("Füllmuster: Adaptiv kubisch wird für den Maschinendruck als regulär kubisch berechnet; Projektwahl bleibt erhalten.");
        }
        if (!settings.HollowMode && settings.InfillEnabled && settings.Infill > 0 && settings.InfillShape == "Blitz")
        {
            infillSettings = settings with { InfillShape = "Geradlinig" };
            // Unlike the cubic substitution above, this one also blocks the job.
            Block("Blitz noch nicht druckvalidiert: native Vorschau verwendet vorläufig geradliniges Infill mit eingestellter Dichte. Gespeicherte Auswahl bleibt erhalten.");
        }
        warnings.Add(settings.MaxVolumetricFlow > 0
            ? $"Tempo: wirksames Limit {settings.Speed} mm/s, Volumenstromlimit {settings.MaxVolumetricFlow} mm³/s (Benutzervorgabe)."
            : $"Tempo: wirksames Limit {settings.Speed} mm/s, Volumenstrom noch unkalibriert; Originalprofil-Ersatzlimit 13 mm³/s.");
        warnings.Add($"Effektive Füllung: Hohlraum={settings.HollowMode}, Infill aktiv={settings.InfillEnabled}, Dichte={settings.Infill} %, Muster={infillSettings.InfillShape}.");

        // The top layer is resolved before the main loop, because a non-extrudable tip may remove
        // that layer and change count and top.
        LayerWallResult? topWalls = null;
        if (count > 1 && settings.WallLoops > 0)
        {
            double topLow = (count - 1) * settings.Layer;
            // For example, with 61 layers at 0.2 mm and top 12.1, topLow is 12.0, topActual is 0.1
            // and topNominal is 12.05.
            double topActual = Math.Min(settings.Layer, top - topLow);
            double topNominal = topLow + topActual * .5;
            var topLines = Lines(topNominal, ct);
            if (topLines == null) return null;
            // One loop more than the printed walls is built; only indices below WallLoops are
            // emitted later as wall paths.
            topWalls = LayerWalls.Build(topLines, settings.Nozzle, settings.WallLoops + 1, ct, field, settings.Nozzle * 0.25);
            if (topWalls == null) return null;
            if (topLines.Length > 0 && !Printable(topWalls, topActual))
            {
                bool recoveredTop = false;
                // The first attempt reuses a previously recovered height, if there is one. The
                // later ones move down toward the layer floor, for example 12.025, 12.01, 12.003
                // and 12.0005 mm in the example above. All of them use the default field.
                foreach (double fraction in new[] { .5, .25, .1, .03, .005 })
                {
                    double nominal = fraction == .5
                        ? recoveredZ.GetValueOrDefault(Key(topNominal), topNominal)
                        : topLow + topActual * fraction;
                    var moved = LayerContours.Intersect(meshes, nominal, ct);
                    if (moved == null) return null;
                    if (moved.Length == 0) continue;
                    var sameTop = LayerWalls.Build(moved, settings.Nozzle,
                        settings.WallLoops + 1, ct, null, settings.Nozzle * 0.25);
                    if (sameTop == null) return null;
                    if (Printable(sameTop, topActual))
                    {
                        // The accepted cut is stored under topNominal's key, so the main loop's
                        // Lines call for the last layer returns this same contour.
                        topWalls = sameTop; Recover(topNominal, nominal, moved); recoveredTop = true;
                        warnings.Add($"Letzte Schicht: geprüfter Schnitt bei Z={nominal:F6} mm statt {topNominal:F6} mm; Druckhöhe unverändert.");
                        break;
                    }
                }
                // Tip removal is considered only when no cut helped and the failure is a
                // too-narrow or missing regular-width outer wall.
                if (!recoveredTop &&
                    (topWalls.Warning?.Contains("unterhalb der möglichen reduzierten Extrusionsbreite", StringComparison.Ordinal) == true ||
                     topWalls.Warning == "Abstandsfeld: keine Außenwand in regulärer Breite."))
                {
                    // Compares a cut just above the top layer's floor with the mid-height contour
                    // of the layer below, to decide whether the remaining tip is small enough to
                    // drop.
                    var tipCut = LayerContours.Intersect(meshes, topLow + topActual * .005, ct);
                    if (tipCut == null) return null;
                    var previousCut = Lines(topLow - settings.Layer * .5, ct);
                    if (previousCut == null) return null;
                    if (FdmTerminalTip.CanOmit(meshes, topLow, settings.Nozzle, tipCut, previousCut,
                            ct, out double diagonal))
                    {
                        warnings.Add($"Spitzenkorrektur: kompakte, nicht extrudierbare Restspitze (XY-Diagonale {diagonal:F3} mm) um {topActual:F3} mm gekürzt; vorherige Schicht als Abschluss berechnet.");
                        // The last layer is removed and top lowered, so the loop below ends one
                        // layer earlier; the new last layer computes its own walls.
                        count--;
                        top = topLow;
                        topWalls = null;
                    }
                }
            }
            // A printable top contour is pinned as recovered, so later skin and infill lookups at
            // that height cannot get a different cut.
            if (topWalls != null && !recovered.ContainsKey(Key(topNominal))) Recover(topNominal, topNominal, topLines);
        }

        // One contour per layer, in layer order, and only when supports are enabled. Each
        // iteration adds exactly one entry, so indices match layers.
        var supportLayers = new List<LayerSegment[]>();
        var layers = new List<FdmLayer>();
        // Total point count across all paths, checked against a 10,000,000-point budget below.
        long pointCount = 0, skinTurns = 0, infillTurns = 0;
        int bridgeLayers = 0, plannedBridgeCount = 0, bridgeLayerCount = 0;
        // Boundary taken from the previous layer's walls and passed to the bridge planner on the
        // next layer.
        LayerSegment[] bridgeBoundary = Array.Empty<LayerSegment>();
        double zigzagExtraMm = 0, totalExtrusionMm = 0, feasibleTimeMin = 0;
        // End of the last accepted path. It carries across layers so travel time and endpoint
        // ordering continue from one layer to the next.
        Vector2? lastPoint = null;
        for (int layer = 1; layer <= count; layer++)
        {
            if (ct.IsCancellationRequested) return null;
            double lowerZ = (layer - 1) * settings.Layer;
            double actualThickness = Math.Min(settings.Layer, top - lowerZ);
            // Same mid-height scheme as the top layer; layer 1 starts at Z 0.
            double nominalZ = lowerZ + actualThickness * .5;
            var paths = new List<FdmPath>();
            double? sampleZ = null;
            long phaseStarted = Ticks();
            var lines = Lines(nominalZ, ct);
            contourTicks += Ticks() - phaseStarted;
            if (lines == null) return null;
            // sampleZ is set only when this layer's contour came from a shifted or control cut.
            if (recoveredZ.TryGetValue(Key(nominalZ), out var usedZ)) sampleZ = usedZ;
            phaseStarted = Ticks();
            // The last layer reuses the walls resolved before the loop, unless the tip was
            // removed.
            var wallInput = layer == count ? topWalls : null;
            var wall = wallInput ?? LayerWalls.Build(lines, settings.Nozzle, settings.WallLoops + 1, ct, field, settings.Nozzle * 0.25);
            if (wall == null) return null;
            // The first layer retries cuts higher in its slab. For example, at 0.2 mm it tries
            // 0.15, 0.18 and 0.194 mm. Cancellation here throws OperationCanceledException instead
            // of returning null.
            if (layer == 1 && lines.Length > 0 && settings.WallLoops > 0 &&
                (wall.Warning != null || !wall.Paths.Any(p => p.Index == 0) || wall.Paths.Any(p => p.Width > 0 && p.Width < actualThickness)))
            {
                foreach (double fraction in new[] { .75, .9, .97 })
                {
                    ct.ThrowIfCancellationRequested();
                    double nominal = lowerZ + actualThickness * fraction;
                    if (nominal >= top) continue;
                    var moved = LayerContours.Intersect(meshes, nominal, ct);
                    if (moved == null) return null;
                    if (moved.Length == 0) continue;
                    var adjustedWall = LayerWalls.Build(moved, settings.Nozzle,
                        settings.WallLoops + 1, ct, null, settings.Nozzle * 0.25);
                    if (adjustedWall == null) return null;
                    if (adjustedWall.Warning == null && adjustedWall.Paths.Any(p => p.Index == 0) &&
                        !adjustedWall.Paths.Any(p => p.Width > 0 && p.Width < actualThickness))
                    {
                        lines = moved; wall = adjustedWall; sampleZ = nominal; Recover(nominalZ, nominal, moved);
                        warnings.Add($"Erstschicht: geprüfter Kontakt-Schnitt bei Z={nominal:F4} mm statt {nominalZ:F4} mm innerhalb der ersten Schicht. Druckhöhe unverändert.");
                        break;
                    }
                }
            }
            // General fallback: uses the recovered contour, or a fresh CPU cut at the already
            // shifted or nominal height. It is rebuilt with the default field.
            if (!Printable(wall, actualThickness) && settings.WallLoops > 0)
            {
                int primarySegments = lines.Length; string primaryPath = wall.Warning ?? "keine Außenwand";
                double wanted = sampleZ ?? nominalZ;
                var recoveredLines = recovered.GetValueOrDefault(Key(nominalZ)) ??
                    LayerContours.Intersect(meshes, wanted, ct);
                if (recoveredLines == null) return null;
                var recoveredWall = LayerWalls.Build(recoveredLines, settings.Nozzle,
                    settings.WallLoops + 1, ct, null, settings.Nozzle * 0.25);
                if (recoveredWall == null) return null;
                if (Printable(recoveredWall, actualThickness))
                {
                    lines = recoveredLines; Recover(nominalZ, wanted, recoveredLines); wall = recoveredWall; sampleZ = wanted;
                    warnings.Add($"Schicht {layer}: CPU-Kontrollberechnung erfolgreich.");
                }
                else if (primarySegments > 0 || recoveredLines.Length > 0)
                {
                    // The CPU cut is adopted when the primary cut was empty, so later stages see
                    // real geometry even though the layer stays blocked.
                    if (primarySegments == 0)
                    {
                        lines = recoveredLines; Recover(nominalZ, wanted, recoveredLines); wall = recoveredWall; sampleZ = wanted;
                    }
                    Block($"DIAG Schicht {layer}/{count}, Schnitt-Z={wanted:F6} mm, Druck-Z={lowerZ + actualThickness:F6} mm: primär {primarySegments} Segmente ({primaryPath}); CPU {recoveredLines.Length} Segmente ({recoveredWall.Warning ?? "keine druckbare Außenwand"}).");
                }
            }
            wallTicks += Ticks() - phaseStarted;
            if (wall.Notice != null) warnings.Add("Wandbahnen: " + wall.Notice);
            if (wall.Warning != null)
                Block($"Schicht {layer}/{count}, Wandbahnen: {wall.Warning}");
            // Walls are emitted from the innermost loop outward, so the outer wall comes last.
            // Closed loops repeat their first point to close the path.
            foreach (var p in wall.Paths.Where(p => p.Index < settings.WallLoops).OrderByDescending(p => p.Index))
            {
                if (p.Width > 0 && p.Width < actualThickness)
                    Block($"Schicht {layer}/{count}: schmale Außenwand ({p.Width:F3} mm) kleiner als Schichthöhe ({actualThickness:F3} mm); kleinere Schichthöhe oder Düse wählen.");
                paths.Add(new FdmPath(p.Closed ? p.Points.Append(p.Points[0]).ToArray() : p.Points,
                    p.Index == 0 ? FdmPathKind.Outer : FdmPathKind.Inner, -1) { Width = p.Width });
            }
            phaseStarted = Ticks();
            // Receives the previous finished layer, or null on layer 1, and looks up other layers'
            // contours through the same cache.
            LayerSkinResult? skin = LayerSkin.Build(meshes, lines, layer, count, top, settings, ct, wall,
                (z, t) => Lines(z, t), true, layers.LastOrDefault());
            skinTicks += Ticks() - phaseStarted;
            if (skin == null) return null;
            // Interior bridges need two finished layers below. The extra paths are added to the
            // previous layer, not the current one.
            if (settings.EmptyInteriorBridges && skin.BridgeRaster && layers.Count >= 2)
            {
                var continuous = skin.Continuous;
                if (continuous != null)
                {
                    var previous = layers[^1];
                    var extra = FdmInteriorBridges.Plan(bridgeBoundary, layers[^2], previous,
                        continuous.Paths, settings, ct);
                    if (extra.Length > 0)
                    {
                        layers[^1] = previous with
                        {
                            Paths = previous.Paths.Concat(extra).ToArray()
                        };
                        plannedBridgeCount += extra.Length; bridgeLayerCount++;
                        foreach (var path in extra)
                        {
                            pointCount += path.Points.Length;
                            double length = FdmSkinMinimum.Length(path);
                            // Bridge paths are costed at the previous layer's height and index,
                            // with speed capped by BridgeSpeed.
                            totalExtrusionMm += Extrusion(length, previous.Height, settings, path.Width);
                            feasibleTimeMin += length / Math.Min((double)settings.BridgeSpeed,
                                FdmSpeedPlanner.FeatureLimit(path.Kind, layer - 1, previous.Height, settings));
                            if (lastPoint is Vector2 travelFrom)
                                feasibleTimeMin += Vector2.Distance(travelFrom, path.Points[0]) / 120f;
                            lastPoint = path.Points[^1];
                        }
                        // Skin is recomputed against the layer that now includes the bridges. The
                        // retry replaces the first result only if it has no warning.
                        var retry = LayerSkin.Build(meshes, lines, layer, count, top,
                            settings, ct, wall, (z, t) => Lines(z, t), true, layers[^1]);
                        if (retry == null) return null;
                        if (retry.Warning == null) skin = retry;
                    }
                }
            }
            if (settings.EmptyInteriorBridges)
                bridgeBoundary = FdmInteriorBridges.Boundary(wall, settings.WallLoops);
            if (skin.BridgeRaster) bridgeLayers++;
            if (skin.Warning != null) Block($"Schicht {layer}/{count}: {skin.Warning}");
            // A continuous plan is preferred. Otherwise the raw segments become two-point paths,
            // typed Solid, Top or Bottom from their flags.
            var skinResult = skin.Continuous;
            if (skinResult != null)
            {
                paths.AddRange(skinResult.Paths);
                skinTurns += skinResult.Turns;
                zigzagExtraMm += skinResult.AddedMm;
            }
            else foreach (var line in skin.Paths)
                paths.Add(new FdmPath(new[] { line.A, line.B }, line.Top && line.Bottom ? FdmPathKind.Skin : line.Top ? FdmPathKind.Top : FdmPathKind.Bottom, -1));
            phaseStarted = Ticks();
            // Infill alone uses infillSettings, so pattern substitutions never reach the skin
            // stage.
            var infill = LayerInfill.Build(meshes, lines, layer, count, top, infillSettings, ct, wall,
                (z, t) => Lines(z, t), true);
            fillTicks += Ticks() - phaseStarted;
            if (infill == null) return null;
            if (infill.Warning != null) Block($"Schicht {layer}/{count}: {infill.Warning}");
            var infillResult = infill.Continuous;
            if (infillResult != null)
            {
                paths.AddRange(infillResult.Paths);
                infillTurns += infillResult.Turns;
                zigzagExtraMm += infillResult.AddedMm;
            }
            else foreach (var line in infill.Paths)
                paths.Add(new FdmPath(new[] { line.A, line.B }, FdmPathKind.Infill, -1));
            if (settings.Supports != "Aus") supportLayers.Add(lines);

            // Geometry without any outer wall path is always blocked, whatever the wall stage
            // reported.
            if (lines.Length > 0 && !paths.Any(p => p.Kind == FdmPathKind.Outer))
                Block($"DIAG Schicht {layer}/{count}: {lines.Length} Schnittsegmente, {paths.Count} Modellbahnen, keine Außenwand; {wall.Warning ?? "Wandversatz leer"}.");
            // Start continuity: a two-point path starts at whichever endpoint lies closer
            // to the previous end point.
            for (int i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                // Only two-point paths are flipped; longer paths keep their planned direction.
                if (path.Points.Length == 2 && lastPoint is Vector2 last &&
                    Vector2.DistanceSquared(last, path.Points[1]) < Vector2.DistanceSquared(last, path.Points[0]))
                {
                    path = path with { Points = new[] { path.Points[1], path.Points[0] } };
                    paths[i] = path;
                }
                pointCount += path.Points.Length;
                // Exceeding the point budget returns an empty job at once; it carries only the
                // budget notice.
                if (pointCount > 10_000_000)
                    return new FdmJob(Array.Empty<FdmLayer>(), settings, new[] { "Berechnungsbudget für Druckbahnen überschritten." });
                // An out-of-bounds path still stays in the layer but blocks the job. Its extrusion
                // and time are not counted, and it does not move lastPoint.
                if (path.Points.Any(OutsideBuild))
                    Block("Druckbahn außerhalb des Bauraums oder ungültig.");
                else
                {
                    if (lastPoint is Vector2 previousEnd)
                        feasibleTimeMin += Vector2.Distance(previousEnd, path.Points[0]) / 120f;
                    for (int k = 1; k < path.Points.Length; k++)
                    {
                        double segment = Vector2.Distance(path.Points[k - 1], path.Points[k]);
                        totalExtrusionMm += Extrusion(segment, actualThickness, settings, path.Width);
                        feasibleTimeMin += segment / FdmSpeedPlanner.FeatureLimit(path.Kind, layer, actualThickness, settings);
                    }
                    lastPoint = path.Points[^1];
                }
            }
            // Z is the top of the layer, which is the nozzle height; SampleZ stays null unless a
            // shifted cut was used.
            layers.Add(new FdmLayer(lowerZ + actualThickness, actualThickness, paths.ToArray()) { SampleZ = sampleZ });
            // Integer percent; for example, layer 30 of 61 reports 49.
            progress?.Report(layer * 100 / count);
        }

        // Appends each layer's planned support segments as two-point Support paths. It relies on
        // planned having one entry per layer.
        FdmLayer[] WithSupport(LayerSegment[][] planned) =>
            layers.Select((l, index) => l with
            {
                Paths = l.Paths.Concat(planned[index].Select(segment =>
                    new FdmPath(new[] { segment.A, segment.B }, FdmPathKind.Support, -1))).ToArray()
            }).ToArray();

        FdmSupportReport? supportReport = null;
        if (settings.Supports != "Aus")
        {
            long supportPhase = Ticks();
            var plannedSupport = JobSupportPreview.BuildQualified(supportLayers,
                settings, ct, out int omittedSupportStubs, out string? supportWarning,
                out string? supportFailure, profile.Width, profile.Depth, layers);
            supportTicks += Ticks() - supportPhase;
            if (ct.IsCancellationRequested) return null;
            if (supportWarning != null) warnings.Add("Stützen: " + supportWarning);
            if (plannedSupport == null)
                Block(supportFailure ?? "Stützvorschau nicht berechenbar (Rasterbudget oder ungültige Kontur).");
            else
            {
                // A failure already reported by the planner takes precedence. Hollow mode uses its
                // own clearance audit against the finished layers.
                string? geometryFailure = supportFailure ??
                    (settings.HollowMode
                        ? FdmHollowSupports.AuditClearance(layers, plannedSupport, settings, ct)
                        : FdmSupportAudit.ValidateClearance(supportLayers, plannedSupport,
                            settings.Nozzle, ct));
                // Compacted tree support is adopted only when it has fewer segments and passes
                // both the clearance audit and the full-layer audit.
                if (geometryFailure == null && !settings.HollowMode && settings.SupportShape == "Baum")
                {
                    var planned = FdmSupportCompaction.Apply(plannedSupport, settings.Nozzle, ct);
                    int before = plannedSupport.Sum(p => p.Length), after = planned.Sum(p => p.Length);
                    if (after < before &&
                        FdmSupportAudit.ValidateClearance(supportLayers, planned, settings.Nozzle, ct) == null &&
                        FdmSupportAudit.Validate(WithSupport(planned), settings, ct) == null)
                    {
                        plannedSupport = planned;
                        warnings.Add($"Stützpfade kompakt: {before:N0} → {after:N0} Segmente; Radien, Kontaktlagen und geprüfte Auflager erhalten.");
                    }
                    else if (after < before)
                        warnings.Add("Stützpfade kompakt: ursprüngliche Kreisauflösung wegen Auflager-/Abstandsprüfung beibehalten.");
                }
                var packagedLayers = WithSupport(plannedSupport);
                string? submissionFailure = geometryFailure ??
                    FdmSupportAudit.Validate(packagedLayers, settings, ct);
                // Layers are replaced by their support-augmented versions even when the audit
                // fails; the failure then blocks the job below.
                for (int i = 0; i < layers.Count; i++) layers[i] = packagedLayers[i];
                if (omittedSupportStubs > 0)
                {
                    // If stubs were dropped and no support segment remains at all, the overhangs
                    // are unsupported and the job is blocked.
                    if (plannedSupport.All(p => p.Length == 0) && submissionFailure == null)
                        submissionFailure = "Keine tragfähigen Stützbahnen für die erkannten Überhänge erzeugt.";
                }
                supportReport = new FdmSupportReport(plannedSupport.Sum(p => p.Length),
                    omittedSupportStubs, submissionFailure == null);
                if (submissionFailure != null) Block(submissionFailure);
                else warnings.Add($"Stützen: {supportReport.Paths:N0} Teilbahnen mit geometrischer Auflagerprüfung; {omittedSupportStubs} nicht weiterführbare Astabschnitte ausgelassen. Kontakt und Tragfähigkeit am Druckteil überprüfen.");
            }
        }
        if (bridgeLayerCount > 0)
            warnings.Add($"Brückenstruktur: {plannedBridgeCount} zusätzliche beidseitig verankerte Innenbrücken auf {bridgeLayerCount} Schichten unter Deckflächen; Brückendichte {settings.BridgeDensityPercent} %, Sollabstand {settings.BridgePitchMm:F2} mm (tatsächlicher Abstand abhängig von Geometrie und Auflagern).");
        if (bridgeLayers > 0)
            warnings.Add($"Brückendruck ohne Infill: {bridgeLayers} Schicht(en) mit gezielt ausgerichteten geraden Deck-/Bodenbahnen; Auflagerprüfung folgt.");
        warnings.Add($"Zickzack: {skinTurns:N0} Deck-/Boden-Wenden, {infillTurns:N0} Infill-Wenden, {zigzagExtraMm:F1} mm zusätzliche Extrusionsbahn innerhalb geprüfter Masken.");
        warnings.Add($"Zeitprofil (s): Schnitt {Sec(contourTicks):F2} · Wände {Sec(wallTicks):F2} · Deck/Boden {Sec(skinTicks):F2} · Infill {Sec(fillTicks):F2} · Stützen {Sec(supportTicks):F2} · Gesamt {phase.Elapsed.TotalSeconds:F2}");
        // These counts include layers that are geometrically empty, for example around a removed
        // tip.
        int empty = layers.Count(l => l.Paths.Length == 0);
        if (empty > 0) warnings.Add($"{empty} von {count} Schichten ohne Bahnen (einschließlich eventuell geometrisch leerer Schichten).");
        int nonsupport = layers.Count(l => !l.Paths.Any(p => p.Kind != FdmPathKind.Support));
        warnings.Add($"DIAG Gesamt: {count} Schichten, {nonsupport} ohne Modellbahnen (auch geometrisch leere Schichten möglich).");
        return new FdmJob(layers.ToArray(), settings, warnings.ToArray(), totalExtrusionMm, feasibleTimeMin, complete)
        {
            SupportReport = supportReport
        };
    }

    /// <summary>
    /// Volume is length times height times width times flow, divided by the filament cross-section,
    /// which gives millimetres of filament. For example, 10 mm at 0.2 mm height, 0.4 mm width and
    /// 100 % flow is 0.8 mm³, about 0.3326 mm of filament. A width of 0 falls back to the nozzle
    /// size.
    /// </summary>
    public static double Extrusion(double length, double h, PrintSettings s, double width = 0) =>
        length * h * (width > 0 ? width : s.Nozzle) * (s.FlowPercent / 100.0) / FilamentArea;
    /// <summary>
    /// Layer 1 is capped by the initial-layer speed, and every layer by flow limit divided by
    /// cross-section. For example, if FlowLimit returns 13 with h 0.2, nozzle 0.4 and 100 % flow,
    /// the cap is 13 / 0.08 = 162.5.
    /// </summary>
    public static double Speed(int layer, double h, PrintSettings s) =>
        Math.Min(layer == 1 ? Math.Min(s.InitialLayerSpeed, s.Speed) : s.Speed, FdmMachineWriter.FlowLimit(s) /
            (h * s.Nozzle * (s.FlowPercent / 100.0)));
    /// <summary>
    /// Inverse of the flow cap: speed times the extrusion cross-section.
    /// </summary>
    public static double VolumetricFlow(double speed, double h, PrintSettings s) =>
        speed * h * s.Nozzle * (s.FlowPercent / 100.0);

    /// <summary>
    /// Writes offline preview G-code. The file has no heating, no machine setup, no
    /// retractions, no tool selection and no start/end sequence. Support and tower paths
    /// cannot be exported.
    /// </summary>
    public static void WritePreviewGcode(TextWriter writer, FdmJob job)
    {
        // Invariant culture with at most five decimals. For example, 0.333333 prints as 0.33333
        // and 12.0 prints as 12.
        string F(double n) => n.ToString("0.#####", CultureInfo.InvariantCulture);
        // Refuses incomplete or empty jobs, vase mode and calibration jobs before writing
        // anything.
        if (!job.Complete || job.Layers.Length == 0 || job.Settings.VaseMode ||
            job.Calibration != null)
            throw new InvalidOperationException("Unvollständiger Bahnplan.");
        writer.WriteLine("; DorlaLix 2.0 - OFFLINE PREVIEW ONLY - DO NOT PRINT");
        writer.WriteLine("; No machine start/end sequence, heating, retraction, or tool selection.");
        // Millimetres and absolute XY, with relative extrusion. Each E value is therefore the
        // per-segment amount from Extrusion.
        writer.WriteLine("G21\nG90\nM83");
        for (int i = 0; i < job.Layers.Length; i++)
        {
            var layer = job.Layers[i];
            // The Z move goes to the top of the layer, which is the nozzle height stored in
            // FdmLayer.Z.
            writer.WriteLine($";LAYER:{i}\n;Z:{F(layer.Z)}\nG0 Z{F(layer.Z)} F600");
            foreach (var path in layer.Paths)
            {
                // Throws in the middle of writing, so the writer may already hold the earlier
                // layers.
                if (path.Kind == FdmPathKind.Support || path.Kind == FdmPathKind.Tower || path.Kind == FdmPathKind.TowerPurge)
                    throw new InvalidOperationException("Stütz-/Turmvorschau ist nicht exportierbar.");
                writer.WriteLine($";TYPE:{path.Kind}");
                var p = path.Points[0];
                // Travel to the path start. The speed is multiplied by 60 because G-code feed
                // rates are per minute.
                writer.WriteLine($"G0 X{F(p.X)} Y{F(p.Y)} F{F(job.Settings.TravelSpeed * 60)}");
                for (int j = 1; j < path.Points.Length; j++)
                {
                    var q = path.Points[j];
                    double e = Extrusion(Vector2.Distance(p, q), layer.Height, job.Settings, path.Width);
                    // Zero-length segments emit no move, but p still advances, so the next segment
                    // starts from the correct point.
                    if (e > 0)
                    {
                        // The planner gets the segment index within the path and a 1-based layer
                        // number, which matches Speed's layer == 1 rule.
                        double planned = FdmSpeedPlanner.Feed(path, j - 1, i + 1,
                            layer.Height, job.Settings);
                        writer.WriteLine($"G1 X{F(q.X)} Y{F(q.Y)} E{F(e)} F{F(planned * 60)}");
                    }
                    p = q;
                }
            }
        }
        // A closing marker, written only when every layer has been exported.
        writer.WriteLine("; END OFFLINE PREVIEW");
    }
}
