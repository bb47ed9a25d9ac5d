/*
 * Implements the event handlers and background steps for the main window's dialogs. A
 * print-confirmation mapper checks each project slot's chosen changer slot and records the
 * assignment that the remap later uses. Import helpers load coloured parts and shift their
 * vertices. Colour clean-up, repair, paint refinement and band painting each do their heavy work
 * off the UI thread and then hand the new mesh and face colours to ReplaceSelected. Smaller
 * helpers build slot descriptions and restore a reported palette as an undoable project change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorlaLix.Core;
namespace DorlaLix.App;

public partial class MainWindow
{
    private sealed partial class PrintConfirmation
    {
        internal void OpenFolderClick(object a, RoutedEventArgs b)
        {
            // If the shell cannot open the folder, the exception text goes to the status bar
            // instead of escaping the click handler.
            try
            {
                System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (global::System.Exception ex)
            {
                files.session.owner.Status.Text = ex.Message;
            }
        }

        internal void RefreshMappingInfo()
        {
            // When the changer is not used, there is nothing to map, so the dialog counts as
            // complete.
            bool allAssigned = !files.session.useAce || mappings.All((row) => row.SelectedIndex.HasValue);
            // Counts distinct target slots, so several project slots sharing one target count
            // once: selections 0, 0, 1, 2 for four project slots give "4 → 3".
            int targetCount = mappings.Where((row) => row.SelectedIndex.HasValue).Select((row) => row.SelectedIndex.Value).Distinct()
                .Count();
            mappingInfo.Text = (allAssigned ? $"{files.session.slots.Length} Projektfächer → {targetCount} ACE-Fächer. Wechsel, Turm und Druckdaten werden bei Umlenkung neu berechnet." : "Bitte alle Zielfächer auswählen.");
            // Both buttons stay disabled until every row has a selection, so Confirm never sees a row
            // without one when the changer is used.
            keepFiles.IsEnabled = allAssigned;
            start.IsEnabled = allAssigned;
        }

        internal void Confirm(bool filesOnly)
        {
            try
            {
                if (files.session.useAce)
                {
                    // The assignment is rebuilt from scratch on each confirm, so a failed earlier
                    // attempt leaves no stale entries behind.
                    this.assignment.Clear();
                    for (int i = 0; i < mappings.Count; i++)
                    {
                        // Row i stands for project slot slots[i], so mappings and slots must keep
                        // the same order and length.
                        AceSlot aceSlot = mappings[i].SelectedSlot();
                        // Rejects a redirect that lacks confirmed performance values; the throw
                        // skips setting DialogResult, so the dialog stays open and the message box
                        // explains why.
                        if (!files.session.owner.PerformanceRemapAllowed(files.session.job, files.session.slots[i], aceSlot.Index))
                        {
                            throw new InvalidOperationException("Für ein umgeleitetes Fach fehlen passende bestätigte Leistungswerte. Bitte das Modell diesem Fach zuordnen und neu slicen.");
                        }
                        this.assignment.Add(files.session.slots[i], aceSlot.Index);
                    }
                }
                // Set before DialogResult, so it is already stored by the time the dialog closes
                // and the caller reads it.
                this.keepOnly = filesOnly;
                confirmation.DialogResult = true;
            }
            catch (global::System.Exception ex)
            {
                MessageBox.Show(confirmation, ex.Message, "Druckfreigabe", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        internal void MappingChanged(object a, global::System.EventArgs b)
        {
            // Any change of selection recomputes the summary text and the button states.
            this.RefreshMappingInfo();
        }

        internal void StartClick(object a, RoutedEventArgs b)
        {
            // Confirms and starts the print.
            this.Confirm(false);
        }

        internal void KeepFilesClick(object a, RoutedEventArgs b)
        {
            // Confirms but only writes the files.
            this.Confirm(true);
        }

        internal FdmAceRemapResult RemapForAce()
        {
            // Reads the assignment that Confirm filled, so it is only meaningful after a successful
            // confirm.
            return FdmAceRemap.Apply(files.session.job, files.session.project, files.session.profile, assignment, files.session.remapTower, files.session.remapMatrix);
        }

        internal NativeLanPrintClient.AcePrintTarget ToAceTarget(int slot)
        {
            // Pairs the project's colour for this slot with the slot the printer reported, which
            // RequireAceSlot has to supply.
            return new NativeLanPrintClient.AcePrintTarget(files.session.project.Palette[slot], NativeLanPrintClient.RequireAceSlot(reportedSlots, slot));
        }
    }

    private sealed class ImportLoad
    {
        public string path;

        public uint[] importPalette;

        public Vector3 offset;

        internal IReadOnlyList<ImportedModel> Load()
        {
            // Loads without a cancellation option, so an import cannot be stopped once it has
            // started.
            return ModelLoader.LoadObjectsWithColors(path, default(global::System.Threading.CancellationToken), importPalette);
        }

        public ImportLoad()
        {
        }
    }

    private sealed class ImportPartShift
    {
        public ImportedModel part;

        public ImportLoad load;

        internal Mesh ShiftedMesh()
        {
            Vector3[] vertices = this.part.Mesh.Vertices;
            // Shifts every vertex by the import offset: an offset of (10, 0, 0) moves (1, 2, 3) to
            // (11, 2, 3). Only the vertices are replaced; the face array is passed on as it is, so
            // face indices stay valid.
            return new Mesh(vertices.Select(v => v + this.load.offset).ToArray(), this.part.Mesh.Faces);
        }

        public ImportPartShift()
        {
        }
    }

    private sealed class ColorCleanupEdit
    {
        public MainWindow owner;

        public SceneObject o;

        internal async Task RunAsync()
        {
            ColorCleanupPreview previewState = new ColorCleanupPreview();
            previewState.edit = this;
            // The palette is copied, so later palette edits in the window do not change the
            // colours the preview draws with.
            previewState.colors = (uint[])owner.palette.Clone();
            previewState.preview = null;
            ColorOptimizationDialog dialog = new ColorOptimizationDialog(owner, owner.camera, o.Mesh, o.Colors, o.OriginalVisual, (float)owner.IslandSize.Value, previewState.BuildPreviewAsync, owner.colorCleanupProtect, owner.colorCleanupAutomatic);
            bool accepted = DialogLayoutStore.ShowDialog(dialog, true).GetValueOrDefault();
            // The dialog's settings are kept and saved even when the user cancels.
            owner.IslandSize.Value = dialog.CleanupSize;
            owner.colorCleanupProtect = dialog.ProtectDetails;
            owner.colorCleanupAutomatic = dialog.AutomaticMode;
            owner.SaveViewSettings();
            if (!accepted)
            {
                return;
            }
            byte[] result = dialog.Result;
            // A null result or one identical to the current colours leaves the scene unchanged and
            // adds no undo step.
            if (result == null || result.SequenceEqual(o.Colors))
            {
                return;
            }
            // Counts faces whose new colour differs from the old one at the same index: [1, 2, 2]
            // against [1, 1, 2] gives 1.
            int changed = result.Where(FaceChanged).Count();
            await owner.ReplaceSelected(o.Mesh, result, null);
            owner.Status.Text = $"Farboptimierung: {changed:N0} Dreiecke geändert · Rückgängig verfügbar.";
        }

        internal bool FaceChanged(byte v, int i)
        {
            return v != this.o.Colors[i];
        }

        public ColorCleanupEdit()
        {
        }
    }

    private sealed class ColorCleanupPreview
    {
        public SolidColorMeshPreview preview;

        public uint[] colors;

        public ColorCleanupEdit edit;

        internal async Task<Model3D> BuildPreviewAsync(byte[] paint, global::System.Threading.CancellationToken ct)
        {
            // The preview is built once on the first request and reused for every later paint
            // variant.
            if (preview == null)
            {
                Vector3[] normals = await edit.owner.compute.FaceNormalsAsync(edit.o.Mesh, ct);
                // Cancellation is checked between stages, so a request superseded during normal
                // computation never builds or returns a model.
                ct.ThrowIfCancellationRequested();
                preview = await Task.Run(() => new SolidColorMeshPreview(edit.o.Mesh, normals, colors, false), ct);
            }
            ct.ThrowIfCancellationRequested();
            Model3D model = await Task.Run(() => preview.Build(paint), ct);
            ct.ThrowIfCancellationRequested();
            return model;
        }

        public ColorCleanupPreview()
        {
        }
    }

    private sealed class RepairEdit
    {
        public MainWindow owner;

        public SceneObject o;

        internal async Task RunAsync()
        {
            RepairPreviewDialog dialog = new RepairPreviewDialog(owner, owner.camera, o.Mesh, o.Colors, BuildPreviewAsync, o.OriginalVisual);
            if (!DialogLayoutStore.ShowDialog(dialog, true).GetValueOrDefault() || dialog.Result == null)
            {
                return;
            }
            // Keeps the current face colours when the repair dialog returns none.
            await owner.ReplaceSelected(dialog.Result, dialog.ResultColors ?? o.Colors, null);
        }

        internal async Task<Model3D> BuildPreviewAsync(Mesh m, byte[] paint)
        {
            // Uses no cancellation token, so a started preview always runs to completion.
            Vector3[] normals = await owner.compute.FaceNormalsAsync(m, global::System.Threading.CancellationToken.None);
            return await BuildColoredVisual(m, normals, paint, (uint[])owner.palette.Clone());
        }

        public RepairEdit()
        {
        }
    }

    private sealed class PaintRefinementEdit
    {
        public SceneObject o;

        public float edge;

        public MainWindow owner;

        internal async Task RunAsync()
        {
            (Mesh m, byte[] c) refined = await Task.Run(Refine);
            // Getting the same mesh instance back means nothing was refined, so nothing is
            // replaced.
            if (ReferenceEquals(refined.m, o.Mesh))
            {
                owner.Status.Text = "Malauflösung unverändert (bereits fein oder Dreieckslimit).";
                return;
            }
            await owner.ReplaceSelected(refined.m, refined.c, null);
            owner.Status.Text = $"Malauflösung: {o.Mesh.Faces.Length:N0} → {refined.m.Faces.Length:N0} Dreiecke";
        }

        internal (Mesh m, byte[] c) Refine()
        {
            return PaintMeshRefinement.Refine(this.o.Mesh, this.o.Colors, this.edge, 1500000);
        }

        public PaintRefinementEdit()
        {
        }
    }

    private sealed class PlanePaintEdit
    {
        public SceneObject o;

        public float z;

        public float thickness;

        public byte slot;

        public MainWindow owner;

        internal async Task RunAsync()
        {
            (Mesh m, byte[] c) painted = await Task.Run(Paint);
            // Getting the same mesh instance back means the band already had the chosen colour.
            if (ReferenceEquals(painted.m, o.Mesh))
            {
                owner.Status.Text = "Ebene bereits in der gewählten Farbe.";
                return;
            }
            await owner.ReplaceSelected(painted.m, painted.c, null);
            owner.Status.Text = $"Ebene eingefärbt · Z = {z:F2} mm · Dicke {thickness:F1} mm · Rückgängig verfügbar";
        }

        internal (Mesh m, byte[] c) Paint()
        {
            return PlanePainting.Paint(this.o.Mesh, this.o.Colors, this.z, this.thickness, this.slot, 4000000);
        }

        public PlanePaintEdit()
        {
        }
    }

    private sealed class AceSlotViewBuilder
    {
        public MainWindow owner;

        public FilamentInventory inventory;

        public string key;

        public string inventoryError;

        internal AceSlotView Build(int i)
        {
            // The printer's report may lack this slot, so reported can be null.
            AceSlot reported = owner.aceSlots.FirstOrDefault((x) => x.Index == i);
            uint slotColor = owner.palette[i];
            // Splits a 0xRRGGBB value into channels: 0xFF8000 gives red 255, green 128, blue 0.
            Color swatch = Color.FromRgb((byte)(slotColor >> 16), (byte)(slotColor >> 8), (byte)slotColor);
            string reportedText = ((reported?.Color is uint reportedColor) ? $"ACE meldet #{reportedColor:X6} · {reported.Material}" : "Keine ACE-Farbe gemeldet");
            FilamentSpool? spool = inventory?.Mounted(key, i);
            // The colour mismatch check runs only when a spool is mounted in the slot.
            bool wrongColor = spool != null && MainWindow.WrongSpoolColor(spool, i, owner.palette);
            string remaining = ((spool == null) ? "Rest ?" : $"~ {spool.RemainingGrams:0.#} g");
            // With no spool, an inventory read error is shown if there was one; otherwise the text
            // says no spool is recorded.
            string spoolText = ((spool == null) ? ((inventoryError == null) ? "Keine Rolle erfasst" : ("Rollenbestand nicht lesbar: " + inventoryError)) : $"{spool.Name} · {spool.Material} · ca. {spool.RemainingGrams:0.#} g Rest" + (wrongColor ? " · Farbabweichung zur Fachfarbe" : ""));
            // The label numbers slots 1 to 4 within a unit, while the tooltip numbers them
            // overall: i = 5 shows "Fach 2" and "Fach 6".
            return new AceSlotView(i, $"Fach {i % 4 + 1}", remaining, new SolidColorBrush(swatch), $"Fach {i + 1} · #{slotColor:X6} · {reportedText}\n{spoolText}\nKlicken: Vorschau-/Malfarbe ändern; Rollenbestand im Filamentmanager.");
        }
    }

    private sealed class LanStatusReporter
    {
        public MainWindow owner;

        public bool quick;

        internal void Report(string message)
        {
            // LAN messages always reach the LAN status line and reach the main status bar only
            // when quick is set.
            owner.LanStatus.Text = message;
            if (quick)
            {
                owner.Status.Text = message;
            }
        }
    }

    private sealed class AcePaletteEdit
    {
        public AceSlot[] result;

        public uint[] colors;

        public LanStatusReporter reporter;

        internal string DescribeSlot(int i)
        {
            AceSlot aceSlot = result.FirstOrDefault((x) => x.Index == i);
            // Splits a flat slot index into unit and slot: i = 5 gives "ACE 2 · Fach 2".
            return $"ACE {i / 4 + 1} · Fach {i % 4 + 1}: " + ((aceSlot?.Color is uint reportedColor) ? $"#{reportedColor:X6} · {aceSlot.Material}" : "keine Farbe gemeldet");
        }

        internal async Task ApplyAsync()
        {
            // The snapshot is taken before the restore, so the state passed to Remember is the one
            // from before the palette change.
            WorkspaceProject before = reporter.owner.Snapshot();
            await reporter.owner.Restore(before with { Palette = colors });
            // Runs only after Restore completes, so a restore that fails adds no undo entry.
            reporter.owner.Remember(before);
        }

        public AcePaletteEdit()
        {
        }
    }

    private sealed partial class CutContourRequestContext
    {
        public CutContourRequest request;

        public MainWindow owner;
    }
}
