/*
 * Drives a printer settings dialog and builds cut-plane contour data in the background.
 * CutContourWork builds contour segments and then one occlusion index per scene mesh for a
 * request, comparing the request's revision with a shared counter so a newer request makes older
 * work return nulls. PrinterDialogContext holds every dialog control plus the vase and hollow
 * flags, and its event handlers recompute enablement, visibility and hint texts whenever a control
 * changes. The Update methods call each other so that vase mode overrides hollow and hollow
 * overrides the normal support choice. The changing flag mutes the selection handlers while the
 * technology and printer lists are rebuilt.
 */
using DorlaLix.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
namespace DorlaLix.App;
public partial class MainWindow : Window
{
    private sealed partial class CutContourWork
    {
        public MainWindow owner = null!;
        public CutContourRequest request = null!;
        /// <summary>
        /// Returns (null, null) as soon as cancellation is seen at any stage, so callers must treat
        /// a null segments array as "discard this run". On success, the occlusion array starts with
        /// the request mesh and then lists every other distinct scene mesh.
        /// </summary>
        internal (CutContourSegment[] segments, CutOcclusionIndex[] occlusion) Build()
        {
            // IsCancelled is passed as a callback so segment building can stop early; a null
            // result is handled the same as a cancellation.
            CutContourSegment[] segments = BuildCutContourSegments(request, IsCancelled);
            // Checked again because the revision may have changed after segment building finished
            // but before any occlusion work starts.
            if (segments == null || IsCancelled())
            {
                return (null, null);
            }

            List<CutOcclusionIndex> orderedOcclusion = [];
            // Prepend puts the request mesh first and reference-based Distinct drops repeats, so
            // each mesh object gets exactly one entry. For example, scene meshes [A, M, B] with
            // request mesh M yield the order M, A, B.
            foreach (Mesh sceneMesh in request.SceneMeshes.Prepend(request.Mesh).Distinct(ReferenceEqualityComparer.Instance))
            {
                if (IsCancelled())
                {
                    return (null, null);
                }

                // Reuses the index already cached for this mesh or builds one from the mesh
                // through the factory, so repeated builds over the same meshes avoid rebuilding
                // indexes.
                orderedOcclusion.Add(owner.cutOcclusionCache.GetValue(sceneMesh, key => new CutOcclusionIndex(key)));
            }

            return (segments, orderedOcclusion.ToArray());
        }

        /// <summary>
        /// Any difference from the request's revision counts as cancelled, not only a higher value.
        /// Volatile.Read makes a revision written on another thread visible here.
        /// </summary>
        internal bool IsCancelled()
        {
            return Volatile.Read(ref owner.cutContourRevision) != request.Revision;
        }
    }

