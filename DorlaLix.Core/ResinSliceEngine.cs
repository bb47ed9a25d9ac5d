/*
 * Slices resin models into one exposure mask per layer and packs the masks, with a JSON manifest,
 * into a temporary zip. Analyze validates the profile, settings, bounds and mesh geometry, and
 * derives the layer count. TryPlan then rasterises every layer into a layout, and TryBuild renders
 * that layout or rasterises directly, writing PNG entries while it accumulates resin volume, print
 * time and support warnings. Build wraps TryBuild and throws on failure. The temporary file
 * belongs to the returned job on success and is deleted on every other path.
 */
using System.IO.Compression;
using System.Text.Json;

namespace DorlaLix.Core;

public static class ResinSliceEngine
{
    /// <summary>
    /// A non-null Failure marks the analysis as rejected; Failed then leaves Top, Total and Offset
    /// at zero, so callers must check Failure before using them.
    /// </summary>
    private sealed record Analysis(double Top, int Total, int Offset, ResinSliceFailure? Failure);

    /// <summary>
    /// The checks run cheapest first. Profile and settings are checked, then each mesh's bounds and
    /// raft margin, then the costlier geometry inspection. The first problem returns at once, with
    /// the offending mesh index where there is one.
    /// </summary>
    private static Analysis Analyze(
        Mesh[] meshes,
        PrinterProfile profile,
        ResinPrintSettings settings,
        bool forcePreparation,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (profile.Technology != PrintTechnology.Resin || meshes.Length == 0)
            return Failed("Resin-Profil oder Modell fehlt.");
        var profileIssue = profile.Validate();
        if (profileIssue != null) return Failed("Druckerprofil: " + profileIssue);
        var settingsIssue = settings.ValidateFor(profile);
        if (settingsIssue != null) return Failed("Harzparameter: " + settingsIssue);
        double top = 0;
        for (int m = 0; m < meshes.Length; m++)
        {
            var mesh = meshes[m];
            ct.ThrowIfCancellationRequested();
            if (mesh.Vertices.Length == 0 || mesh.Faces.Length == 0)
                return Failed("Leeres Resin-Modell.", m);
            var (min, max) = mesh.Bounds();
            // Non-finite coordinates are rejected before the range tests, because comparisons with
            // NaN are false and would let such a mesh pass. Z may dip to -0.001 mm to absorb
            // rounding at the bed.
            if (new[] { min.X, min.Y, min.Z, max.X, max.Y, max.Z }.Any(v => !float.IsFinite(v))
                || min.X < 0 || min.Y < 0 || min.Z < -0.001 || max.X > profile.Width || max.Y > profile.Depth || max.Z > profile.Height)
                return Failed("Resin-Modell außerhalb des Bauraums oder ungültige Koordinaten.", m);
            // With a raft, the model needs RaftMargin of free bed on all four X/Y sides, with a
            // 0.00001 mm tolerance for rounding.
            if (settings.RaftEnabled && (
                    min.X < settings.RaftMargin - 0.00001 || min.Y < settings.RaftMargin - 0.00001
                    || max.X + settings.RaftMargin > profile.Width + 0.00001
                    || max.Y + settings.RaftMargin > profile.Depth + 0.00001))
                return Failed(
                    "Raft benötigt zusätzlichen Platz am Druckbettrand. Objekt weiter nach innen verschieben oder Raft-Rand verkleinern.",
                    m);

            var geometry = MeshGeometryCheck.Inspect(mesh, ct);
            ct.ThrowIfCancellationRequested();
            if (geometry?.Passed != true)
                return Failed(
                    "Resin benötigt geschlossene, konsistente Modelloberflächen. Bitte das betroffene Objekt reparieren und neu slicen.",
                    m,
                    repair: true,
                    geometry: geometry);

            top = Math.Max(top, max.Z);
        }

        // Model layers = ceil(top / layer), where the -1e-6 stops an exact multiple from gaining a
        // layer through floating-point error. For example, top 10.02 mm at 0.05 mm gives 200.4,
        // which rounds up to 201. The raft and lift layers are then stacked below the model.
        int model = (int)Math.Ceiling(top / settings.Layer - 1e-6);
        int offset = ResinMaskPreparation.RaftLayers(settings) + ResinMaskPreparation.LiftLayers(settings);
        int total = model + offset;
        if (model <= 0 || total > 30000) return Failed("Ungültige oder zu große Schichtzahl.");
        // The whole stack plus one lift stroke must fit the build height. For example, 201 layers
        // × 0.05 mm + 5 mm lift = 15.05 mm.
        if (total * settings.Layer + settings.LiftDistance > profile.Height + 0.0001)
            return Failed("Modellhöhe plus Hubweg überschreitet die Bauraumhöhe.");
        var screen = profile.ResinScreen;
        // This row budget applies only when preparation will run. For example, 2000 layers on a
        // 4000-row screen is exactly 8,000,000 and still passes.
        if (forcePreparation && (long)total * screen.PixelsY > 8_000_000)
            return Failed("Resin-Vorbereitung: Schicht-/Zeilenbudget überschritten. Modell verkleinern, Schichthöhe erhöhen oder Vorbereitung einzeln testen.");
        return new Analysis(top, total, offset, null);
    }

