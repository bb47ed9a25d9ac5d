/*
 * Builds and shows the modal print-settings dialog by hand in code, with tabs for the printer, the
 * print parameters and resin model preparation. It reads the current FDM and resin values, fills
 * the controls from them and wires change handlers that keep hints and dependent controls in step.
 * The order matters: the shared `panel` field decides where each Header, Note, Combo, Range, Check
 * or Text row lands, and it moves from the FDM panel to the resin panel to the preparation page.
 * The main window's PrinterSetupPanel is borrowed while the dialog is open. A finally block gives
 * the panel back, detaches the printer handlers, restores the printer selection and saves the
 * printer settings. Resin preparation is left on entry and reopened afterwards only if the same
 * profile is still selected.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorlaLix.Core;
using System.Windows.Media.Media3D;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;
using System.Text.Json;
using WinColor=System.Windows.Media.Color;
using PathGeometry=System.Windows.Media.PathGeometry;
using PathFigure=System.Windows.Media.PathFigure;
using WinBrush=System.Windows.Media.Brush;
using WrapPanel=System.Windows.Controls.WrapPanel;
namespace DorlaLix.App;

public partial class MainWindow:System.Windows.Window
{
  /// <summary>
  /// The dialog's controls, flags and handlers live in one PrinterDialogContext per opening.
  /// </summary>
  private Task OpenPrintSettings(bool showPreparation=false)=>new PrinterDialogContext{owner=this}.Open(showPreparation);
  private sealed partial class PrinterDialogContext
  {
  /// <summary>
  /// Leaves a running resin preparation, builds the dialog, blocks in ShowDialog and then tidies
  /// up. The caller may reopen preparation at the end, so the task only completes after that
  /// reopened step finishes. showPreparation preselects the preparation tab, but only for resin
  /// profiles.
  /// </summary>
  internal async Task Open(bool showPreparation)
  {
    // While another operation runs nothing is touched and no dialog appears.
    if(owner.busy) return;
    // The preparation state and the profile are captured before ExitResinPreparation clears the
    // state, so the last line can decide whether to reopen preparation.
    bool reopenResin=owner.resinPreparing;
    var profileBeforeSettings=owner.Profile;
    owner.ExitResinPreparation();
    // Snapshot of the stored FDM values. Every FDM control below takes its starting value from it.
    var current=settings=owner.ReadProcessSettings();
    dialog=new()
    {
      Title="Druckeinstellungen · DorlaLix",Owner=owner,WindowStartupLocation=WindowStartupLocation.CenterOwner,
      Width=560,Height=740
    };
    // The dialog asks for 740 px of height, but on a smaller work area MaxHeight caps it so that
    // the buttons stay on screen. The grip lets the user resize it.
    var workArea=SystemParameters.WorkArea;
    dialog.MaxHeight=workArea.Height;
    dialog.ResizeMode=ResizeMode.CanResizeWithGrip;
    // Enthält Drucker-, Druck- und Modellvorbereitungsseiten.
    dialog.Background=(WinBrush)owner.FindResource("PanelBrush");dialog.Foreground=(WinBrush)owner.FindResource("TextBrush");
    // The root DockPanel keeps its default LastChildFill, so the tab control added last fills the
    // space above the bottom-docked button row.
    var root=new DockPanel{Margin=new Thickness(14)};
    dialog.Content=root;
    // LastChildFill is false so the right-docked action group is not stretched across the row.
    // Reset stays on the left and the two actions sit on the right.
    var buttons=new DockPanel{Margin=new Thickness(0,10,0,0),LastChildFill=false};DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
    reset=new Button{Content="Optionen zurücksetzen",Padding=new Thickness(10,5,10,5),
      ToolTip="Druckparameter des aktuell gewählten Druckverfahrens auf Standardwerte setzen. Erst Speichern übernimmt die Änderung."};
    DockPanel.SetDock(reset,Dock.Left);buttons.Children.Add(reset);
    // Zurücksetzen bleibt bewusst links. Die Aktionsgruppe wird als
    // vollständiger Block an den rechten Dialogrand geschoben.
    var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
    DockPanel.SetDock(actions,Dock.Right);
    buttons.Children.Add(actions);
    // IsDefault makes Enter trigger Save. IsCancel makes Escape or the button close the modal
    // dialog without a true DialogResult, so nothing is saved.
    ok=new Button{Content="Speichern",Padding=new Thickness(12,5,12,5),IsDefault=true};
    cancel=new Button{Content="Abbrechen",Padding=new Thickness(12,5,12,5),IsCancel=true,Margin=new Thickness(8,0,0,0)};
    actions.Children.Add(ok);actions.Children.Add(cancel);
    // The dialog is a separate window and does not see this window's resources. Copying every
    // entry lets styles and brushes used by the generated controls resolve inside it.
    foreach(System.Collections.DictionaryEntry r in owner.Resources)dialog.Resources[r.Key]=r.Value;
    tabs=new TabControl();root.Children.Add(tabs);
    // Drucker-Auswahl gehört inhaltlich vor die Profilpflege statt in die Werkzeugleiste.
    var printerPage=new StackPanel{Margin=new Thickness(10)};
    tabs.Items.Add(new TabItem{Header="Drucker",Content=new ScrollViewer{Content=printerPage,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
    printerPage.Children.Add(new TextBlock{Text="Druckverfahren",Margin=new Thickness(0,0,0,4)});
    // Index 0 stands for FDM and index 1 for resin. The TechnologySelectionChanged handler relies on this
    // order.
    technology=new ComboBox
    {
      ItemsSource=new[]{"FDM / Filament","Resin / Harz"},
      SelectedIndex=owner.Profile.Technology==PrintTechnology.Resin?1:0
    };
    printerPage.Children.Add(technology);
    printerPage.Children.Add(new TextBlock{Text="Druckerprofil",Margin=new Thickness(0,8,0,0)});
    resinNote=new TextBlock
    {
      Text="Resin: LCD-Auflösung, Spiegelung und lokale Webadresse im Druckerprofil einstellen.",
      TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)
    };
    var deviceCaption=new TextBlock
    {
      Text="Druckerauswahl und erkannte Geräte werden sofort gespeichert. Druckparameter werden je Drucker mit Speichern dauerhaft übernommen. Änderungen vor einem Druckerwechsel speichern. Projektdateien behalten ihre eigenen Einstellungen.",
      TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)
    };
    // A WPF element can have only one parent, so the panel is detached from the main window before
    // it is added here. The finally block reverses both steps.
    owner.PrinterSetupHost.Children.Remove(owner.PrinterSetupPanel);
    printerPage.Children.Add(owner.PrinterSetupPanel);
    printerPage.Children.Add(resinNote);
    printerPage.Children.Add(deviceCaption);
    var manageProfiles=new WrapPanel{Margin=new Thickness(0,8,0,4)};
    addProfile=new Button
    {
      Content="+ Neuer Drucker …",Padding=new Thickness(8,5,8,5),
      Margin=new Thickness(0,0,6,0)
    };
    editProfile=new Button
    {
      Content="Bearbeiten …",Padding=new Thickness(8,5,8,5),
      Margin=new Thickness(0,0,6,0)
    };
    removeProfile=new Button
    {
      Content="Entfernen",
      Padding=new Thickness(8,5,8,5),
      ToolTip="Selbst angelegten Drucker aus der Auswahl entfernen"
    };
    manageProfiles.Children.Add(addProfile);
    manageProfiles.Children.Add(editProfile);
    manageProfiles.Children.Add(removeProfile);
    // The profile buttons go in at position 1, right after the panel's first child. They are
    // removed again in the finally block before the panel goes back.
    owner.PrinterSetupPanel.Children.Insert(1,manageProfiles);

    machineCodeButton=new Button
    {
      Content="Start- und End-G-Code …",
      Margin=new Thickness(0,12,0,0),
      Padding=new Thickness(8,5,8,5),
      ToolTip="Maschinen-G-Code pro FDM-Druckerprofil bearbeiten und speichern"
    };
    printerPage.Children.Add(machineCodeButton);
    machineCodeButton.Click+=MachineCodeButtonClick;

    var printPage=new StackPanel{Margin=new Thickness(10)};
    tabs.Items.Add(new TabItem{Header="Druckparameter",Content=new ScrollViewer{Content=printPage,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
    // Both technology panels live on the same page. `panel` is the shared target that the row
    // helpers append to, and it starts at the FDM panel.
    fdmPanel=new StackPanel();resinPanel=new StackPanel();
    printPage.Children.Add(fdmPanel);
    printPage.Children.Add(resinPanel);
    panel=fdmPanel;
    // Eigener Tab statt langer gescrollter Sonderseite.
    var prepPage=new StackPanel{Margin=new Thickness(10)};
    resinPrepTab=new TabItem{Header="Modellvorbereitung",Content=new ScrollViewer{Content=prepPage,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};
    tabs.Items.Add(resinPrepTab);
    // The resin snapshot feeds both the exposure controls and the preparation page.
    var resin=owner.ReadResinSettings();
    changing=false;
    // These hold the profile to return to when the technology combo switches. First throws
    // InvalidOperationException if configuredProfiles has no profile of that technology.
    lastFdm=owner.Profile.Technology==PrintTechnology.Fdm?owner.Profile.Name:owner.configuredProfiles.First(p=>p.Technology==PrintTechnology.Fdm).Name;
    lastResin=owner.Profile.Technology==PrintTechnology.Resin?owner.Profile.Name:owner.configuredProfiles.First(p=>p.Technology==PrintTechnology.Resin).Name;
    // These handlers are attached only after lastFdm and lastResin are set, because switching
    // technology depends on them. ApplyPrinter is detached again in the finally block.
    technology.SelectionChanged+=TechnologySelectionChanged;
    owner.Printer.SelectionChanged+=ApplyPrinter;
    // A new printer starts with the technology of the current profile; every change reloads the list.
    addProfile.Click+=AddProfileClick;
    editProfile.Click+=EditProfileClick;
    removeProfile.Click+=RemoveProfileClick;
    // Closing is refused while the window is busy; DialogLayoutStore keeps the dialog layout on
    // every close.
    dialog.Closing+=DialogClosing;
    // The 100 ms timer keeps the dialog's buttons in step with the window's busy state. It runs
    // only while the dialog is shown: started just before ShowDialog, stopped in the finally block.
    var busyPoll=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
    busyPoll.Tick+=RefreshBusyState;
    SyncWithProfile();
    Header("Material und Schichthöhe");Note("Druckparameter · Material- und Maschinenlimits beachten.");
    feed=Combo("Zuführung",new[]{"Direkte Spule","ACE"},current.Feed);
    nozzle=Combo("Düse (mm)",new[]{.2,.3,.4,.5,.6,.7,.8,1.0},current.Nozzle);
    // The current layer height is merged into the preset list, then de-duplicated and sorted, so
    // an unlisted saved value stays selectable. For example, a saved 0.1 gives .08, .1, .12 and so
    // on.
    layer=Combo("Schichthöhe (mm)",new[]{.08,.12,.16,.2,.24,.28,.32}.Append(current.Layer).Distinct().OrderBy(x=>x).ToArray(),current.Layer);
    Header("Druckgeschwindigkeit");
    speedMode=Combo("Druckmodus",PrintSettings.SpeedModes,current.SpeedMode);
    Note("Qualität: ruhige Sichtflächen. Standard: ausgewogen. Hochgeschwindigkeit: schneller Druck. Tempo, Beschleunigung, Kurven, Leerfahrt und Arbeits-Volumenstrom werden automatisch abgestimmt.");
    // This label is filled by UpdatePerformance. The preview handlers are attached near the
    // end of the method.
    performanceInfo=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,5),FontWeight=FontWeights.SemiBold};
    panel.Children.Add(performanceInfo);
    Note("Das Druckerprofil und bekannte Material-/Maschinengrenzen haben Vorrang. Die erste Schicht und Brücken behalten ihre eigenen Limits.");
    Header("Fahrwege und Rückzug");
    optimizeTravel=Check("Leerfahrten optimieren",current.OptimizeTravel);
    seamMode=Combo("Z-Naht (geschlossene Wandbahnen)",PrintSettings.SeamModes,current.SeamMode);
    // The length is stored in tenths of a millimetre. A value of 8 means 0.8 mm, and 0 turns
    // retraction off.
    retractLength=Range("Rückzug (× 0,1 mm; 0 = aus)",0,100,current.RetractLengthTenths);
    retractSpeed=Range("Rückzugstempo (mm/s)",5,100,current.RetractSpeed);
    retractMin=Range("Rückzug ab Fahrweg (mm)",1,20,current.RetractMinTravel);
    Note("Rückzug ab Mindestfahrweg. Z-Naht Rückseite = Richtung +Y; mehrfarbige offene Wandsegmente bleiben unverändert.");
    Header("Materialgrenze und Brücken");
    maxFlow=Range("Materiallimit (mm³/s · 0 = automatisch)",0,60,current.MaxVolumetricFlow);
    Note("Einmalig das erprobte maximale Materiallimit einstellen oder automatisch aus der zugeordneten Rolle übernehmen (unbekanntes Material: 13 mm³/s). Qualität nutzt 70 %, Standard 85 %, Hochgeschwindigkeit 100 %. Niedrigere bekannte Materialgrenzen bleiben wirksam.");
    Note("Optionaler Filamentprofilname (wenn keine Rolle zugeordnet ist)");
    performanceName=new TextBox{Text=current.PerformanceMaterial,MaxLength=120};
    panel.Children.Add(performanceName);
    Note("Eine zugeordnete Rolle wird automatisch erkannt. Kalibriermessungen bleiben erhalten; keine zusätzliche Übernahme oder Bestätigung nötig.");
    bridgeSpeed=Range("Brückengeschwindigkeit (mm/s)",10,150,current.BridgeSpeed);
    Note("Brückentempo und Brückenlüfter gelten auch für geometrisch unvermeidbare Brücken. Stützstruktur Aus hat Vorrang.");

    Header("Stützstrukturen");
      // These come from the saved values because the hollow and vase check boxes are created
      // further down, while the support state updates run already here.
      hollowForSupports=current.HollowMode;
      vaseForSupport=current.VaseMode;
    supports=Combo("Stützstruktur",new[]{"Aus","Automatisch","Nur Druckbett"},current.Supports);
    shape=Combo("Stützform",new[]{"Baum","Normal"},current.SupportShape);
    overhang=Range("Überhangwinkel zur Horizontalen (°) · Native",15,85,current.SupportOverhangAngle);
    // The child count is taken before Range adds its row, so strengthLabel becomes the first
    // element of the tree-strength row. UpdateTreeStrengthVisibility can then hide the whole
    // row together with its note.
    int suppPanelIndex=panel.Children.Count;
    treeStrength=Range("Baumstützen-Stärke (% · Native)",50,150,current.TreeStrengthPercent);
    strengthLabel=panel.Children[suppPanelIndex];
    strengthNote=new TextBlock{Text="100 % = stabilere, höhenabhängige Baumstämme. 50–150 % verändert die Stamm- und Aststärke; Kontaktspitzen bleiben fein. Engstellen begrenzen die Stärke. Im Hohlraum bleibt die kompakte Innenstütz-Geometrie erhalten.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,3)};
    panel.Children.Add(strengthNote);
    shape.SelectionChanged+=ShapeSelectionChanged;
    supports.SelectionChanged+=SupportsSelectionChanged;
    UpdateTreeStrengthVisibility();
    supportState=new TextBlock{TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,6,0,4)};
    panel.Children.Add(supportState);
    // Several handlers hang on supports.SelectionChanged, and each refreshes a different dependent
    // part: strength visibility, support state and support colour.
    supports.SelectionChanged+=SupportStateSelectionChanged;
    UpdateSupportState();
    Note("Stützen bei flacheren Überhängen. Nur Druckbett: keine Verankerung auf dem Modell.");
    Note("Stützfilament (ACE)");
    slot=new ComboBox();
    slot.Items.Add(new ComboBoxItem{Content="Automatisch (Native: häufigste Modellfarbe)"});
    // Lists eight ACE slots after the automatic entry. The unit number is i/4+1 and the bay is
    // i%4+1, so i=5 reads "ACE 2 · Fach 2 (Slot 6)". The hex code shows the lower 24 bits of the
    // palette colour.
    for(int i=0;i<Palette.Size;i++)
    {
      uint color=owner.palette[i];
      StackPanel item=new StackPanel{Orientation=Orientation.Horizontal};
      item.Children.Add(new Border
      {
        Width=16,Height=16,CornerRadius=new CornerRadius(2),
        BorderBrush=Brushes.Gray,BorderThickness=new Thickness(1),
        Background=new SolidColorBrush(WinColor.FromRgb((byte)(color>>16),(byte)(color>>8),(byte)color)),
        Margin=new Thickness(0,0,7,0)
      });
      item.Children.Add(new TextBlock
      {
        Text=$"ACE {i/4+1} · Fach {i%4+1} (Slot {i+1}) · #{color&0xFFFFFF:X6}",
        VerticalAlignment=VerticalAlignment.Center
      });
      slot.Items.Add(new ComboBoxItem{Content=item});
    }
    // Slot numbers are zero-based with -1 meaning automatic. Adding 1 maps them onto the combo, so
    // -1 gives index 0 and 3 gives index 4 (Slot 4). Anything outside the range is clamped into
    // 0..8.
    slot.SelectedIndex=Math.Clamp(current.SupportSlot+1,0,8);
    panel.Children.Add(slot);
    feed.SelectionChanged+=FeedSelectionChanged;
    supports.SelectionChanged+=SupportsSlotSelectionChanged;
    UpdateSlotState();

    Header("Reinigungsturm und Farbwechsel");
    tower=Combo("Reinigungsturm",new[]{"Automatisch","Ein","Aus"},current.Tower);
    tower.ToolTip="Einfarbiger ACE-Druck ohne Stützen: Turm wird auch bei Ein automatisch ausgelassen. Die gespeicherte Auswahl bleibt für Mehrfarbdruck erhalten.";
    towerSizeMode=Combo("Reinigungsturm-Größe",PrintSettings.TowerSizeModes,current.TowerSizeMode);
    Note("ACE: 2–4 verwendete Fächer = Minimal (16 × 16 mm), ab 5 = Standard (28 × 28 mm). Eine Farbe ohne Stützen = kein Turm. Bei direkter Spule gilt die manuelle Größe. Spülkapazität bleibt begrenzt.");
    // As with the supports, the saved vase flag stands in for the vase box that does not exist yet
    // when UpdateTowerSizeMode first runs.
    vaseForTower=current.VaseMode;
    tower.SelectionChanged+=TowerSelectionChanged;
    feed.SelectionChanged+=FeedTowerSelectionChanged;
    UpdateTowerSizeMode();

    Header("Wände, Füllung und Außenhaut");
    hollow=Check("Hohlraum-Modus",current.HollowMode);
    infillOn=Check("Infill aktiv",current.InfillEnabled);
    createBridges=Check("Brücken erstellen",current.CreateBridges);
    createBridges.ToolTip="Erzeugt zusätzliche Innenbrücken direkt unter Deckflächen bei ausgeschaltetem Hohlraum-Modus und ohne Infill.";
    bridgeDensity=Range("Brückendichte (%)",20,100,current.BridgeDensityPercent);
    bridgeDensity.TickFrequency=1;
    bridgeDensity.ToolTip="Höhere Dichte erzeugt mehr Brückenlinien. Nur beidseitig verankerbare Linien werden gedruckt.";
    bridgePitchInfo=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,4)};
    panel.Children.Add(bridgePitchInfo);
    // The bridge pitch hint depends on both density and nozzle diameter, so either change
    // recomputes it.
    bridgeDensity.ValueChanged+=BridgeDensityChanged;
    nozzle.SelectionChanged+=NozzleSelectionChanged;
    UpdateBridgePitch();
    infill=Range("Fülldichte (%)",0,100,current.Infill);
    // The combo holds labels rather than the pattern values. The current shape is converted with
    // the same InfillLabel function so that its entry is selected.
    pattern=Combo("Füllmuster",PrintSettings.InfillPatterns.Select(PrintSettings.InfillLabel).ToArray(),PrintSettings.InfillLabel(current.InfillShape));
    walls=Range("Wandlinien",0,50,current.WallLoops);
    Note("Hohlraum: kein Infill, 4 Wandlinien empfohlen; automatische Baumstützen innen und außen.");
    // The warning starts collapsed. UpdateHollowState, which runs right below and on every wall or
    // hollow change, decides whether it shows.
    wallWarning=new TextBlock{Text="Empfehlung: 4 Wandlinien für mehr Stabilität. Weniger Wandlinien werden unverändert verwendet; bei kleinen Figuren individuell testen.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkOrange,Margin=new Thickness(0,4,0,4),Visibility=Visibility.Collapsed};
    panel.Children.Add(wallWarning);
    walls.ValueChanged+=WallsChanged;
    hollow.Checked+=HollowChecked;
    hollow.Unchecked+=HollowUnchecked;
    UpdateHollowState();
    bottomSolid=Range("Bodenverstärkung (Schichten)",0,20,current.BottomSolidLayers);
    topSolid=Range("Deckverstärkung (Schichten)",0,20,current.TopSolidLayers);
    bridgeHint=new TextBlock{Text="Brückendruck ohne Infill: 4 Deckschichten empfohlen, keine Pflicht. Die gewählte Deckverstärkung bleibt unverändert.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkOrange,Margin=new Thickness(0,4,0,4),Visibility=Visibility.Collapsed};
    panel.Children.Add(bridgeHint);
    // Hollow mode, the infill switch, the infill density and bridge creation all feed
    // UpdateBridgeState, so each toggle direction is wired separately.
    hollow.Checked+=HollowCheckedForBridges;
    hollow.Unchecked+=HollowUncheckedForBridges;
    infillOn.Checked+=InfillOnChecked;
    infillOn.Unchecked+=InfillOnUnchecked;
    infill.ValueChanged+=InfillChangedForBridges;
    createBridges.Checked+=CreateBridgesChecked;
    createBridges.Unchecked+=CreateBridgesUnchecked;
    UpdateBridgeState();
    fillGaps=Check("Lücken auffüllen (Außenhaut)",current.FillGaps);
    Note("Empfohlen: schließt fehlende Boden- und Deckflächen anhand der Modellkontur auch bei 0 Verstärkungsschichten. Der Hohlraum bleibt leer; modellierte Öffnungen bleiben erhalten. Engste Bereiche und Überhänge müssen weiterhin geprüft werden.");
    vase=Check("Vasenmodus (Z-Spirale)",current.VaseMode);
    Note("Wirksam: 1 Wandlinie, mindestens 1 Bodenschicht, kein Deckel, Infill, Stützen oder Farbwechsel; ACE oder direkte Spule. Nur einfarbiges Einzelobjekt mit genau einem geschlossenen Konturring je Schicht. Normalprofil bleibt erhalten.");
    vase.Checked+=VaseChecked;
    vase.Unchecked+=VaseUnchecked;
    UpdateVaseState();

    Header("Temperatur und Kühlung");
    nozzleTemp=Range("Düsentemperatur (°C · Soll)",150,300,current.NozzleTemp);
    fanFirst=Range("Bauteillüfter erste Schicht (%)",0,100,current.FanFirst);
    fanNormal=Range("Bauteillüfter Normal (%)",0,100,current.FanNormal);
    fanRamp=Range("Normalwert erreicht ab Schicht",1,20,current.FanRampLayers);
    fanBridge=Range("Bauteillüfter Brücken (Minimum %)",0,100,current.FanBridge);
    Note("Lüfter- und Temperatur-Sollwerte werden je Schicht geplant. Material- und Gerätegrenzen individuell prüfen; noch keine Hardwarebefehle.");

    Header("Bodenhaftung");
    Note("Bodenhaftung · Brim 1–3 Schichten, Skirt 1 Schicht");
    adhesion=Combo("Haftungshilfe",PrintSettings.AdhesionModes,current.AdhesionMode);
    Note("Automatisch: Brim nur an kleinen, schmalen oder im Verhältnis zur Höhe ungünstigen Auflageflächen (geometrische Schätzung). Brim: zusammenhängende äußere Haftungsbahnen um Modell, Stützenfüße und ggf. Reinigungsturm; offene Modellhohlräume bleiben frei. Skirt: freistehende Anfahrbahnen ohne zusätzliche Haftung. Aus: nur normale erste Schicht.");
    brimWidth=Range("Brim-Breite (mm)",1,15,current.BrimWidth);
    brimWidth.TickFrequency=0.1;
    brimLayers=Combo("Brim-Höhe (Schichten)",new[]{1,2,3},current.BrimLayers);
    // As with the layer height, the saved brim gap is merged into the preset list so that a custom
    // value stays selectable.
    brimGap=Combo("Brim-Abstand zum Modell (mm)",new[]{0,.05,.1,.15,.2,.25,.3,.4,.5}.Append(current.BrimGap).Distinct().OrderBy(x=>x).ToArray(),current.BrimGap);
    skirtLines=Range("Skirt-Linien",1,5,current.SkirtLines);
    skirtDistance=Range("Skirt-Abstand (mm)",1,10,current.SkirtDistance);
    skirtDistance.TickFrequency=0.1;
    adhesion.SelectionChanged+=AdhesionSelectionChanged;
    UpdateAdhesionState();
    Note("0 mm Brim-Abstand für maximale Bodenhaftung; kleiner Abstand erleichtert späteres Entfernen, kann aber die Haftung reduzieren. Fehlender Platz am Druckbettrand wird gemeldet. Obere Brim-Ringe werden bei Modellkontakt ausgelassen; im Vasenmodus bleibt der Brim einlagig.");
    bed=Range("Druckbett (°C)",0,90,current.BedTemp);
    flow=Range("Extrusionsfluss (%)",50,150,current.FlowPercent);
    initialSpeed=Range("Geschwindigkeit erste Schicht (mm/s)",15,45,current.InitialLayerSpeed);
    // From here the row helpers fill the resin panel. Its exposure and lift rows use text boxes
    // instead of sliders.
    panel=resinPanel;
    Header("Resin · Belichtung und Hubbewegung");
    Note("Editierbare Richtwerte für Standardharz. Belichtung und Hub für Harz, Schichthöhe und Gerät kalibrieren.");
    resinPresetInfo=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,4)};
    panel.Children.Add(resinPresetInfo);
    var resinPreset=new Button
    {
      Content="Vorlagenwerte für Belichtung und Hub übernehmen",
      ToolTip="Übernimmt nur Belichtung, Ruhezeiten und Hub. Schichthöhe und Modellvorbereitung bleiben unverändert.",
      Padding=new Thickness(6),Margin=new Thickness(0,0,0,8)
    };
    panel.Children.Add(resinPreset);
    resinLayer=Text("Schichthöhe (mm)",resin.Layer);
    resinRange=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,5)};
    panel.Children.Add(resinRange);
    // Fills the range hint under the resin layer box once. Only the exposure guidance below is
    // wired to later text changes.
    UpdateResinRange();
    exposure=Text("Normale Belichtungszeit (s)",resin.ExposureSeconds);
    bottomExposure=Text("Bodenbelichtung (s)",resin.BottomExposureSeconds);
    bottomLayers=Range("Bodenschichten",0,100,resin.BottomLayers);
    lift=Text("Hubweg (mm)",resin.LiftDistance);
    liftSpeed=Text("Hubgeschwindigkeit (mm/min)",resin.LiftSpeed);
    resinRetract=Text("Absenkgeschwindigkeit (mm/min)",resin.RetractSpeed);
    resinWait=Text("Wartezeit vor Belichtung (s)",resin.WaitBeforeExposure);
    resinPrice=Text("Harzpreis (€/Liter, 0 = aus)",resin.ResinPricePerLiter);
    exposureHint=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkOrange,Margin=new Thickness(0,4,0,6)};
    panel.Children.Add(exposureHint);
    // Layer height and both exposure times feed the exposure hint, so editing any of the three
    // updates it.
    foreach(var box in new[]{resinLayer,exposure,bottomExposure})box.TextChanged+=ExposureTextChanged;
    resinPreset.Click+=LoadPresetValuesClick;
    UpdateResinPresetInfo();

    // The remaining rows go onto the preparation tab.
    panel=prepPage;
    Note("Die Vorbereitung wirkt auf die berechneten Belichtungsmasken. Alle Angaben gelten für den nächsten Slice. Modell vorher bei Bedarf über „Optimal ausrichten“ neigen.");
    Header("Hohlraum");
    resinHollow=Check("Hohlraum aktivieren",resin.HollowEnabled);
    resinWall=Text("Wandstärke (mm)",resin.WallThickness);
    Note("Dreidimensional berechnete Wandstärke. Entleerungsöffnungen werden noch nicht automatisch erzeugt; alle Hohlräume vor einem realen Druck öffnen und prüfen.");
    Header("Stützstruktur");
    resinSupports=Check("Stützen automatisch erzeugen",resin.SupportsEnabled);
    resinOptimize=Check("Stütz-Kontaktpunkte optimieren",resin.OptimizeSupports);
    Note("Sucht innerhalb jeder Rasterzelle nach möglichst gut überdeckten Kontaktpunkten statt den ersten Treffer zu übernehmen.");
    resinModelLift=Text("Modellabstand zum Raft / Bauplatte (mm)",resin.ModelLift);
    resinSupportSpacing=Text("Stützenabstand (mm)",resin.SupportSpacing);
    resinSupportDiameter=Text("Stützschaft-Dicke (mm)",resin.SupportDiameter);
    resinDense=Check("Dichtere Stützverteilung",resin.DenseSupports);
    resinBracing=Check("Stützen durch diagonale Streben verbinden",resin.SupportBracing);
    resinBraceDiameter=Text("Streben-Durchmesser (mm)",resin.BraceDiameter);
    resinSupportTip=Text("Spitzen-Durchmesser (mm)",resin.SupportTipDiameter);
    resinTipLength=Text("Spitzenlänge (mm)",resin.SupportTipLength);
    Note("Stützen werden senkrecht mit freiem Weg zur Bauplatte erzeugt. Restüberhänge, Inseln und Tragfähigkeit in der Maskenvorschau prüfen.");
    Header("Bodenhaftung");
    resinRaft=Check("Raft erzeugen",resin.RaftEnabled);
    resinRaftContour=Check("Raft an Modellkontur anpassen (Harz sparen)",resin.RaftContour);
    resinRaftEdge=Check("Raft-Unterkante anschrägen (leichter ablösen)",resin.RaftEdgeLift);
    resinRaftThickness=Text("Raft-Dicke (mm)",resin.RaftThickness);
    resinRaftMargin=Text("Raft-Rand um Modellprojektion (mm)",resin.RaftMargin);
    resinFoot=Range("Stützfußbreite (% des Schafts)",100,250,resin.SupportFootPercent);
    resinFootHeight=Text("Stützfußhöhe (mm)",resin.SupportFootHeight);
    Note("Verbreiterte Füße verbessern die Auflage – mit oder ohne Raft. Raft deckt alle Stützfüße ab. Die Bodenschichten und Belichtungsdauer stehen unter „Druckparameter“.");
    // Raft, supports and hollow all change which foot options apply, so each check and uncheck
    // calls RefreshResinOptions.
    foreach(var option in new[]{resinRaft,resinSupports,resinHollow}){option.Checked+=ResinOptionChecked;option.Unchecked+=ResinOptionUnchecked;}
    RefreshResinOptions();

    if(showPreparation&&owner.Profile.Technology==PrintTechnology.Resin)tabs.SelectedItem=resinPrepTab;
    // Cleared only after every control has been created and filled. The performance preview
    // handlers are attached after this point.
    loadingControls=false;
    speedMode.SelectionChanged+=SpeedModeChanged;
    vase.Click+=VaseClicked;
    hollow.Click+=HollowClicked;
    // Every combo that affects speed, flow or material is wired to the preview, and the call below
    // fills it once up front.
    foreach(var c in new[]{feed,nozzle,layer,supports,slot})c.SelectionChanged+=PerformanceInputChanged;
    maxFlow.ValueChanged+=MaxFlowChanged;
    nozzleTemp.ValueChanged+=NozzleTempChanged;
    flow.ValueChanged+=FlowChanged;
    performanceName.TextChanged+=PerformanceNameChanged;
    UpdatePerformance();

    sourceText=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,5)};
    loadPrinterValues=new Button
    {
      Content="Gespeicherte Druckerwerte laden",
      Padding=new Thickness(6),
      Margin=new Thickness(0,0,0,8)
    };
    // Both items are inserted at index 0, so sourceText ends up first and the load button second,
    // above the FDM and resin panels.
    printPage.Children.Insert(0,loadPrinterValues);printPage.Children.Insert(0,sourceText);
    // Fills the controls from the values stored for this printer (nozzle and bed included); Save
    // keeps them.
    loadPrinterValues.Click+=LoadPrinterValuesClick;
    // Records which profile the controls currently show, before printer changes are observed.
    controlsPrinter=owner.Profile.Name;UpdateSettingsSource();
    owner.Printer.SelectionChanged+=PrinterChanged;
    reset.Click+=ResetDefaultsClick;
    // The settings are written before DialogResult is set, so a save that throws leaves the dialog
    // open.
    ok.Click+=SaveClick;
    // The try/finally guarantees that the borrowed panel goes back and the handlers are detached
    // even if showing or saving throws.
    try
    {
      busyPoll.Start();
      DialogLayoutStore.ShowDialog(dialog,showPreparation==false);
    }
    finally
    {
      busyPoll.Stop();
      owner.Printer.SelectionChanged-=ApplyPrinter;owner.Printer.SelectionChanged-=PrinterChanged;
      // Order matters: the profile buttons leave the panel, the panel leaves the dialog page and
      // only then is it added back to the main window host.
      owner.PrinterSetupPanel.Children.Remove(manageProfiles);
      printerPage.Children.Remove(owner.PrinterSetupPanel);
      owner.PrinterSetupHost.Children.Add(owner.PrinterSetupPanel);
      // The profile is read before ItemsSource is replaced, because replacing the source can reset
      // the selection. It is then selected again.
      var selectedPrinter=owner.Profile;
      owner.Printer.ItemsSource=owner.configuredProfiles;
      owner.Printer.SelectedItem=selectedPrinter;
      owner.UpdatePrinterTechnology();
      // Runs on both save and cancel, because printer choice and detected devices are stored right
      // away, independent of the print parameters.
      owner.SavePrinterSettings();
    }
    // Reopens preparation only if it was open before, the same profile is still selected, there
    // are items to prepare and no other operation has started.
    if(reopenResin&&owner.Profile==profileBeforeSettings&&owner.items.Count>0&&!owner.busy)await owner.OpenResinPreparation(false);
  }
  }
}