    private sealed partial class PrinterDialogContext
    {
        public MainWindow owner;
        public Window dialog;
        public StackPanel fdmPanel;
        public StackPanel resinPanel;
        public TabItem resinPrepTab;
        public TabControl tabs;
        public TextBlock resinNote;
        public Button machineCodeButton;
        /// <summary>
        /// True while the dialog itself changes the technology or printer selection, so the
        /// selection handlers skip their work and do not recurse.
        /// </summary>
        public bool changing;
        public ComboBox technology;
        /// <summary>
        /// lastResin and lastFdm remember the last chosen profile name per technology, so switching
        /// technology back restores that printer.
        /// </summary>
        public string lastResin;
        public string lastFdm;
        public Button ok;
        public Button cancel;
        public Button reset;
        public Button addProfile;
        public Button editProfile;
        public Button removeProfile;
        public StackPanel panel;
        /// <summary>
        /// Set from the vase checkbox; every support, slot and tree-strength rule reads it, and it
        /// overrides hollowForSupports.
        /// </summary>
        public bool vaseForSupport;
        /// <summary>
        /// Mirrors the hollow checkbox; while set, supports are forced to automatic tree supports
        /// and the support combos are locked.
        /// </summary>
        public bool hollowForSupports;
        public ComboBox shape;
        public ComboBox supports;
        public UIElement strengthLabel;
        public Slider treeStrength;
        public TextBlock strengthNote;
        public TextBlock supportState;
        public ComboBox feed;
        public ComboBox slot;
        public ComboBox towerSizeMode;
        /// <summary>
        /// Same value as vaseForSupport, read only by the tower size rule.
        /// </summary>
        public bool vaseForTower;
        public ComboBox tower;
        public ComboBox nozzle;
        public PrintSettings settings;
        public Slider bridgeDensity;
        public TextBlock bridgePitchInfo;
        public CheckBox hollow;
        public CheckBox infillOn;
        public Slider infill;
        public ComboBox pattern;
        public TextBlock wallWarning;
        public Slider walls;
        public CheckBox createBridges;
        public TextBlock bridgeHint;
        public CheckBox vase;
        public Slider overhang;
        public Slider topSolid;
        public CheckBox fillGaps;
        public Slider bridgeSpeed;
        public CheckBox optimizeTravel;
        public ComboBox seamMode;
        public ComboBox adhesion;
        public Slider brimWidth;
        public ComboBox brimLayers;
        public ComboBox brimGap;
        public Slider skirtLines;
        public Slider skirtDistance;
        public TextBlock resinRange;
        public TextBlock exposureHint;
        public TextBox resinLayer;
        public TextBox exposure;
        public TextBox bottomExposure;
        public TextBlock resinPresetInfo;
        public Slider bottomLayers;
        public TextBox lift;
        public TextBox liftSpeed;
        public TextBox resinRetract;
        public TextBox resinWait;
        public TextBox resinRaftThickness;
        public TextBox resinRaftMargin;
        public CheckBox resinRaftContour;
        public CheckBox resinRaftEdge;
        public CheckBox resinRaft;
        public CheckBox resinSupports;
        public CheckBox resinDense;
        public CheckBox resinBracing;
        public TextBox resinBraceDiameter;
        public TextBox resinModelLift;
        public TextBox resinSupportSpacing;
        public TextBox resinSupportDiameter;
        public TextBox resinSupportTip;
        public TextBox resinTipLength;
        public CheckBox resinOptimize;
        public Slider resinFoot;
        public TextBox resinFootHeight;
        public TextBox resinWall;
        public CheckBox resinHollow;
        public ComboBox speedMode;
        public ComboBox layer;
        public Slider maxFlow;
        public Slider nozzleTemp;
        public Slider flow;
        public TextBox performanceName;
        public bool loadingControls;
        public TextBlock performanceInfo;
        public Slider retractLength;
        public Slider retractSpeed;
        public Slider retractMin;
        public Slider bottomSolid;
        public Slider fanFirst;
        public Slider fanNormal;
        public Slider fanRamp;
        public Slider fanBridge;
        public Slider bed;
        public Slider initialSpeed;
        public TextBox resinPrice;
        public TextBlock sourceText;
        public Button loadPrinterValues;
        public string controlsPrinter;

        internal void MachineCodeButtonClick(object sender, RoutedEventArgs e)
        {
            owner.EditMachineCode(dialog);
        }

        /// <summary>
        /// Shows either the filament or the resin controls based on the owner's current profile,
        /// then tells the owner the technology may have changed.
        /// </summary>
        internal void UpdateTechnologyPanels()
        {
            bool isResin = owner.Profile.Technology == PrintTechnology.Resin;
            fdmPanel.Visibility = isResin ? Visibility.Collapsed : Visibility.Visible;
            resinPanel.Visibility = isResin ? Visibility.Visible : Visibility.Collapsed;
            resinPrepTab.Visibility = isResin ? Visibility.Visible : Visibility.Collapsed;
            // A collapsed tab must not stay selected, so selection moves to index 1 when the resin
            // prep tab is hidden while active.
            if (!isResin && tabs.SelectedItem == resinPrepTab)
            {
                tabs.SelectedIndex = 1;
            }

            resinNote.Visibility = isResin ? Visibility.Visible : Visibility.Collapsed;
            machineCodeButton.Visibility = isResin ? Visibility.Collapsed : Visibility.Visible;
            owner.UpdatePrinterTechnology();
        }

