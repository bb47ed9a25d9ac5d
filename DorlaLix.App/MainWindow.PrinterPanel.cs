/*
 * Resolves per-filament speed and flow profiles for slicing, stores calibrated values, and decides
 * whether a job may run from a different filament slot. It also paints colour slabs onto models
 * and previews them under the cursor. On the printer side it lists the eight ACE slots, discovers
 * LAN printers, reads reported slot colours and opens or reuses a monitor dialog. The quick
 * support and printer selectors are kept in sync with the settings. The flags
 * updatingQuickSupports and syncingProfile stop their selection handlers from reacting to
 * programmatic updates, and the disabled state of the LAN buttons marks a network operation in
 * progress.
 */
using Microsoft.Win32;
using DorlaLix.Core;
using System;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Media = System.Windows.Media;
using Win = System.Windows;
using Common = Microsoft.Win32;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serialised as a JSON array so field boundaries stay unambiguous. The IP comes from the
    /// selected LAN printer, else the typed IP, else empty, so switching printers changes the key
    /// and stored profiles stop matching.
    /// </summary>
    private string PerformancePrinterKey => JsonSerializer.Serialize(new[] { Profile.Name, Profile.Model, (LanPrinters?.SelectedItem as LanPrinter)?.Ip ?? PrinterIp?.Text?.Trim() ?? "", FilamentPrinterKey });
    /// <summary>
    /// With a non-ACE feed the result is always the single slot 8. With ACE it holds the distinct
    /// colours painted on all objects, sorted, then the support slot appended when supports are on
    /// and it is unused, limited to 0–7. Example: colours {2,0} with support slot 1 give [0,2,1].
    /// With no items and no support slot the result is empty.
    /// </summary>
    private int[] PerformanceSlots(PrintSettings s)
    {
        if (s.Feed != "ACE") return new[] { FilamentInventory.DirectSlot };
        var used = items.SelectMany(o => o.Colors).Select(c => (int)c).Distinct().OrderBy(c => c).ToList();
        if (s.Supports != "Aus" && s.SupportSlot >= 0 && !used.Contains(s.SupportSlot)) used.Add(s.SupportSlot);
        return used.Where(c => c >= 0 && c < Palette.Size).ToArray();
    }
    /// <summary>
    /// A mounted spool is identified by id, name and material under "Rolle". Otherwise a trimmed
    /// manual name under "Manuell" is used, but only when allowManual is true; if neither applies
    /// there is no key. Feed, nozzle, nozzle temperature and flow percent are part of the key, so
    /// changing any of them misses a stored profile. The inventory is reloaded from disk on every
    /// call.
    /// </summary>
    private FdmPerformanceKey? PerformanceKey(PrintSettings s, int slot, bool allowManual)
    {
        var spool = FilamentInventory.Load(FilamentInventoryPath).Mounted(FilamentPrinterKey, slot);
        string? material = spool != null ? JsonSerializer.Serialize(new[] { "Rolle", spool.Id.ToString(), spool.Name, spool.Material }) :
            allowManual && !string.IsNullOrWhiteSpace(s.PerformanceMaterial) ? JsonSerializer.Serialize(new[] { "Manuell", slot.ToString(), s.PerformanceMaterial.Trim() }) : null;
        return material is null ? null : new FdmPerformanceKey(PerformancePrinterKey, material, s.Feed, s.Nozzle, s.NozzleTemp, s.FlowPercent);
    }
    /// <summary>
    /// Non-null only when exactly one slot is in use; zero or several slots give null.
    /// </summary>
    private FdmPerformanceKey? SinglePerformanceKey(PrintSettings s)
    {
        var slots = PerformanceSlots(s);
        return slots.Length == 1 ? PerformanceKey(s, slots[0], true) : null;
    }
    /// <summary>
    /// Manual filament names count only when a single slot is used. The matches array stays
    /// index-aligned with slots, and null keys are included. The stamp serialises every input to
    /// the lookup, so any change in printer, keys, slots, matched profiles or motion yields a
    /// different stamp.
    /// </summary>
    private PrintSettings ResolvePerformance(PrintSettings s, bool calibration = false)
    {
        var slots = PerformanceSlots(s);
        var used = slots.Select(slot => PerformanceKey(s, slot, slots.Length == 1)).ToArray();
        var stored = FdmPerformanceProfiles.Load(PerformanceProfilesPath);
        var matches = used.Select(key => FdmPerformanceProfiles.Find(stored, key)).ToArray();
        var machine = MachineMotion(s);
        var result = FdmAutomaticSpeedProfiles.Apply(s, Profile.MaxSpeed, matches, machine, !calibration, FdmMachineWriter.Supports(Profile));
        return result with { PerformanceStamp = JsonSerializer.Serialize(new { Printer = PerformancePrinterKey, Keys = used, Slots = slots, Profiles = matches, Motion = machine }) };
    }
    /// <summary>
    /// Fields not being saved keep the existing profile's values or fall back to 0 flow, 0 speed,
    /// 2000 acceleration, 40 corner percent and 200 travel. Speed and travel are capped at
    /// Profile.MaxSpeed; for example, a speed of 600 with a MaxSpeed of 500 stores 500. It throws
    /// InvalidOperationException when no single key exists or when saving a flow of zero or less.
    /// </summary>
    private void StorePerformance(PrintSettings s, bool saveFlow, bool saveSpeed)
    {
        if (!saveFlow && !saveSpeed) return;
        var key = SinglePerformanceKey(s) ?? throw new InvalidOperationException("Bitte ein einfarbiges Modell mit genau einem ACE-Fach wählen und eine Rolle zuordnen oder einen eindeutigen Filamentnamen eingeben. Bei direkter Spule reicht die Filamentzuordnung.");
        var stored = FdmPerformanceProfiles.Load(PerformanceProfilesPath);
        var existing = FdmPerformanceProfiles.Find(stored, key);
        if (saveFlow && s.MaxVolumetricFlow <= 0) throw new InvalidOperationException("Bitte einen tatsächlich kalibrierten Volumenstrom größer 0 einstellen.");
        FdmPerformanceProfiles.Save(PerformanceProfilesPath, new FdmPerformanceProfile(
            key,
            saveFlow ? s.MaxVolumetricFlow : existing?.Flow ?? 0,
            saveSpeed ? Math.Min(s.Speed, Profile.MaxSpeed) : existing?.Speed ?? 0,
            saveSpeed ? s.FastAcceleration : existing?.Acceleration ?? 2000,
            saveSpeed ? s.FastCornerPercent : existing?.CornerPercent ?? 40,
            saveSpeed ? Math.Min(s.TravelSpeed, Profile.MaxSpeed) : existing?.Travel ?? 200,
            DateTime.Now));
    }
    /// <summary>
    /// The same slot is always allowed and calibration jobs are never remapped. Otherwise the
    /// actual slot's stored profile, found without a manual name, is applied to the current process
    /// settings using the job's feed, mode, nozzle, temperature and flow. Remapping passes only if
    /// every resulting limit is at least the job's: flow, speed, both accelerations, travel and the
    /// larger of fast and KobraInterior acceleration.
    /// </summary>
    private bool PerformanceRemapAllowed(FdmJob job, int logicalSlot, int actualSlot)
    {
        if (actualSlot == logicalSlot) return true;
        if (job.Calibration != null) return false;
        var target = job.Settings;
        var lowered = FdmPerformanceProfiles.Find(FdmPerformanceProfiles.Load(PerformanceProfilesPath), PerformanceKey(target, actualSlot, false));
        var s = ReadProcessSettings() with
        {
            Feed = target.Feed,
            SpeedMode = target.SpeedMode,
            Nozzle = target.Nozzle,
            NozzleTemp = target.NozzleTemp,
            FlowPercent = target.FlowPercent
        };
        var limited = FdmAutomaticSpeedProfiles.Apply(s, Profile.MaxSpeed, new[] { lowered }, MachineMotion(target), true, FdmMachineWriter.Supports(Profile));
        return FdmMachineWriter.FlowLimit(limited) >= FdmMachineWriter.FlowLimit(target)
               && limited.Speed >= target.Speed
               && FdmSpeedPlanner.Acceleration(limited) >= FdmSpeedPlanner.Acceleration(target)
               && FdmSpeedPlanner.LateralAcceleration(limited) >= FdmSpeedPlanner.LateralAcceleration(target)
               && limited.TravelSpeed >= target.TravelSpeed
               && Math.Max(limited.FastAcceleration, limited.KobraInteriorAcceleration) >= Math.Max(target.FastAcceleration, target.KobraInteriorAcceleration);
    }
    /// <summary>
    /// Thickness and slot are read on the UI thread before Task.Run because WPF controls cannot be
    /// read from a worker thread. The result is applied inside RunEdit.
    /// </summary>
    async Task PaintPlaneAsync(SceneObject o, float z)
    {
        ClearWand();
        float thickness = (float)PlanePaintThickness.Value;
        byte slot = (byte)SelectedSlot;
        await RunEdit(new PlanePaintEdit { o = o, z = z, thickness = thickness, slot = slot, owner = this }.RunAsync);
    }
    /// <summary>
    /// Draws the slab that a plane paint would colour: two rectangles at the slab's lower and upper
    /// Z over the object's XY bounds. The slab is clipped to the object's Z range; for example,
    /// thickness 2 at hit Z 0.5 with bounds 0–10 gives z0 = 0 and z1 = 1.5. Nothing is drawn while
    /// busy, during a pointer action, without a hit, or when the view has no size.
    /// </summary>
    private void DrawPlanePaintCursor(Point mouse)
    {
        if (busy || pointerAction != PointerAction.None) return;
        var hit = PickObject(mouse);
        if (hit.Item1 is not { } o) return;
        double w = View.ActualWidth, h = View.ActualHeight;
        if (w < 1 || h < 1) return;
        var (lo, hi) = o.Bounds;
        double halfThickness = PlanePaintThickness.Value / 2, z0 = Math.Max(lo.Z, hit.Item2.Z - halfThickness), z1 = Math.Min(hi.Z, hit.Item2.Z + halfThickness);
        // Builds an orthonormal camera basis; up is recomputed from right and forward so it stays
        // perpendicular even if UpDirection is not.
        Vector3D forward = camera.LookDirection; forward.Normalize();
        Vector3D right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
        Vector3D up = Vector3D.CrossProduct(right, forward); up.Normalize();
        // Focal length in pixels from the horizontal field of view in degrees; multiplying by
        // π/360 gives the half-angle in radians. Example: a width of 800 at 90° gives 400.
        double focal = w / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360));
        // Perspective projection of a world point. Points at or behind the near plane, or with
        // non-finite or very large coordinates, return null instead of a degenerate screen point.
        Point? Screen(double x, double y, double z)
        {
            Vector3D v = new Point3D(x, y, z) - camera.Position;
            double depth = Vector3D.DotProduct(v, forward);
            if (depth <= camera.NearPlaneDistance) return null;
            var p = new Point(
                w / 2 + Vector3D.DotProduct(v, right) * focal / depth,
                h / 2 - Vector3D.DotProduct(v, up) * focal / depth);
            return double.IsFinite(p.X) && double.IsFinite(p.Y) && Math.Abs(p.X) < 100000 && Math.Abs(p.Y) < 100000 ? p : null;
        }
        var frame = new SolidColorBrush(SlotColor(SelectedSlot)); frame.Freeze();
        foreach (double z in new[] { z0, z1 })
        {
            var p = new[] { Screen(lo.X, lo.Y, z), Screen(hi.X, lo.Y, z), Screen(hi.X, hi.Y, z), Screen(lo.X, hi.Y, z) };
            // A rectangle with any corner that cannot be projected is skipped whole rather than
            // drawn partially.
            if (p.Any(q => q is null)) continue;
            var pts = new PointCollection(p.Select(q => q!.Value)); pts.Freeze();
            // A wide black stroke under the dashed slot-coloured stroke keeps the frame visible on
            // any background.
            BrushCanvas.Children.Add(new Polygon { Points = pts, Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 3, Fill = System.Windows.Media.Brushes.Transparent });
            BrushCanvas.Children.Add(new Polygon { Points = pts, Stroke = frame, StrokeThickness = 1.6, StrokeDashArray = new() { 5, 3 }, Fill = System.Windows.Media.Brushes.Transparent });
        }
        var label = new Border { Background = new SolidColorBrush(Color.FromArgb(225, 25, 29, 36)), CornerRadius = new(3), Padding = new(5), Child = new TextBlock { Foreground = System.Windows.Media.Brushes.White, Text = $"Z {z0:F2}–{z1:F2} mm" } };
        // Offset 15 px from the cursor and clamped so a label about 150×32 stays inside the view.
        Canvas.SetLeft(label, Math.Clamp(mouse.X + 15, 0, Math.Max(0, w - 150))); Canvas.SetTop(label, Math.Clamp(mouse.Y + 15, 0, Math.Max(0, h - 32)));
        BrushCanvas.Children.Add(label);
    }
    /// <summary>
    /// Shown only for FDM, and only when slots are already known or the feed is ACE.
    /// </summary>
    private void UpdateQuickAceButton()
    {
        if (QuickReadAceButton == null || Printer == null) return;
        QuickReadAceButton.Visibility = Profile.Technology == PrintTechnology.Fdm && (aceSlots.Length > 0 || ReadProcessSettings().Feed == "ACE") ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Rebuilds both four-slot lists, slots 0–3 and 4–7, shown 1-based. An inventory load failure
    /// is caught and the lists are still built, just without spool names.
    /// </summary>
    private void UpdateAceLists()
    {
        UpdateQuickAceButton();
        if (AceList1 == null || AceList2 == null) return;
        FilamentInventory? inventory = null; string? inventoryError = null;
        try { inventory = FilamentInventory.Load(FilamentInventoryPath); } catch (Exception ex) { inventoryError = ex.Message; }
        string key = FilamentPrinterKey;
        // AceSlotViewBuilder builds each slot's view: palette colour, reported ACE colour and the mounted spool.
        AceSlotView View(int i) => new AceSlotViewBuilder { owner = this, inventory = inventory, key = key, inventoryError = inventoryError }.Build(i);
        AceList1.ItemsSource = Enumerable.Range(0, 4).Select(View).ToArray();
        AceList2.ItemsSource = Enumerable.Range(4, 4).Select(View).ToArray();
    }
    /// <summary>
    /// Ignored while busy, for resin, or while another LAN operation holds ReadAceButton disabled.
    /// Both buttons are disabled during the search and re-enabled in finally even after a failure.
    /// The typed IP is passed to discovery.
    /// </summary>
    async void DiscoverPrinters_Click(object sender, RoutedEventArgs e)
    {
        if (busy || Profile.Technology == PrintTechnology.Resin || !ReadAceButton.IsEnabled) return;
        DiscoverPrintersButton.IsEnabled = ReadAceButton.IsEnabled = false;
        try
        {
            LanStatus.Text = "Suche lokale Drucker …";
            var found = await LanDiscovery.Discover(PrinterIp.Text.Trim());
            MergeKnownPrinters(found);
            LanStatus.Text = (found.Length > 0 ? $"{found.Length} Drucker gefunden" : "Kein Drucker antwortet") + $" · {knownPrinters.Count} gespeichert";
        }
        catch (Exception ex) { LanStatus.Text = ex.Message; }
        finally { DiscoverPrintersButton.IsEnabled = ReadAceButton.IsEnabled = true; }
    }
    /// <summary>
    /// Accepts only a private address, taken from the selected printer or the typed IP. Both LAN
    /// buttons stay disabled until finally, whatever the outcome.
    /// </summary>
    async void ReadAce_Click(object sender, RoutedEventArgs e)
    {
        if (busy || Profile.Technology == PrintTechnology.Resin || !ReadAceButton.IsEnabled) return;
        bool quick = sender == QuickReadAceButton;
        // Messages go to the LAN status line, and to the main status bar for the quick button.
        void Report(string text) => new LanStatusReporter { owner = this, quick = quick }.Report(text);
        string ip = (LanPrinters.SelectedItem as LanPrinter)?.Ip ?? PrinterIp.Text.Trim();
        if (!LanDiscovery.Private(ip)) { Report("Bitte lokalen Drucker auswählen oder IP eingeben."); return; }
        ReadAceButton.IsEnabled = false; DiscoverPrintersButton.IsEnabled = false;
        try
        {
            Report("ACE wird ausgelesen …");
            var result = await AceLanClient.Read(ip);
            // The workspace may have become busy during the await; in that case the result is
            // dropped rather than applied.
            if (busy) { Report("Arbeitsplatz beschäftigt; bitte erneut übernehmen."); return; }
            aceSlots = result; UpdateAceLists(); RememberAce(ip, result);
            // The proposed palette copies the current one and overwrites only the slots that
            // reported a colour, indexed by slot.
            var colors = (uint[])palette.Clone();
            foreach (var slot in result)
                if (slot.Color is { } color) colors[slot.Index] = color;
            Report($"ACE erkannt · {result.Count(x => x.Color != null)} von 8 Fächern mit Farbe");
            // Hex is built from the low 24 bits; for example, 0x00FF8000 shows as FF8000.
            string msg = string.Join("\n", Enumerable.Range(0, Palette.Size).Select(i => $"Fach {i+1}: {MaterialCatalog.Name(colors[i])} · 0x{(colors[i]>>16)&255:X2}{(colors[i]>>8)&255:X2}{colors[i]&255:X2}"));
            if (result.Any(x => x.Color != null) && MessageBox.Show(this, $"{msg}\n\nGemeldete Farben übernehmen? Vorhandene Modellfarben werden entsprechend der Slot-Zuordnung angezeigt.", "ACE-Filamente", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The palette change is one undoable project edit.
                await RunEdit(new AcePaletteEdit { result = result, colors = colors, reporter = new LanStatusReporter { owner = this, quick = quick } }.ApplyAsync);
                // The palette is remembered for this IP and settings are saved only when the
                // current palette equals the proposed colours after the edit run.
                if (palette.SequenceEqual(colors))
                {
                    acceptedPalettes[ip] = (uint[])colors.Clone();
                    SavePrinterSettings();
                }
            }
        }
        catch (Exception ex) { Report("ACE-Abfrage: " + ex.Message); }
        finally { ReadAceButton.IsEnabled = true; DiscoverPrintersButton.IsEnabled = true; }
    }
    void PrinterMonitor_Click(object sender, RoutedEventArgs e)
    {
        // Resin printers open a separate network dialog; FDM requires a private IP.
        if (Profile.Technology == PrintTechnology.Resin) { OpenResinNetwork(); return; }
        string ip = (LanPrinters.SelectedItem as LanPrinter)?.Ip ?? PrinterIp.Text.Trim();
        if (!LanDiscovery.Private(ip))
        {
            MessageBox.Show(this, "Bitte in den Druckereinstellungen einen lokalen Drucker auswählen oder seine IP eintragen.", "Druckerüberwachung", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        OpenPrinterMonitor(ip);
    }
    /// <summary>
    /// A passed plan becomes the remembered plan for that IP, and later calls without a plan reuse
    /// it only for the same IP. A dialog already open for this address is updated, restored and
    /// activated instead of recreated. The Closed handler clears the field only while it still
    /// points to that dialog, so closing a replaced dialog cannot null out its successor.
    /// </summary>
    void OpenPrinterMonitor(string ip, PrinterSpeedPlan? plan = null)
    {
        if (plan != null) { lastMonitorPlan = plan; lastMonitorIp = ip; }
        var speedPlan = lastMonitorIp == ip ? lastMonitorPlan : null;
        if (printerMonitor?.Address == ip)
        {
            printerMonitor.SetSpeedPlan(speedPlan);
            if (printerMonitor.WindowState == WindowState.Minimized) printerMonitor.WindowState = WindowState.Normal;
            printerMonitor.Activate();
            return;
        }
        printerMonitor?.Close();
        printerMonitor = new PrinterMonitorDialog(ip, speedPlan) { Owner = this };
        var dialog = printerMonitor;
        dialog.Closed += (_, _) => { if (printerMonitor == dialog) printerMonitor = null; };
        DialogLayoutStore.Show(dialog);
    }
    /// <summary>
    /// The flag makes QuickSupports_Changed ignore the programmatic selection, and it is reset in
    /// finally even on the early null return. The selection shows Effective() supports, and the
    /// combo is disabled in hollow or vase mode. Language is reapplied so the new tooltip is
    /// translated.
    /// </summary>
    private void UpdateQuickSupports(PrintSettings? settings)
    {
        if (QuickSupports == null) return;
        updatingQuickSupports = true;
        try
        {
            QuickSupportPanel.Visibility = settings == null ? Visibility.Collapsed : Visibility.Visible;
            if (settings == null) return;
            QuickSupports.ItemsSource ??= new[] { "Aus", "Automatisch", "Nur Druckbett" };
            QuickSupports.SelectedItem = settings.Effective().Supports;
            QuickSupports.IsEnabled = !settings.HollowMode && !settings.VaseMode;
            QuickSupports.ToolTip = settings.HollowMode ? "Hohlraum: automatische Baumstützen innen und außen."
                : settings.VaseMode ? "Vasenmodus: Stützen aus."
                : "Druckeinstellung: Aus erzeugt keine Stützen. Änderungen erfordern erneutes Slicen.";
            if (IsLoaded && UiLanguage.English) UiLanguage.Apply(this);
        }
        finally { updatingQuickSupports = false; }
    }
    /// <summary>
    /// Skips programmatic changes, busy state, non-FDM printers, hollow or vase mode, and unchanged
    /// values. Saving also clears AvoidBridges, and on failure the combo is reset to the unsaved
    /// settings.
    /// </summary>
    private void QuickSupports_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updatingQuickSupports || busy || Profile.Technology != PrintTechnology.Fdm || QuickSupports.SelectedItem is not string supports) return;
        var settings = ReadProcessSettings();
        if (settings.HollowMode || settings.VaseMode || settings.Supports == supports) return;
        try
        {
            SaveProcessSettings(settings with { Supports = supports, AvoidBridges = false });
            Status.Text = "Stützstruktur geändert. Bitte neu slicen.";
        }
        catch (Exception ex)
        {
            UpdateQuickSupports(settings);
            Status.Text = "Druckeinstellungen: " + ex.Message;
        }
    }
    private void UpdatePrinterParameterSummary()
    {
        if (ProfileInfo == null) return;
        // Layer is shown in µm; for example, 0.05 mm shows as 50 µm.
        if (Profile.Technology == PrintTechnology.Resin)
        {
            UpdateQuickSupports(null);
            var resin = ReadResinSettings();
            ProfileInfo.Text = $"Schicht: {resin.Layer * 1000:0.##} µm\nBelichtung: {resin.ExposureSeconds:0.##} s\nHub: {resin.LiftSpeed:0.##} mm/min";
            ProfileInfo.ToolTip = "Aktuell eingestellte Resin-Druckparameter.";
            return;
        }
        var current = ReadProcessSettings(); UpdateQuickSupports(current);
        // Automatic targets serve as the fallback; the fully resolved profile replaces them when
        // resolving succeeds, and any exception keeps the fallback.
        var effective = FdmAutomaticSpeedProfiles.Targets(current, Profile.MaxSpeed);
        try { effective = ResolvePerformance(current.Effective()); } catch { }
        ProfileInfo.Text = $"{effective.SpeedMode} · {effective.Speed} mm/s\nSchicht: {effective.Layer:0.00#} mm\nDüse: Ø {effective.Nozzle:0.0#} mm";
        ProfileInfo.ToolTip = "Wirksames Profiltempo, Schichthöhe und Düsendurchmesser. Die tatsächlich geplante Geschwindigkeit hängt von Geometrie, Material und Maschinenlimits ab.";
    }
    /// <summary>
    /// syncingProfile stops QuickPrinter_Changed from reacting to the assignment. The selection
    /// matches by name and is null when no profile matches.
    /// </summary>
    private void SyncQuickPrinter()
    {
        if (QuickPrinter == null || Printer == null || syncingProfile) return;
        syncingProfile = true;
        try
        {
            QuickPrinter.ItemsSource = configuredProfiles;
            QuickPrinter.SelectedItem = configuredProfiles.FirstOrDefault(p => p.Name == Profile.Name);
        }
        finally { syncingProfile = false; }
    }
    /// <summary>
    /// While busy or during a LAN operation the quick selector reverts to the current profile.
    /// Otherwise any FDM preview is exited and the switch is delegated by selecting the profile in
    /// the main Printer selector.
    /// </summary>
    private void QuickPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (syncingProfile || QuickPrinter.SelectedItem is not PrinterProfile selected || Printer == null) return;
        if (busy || !DiscoverPrintersButton.IsEnabled || !ReadAceButton.IsEnabled)
        {
            SyncQuickPrinter();
            return;
        }
        if (selected == Profile) return;
        if (fdmPreviewActive) ExitFdmPreview();
        Printer.ItemsSource = configuredProfiles;
        Printer.SelectedItem = selected;
    }
}
