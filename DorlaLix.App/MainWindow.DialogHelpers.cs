/*
 * Dialog and preview helpers for the main window, each a small class whose public fields hold the
 * state its handlers work on. The purge editor edits a 64-cell grid of colour-change purge
 * volumes. It offers a reduction that can be undone once, and saves only cells that differ from
 * the defaults or were marked custom, keyed by printer and colour pair. The resin slice dialog
 * slices on a worker thread, refuses to close until that work ends, and then hands the job back to
 * the window. Orientation suggestion and preview planning also compute off the UI thread and
 * report through the window's status text. The cut outline projects world corners to the screen
 * and clips them before drawing, and the layer preview debounces slider moves before rendering
 * again.
 */
using DorlaLix.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    private sealed partial class PurgeMatrixEditor
    {
        internal void Minimal(object a, RoutedEventArgs b)
        {
            try
            {
                // All replacements are computed from the current cell values before any text is
                // changed, so every cell is reduced from its own prior value and not from a value
                // this loop has already written.
                var replacement = new double[64];
                for (int i = 0; i < cells.Length; i++)
                    if (cells[i] is { } textBox)
                        replacement[i] = DorlaLix.Core.FdmPurgeMatrix.MinimalVolume(ParseTransferCell(textBox, i));
                // Text and custom flags are copied before the loop below changes them, so
                // UndoMinimal can restore this exact state.
                previousText = cells.Select(c => c?.Text).ToArray();
                previousCustom = (bool[])wasCustom.Clone();
                for (int i = 0; i < cells.Length; i++)
                    if (cells[i] is { } textBox)
                    {
                        double previous = ParseTransferCell(textBox, i);
                        // A cell becomes custom if the reduction changed its value, and a cell
                        // that was already custom stays custom because of the OR.
                        wasCustom[i] |= replacement[i] != previous;
                        textBox.Text = replacement[i].ToString("0.##", CultureInfo.CurrentCulture);
                        MarkCustomValue(textBox, wasCustom[i] || replacement[i] != defaults.VolumeMm3[i]);
                    }
                // Disabling the button makes the reduction a single step, so the undo snapshot
                // always refers to the values before the one reduction.
                minimal.IsEnabled = false;
                undoMinimal.IsEnabled = true;
                error.Text = "Minimal: ein Drittel der vorherigen Werte. " +
                    "Experimentell; bei Farbverschmutzung oder Materialproblemen Spülmenge erhöhen. " +
                    "Übernehmen mit Speichern.";
            }
            catch (Exception ex) { error.Text = ex.Message; }
        }
        internal void UndoMinimal(object a, RoutedEventArgs b)
        {
            // Without a snapshot from Minimal there is nothing to restore, so the method does
            // nothing.
            if (previousText is null || previousCustom is null) return;
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] is { } textBox)
                {
                    wasCustom[i] = previousCustom[i];
                    textBox.Text = previousText[i];
                    // The colour is recomputed from the restored text, because the restored value
                    // may still differ from the default even when the cell is not custom.
                    MarkCustomValue(textBox, wasCustom[i] || ParseTransferCell(textBox, i) != defaults.VolumeMm3[i]);
                }
            ResetUndo();
            error.Text = "";
        }
        internal void Defaults(object a, RoutedEventArgs b)
        {
            // Loading defaults also clears the reduction state, so a later undo cannot bring back
            // values from before the reset.
            ResetUndo();
            error.Text = "";
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] is { } textBox)
                {
                    // Clearing the flag means Save will skip this cell unless the user edits it
                    // again.
                    wasCustom[i] = false;
                    textBox.Text = defaults.VolumeMm3[i].ToString("0.##", CultureInfo.CurrentCulture);
                    MarkCustomValue(textBox, false);
                }
        }
        internal void Save(object a, RoutedEventArgs b)
        {
            try
            {
                // Existing overrides are kept unless they belong to this printer and their colour
                // pair matches the current colours of the same slots, so only this grid's entries
                // are replaced. The colours are compared after masking to the low 24 bits.
                List<DorlaLix.Core.PurgeOverride> rows = [.. existing.Where(o => o.PrinterKey != key ||
                    o.FromColor != (colors[o.From] & 0xFFFFFF) || o.ToColor != (colors[o.To] & 0xFFFFFF))];
                for (int i = 0; i < cells.Length; i++)
                    if (cells[i] is { } textBox)
                    {
                        double value = ParseTransferCell(textBox, i);
                        // Cells that equal the default and were never marked custom are left out,
                        // so the defaults keep applying to them.
                        if (wasCustom[i] || value != defaults.VolumeMm3[i])
                            rows.Add(new DorlaLix.Core.PurgeOverride(
                                key, i / 8, i % 8, colors[i / 8] & 0xFFFFFF, colors[i % 8] & 0xFFFFFF, value));
                    }
                DorlaLix.Core.FdmPurgeMatrix.Save(MainWindow.PurgeMatrixPath, [.. rows]);
                // The dialog result is set only after the save call returns. A thrown exception
                // skips this line and shows its message in the error text instead.
                dialog.DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        }
    }

    private sealed class PurgeCell
    {
        public TextBox cell = null!;
        public int index;
        public PurgeMatrixEditor editor = null!;

        /// <summary>
        /// The cell is highlighted when it was marked custom, when its text does not parse in the
        /// current culture, or when its value differs from the default. Unparseable input therefore
        /// still stands out.
        /// </summary>
        internal void CellChanged(object a, TextChangedEventArgs b)
        {
            MarkCustomValue(cell, editor.wasCustom[index]
                || !double.TryParse(cell.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
                || value != editor.defaults.VolumeMm3[index]);
        }
    }

    private sealed class ResinSliceDialog
    {
        public CancellationTokenSource cancellation = null!;
        public Button cancel = null!;
        public TextBlock label = null!;
        public bool done;
        public ProgressBar bar = null!;
        public SceneObject[] source = null!;
        public PrinterProfile profile = null!;
        public ResinPrintSettings settings = null!;
        public Progress<int> progress = null!;
        public ResinMaskPreparation.Layout? planned;
        public MainWindow owner = null!;
        public ResinSliceFailure? failure;
        public string? error;
        public Window dialog = null!;

        /// <summary>
        /// Cancellation is only requested here. The dialog stays open until StartSlicing finishes
        /// and closes it.
        /// </summary>
        internal void Cancel()
        {
            cancellation.Cancel();
            cancel.IsEnabled = false;
            label.Text = "Berechnung wird abgebrochen …";
        }
        internal void CancelClick(object a, RoutedEventArgs b)
        {
            Cancel();
        }
        /// <summary>
        /// Until done is set, closing the window is refused and turned into a cancel request, so
        /// the window never closes while the worker is still running.
        /// </summary>
        internal void Closing(object a, CancelEventArgs e)
        {
            if (done) return;
            e.Cancel = true;
            Cancel();
        }
        internal void Report(int n)
        {
            // Late progress updates are dropped after cancel or completion, so they cannot
            // overwrite the cancelling message.
            if (done || cancellation.IsCancellationRequested) return;
            bar.Value = n;
            label.Text = $"Belichtungsmasken · {n} %";
        }
        internal async void StartSlicing(object a, RoutedEventArgs b)
        {
            try
            {
                // The job is stored on the owner before the checks below, and each non-success
                // branch clears it again.
                ResinSliceResult result = await Task.Run(Build);
                owner.resinJob = result.Job;
                // Cancellation is checked first, so a result that arrives after a cancel request
                // is thrown away even if it is complete.
                if (cancellation.IsCancellationRequested)
                    owner.ClearResinJob();
                else if (result.Failure is { } sliceFailure)
                {
                    failure = sliceFailure;
                    owner.ClearResinJob();
                }
                else if (owner.resinJob is not null)
                {
                    owner.resinLayout = result.Layout;
                    owner.resinSlicedObjects = source;
                    owner.resinSlicedProfile = profile;
                    owner.resinSlicedSettings = settings;
                }
            }
            catch (OperationCanceledException) { owner.ClearResinJob(); }
            catch (Exception ex)
            {
                error = ex.Message;
                owner.ClearResinJob();
            }
            finally
            {
                // done is set before Close so the Closing handler lets the window close. busy is
                // released on every path, including failures.
                done = true;
                owner.busy = false;
                dialog.Close();
            }
        }
        internal ResinSliceResult Build()
        {
            // The meshes are taken in source order. A planned layout is passed along when present;
            // when it is null, none is given.
            return ResinSliceEngine.TryBuild(source.Select(o => o.Mesh).ToArray(), profile, settings, progress,
                cancellation.Token, planned);
        }
    }

    private sealed class OrientationSuggestion
    {
        public SceneObject selected = null!;
        public MainWindow owner = null!;
        public PrinterProfile profile = null!;
        public ResinPrintSettings settings = null!;
        public (Vector3, Vector3)[] occupied = null!;

        /// <summary>
        /// Objects are compared by reference, so an object counts as other even if it equals the
        /// selected one.
        /// </summary>
        internal bool IsOther(SceneObject o) => !ReferenceEquals(o, selected);

        internal async Task Apply()
        {
            owner.Status.Text = "Resin · prüfe geeignete Neigungswinkel …";
            // Find runs on the thread pool. Everything after the await, including the message
            // boxes and the scene changes, runs on the UI thread again.
            ResinOrientationPlanner.Result? result = await Task.Run(Find);
            if (result is null)
            {
                owner.Status.Text = "Keine passende Ausrichtung.";
                MessageBox.Show(owner, "Keine geeignete Ausrichtung innerhalb des Bauraums gefunden. " +
                    "Andere Objekte, Raft-Rand und Hubhöhe prüfen.", "Resin · Ausrichtung",
                    MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                return;
            }
            if (MessageBox.Show(owner,
                    $"Vorgeschlagene relative Drehung: X {result.Rotation.X:0}°, Y {result.Rotation.Y:0}°, Z {result.Rotation.Z:0}°.\n\n" +
                    "Die Auswahl berücksichtigt Neigung, Flächen und den verfügbaren Bauraum. " +
                    "Überhänge und Stützen anschließend im Slicing prüfen.\nAusrichtung übernehmen? (Rückgängig möglich.)",
                    "Resin · Ausrichtung", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None)
                != MessageBoxResult.Yes)
            {
                owner.Status.Text = "Ausrichtung unverändert.";
                return;
            }
            // Leaving the FDM preview and dropping the resin job comes before the mesh is
            // replaced, because any existing slice no longer matches the new orientation.
            owner.ExitFdmPreview();
            owner.ClearResinJob();
            // The suggested rotation is appended to the object's existing orientation instead of
            // replacing it, and the colours are carried over unchanged.
            await owner.ReplaceSelected(result.Mesh, selected.Colors,
                ObjectOrientation.Append(selected.Orientation, result.Rotation));
            owner.Fit();
            owner.Status.Text = "Resin-Ausrichtung übernommen · neu slicen.";
        }
        internal ResinOrientationPlanner.Result Find()
        {
            return ResinOrientationPlanner.Find(selected.Mesh, profile, settings, occupied, default);
        }
    }

    private sealed class ResinPreviewPlan
    {
        public MainWindow owner = null!;
        public Mesh[] meshes = null!;
        public PrinterProfile profile = null!;
        public ResinPrintSettings settings = null!;
    }

    private sealed class ResinPreviewPlanning
    {
        public ResinMaskPreparation.Layout? planned;
        public ResinPreviewPlan plan = null!;

        internal async Task PlanAsync()
        {
            plan.owner.Status.Text = "Resin-Druckansicht wird berechnet …";
            // Reported progress is doubled and capped at 100: n = 30 shows 60 %, and n = 70 shows
            // 100 %.
            var progress = new Progress<int>(n =>
                plan.owner.Status.Text = $"Resin-Druckansicht · {Math.Min(100, n * 2)} %");
            ResinPreparationResult result = await Task.Run(() =>
                ResinSliceEngine.TryPlan(plan.meshes, plan.profile, plan.settings, progress, default));
            // On failure, planned stays as it was and only the status text reports the failure
            // message.
            if (result.Layout is null)
            {
                plan.owner.Status.Text = "Resin-Druckansicht: " + result.Failure?.Message;
                return;
            }
            planned = result.Layout;
        }
    }

    private sealed class CutScreenOutline
    {
        public Point3D eye;
        public Vector3D right;
        public Vector3D up;
        public Vector3D forward;
        public Vector3[] corners = null!;
        public double near;
        public double width;
        public double focal;
        public double height;
        public MainWindow owner = null!;

        /// <summary>
        /// Converts a world point into camera space: x along right, y along up, z along forward, each
        /// measured from the eye. z is the depth used for perspective.
        /// </summary>
        internal Point3D Project(Vector3 p)
        {
            Vector3D offset = new Point3D(p.X, p.Y, p.Z) - eye;
            return new Point3D(Vector3D.DotProduct(offset, right), Vector3D.DotProduct(offset, up),
                Vector3D.DotProduct(offset, forward));
        }

        internal void Draw()
        {
            Point3D[] points = corners.Select(Project).ToArray();
            List<Point3D> visible = [];
            // Edges are clipped against the near plane before projecting: each inside vertex is
            // kept, and a crossing point is added where an edge passes the plane.
            for (int i = 0; i < points.Length; i++)
            {
                Point3D a = points[i];
                Point3D b = points[(i + 1) % points.Length];
                bool aInside = a.Z >= near;
                bool bInside = b.Z >= near;
                if (aInside) visible.Add(a);
                if (aInside != bInside)
                {
                    // Example: a.Z = 0.05, b.Z = 2, near = 0.1 gives t = 0.05 / 1.95 ≈ 0.026, a
                    // point just past a on the plane.
                    double t = (near - a.Z) / (b.Z - a.Z);
                    visible.Add(a + (b - a) * t);
                }
            }
            // With fewer than three points left, the outline is entirely behind the near plane or
            // degenerate, so nothing is drawn.
            if (visible.Count < 3) return;
            // Perspective divide by depth, scaled by focal and centred on the canvas. Y is negated
            // because screen y grows downward.
            Point[] screen = visible.Select(p => new Point(width * .5 + p.X * focal / p.Z, height * .5 - p.Y * focal / p.Z))
                .ToArray();
            // Points that are not finite would produce an unusable polygon, so drawing stops here.
            if (screen.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) return;
            List<Point> clipped = [.. screen];
            // Each function measures the distance to one side of a rectangle 3 units larger than
            // the canvas on every side, so the borders of the stroke stay off-screen.
            clipped = ClipPolygon(clipped, p => p.X + 3d);
            clipped = ClipPolygon(clipped, p => width + 3d - p.X);
            clipped = ClipPolygon(clipped, p => p.Y + 3d);
            clipped = ClipPolygon(clipped, p => height + 3d - p.Y);
            if (clipped.Count < 3) return;
            var outline = new PointCollection(clipped);
            // Frozen points and brushes cannot change, which lets both polygons share the same
            // outline.
            outline.Freeze();
            var stroke = new SolidColorBrush(Color.FromRgb(255, 193, 35));
            stroke.Freeze();
            var shadow = new SolidColorBrush(Color.FromArgb(215, 28, 22, 10));
            shadow.Freeze();
            var fill = new SolidColorBrush(Color.FromArgb(38, 255, 193, 35));
            fill.Freeze();
            // The wider dark stroke with the fill is added first so it lies underneath. The
            // narrower bright stroke added next is drawn on top, which gives a dark edge around
            // it.
            owner.cutScreen.Children.Add(new Polygon
            {
                Stretch = Stretch.None, Points = outline, Stroke = shadow, StrokeThickness = 4d,
                StrokeLineJoin = PenLineJoin.Round, Fill = fill
            });
            owner.cutScreen.Children.Add(new Polygon
            {
                Stretch = Stretch.None, Points = outline, Stroke = stroke, StrokeThickness = 2d,
                StrokeLineJoin = PenLineJoin.Round
            });
        }
    }

    private sealed partial class LayerPreview
    {
        public CancellationTokenSource? current;
        public Slider slider = null!;
        public bool resin;
        public CheckBox support = null!;
        public CheckBox skin = null!;
        public CheckBox infill = null!;
        public CheckBox walls = null!;
        public double top;
        public double layer;
        public TextBlock info = null!;
        public int total;
        public Mesh[] meshes = null!;
        public Vector3 lo;
        public double margin;
        public Vector3 hi;
        public PrintSettings settings = null!;
        public double width;
        public double height;
        public bool closed;
        public Image img = null!;
        public DispatcherTimer debounce = null!;

        /// <summary>
        /// Stopping the timer makes each restart fire only once, so one render follows the last
        /// slider move.
        /// </summary>
        internal void DebounceTick(object a, EventArgs b)
        {
            debounce.Stop();
            Render();
        }
        internal void SliderChanged(object a, RoutedPropertyChangedEventArgs<double> b)
        {
            // A running render is cancelled at once, and the restarted timer delays the next one
            // until the slider has been still for a full interval.
            current?.Cancel();
            debounce.Stop();
            debounce.Start();
        }
        /// <summary>
        /// Option toggles render at once, without the debounce timer.
        /// </summary>
        internal void SupportChecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void SupportUnchecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void InfillChecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void InfillUnchecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void SkinChecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void SkinUnchecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void WallsChecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void WallsUnchecked(object a, RoutedEventArgs b)
        {
            Render();
        }
        internal void WindowLoaded(object a, RoutedEventArgs b)
        {
            Render();
        }
        /// <summary>
        /// Stopping the timer and cancelling the current work means no render starts or completes
        /// after the window is gone.
        /// </summary>
        internal void WindowClosed(object a, EventArgs b)
        {
            closed = true;
            debounce.Stop();
            current?.Cancel();
        }
    }
}
