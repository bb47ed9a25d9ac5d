/*
 * Keeps the printer list, per-profile LAN addresses and cached slot data in step across the
 * window's controls, in-memory dictionaries and a JSON file under local application data.
 * RestorePrinterSettings must run first, because saving and profile switching do nothing until it
 * sets printerSettingsReady. The restoringPrinters flag is raised around every change the code
 * makes to the LAN list, so SavedPrinterChanged and SavePrinterSettings ignore those changes; each
 * such block is followed by one explicit save. Filament and resin process settings are stored per
 * printer profile, and project settings take precedence when the project belongs to the active
 * profile.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Interop;
using DorlaLix.Core;

namespace DorlaLix.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Stores the address of the previously active profile, taking the selected known printer's
    /// address or else the typed text. Only FDM profiles are mapped, and an address that
    /// LanDiscovery.Private rejects removes the mapping. Because activeProfileForLan still names
    /// the old profile here, callers must run this before updating that field.
    /// </summary>
    private void RememberCurrentProfileLan()
    {
        if (activeProfileForLan is null || configuredProfiles.FirstOrDefault(p => p.Name == activeProfileForLan) is not { Technology: PrintTechnology.Fdm })
            return;
        string ip = (LanPrinters.SelectedItem as LanPrinter)?.Ip ?? PrinterIp.Text.Trim();
        if (LanDiscovery.Private(ip))
            profileLan[activeProfileForLan] = ip;
        else
            profileLan.Remove(activeProfileForLan);
    }

    /// <summary>
    /// Returns early when the profile is unchanged, so repeated selection events cost only
    /// SyncQuickPrinter. The save sits after the finally block because inside it restoringPrinters
    /// would make SavePrinterSettings return without writing.
    /// </summary>
    private void SwitchProfileLan()
    {
        SyncQuickPrinter();
        if (!printerSettingsReady || restoringPrinters || activeProfileForLan == Profile.Name) return;
        RememberCurrentProfileLan();
        activeProfileForLan = Profile.Name;
        restoringPrinters = true;
        try
        {
            // A profile with no stored address yields null, which leaves the LAN list unselected
            // (no fallback) and the text box empty.
            string? ip = profileLan.GetValueOrDefault(Profile.Name);
            SetKnownPrinterList(ip, false);
            PrinterIp.Text = ip ?? "";
            ShowCachedAce();
        }
        finally { restoringPrinters = false; }
        SavePrinterSettings();
    }

    /// <summary>
    /// Built-in default profiles are refused for editing. On edit, process settings are copied to
    /// the new name first, and a failure there returns before the profile list changes. The
    /// project-settings owner and the LAN address then follow the new name; the old name's LAN
    /// entry stays in profileLan.
    /// </summary>
    private void AddOrEditPrinter(Window owner, bool edit, Action refresh)
    {
        if (busy) return;
        PrinterProfile? old = edit ? Profile : null;
        if (old is not null && Profiles.Defaults.Any(p => p.Name == old.Name))
        {
            MessageBox.Show(owner, "Vorinstallierte Profile bleiben unverändert. Bitte als neuen Drucker hinzufügen.", "Drucker"); return;
        }
        var dlg = new PrinterProfileDialog(owner, configuredProfiles, old, Profile.Technology);
        PrinterProfile? p = DialogLayoutStore.ShowDialog(dlg) == true ? dlg.Result : null;
        if (p is null) return;
        if (old is not null)
        {
            try { PrinterProcessSettingsStore.CopyOnRename(ProcessSettingsDirectory, old, p); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Druckparameter übernehmen"); return; }
            if (projectSettingsPrinter == old.Name) projectSettingsPrinter = p.Name;
            if (profileLan.TryGetValue(old.Name, out var lan)) profileLan[p.Name] = lan;
        }
        // Editing replaces the entry matched by the old name and keeps its position; adding
        // appends it at the end.
        configuredProfiles = old is null ? configuredProfiles.Append(p).ToArray()
            : configuredProfiles.Select(x => x.Name == old.Name ? p : x).ToArray();
        Printer.ItemsSource = configuredProfiles;
        Printer.SelectedItem = p;
        refresh();
        SyncQuickPrinter();
        SavePrinterSettings();
    }

    private void RemovePrinterProfile(Window owner, Action refresh)
    {
        // Does nothing while busy or while the read or discovery button is disabled. Built-in
        // defaults cannot be removed.
        if (busy || !ReadAceButton.IsEnabled || !DiscoverPrintersButton.IsEnabled) return;
        PrinterProfile old = Profile;
        if (Profiles.Defaults.Any(p => p.Name == old.Name)) return;
        if (MessageBox.Show(owner, $"Drucker „{old.Name}“ aus der Druckerauswahl entfernen? Gespeicherte Projekte, Rollenbestände und Kalibrierungen werden nicht gelöscht.", "Drucker entfernen",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        configuredProfiles = configuredProfiles.Where(p => p.Name != old.Name).ToArray();
        profileLan.Remove(old.Name);
        // Selection moves to the first remaining profile with the removed profile's technology;
        // First throws if none is left.
        PrinterProfile p = configuredProfiles.First(x => x.Technology == old.Technology);
        Printer.ItemsSource = configuredProfiles;
        Printer.SelectedItem = p;
        refresh();
        SyncQuickPrinter();
        SavePrinterSettings();
    }

    /// <summary>
    /// For example, on Windows this resolves to the DorlaLix folder under the local application data
    /// folder, with the file printers.json.
    /// </summary>
    private static string PrinterSettingsPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "printers.json");

    /// <summary>
    /// Runs once; later calls return immediately. The finally block always marks settings ready,
    /// records the active profile, migrates process settings and subscribes SavedPrinterChanged
    /// last, so restoring raises no saves of its own.
    /// </summary>
    private void RestorePrinterSettings()
    {
        if (printerSettingsReady) return;
        restoringPrinters = true;
        try
        {
            if (File.Exists(PrinterSettingsPath) && JsonSerializer.Deserialize<PrinterSettings>(File.ReadAllText(PrinterSettingsPath)) is { } data)
            {
                // Saved printers are kept only when their address passes LanDiscovery.Private.
                foreach (SavedPrinter saved in data.Printers ?? [])
                    if (saved?.Printer is { } printer && LanDiscovery.Private(printer.Ip))
                    {
                        knownPrinters[printer.Ip] = printer;
                        // Slots are kept only with an index from 0 to 7 and a color that is null
                        // or fits in 24 bits; the first slot wins for each index. For example,
                        // indexes 2, 2 and 9 leave just the first index-2 slot.
                        cachedAce[printer.Ip] = [.. (saved.Slots ?? []).Where(s => s is not null && s.Index is >= 0 and < Palette.Size && s.Color is null or <= 16777215u)
                            .GroupBy(s => s.Index).Select(g => g.First())];
                        // A saved palette is accepted only with exactly eight entries, all fitting
                        // in 24 bits.
                        if (saved.AcceptedPalette is { Length: Palette.Size } palette && palette.All(c => c <= 16777215))
                            acceptedPalettes[printer.Ip] = palette;
                    }
                configuredProfiles = PrinterProfileCatalog.Merge(data.ConfiguredProfiles);
                if (data.ProfileLan is not null)
                    foreach (var assignment in data.ProfileLan)
                        if (LanDiscovery.Private(assignment.Value)) profileLan[assignment.Key] = assignment.Value;
                Printer.ItemsSource = configuredProfiles;
                // Falls back to configuredProfiles[0] when the saved profile name no longer
                // exists.
                PrinterProfile selected = configuredProfiles.FirstOrDefault(p => p.Name == data.Profile) ?? configuredProfiles[0];
                Printer.SelectedItem = selected;
                // The profile's own address takes priority over the last selected address. If the
                // profile maps to one address and SelectedIp holds another, the profile's address
                // is selected.
                string? preferred = profileLan.GetValueOrDefault(selected.Name) ?? data.SelectedIp;
                SetKnownPrinterList(preferred, false);
                PrinterIp.Text = preferred ?? "";
                // Writes the chosen address back, so the profile keeps it even when it came from
                // SelectedIp.
                if (LanDiscovery.Private(preferred ?? "")) profileLan[selected.Name] = preferred!;
                // The saved palette replaces the current one only while no items are loaded. It is
                // cloned so that later edits don't change the cached array.
                if (LanPrinters.SelectedItem is LanPrinter current && acceptedPalettes.TryGetValue(current.Ip, out uint[]? restoredPalette) && items.Count == 0)
                {
                    palette = (uint[])restoredPalette.Clone();
                    RefreshPalette();
                }
            }
            // Runs even when there is no file, so the status text matches the selection, which may
            // be empty.
            ShowCachedAce();
        }
        catch (Exception ex) { LanStatus.Text = $"Druckereinstellungen konnten nicht geladen werden: {ex.Message}"; }
        finally { restoringPrinters = false; printerSettingsReady = true; activeProfileForLan = Profile.Name; MigrateProcessSettings(); SyncQuickPrinter(); UpdatePrinterTechnology(); LanPrinters.SelectionChanged += SavedPrinterChanged; }
    }

    /// <summary>
    /// Printers are sorted by model, then by address. If none matches preferred, useFallback
    /// selects the first printer; if it is false, the selection is cleared, as it is for a null
    /// preferred.
    /// </summary>
    private void SetKnownPrinterList(string? preferred, bool useFallback = true)
    {
        LanPrinter[] ordered = [.. knownPrinters.Values.OrderBy(p => p.Model).ThenBy(p => p.Ip)];
        LanPrinters.ItemsSource = ordered;
        LanPrinters.SelectedItem = ordered.FirstOrDefault(p => p.Ip == preferred) ?? (useFallback ? ordered.FirstOrDefault() : null);
    }

    /// <summary>
    /// Adds or updates discovered printers by address. The existing selection is kept; if nothing
    /// was selected, the first found printer is selected.
    /// </summary>
    private void MergeKnownPrinters(LanPrinter[] found)
    {
        string? current = (LanPrinters.SelectedItem as LanPrinter)?.Ip;
        restoringPrinters = true;
        try
        {
            foreach (LanPrinter printer in found) knownPrinters[printer.Ip] = printer;
            SetKnownPrinterList(current ?? found.FirstOrDefault()?.Ip);
            ShowCachedAce();
        }
        finally { restoringPrinters = false; }
        SavePrinterSettings();
    }

    /// <summary>
    /// Caches freshly read slots for the address. An unknown address gets a new entry built from
    /// the address and the active profile name, and that entry is then selected.
    /// </summary>
    private void RememberAce(string ip, AceSlot[] slots)
    {
        cachedAce[ip] = slots;
        if (!knownPrinters.ContainsKey(ip)) knownPrinters[ip] = new LanPrinter(ip, Profile.Name);
        restoringPrinters = true;
        try { SetKnownPrinterList(ip); }
        finally { restoringPrinters = false; }
        SavePrinterSettings();
    }

    /// <summary>
    /// Subscribed only at the end of restoring, and skips selection changes made by code while
    /// restoringPrinters is set.
    /// </summary>
    private void SavedPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (restoringPrinters) return;
        ShowCachedAce();
        SavePrinterSettings();
    }

    /// <summary>
    /// The status text separates three cases: no printer selected, a printer without cached slots,
    /// and cached slots that were not checked live.
    /// </summary>
    private void ShowCachedAce()
    {
        aceSlots = LanPrinters.SelectedItem is LanPrinter p && cachedAce.TryGetValue(p.Ip, out var slots) ? slots : [];
        UpdateAceLists();
        LanStatus.Text = LanPrinters.SelectedItem is null ? "Offline · manuelle Filamentfarben" :
            aceSlots.Length == 0 ? "Drucker gespeichert · ACE noch nicht ausgelesen" : "Gespeicherte ACE-Daten · nicht live geprüft";
    }

    /// <summary>
    /// Does nothing before restoring completes or during changes made by code. For FDM profiles the
    /// current address is remembered first, so profileLan in the file is current. Every known
    /// printer is written with its cached slots (empty if none) and its accepted palette (null if
    /// none).
    /// </summary>
    private void SavePrinterSettings()
    {
        if (!printerSettingsReady || restoringPrinters) return;
        try
        {
            if (Profile.Technology == PrintTechnology.Fdm) RememberCurrentProfileLan();
            var data = new PrinterSettings(Profile.Name, (LanPrinters.SelectedItem as LanPrinter)?.Ip,
                [.. knownPrinters.Values.Select(p => new SavedPrinter(p, cachedAce.GetValueOrDefault(p.Ip) ?? [], acceptedPalettes.GetValueOrDefault(p.Ip)))],
                configuredProfiles, profileLan);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrinterSettingsPath)!);
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous file intact.
            string tmp = PrinterSettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, PrinterSettingsPath, true);
        }
        catch (Exception ex) { LanStatus.Text = $"Druckereinstellungen konnten nicht gespeichert werden: {ex.Message}"; }
    }

    private static string ProcessSettingsDirectory => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix");

    /// <summary>
    /// Returns the active profile when its technology matches, otherwise the first configured
    /// profile of that technology; First throws if there is none.
    /// </summary>
    private PrinterProfile ProcessPrinter(PrintTechnology tech) => Profile.Technology == tech ? Profile
        : configuredProfiles.First(p => p.Technology == tech);

    /// <summary>
    /// Project settings apply only when the project was saved for the active profile and holds
    /// settings of that kind.
    /// </summary>
    private bool UsesProjectProcess => projectSettingsPrinter == Profile.Name && projectProcessSettings is not null;
    private bool UsesProjectResin => projectSettingsPrinter == Profile.Name && projectResinSettings is not null;

    /// <summary>
    /// Each technology is migrated separately, so a failure for one still lets the other run;
    /// errors are shown in the status line.
    /// </summary>
    private void MigrateProcessSettings()
    {
        foreach (PrintTechnology tech in new[] { PrintTechnology.Fdm, PrintTechnology.Resin })
            try { PrinterProcessSettingsStore.MigrateLegacy(ProcessSettingsDirectory, ProcessPrinter(tech)); } catch (Exception ex) { Status.Text = $"Druckparameter-Migration: {ex.Message}"; }
    }

    private PrintSettings ReadPrinterProcessSettings()
    {
        // On failure this falls back to a default-constructed PrintSettings.
        try { return PrinterProcessSettingsStore.LoadFdm(ProcessSettingsDirectory, ProcessPrinter(PrintTechnology.Fdm)); }
        catch (Exception ex) { Status.Text = $"Druckeinstellungen konnten nicht geladen werden: {ex.Message}"; return new(); }
    }

    private ResinPrintSettings ReadPrinterResinSettings()
    {
        // On failure this falls back to the preset for the resin profile.
        try { return PrinterProcessSettingsStore.LoadResin(ProcessSettingsDirectory, ProcessPrinter(PrintTechnology.Resin)); }
        catch (Exception ex) { Status.Text = $"Resin-Einstellungen: {ex.Message}"; return ResinProcessPresets.For(ProcessPrinter(PrintTechnology.Resin)).Settings; }
    }

    private PrintSettings ReadProcessSettings() => UsesProjectProcess ? projectProcessSettings! : ReadPrinterProcessSettings();
    private ResinPrintSettings ReadResinSettings() => UsesProjectResin ? projectResinSettings! : ReadPrinterResinSettings();

    /// <summary>
    /// Always writes to the per-printer store, and also replaces the project copy when project
    /// settings are in use. A sliced FDM job whose settings no longer match is discarded together
    /// with its preview cache.
    /// </summary>
    private void SaveProcessSettings(PrintSettings settings)
    {
        PrinterProcessSettingsStore.SaveFdm(ProcessSettingsDirectory, ProcessPrinter(PrintTechnology.Fdm), settings);
        if (UsesProjectProcess) projectProcessSettings = settings;
        towerSettingsDirty = true;
        UpdateQuickAceButton();
        UpdatePrinterParameterSummary();
        if (fdmJob is not null && !EffectiveSettingsMatch(slicedSettings!)) { ExitFdmPreview(); fdmJob = null; fdmViewCache = null; UpdatePrintButton(); }
    }
    /// <summary>
    /// Updates resin timing on the current layout, if there is one, and clears the sliced resin job
    /// when r differs from the settings it was sliced with.
    /// </summary>
    private void SaveResinSettings(ResinPrintSettings r)
    {
        PrinterProcessSettingsStore.SaveResin(ProcessSettingsDirectory, ProcessPrinter(PrintTechnology.Resin), r);
        if (UsesProjectResin) projectResinSettings = r;
        resinLayout?.TryUpdateTiming(items.Select(o => o.Mesh).ToArray(), Profile, r);
        UpdatePrinterParameterSummary();
        if (resinSlicedSettings != r) ClearResinJob();
    }

    private void UpdatePrinterTechnology()
    {
        // Returns early while FdmAcePanel or PaintModeButton is still null, so it can be called
        // before those controls exist.
        if (FdmAcePanel is null || PaintModeButton is null) return;
        bool resin = Profile.Technology == PrintTechnology.Resin;
        FdmAcePanel.Visibility = resin ? Visibility.Collapsed : Visibility.Visible;
        FdmNetworkPanel.Visibility = resin ? Visibility.Collapsed : Visibility.Visible;
        PaintModeButton.Visibility = resin ? Visibility.Collapsed : Visibility.Visible;
        if (ResinOrientationButton is not null) ResinOrientationButton.Visibility = resin ? Visibility.Visible : Visibility.Collapsed;
        if (ResinPrepareButton is not null) ResinPrepareButton.Visibility = resin ? Visibility.Visible : Visibility.Collapsed;
        if (ResinPrintViewButton is not null) ResinPrintViewButton.Visibility = resin ? Visibility.Visible : Visibility.Collapsed;
        ActivePrinterSummary.Text = Profile.Name;
        UpdatePrinterParameterSummary();
        UpdateQuickAceButton();
        UpdateJobButtons();
        // Under resin, tool 3 gives way to tool 0. While busy, the toggle and panels are reset
        // directly instead of calling SetWorkspaceTool.
        if (resin && workspaceTool == 3)
        {
            if (!busy) SetWorkspaceTool(0);
            else { workspaceTool = 0; PaintMode.IsChecked = false; PaintPanel.Visibility = Visibility.Collapsed; MovePanel.Visibility = Visibility.Visible; UpdateModeColors(); }
        }
    }

    private async void PrintSettings_Click(object sender, RoutedEventArgs e) => await OpenPrintSettings();
    private async void ResinPrepare_Click(object sender, RoutedEventArgs e)
    {
        // Opens settings with the true flag only when the active profile is resin.
        if (Profile.Technology == PrintTechnology.Resin) await OpenPrintSettings(true);
    }
}