        /// <summary>
        /// The technology combo's index picks the kind (1 means resin, anything else FDM). Only
        /// configured profiles of that kind are listed, and the remembered name is preferred. There
        /// must be at least one profile of that kind, because First throws on an empty array.
        /// </summary>
        internal void ReloadPrinterList()
        {
            // Replacing ItemsSource and SelectedItem raises selection events; the flag makes
            // ApplyPrinter ignore them, and finally clears it even if selection throws.
            changing = true;
            try
            {
                PrintTechnology kind = technology.SelectedIndex == 1 ? PrintTechnology.Resin : PrintTechnology.Fdm;
                PrinterProfile[] profiles = owner.configuredProfiles.Where(p => p.Technology == kind).ToArray();
                string preferred = kind == PrintTechnology.Resin ? lastResin : lastFdm;
                owner.Printer.ItemsSource = profiles;
                owner.Printer.SelectedItem = profiles.FirstOrDefault(p => p.Name == preferred) ?? profiles.First();
            }
            finally
            {
                changing = false;
            }

            // Runs after the flag is cleared, so panels and saved settings are updated once for
            // the final selection.
            UpdateTechnologyPanels();
            owner.SavePrinterSettings();
        }

        /// <summary>
        /// Ignores events raised during a reload and any selection that is not a PrinterProfile,
        /// such as a cleared selection.
        /// </summary>
        internal void ApplyPrinter(object sender, SelectionChangedEventArgs args)
        {
            if (changing || owner.Printer.SelectedItem is not PrinterProfile profile)
            {
                return;
            }

            if (profile.Technology == PrintTechnology.Resin)
            {
                lastResin = profile.Name;
            }
            else
            {
                lastFdm = profile.Name;
            }

            UpdateTechnologyPanels();
            owner.SavePrinterSettings();
        }

