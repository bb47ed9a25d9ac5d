/*
 * Checks that a quick calibration recipe still matches the mesh and that the settings describe a
 * single-wall profile with no fill, supports or tower. It then emits one closed rectangular outer
 * loop per layer, inset by half the nozzle width from the mesh bounds. The layer count is the
 * recipe's value count times its layers per stage, and layer i sits at Z = (i + 1) * Layer. Total
 * extrusion is one loop's extrusion times the layer count, and the job reports Length 0.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class FdmQuickCalibration
{
    public static FdmJob Build(
        Mesh mesh,
        PrinterProfile profile,
        PrintSettings settings,
        FdmCalibrationRecipe recipe,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // The recipe and mesh check runs before any settings are inspected, so an altered model
        // fails even when the profile is valid.
        if (!recipe.IsQuick || !FdmCalibration.Matches(mesh, recipe))
            throw new InvalidOperationException("Schnelltest: Modell verändert.");
        // Genau ein Außenwandpfad je Umfang mit exakt Infill "Aus":
        // kein Boden, Deckel, Raster oder sonstiges Fill.
        string? bad = settings.Validate();
        if (bad != null)
            throw new InvalidOperationException(bad);
        if (profile.Technology != PrintTechnology.Fdm
            || settings.Layer != recipe.Layer
            || settings.WallLoops != 1
            || settings.InfillEnabled
            || settings.BottomSolidLayers != 0
            || settings.TopSolidLayers != 0
            || settings.FillGaps
            || settings.VaseMode
            || settings.Supports != "Aus"
            || settings.Tower != "Aus")
            throw new InvalidOperationException("Schnelltest: ungültiges Testprofil.");
        // The mesh must rest on the bed within 0.002 in Z, and the height limit uses recipe.Height
        // rather than max.Z.
        var (min, max) = mesh.Bounds();
        float[] bounds = [min.X, min.Y, min.Z, max.X, max.Y, max.Z];
        if (bounds.Any(v => !float.IsFinite(v))
            || min.X < 0 || min.Y < 0 || Math.Abs(min.Z) > 0.002
            || max.X > profile.Width || max.Y > profile.Depth
            || recipe.Height > profile.Height)
            throw new InvalidOperationException("Schnelltest außerhalb des Bauraums.");
        // The loop centerline is inset by half a nozzle width so the extruded wall stays inside
        // the bounds; for example, nozzle 0.4 and min.X 10 give west = 10.2.
        double wall = settings.Nozzle * 0.5;
        float west = min.X + (float)wall;
        float east = max.X - (float)wall;
        float south = min.Y + (float)wall;
        float north = max.Y - (float)wall;
        int count = recipe.Values().Length * recipe.LayersPerStage;
        var layers = new FdmLayer[count];
        // An ordinary closed outer wall. No extra loop, raster, skin,
        // floor, top or bridge layer is emitted.
        double perimeter = 2d * ((double)east - west + north - south);
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            layers[i] = new FdmLayer((i + 1) * recipe.Layer, recipe.Layer,
            [
                new FdmPath([new(west, south), new(east, south), new(east, north), new(west, north), new(west, south)],
                    FdmPathKind.Outer, -1)
            ]);
            // Integer percent, so the last layer always reports exactly 100.
            progress?.Report((i + 1) * 100 / count);
        }
        return new FdmJob(layers, settings,
        [
            "Schnellkalibrierung: exakt eine geschlossene Außenwand je Schicht, " +
            "keine Rastersegmente und keine Vollflächen. Boden/Deckel bewusst offen. " +
            "Z-Stufentabelle statt Beschriftung."
        ], count * FdmSliceJob.Extrusion(perimeter, recipe.Layer, settings, 0),
        MotionSeconds: 0, Complete: true);
    }
}
