/*
 * Draws the resin branch of the quick layer preview: the models are cut at one height and the cut
 * is filled with the resin rasterizer's even-odd rule, white = exposed and black = not exposed.
 * The picture covers the scene's X/Y bounds plus the same margin the FDM branch uses, not the
 * printer's LCD, so it shows the geometric section and not the exposure masks of a slice.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorlaLix.Core;

namespace DorlaLix.App;

internal static class ResinSliceRendering
{
    /// <summary>
    /// Returns null when the cut cannot be filled, for example an open contour. The longer chart
    /// side gets 1000 pixels; the 4 % margin keeps the shorter side above the rasterizer's 64-pixel
    /// minimum.
    /// </summary>
    internal static TravelSliceImage? Render(Mesh[] meshes, Vector3 lo, Vector3 hi, double z, int layer, int total)
    {
        double margin = Math.Max(1, Math.Max(hi.X - lo.X, hi.Y - lo.Y) * 0.04);
        double chartW = Math.Max(1, hi.X - lo.X + 2 * margin), chartH = Math.Max(1, hi.Y - lo.Y + 2 * margin);
        double scale = 1000 / Math.Max(chartW, chartH);
        int width = Math.Max(64, (int)Math.Round(chartW * scale)), height = Math.Max(64, (int)Math.Round(chartH * scale));
        // The chart is treated as a small resin printer whose plate starts at lo − margin, so the
        // rasterizer maps millimetres to chart pixels with larger Y on the upper rows.
        var chart = new PrinterProfile("Schichtvorschau", PrintTechnology.Resin, (float)chartW, (float)chartH, 10) { ResinScreen = new(width, height) };
        var origin = new Vector2((float)(lo.X - margin), (float)(lo.Y - margin));
        var result = ResinRasterizer.TryRasterize(meshes.Select(m => new ResinMeshSweep(m).Intersect(z, CancellationToken.None)
            .Select(s => new LayerSegment(s.A - origin, s.B - origin)).ToArray()), chart);
        if (result.Mask is not { } mask) return null;
        // Opaque black and white in WPF's own 32-bit format, so overlays can draw on the picture.
        var pixels = new int[width * height];
        Array.Fill(pixels, unchecked((int)0xFF000000));
        for (int y = 0; y < height; y++)
            foreach (var span in mask.Rows[y])
                Array.Fill(pixels, -1, y * width + span.Start, span.End - span.Start);
        var image = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        image.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        return new TravelSliceImage { Image = image };
    }
}
