/*
 * Runs the print-settings dialog. It switches dependent resin controls on and off, shows a live
 * summary of the effective FDM speed limits whenever an input changes, fills the controls from
 * printer, project or built-in values, and on save turns the controls back into settings that are
 * validated before being stored. The `loadingControls` flag mutes the live summary while controls
 * are filled in bulk. `controlsPrinter` records which printer the controls were loaded for, so a
 * selection change reloads only for a different printer. Helper classes match printer profiles by
 * technology or name, build the unsaved-changes prompt buttons, and lay out slot labels and undo
 * state for the purge matrix editor.
 */
using System;
using System.Linq;
using DorlaLix.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    private sealed partial class PrinterDialogContext
    {
        /// <summary>
        /// Each dependent control is enabled only while its master checkbox is checked. `== true`
        /// turns a null or indeterminate state into false. Disabling keeps the typed values, so
        /// SaveClick still reads and stores them.
        /// </summary>
        internal void RefreshResinOptions()
        {
            bool raft = resinRaft.IsChecked == true;
            resinRaftThickness.IsEnabled = resinRaftMargin.IsEnabled = resinRaftContour.IsEnabled = resinRaftEdge.IsEnabled = raft;
            bool supports = resinSupports.IsChecked == true;
            resinFoot.IsEnabled = resinFootHeight.IsEnabled = resinOptimize.IsEnabled = resinTipLength.IsEnabled = resinSupportTip.IsEnabled = resinSupportDiameter.IsEnabled = resinSupportSpacing.IsEnabled = resinModelLift.IsEnabled = resinBraceDiameter.IsEnabled = resinBracing.IsEnabled = resinDense.IsEnabled = supports;
            resinWall.IsEnabled = resinHollow.IsChecked == true;
        }

        /// <summary>
        /// WPF raises Checked and Unchecked as separate events, so both handlers lead to the same
        /// refresh.
        /// </summary>
        internal void ResinOptionChecked(object sender, RoutedEventArgs args)
        {
            RefreshResinOptions();
        }

        internal void ResinOptionUnchecked(object sender, RoutedEventArgs args)
        {
            RefreshResinOptions();
        }

        /// <summary>
        /// A `with` expression returns a new instance with only these properties taken from the
        /// controls, and `settings` stays unchanged. SupportSlot is the combo index minus one, so index 0
        /// gives -1 and index 4 gives 3. This is the inverse of the clamped +1 in ApplyFdmDefaults.
        /// Unboxing a null SelectedItem into double throws, so callers must expect exceptions.
        /// </summary>
        internal PrintSettings Collect()
        {
            return settings with
            {
                SpeedMode = (string)speedMode.SelectedItem,
                Layer = (double)layer.SelectedItem,
                MaxVolumetricFlow = (int)maxFlow.Value,
                Feed = (string)feed.SelectedItem,
                Nozzle = (double)nozzle.SelectedItem,
                NozzleTemp = (int)nozzleTemp.Value,
                FlowPercent = (int)flow.Value,
                PerformanceMaterial = performanceName.Text.Trim(),
                Supports = (string)supports.SelectedItem,
                SupportSlot = slot.SelectedIndex - 1,
                HollowMode = hollow.IsChecked == true,
                VaseMode = vase.IsChecked == true
            };
        }

        /// <summary>
        /// Skipped while ApplyFdmDefaults is filling controls, so a bulk load doesn't recompute
        /// once for every control it sets. Any exception, such as from a cast on an empty combo,
        /// ends up as text in the info block and is never thrown to the handler.
        /// </summary>
        internal void UpdatePerformance()
        {
            if (loadingControls)
                return;
            try
            {
                PrintSettings view = Collect();
                // The flow-limited speed divides the volumetric limit by nozzle × layer × flow
                // factor. With 15 mm³/s, a 0.4 nozzle, a 0.2 layer and 100 %, that is 15 / 0.08 =
                // 187.5, shown as 188 by the "0" format.
                PrintSettings wirksam = owner.ResolvePerformance(view.Effective(), false);
                performanceInfo.Text = $"Wirksam: {wirksam.Speed} mm/s · {FdmSpeedPlanner.Acceleration(wirksam)} mm/s² · {wirksam.FastCornerPercent} % Kurven · Leerfahrt {wirksam.TravelSpeed} mm/s · {wirksam.MaxVolumetricFlow} mm³/s.\nBei dieser Düse und Schichthöhe etwa {wirksam.MaxVolumetricFlow / (wirksam.Nozzle * wirksam.Layer * wirksam.FlowPercent / 100d):0} mm/s durch Fluss begrenzt (vor Bahnart- und Kurvenlimits).";
            }
            catch (Exception ex) { performanceInfo.Text = "Leistungsprofil: " + ex.Message; }
        }

        /// <summary>
        /// This and the handlers below all redraw the same summary, because each control they watch
        /// feeds into Collect.
        /// </summary>
        internal void SpeedModeChanged(object sender, SelectionChangedEventArgs args)
        {
            UpdatePerformance();
        }

        internal void VaseClicked(object sender, RoutedEventArgs args)
        {
            UpdatePerformance();
        }

        internal void HollowClicked(object sender, RoutedEventArgs args)
        {
            UpdatePerformance();
        }

        internal void PerformanceInputChanged(object sender, SelectionChangedEventArgs args)
        {
            UpdatePerformance();
        }

        internal void FlowChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
        {
            UpdatePerformance();
        }

        internal void MaxFlowChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
        {
            UpdatePerformance();
        }

        internal void NozzleTempChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
        {
            UpdatePerformance();
        }

        internal void PerformanceNameChanged(object sender, TextChangedEventArgs args)
        {
            UpdatePerformance();
        }

        /// <summary>
        /// Selections that are not a PrinterProfile, such as a null while the list is being
        /// rebuilt, are ignored. The reload runs first so that the summary and the resin range
        /// read the controls of the new printer.
        /// </summary>
        internal void PrinterChanged(object sender, SelectionChangedEventArgs args)
        {
            if (owner.Printer.SelectedItem is not PrinterProfile)
                return;
            ReloadIfPrinterChanged();
            UpdatePerformance();
            UpdateResinRange();
        }

        /// <summary>
        /// Every control is set inside the loading guard, and the finally block clears the guard
        /// even if an assignment throws. Only after that does a single UpdatePerformance run
        /// against the final state.
        /// </summary>
        internal void ApplyFdmDefaults(PrintSettings defaults)
        {
            loadingControls = true;
            try
            {
                vase.IsChecked = defaults.VaseMode;
                hollow.IsChecked = defaults.HollowMode;
                feed.SelectedItem = defaults.Feed;
                nozzle.SelectedItem = defaults.Nozzle;
                // The default layer is appended and duplicates are removed, so the stored value is
                // always in the list and the SelectedItem assignment just below can match it. For
                // example, 0.1 becomes a new entry between 0.08 and 0.12, while 0.2 is not listed
                // twice. ItemsSource must be set before SelectedItem.
                layer.ItemsSource = new[] { 0.08, 0.12, 0.16, 0.2, 0.24, 0.28, 0.32 }.Append(defaults.Layer).Distinct().OrderBy(x => x).ToArray();
                layer.SelectedItem = defaults.Layer;
                speedMode.SelectedItem = defaults.SpeedMode;
                optimizeTravel.IsChecked = defaults.OptimizeTravel;
                seamMode.SelectedItem = defaults.SeamMode;
                retractLength.Value = defaults.RetractLengthTenths;
                retractSpeed.Value = defaults.RetractSpeed;
                retractMin.Value = defaults.RetractMinTravel;
                maxFlow.Value = defaults.MaxVolumetricFlow;
                performanceName.Text = defaults.PerformanceMaterial;
                supports.SelectedItem = defaults.Supports;
                createBridges.IsChecked = defaults.CreateBridges;
                bridgeDensity.Value = defaults.BridgeDensityPercent;
                bridgeSpeed.Value = defaults.BridgeSpeed;
                shape.SelectedItem = defaults.SupportShape;
                overhang.Value = defaults.SupportOverhangAngle;
                treeStrength.Value = defaults.TreeStrengthPercent;
                // The stored slot gets +1 to form the combo index and is clamped to 0–8, so a slot
                // outside -1..7 falls to the nearest end instead of leaving the combo unselected.
                slot.SelectedIndex = Math.Clamp(defaults.SupportSlot + 1, 0, 8);
                tower.SelectedItem = defaults.Tower;
                towerSizeMode.SelectedItem = defaults.TowerSizeMode;
                infillOn.IsChecked = defaults.InfillEnabled;
                infill.Value = defaults.Infill;
                // The pattern is selected by its label. SaveClick maps it back by index into
                // PrintSettings.InfillPatterns, so that round trip holds only while the combo's
                // item order matches that array.
                pattern.SelectedItem = PrintSettings.InfillLabel(defaults.InfillShape);
                walls.Value = defaults.WallLoops;
                bottomSolid.Value = defaults.BottomSolidLayers;
                topSolid.Value = defaults.TopSolidLayers;
                fillGaps.IsChecked = defaults.FillGaps;
                nozzleTemp.Value = defaults.NozzleTemp;
                fanFirst.Value = defaults.FanFirst;
                fanNormal.Value = defaults.FanNormal;
                fanRamp.Value = defaults.FanRampLayers;
                fanBridge.Value = defaults.FanBridge;
                adhesion.SelectedItem = defaults.AdhesionMode;
                brimWidth.Value = defaults.BrimWidth;
                brimLayers.SelectedItem = defaults.BrimLayers;
                // Works the same way as the layer list: the stored brim gap is always one of the
                // choices.
                brimGap.ItemsSource = new[] { 0d, 0.05, 0.1, 0.15, 0.2, 0.25, 0.3, 0.4, 0.5 }.Append(defaults.BrimGap).Distinct().OrderBy(x => x).ToArray();
                brimGap.SelectedItem = defaults.BrimGap;
                skirtLines.Value = defaults.SkirtLines;
                skirtDistance.Value = defaults.SkirtDistance;
                bed.Value = defaults.BedTemp;
                flow.Value = defaults.FlowPercent;
                initialSpeed.Value = defaults.InitialLayerSpeed;
                // The enabled states are refreshed after all values are set, so dependent controls
                // match the newly loaded modes.
                UpdateVaseState();
                UpdateAdhesionState();
                UpdateBridgeState();
            }
            finally
            {
                loadingControls = false;
            }
            UpdatePerformance();
        }

        /// <summary>
        /// Model-preparation values only. Numbers go into text boxes through CultureText, which SaveClick
        /// reads back with Parse, both in the current culture. The closing RefreshResinOptions
        /// makes the enabled states match the checkboxes, whatever events the assignments raised.
        /// </summary>
        internal void ApplyResinDefaults(ResinPrintSettings defaults)
        {
            resinRaft.IsChecked = defaults.RaftEnabled;
            resinRaftContour.IsChecked = defaults.RaftContour;
            resinRaftEdge.IsChecked = defaults.RaftEdgeLift;
            resinRaftThickness.Text = CultureText(defaults.RaftThickness);
            resinRaftMargin.Text = CultureText(defaults.RaftMargin);
            resinSupports.IsChecked = defaults.SupportsEnabled;
            resinOptimize.IsChecked = defaults.OptimizeSupports;
            resinTipLength.Text = CultureText(defaults.SupportTipLength);
            resinFoot.Value = defaults.SupportFootPercent;
            resinFootHeight.Text = CultureText(defaults.SupportFootHeight);
            resinModelLift.Text = CultureText(defaults.ModelLift);
            resinSupportSpacing.Text = CultureText(defaults.SupportSpacing);
            resinSupportDiameter.Text = CultureText(defaults.SupportDiameter);
            resinDense.IsChecked = defaults.DenseSupports;
            resinBracing.IsChecked = defaults.SupportBracing;
            resinBraceDiameter.Text = CultureText(defaults.BraceDiameter);
            resinSupportTip.Text = CultureText(defaults.SupportTipDiameter);
            resinHollow.IsChecked = defaults.HollowEnabled;
            resinWall.Text = CultureText(defaults.WallThickness);
            RefreshResinOptions();
        }

        /// <summary>
        /// Exposure is applied first, then the price, then model preparation. The profile range and
        /// preset hints are updated last, because the exposure hint reads the controls just filled.
        /// </summary>
        internal void ApplyResinSettings(ResinPrintSettings defaults)
        {
            ApplyResinExposure(defaults, true);
            resinPrice.Text = defaults.ResinPricePerLiter.ToString(CultureInfo.CurrentCulture);
            ApplyResinDefaults(defaults);
            UpdateResinRange();
            UpdateResinPresetInfo();
        }

        internal void UpdateSettingsSource()
        {
            // Which project flag counts depends on the printer technology. The button for
            // restoring printer values is shown only when project values are active, because
            // otherwise the controls already hold the printer values.
            bool project = owner.Profile.Technology == PrintTechnology.Fdm ? owner.UsesProjectProcess : owner.UsesProjectResin;
            sourceText.Text = project
                ? "Projektparameter · " + owner.Profile.Name + " (die gespeicherten Druckerwerte bleiben separat erhalten)."
                : "Druckerparameter · " + owner.Profile.Name;
            loadPrinterValues.Visibility = project ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the controls from the values stored for the printer but doesn't save them. The
        /// status text stays until UpdateSettingsSource runs again.
        /// </summary>
        internal void LoadPrinterValuesClick(object sender, RoutedEventArgs args)
        {
            if (owner.Profile.Technology == PrintTechnology.Fdm)
                ApplyFdmDefaults(owner.ReadPrinterProcessSettings());
            else
                ApplyResinSettings(owner.ReadPrinterResinSettings());
            sourceText.Text = "Druckerwerte geladen · Speichern übernimmt sie für den aktuellen Druck und Drucker.";
        }

        /// <summary>
        /// Printers are compared by profile name, so reselecting the same profile keeps any unsaved
        /// edits in the controls. The name is stored before loading, so a repeated event during
        /// loading returns early.
        /// </summary>
        internal void ReloadIfPrinterChanged()
        {
            if (controlsPrinter == owner.Profile.Name)
                return;
            controlsPrinter = owner.Profile.Name;
            if (owner.Profile.Technology == PrintTechnology.Fdm)
                ApplyFdmDefaults(owner.ReadProcessSettings());
            else
                ApplyResinSettings(owner.ReadResinSettings());
            UpdateSettingsSource();
        }

        internal void ResetDefaultsClick(object sender, RoutedEventArgs args)
        {
            // Does nothing, without a message, while the owner is busy or while either of those
            // two owner buttons is disabled.
            if (owner.busy || !owner.DiscoverPrintersButton.IsEnabled || !owner.ReadAceButton.IsEnabled)
                return;
            if (owner.Profile.Technology == PrintTechnology.Resin)
            {
                // For resin the active tab decides the scope. On the preparation tab only the
                // model options are reset, after a Yes/No prompt whose default is No. On any other
                // tab only the exposure values are reset, with no prompt.
                if (tabs.SelectedItem == resinPrepTab)
                {
                    if (System.Windows.MessageBox.Show(dialog,
                            "Nur die Modellvorbereitung auf Standardwerte zurücksetzen? Die Belichtung bleibt unverändert.",
                            "Optionen zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return;
                    ApplyResinDefaults(ResinProcessPresets.For(owner.Profile).Settings);
                }
                else
                {
                    ApplyResinExposure(ResinProcessPresets.For(owner.Profile).Settings, false);
                }
            }
            else
            {
                if (System.Windows.MessageBox.Show(dialog,
                        "Alle FDM-Druckparameter auf die DorlaLix-Standardwerte zurücksetzen?\n\nDrucker, Netzwerk, ACE-Fachbelegung, Filamentbestände und Kalibriermessungen bleiben erhalten. Düse und Zuführung werden ebenfalls auf die Standardwerte gesetzt. Bitte vor Speichern mit der tatsächlich eingesetzten Hardware abgleichen.\n\nDie Änderung wird erst mit Speichern übernommen.",
                        "Optionen zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                // These built-in values go through the same loader as stored settings, so the
                // layer and brim lists and the enabled states are updated in the same way. Nothing
                // is stored until SaveClick.
                ApplyFdmDefaults(new PrintSettings(0.2, 200, "Aus", "Automatisch", 15, "Direkte Spule", 60, true, 0.4, "Baum", "Gyroid", 100, -1, false, 2, false, 4, 4, 45, 100, 0, "Qualität", "Standard", true, true, "Rückseite", 200, 8, 35, 2, false, 30, 0, 100, 3, 100, 210, false, "Automatisch", 5d, 0d, 2, 3d));
            }
            // Afterwards the dialog switches to tab index 1, unless the resin preparation tab is
            // showing.
            if (tabs.SelectedItem != resinPrepTab)
                tabs.SelectedIndex = 1;
        }

        internal void SaveClick(object sender, RoutedEventArgs args)
        {
            if (owner.Profile.Technology == PrintTechnology.Resin)
            {
                try
                {
                    // Any Parse failure, a validation message or a save exception leaves the
                    // dialog open with a message box. DialogResult is set only after a successful
                    // save.
                    ResinPrintSettings selected = new(
                        Parse(resinLayer), Parse(exposure), Parse(bottomExposure), (int)bottomLayers.Value,
                        Parse(lift), Parse(liftSpeed))
                    {
                        ResinPricePerLiter = Parse(resinPrice),
                        RetractSpeed = Parse(resinRetract),
                        WaitBeforeExposure = Parse(resinWait),
                        RaftEnabled = resinRaft.IsChecked == true,
                        RaftContour = resinRaftContour.IsChecked == true,
                        RaftEdgeLift = resinRaftEdge.IsChecked == true,
                        RaftThickness = Parse(resinRaftThickness),
                        RaftMargin = Parse(resinRaftMargin),
                        SupportsEnabled = resinSupports.IsChecked == true,
                        ModelLift = Parse(resinModelLift),
                        SupportSpacing = Parse(resinSupportSpacing),
                        SupportDiameter = Parse(resinSupportDiameter),
                        DenseSupports = resinDense.IsChecked == true,
                        SupportBracing = resinBracing.IsChecked == true,
                        BraceDiameter = Parse(resinBraceDiameter),
                        SupportTipDiameter = Parse(resinSupportTip),
                        OptimizeSupports = resinOptimize.IsChecked == true,
                        SupportTipLength = Parse(resinTipLength),
                        SupportFootPercent = (int)resinFoot.Value,
                        SupportFootHeight = Parse(resinFootHeight),
                        HollowEnabled = resinHollow.IsChecked == true,
                        WallThickness = Parse(resinWall)
                    };
                    // ValidateFor returns null when the settings fit the current profile,
                    // otherwise the text that is shown.
                    string? resinProblem = selected.ValidateFor(owner.Profile);
                    if (resinProblem is not null)
                    {
                        System.Windows.MessageBox.Show(dialog, resinProblem, "Resin-Einstellungen");
                        return;
                    }

                    owner.SaveResinSettings(selected);
                    owner.Status.Text = "Resin-Einstellungen gespeichert";
                    dialog.DialogResult = true;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(dialog, ex.Message, "Resin-Einstellungen");
                }
                return;
            }

            // Speed, travel speed, fast acceleration and corner percent come from the automatic
            // speed targets for the printer's MaxSpeed and not directly from controls, so the
            // stored values follow the selected speed mode.
            PrintSettings targets = FdmAutomaticSpeedProfiles.Targets(Collect(), owner.Profile.MaxSpeed);
            // The arguments are positional, so their order must match the PrintSettings
            // constructor exactly. A swap between two ints or two strings still compiles. One
            // position gets a flag derived from `initialSpeed.Value <= 20`, and another gets a
            // fixed false.
            PrintSettings settings = new(
                (double)layer.SelectedItem,
                targets.Speed,
                (string)supports.SelectedItem,
                (string)tower.SelectedItem,
                (int)infill.Value,
                (string)feed.SelectedItem,
                (int)bed.Value,
                infillOn.IsChecked == true,
                (double)nozzle.SelectedItem,
                (string)shape.SelectedItem,
                PrintSettings.InfillPatterns[pattern.SelectedIndex],
                (int)flow.Value,
                slot.SelectedIndex - 1,
                initialSpeed.Value <= 20,
                (int)walls.Value,
                hollow.IsChecked == true,
                (int)bottomSolid.Value,
                (int)topSolid.Value,
                (int)overhang.Value,
                (int)treeStrength.Value,
                (int)maxFlow.Value,
                (string)speedMode.SelectedItem,
                (string)towerSizeMode.SelectedItem,
                fillGaps.IsChecked == true,
                optimizeTravel.IsChecked == true,
                (string)seamMode.SelectedItem,
                targets.TravelSpeed,
                (int)retractLength.Value,
                (int)retractSpeed.Value,
                (int)retractMin.Value,
                false,
                (int)bridgeSpeed.Value,
                (int)fanFirst.Value,
                (int)fanNormal.Value,
                (int)fanRamp.Value,
                (int)fanBridge.Value,
                (int)nozzleTemp.Value,
                vase.IsChecked == true,
                (string)adhesion.SelectedItem,
                brimWidth.Value,
                (double)brimGap.SelectedItem,
                (int)skirtLines.Value,
                skirtDistance.Value)
            {
                // These properties are set after the constructor, the same way Collect does it for
                // the properties it copies.
                CreateBridges = createBridges.IsChecked == true,
                BridgeDensityPercent = (int)bridgeDensity.Value,
                InitialLayerSpeed = (int)initialSpeed.Value,
                BrimLayers = (int)brimLayers.SelectedItem,
                FastAcceleration = targets.FastAcceleration,
                FastCornerPercent = targets.FastCornerPercent,
                PerformanceMaterial = performanceName.Text.Trim()
            };
            // Validation runs before the try block and returns with the dialog still open. Only an
            // exception thrown while saving reaches the catch.
            string? problem = settings.Validate();
            if (problem is not null)
            {
                System.Windows.MessageBox.Show(dialog, problem, "Druckeinstellungen");
                return;
            }
            try
            {
                owner.SaveProcessSettings(settings);
                owner.Status.Text = "Druckeinstellungen gespeichert";
                dialog.DialogResult = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(dialog, ex.Message, "Speichern fehlgeschlagen");
            }
        }

        /// <summary>
        /// The resin text boxes are written and read back in the current culture, as Text fills them.
        /// </summary>
        internal static string CultureText(double value) => value.ToString(CultureInfo.CurrentCulture);
        internal static double Parse(TextBox box) => double.Parse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Its methods serve as predicates over printer profiles, using the kind and preferred fields
    /// set beforehand.
    /// </summary>
    private sealed class ProfileFilter
    {
        public PrintTechnology kind;
        public string preferred;

        internal bool MatchesKind(PrinterProfile p)
        {
            return p.Technology == kind;
        }

        internal bool MatchesPreferred(PrinterProfile p)
        {
            // String `==` is ordinal and case-sensitive, so names must match exactly.
            return p.Name == preferred;
        }
    }

    private sealed class UnsavedChangesPrompt
    {
        public UnsavedChoice choice;
        public Window dialog;
        public WrapPanel row;

        /// <summary>
        /// IsDefault makes the button respond to Enter, and IsCancel makes it respond to Escape.
        /// Buttons show in the order they are added, spaced by the left margin.
        /// </summary>
        internal void AddButton(string label, UnsavedChoice value, bool focus = false, bool cancel = false)
        {
            var button = new Button
            {
                Content = label,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(4, 0, 0, 0),
                IsDefault = focus,
                IsCancel = cancel
            };
            // The choice is stored before DialogResult is set, so it is already available once the
            // result is known. The default UnsavedChoice gives a false DialogResult, and every
            // other value gives true.
            button.Click += (_, _) =>
            {
                choice = value;
                dialog.DialogResult = value != default(UnsavedChoice);
            };
            row.Children.Add(button);
        }
    }

    private sealed partial class PurgeMatrixEditor
    {
        public Grid grid;
        public uint[] colors;
        public bool[] wasCustom;
        public FdmPurgeMatrix defaults;
        public string[]? previousText;
        public bool[]? previousCustom;
        public Button undoMinimal;
        public Button minimal;
        public TextBox[] cells;
        public TextBlock error;
        public PurgeOverride[] existing;
        public string key;
        public Window dialog;

        /// <summary>
        /// Row and column are attached properties, so they can be set before the element joins the
        /// grid.
        /// </summary>
        internal void Place(UIElement element, int row, int col)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Only the low 24 bits are kept as RGB, which drops any higher byte. Slots are grouped in
        /// fours: slot 5 gives unit 5 / 4 + 1 = 2 and position 5 % 4 + 1 = 2. The short form shows
        /// "2 / 2", and the full form adds the hex color.
        /// </summary>
        internal FrameworkElement SlotLabel(int slot, bool full)
        {
            uint rgb = colors[slot] & 0xFFFFFFu;
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(3, 4, 3, 4) };
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Width = 14,
                Height = 14,
                Margin = new Thickness(0, 0, 4, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = full ? $"ACE {slot / 4 + 1} / F{slot % 4 + 1} #{rgb:X6}" : $"{slot / 4 + 1} / {slot % 4 + 1}",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.ToolTip = SlotName(slot) + $" · #{rgb:X6}";
            return panel;
        }

        /// <summary>
        /// Drops both snapshots together, so no undo remains. The undo button is then disabled and
        /// the minimal button is enabled again.
        /// </summary>
        internal void ResetUndo()
        {
            previousText = null;
            previousCustom = null;
            undoMinimal.IsEnabled = false;
            minimal.IsEnabled = true;
        }
    }
}