        internal void TechnologySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!changing)
            {
                ReloadPrinterList();
            }
        }

        /// <summary>
        /// Used as the callback after adding, editing or removing a profile. Setting the technology
        /// index would otherwise trigger TechnologySelectionChanged; the flag suppresses that so
        /// the list is reloaded exactly once below.
        /// </summary>
        internal void SyncWithProfile()
        {
            PrinterProfile profile = owner.Profile;
            changing = true;
            try
            {
                technology.SelectedIndex = profile.Technology == PrintTechnology.Resin ? 1 : 0;
                if (profile.Technology == PrintTechnology.Resin)
                {
                    lastResin = profile.Name;
                }
                else
                {
                    lastFdm = profile.Name;
                }
            }
            finally
            {
                changing = false;
            }

            ReloadPrinterList();
        }

        internal void AddProfileClick(object sender, RoutedEventArgs e)
        {
            owner.AddOrEditPrinter(dialog, false, SyncWithProfile);
        }

        internal void EditProfileClick(object sender, RoutedEventArgs e)
        {
            owner.AddOrEditPrinter(dialog, true, SyncWithProfile);
        }

        internal void RemoveProfileClick(object sender, RoutedEventArgs e)
        {
            owner.RemovePrinterProfile(dialog, SyncWithProfile);
        }

        /// <summary>
        /// Blocks closing while the owner is busy or while the discovery or ACE read buttons are
        /// disabled, which is the same busy test RefreshBusyState uses.
        /// </summary>
        internal void DialogClosing(object sender, CancelEventArgs args)
        {
            if (owner.busy || !owner.DiscoverPrintersButton.IsEnabled || !owner.ReadAceButton.IsEnabled)
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// All main controls share one idle test. Edit and remove stay disabled when the current
        /// profile's name matches any built-in default.
        /// </summary>
        internal void RefreshBusyState(object sender, EventArgs e)
        {
            bool idle = !owner.busy && owner.DiscoverPrintersButton.IsEnabled && owner.ReadAceButton.IsEnabled;
            technology.IsEnabled = idle;
            owner.Printer.IsEnabled = idle;
            owner.LanPrinters.IsEnabled = idle;
            ok.IsEnabled = idle;
            cancel.IsEnabled = idle;
            reset.IsEnabled = idle;
            machineCodeButton.IsEnabled = idle;
            addProfile.IsEnabled = idle;
            editProfile.IsEnabled = idle && !Profiles.Defaults.Any(IsCurrentProfile);
            removeProfile.IsEnabled = editProfile.IsEnabled;
        }

        /// <summary>
        /// Compares by Name only, so a configured profile that shares a default's name counts as a
        /// default.
        /// </summary>
        internal bool IsCurrentProfile(PrinterProfile p)
        {
            return p.Name == owner.Profile.Name;
        }

        /// <summary>
        /// The layout helpers append to panel in call order, so the order of calls decides the
        /// order of controls in the dialog.
        /// </summary>
        internal void Header(string title)
        {
            Border border = new()
            {
                Background = (Brush)owner.FindResource("SurfaceBrush"),
                BorderBrush = (Brush)owner.FindResource("MutedTextBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(9, 7, 9, 7),
                Margin = new Thickness(0, 16, 0, 5)
            };
            border.Child = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold };
            panel.Children.Add(border);
        }

        internal void Note(string text)
        {
            panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 7, 0, 3), TextWrapping = TextWrapping.Wrap });
        }

        internal ComboBox Combo<T>(string text, T[] values, T selected)
        {
            Note(text);
            ComboBox comboBox = new() { ItemsSource = values, SelectedItem = selected };
            panel.Children.Add(comboBox);
            return comboBox;
        }

        /// <summary>
        /// Ticks of 1 with snapping keep the value on whole numbers. The first label uses the
        /// value's default text, and later changes are formatted with up to two decimals.
        /// </summary>
        internal Slider Range(string text, int min, int max, double value)
        {
            TextBlock label = new() { Margin = new Thickness(0, 7, 0, 3), Text = $"{text}: {value}" };
            panel.Children.Add(label);
            Slider slider = new()
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                TickFrequency = 1,
                IsSnapToTickEnabled = true
            };
            slider.ValueChanged += (_, _) => label.Text = $"{text}: {slider.Value:0.##}";
            panel.Children.Add(slider);
            return slider;
        }

        internal CheckBox Check(string text, bool value)
        {
            CheckBox checkBox = new()
            {
                Content = text,
                IsChecked = value,
                Foreground = dialog.Foreground,
                Margin = new Thickness(0, 8, 0, 0)
            };
            panel.Children.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the control shows when not in vase mode and either
        /// hollow is on, or shape is "Baum" while supports is not "Aus". For example, hollow on
        /// with supports "Aus" still shows it.
        /// </summary>
        internal void UpdateTreeStrengthVisibility()
        {
            Visibility visibility = !vaseForSupport && (hollowForSupports || (string)shape.SelectedItem == "Baum" && (string)supports.SelectedItem != "Aus")
                ? Visibility.Visible
                : Visibility.Collapsed;
            strengthLabel.Visibility = visibility;
            treeStrength.Visibility = visibility;
            strengthNote.Visibility = visibility;
        }

        internal void ShapeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTreeStrengthVisibility();
        }

        internal void SupportsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTreeStrengthVisibility();
        }

        /// <summary>
        /// A null support selection counts as "Aus". The combos keep their selection while locked;
        /// only the displayed effective state changes, with vase taking precedence over hollow.
        /// </summary>
        internal void UpdateSupportState()
        {
            string selected = (string)supports.SelectedItem ?? "Aus";
            supports.IsEnabled = shape.IsEnabled = !vaseForSupport && !hollowForSupports;
            string effective = vaseForSupport
                ? "Aus (Vasenmodus)"
                : hollowForSupports ? "Automatisch · Baum innen und außen (Hohlraum)" : selected;
            supportState.Text = "Wirksam beim Slicen: Stützen " + effective;
            string toolTip = hollowForSupports
                ? "Hohlraum erzwingt automatische Baumstützen im gesamten Modell. Normale Auswahl bleibt gespeichert."
                : null;
            supports.ToolTip = shape.ToolTip = toolTip;
        }

        internal void SupportStateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSupportState();
        }

        /// <summary>
        /// The slot is selectable only with "ACE" feed and effective supports, where hollow counts
        /// as supports and vase does not. Any other feed resets the slot to index 0.
        /// </summary>
        internal void UpdateSlotState()
        {
            bool usesAce = (string)feed.SelectedItem == "ACE";
            slot.IsEnabled = usesAce && !vaseForSupport && (hollowForSupports || (string)supports.SelectedItem != "Aus");
            if (!usesAce)
            {
                slot.SelectedIndex = 0;
            }
        }

        internal void FeedSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSlotState();
        }

        internal void SupportsSlotSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSlotState();
        }

        /// <summary>
        /// With "ACE" feed the tower size mode is hidden. Otherwise it is enabled only outside vase
        /// mode and when the tower is not "Aus".
        /// </summary>
        internal void UpdateTowerSizeMode()
        {
            bool usesAce = (string)feed.SelectedItem == "ACE";
            towerSizeMode.Visibility = usesAce ? Visibility.Collapsed : Visibility.Visible;
            towerSizeMode.IsEnabled = !vaseForTower && !usesAce && (string)tower.SelectedItem != "Aus";
        }

        internal void FeedTowerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTowerSizeMode();
        }

        internal void TowerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTowerSizeMode();
        }

        /// <summary>
        /// pitch = nozzle × 100 / density, with density clamped to 20–100. For example, a 0.4 mm
        /// nozzle at density 80 gives 0.50 mm, and density 10 is clamped to 20, giving 2.00 mm. If
        /// the combo holds no double, the stored settings nozzle is used.
        /// </summary>
        internal void UpdateBridgePitch()
        {
            double nozzleSize = nozzle.SelectedItem is double selected ? selected : settings.Nozzle;
            double pitch = nozzleSize * 100 / Math.Clamp(bridgeDensity.Value, PrintSettings.MinBridgeDensityPercent, PrintSettings.MaxBridgeDensityPercent);
            bridgePitchInfo.Text = $"Brücken-Sollabstand (mm): {pitch:0.00}";
        }

        internal void BridgeDensityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateBridgePitch();
        }

        internal void NozzleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBridgePitch();
        }

        /// <summary>
        /// Stores the flag first, because the support, slot and tree-strength updates called
        /// afterwards read hollowForSupports. The wall warning appears for hollow prints with fewer
        /// than 4 walls outside vase mode.
        /// </summary>
        internal void UpdateHollowState()
        {
            bool isHollow = hollow.IsChecked.GetValueOrDefault();
            hollowForSupports = isHollow;
            infillOn.IsEnabled = !isHollow && !vaseForSupport;
            infill.IsEnabled = !isHollow && !vaseForSupport;
            pattern.IsEnabled = !isHollow && !vaseForSupport;
            wallWarning.Visibility = isHollow && !vaseForSupport && walls.Value < 4 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSupportState();
            UpdateSlotState();
            UpdateTreeStrengthVisibility();
        }

        internal void WallsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateHollowState();
        }

        internal void HollowChecked(object sender, RoutedEventArgs e)
        {
            UpdateHollowState();
        }

        internal void HollowUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateHollowState();
        }

        /// <summary>
        /// Bridges are possible only outside vase mode, without hollow, and with infill off or at
        /// 0. The bridge density, pitch and hint follow whether bridges are both possible and
        /// checked.
        /// </summary>
        internal void UpdateBridgeState()
        {
            bool bridgesPossible = !vaseForSupport
                && !hollow.IsChecked.GetValueOrDefault()
                && (!infillOn.IsChecked.GetValueOrDefault() || infill.Value == 0);
            createBridges.IsEnabled = bridgesPossible;
            bool bridgesActive = bridgesPossible && createBridges.IsChecked.GetValueOrDefault();
            bridgeDensity.IsEnabled = bridgesActive;
            bridgePitchInfo.IsEnabled = bridgesActive;
            bridgeHint.Visibility = bridgesActive ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void HollowCheckedForBridges(object sender, RoutedEventArgs e)
        {
            UpdateBridgeState();
        }

        internal void HollowUncheckedForBridges(object sender, RoutedEventArgs e)
        {
            UpdateBridgeState();
        }

        internal void InfillOnChecked(object sender, RoutedEventArgs e)
        {
            UpdateBridgeState();
        }

        internal void InfillOnUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateBridgeState();
        }

        internal void InfillChangedForBridges(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateBridgeState();
        }

        internal void CreateBridgesChecked(object sender, RoutedEventArgs e)
        {
            UpdateBridgeState();
        }

        internal void CreateBridgesUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateBridgeState();
        }

        /// <summary>
        /// Both vase flags are set before any update runs, since every Update method reads them.
        /// </summary>
        internal void UpdateVaseState()
        {
            bool isVase = vase.IsChecked.GetValueOrDefault();
            vaseForTower = isVase;
            vaseForSupport = isVase;
            // This loop enables every listed control when vase is off, including infill and
            // pattern. The UpdateHollowState call below then disables them again if hollow is
            // checked, so that call must come after the loop.
            foreach (Control control in new Control[] { supports, shape, overhang, treeStrength, slot, tower, towerSizeMode, hollow, infillOn, infill, pattern, walls, topSolid, fillGaps, createBridges, bridgeDensity, bridgeSpeed, optimizeTravel, seamMode })
            {
                control.IsEnabled = !isVase;
            }

            if (!isVase)
            {
                UpdateHollowState();
                UpdateSlotState();
                UpdateTowerSizeMode();
            }
            else
            {
                // In vase mode the wall warning is hidden directly, because UpdateHollowState,
                // which normally sets it, is skipped.
                wallWarning.Visibility = Visibility.Collapsed;
            }

            UpdateSupportState();
            UpdateTreeStrengthVisibility();
            UpdateSlotState();
            UpdateBridgeState();
        }

        internal void VaseChecked(object sender, RoutedEventArgs e)
        {
            UpdateVaseState();
        }

        internal void VaseUnchecked(object sender, RoutedEventArgs e)
        {
            UpdateVaseState();
        }

        /// <summary>
        /// "Brim" and "Automatisch" enable the brim controls, and "Skirt" enables the skirt
        /// controls. Any other selection, or none, disables both groups.
        /// </summary>
        internal void UpdateAdhesionState()
        {
            string selected = (string)adhesion.SelectedItem;
            bool usesBrim = selected == "Brim" || selected == "Automatisch";
            bool usesSkirt = (string)adhesion.SelectedItem == "Skirt";
            brimWidth.IsEnabled = usesBrim;
            brimLayers.IsEnabled = usesBrim;
            brimGap.IsEnabled = usesBrim;
            skirtLines.IsEnabled = usesSkirt;
            skirtDistance.IsEnabled = usesSkirt;
        }

        internal void AdhesionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAdhesionState();
        }

        /// <summary>
        /// Writes the value in the current culture, matching the culture UpdateExposureHint uses to
        /// parse these boxes back.
        /// </summary>
        internal TextBox Text(string title, double value)
        {
            Note(title);
            TextBox textBox = new() { Text = value.ToString(CultureInfo.CurrentCulture) };
            panel.Children.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// Does nothing for FDM profiles. The XY pixel size is derived from the profile's width and
        /// depth by the resin screen profile.
        /// </summary>
        internal void UpdateResinRange()
        {
            if (owner.Profile.Technology != PrintTechnology.Resin)
            {
                return;
            }

            ResinScreenProfile screen = owner.Profile.ResinScreen;
            (double pitchX, double pitchY) = screen.PixelPitchMicrons(owner.Profile.Width, owner.Profile.Depth);
            resinRange.Text = $"Profilbereich: {screen.EffectiveMinLayerMicrons}–{screen.EffectiveMaxLayerMicrons} µm · XY-Pixelgröße rechnerisch {pitchX:0.##} × {pitchY:0.##} µm. 35 µm = 0,035 mm · 50 µm = 0,05 mm.";
        }

        /// <summary>
        /// The warning appears only when all three boxes parse in the current culture and the
        /// preset check reports exposure below its reference. The other settings are passed as
        /// fixed values 5, 5 and 60. Any parse failure clears the hint.
        /// </summary>
        internal void UpdateExposureHint()
        {
            if (owner.Profile.Technology != PrintTechnology.Resin)
            {
                exposureHint.Text = "";
                return;
            }

            CultureInfo culture = CultureInfo.CurrentCulture;
            if (double.TryParse(resinLayer.Text, NumberStyles.Float, culture, out double layerHeight)
                && double.TryParse(exposure.Text, NumberStyles.Float, culture, out double exposureSeconds)
                && double.TryParse(bottomExposure.Text, NumberStyles.Float, culture, out double bottomExposureSeconds)
                && ResinProcessPresets.ExposureBelowZeroReference(owner.Profile, new ResinPrintSettings(layerHeight, exposureSeconds, bottomExposureSeconds, 5, 5, 60)))
            {
                exposureHint.Text = "Photon Zero: Belichtung unter dem Handbuch-Richtbereich bei 50 µm. Harz prüfen oder Vorlagenwerte übernehmen.";
                return;
            }

            exposureHint.Text = "";
        }

        internal void UpdateResinPresetInfo()
        {
            if (owner.Profile.Technology != PrintTechnology.Resin)
            {
                return;
            }

            ResinProcessPresets.Preset preset = ResinProcessPresets.For(owner.Profile);
            ResinPrintSettings values = preset.Settings;
            // Layer is multiplied by 1000 for display, so a preset layer of 0.05 shows as 50 µm.
            resinPresetInfo.Text = $"Vorlage: {preset.Source} · {values.Layer * 1000:0.##} µm · {values.ExposureSeconds:0.##} s / {values.BottomExposureSeconds:0.##} s";
            UpdateExposureHint();
        }

        internal void ExposureTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateExposureHint();
        }

        /// <summary>
        /// The layer height is overwritten only when includeLayer is true. The hint is refreshed at
        /// the end because the exposure values it checks have just changed.
        /// </summary>
        internal void ApplyResinExposure(ResinPrintSettings defaults, bool includeLayer = false)
        {
            if (includeLayer)
            {
                resinLayer.Text = CultureText(defaults.Layer);
            }

            exposure.Text = CultureText(defaults.ExposureSeconds);
            bottomExposure.Text = CultureText(defaults.BottomExposureSeconds);
            bottomLayers.Value = defaults.BottomLayers;
            lift.Text = CultureText(defaults.LiftDistance);
            liftSpeed.Text = CultureText(defaults.LiftSpeed);
            resinRetract.Text = CultureText(defaults.RetractSpeed);
            resinWait.Text = CultureText(defaults.WaitBeforeExposure);
            UpdateExposureHint();
        }

        /// <summary>
        /// Uses the default includeLayer of false, so the user's layer height is kept. The click
        /// does nothing for FDM profiles.
        /// </summary>
        internal void LoadPresetValuesClick(object sender, RoutedEventArgs e)
        {
            if (owner.Profile.Technology == PrintTechnology.Resin)
            {
                ApplyResinExposure(ResinProcessPresets.For(owner.Profile).Settings);
            }
        }
    }
}
