/*
 * Builds the 3D preview of sliced FDM layers as WPF mesh geometry and manages the filament side of
 * a job: editing slot colours, estimating material and purge use, and checking that use against
 * the spools recorded for the selected printer. Wall paths of a layer are scanned first so that
 * shared endpoints can be joined instead of capped; every path then becomes a tube of vertex rings
 * split into meshes by colour key. The palette, the current job, its colour plan and the filament
 * inventory file are shared state. Estimates flow from CurrentMaterialEstimate into StockSummary,
 * which writes the status text.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Timers;
using DorlaLix.Core;
using Window = System.Windows.Window;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Numerics;
using System.Windows.Media.Media3D;

namespace DorlaLix.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns the frozen preview models and a German note for the status line. With all set it
    /// renders layers 0 through index; otherwise it renders only the selected layer. Cancellation
    /// returns (null, "") and skips any partial geometry.
    /// </summary>
    private static (FdmViewPart?, string)
        BuildFdmVisual(
            DorlaLix.Core.FdmJob job, DorlaLix.Core.Mesh[] meshes, int index, bool all, CancellationToken ct,
            bool compact = false, uint[]? displayPalette = null, bool speedColors = false, double speedMax = 1,
            bool bridgeColors = false)
    {
        // Upper bound on positions per MeshGeometry3D. Before a ring is added, the count plus the
        // ring size is checked against it, and SplitGeometry is called when the limit would be
        // passed.
        const int maxGeometryVertices = 60_000;
        var selected = job.Layers[index];
        var note = "";
        (double, double)[] round = {
            (1, 0), (0.70710678, 0.70710678), (0, 1), (-0.70710678, 0.70710678), (-1, 0), (-0.70710678, -0.70710678), (0, -1), (0.70710678, -0.70710678)
        };
        (double, double)[] square = { (1, 1), (-1, 1), (-1, -1), (1, -1) };
        // Meshes are keyed by colour and integer band, so segments of one path whose Key differs
        // go into separate meshes.
        var geometries = new Dictionary<(System.Windows.Media.Color color, int band), MeshGeometry3D>();
        var contour = new MeshGeometry3D(); var group = new Model3DGroup();
        var infillGroup = new Model3DGroup(); var supportGroup = new Model3DGroup();
        var materials = new Dictionary<System.Windows.Media.Color, DiffuseMaterial>();

        // Emits a box for one segment: four corners at top - height and four at top, offset
        // sideways by half the width. For example, from (0,0) to (1,0) with width 0.1 gives side
        // (0,0.05) and corners at y = ±0.05. Near-zero segments add nothing.
        void Bar(MeshGeometry3D mesh, Vector2 from, Vector2 to, double top, double height, double width)
        {
            var direction = to - from;
            if (direction.LengthSquared() < 1e-12f) return;
            direction = Vector2.Normalize(direction);
            var side = new Vector2(-direction.Y, direction.X) * (float)(width * 0.5);
            var fromLeft = from + side;
            var fromRight = from - side;
            var toLeft = to + side;
            var toRight = to - side;
            var first = mesh.Positions.Count;
            mesh.Positions.Add(P(fromLeft, top - height));
            mesh.Positions.Add(P(fromRight, top - height));
            mesh.Positions.Add(P(toRight, top - height));
            mesh.Positions.Add(P(toLeft, top - height));
            mesh.Positions.Add(P(fromLeft, top));
            mesh.Positions.Add(P(fromRight, top));
            mesh.Positions.Add(P(toRight, top));
            mesh.Positions.Add(P(toLeft, top));
            foreach (var offset in BarIndices) mesh.TriangleIndices.Add(first + offset);
        }

        static Point3D P(Vector2 p, double height) => new(p.X, p.Y, height);

        // Sixteen speed bands over 0..speedMax; FdmSegmentColor turns a band back into a speed.
        static int SpeedBandIndex(double speed, double speedMax) => Math.Clamp((int)Math.Round(speed / speedMax * 16), 0, 16);
        // A path with per-point Z has one speed: the highest it plans, else the job speed.
        double Feedrate(FdmPath path) => path.SegmentSpeeds is { Length: > 0 } v ? v.Max() : job.Settings.Speed;

        // The speed legend's gradient: blue, cyan, green, yellow, red from 0 to speedMax.
        System.Windows.Media.Color SpeedColor(double speed)
        {
            System.Windows.Media.Color[] stops = { System.Windows.Media.Color.FromRgb(0x28, 0x5C, 0xFF), System.Windows.Media.Color.FromRgb(0x00, 0xD8, 0xD8),
                System.Windows.Media.Color.FromRgb(0x50, 0xD0, 0x40), System.Windows.Media.Color.FromRgb(0xFF, 0xD4, 0x2A), System.Windows.Media.Color.FromRgb(0xF0, 0x30, 0x25) };
            double position = Math.Clamp(speed / speedMax, 0, 1) * (stops.Length - 1);
            int low = Math.Min((int)position, stops.Length - 2);
            var blend = new ByteBlend { t = position - low };
            var (a, b) = (stops[low], stops[low + 1]);
            return System.Windows.Media.Color.FromRgb(LerpByte(a.R, b.R, ref blend), LerpByte(a.G, b.G, ref blend), LerpByte(a.B, b.B, ref blend));
        }

        // Speed colouring wins; otherwise a path with a slot takes its filament colour, else its kind colour.
        System.Windows.Media.Color KindColor(FdmPathKind kind, int slot, System.Windows.Media.Color speed)
            => speedColors ? speed
                : displayPalette is not null && slot >= 0 && slot < displayPalette.Length
                    ? System.Windows.Media.Color.FromRgb((byte)(displayPalette[slot] >> 16), (byte)(displayPalette[slot] >> 8), (byte)displayPalette[slot])
                    : PathKindColor(kind);

        // One frozen model per mesh, sorted by category: 0 opaque, 1 infill, 2 supports. The material
        // has no back face so BatchFdmBlock can merge it.
        void Bake(MeshGeometry3D geometry, (System.Windows.Media.Color color, int band) geometryKey)
        {
            if (geometry.Positions.Count == 0) return;
            if (!materials.TryGetValue(geometryKey.color, out var material))
            {
                materials[geometryKey.color] = material = new DiffuseMaterial(new SolidColorBrush(geometryKey.color));
                material.Freeze();
            }
            geometry.Freeze();
            var model = new GeometryModel3D(geometry, material);
            model.Freeze();
            (geometryKey.band == 1 ? infillGroup : geometryKey.band == 2 ? supportGroup : group).Children.Add(model);
        }

        // Unit direction that leaves the first point or arrives at the last one, skipping repeated
        // points. For (0,0),(0,0),(2,0) the start gives (1,0). It returns Vector2.Zero when every
        // point coincides.
        Vector2 EndDirection(Vector2[] pts, bool start)
        {
            var anchor = start ? pts[0] : pts[^1];
            for (var n = 1; n < pts.Length; n++)
            {
                var other = start ? pts[n] : pts[pts.Length - 1 - n];
                if (other != anchor) return SafeNormalize(start ? other - anchor : anchor - other);
            }
            return Vector2.Zero;
        }

        // Each layer gets its own join tables, so endpoints only match paths on the same layer.
        for (var k = all ? 0 : index; k <= index; k++)
        {
            var layer = job.Layers[k];
            // First pass over outer and inner walls: it records the direction at each endpoint per
            // (kind, point). JoinEnd later uses these tables to decide whether a wall end meets
            // another wall and needs no cap.
            var incomingDirections = new Dictionary<(FdmPathKind kind, Vector2 point), (Vector2 direction, int count)>();
            var outgoingDirections = new Dictionary<(FdmPathKind kind, Vector2 point), (Vector2 direction, int count)>();
            foreach (var currentPath in layer.Paths)
            {
                if (ct.IsCancellationRequested) return (null, "");
                // Paths with per-point Z and paths with fewer than two points never take part in
                // joins.
                if (currentPath.PointZ != null || currentPath.Points.Length < 2) continue;
                if (currentPath.Kind is not (FdmPathKind.Outer or FdmPathKind.Inner)) continue;
                var points = currentPath.Points;
                var start = EndDirection(points, true);
                var end = EndDirection(points, false);
                // Paths whose points all coincide have no direction and are left out of the join
                // tables.
                if (start == Vector2.Zero || end == Vector2.Zero) continue;
                AccumulateDirection(outgoingDirections, (currentPath.Kind, points[0]), start);
                AccumulateDirection(incomingDirections, (currentPath.Kind, points[^1]), end);
            }

            // A wall end joins when exactly one wall of its kind arrives there and exactly one leaves.
            bool JoinEnd((FdmPathKind, Vector2) end, out Vector2 incoming, out Vector2 outgoing)
            {
                incoming = outgoing = Vector2.Zero;
                if (!incomingDirections.TryGetValue(end, out var a) || !outgoingDirections.TryGetValue(end, out var b) || a.count != 1 || b.count != 1) return false;
                (incoming, outgoing) = (a.direction, b.direction);
                return true;
            }

            foreach (var path in layer.Paths)
            {
                if (ct.IsCancellationRequested) return (null, "");
                var points = path.Points;
                if (points.Length < 2) continue;
                var outer = path.Kind == FdmPathKind.Outer;
                // Outer walls are simplified with half the tolerance of other paths.
                var tolerance = outer ? 0.02f : 0.04f;
                var speedBands = (int[]?)null;
                // Paths with per-point Z are never simplified. With speed colours, every segment
                // gets the same band, computed from the path feedrate.
                if (path.PointZ != null)
                {
                    if (speedColors) speedBands = Enumerable.Range(0, points.Length - 1).Select(s => SpeedBandIndex(Feedrate(path), speedMax)).ToArray();
                }
                else if (!bridgeColors || path.BridgeSegments == null)
                {
                    if (speedColors)
                    {
                        // Each run of segments that share a speed band is simplified on its own,
                        // so band boundaries survive. Example: segment bands A,A,B,B over five
                        // points give runs points[0..3) and points[2..5), and the loop moves s
                        // from 0 to 2 to 4.
                        var merged = new List<Vector2> { points[0] }; var bands = new List<int>();
                        for (var s = 0; s < points.Length - 1;)
                        {
                            ct.ThrowIfCancellationRequested();
                            var band = SpeedBand(s);
                            var end = s + 1;
                            while (end < points.Length - 1 && SpeedBand(end) == band) end++;
                            var run = FdmPreviewPolyline.Simplify(points[s..(end + 1)], tolerance, ct);
                            for (var t = 1; t < run.Length; t++)
                                if (run[t] != merged[^1])
                                {
                                    merged.Add(run[t]);
                                    bands.Add(band);
                                }
                            s = end;
                        }
                        points = merged.ToArray(); speedBands = bands.ToArray();
                    }
                    else points = FdmPreviewPolyline.Simplify(points, tolerance, ct);
                }
                // Simplification can reduce a path below two points.
                if (points.Length < 2) continue;
                // Band of one original segment; a path without planned speeds counts at the job speed.
                int SpeedBand(int segment) => SpeedBandIndex(path.SegmentSpeeds is { } v && segment < v.Length ? v[segment] : job.Settings.Speed, speedMax);
                // Support paths get category 2 so they land in the support group the preview can hide.
                (System.Windows.Media.Color, int) Key(int segment)
                {
                    var colorKey = FdmSegmentColor(path, segment, speedBands, bridgeColors, speedMax, SpeedColor, KindColor);
                    return path.Kind == FdmPathKind.Support ? (colorKey.Color, 2) : colorKey;
                }
                var key = Key(0); if (!geometries.TryGetValue(key, out var g)) geometries[key] = g = new MeshGeometry3D();
                // Cross-section is an octagon for outer walls and a square for all other kinds. Its
                // length is the number of vertices per ring.
                var ring = outer ? round : square;
                int sides = ring.Length;
                // rx is half the extrusion width and rz is half the layer height. zCenter is the
                // middle of the layer below its top Z, so Z 0.6 with height 0.2 gives 0.5. A zero
                // width or height skips the path.
                double rx = path.EffectiveWidth(job.Settings) * 0.5, rz = layer.Height * 0.5;
                var zCenter = layer.Z - rz; if (rx <= 0 || rz <= 0) continue;
                // A path counts as closed only when it has no per-point Z, more than two points
                // and a last point equal to its first. Closed paths are never capped.
                var closed = path.PointZ == null && points[0] == points[^1] && points.Length > 2;
                var startJoin = JoinEnd((path.Kind, points[0]), out var startIn, out var startOut);
                var endJoin = JoinEnd((path.Kind, points[^1]), out var endIn, out var endOut);
                var tube = new FdmTubeState { speedBands = speedBands, points = points, closed = closed, startJoin = startJoin, startIn = startIn, startOut = startOut,
                    endJoin = endJoin, endIn = endIn, endOut = endOut, mesh = g, key = key, ring = ring, rx = rx, rz = rz, zMid = zCenter, sides = sides };
                // A full mesh is baked as it is and its key continues in a fresh one.
                void SplitGeometry() { Bake(g, key); geometries[key] = g = new MeshGeometry3D(); }
                int VertexRing(int i) { tube.mesh = g; tube.key = key; return FdmAddRing(job, k, path, i, ref tube); }
                // Space for two rings is reserved before the first ring is written.
                if (g.Positions.Count + sides * 2 > maxGeometryVertices) SplitGeometry();
                var previous = VertexRing(0);
                // The start cap is dropped when the path is closed or joins another wall. For
                // per-point-Z paths it is also dropped when the layer below has such paths, which
                // the path continues.
                if (!closed && !startJoin && (path.PointZ == null || k == 0 || !job.Layers[k - 1].Paths.Any(p => p.PointZ != null))) { var cap = new TubeCap { g = g, sides = sides }; AddCapTriangles(previous, true, ref cap); }
                for (var i = 1; i < points.Length; i++)
                {
                    if (ct.IsCancellationRequested) return (null, "");
                    // When the colour key changes between segments, drawing moves to that key's
                    // mesh. Ring i-1 is emitted again there because triangle indices only refer to
                    // positions in the same mesh.
                    var currentKey = Key(i - 1);
                    if (currentKey != key)
                    {
                        key = currentKey; if (!geometries.TryGetValue(key, out g)) geometries[key] = g = new MeshGeometry3D();
                        if (g.Positions.Count + sides * 2 > maxGeometryVertices) SplitGeometry();
                        previous = VertexRing(i - 1);
                    }
                    // If the next ring would pass the limit, the mesh is split and the previous
                    // ring is repeated in the new mesh, so the tube stays unbroken.
                    if (g.Positions.Count + sides > maxGeometryVertices)
                    {
                        SplitGeometry();
                        previous = VertexRing(i - 1);
                    }
                    var next = VertexRing(i);
                    // Each ring edge j to j+1, wrapping through the modulo, forms a quad of two
                    // triangles between the previous ring and the next.
                    for (var j = 0; j < sides; j++)
                    {
                        var other = (j + 1) % sides;
                        g.TriangleIndices.Add(previous + j);
                        g.TriangleIndices.Add(previous + other);
                        g.TriangleIndices.Add(next + other);
                        g.TriangleIndices.Add(previous + j);
                        g.TriangleIndices.Add(next + other);
                        g.TriangleIndices.Add(next + j);
                    }
                    previous = next;
                }
                // The end cap mirrors the start-cap rule, using the layer above and treating the
                // last layer as having nothing above it.
                if (!closed && !endJoin && (path.PointZ == null || k + 1 >= job.Layers.Length || !job.Layers[k + 1].Paths.Any(p => p.PointZ != null))) { var cap = new TubeCap { g = g, sides = sides }; AddCapTriangles(previous, false, ref cap); }
            }
        }

        if (all) note = " · Alle Schichten bis zur Auswahl (gerundete Druckbahnen).";
        // An empty selected layer instead shows the model outline at the layer's mid-height. Each
        // cut segment is drawn as dashes, one per step of at most 0.8, each covering 65% of its
        // step. A length of 2 gives 3 steps and a first dash from 0 to 0.65/3 of the segment.
        if (selected.Paths.Length == 0)
        {
            var segments = LayerContours.Intersect(meshes, selected.Z - selected.Height * 0.5, ct);
            // A null intersection result ends the build with no visual.
            if (segments is null) return (null, "");
            foreach (var item in segments)
            {
                if (ct.IsCancellationRequested) return (null, "");
                var delta = item.B - item.A;
                var length = delta.Length();
                if (length <= 0) continue;
                var steps = System.Math.Max(1, (int)System.Math.Ceiling(length / 0.8));
                for (var i = 0; i < steps; i++)
                {
                    var start = item.A + delta * ((float)i / steps);
                    var end = item.A + delta * ((i + 0.65f) / steps);
                    Bar(contour, start, end, selected.Z, 0.06, 0.10);
                }
            }
            note += segments.Length == 0 ? " · Keine Geometrie auf dieser Schicht." : " · Keine Druckbahnen auf gewählter Schicht! Gelb = Rohkontur.";
        }

        // Meshes are baked only after every path has been added, because a mesh can receive rings
        // from many paths.
        foreach (var (geometryKey, geometry) in geometries) { if (ct.IsCancellationRequested) return (null, ""); Bake(geometry, geometryKey); }

        if (contour.Positions.Count > 0) group.Children.Add(Shape(contour, System.Windows.Media.Colors.Yellow));

        // Frozen models are read-only and can be handed to another thread; WPF requires this when
        // the build runs off the UI thread.
        group.Freeze(); infillGroup.Freeze(); supportGroup.Freeze();
        return (new FdmViewPart(group, infillGroup, supportGroup), note);
    }

    private async void AceColor_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds an int slot index open the editor.
        if (sender is Button button && button.Tag is int slot) await EditFilamentColor(slot);
    }

    private async Task EditFilamentColor(int slot)
    {
        // Ignored while busy or for slots outside the palette.
        if (busy || slot < 0 || slot >= palette.Length) return;
        // The printer IP is read before the modal dialog opens, and busy is checked again after it
        // closes.
        var ip = (LanPrinters.SelectedItem as LanPrinter)?.Ip;
        if (!NativeFilamentColorDialog.TryChoose(this, palette[slot], out var selected) || busy) return;
        // The edit works on a copy. The live palette changes only through Restore inside RunEdit,
        // with the prior snapshot passed to Remember afterwards.
        var colors = (uint[])palette.Clone(); colors[slot] = selected;
        if (!colors.SequenceEqual(palette)) await RunEdit(async () =>
        {
            var old = Snapshot();
            await Restore(old with { Palette = colors });
            Remember(old);
        });
        // Reached when the palette now holds the chosen colours, either because the edit was
        // applied or because nothing changed. The slot is then selected and the palette stored as
        // accepted for that printer IP.
        if (colors.SequenceEqual(palette))
        {
            SlotPicker.SelectedIndex = slot;
            if (ip != null) { acceptedPalettes[ip] = (uint[])colors.Clone(); SavePrinterSettings(); }
        }
    }

    private static string FilamentInventoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "filament-inventory.json");

    /// <summary>
    /// Inventory and purge data are keyed per LAN printer IP. Without a selected printer, the
    /// profile name is used instead.
    /// </summary>
    private string FilamentPrinterKey => LanPrinters?.SelectedItem is LanPrinter printer ? "LAN:" + printer.Ip : "Offline:" + Profile.Name;

    private static string SentMaterialPath => Path.Combine(Path.GetDirectoryName(FilamentInventoryPath)!, "last-print-material.json");

    private static Dictionary<string, SentMaterial> LoadSentMaterials()
    {
        // A missing, unreadable or null-deserialising file yields an empty dictionary.
        try { return !File.Exists(SentMaterialPath) ? [] : JsonSerializer.Deserialize<Dictionary<string, SentMaterial>>(File.ReadAllText(SentMaterialPath)) ?? []; }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// The in-memory entry is updated first. The whole dictionary is then written to a temp file
    /// that replaces the archive, so a failed write cannot leave a truncated file. Errors only
    /// change the status text.
    /// </summary>
    private void RememberSentMaterial(string key, string name, FdmMaterialEstimate estimate, uint[] colors, bool ace, FdmTowerReport? tower, Guid?[] spoolIds)
    {
        sentMaterials[key] = new SentMaterial(name, estimate, colors, ace, tower, spoolIds);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SentMaterialPath)!);
            var temp = SentMaterialPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(sentMaterials));
            File.Move(temp, SentMaterialPath, true);
        }
        catch (Exception ex) { Status.Text = "Druckstart bestätigt · Materialarchiv nicht gespeichert: " + ex.Message; }
    }

    /// <summary>
    /// Nine entries: changer slots 0–7 plus slot 8, the direct spool. Any failure returns null
    /// rather than a partial array.
    /// </summary>
    private static Guid?[]? MountedSpoolIds(string key)
    {
        try
        {
            var state = DorlaLix.Core.FilamentInventory.Load(FilamentInventoryPath);
            return Enumerable.Range(0, 9).Select(i => state.Mounted(key, i)?.Id).ToArray();
        }
        catch { return null; }
    }

    private FdmMaterialEstimate? CurrentMaterialEstimate()
    {
        // Feeds other than ACE use the plain estimate without purge data.
        if (!CurrentFdmJob() || filamentEstimate is null) return null;
        if (fdmJob!.Settings.Feed != "ACE") return filamentEstimate;
        if (fdmColorPlan == null)
        {
            // Take(2) is enough to tell whether exactly one slot is used. The pattern matches a
            // single slot from 0 to 7, and such a job needs no purge plan.
            var slots = fdmJob.Layers.SelectMany(l => l.Paths).Select(p => p.Slot).Distinct().Take(2).ToArray();
            if (slots is [>=0 and < 8]) return filamentEstimate;
        }
        if (fdmColorPlan == null) return filamentEstimate with { PurgeError = colorPlanningError ?? "ACE-Bahnfolge nicht geplant." };
        try
        {
            // OrderNeedsReplan is set when the purge volumes used for planning are missing or
            // differ from the current matrix. Any failure becomes a PurgeError on the estimate.
            var matrix = ReadPurgeMatrix(FilamentPrinterKey, palette);
            var purgeEstimate = FdmPurgeEstimate.Calculate(fdmColorPlan, matrix) with { OrderNeedsReplan = plannedPurgeVolumes == null || !plannedPurgeVolumes.SequenceEqual(matrix.VolumeMm3) };
            return filamentEstimate with
            {
                Purge = purgeEstimate
            };
        }
        catch (Exception ex) { return filamentEstimate with { PurgeError = ex.Message }; }
    }

    /// <summary>
    /// Slots 0–7 map to ACE unit slot/4+1 and bay slot%4+1, so slot 5 reads "ACE 2 / Fach 2". Slot
    /// 8 is the direct spool.
    /// </summary>
    private static string SlotName(int slot) => slot == 8 ? "Direkte Spule" : $"ACE {slot / 4 + 1} / Fach {slot % 4 + 1}";

    private static string GramsText(double g) => $"{g:F1} g";

    private static bool WrongSpoolColor(FilamentSpool s, int slot, uint[] colors)
    {
        // Only the low 24 bits of the palette colour are compared. Slot 8 never counts as a
        // mismatch.
        return slot < 8 && s.Color != (colors[slot] & 0xFFFFFF);
    }

    private string StockSummary(DorlaLix.Core.FilamentInventory state, string key, FdmMaterialEstimate? estimate, uint[] colors, FdmTowerReport? tower = null)
    {
        // With no paths, it reports the estimate error only if a job exists and an error was
        // recorded.
        if (estimate is null || !estimate.HasPaths) return CurrentFdmJob() && filamentEstimateError != null ? "Materialschätzung fehlgeschlagen: " + filamentEstimateError : "Filamentbedarf: zuerst slicen.";
        var shortages = 0; var unknown = 0; var mismatch = 0;
        double needed = 0, towerGrams = 0, purgeGrams = 0, purgeBefore = 0;
        for (var slot = 0; slot < estimate.Slots.Length; slot++)
        {
            var volume = estimate.Slots[slot];
            var purgeMm3 = estimate.Purge?.Volume(slot) ?? 0;

            // Slots without path or purge volume are skipped, so empty bays are not counted as
            // missing spools.
            if (volume.TotalMm3 + purgeMm3 <= 0) continue;
            var spool = state.Mounted(key, slot);
            // Unmounted slots fall back to DefaultDensity. A slot is short when the remaining
            // grams are below path plus purge grams.
            var density = spool?.Density ?? DefaultDensity;
            var paths = volume.TotalGrams(density);
            var purge = FilamentVolume.Grams(purgeMm3, density);
            var totalNeeded = paths + purge;
            // needed counts path material only. Tower grams are a subset of it, and purge is added
            // separately to form the total.
            needed += paths;
            towerGrams += FilamentVolume.Grams(volume.TowerMm3, density);
            purgeGrams += purge;
            purgeBefore += FilamentVolume.Grams(estimate.Purge?.OriginalVolume(slot) ?? 0, density);
            if (spool == null) unknown++;
            else
            {
                if (spool.RemainingGrams < totalNeeded) shortages++;
                if (WrongSpoolColor(spool, slot, colors)) mismatch++;
            }
        }
        var text = $"Bahnen ca. {GramsText(needed)}";
        if (towerGrams > 0) text += $" (davon Turmstruktur {GramsText(towerGrams)})";
        if (estimate.Purge is { } p)
            text += $" · Spülen ca. {GramsText(purgeGrams)} (vorher {GramsText(purgeBefore)}) · Gesamt ca. {GramsText(needed + purgeGrams)} · Wechsel {p.OriginalChanges:N0} → {p.PlannedChanges:N0}" +
                (p.DefaultChanges > 0 ? $" · {p.DefaultChanges:N0} Wechsel mit unkalibrierten Vorschlagswerten" : "") +
                (p.UnknownPaths > 0 ? " · Wechsel nur teilweise erfasst" : "") +
                (p.OrderNeedsReplan ? " · Matrix geändert: Reihenfolge und Turmspülbahnen erst nach erneutem Slicen aktuell" : "");
        if (estimate.PurgeError != null) text += " · Spülbedarf unbekannt: " + estimate.PurgeError;
        if (estimate.HasUnknown) text += " + ca. " + GramsText(estimate.Unknown.TotalGrams(DefaultDensity)) + " nicht zugeordnet (PLA-Schätzung)";
        if (shortages > 0) text += $" · ACHTUNG: {shortages} Rolle(n) reichen nicht";
        if (unknown > 0) text += $" · {unknown} benötigte Rolle(n) nicht erfasst";
        if (mismatch > 0) text += $" · {mismatch} Farbabweichung(en)";
        // "Covered" appears only when there is no shortage, unrecorded spool, mismatch, unassigned
        // volume or purge error.
        if (shortages == 0 && unknown == 0 && mismatch == 0 && !estimate.HasUnknown && estimate.PurgeError == null) text += " · Geschätzter Bedarf rechnerisch gedeckt";
        // Tower volumes are converted from mm³ to cm³ by dividing by 1000.
        if (tower != null) text += $" · Turmspülung {tower.PurgeMm3 / 1000.0:F2} cm³, Firmware-Spülmatrix {tower.FirmwareRequestedMm3 / 1000.0:F2} cm³ (angefordert; tatsächliche Abgabe offen)";
        return text + " · Start/Ende nicht eingerechnet.";
    }

    private void UpdateFilamentStockInfo()
    {
        // Before the UI element exists there is nothing to update. Loading or estimating errors
        // are shown in the text instead of being thrown.
        if (JobStockInfo is null) return;
        try
        {
            var estimate = CurrentMaterialEstimate();
            JobStockInfo.Text = StockSummary(DorlaLix.Core.FilamentInventory.Load(FilamentInventoryPath), FilamentPrinterKey, estimate, palette, fdmJob?.TowerReport);
        }
        catch (Exception ex) { JobStockInfo.Text = "Filamentmanager: " + ex.Message; }
    }

    private Window FilamentWindow(Window owner, string title, double width, double height)
    {
        var window = new Window
        {
            Owner = owner,
            Title = title,
            Width = width,
            Height = height,
            MaxHeight = SystemParameters.WorkArea.Height,
            MaxWidth = SystemParameters.WorkArea.Width,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            Background = (System.Windows.Media.Brush)FindResource("PanelBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
        };
        // Copies the main window's resources into the dialog, so its controls use the same styles
        // and brushes.
        foreach (DictionaryEntry entry in Resources) window.Resources[entry.Key] = entry.Value;
        return window;
    }
}
