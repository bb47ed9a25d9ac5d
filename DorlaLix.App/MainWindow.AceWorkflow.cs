/*
 * Runs the filament spool manager and its modal helper dialogs, and sets up the workspace handles
 * used for sizing and rotating objects. FilamentManager_Click loads the spool inventory and picks
 * a usage source: the current slice estimate or the last job sent to this printer. It then lists
 * each slot's planned use against the spool assigned to that slot. Every button hands a change to
 * FilamentInventory, then reloads the file and refreshes the list. For handles,
 * RefreshFrameHandles derives box corners and face centres from the selected mesh bounds, each
 * with the opposite point as its anchor. ProjectHandle maps those points to screen space, and
 * ScaleFromHandle turns a pointer drag into a per-axis scale about that anchor.
 */
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorlaLix.Core;
using Vector = System.Windows.Vector;

namespace DorlaLix.App;

public partial class MainWindow
{
    void FilamentManager_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while busy and for printer profiles that are not FDM, since only FDM
        // slots carry spools.
        if (busy || Profile.Technology != PrintTechnology.Fdm) return;
        FilamentInventory state;
        // If loading fails, the dialog never opens, so none of the buttons below can write over an
        // inventory file that could not be read.
        try { state = FilamentInventory.Load(FilamentInventoryPath); }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Der Rollenbestand konnte nicht geladen werden. Die Datei wird nicht überschrieben.\n" + exception.Message, "Filamentmanager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The palette is cloned so the colours stay fixed while the dialog is open. The ACE flag
        // comes from the current FDM job's settings when there is one, and otherwise from the
        // effective process settings.
        string key = FilamentPrinterKey; uint[] colors = (uint[])palette.Clone(); var estimate = CurrentMaterialEstimate(); bool ace = (CurrentFdmJob() ? fdmJob.Settings : ReadProcessSettings().Effective()).Feed == "ACE";
        // A job sent earlier for this printer key sets the ACE flag of that job, and the source box
        // then opens on it; its stored estimate and colours are listed when that source is chosen.
        sentMaterials.TryGetValue(key, out var sent); bool actual = sent is not null;
        if (actual) ace = sent!.Ace;
        var d = FilamentWindow(this, "Filamentmanager · DorlaLix", 1230, 630);
        var root = new DockPanel { Margin = new Thickness(14) }; d.Content = root;
        var head = new StackPanel(); DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
        head.Children.Add(new TextBlock { Text = "Filamentrollen und Restbestand", FontSize = 21, FontWeight = FontWeights.SemiBold });
        head.Children.Add(new TextBlock { Text = Profile.Name + " · " + (LanPrinters.SelectedItem is LanPrinter printer ? printer.Ip : "Offline-Profil") + " · " + (ace ? "ACE aktiv" : "Direkte Spule aktiv"), Margin = new Thickness(0, 5, 0, 5) });
        head.Children.Add(new TextBlock { Text = "Neue Rolle anmelden, gebrauchte Rolle wieder einlegen oder Restgewicht korrigieren. Netto-Filamentgewicht ohne Spulenkörper. Rollen bleiben beim Entnehmen im lokalen Bestand.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 7) });
        var source = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        source.Items.Add("Aktuelle Slice-Vorschau (Projektfächer)");
        if (sent is not null) source.Items.Add("Letzter gestarteter Auftrag (physische Fächer): " + sent.Filename);
        // Index 1 exists only when a sent job exists, so selecting it is safe only in that case.
        source.SelectedIndex = actual ? 1 : 0; head.Children.Add(source);
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) }; head.Children.Add(summary);
        var footer = new StackPanel { Margin = new Thickness(0, 9, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var storage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 7) }; footer.Children.Add(storage);
        var buttonRow = new WrapPanel(); footer.Children.Add(buttonRow);
        footer.Children.Add(new TextBlock { Text = "Schätzung aus den geplanten Extrusionsbahnen mit Materialdichte und Flow. Ohne angemeldete Rolle wird mit PLA (1,24 g/cm³) gerechnet. Beim gestarteten Auftrag werden Turmspülbahnen und separat angeforderte Firmware-Spülung dem tatsächlichen Zielfach zugeordnet. Die Slice-Schätzung zeigt die Projektfächer. Anfahrmaterial fehlt noch. Vorschlagswerte sind keine Kalibrierung. Slicen und Export buchen nichts ab. Die Abbuchung erfolgt in diesem Entwicklungsstand manuell nach dem realen Druck.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
        var list = new ListView { SelectionMode = System.Windows.Controls.SelectionMode.Single, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Background = (Brush)FindResource("SurfaceBrush"), Foreground = (Brush)FindResource("TextBrush") };
        var view = new GridView();
        // Each column binds by property name to the anonymous row objects built in Refresh, so the
        // path must match those names exactly, such as "Stuetzen".
        void AddColumn(string header, string path, double width) => view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = width });
        AddColumn("Fach", "Fach", 116);
        AddColumn("Rolle", "Rolle", 170);
        AddColumn("Rest", "Rest", 78);
        AddColumn("Modell", "Modell", 75);
        AddColumn("Infill", "Infill", 75);
        AddColumn("Stützen", "Stuetzen", 75);
        AddColumn("Turm", "Turm", 70);
        AddColumn("Spülen*", "Spuelen", 78);
        AddColumn("Wechsel", "Wechsel", 65);
        AddColumn("Bedarf*", "Bedarf", 78);
        AddColumn("Prognose*", "Prognose", 250);
        list.View = view; root.Children.Add(list);
        // Kept in the same order as the list items, so a list index maps straight to a usage row
        // and its slot.
        FilamentUsage[] rows = Array.Empty<FilamentUsage>();
        void Refresh()
        {
            // Index 1 shows the stored usage of the sent job. Otherwise usage is recomputed from
            // the key, colours and estimate captured when the dialog opened.
            rows = source.SelectedIndex == 1 && sent is not null ? state.ComputeUsage(key, sent.Colors, sent.Estimate) : state.ComputeUsage(key, colors, estimate);
            list.Items.Clear();
            foreach (var row in rows)
            {
                // A spool is shown only if one is mounted in this slot of this printer.
                FilamentSpool? spool = state.Mounted(key, (int)row.Slot);
                // Example: 250 g remaining and 310 g needed gives -60, so the forecast reports a
                // shortfall of 60 g. With no spool the forecast stays null and cannot be checked.
                double? rest = spool is null ? null : spool.RemainingGrams - row.TotalGrams;
                list.Items.Add(new { Fach = "Fach " + (row.Slot + 1), Rolle = spool is null ? "keine Rolle angemeldet" : spool.Name + " · " + spool.Material, Rest = spool is null ? "-" : GramsText(spool.RemainingGrams), Modell = GramsText(row.ModelGrams), Infill = GramsText(row.InfillGrams), Stuetzen = GramsText(row.SupportGrams), Turm = GramsText(row.TowerGrams), Spuelen = GramsText(row.PurgeGrams), Wechsel = row.ColorChanges.ToString(), Bedarf = GramsText(row.TotalGrams), Prognose = rest is null ? "ohne Rolle nicht prüfbar" : rest.Value < 0 ? "reicht nicht, es fehlen " + GramsText(-rest.Value) : "reicht, danach " + GramsText(rest.Value) + " Rest" });
            }
            summary.Text = source.SelectedItem + " · Gesamtbedarf " + GramsText(rows.Sum(row => row.TotalGrams));
            // The 1e-9 threshold counts a spool as empty once floating-point residue is all that
            // is left of it.
            storage.Text = "Rollenbestand: " + state.Spools.Count(spool => spool.RemainingGrams > 1e-9) + " Rollen mit Rest · " + FilamentInventoryPath;
        }
        // After every change the state is reloaded from disk, so the list always shows what the
        // file holds rather than the value the change returned.
        void Action(Action action) { action(); state = FilamentInventory.Load(FilamentInventoryPath); Refresh(); }
        void AddButton(string text, Action action) => AddFooterButton(buttonRow, text, action);
        // Slot 0 is the fallback when nothing is selected or the index is out of range.
        uint SelectedSlot() => list.SelectedIndex >= 0 && list.SelectedIndex < rows.Length ? rows[list.SelectedIndex].Slot : 0;
        // A new spool starts as PLA with 1000 g nominal and 1000 g remaining. Its colour comes
        // from the selected slot's palette entry, with the slot clamped to the last entry.
        AddButton("Neue Rolle einlegen", () => Action(() => { uint slot = SelectedSlot(); var item = EditSpool(d, new FilamentSpool(Guid.NewGuid(), "", "PLA", colors[Math.Min(slot, (uint)colors.Length - 1)] & 0xFFFFFF, 1000, 1000, DefaultDensity), isNew: true); if (item is null) return; state = FilamentInventory.InsertSpool(FilamentInventoryPath, key, slot, item); }));
        // Only spools with a real remainder are offered. With none, the user is told to register a
        // new spool first.
        AddButton("Vorhandene Rolle einlegen", () => Action(() => { var spools = state.Spools.Where(spool => spool.RemainingGrams > 1e-9).Select(spool => new StoredSpoolChoice(spool, spool.Label)).ToArray(); if (spools.Length == 0) { MessageBox.Show(d, "Kein gespeicherter Rollenrest vorhanden. Bitte zuerst eine neue Rolle anmelden.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; } var chosen = ChooseStoredSpool(d, spools); if (chosen is null) return; state = FilamentInventory.AssignSpool(FilamentInventoryPath, key, SelectedSlot(), chosen.Id); }));
        // Editing needs a resolvable assignment. EditSpool returns a copy that keeps every
        // property it does not edit, so the upsert replaces that same spool.
        AddButton("Rolle bearbeiten / Rest korrigieren", () => Action(() => { uint slot = SelectedSlot(); if (state.Mounted(key, (int)slot) is not { } spool) { MessageBox.Show(d, "Diesem Fach ist keine Rolle zugeordnet.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; } var edited = EditSpool(d, spool, isNew: false); if (edited is null) return; state = FilamentInventory.UpsertSpool(FilamentInventoryPath, edited); }));
        // Short-circuit evaluation skips the confirmation when the slot has no assignment.
        // Removing an assignment leaves the spool and its bookings stored.
        AddButton("Rolle entnehmen", () => Action(() => { uint slot = SelectedSlot(); if (state.Mounted(key, (int)slot) is null || MessageBox.Show(d, "Rollenzuordnung trennen? Netto-Filamentgewicht und Abbuchungen bleiben gespeichert.", Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return; state = FilamentInventory.RemoveAssignment(FilamentInventoryPath, key, slot); }));
        AddButton("Verbrauch buchen", () => Action(() =>
          {
              // Only rows that actually use filament and whose slot has an assigned spool can be
              // booked.
              var withUsage = rows.Where(row => row.TotalGrams > 1e-9 && state.Mounted(key, (int)row.Slot) is not null).ToArray();
              if (withUsage.Length == 0) { MessageBox.Show(d, "Kein verwaltetes Filament wird verwendet.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
              // One choice per used slot with its mounted spool.
              var choices = withUsage.Select(row => state.Mounted(key, (int)row.Slot) is { } spool ? new StoredSpoolChoice(spool, spool.Label) : null).OfType<StoredSpoolChoice>().ToArray();
              // A single candidate is taken without asking. Several candidates open the chooser in
              // booking mode.
              FilamentSpool? target = choices.Length == 0 ? null : choices.Length == 1 ? choices[0].Spool : ChooseStoredSpool(d, choices, true);
              if (target is null) return;
              // The suggestion adds up every used slot that holds the target spool. For example,
              // slots 0 and 2 both holding it with 12 g and 30 g suggest 42 g.
              double suggestion = withUsage.Where(row => state.Mounted(key, (int)row.Slot)?.Id == target.Id).Sum(row => row.TotalGrams);
              double? grams = AskConsumedGrams(d, target, suggestion); if (grams is null) return;
              state = FilamentInventory.RecordConsumption(FilamentInventoryPath, target.Id, grams.Value);
          }));
        // The flush matrix applies only to ACE feeding, so its button is added only then.
        if (ace) AddButton("Spülmengen-Matrix …", () => Action(() => EditPurgeMatrix(d, key, colors)));
        source.SelectionChanged += (_, __) => Refresh();
        AddButton("Schließen", d.Close);
        // Once the modal dialog closes, the ACE lists and stock display are updated so they pick
        // up any changes made inside it.
        Refresh(); DialogLayoutStore.ShowDialog(d, true); UpdateAceLists(); UpdateFilamentStockInfo();
    }
    /// <summary>
    /// A footer button whose action runs with the inventory's refusals (a spool already mounted
    /// elsewhere, a booking above the remainder, an unreadable file) shown instead of thrown.
    /// </summary>
    void AddFooterButton(Panel row, string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 3, 8, 0) };
        button.Click += (_, __) =>
        {
            try { action(); }
            catch (Exception exception) { MessageBox.Show(Window.GetWindow(row), exception.Message, "Filamentmanager", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        row.Children.Add(button);
    }
    /// <summary>
    /// Returns the edited copy of the spool, or null on cancel. For new spools the remaining weight
    /// follows the nominal weight while it is being typed.
    /// </summary>
    FilamentSpool? EditSpool(Window owner, FilamentSpool spool, bool isNew)
    {
        var d = FilamentWindow(owner, isNew ? "Neue Filamentrolle" : "Filamentrolle bearbeiten", 440, 490); var panel = new StackPanel { Margin = new Thickness(14) }; d.Content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        TextBox Field(string label, string value) { panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) }); var box = new TextBox { Text = value }; panel.Children.Add(box); return box; }
        var name = Field("Name / Farbe (z. B. Braun, Rolle Nr. 2)", spool.Name); var material = Field("Material (z. B. PLA, PETG, ABS)", spool.Material); var color = Field("RGB-Farbwert (#RRGGBB, Vorschlag aus Fachfarbe)", "#" + spool.Color.ToString("X6"));
        var nominal = Field("Ursprüngliches Netto-Filamentgewicht (g)", spool.NominalGrams.ToString(CultureInfo.CurrentCulture)); var remaining = Field("Aktuelles Restgewicht (g), ohne leere Spule", spool.RemainingGrams.ToString(CultureInfo.CurrentCulture));
        // The mirroring is attached only for new spools. It copies the nominal value whenever the
        // text parses, so a remainder typed afterwards is overwritten by later nominal edits.
        if (isNew) nominal.TextChanged += (_, __) => { if (double.TryParse(nominal.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)) remaining.Text = value.ToString(CultureInfo.CurrentCulture); };
        var density = Field("Materialdichte (g/cm³; PLA-Vorschlag 1,24)", spool.Density.ToString(CultureInfo.CurrentCulture));
        panel.Children.Add(new TextBlock { Text = "Die Rollenfarbe ändert die Modellfarben nicht automatisch. Bei Abweichung die Fachfarbe separat abgleichen.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 7) });
        var error = new TextBlock { Foreground = Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap }; panel.Children.Add(error);
        Button save = new() { Content = "Speichern", IsDefault = true, Margin = new Thickness(0, 8, 0, 3) }, cancel = new() { Content = "Abbrechen", IsCancel = true }; panel.Children.Add(save); panel.Children.Add(cancel); FilamentSpool? saved = null;
        save.Click += (_, __) =>
        {
            // Surrounding whitespace and any leading '#' characters are removed before the hex
            // check.
            string hex = color.Text.Trim().TrimStart('#');
            if (name.Text.Trim().Length == 0 || material.Text.Trim().Length == 0) { error.Text = "Bitte Name und Material angeben."; return; }
            // Exactly six hex digits are required, parsed with invariant culture into the 0xRRGGBB
            // value shown as "X6" above.
            if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb)) { error.Text = "Farbwert bitte als #RRGGBB eingeben."; return; }
            // Numbers use the current culture, so "1,24" parses under German settings. The rules
            // are: all values finite, nominal above zero, remaining from zero up to nominal, and
            // density above zero.
            if (!double.TryParse(nominal.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double nominalGrams) || !double.TryParse(remaining.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double remainingGrams) || !double.TryParse(density.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double densityValue) || !double.IsFinite(nominalGrams) || !double.IsFinite(remainingGrams) || !double.IsFinite(densityValue) || nominalGrams <= 0 || remainingGrams < 0 || remainingGrams > nominalGrams || densityValue <= 0)
            {
                error.Text = "Gewichte und Dichte bitte als positive Zahlen eingeben. Der Rest darf das Ausgangsgewicht nicht übersteigen.";
                return;
            }
            // The record copy keeps every property not listed here, including the spool's
            // identity.
            saved = spool with { Name = name.Text.Trim(), Material = material.Text.Trim(), Color = rgb, NominalGrams = nominalGrams, RemainingGrams = remainingGrams, Density = densityValue };
            d.DialogResult = true;
        };
        // saved is set only on a successful Save, and it is returned only when the dialog result
        // is true.
        return DialogLayoutStore.ShowDialog(d, true) == true ? saved : null;
    }
    /// <summary>
    /// Offers the given spools with the first one preselected. booking changes only the title and
    /// texts, and the result is the chosen spool, or null on cancel.
    /// </summary>
    FilamentSpool? ChooseStoredSpool(Window owner, StoredSpoolChoice[] spools, bool booking = false)
    {
        var d = FilamentWindow(owner, booking ? "Verbrauch buchen" : "Vorhandene Rolle einlegen", 680, 230); var panel = new StackPanel { Margin = new Thickness(14) }; d.Content = panel;
        panel.Children.Add(new TextBlock { Text = booking ? "Rollenwechsel erkannt. Bitte die tatsächlich verbrauchte Rolle auswählen und ihren Teilverbrauch manuell erfassen." : "Vorhandene Rolle auswählen. Das gespeicherte Restgewicht bleibt erhalten.", TextWrapping = TextWrapping.Wrap });
        var choice = new System.Windows.Controls.ComboBox { ItemsSource = spools, DisplayMemberPath = "Label", SelectedIndex = 0, Margin = new Thickness(0, 9, 0, 9) }; panel.Children.Add(choice);
        Button ok = new() { Content = booking ? "Auswählen" : "Einlegen", IsDefault = true }, cancel = new() { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(0, 5, 0, 0) }; panel.Children.Add(ok); panel.Children.Add(cancel);
        // The dialog closes with success only when an item is actually selected.
        ok.Click += (_, __) => { if (choice.SelectedItem is StoredSpoolChoice) d.DialogResult = true; };
        return DialogLayoutStore.ShowDialog(d, true) == true ? (choice.SelectedItem as StoredSpoolChoice)?.Spool : null;
    }
    /// <summary>
    /// Asks for the grams consumed from one spool and returns them only after a second
    /// confirmation, or null otherwise.
    /// </summary>
    double? AskConsumedGrams(Window owner, FilamentSpool spool, double suggestion)
    {
        var d = FilamentWindow(owner, "Tatsächlichen Verbrauch buchen", 465, 310); var panel = new StackPanel { Margin = new Thickness(14) }; d.Content = panel;
        panel.Children.Add(new TextBlock { Text = spool.Name + " · bisher ca. " + GramsText(spool.RemainingGrams) + " Rest", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Erst nach einem tatsächlich erfolgten Druck buchen. Geschätzter Bedarf (" + GramsText(suggestion) + "), ggf. inkl. Turmstruktur und Spülmatrix, ohne Anfahren. Bitte tatsächlichen Gesamtverbrauch oder eine korrigierte Schätzung inkl. Abfall eingeben.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        // The box is prefilled with the suggestion to two decimals, or left empty when there is no
        // positive suggestion.
        var box = new TextBox { Text = suggestion > 0 ? suggestion.ToString("0.00", CultureInfo.CurrentCulture) : "" }; panel.Children.Add(box);
        var error = new TextBlock { Foreground = Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap }; panel.Children.Add(error);
        Button confirm = new() { Content = "Verbrauch wirklich abbuchen", Margin = new Thickness(0, 9, 0, 4) }, cancel = new() { Content = "Abbrechen", IsCancel = true }; panel.Children.Add(confirm); panel.Children.Add(cancel);
        double? result = null;
        confirm.Click += (_, __) =>
        {
            // Accepted values are above zero and at most the remainder. With 120 g left, entering
            // 150 is rejected and entering 120 empties the spool.
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double grams) || !double.IsFinite(grams) || grams <= 0 || grams > spool.RemainingGrams) { error.Text = "Bitte einen positiven Wert bis zur Restmenge eingeben."; return; }
            // A second Yes/No prompt shows the resulting remainder, and the dialog stays open if
            // it is declined.
            if (MessageBox.Show(d, GramsText(grams) + " einmalig von dieser Rolle abziehen? Neuer Rest: " + GramsText(spool.RemainingGrams - grams), "Verbrauch bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            result = grams; d.DialogResult = true;
        };
        return DialogLayoutStore.ShowDialog(d, true) == true ? result : null;
    }

    void EditMode_Click(object s, RoutedEventArgs e) => SetRotateTool(false);
    void RotateMode_Click(object s, RoutedEventArgs e) => SetRotateTool(true);

    /// <summary>
    /// Tool indices: 0 is edit and 2 is rotate. Index 1 is the size tool that draws box handles.
    /// </summary>
    void SetRotateTool(bool rotate) => SetWorkspaceTool(rotate ? 2 : 0);
    void UpdateModeColors()
    {
        // Returns while the paint or cut button is still null.
        if (PaintModeButton is null || CutModeButton is null) return;
        // The array order matches the workspaceTool indices: 0 edit, 1 size, 2 rotate, 3 paint, 4
        // cut.
        Button[] buttons = { EditModeButton, SizeModeButton, RotateModeButton, PaintModeButton, CutModeButton };
        for (int index = 0; index < buttons.Length; index++)
        {
            Button button = buttons[index];
            if (index == workspaceTool)
            {
                // The active tool gets a fixed amber brush. The others use resource references, so
                // they follow theme resource changes.
                button.Background = new SolidColorBrush(Color.FromRgb(239, 190, 76));
                button.Foreground = Brushes.Black;
            }
            else
            {
                button.SetResourceReference(Control.BackgroundProperty, "ButtonBlueBrush");
                button.SetResourceReference(Control.ForegroundProperty, "ButtonTextBrush");
            }
        }
    }

    /// <summary>
    /// Projects a world point to view pixels by hand from the camera's position, look and up
    /// directions and field of view. Returns false when the point is not in front of the near plane
    /// or the result is not finite.
    /// </summary>
    bool ProjectHandle(Vector3 v, out Point p)
    {
        p = default;
        Vector3D look = camera.LookDirection; look.Normalize();
        Vector3D right = Vector3D.CrossProduct(look, camera.UpDirection); right.Normalize();
        // The up vector is rebuilt from right and look so the three axes are orthogonal even if
        // the camera's up direction is tilted.
        Vector3D up = Vector3D.CrossProduct(right, look);
        Vector3D relative = new Point3D(v.X, v.Y, v.Z) - camera.Position;
        double depth = Vector3D.DotProduct(relative, look);
        // Points on or behind the near plane have no usable projection, and a view under one pixel
        // wide has no valid scale.
        if (depth <= camera.NearPlaneDistance || View.ActualWidth < 1) return false;
        // Field of view times π/360 is half the angle in radians, so this gives pixels per world
        // unit at that depth. Example: width 800, 90°, depth 10 gives tan 45° = 1, so 800/20 = 40
        // px per unit.
        double scale = View.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360) * depth);
        // Screen y grows downward, so the up component is subtracted.
        p = new Point(View.ActualWidth / 2 + Vector3D.DotProduct(relative, right) * scale,
                      View.ActualHeight / 2 - Vector3D.DotProduct(relative, up) * scale);
        return double.IsFinite(p.X) && double.IsFinite(p.Y);
    }

    void RefreshFrameHandles()
    {
        if (HandleCanvas is null) return;
        // Clearing happens before every early return, so handles from an earlier state never stay
        // on screen.
        HandleCanvas.Children.Clear(); frameHandles.Clear(); rotationSegments.Clear();
        if (fdmPreviewActive || resinPreparing) return;
        SceneObject? selected = SelectedObject;
        if (selected is null) return;
        // The rotate tool draws rings instead, and only the size tool (1) draws box handles.
        if (workspaceTool == 2) { RefreshRotationRings(selected); return; }
        if (workspaceTool != 1) return;
        var (min, max) = selected.Mesh.Bounds();
        Vector3 center = (min + max) / 2;
        foreach (float x in new[] { min.X, max.X })
            foreach (float y in new[] { min.Y, max.Y })
                foreach (float z in new[] { min.Z, max.Z })
                {
                    Vector3 corner = new Vector3(x, y, z);
                    // min+max-corner is the diagonally opposite corner. Example: bounds (0,0,0) to
                    // (10,4,2) and corner (10,0,2) give anchor (0,4,0). Bits 1|2|4 let a corner
                    // scale all three axes.
                    AddFrameHandle(corner, 1 | 2 | 4, min + max - corner);
                }
        for (int axis = 0; axis < 3; axis++)
        {
            Vector3 offset = axis == 0 ? new Vector3((max.X - min.X) / 2, 0, 0) :
                             axis == 1 ? new Vector3(0, (max.Y - min.Y) / 2, 0) : new Vector3(0, 0, (max.Z - min.Z) / 2);
            // A flat axis would put both face handles on the centre, so they are skipped.
            if (offset.LengthSquared() < 1e-8) continue;
            // The mask 1 << axis gives 1 for X, 2 for Y and 4 for Z. Each face handle anchors on
            // the opposite face centre.
            AddFrameHandle(center + offset, 1 << axis, center - offset);
            AddFrameHandle(center - offset, 1 << axis, center + offset);
        }
    }

    /// <summary>
    /// Picks the handle nearest to the point within 9 pixels, or null if none is that close.
    /// </summary>
    FrameHandle? PickFrameHandle(Point p) => frameHandles
        .Where(h => (h.Item2 - p).Length <= 9).OrderBy(h => (h.Item2 - p).LengthSquared)
        .Select(h => h.Item1).FirstOrDefault();

    /// <summary>
    /// Handle and travel positions depend on view size through the projection, so both are rebuilt
    /// on resize.
    /// </summary>
    void HandleSizeChanged(object s, SizeChangedEventArgs e)
    {
        RefreshFrameHandles();
        RefreshTravelScreen();
    }
    void PaintModeChanged(object s, RoutedEventArgs e) => RefreshFrameHandles();

    // Scaling around the fixed opposite handle.
    void ScaleFromHandle(Point p)
    {
        // Both the handle and its anchor must project. Otherwise the drag step is ignored and the
        // previous scale stays.
        FrameHandle? handle = activeHandle;
        if (handle is null || !ProjectHandle(handle.Position, out Point selected) ||
            !ProjectHandle(handle.Anchor, out Point anchor)) return;
        Vector delta = selected - anchor;
        // Under 2 px between handle and anchor on screen, the direction is too short to divide by
        // reliably.
        if (delta.LengthSquared < 4) return;
        // Only component parallel to the anchor-to-handle screen direction controls the scale factor.
        float factor = (float)Math.Clamp(1 + (Vector.Multiply(p - startPointer, delta) / delta.LengthSquared), 0.05, 20);
        // Only axes whose bit is set in the handle mask scale. The others stay at 1.
        dragScale = new Vector3((handle.Axes & 1) != 0 ? factor : 1, (handle.Axes & 2) != 0 ? factor : 1,
                                (handle.Axes & 4) != 0 ? factor : 1);
        // The offset (anchor − dragCenter)·(1 − s) moves a point scaled about dragCenter back to
        // the anchor. Example: centre 0, anchor −5 and s = 2 give +5, and −10 + 5 = −5.
        dragTranslation = (handle.Anchor - dragCenter) * (Vector3.One - dragScale);
    }
}
