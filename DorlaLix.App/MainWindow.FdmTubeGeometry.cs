/*
 * Builds the 3D tube geometry for the sliced print-path preview and writes the ACE G-code and
 * print package. PrepareFdmView reads the colouring options on the UI thread and runs
 * BuildFdmViewCache on a worker. It installs the result only if its own cancellation source is
 * still the current one. FdmSegmentColor, FdmJoinDirection and FdmAddRing are static helpers that
 * share one FdmTubeState per path, with each point adding one ring of vertices to the state's
 * mesh. ExportAceFilesAsync checks the purge matrix and unused colours, confirms the target files,
 * then writes them on a worker while busy is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow
{
    private enum PointerAction
    {
        None = 0,
        Orbit = 1,
        Pan = 2,
        Transform = 3,
        Paint = 4,
        Context = 5,
        Middle = 6,
        CutPlane = 7,
    }

    private enum ResinPickMode
    {
        Select = 0,
        Add = 1,
        Move = 2,
        Drill = 3,
        RemoveHole = 4,
    }

    private enum UnsavedChoice
    {
        Cancel = 0,
        Save = 1,
        Discard = 2,
    }

    /// <summary>
    /// Per-path state that FdmAddRing takes by ref so every ring goes into the same mesh. ring
    /// holds (h, v) profile offsets, which are scaled by rx sideways and rz vertically; zMid is the
    /// height used when the path has no PointZ.
    /// </summary>
    private struct FdmTubeState
    {
        public int[]? speedBands;
        public Vector2[] points;
        public bool closed;
        public bool startJoin;
        public Vector2 startIn;
        public Vector2 startOut;
        public bool endJoin;
        public Vector2 endIn;
        public Vector2 endOut;
        public MeshGeometry3D mesh;
        public (Color Color, int Category) key;
        public (double, double)[] ring;
        public double rx;
        public double rz;
        public double zMid;
        public int sides;
    }

    private async void PrepareFdmView(FdmJob job)
    {
        // Cancels any earlier build. Storing the new source in fdmViewCancel lets the later checks
        // recognise a result from a request that has since been replaced.
        fdmViewCancel?.Cancel();
        var req = new CancellationTokenSource();
        fdmViewCancel = req;
        fdmViewCache = null;
        var meshes = slicedObjects?.Select(o => o.Mesh).ToArray() ?? [];
        var timer = Stopwatch.StartNew();
        var bridgeColors = JobBridgeColors?.IsChecked == true;
        // Bridge colouring takes priority, so speed colouring is on only when bridge colouring is
        // off.
        var speedColors = !bridgeColors && JobSpeedColors.IsChecked == true;
        double speedMax = fdmMaxSpeed;
        // The palette is used only when filament colouring is checked and enabled and neither
        // other mode is active. It is cloned so the worker reads its own array.
        var displayPalette = bridgeColors || speedColors || JobFilamentColors.IsChecked != true || !JobFilamentColors.IsEnabled
            ? null
            : (uint[]?)slicedPalette?.Clone();
        JobPreviewInfo.Text = "Druckbahn-Geometrie wird einmalig vorbereitet …";
        try
        {
            // BuildFdmViewCache reports its layer progress itself and runs its work on the pool.
            var cache = await BuildFdmViewCache(req, job, meshes, displayPalette, speedColors, speedMax, bridgeColors);
            // The result is dropped if the preview was closed, a newer request replaced this one,
            // or this one was cancelled.
            if (!fdmPreviewActive || req != fdmViewCancel || req.IsCancellationRequested || cache is null) return;
            fdmViewCache = cache;
            QueueFdmView();
            Status.Text += $" · 3D-Cache {timer.Elapsed.TotalSeconds:F2} s";
        }
        catch (Exception ex)
        {
            if (fdmPreviewActive && req == fdmViewCancel && !req.IsCancellationRequested)
                JobPreviewInfo.Text = $"3D-Bahnansicht: {ex.Message}";
        }
        finally
        {
            // The field is cleared only if it still holds this request, so a newer request's
            // source is kept; this request's own source is always disposed.
            if (req == fdmViewCancel) fdmViewCancel = null;
            req.Dispose();
        }
    }

    /// <summary>
    /// Returns the segment colour plus a category: 1 for infill, 0 for anything else, in every
    /// colouring mode. In bridge mode, bridge segments are pink and other segments are grey with
    /// alpha 185 for infill and 255 otherwise; a segment index beyond BridgeSegments counts as no
    /// bridge.
    /// </summary>
    private static (Color Color, int Category) FdmSegmentColor(FdmPath path, int segment, int[]? speedBands,
        bool bridgeColors, double speedMax, Func<double, Color> speedColor, Func<FdmPathKind, int, Color, Color> kindColor)
    {
        Color color;
        if (!bridgeColors)
        {
            // Speed bands are sixteenths of speedMax: band 8 with speedMax 200 gives 8 * 200 / 16
            // = 100. Without bands, the default Color is passed to kindColor.
            color = kindColor(path.Kind, path.Slot, speedBands is not null ? speedColor(speedBands[segment] * speedMax / 16.0) : default);
        }
        else
        {
            color = path.BridgeSegments is { } bridges && segment < bridges.Length && bridges[segment]
                ? Colors.DeepPink
                : Color.FromArgb(path.Kind == FdmPathKind.Infill ? (byte)185 : (byte)255, 155, 155, 155);
        }
        var category = path.Kind == FdmPathKind.Infill ? 1 : 0;
        return (color, category);
    }

    /// <summary>
    /// Combines the incoming and outgoing directions at point j through MiterOffset. At an open end,
    /// the missing neighbour contributes Vector2.Zero.
    /// </summary>
    private static Vector2 FdmJoinDirection(FdmJob job, int layer, FdmPath path, int j, in FdmTubeState a)
    {
        var incoming = j > 0 ? SafeNormalize(a.points[j] - a.points[j - 1]) : Vector2.Zero;
        var outgoing = j + 1 < a.points.Length ? SafeNormalize(a.points[j + 1] - a.points[j]) : Vector2.Zero;
        if (path.PointZ is not null)
        {
            // For paths with PointZ, the first point borrows its incoming direction from the last
            // such path of the previous layer. The last point borrows its outgoing direction from
            // the first such path of the next layer.
            if (j == 0 && layer > 0
                && job.Layers[layer - 1].Paths.LastOrDefault(p => p.PointZ is not null) is { } previous)
                incoming = SafeNormalize(previous.Points[^1] - previous.Points[^2]);
            if (j == a.points.Length - 1 && layer + 1 < job.Layers.Length
                && job.Layers[layer + 1].Paths.FirstOrDefault(p => p.PointZ is not null) is { } next)
                outgoing = SafeNormalize(next.Points[1] - next.Points[0]);
        }
        // These checks run after the PointZ ones and override them. Closed paths wrap to the
        // opposite end, and stored start and end joins replace both directions.
        if (j == 0)
        {
            if (a.closed)
                incoming = SafeNormalize(a.points[^1] - a.points[^2]);
            else if (a.startJoin)
            {
                incoming = a.startIn;
                outgoing = a.startOut;
            }
        }
        if (j == a.points.Length - 1)
        {
            if (a.closed)
                outgoing = SafeNormalize(a.points[1] - a.points[0]);
            else if (a.endJoin)
            {
                incoming = a.endIn;
                outgoing = a.endOut;
            }
        }
        return MiterOffset(incoming, outgoing);
    }

    /// <summary>
    /// Appends one vertex and normal per ring entry around point j and returns the index of the
    /// first one, so the caller can join consecutive rings.
    /// </summary>
    private static int FdmAddRing(FdmJob job, int layer, FdmPath path, int j, ref FdmTubeState a)
    {
        var point = a.points[j];
        var side = FdmJoinDirection(job, layer, path, j, a);
        var normal = SafeNormalize(side);
        int start = a.mesh.Positions.Count;
        foreach (var (h, v) in a.ring)
        {
            a.mesh.Positions.Add(new Point3D(point.X + side.X * a.rx * h, point.Y + side.Y * a.rx * h,
                (path.PointZ is not null ? path.PointZ[j] - a.rz : a.zMid) + a.rz * v));
            // The normal divides by rx and rz where the position multiplies by them, which gives
            // the normal of a profile stretched by those factors.
            var n = new Vector3D(normal.X * h / a.rx, normal.Y * h / a.rx, v / a.rz);
            n.Normalize();
            a.mesh.Normals.Add(n);
        }
        return start;
    }

    private async Task ExportAceFilesAsync(FdmJob job, PrinterProfile profile, FdmMachineCode code)
    {
        var project = Snapshot();
        int[] missing;
        try
        {
            // With more than one project slot, the flush volumes stored at slice time must equal
            // the current purge matrix. A missing tower report or missing volumes also fails this
            // check and stops the export.
            if (FdmAceTools.ProjectSlots(job, project).Length > 1
                && job.TowerReport?.FlushVolumes?.SequenceEqual(ReadPurgeMatrix(FilamentPrinterKey, project.Palette).VolumeMm3) != true)
            {
                MessageBox.Show(this, "Die Spülmatrix wurde seit dem Slicen geändert. Bitte vor dem Export neu slicen.", "ACE-Export",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            missing = FdmAceTools.MissingModelSlots(job, project);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ACE-Export", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            return;
        }
        // Unused colours are listed with 1-based numbers, and saving continues only if the user
        // answers Yes.
        if (missing.Length != 0
            && MessageBox.Show(this,
                "Diese Modellfarben besitzen keine eigenen Druckbahnen:\n" + string.Join("\n", missing.Select(slot => $"Farbe {slot + 1}")) + "\n\nDruckdateien trotzdem speichern?",
                "ACE-Export", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "ACE-Druckdateien speichern (.gcode + .gcode.3mf)",
            Filter = "G-Code und ACE-Druckpaket (*.gcode)|*.gcode",
            DefaultExt = ".gcode",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = SafeExportName(items[0].Name) + ".gcode",
        };
        if (dialog.ShowDialog(this) != true) return;
        var gcode = dialog.FileName;
        var packagePath = NativePrintFileExport.PackagePath(gcode);
        // Existence is recorded before writing so the writer knows which files it replaces. The
        // dialog already confirmed replacing the G-code, but the package next to it needs a
        // separate confirmation.
        var overwriteGcode = File.Exists(gcode);
        var overwritePackage = File.Exists(packagePath);
        if (overwritePackage
            && MessageBox.Show(this, "Das zugehörige ACE-Druckpaket existiert bereits:\n" + packagePath + "\n\nEbenfalls überschreiben?",
                "ACE-Export", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // busy blocks the print button during the write; the finally block resets it even if the
        // write fails.
        busy = true;
        UpdatePrintButton();
        Status.Text = "G-Code und ACE-Druckpaket werden geschrieben …";
        try
        {
            await Task.Run(() => NativeLanPrintPackage.Write(NativePrintFileExport.PackagePath(gcode), gcode, job, profile, project, code, missing.Length != 0));
            Status.Text = "G-Code und ACE-Druckpaket gespeichert · nicht übertragen: " + gcode;
        }
        catch (Exception ex)
        {
            Status.Text = "Export: " + ex.Message;
            MessageBox.Show(this, ex.Message, "ACE-Export", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        finally
        {
            busy = false;
            UpdatePrintButton();
        }
    }

    private void WriteAcePrintFiles(FdmJob job, PrinterProfile profile, FdmMachineCode code, WorkspaceProject project, int[] missing, string gcode, bool overwriteGcode, bool overwritePackage)
        => NativeLanPrintPackage.Write(NativePrintFileExport.PackagePath(gcode), gcode, job, profile, project, code, missing.Length != 0);
}
