/*
 * Builds the FDM calibration dialog and the dialog for recording results, and keeps the section
 * outline at the cut plane up to date over the 3D view. Calibration_Click turns the user's choice
 * into a recipe or a demo name, replaces the project through RunEdit and ApplyFdmJob and slices
 * it. When a calibration preview is already open, it hands over to ShowCalibrationMeasurement,
 * which saves a measurement and can write a flow or speed limit into the performance profile.
 * UpdateCutContour stores the newest cut request, and BuildCutContourLatest
 * computes segments and an occlusion index off the UI thread until no newer request remains.
 * DrawCutContourScreen then projects these onto the cutScreen canvas, and QueueCutScreen schedules
 * those redraws. The fields cutContourRequest, cutContourRevision and cutContourRunning are shared
 * between these steps, and the background work reads cutContourRequest only to decide whether its
 * result is obsolete.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using DorlaLix.Core;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using Vector3 = System.Numerics.Vector3;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.Windows.Shapes.Path;

namespace DorlaLix.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Snapshot of one cut-outline computation. The record's generated equality includes
        /// Revision, which UpdateCutContour takes from a fresh Interlocked.Increment, so every new
        /// request compares unequal to all earlier ones; BuildCutContourLatest relies on this
        /// through its request != cutContourRequest checks.
        /// </summary>
        private record CutContourRequest(
            Mesh Mesh,
            Vector3 Normal,
            float Position,
            float Radius,
            int Revision,
            Mesh[] SceneMeshes
        );
        /// <summary>
        /// Does nothing while busy or for non-FDM profiles. In FDM preview it only opens the
        /// measurement dialog for the loaded calibration job. Otherwise it shows a modal setup
        /// dialog and, once confirmed, replaces the project with the generated tower or demo model.
        /// </summary>
        private async void Calibration_Click(object sender, RoutedEventArgs e)
        {
            if (busy || Profile.Technology != PrintTechnology.Fdm) return;
            if (fdmPreviewActive)
            {
                // Only a job created from a calibration recipe carries Calibration, so any other
                // preview gets the message instead of the measurement dialog.
                var recipe = fdmJob?.Calibration;
                if (recipe != null) ShowCalibrationMeasurement(fdmJob!, recipe);
                else MessageBox.Show(this, "Wechsle zur Modellansicht, um einen Kalibrierturm zu erzeugen.", "Kalibrierung");
                return;
            }
            // Read once here; the feed choice, the acceleration values shown in the hints,
            // MaxAcceleration for the recipe and the temperatures in the speed message all come
            // from this snapshot.
            var settings = ReadProcessSettings();
            var dialog = FilamentWindow(this, "DorlaLix · Kalibrierung", 510, 610);
            var panel = new StackPanel { Margin = new Thickness(14) };
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.Content = scroll;
            panel.Children.Add(new TextBlock
            {
                Text = "Testmodell für Kalibrierung oder Demo laden. Beim Schnelltest stehen die Sollwerte in der Z-Stufentabelle; das normale Druckprofil bleibt unverändert.",
                TextWrapping = TextWrapping.Wrap
            });
            // Recipe kinds come first; the three extra entries sit at indices Kinds.Length,
            // Kinds.Length + 1 and Kinds.Length + 2. Every later check that compares SelectedIndex
            // with Kinds.Length depends on this order.
            var type = new ComboBox
            {
                ItemsSource = FdmCalibrationRecipe.Kinds.Concat(["Volumenstrom · Folgetest 28–35 mm³/s", "Vasentest", "Demo · Mini Benchy"]).ToArray(),
                SelectedIndex = 0,
                Margin = new Thickness(0, 8, 0, 8)
            };
            panel.Children.Add(type);
            TextBox Field(Panel parent, string label, string value)
            {
                parent.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
                var box = new TextBox { Text = value };
                parent.Children.Add(box);
                return box;
            }
            var start = Field(panel, "Startwert (mm/s, mm³/s oder °C)", "50");
            var end = Field(panel, "Endwert", "600");
            var step = Field(panel, "Schritt (absteigend negativ)", "50");
            var layers = Field(panel, "Schichten pro Stufe (10–100)", "10");
            var detailed = new CheckBox
            {
                Content = "Ausführlicher beschrifteter Turm (längere Druckzeit)",
                Margin = new Thickness(0, 8, 0, 0)
            };
            panel.Children.Add(detailed);
            panel.Children.Add(new TextBlock { Text = "Filament für TempTower", Margin = new Thickness(0, 5, 0, 2) });
            var material = new ComboBox { ItemsSource = CalibrationModels.Materials, SelectedIndex = 0 };
            panel.Children.Add(material);
            try
            {
                // Uses the spool mounted in slot 0 when the feed is "ACE" and slot 8 otherwise.
                // The first material whose name prefixes the spool's material is preselected. Any
                // failure while loading the inventory is ignored and leaves index 0 selected.
                var spool = FilamentInventory.Load(FilamentInventoryPath)
                    .Mounted(FilamentPrinterKey, settings.Feed == "ACE" ? 0 : FilamentInventory.DirectSlot);
                if (spool is not null)
                {
                    var matched = CalibrationModels.Materials.FirstOrDefault(x =>
                        spool.Material.StartsWith(x, StringComparison.OrdinalIgnoreCase));
                    if (matched is not null) material.SelectedItem = matched;
                }
            }
            catch { }
            var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(hint);
            // Set while handlers write the text boxes themselves. Those writes raise TextChanged,
            // and ValuesChanged returns at once while the flag is set, so it cannot run again
            // inside its own update.
            bool updating = false;
            // Loads the recipe defaults for the selected entry. For the extra entries it disables
            // step, layers and the detailed box, and it enables the material list only for
            // temperature kinds. It also picks a fixed explanatory hint for the entry.
            void Defaults()
            {
                updating = true;
                var defaults = FdmCalibrationRecipe.DefaultValues(type.SelectedIndex);
                start.Text = defaults.Start.ToString(CultureInfo.InvariantCulture);
                end.Text = defaults.End.ToString(CultureInfo.InvariantCulture);
                step.Text = defaults.Step.ToString(CultureInfo.InvariantCulture);
                layers.Text = defaults.LayerCount.ToString(CultureInfo.InvariantCulture);
                detailed.IsChecked = false;
                // True only for real recipe kinds; the extra entries at or beyond Kinds.Length are
                // fixed models that take no user parameters.
                var isRecipeKind = type.SelectedIndex < FdmCalibrationRecipe.Kinds.Length;
                var temperature = FdmCalibrationRecipe.IsTemperatureKind(type.SelectedIndex);
                step.IsEnabled = isRecipeKind;
                layers.IsEnabled = isRecipeKind;
                detailed.IsEnabled = isRecipeKind;
                material.IsEnabled = temperature;
                // For the extra entries, index Kinds.Length selects the first fixed text and the
                // vase and benchy entries share the second. Recipe kinds get texts by index; for
                // kind 5 the hint includes the acceleration and speed values from the settings
                // snapshot.
                if (!isRecipeKind)
                    hint.Text = type.SelectedIndex == FdmCalibrationRecipe.Kinds.Length
                        ? "Filamenttest fest: Geschwindigkeit 200 mm/s, Volumenstrom 32 mm³/s, 12 Schichten. Das Ergebnis steht auf einem Tower oder als Funktionstest dauerhaft auf Platte 1."
                        : "Vaseninfill liegt vorne auf den internen Plattenpositionen drei und vier außerhalb des Modells. Der größte Benchy bleibt vollständig auf Platte 1.";
                else if (temperature)
                    hint.Text = $"Vorgeschlagener Bereich für {material.SelectedItem}; die Temperatur bleibt für die gesamte Stufe konstant.";
                else if (type.SelectedIndex == 2)
                    hint.Text = "Langer Folgetest: 28 bis 35 mm³/s in 1 mm³/s-Stufen. Sollwerte liegen nach sichtbaren Q-Aufbaustrecken auf einer langen Klebermittelkante. Die beste erreichte/gemessene Stufe kann als konfliktfreier Volumenstrom-Ziellimit übernommen werden.";
                else if (type.SelectedIndex == 3)
                    hint.Text = "Neuer Vasentest: kreisförmige Basis mit 12 mm Radius und 12 mm Höhe. Bei 7,5 mm Innenradius entsteht ein langer 1.-Wand- und Zikzack-Infill-Verfahrweg; Druck- und Positionsanforderungen ohne externen Stützring sind bei der Bewertung zu prüfen.";
                else if (type.SelectedIndex == 4)
                    hint.Text = "Orientierter Förtebenchy mit 11,5 mm Ausgangsbreite und 3 % Offset, mit abschließendem Sprocket-Logo und Logo-Rückseite 3. Der reproduzierbare Träger-/Umriss-Druck dient als geometrischer Voxelschritthaltungstest.";
                else if (type.SelectedIndex == 5)
                    hint.Text = $"Geschwindigkeitssprünge auf nicht durch Kurven gebremsten geraden Bahnen. Die geplante Beschleunigungsgrenze steigt je Stufe. Core XY verwendet mit der Basis {settings.FastAcceleration} mm/s² 1.500, 2.000, … 5.000 mm/s². Ohne erkennbare Versätze ist die Maschine mechanisch verlässlich bis mindestens {settings.TravelSpeed:0.#} mm/s; melden Sie hier die letzte 100-Schritt-Stufe ohne Positionsverlust.";
                else
                    hint.Text = "Kleine beschriftete Türme: zuerst dasselbe TempTower/Geschwindigkeit mit 100–200, danach asymmetrisch 50/100/Testwert/350/400. Temperatur ist innerhalb jeder Stufe konstant; Schichten-Slider sichtbar ableiten.";
                updating = false;
            }
            type.SelectionChanged += (_, _) => Defaults();
            // Fills the fields for index 0 before any handler below is attached.
            Defaults();
            // When the box is checked, the layer count becomes value + (layers rounded down to
            // tens) − 1, where value is 1, 8000, 2 or 100 by kind. For kind 0 with 10 layers: 100
            // + 10 − 1 = 109. If the text cannot be parsed, 333 / 10 * 10 = 330 is used as the
            // tens part instead.
            detailed.Checked += (_, _) =>
            {
                if (detailed.IsChecked != true) return;
                updating = true;
                var value = type.SelectedIndex == 4 ? 1
                    : type.SelectedIndex == 5 ? 8000
                    : type.SelectedIndex == 6 ? 2
                    : 100;
                // Kinds 4, 5 and 6 always run with a zero step; the same assignment is repeated in
                // ValuesChanged and on OK.
                if (type.SelectedIndex is 4 or 5 or 6) step.Text = "0";
                var roundedLayers = (int.TryParse(layers.Text, out var current) ? current : 33 * 10 + 3) / 10 * 10;
                layers.Text = (value + roundedLayers - 1).ToString(CultureInfo.InvariantCulture);
                updating = false;
            };
            // When the box is unchecked, the kind's base is 46, 8000, 163 or 333 and the tens part
            // is at least 10. For kind 0 with 109 layers: roundedLayers = 100, so the count becomes 333 +
            // 100 − 1 = 432.
            detailed.Unchecked += (_, _) =>
            {
                if (detailed.IsChecked == true) return;
                updating = true;
                var value = type.SelectedIndex == 4 ? 46
                    : type.SelectedIndex == 5 ? 8000
                    : type.SelectedIndex == 6 ? 16 * 10 + 3
                    : 33 * 10 + 3;
                var roundedLayers = int.TryParse(layers.Text, out var current) ? current : value;
                roundedLayers = Math.Max(10, roundedLayers / 10 * 10);
                layers.Text = (value + roundedLayers - 1).ToString(CultureInfo.InvariantCulture);
                updating = false;
            };
            // Only recipe kinds have material-dependent ranges. CalibrationModels.Range supplies
            // them, and the fields are refilled from that range.
            material.SelectionChanged += (_, _) =>
            {
                if (type.SelectedIndex >= FdmCalibrationRecipe.Kinds.Length) return;
                updating = true;
                var defaults = FdmCalibrationRecipe.DefaultValues(type.SelectedIndex, CalibrationModels.Range(material.SelectedItem?.ToString()));
                start.Text = defaults.Start.ToString(CultureInfo.InvariantCulture);
                end.Text = defaults.End.ToString(CultureInfo.InvariantCulture);
                step.Text = defaults.Step.ToString(CultureInfo.InvariantCulture);
                layers.Text = defaults.LayerCount.ToString(CultureInfo.InvariantCulture);
                detailed.IsChecked = false;
                updating = false;
            };
            // Normalises typed layer counts and rewrites the hint with the summary of towers,
            // travel and height. The sender is null only for the first call from the dialog setup.
            void ValuesChanged(object? sender, TextChangedEventArgs? _)
            {
                if (updating) return;
                updating = true;
                // Rounds the requested count down to tens, with a minimum of 10. Example for kind
                // 0 while unchecked: 25 is not a multiple of ten, so the detailed box is checked
                // and the count becomes 100 + 20 − 1 = 119. An entry of 20 stays 20 and leaves the
                // box unchecked.
                if (sender == layers && int.TryParse(layers.Text, out var requested))
                {
                    var roundedLayers = Math.Max(10, requested / 10 * 10);
                    var value = type.SelectedIndex == 4 ? 46
                        : type.SelectedIndex == 5 ? 8000
                        : type.SelectedIndex == 6 ? 16 * 10 + 3
                        : 33 * 10 + 3;
                    // A detailed tower given a count that is not a multiple of ten falls back to
                    // the kind's base value, for example 333 for kind 0.
                    if (detailed.IsChecked == true && requested > roundedLayers) layers.Text = value.ToString();
                    else if (requested >= 30 || requested > roundedLayers)
                    {
                        detailed.IsChecked = true;
                        value = type.SelectedIndex == 4 ? 1
                            : type.SelectedIndex == 5 ? 8000
                            : type.SelectedIndex == 6 ? 2
                            : 100;
                        if (type.SelectedIndex is 4 or 5 or 6) step.Text = "0";
                        layers.Text = (value + roundedLayers - 1).ToString();
                    }
                    else
                    {
                        detailed.IsChecked = false;
                        layers.Text = roundedLayers.ToString();
                    }
                }
                if (type.SelectedIndex is 4 or 5 or 6) step.Text = "0";
                // The loop stops once a value lies past the end value, or at 99 entries when the
                // step is 0; while start, end or step is being typed and does not parse yet, the
                // summary stays.
                if (!double.TryParse(start.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var first)
                    || !double.TryParse(end.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var last)
                    || !double.TryParse(step.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var increment))
                { updating = false; return; }
                List<float> values = [];
                for (var current = first; values.Count < 99 && (current - first) * (current - last) <= 1e-9; current += increment)
                    values.Add((float)Math.Round(current, 3));
                // For n towers the travel is (n − 1) × 60 + 20 mm, 680 mm for 50 → 600 by 50. The
                // height per tower is the layer count × 0.2, so 10 layers give 2 mm.
                hint.Text = $"{values.Count} Türme × 60 mm Breite × jeweils {layers.Text} Schichten. Verfahrweg: {(values.Count - 1) * 60 + 20} mm. Z-Stufentabelle mit {(double.TryParse(layers.Text, out var count) ? count * FdmCalibrationRecipe.DialogLayer : 0):0.#} mm je Turm. Ein 100-Schnittpunkt-Test braucht kein Borter.";
                updating = false;
            }
            start.TextChanged += ValuesChanged;
            end.TextChanged += ValuesChanged;
            step.TextChanged += ValuesChanged;
            layers.TextChanged += ValuesChanged;
            // Replaces the hint that Defaults set with the numeric summary.
            ValuesChanged(null, null);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(buttons);
            var ok = new Button { Content = "Testmodell laden", IsDefault = true, Margin = new Thickness(4) };
            var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(4) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            // Exactly one of these is set when OK succeeds: a recipe for calibration kinds, or a
            // demo name for the extra entries.
            FdmCalibrationRecipe? result = null;
            string? demoName = null;
            // Extra entries map by their offset past Kinds.Length to "filament", "vase" or
            // anything else to "benchy". A recipe parse or creation error is shown in a message
            // box and the dialog stays open, so the user can correct the input.
            ok.Click += (_, _) =>
            {
                try
                {
                    if (type.SelectedIndex is 4 or 5 or 6) step.Text = "0";
                    if (type.SelectedIndex >= FdmCalibrationRecipe.Kinds.Length)
                    {
                        demoName = (type.SelectedIndex - FdmCalibrationRecipe.Kinds.Length) switch
                        {
                            0 => "filament",
                            1 => "vase",
                            _ => "benchy"
                        };
                        dialog.DialogResult = true;
                        return;
                    }
                    // Kinds 0 and 1 pass no material; from index 2 on, the selected material name
                    // is passed on.
                    var materialName = type.SelectedIndex < 2 ? null : material.SelectedItem?.ToString();
                    result = FdmCalibrationRecipe.Create(
                        type.SelectedIndex,
                        materialName,
                        float.Parse(start.Text, CultureInfo.InvariantCulture),
                        float.Parse(end.Text, CultureInfo.InvariantCulture),
                        float.Parse(step.Text, CultureInfo.InvariantCulture),
                        int.Parse(layers.Text, CultureInfo.InvariantCulture),
                        type.SelectedIndex >= 4 || detailed.IsChecked == true);
                    dialog.DialogResult = true;
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, "Kalibrierung");
                }
            };
            // A cancelled dialog, or one closed without a result, leaves the current project
            // untouched.
            if (DialogLayoutStore.ShowDialog(dialog, true) != true || (result is null && demoName is null)) return;
            // The user must agree to replace the current project before anything is loaded.
            if (!await ConfirmProjectReplacementAsync("Testmodell laden")) return;
            var chosen = result;
            var name = chosen?.Name ?? demoName!;
            bool loaded = false;
            await RunEdit(async () =>
            {
                (Mesh Mesh, string Name) model;
                if (demoName is not null)
                {
                    // Demo models come with the name the slicer recognises (vase mode, flow tower).
                    var demo = new FdmDemoModels();
                    model = demoName == "filament" ? demo.FlowFollowUpTower(Profile)
                        : demoName == "vase" ? demo.Vase(Profile)
                        : demo.Benchy(Profile);
                }
                else
                {
                    // Building the tower mesh runs on the thread pool so the UI stays responsive
                    // inside RunEdit. The recipe travels in the object name, where
                    // CurrentCalibration finds it when the tower is sliced.
                    var tower = await Task.Run(() => FdmCalibration.BuildMesh(chosen!));
                    model = (tower.CenterOnBed(Profile.Width / 2, Profile.Depth / 2), name);
                }
                await ApplyFdmJob(model.Mesh, model.Name);
                loaded = true;
                // Only the speed kind shows the reading instructions after loading; the
                // temperature in the text is the print and bed temperature from the settings
                // snapshot.
                if (chosen?.Kind == "Geschwindigkeit")
                {
                    var temperature = settings.NozzleTemp + $"/{settings.BedTemp}";
                    MessageBox.Show(this,
                        "Schachbrett und Druchalle haben jede erreichte Geschwindigkeit als einzelne gerade Bahn. Kurven halten die Beschleunigung absichtlich in der G-Code-Vorausschau. Am hinteren Ende nur die erste ohne Schichtversatz druckbare Stufe notieren. Beurteilen Sie unten: Feinkrone, Boden-/Seitenumriss, fehlende oder übersprungene Lagen. Wiederholen Sie den Test nur, wenn eine vermutete Grenze mindestens 100 mm/s unter der geplanten Zahl liegt. Spezifische Werte bitte nur mit Filament, Nozzle "
                            + $"{temperature}, Ironing und Scarf notieren.",
                        "Geschwindigkeitsgrenzen prüfen");
                }
            });
            // The loaded model is sliced at once, so its job opens in the layer preview.
            if (loaded) JobSlice_Click(sender, e);
        }

        /// <summary>
        /// Replaces the project with the calibration or demo job's model alone on the plate, in
        /// slot 0; the previous project goes onto the undo stack, and the test model is saved as a
        /// new project, never over the replaced one's file.
        /// </summary>
        private async Task ApplyFdmJob(Mesh mesh, string name)
        {
            var old = Snapshot();
            ExitFdmPreview();
            await Restore(old with { Objects = [new ProjectObject(name, mesh, new byte[mesh.Faces.Length], System.Numerics.Quaternion.Identity)] });
            Remember(old);
            ResetProjectSaveTracking();
        }

        /// <summary>
        /// JSON file of the recorded calibration measurements.
        /// </summary>
        private static string CalibrationResultsPath
            => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorlaLix", "calibration-results.json");

        /// <summary>
        /// Lists every stage with its target value and the highest planned speed (and flow for flow
        /// recipes) taken from the job layers. Saves an optional measurement and, on request,
        /// adopts the selected stage as a flow or speed limit in the performance profile.
        /// </summary>
        private void ShowCalibrationMeasurement(FdmJob job, FdmCalibrationRecipe recipe)
        {
            var dialog = FilamentWindow(this, "Kalibrierstufen / Messung", 570, 540);
            var panel = new StackPanel { Margin = new Thickness(14) };
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.Content = scroll;
            panel.Children.Add(new TextBlock
            {
                Text = "Sollwerte und erreichbare geplante Geschwindigkeiten. Eine reale Qualitätsmessung oder eine gemessene Geschwindigkeit erst nach dem Testdruck manuell eintragen. Keine automatische Freigabe.",
                TextWrapping = TextWrapping.Wrap
            });
            var values = recipe.Values();
            var unit = recipe.Unit;
            var list = new ListBox { Height = 200, Margin = new Thickness(0, 8, 0, 8) };
            // For each stage, the highest flow its long wall segments reach under the speed
            // planner (FdmFlowCalibration.PlannedFlow). A stage without such segments, or with a
            // flow ≤ 1e-5, keeps its nominal value. The array stays empty for non-flow recipes and
            // is indexed only under IsFlow.
            var plannedFlows = recipe.IsFlow
                ? Enumerable.Range(0, values.Length).Select(stage =>
                {
                    double max = FdmFlowCalibration.PlannedFlow(job, stage);
                    return max <= 1e-5 ? values[stage] : max;
                }).ToArray()
                : [];
            // Stage n covers Z from n × StageHeight to (n + 1) × StageHeight; a stage without
            // layers reports a planned maximum of 0.
            for (int stage = 0; stage < values.Length; stage++)
            {
                float max = job.Layers.Where(layer => layer.CalibrationStage == stage)
                    .Select(layer => layer.MaxPlannedSpeed)
                    .DefaultIfEmpty(0).Max();
                list.Items.Add(
                    $"Stufe {stage + 1} · Z {stage * recipe.StageHeight:F2}–{(stage + 1) * recipe.StageHeight:F2} mm · {values[stage]} {unit} · geplantes Maximum {max:F1} mm/s"
                    + (recipe.IsFlow ? $" · lange Bahn {plannedFlows[stage]:F1} mm³/s" : ""));
            }
            list.SelectedIndex = 0;
            panel.Children.Add(list);
            panel.Children.Add(new TextBlock { Text = "Tatsächlicher Messwert (optional, mit Einheit)" });
            var measured = new TextBox();
            panel.Children.Add(measured);
            panel.Children.Add(new TextBlock { Text = "Beobachtung (z. B. beste Oberfläche / Ringing / Haftung)" });
            var observation = new TextBox { AcceptsReturn = true, Height = 66, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(observation);
            var save = new Button { Content = "Messung speichern", Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(save);
            // Flow adoption is offered only for flow recipes.
            var apply = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = "Nach realem Drucktest: ausgewählte fehlerfreie Stufe als Materiallimit übernehmen (10 % Reserve)",
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 475
                },
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = recipe.IsFlow ? Visibility.Visible : Visibility.Collapsed
            };
            panel.Children.Add(apply);
            if (recipe.IsFlow)
            {
                var recommendation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
                panel.Children.Add(recommendation);
                // The printer maximum is min(60, max(40, 0.987·d²·1000 − 49)) for nozzle diameter
                // d, 60 mm³/s being the highest flow a performance profile stores. For d = 0.4 this
                // gives 157.92 − 49 = 108.92 before the cap; for d = 0.2 the term is negative, so
                // 40 applies.
                void Recommend()
                {
                    if (list.SelectedIndex >= 0)
                        recommendation.Text =
                            $"Diese Stufe als Ziellimit für 1.75 mm Filament, "
                            + $"{job.Settings.Nozzle} mm Düse und {job.Settings.NozzleTemp} °C übernehmen: "
                            + $"{plannedFlows[list.SelectedIndex]:F1} mm³/s · ~20 % Überlastreserve · Drucker-Maximum "
                            + $"{Math.Min(60, Math.Max(40, 0.987f * job.Settings.Nozzle * job.Settings.Nozzle * 1000f - 49f)):F1} mm³/s";
                }
                list.SelectionChanged += (_, _) => Recommend();
                Recommend();
                panel.Children.Add(new TextBlock
                {
                    Text = "Nur Stufen mit erreichtem geplantem Volumenstrom auf langer Bahn übernehmen. Gilt für das aktuelle Druckprofil, Filament, Düse und Temperatur. Keine automatische Messung.",
                    TextWrapping = TextWrapping.Wrap
                });
            }
            var applySpeed = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = "Nach realem Drucktest: fehlerfreie, erreichte Geschwindigkeitsstufe als Tempolimit speichern",
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 475
                },
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = recipe.Kind == "Geschwindigkeit" ? Visibility.Visible : Visibility.Collapsed
            };
            panel.Children.Add(applySpeed);
            if (recipe.Kind == "Geschwindigkeit")
            {
                // Rewrites the check box text for the selected stage, with the acceleration and
                // corner limit the tower was printed with.
                void DescribeSpeed()
                {
                    if (list.SelectedIndex < 0) return;
                    float speed = values[list.SelectedIndex];
                    applySpeed.Content = new TextBlock
                    {
                        Text = $"Fehlerfreie Stufe als Materiallimit speichern: {speed:F1} mm/s, max. Beschl. {job.Settings.FastAcceleration} mm/s², Kurve {job.Settings.FastCornerPercent} %",
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 475
                    };
                }
                list.SelectionChanged += (_, _) => DescribeSpeed();
                DescribeSpeed();
                panel.Children.Add(new TextBlock
                {
                    Text = "Nur erreichte lange Testbahnen übernehmen; Beschleunigung und Kurvenlimit stammen aus diesem Kalibriertest.",
                    TextWrapping = TextWrapping.Wrap
                });
            }
            // The measurement is written first. Both adoption steps run only afterwards, so an
            // adoption that is rejected by an exception still leaves the saved record, and the
            // dialog then stays open with the error.
            save.Click += (_, _) =>
            {
                if (list.SelectedIndex < 0) return;
                try
                {
                    // Same printer maximum as in Recommend; it is 0 for non-flow recipes, where
                    // reachedDomain is null.
                    var allowedFlow = recipe.IsFlow
                        ? Math.Min(60f,
                            Math.Max(40,
                                0.987f * job.Settings.Nozzle * job.Settings.Nozzle * 1000f - 49f))
                        : 0f;
                    // An empty measured field stores null; otherwise the text must be a number,
                    // which the store accepts in 0–100000. reachedDomain records whether the
                    // stage's planned flow stayed at least 0.001 below the printer maximum.
                    FdmCalibrationResultStore.Save(
                        CalibrationResultsPath, list.SelectedIndex, recipe, Profile,
                        job.Settings.NozzleTemp, job.Settings.BedTemp,
                        string.IsNullOrWhiteSpace(measured.Text)
                            ? null
                            : ParseDouble(measured),
                        observation.Text,
                        reachedDomain: recipe.IsFlow
                            ? plannedFlows[list.SelectedIndex] + 1e-3f < allowedFlow
                            : null);
                    MessageBox.Show(this, "Kalibrierung gespeichert.", "DorlaLix");
                    if (recipe.IsFlow && apply.IsChecked == true)
                    {
                        // Cleared before validation, so a rejected adoption does not stay ticked
                        // for the next save.
                        apply.IsChecked = false;
                        var lower = Math.Min(recipe.Start, recipe.End);
                        var upper = Math.Max(recipe.Start, recipe.End);
                        // Stages at or above the printer maximum are refused.
                        if (plannedFlows[list.SelectedIndex] + 1e-3f >= allowedFlow)
                            throw new InvalidOperationException(
                                $"Nur kalibrierte Stufen unterhalb von {allowedFlow:F1} mm³/s "
                                + "übernehmen; bereits die nächste Stufe wäre mit diesem Material/Düse/Temperatur nicht sicher.");
                        // The planned flow must lie within the recipe's start–end range, with a
                        // tolerance of 0.001 at either end.
                        if (plannedFlows[list.SelectedIndex] < lower - 1e-3f
                            || plannedFlows[list.SelectedIndex] > upper + 1e-3f)
                            throw new InvalidOperationException(
                                "Diese Stufe hat den geplanten Volumenstrom-Zielbereich nicht erreicht. "
                                + "Beobachtung hat keine automatische Wirksamkeit.");
                        // The stage's flow, less the 10 % reserve, becomes the flow limit of the
                        // performance profile for this printer, filament, nozzle and temperature;
                        // ResolvePerformance applies it from the next slice on.
                        StorePerformance(job.Settings with { MaxVolumetricFlow = FdmFlowCalibration.RecommendedLimit((int)Math.Floor(plannedFlows[list.SelectedIndex])) }, true, false);
                        MessageBox.Show(this,
                            "Sicherer Volumenstrom übernommen. Slicer-Ziellimit wurde gespeichert; vorhandene Stücke sind nach der Gültigkeitsprüfung als veraltet markiert.",
                            "DorlaLix");
                    }
                    if (applySpeed.IsChecked == true)
                    {
                        // Cleared first, for the same reason as the flow box.
                        applySpeed.IsChecked = false;
                        var maximumPlanned = job.Layers
                            .Where(layer => layer.CalibrationStage == list.SelectedIndex)
                            .Select(layer => layer.MaxPlannedSpeed).DefaultIfEmpty(0).Max();
                        var lower = Math.Min(recipe.Start, recipe.End);
                        var upper = Math.Max(recipe.Start, recipe.End);
                        // The stage's highest planned speed must fall within the recipe's
                        // start–end range, with a 0.001 tolerance.
                        if (maximumPlanned + 1e-3f < lower || maximumPlanned - 1e-3f > upper)
                            throw new InvalidOperationException(
                                "Diese Stufe hat den geplanten Bereich nicht erreicht. "
                                + "Beobachtung hat keine automatische Wirksamkeit.");
                        // The reached speed, with the tower's acceleration and corner limit, becomes
                        // the speed limit of the performance profile and the printer's verified
                        // machine limit for this feed.
                        var reached = job.Settings with { Speed = Math.Min((int)Math.Floor(maximumPlanned), Profile.MaxSpeed) };
                        FdmMachineMotionProfiles.Save(MachineMotionPath, new(PerformancePrinterKey, reached.Feed, reached.Speed,
                            reached.FastAcceleration, reached.FastCornerPercent, Math.Min(reached.TravelSpeed, Profile.MaxSpeed), DateTime.Now));
                        StorePerformance(reached, false, true);
                        MessageBox.Show(this, "Geschwindigkeitsgrenzen wurden gespeichert und gelten ab dem nächsten Slice.", "DorlaLix");
                    }
                    // Reached only when saving and every requested adoption succeeded.
                    dialog.Close();
                }
                catch (Exception error) { MessageBox.Show(this, error.Message, "DorlaLix"); }
            };
            DialogLayoutStore.ShowDialog(dialog, true);
        }

        /// <summary>
        /// Dropping the pending request makes every running build see itself as obsolete. Clearing
        /// the segments and the index stops DrawCutContourScreen from drawing stale geometry.
        /// </summary>
        private void ClearCutContour()
        {
            if (cutContourRequest is not null)
            {
                cutContourRequest = null;
                Interlocked.Increment(ref cutContourRevision);
            }
            cutContourSegments = [];
            cutOcclusion = [];
        }

        /// <summary>
        /// If the mesh, plane, radius and scene objects all match the pending request, only the
        /// status text is extended. Otherwise the old outline is discarded and a new request is
        /// stored. A build starts only when none is running, because a running loop picks up the
        /// newest request on its own.
        /// </summary>
        private void UpdateCutContour(Mesh mesh, Vector3 normal, float position, float radius)
        {
            var scene = items.Select(i => i.Mesh).ToArray();
            var request = cutContourRequest;
            // The scene is compared element by element, so any added, removed or reordered object
            // forces a new computation.
            if (request?.Mesh == mesh && request.Normal == normal
                && request.Position == position && request.Radius == radius
                && request.SceneMeshes.Length == scene.Length
                && request.SceneMeshes.Zip(scene).All(p => p.First == p.Second))
            {
                if (CutInfo is not null)
                    CutInfo.Text += cutContourRunning
                        ? " · Berechne Schnittmarkierung …"
                        : $" · {cutContourSegments.Length:N0} Kontursegmente";
                return;
            }
            cutContourSegments = [];
            cutOcclusion = [];
            if (CutInfo is not null)
                CutInfo.Text += " · Berechne Schnittmarkierung …";
            cutContourRequest = new CutContourRequest(mesh, normal, position, radius,
                Interlocked.Increment(ref cutContourRevision), scene);
            if (!cutContourRunning) BuildCutContourLatest();
        }

        /// <summary>
        /// Keeps computing until the request it finished is still the newest one, so a burst of
        /// updates yields at most one stale run plus one current run. cutContourRunning stays true
        /// for the whole loop and is reset in finally.
        /// </summary>
        private async void BuildCutContourLatest()
        {
            cutContourRunning = true;
            try
            {
                CutContourRequest? request;
                do
                {
                    request = cutContourRequest;
                    if (request is null) return;
                    MainWindow.CutContourSegment[]? result = null;
                    CutOcclusionIndex[]? index = null;
                    try
                    {
                        // CutContourWork compares the request's revision with the shared counter, so
                        // both the segment pass and the occlusion indexes stop early on the thread
                        // pool once a newer request exists.
                        (result, index) = await Task.Run(() => new CutContourWork { owner = this, request = request }.Build());
                    }
                    catch (Exception error)
                    {
                        // An error is reported only for the current request; a failed stale
                        // request falls through to the next loop pass.
                        if (request == cutContourRequest)
                        {
                            if (CutInfo is not null)
                                CutInfo.Text += " · Schnittmarkierung nicht verfügbar: " + error.Message;
                            return;
                        }
                    }
                    // continue jumps to the while test, which is true here, so the newest request
                    // is computed next.
                    if (request != cutContourRequest) continue;
                    // Results are used only when workspaceTool equals 4 and the selected object
                    // still owns the mesh. A null result means the work was abandoned as obsolete.
                    if (result is not null && index is not null && workspaceTool == 4
                        && SelectedObject?.Mesh == request.Mesh)
                    {
                        cutContourSegments = result;
                        cutOcclusion = index;
                        if (CutInfo is not null)
                            CutInfo.Text = $"{CutPosition.Value:F1} % · {request.Position:F2} mm · {result.Length:N0} Kontursegmente";
                        QueueCutScreen();
                    }
                } while (request != cutContourRequest);
            }
            finally { cutContourRunning = false; }
        }

        /// <summary>
        /// Returns every piece where the triangles cross the plane dot(v, normal) = position,
        /// tagged with its source face index. Returns null once obsolete reports true. Signed
        /// distances are computed once per vertex, and each face is classified by the signs of its
        /// three vertices.
        /// </summary>
        private static CutContourSegment[] BuildCutContourSegments(
            CutContourRequest request,
            Func<bool> obsolete)
        {
            // Distances within ±1e-5 count as lying on the plane.
            int Sign(float value) => value > 1e-5f ? 1 : value < -1e-5f ? -1 : 0;
            var mesh = request.Mesh;
            var normal = Vector3.Normalize(request.Normal);
            var position = request.Position;
            var segments = new List<CutContourSegment>();
            var vertices = mesh.Vertices;
            var distances = new float[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                // The obsolete callback is polled only every 4096 vertices, and again every 4096
                // faces below, to keep the checks cheap.
                if ((i & 4095) == 0 && obsolete()) return null!;
                distances[i] = Vector3.Dot(vertices[i], normal) - position;
            }
            int sourceFace = -1;
            // Collects plane-lying edges by their ordered vertex pair, so an edge shared by two
            // faces yields only one segment.
            var edgeHits = new HashSet<(int First, int Second)>();
            Vector3 OnPlane(Vector3 value) => value - normal * (Vector3.Dot(value, normal) - position);
            // Orders the vertex pair so both faces that share an edge compute the same point. The
            // plane is crossed at t = a / (a − b): with distances 2 and −1, t = 2/3 from the first
            // vertex. The result is projected back onto the plane to remove rounding drift.
            Vector3 Cross(int first, int second)
            {
                if (first > second) (first, second) = (second, first);
                var a = distances[first];
                var b = distances[second];
                return OnPlane(Vector3.Lerp(vertices[first], vertices[second], a / (a - b)));
            }
            // Drops pieces shorter than 1e-5 (squared length 1e-10) that arise when crossings
            // coincide.
            void Segment(Vector3 first, Vector3 second)
            {
                if (Vector3.DistanceSquared(first, second) > 1e-10f)
                    segments.Add(new CutContourSegment(first, second, sourceFace));
            }
            void OnEdge(int first, int second)
            {
                var edge = (Math.Min(first, second), Math.Max(first, second));
                if (edgeHits.Add(edge)) Segment(OnPlane(vertices[first]), OnPlane(vertices[second]));
            }
            for (int f = 0; f < mesh.Faces.Length; f++)
            {
                if ((f & 4095) == 0 && obsolete()) return null!;
                sourceFace = f;
                var face = mesh.Faces[f];
                int a = face.A, b = face.B, c = face.C;
                int A = Sign(distances[a]), B = Sign(distances[b]), C = Sign(distances[c]);
                // Skips faces entirely on one side, and also faces lying fully in the plane.
                if (A == B && B == C) continue;
                // No vertex is on the plane, so one vertex sits alone on its side and both edges
                // leading to it are cut.
                if (A != 0 && B != 0 && C != 0)
                {
                    if (A == B) Segment(Cross(a, c), Cross(b, c));
                    else if (A == C) Segment(Cross(a, b), Cross(c, b));
                    else Segment(Cross(b, a), Cross(c, a));
                }
                else if (A == 0 && B == 0) OnEdge(a, b);
                else if (A == 0 && C == 0) OnEdge(a, c);
                else if (B == 0 && C == 0) OnEdge(b, c);
                else if (A == 0 && B != C) Segment(OnPlane(vertices[a]), Cross(b, c));
                else if (B == 0 && A != C) Segment(OnPlane(vertices[b]), Cross(a, c));
                else if (C == 0 && A != B) Segment(OnPlane(vertices[c]), Cross(a, b));
            }
            return obsolete() ? null! : [.. segments];
        }

        /// <summary>
        /// Maps each contour segment to view pixels through local, which keeps the depth in Z,
        /// cuts it at the near value and clips it to the view. Each part is split into pieces of
        /// about 1.25 px, and the occlusion indexes are tested at the midpoint of every piece. The
        /// visible geometry is drawn in two colours as rounded strokes on cutScreen.
        /// </summary>
        private void DrawCutContourScreen(
            Func<System.Numerics.Vector3, Point3D> local,
            Point3D eye, double focal, double near, double width, double height)
        {
            // Nothing is drawn until a build has stored both segments and an occlusion index.
            if (cutScreen is null || cutContourSegments.Length == 0 || cutOcclusion.Length == 0) return;
            var visible = new StreamGeometry();
            var view = new CutView
            {
                width = width, height = height, focal = focal, near = near, visible = visible,
                origin3 = new System.Numerics.Vector3((float)eye.X, (float)eye.Y, (float)eye.Z)
            };
            using (var c = visible.Open())
            {
                foreach (var sourceSegment in cutContourSegments)
                {
                    var first = sourceSegment.A;
                    var second = sourceSegment.B;
                    var a = local(first);
                    var b = local(second);
                    if (a.Z < near && b.Z < near) continue;
                    // When only one end is past the near value, that end is moved to the crossing.
                    // The world endpoint and the camera point move by the same fraction, so later
                    // depth sampling stays consistent.
                    if (a.Z < near) { double f = (near - a.Z) / (b.Z - a.Z); first = Vector3.Lerp(first, second, (float)f); a += (b - a) * f; }
                    else if (b.Z < near) { double f = (near - a.Z) / (b.Z - a.Z); second = Vector3.Lerp(first, second, (float)f); b = a + (b - a) * f; }
                    // local has already projected to view pixels, so only X and Y are taken.
                    Point A = new(a.X, a.Y), B = new(b.X, b.Y);
                    if (!double.IsFinite(A.X) || !double.IsFinite(A.Y)
                        || !double.IsFinite(B.X) || !double.IsFinite(B.Y))
                        continue;
                    var clipVector = B - A;
                    if (!ClipSegmentToScreen(A, B, out var min, out var max, ref view)) continue;
                    // About one piece per 1.25 px of clipped screen length; a fully visible 100 px
                    // segment gives ceil(80) = 80 pieces.
                    int pieces = Math.Max(1, (int)Math.Ceiling(clipVector.Length * (max - min) / 1.25));
                    double previous = min;
                    double? open = null;
                    // Each piece is sampled at its screen midpoint. Equal screen steps are not
                    // equal steps along the 3D segment, so x corrects the parameter for depth:
                    // with a.Z = 1, b.Z = 3 and t = 0.5, x = 0.5 / (1.5 + 0.5) = 0.25.
                    for (int p = 0; p < pieces; p++)
                    {
                        double next = min + (max - min) * (p + 1) / pieces;
                        double t = (previous + next) * .5;
                        double x = t * a.Z / ((1 - t) * b.Z + t * a.Z);
                        var sourcePoint = Vector3.Lerp(first, second, (float)x);
                        double depth = a.Z + (b.Z - a.Z) * x;
                        // Only runs of consecutive pieces that no model surface hides go into the
                        // geometry. A run opens at its first visible piece and is written when a
                        // hidden piece follows, or at the segment end.
                        if (IsCutPointVisible(sourcePoint, depth, sourceSegment.Face, ref view))
                        { if (open is null) open = previous; }
                        else if (open is double start)
                        {
                            c.BeginFigure(A + clipVector * start, false, false);
                            c.LineTo(A + clipVector * previous, true, false);
                            open = null;
                        }
                        previous = next;
                    }
                    if (open is double last) { c.BeginFigure(A + clipVector * last, false, false); c.LineTo(A + clipVector * max, true, false); }
                }
            }
            // Frozen so the same geometry can be shared by both strokes below.
            visible.Freeze();
            if (visible.IsEmpty()) return;
            // The darker, wider pass is added to the canvas first, so the narrower yellow pass is
            // drawn on top of it.
            AddCutStroke(Color.FromRgb(67, 52, 0), 2.5, ref view); AddCutStroke(Color.FromRgb(255, 228, 0), 1.55, ref view);
        }
        /// <summary>
        /// Creates the overlay canvas once and inserts it directly after the view in the parent
        /// Grid, so it lies above the 3D view without taking input. Nothing happens if the view is
        /// not inside a Grid. Camera, size and hit-test changes each queue a redraw.
        /// </summary>
        private void EnsureCutScreen()
        {
            if (cutScreen is not null || View is null
                || View.Parent is not Grid grid) return;
            cutScreen = new Canvas { IsHitTestVisible = false, ClipToBounds = true, Visibility = Visibility.Collapsed };
            grid.Children.Insert(grid.Children.IndexOf(View) + 1, cutScreen);
            camera.Changed += (_, _) => QueueCutScreen();
            View.SizeChanged += (_, _) => QueueCutScreen();
            View.IsHitTestVisibleChanged += (_, _) => QueueCutScreen();
        }
        /// <summary>
        /// Merges redraw requests into at most one pending dispatcher call at Render priority.
        /// Nothing is queued during shutdown, or while the canvas is hidden and no corners are
        /// stored.
        /// </summary>
        private void QueueCutScreen()
        {
            if (cutScreen is null || cutScreenQueued || Dispatcher.HasShutdownStarted
                || cutScreenCorners is null && cutScreen.Visibility != Visibility.Visible) return;
            cutScreenQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            { cutScreenQueued = false; DrawCutScreen(); });
        }
    }
}
