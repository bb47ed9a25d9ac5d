/*
 * Builds the sliced-print preview panel: the layer and option handlers either re-pick ready cached
 * geometry for the chosen layer or, when colouring changes, throw that geometry away and rebuild
 * the cache. QueueFdmView turns the slider position into a list of cached parts, either one layer
 * or whole blocks plus loose layers, and swaps them into the opaque and transparent overlays. It
 * also fills the layer and motion text. BatchFdmBlock shrinks a block's scene by merging meshes of
 * the same colour, and spends a vertex budget shared across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WpfMediaColor = System.Windows.Media.Color;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    private void UpdateMotionOverlay(FdmJob job, int index)
    {
        SetTravelScreen(job, index);
        var report = job.MotionReport;
        if (report is null || index < 0 || index >= report.Layers.Length) return;
        // The cumulative array is read at index + 1 as the time through this layer, so entry i
        // holds the total before layer i. Subtracting the previous entry leaves this layer's own
        // time.
        var cumulative = FdmPrintTimeEstimate.CumulativeEstimatedPrint(job, Profile);
        var layerEstimated = cumulative[index + 1];
        var singleLayerEstimated = layerEstimated - cumulative[index];
        JobMotionInfo.Text = EstimatedPrintLabel(job, report) +
                             $"Tempo {job.RequestedSpeed ?? job.Settings.Speed} → {job.Settings.Speed} mm/s · Bewegungszeit ca. {MotionDuration(report.TotalSeconds)} · geschätzt bis Schicht {index + 1}: {MotionDuration(layerEstimated)} · Schicht {MotionDuration(singleLayerEstimated)} · Druck {MotionDuration(report.ExtrusionSeconds)} / Fahrten+Z+Rückzug {MotionDuration(report.TotalSeconds - report.ExtrusionSeconds)} · Leerfahrt {report.TravelMm / 1000d:F2} m · {report.Retracts:N0} Rückzüge";
    }
    /// <summary>
    /// Slider moves go through ScheduleFdmView, while option toggles call QueueFdmView at once.
    /// </summary>
    private void JobLayerChanged(object s, RoutedPropertyChangedEventArgs<double> e) { if (fdmPreviewActive) ScheduleFdmView(); }
    private void JobPreviewOptionChanged(object s, RoutedEventArgs e) { QueueFdmView(); }

    private void UpdateFdmColorControls()
    {
        if (JobSpeedColors == null || JobSpeedLegend == null || JobFilamentColors is null || fdmJob is null) return;
        bool bridgeColors = JobBridgeColors?.IsChecked == true;
        // Bridge colouring overrides speed colouring, and filament colouring is offered only when
        // neither is on and some path has a slot of zero or more.
        bool speedColors = JobSpeedColors.IsChecked == true && !bridgeColors;
        JobSpeedColors.IsEnabled = !bridgeColors;
        JobFilamentColors.IsEnabled = !bridgeColors && !speedColors &&
                                      fdmJob.Layers.Any(l => l.Paths.Any(p => p.Slot >= 0));
        JobSpeedLegend.Visibility = speedColors ? Visibility.Visible : Visibility.Collapsed;
        // The legend marks quarter steps of fdmMaxSpeed. A maximum of 200 gives 0 · 50 · 100 · 150
        // · 200 mm/s.
        JobSpeedScale.Text = $"0   ·   {fdmMaxSpeed * .25:0.#}   ·   {fdmMaxSpeed * .5:0.#}   ·   {fdmMaxSpeed * .75:0.#}   ·   {fdmMaxSpeed:0.#} mm/s (geplante Segment-Sollwerte · nicht gemessen)";
    }
    private void JobBridgeColorsChanged(object s, RoutedEventArgs e)
    { if (fdmPreviewActive && fdmJob is not null) { UpdateFdmColorControls(); JobFilamentColorsChanged(s, e); } }

    private void JobSpeedColorsChanged(object s, RoutedEventArgs e)
    { if (fdmPreviewActive && fdmJob is not null) { UpdateFdmColorControls(); JobFilamentColorsChanged(s, e); } }

    private void JobFilamentColorsChanged(object s, RoutedEventArgs e)
    {
        if (!fdmPreviewActive || fdmJob is null) return;
        // Any payload change invalidates meshes, selected-layer geometry and
        // the all-layers block cache. Never update those payloads in place.
        fdmRefreshTimer?.Stop();
        ClearFdmGeometry();
        PrepareFdmView(fdmJob);
    }

    private void QueueFdmView()
    {
        if (!fdmPreviewActive || fdmJob is null) return;
        var cache = fdmViewCache;
        // Does nothing until a cache exists for the current job. The cache build is expected to
        // call back once it is ready.
        if (cache is null || !ReferenceEquals(cache.Job, fdmJob)) return;
        int idx = Math.Clamp((int)JobLayerSlider.Value - 1, 0, cache.Layers.Length - 1);
        bool allLayers = JobAllLayers.IsChecked == true;
        var selectedParts = new List<FdmViewPart>();
        if (allLayers)
        {
            // Whole blocks cover the first blocks × FdmViewBlockSize layers and single layers fill
            // the rest. With a block size of 10 and idx 24, the view uses blocks 0–1 and layers
            // 20–24.
            int selected = idx + 1, blocks = selected / FdmViewBlockSize;
            for (int block = 0; block < blocks; block++) selectedParts.Add(cache.Blocks[block]);
            for (int layer = blocks * FdmViewBlockSize; layer < selected; layer++) selectedParts.Add(cache.Layers[layer]);
        }
        else selectedParts.Add(cache.Layers[idx]);

        void Swap(Model3DGroup overlay, List<Model3D> visible, List<Model3D> next)
        {
            // Keeps the longest shared prefix of identical models and replaces only the tail, so
            // stepping the slider up one layer adds one part and removes nothing. This relies on
            // overlay.Children and the visible list staying in the same order.
            int prefix = 0;
            while (prefix < visible.Count && prefix < next.Count && ReferenceEquals(visible[prefix], next[prefix])) prefix++;
            for (int i = visible.Count - 1; i >= prefix; i--) { overlay.Children.RemoveAt(i); visible.RemoveAt(i); }
            for (int i = prefix; i < next.Count; i++) { overlay.Children.Add(next[i]); visible.Add(next[i]); }
        }

        Swap(fdmOpaque, fdmVisible, selectedParts.Select(part => (Model3D)part.Opaque).ToList());

        // A checkbox that does not exist counts as shown.
        bool showInfill = JobShowInfill?.IsChecked != false, showSupports = JobShowSupports?.IsChecked != false;
        // Typing the list as IEnumerable makes Reverse the LINQ copy rather than List's in-place
        // void Reverse.
        IEnumerable<FdmViewPart> transparentOrder = selectedParts;
        // WPF blends transparent models in draw order. When the camera looks upward, the layers
        // are reversed so the farther ones draw first.
        if (camera.LookDirection.Z > 0) transparentOrder = transparentOrder.Reverse();
        var selectedTransparent = new List<Model3D>();
        foreach (var part in transparentOrder)
        {
            if (showInfill && part.Infill.Children.Count > 0) selectedTransparent.Add(part.Infill);
            if (showSupports && part.Support.Children.Count > 0) selectedTransparent.Add(part.Support);
        }
        Swap(fdmTransparent, fdmTransparentVisible, selectedTransparent);
        UpdateMotionOverlay(cache.Job, idx);
        var shownLayer = cache.Job.Layers[idx];
        // The target speed shown is the calibration speed when it is positive, otherwise the job
        // speed. The calibration stage is shown counting from one.
        JobPreviewInfo.Text = $"Schicht {idx + 1}/{cache.Layers.Length} · Z {shownLayer.Z:F3} mm · {shownLayer.Paths.Length:N0} Bahnen · {cache.Job.Settings.SpeedMode} · Soll {shownLayer.MinPlannedSpeed:0.#}–{shownLayer.MaxPlannedSpeed:0.#}/{(shownLayer.CalibrationSpeed > 0 ? shownLayer.CalibrationSpeed : cache.Job.Settings.Speed)} mm/s · max. Fluss {FdmSliceJob.VolumetricFlow(shownLayer.MaxPlannedSpeed, shownLayer.Height, cache.Job.Settings):0.#} mm³/s · Filament (nominal) {cache.Job.FilamentMm / 1000d:F2} m · {compute.SliceBackend} · Stützen {cache.Job.Settings.Supports} · Brückenplanung {(cache.Job.Settings.EmptyInteriorBridges ? "Ein" : "Aus")} · Geometrie-Cache" + (allLayers ? " · Alle Schichten bis zur Auswahl." : "") + cache.Notes[idx] + $" · Düse {shownLayer.PlannedNozzleTemp} °C · Lüfter {shownLayer.PlannedFanPercent} %" + (shownLayer.CalibrationStage >= 0 ? $" · Kalibrierstufe {shownLayer.CalibrationStage + 1}" + (shownLayer.CalibrationSpeed > 0 ? $" ({shownLayer.CalibrationSpeed} mm/s Soll)" : "") : "") + (cache.Job.Settings.VaseMode ? " · Vasenmodus" : "");
    }

    // Merges the meshes of a block into a few frozen meshes per colour. Blocks
    // that cannot be merged safely or exceed the vertex budget are frozen and
    // returned unchanged.
    private static Model3DGroup BatchFdmBlock(Model3DGroup block, ref int budget, CancellationToken ct)
    {
        // Only meshes inside child groups are collected. Meshes placed directly in the block are
        // not counted.
        var meshes = block.Children.OfType<Model3DGroup>().SelectMany(g => g.Children).OfType<GeometryModel3D>().ToArray();
        long vertices = 0;
        foreach (var m in meshes)
        {
            // Merging needs per-vertex normals and a single solid diffuse colour with no back
            // material. One mesh that fails this keeps the whole block as it is.
            if (m.Geometry is MeshGeometry3D mesh && mesh.Normals.Count == mesh.Positions.Count &&
                m.Material is DiffuseMaterial d && d.Brush is SolidColorBrush && m.BackMaterial is null)
            {
                vertices += mesh.Positions.Count;
                continue;
            }
            block.Freeze();
            return block;
        }
        // The budget is checked before any work, and it is only reduced after a merge finishes. A
        // cancelled or skipped block therefore leaves it unchanged.
        if (meshes.Length < 12 || vertices > budget || vertices > 100_000)
        {
            block.Freeze();
            return block;
        }

        var result = new Model3DGroup();
        foreach (var colour in meshes.GroupBy(m => (((DiffuseMaterial)m.Material).Brush as SolidColorBrush)!.Color))
        {
            var output = new MeshGeometry3D();
            // Every merged mesh of a colour reuses the first mesh's material.
            var material = colour.First().Material;
            void Flush()
            {
                if (output.Positions.Count == 0) return;
                output.Freeze(); var mm = new GeometryModel3D(output, material); mm.Freeze(); result.Children.Add(mm);
                output = new MeshGeometry3D();
            }
            foreach (var m in colour)
            {
                ct.ThrowIfCancellationRequested();
                // An output mesh is flushed before it would pass 60,000 positions. A single mesh
                // larger than that still goes in whole, as its own output.
                var mesh = (MeshGeometry3D)m.Geometry; if (output.Positions.Count + mesh.Positions.Count > 60_000) Flush();
                int offset = output.Positions.Count;
                foreach (var p in mesh.Positions) output.Positions.Add(p);
                foreach (var n in mesh.Normals) output.Normals.Add(n);
                // Indices are shifted by the positions already in the output. A mesh added after
                // 100 positions maps its indices 0–3 to 100–103.
                foreach (int index in mesh.TriangleIndices) output.TriangleIndices.Add(offset + index);
            }
            Flush();
        }
        budget -= (int)vertices;
        result.Freeze();
        return result;
    }
}