    /// <summary>Create an inspectable preparation without writing a process bundle.</summary>
    public static ResinPreparationResult TryPlan(
        Mesh[] meshes, PrinterProfile profile, ResinPrintSettings settings,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // Preparation is forced here, so the layer × row budget in Analyze always applies to
        // planning.
        var analysis = Analyze(meshes, profile, settings, true, ct);
        return analysis.Failure != null
            ? new ResinPreparationResult(null, analysis.Failure)
            : PlanValidated(meshes, profile, settings, analysis, progress, ct);
    }

    /// <summary>
    /// Expects an analysis that has already passed, and does not repeat its checks. Layer
    /// rasterisation reports progress 0–40, then 42 and 50 after the layout, which leaves 50–100
    /// for TryBuild's writing phase.
    /// </summary>
    private static ResinPreparationResult PlanValidated(
        Mesh[] meshes, PrinterProfile profile, ResinPrintSettings settings, Analysis analysis,
        IProgress<int>? progress, CancellationToken ct)
    {
        int total = analysis.Total, offset = analysis.Offset;
        double top = analysis.Top;
        var screen = profile.ResinScreen;
        // Each mesh gets its own sweep, which is then intersected once per layer height.
        var sweeps = meshes.Select(m => new ResinMeshSweep(m)).ToArray();
        var model = new ResinRasterMask[total];
        var emptyModel = ResinMaskPreparation.Empty(screen.PixelsX, screen.PixelsY);
        long modelBudget = 0;
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (i < offset)
            {
                // Raft and lift layers below the model all share one empty mask instance, so no
                // rasterisation is done for them.
                model[i] = emptyModel;
                continue;
            }
            // Each layer is cut halfway through its slab, with the slab top clamped to the model
            // top. For example, with a 0.05 mm layer, top 0.12 and model layer 2, the cut is (0.10
            // + 0.12) / 2 = 0.11 mm.
            double cut = ((i - offset) * settings.Layer + Math.Min((i - offset + 1) * settings.Layer, top)) * 0.5;
            var raster = ResinRasterizer.TryRasterize(sweeps.Select(m => m.Intersect(cut, ct)), profile, ct);
            var mask = raster.Mask;
            if (mask is null)
                return FailPreparation($"Schicht {i + 1}: {raster.Error}", raster.ModelIndex, raster.NeedsRepair);
            // Sums the row lengths of every model mask and caps the total at 6,000,000, which
            // bounds the memory held in the model array.
            modelBudget += mask.Rows.Sum(row => (long)row.Length);
            if (modelBudget > 6_000_000)
                return FailPreparation("Resin-Vorbereitung: Konturbudget überschritten. Modell vereinfachen oder ohne Vorbereitung slicen.");
            model[i] = mask;
            progress?.Report((i + 1) * 40 / total);
        }
        if (model.All(m => m.Pixels == 0))
            return FailPreparation("Keine belichtbaren Modellpixel. Modellgröße prüfen.");
        progress?.Report(42);
        var layout = ResinMaskPreparation.CreateLayout(model, meshes, profile, settings, ct);
        progress?.Report(50);
        return new ResinPreparationResult(layout, null);
    }

    public static ResinSliceJob Build(
        Mesh[] meshes, PrinterProfile profile, ResinPrintSettings settings,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var result = TryBuild(meshes, profile, settings, progress, ct);
        // Turns a failed result into an exception and keeps the failure message when there is one.
        return result.Job ?? throw new InvalidOperationException(result.Failure?.Message
            ?? "Resin-Slicing fehlgeschlagen.");
    }

    public static ResinSliceResult TryBuild(
        Mesh[] meshes, PrinterProfile profile, ResinPrintSettings settings,
        IProgress<int>? progress = null, CancellationToken ct = default,
        ResinMaskPreparation.Layout? layout = null)
    {
        // The same preparation condition is computed again below as prepare. The two must stay
        // equal, or the row budget check and the rendering path would disagree.
        var analysis = Analyze(meshes, profile, settings,
            ResinMaskPreparation.Enabled(settings) || layout != null, ct);
        if (analysis.Failure != null)
            return new ResinSliceResult(null, analysis.Failure);
        double top = analysis.Top;
        int total = analysis.Total;
        var screen = profile.ResinScreen;
        bool prepare = ResinMaskPreparation.Enabled(settings) || layout != null;
        // Bed area per screen pixel in mm². For example, 100 × 60 mm on 1000 × 600 px gives 0.01
        // mm².
        double pixelArea = (double)profile.Width * profile.Depth / ((double)screen.PixelsX * screen.PixelsY);
        var layers = new ResinLayerInfo[total];
        var temp = Path.Combine(Path.GetTempPath(), $"DorlaLix-resin-{Guid.NewGuid():N}.zip");
        var sweeps = meshes.Select(m => new ResinMeshSweep(m)).ToArray();
        ResinRasterMask? previous = null;
        double resinMl = 0, seconds = 0;
        long zipBytes = 0;
        var warnings = new System.Collections.Generic.List<string>
        {
            "Binäre Belichtungsmasken; weiß = belichten. Neutrales Austauschpaket, kein druckerspezifisches Format. Manuelle Prüfung von Modellorientierung, Stützen, Harzparametern und Entleerungsöffnungen erforderlich.",
        };
        if (ResinProcessPresets.ExposureBelowZeroReference(profile, settings))
            warnings.Add(
                "Photon Zero: Belichtung unter dem Handbuch-Richtbereich bei 50 µm. Harz prüfen oder Vorlagenwerte übernehmen.");
        ResinRasterMask[]? prepared = null;
        int supports = 0;
        long hollowRemoved = 0;
        if (prepare)
        {
            // A supplied layout is reused only if it was planned from the same meshes, profile and
            // settings. Otherwise the slice stops instead of rendering stale masks.
            if (layout != null && !layout.Matches(meshes, profile, settings))
                return FailSlice("Modell oder Druckparameter haben sich geändert. Druckansicht neu berechnen.");
            if (layout is null)
            {
                var planned = PlanValidated(meshes, profile, settings, analysis, progress, ct);
                if (planned.Failure != null)
                    return new ResinSliceResult(null, planned.Failure);
                layout = planned.Layout;
            }

            // Render turns the planned layout into the final masks, support count and removed
            // hollow pixels. Its warnings are appended to the manifest's.
            var result = layout!.Render(ct);
            if (result.Masks is null)
                return FailSlice(result.Error ?? "Resin-Vorbereitung fehlgeschlagen.");
            prepared = result.Masks;
            supports = result.Supports;
            hollowRemoved = result.HollowPixels;
            warnings.AddRange(result.Warnings);
            progress?.Report(50);
        }

        bool ok = false;
        ResinSliceManifest? manifest = null;
        // ok becomes true only after the zip is closed and the thumbnail is built. Any early
        // return or exception in between therefore deletes the partial file in the finally block.
        try
        {
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                for (int i = 0; i < total; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    double layerTop = (i + 1) * settings.Layer;
                    // Cuts through the middle of absolute layer i, clamped to the model top. It is
                    // used only when there are no prepared masks.
                    double cut = (i * settings.Layer + Math.Min(layerTop, top)) * 0.5;
                    ResinRasterMask mask;
                    if (prepared != null)
                    {
                        mask = prepared[i];
                    }
                    else
                    {
                        var raster = ResinRasterizer.TryRasterize(sweeps.Select(m => m.Intersect(cut, ct)), profile, ct);
                        var rasterized = raster.Mask;
                        if (rasterized is null)
                            return FailSlice($"Schicht {i + 1} (Z {layerTop:F3} mm): {raster.Error}", raster.ModelIndex, raster.NeedsRepair);
                        mask = rasterized;
                    }

                    long pixels = mask.Pixels;
                    // Unsupported pixels are measured against the previous layer's mask, so the
                    // first layer always counts zero. Islands are analysed only when some pixels
                    // are unsupported, and otherwise default to zero.
                    long unsupported = previous == null ? 0 : ResinRasterizer.Unsupported(mask, previous, ct);
                    double exposure = i < settings.BottomLayers ? settings.BottomExposureSeconds : settings.ExposureSeconds;
                    var islands = previous != null && unsupported > 0
                        ? ResinIslands.Analyze(mask, previous, ct)
                        : default;
                    layers[i] = new ResinLayerInfo(i + 1, layerTop, exposure, pixels, unsupported)
                    {
                        IslandCount = islands.Count, IslandPixels = islands.Pixels,
                    };
                    // pixels × pixel area × layer height gives mm³, and dividing by 1000 gives
                    // millilitres.
                    resinMl += pixels * pixelArea * settings.Layer / 1000.0;
                    // Lift and retract speeds are per minute, hence the factor of 60. For example,
                    // 5 mm at 60 per minute takes 5 s each way, which is added to the exposure and
                    // wait times.
                    seconds += exposure + 60 * settings.LiftDistance / settings.LiftSpeed
                        + 60 * settings.LiftDistance / settings.RetractSpeed + settings.WaitBeforeExposure;
                    using (var pngBuffer = new MemoryStream())
                    {
                        ResinMaskPng.Write(pngBuffer, mask, ct);
                        zipBytes += pngBuffer.Length;
                        // The PNG size is added to the budget before the entry is written.
                        // Exceeding 3,000,000,000 bytes in total stops the slice, and the
                        // temporary file is deleted.
                        if (zipBytes > 3_000_000_000L)
                            return FailSlice("Resin: Dateigrößenbudget überschritten.");
                        using (var s = zip.CreateEntry(ResinSliceJob.LayerEntry(i), CompressionLevel.NoCompression).Open())
                        {
                            pngBuffer.Position = 0;
                            pngBuffer.CopyTo(s);
                        }
                    }
                    previous = mask;
                    // With preparation, this phase reports 50–100. For example, layer 100 of 200
                    // reports 75. Without preparation it reports the full range, 0–100.
                    progress?.Report(prepare ? 50 + (i + 1) * 50 / total : (i + 1) * 100 / total);
                }

                ct.ThrowIfCancellationRequested();
                // Layers that are all empty fail the job, while only some empty layers produce a
                // warning.
                if (layers.All(x => x.Pixels == 0))
                    return FailSlice("Keine belichtbaren Pixel. Modellgröße und Position prüfen.");
                if (layers.Any(x => x.Pixels == 0))
                    warnings.Add("Leere Schichten gefunden: Modelllage und Stützen prüfen.");
                int unsupportedLayers = layers.Count(x => x.UnsupportedPixels > 0);
                int islandLayers = layers.Count(x => x.IslandCount > 0);
                if (islandLayers > 0)
                    warnings.Add($"{islandLayers:N0} Schichten mit vollständig ungestützten Inseln ({layers.Sum(x => x.IslandCount):N0} Inseln). Druckansicht prüfen.");
                if (unsupportedLayers > 0)
                    warnings.Add(
                        $"{unsupportedLayers:N0} Schichten mit neuen, nicht direkt unterlegten Pixeln. Überhänge und Stützen prüfen. "
                        + (settings.SupportsEnabled
                            ? "Restbereiche nach automatischer Stützung."
                            : "Automatische Stützen sind aus."));
                const int manifestVersion = 1;
                // The manifest carries a copy of the profile with ResinNetwork replaced by an
                // empty connection on port 80, so the profile's own connection settings never
                // reach manifest.json.
                var manifestProfile = profile with { ResinNetwork = new ResinConnection("", 80, false) };
                manifest = new ResinSliceManifest(manifestVersion, manifestProfile, settings, layers, resinMl, seconds, [.. warnings])
                {
                    GeneratedSupports = supports,
                    HollowPixelsRemoved = hollowRemoved,
                    DrainHoleCount = layout?.DrainHoles.Count ?? 0,
                };
                using (var output = zip.CreateEntry("manifest.json").Open())
                    JsonSerializer.Serialize(output, manifest,
                        new JsonSerializerOptions { WriteIndented = true });
            }
            // The object thumbnail is rendered only for profiles that the export check accepts,
            // and is null otherwise.
            var objectThumb = ResinPhotonZeroExport.Supports(profile)
                ? ResinObjectThumbnail.Render(meshes, ct)
                : null;
            ok = true;
            return new ResinSliceResult(new ResinSliceJob(temp, manifest, objectThumb), null) { Layout = layout };
        }
        finally
        {
            if (!ok)
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// These helpers wrap a failure in each result type so that the early returns stay one line
    /// long.
    /// </summary>
    private static Analysis Failed(string message, int? index = null, bool repair = false,
        MeshGeometryCheck.Report? geometry = null)
        => new(0, 0, 0, new ResinSliceFailure(message, index, repair, geometry));

    internal static ResinPreparationResult FailPreparation(
        string message, int? index = null, bool repair = false)
        => new(null, new ResinSliceFailure(message, index, repair, null));

    internal static ResinSliceResult FailSlice(
        string message, int? index = null, bool repair = false,
        MeshGeometryCheck.Report? geometry = null)
        => new(null, new ResinSliceFailure(message, index, repair, geometry));
}
