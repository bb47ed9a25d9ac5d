/*
 * Runs one print job from the printer dialog: it reads the loaded ACE slots when needed, builds a
 * modal confirmation window with slot mapping and safety notes, then writes, uploads and starts
 * the job. StartLanPrint, called by JobPrint_Click, fills a PrintSession whose Run drives the
 * whole sequence; ObserveStart waits for it while the progress dialog is shown, and JobPrint_Click
 * closes the dialog afterwards. The session shares a PrintFiles instance (output paths plus a back
 * reference to the session) with a PrintConfirmation that holds the window's controls and the
 * user's choices. Remapping for the ACE must finish before PrintFiles.Write, because Write reads
 * the session's job and project. The outer finally always clears the busy state, including on
 * early returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow {
    /// <summary>
    /// Starts the LAN print of JobPrint_Click. The project and the machine code are read again here;
    /// nothing can change them while the modal progress dialog is open. The caller shows that dialog
    /// right after this call, so the session starts on the next dispatcher turn, once the dialog can
    /// own the confirmation window. motion is not used by the session.
    /// </summary>
    async Task StartLanPrint(FdmJob job, PrinterProfile profile, string ip, uint color, int[] slots, bool multi, FdmPurgeMatrix? remapMatrix, int[] missingColors, FdmTowerPlacement? remapTower,
        IProgress<string> progress, Action<PrinterSpeedPlan> reportPlan, Action<string> previewGcode, FdmMachineMotionProfile? motion, Window dialog, ProgressBar progressBar) {
        await Task.Yield();
        await new PrintSession {
            owner = this, job = job, profile = profile, project = Snapshot(), code = ReadMachineCode(profile), ip = ip, color = color, slots = slots, multi = multi,
            useAce = job.Settings.Feed == "ACE", remapMatrix = remapMatrix, missingColors = missingColors, remapTower = remapTower, progress = progress,
            reportPlan = reportPlan, previewGcode = previewGcode, dialog = dialog, progressBar = progressBar
        }.Run();
    }

    /// <summary>
    /// Waits for the start begun by StartLanPrint. The session shows its own failures; one that
    /// escapes it (reading the project or machine code) is shown here and releases the busy state.
    /// Once the printer has been asked to start, the message says not to send the job again.
    /// </summary>
    async Task ObserveStart(Task start, Window dialog, Func<bool> acknowledged, Func<bool> duplicateSuppressed) {
        try {
            await start;
        } catch (Exception error) {
            busy = false;
            UpdatePrintButton();
            Status.Text = "Drucken: " + error.Message;
            MessageBox.Show(dialog, error.Message + (acknowledged() ? "\n\nDer Druckstart wurde bereits angefordert. NICHT erneut senden, am Drucker prüfen." : ""), "DorlaLix · Druckauftrag", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
    }

    /// <summary>
    /// What the monitor of one printer address can show beside the live status: the local machine
    /// G-code of the job just sent there.
    /// </summary>
    private sealed class PrinterMonitorLayout(string ip) {
        public string Address { get; } = ip;
        public string? PreviewGcode { get; set; }
    }

    private sealed partial class PrintSession {
        public MainWindow owner;
        /// <summary>
        /// job, project and slots are replaced by the ACE remap once the mapping is confirmed.
        /// </summary>
        public FdmJob job;
        public WorkspaceProject project;
        public int[] slots;
        public PrinterProfile profile;
        public FdmMachineCode code;
        public string ip;
        public uint color;
        public bool multi, useAce;
        public int[] missingColors;
        public FdmPurgeMatrix? remapMatrix;
        public FdmTowerPlacement? remapTower;
        /// <summary>
        /// Texts for the progress dialog's status line; the same reporter goes to the upload.
        /// </summary>
        public IProgress<string> progress;
        public Action<PrinterSpeedPlan> reportPlan;
        public Action<string> previewGcode;
        public Window dialog;
        public ProgressBar progressBar;
        PrinterSpeedPlan monitorPlan;

        /// <summary>
        /// Every failure is caught inside the method, so nothing escapes the returned task. Each
        /// return still passes through the finally block that resets the owner.
        /// </summary>
        internal async Task Run() {
            // Paths start empty so the catch block's File.Exists checks have a value even if the
            // failure happens before the paths are set.
            var files = new PrintFiles { session = this, package = "", gcode = "" };
            try {
                try {
                    var confirm = new PrintConfirmation { files = files, folder = PrinterSpeedPlanArchive.DefaultFolder };
                    Directory.CreateDirectory(confirm.folder);
                    // The file stem is the archive folder plus a timestamp down to the second and
                    // the first six hex characters of a new GUID. Two jobs started in the same
                    // second therefore still get distinct files.
                    var stem = Path.Combine(confirm.folder, string.Concat("DorlaLix_Test_", DateTime.Now.ToString("yyyyMMdd_HHmmss"), "_", Guid.NewGuid().ToString("N").Substring(0, 6)));
                    files.package = stem + ".gcode.3mf";
                    files.gcode = stem + ".gcode";
                    // Stays empty without the ACE; it is filled only after the remap, once the
                    // final slot order is known.
                    var targets = Array.Empty<NativeLanPrintClient.AcePrintTarget>();
                    // An empty default makes the palette override loop further down do nothing for
                    // single-spool prints.
                    confirm.reportedSlots = Array.Empty<AceSlot>();
                    if (useAce) {
                        progress.Report("ACE-Fächer werden live abgefragt …");
                        progressBar.IsIndeterminate = true;
                        // Reads the slots live over the network before the dialog opens, so every
                        // mapping row can offer the slots that are actually loaded.
                        confirm.reportedSlots = await AceLanClient.Read(ip, default);
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = 100;
                    }
                    progress.Report("Warte auf Auswahl der Zuführung und Druckfreigabe.");
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 100;

                    confirm.confirmation = new Window {
                        Owner = dialog,
                        Title = job.Calibration != null ? "Kalibrierdruck bestätigen" : "Druck bestätigen",
                        Width = 570,
                        SizeToContent = SizeToContent.Height,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    var panel = new StackPanel { Margin = new Thickness(16) };
                    confirm.confirmation.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                    // Caps the window at 90% of the work area; the ScrollViewer above takes any
                    // overflow.
                    confirm.confirmation.MaxHeight = SystemParameters.WorkArea.Height * 0.9;
                    panel.Children.Add(new TextBlock {
                        Text = $"Ziel: {profile.Name} ({ip})\n{(multi ? $"{slots.Length} Projektfarben · PLA · ACE" : "Einfarbiger PLA-Druck.")}",
                        TextWrapping = TextWrapping.Wrap
                    });

                    var calibration = job.Calibration;
                    if (calibration is not null && calibration.IsFlow)
                        panel.Children.Add(new TextBlock { Text = $"Volumenstrom-Kalibrierung: {calibration.Start}–{calibration.End} mm³/s. Nur dieser Test überschreitet ggf. das normale Materiallimit. Druck beaufsichtigen und bei Unterextrusion, Extruderklicken oder mangelnder Haftung abbrechen.", TextWrapping = TextWrapping.Wrap });

                    confirm.mappings = new List<AcePrintMappingRow>();
                    confirm.mappingInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6), FontWeight = FontWeights.SemiBold };
                    if (useAce) {
                        panel.Children.Add(new TextBlock { Text = "Verwendete Projektfächer → physische ACE-Zuführung", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
                        // Adds one mapping row per project slot in use. The rows are kept in order
                        // in mappings so that change handlers and the remap can find them.
                        foreach (int slot in slots) {
                            var row = new AcePrintMappingRow(slot, project.Palette, confirm.reportedSlots);
                            confirm.mappings.Add(row);
                            panel.Children.Add(row.View);
                        }
                        panel.Children.Add(new TextBlock { Text = "Links: DorlaLix-Projektfarbe. Rechts: Zielfach wählen. Mehrere Projektfarben dürfen dieselbe Rolle verwenden; sie erhalten dann deren Farbe.", TextWrapping = TextWrapping.Wrap, FontSize = 11 });
                        panel.Children.Add(confirm.mappingInfo);
                        // Lists project colours that have no model paths of their own. The same
                        // flag is later passed to the package writer.
                        if (missingColors.Length != 0) {
                            var missing = string.Join(", ", missingColors.Select(slot => FdmAceTools.DescribeSlot(project, slot)));
                            panel.Children.Add(new TextBlock { Text = "Ohne eigene Modell-Druckbahnen (wird nicht als Modellfarbe gedruckt): " + missing + ". Stützfilament bleibt separat berücksichtigt.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 6), FontSize = 11 });
                        }
                    }
                    if (multi) {
                        var tower = job.TowerReport;
                        if (tower is not null)
                            panel.Children.Add(new TextBlock { Text = $"Vor Umlenkung: {tower.Changes} Wechsel. Turmspülung {tower.PurgeMm3:F0} mm³; Firmware-Spülmatrix separat {tower.FirmwareRequestedMm3:F0} mm³ (tatsächliche Menge und Wechselzeit noch nicht am Gerät bestätigt). Ersten Farbwechsel beaufsichtigen.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
                    }
                    var support = job.SupportReport;
                    if (support is not null && support.Verified && support.Paths > 0) {
                        var skipped = support.Unresolved > 0 ? $" · {support.Unresolved} nicht weiterführbare Astabschnitte ausgelassen (siehe Bahnplan-Hinweise)" : "";
                        panel.Children.Add(new TextBlock { Text = $"Stützen: {support.Paths:N0} Teilbahnen automatisch geometrisch geprüft" + skipped + ".", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 3) });
                    }
                    // Compares against the exact German UI label. The note appears only when that
                    // shape is chosen and infill is both enabled and above zero.
                    if (job.Settings.InfillShape == "Adaptiv kubisch" && job.Settings.InfillEnabled && job.Settings.Infill > 0)
                        panel.Children.Add(new TextBlock { Text = "Füllung: vorerst regulär kubisch (statt adaptiv kubisch).", TextWrapping = TextWrapping.Wrap });

                    var spool = useAce ? "Bitte das gewählte PLA-Fach und ausreichend Filament am ACE prüfen.\n" : "Direkte PLA-Spule korrekt einlegen.\n";
                    var tipCorrection = job.Warnings.FirstOrDefault(w => w.StartsWith("Spitzenkorrektur:", StringComparison.Ordinal));
                    var bridge = job.BridgeReport;
                    panel.Children.Add(new TextBlock {
                        Text = string.Concat(new[] {
                            spool,
                            "Düse und freie Druckplatte prüfen. Beim ersten Druck am Gerät bleiben.\n",
                            code.IsCustom(profile) ? "ACHTUNG: Eigener Start-/Endcode aktiv. Gesamten G-Code zuerst prüfen.\n" : "",
                            tipCorrection != null ? tipCorrection + "\n" : "",
                            bridge is not null && bridge.UnanchoredRuns > 0 ? $"Brückenhinweis: {bridge.UnanchoredRuns} gemeldete unverankerte Abschnitte.\n" : "",
                            "\nMaschinen-G-Code (wird mit der gewählten Zuordnung erstellt):"
                        }),
                        TextWrapping = TextWrapping.Wrap
                    });
                    // Shows the planned G-code path even though the file does not exist yet; it is
                    // written only after the user confirms.
                    panel.Children.Add(new TextBox { Text = files.gcode, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 8) });
                    var openFolder = new Button { Content = "Druckauftragsordner öffnen", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
                    openFolder.Click += confirm.OpenFolderClick;
                    panel.Children.Add(openFolder);
                    var leveling = new CheckBox { Content = "Automatische Bettnivellierung vor dem Druck", IsChecked = true, Margin = new Thickness(0, 0, 0, 10) };
                    panel.Children.Add(leveling);

                    var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
                    confirm.keepFiles = new Button { Content = "Nur Dateien behalten", Margin = new Thickness(4) };
                    confirm.start = new Button { Content = "Übertragen und starten", Margin = new Thickness(4) };
                    // Stays false unless set during the dialog. When true, files are written but
                    // nothing is uploaded.
                    confirm.keepOnly = false;
                    // Starts empty, and row change handlers are hooked up before the first
                    // refresh, so the info line reflects the initial row selections.
                    confirm.assignment = new Dictionary<int, int>();
                    foreach (var row in confirm.mappings)
                        row.Changed += confirm.MappingChanged;
                    confirm.RefreshMappingInfo();
                    confirm.start.Click += confirm.StartClick;
                    confirm.keepFiles.Click += confirm.KeepFilesClick;
                    buttons.Children.Add(confirm.keepFiles);
                    buttons.Children.Add(confirm.start);
                    panel.Children.Add(buttons);

                    // Any result other than true counts as a cancel, including closing the window.
                    // In that case no files are written.
                    if (DialogLayoutStore.ShowDialog(confirm.confirmation, true) != true) {
                        owner.Status.Text = "Druckvorbereitung abgebrochen.";
                        return;
                    }
                    progressBar.IsIndeterminate = true;
                    if (useAce) {
                        progress.Report("Berechne tatsächliche ACE-Werkzeuge, Spülung und Turm …");
                        // Runs the remap off the UI thread. Its result replaces the session's job
                        // and project, so slots must be recomputed from the new job before the
                        // targets are built.
                        var remap = await Task.Run(confirm.RemapForAce);
                        job = remap.Job;
                        project = remap.Project;
                        slots = FdmAceTools.ProjectSlots(job, project);
                        // Targets follow the order of the recomputed slots, one ToAceTarget result
                        // per slot.
                        targets = slots.Select(confirm.ToAceTarget).ToArray();
                        NativeLanPrintClient.BuildAceSettings(targets);
                    }
                    progress.Report("Erzeuge finalen Maschinen-G-Code und Druckpaket …");
                    // Writes both the G-code and the package using the session's now-final job,
                    // project and code.
                    await Task.Run(files.Write);
                    previewGcode(files.gcode);
                    // Guards the upload. If either file is missing, the exception goes to the
                    // catch block, which reports it without sending anything.
                    if (!File.Exists(files.gcode) || !File.Exists(files.package))
                        throw new IOException("Lokale Druckdateien fehlen; kein Upload.");
                    // The files were written above, so keeping only means skipping the speed plan,
                    // the estimate and the upload.
                    if (confirm.keepOnly) {
                        owner.Status.Text = "Druckdateien gespeichert · nicht übertragen: " + files.gcode;
                        return;
                    }
                    progressBar.IsIndeterminate = true;
                    var plan = await Task.Run(() => PrinterSpeedPlan.FromJob(job, profile));
                    var estimate = await Task.Run(() => FdmMaterialEstimate.CalculateFinal(job, remapMatrix, default));
                    // Works on a clone so the project palette itself is not changed. Slots the ACE
                    // reported with a colour override the entry at that index, for example a
                    // reported slot 2 with a colour replaces palette[2].
                    var palette = (uint[])project.Palette.Clone();
                    foreach (var reported in confirm.reportedSlots) {
                        // Only indices 0 to 7 with a non-null colour are applied; all other
                        // reports are ignored.
                        if (reported.Index >= 0 && reported.Index < Palette.Size && reported.Color is uint reportedColor)
                            palette[reported.Index] = reportedColor;
                    }
                    var spoolIds = MountedSpoolIds(owner.FilamentPrinterKey);
                    string filename;
                    // Both branches pass the leveling checkbox state and return the filename the
                    // printer used. That filename is then used in the status text, the monitor
                    // plan and the remembered material.
                    if (useAce)
                        filename = await NativeLanPrintClient.SendAndStartAce(ip, files.package, targets, leveling.IsChecked == true, progress, default);
                    else
                        filename = await NativeLanPrintClient.SendAndStart(ip, files.package, color, leveling.IsChecked == true, progress, default, null);
                    owner.Status.Text = "Druckstart bestätigt · " + filename + " · Lokal: " + files.gcode;
                    // A record copy of the plan carrying the printer's filename.
                    monitorPlan = plan with { Filename = filename };
                    reportPlan(monitorPlan);
                    owner.RememberSentMaterial(owner.FilamentPrinterKey, filename, estimate, palette, useAce, job.TowerReport, spoolIds);
                    // A failed archive save does not undo the started print; it only replaces the
                    // status text.
                    try {
                        await Task.Run(() => PrinterSpeedPlanArchive.Save(ip, monitorPlan, null));
                    } catch (Exception archiveError) {
                        owner.Status.Text = "Druckstart bestätigt · Tacho-Archiv nicht gespeichert: " + archiveError.Message;
                    }
                } catch (Exception error) {
                    // Shows the error in the status bar and in a warning box. The local G-code
                    // path is appended only if that file was actually written.
                    owner.Status.Text = "Drucken: " + error.Message;
                    MessageBox.Show(dialog, error.Message + "\n\n" + (File.Exists(files.gcode) ? "Lokaler G-Code: " + files.gcode : ""), "DorlaLix · Druckauftrag", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                }
            } finally {
                // Runs on success, cancel, keep-only and error alike, so the print button is
                // always re-enabled through UpdatePrintButton.
                owner.busy = false;
                owner.UpdatePrintButton();
            }
        }
    }

    /// <summary>
    /// Holds the two output paths and the session whose state the package writer reads. It is
    /// shaped as a parameterless method so it can be handed to Task.Run.
    /// </summary>
    private sealed class PrintFiles {
        public string package;
        public string gcode;
        public PrintSession session;

        internal void Write() {
            // The last argument is true when some project colours have no model paths of their
            // own.
            NativeLanPrintPackage.Write(package, gcode, session.job, session.profile, session.project, session.code, session.missingColors.Length != 0);
        }
    }

    private sealed partial class PrintConfirmation {
        /// <summary>
        /// The archive folder; it is created before any file path is derived from it.
        /// </summary>
        public string folder;
        public List<AcePrintMappingRow> mappings;
        public TextBlock mappingInfo;
        public Button keepFiles;
        public Button start;
        /// <summary>
        /// Per-slot ACE assignment that starts empty for each confirmation.
        /// </summary>
        public Dictionary<int, int> assignment;
        public bool keepOnly;
        public Window confirmation;
        /// <summary>
        /// The slots the ACE reported live, or an empty array when no ACE is used. They feed both
        /// the mapping rows and the palette override.
        /// </summary>
        public AceSlot[] reportedSlots;
        public PrintFiles files;
    }
}
