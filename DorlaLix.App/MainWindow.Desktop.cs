/*
 * Tracks whether the open project differs from its last saved or loaded snapshot, asks Save /
 * Discard / Cancel before the project is replaced or the window closes, and saves it as .3mf or
 * .msresin depending on the printer technology. It also edits an 8×8 matrix of purge volumes for
 * each change from one slot to another, stored as JSON in the user's local application data with a
 * per-cell custom flag, a one-step "minimal" reduction and its undo. The purge-tower placeholder
 * is driven by a 350 ms timer that recomputes settings and geometry only when its inputs change,
 * clamps the box to the bed, and turns it red when its footprint overlaps a model's XY bounds. The
 * save path, snapshot and busy flag are shared by the save and confirm methods, and the tower*
 * fields carry cached state between timer ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DorlaLix.Core;
namespace DorlaLix.App;
public partial class MainWindow
{
/// <summary>
/// A null snapshot means the project was never saved or loaded, so any item on the bed counts as
/// unsaved. If the comparison throws, the result is treated as changed, so the user is asked rather
/// than losing work.
/// </summary>
private bool HasUnsavedWorkspaceChanges()
{
    if (savedWorkspace == null) return items.Count > 0;
    try { return ProjectChangeTracking.HasChanges(savedWorkspace, CaptureProject()); }
    catch { return true; }
}
/// <summary>
/// With no path, the next save opens the file dialog, and unsaved detection falls back to the item
/// count.
/// </summary>
private void ResetProjectSaveTracking()
{
    savedWorkspace = null;
    projectPath = null;
    Title = "DorlaLix 2.0";
}
/// <summary>
/// A null path is treated like a new project. The snapshot is taken after loading, so later edits
/// are compared against the loaded state.
/// </summary>
private void MarkWorkspaceLoaded(string path)
{
    if (path == null) { ResetProjectSaveTracking(); return; }
    savedWorkspace = CaptureProject();
    projectPath = path;
    Title = "DorlaLix 2.0 · " + Path.GetFileName(path);
}
/// <summary>
/// Returns true only when the file was written. choosePath forces the dialog (Save As). reopenView
/// decides whether an open resin preparation view is shown again after a successful save.
/// </summary>
private async Task<bool> SaveWorkspaceProjectAsync(bool choosePath = false, bool reopenView = true)
{
    if (busy) return false;
    bool resin = Profile.Technology == PrintTechnology.Resin;
    string extension = resin ? ".msresin" : ".3mf";
    string path = projectPath;
    // The dialog also appears when the stored path does not match the current technology. For
    // example, a project last saved as .3mf while the profile is now resin asks for a .msresin
    // path.
    if (choosePath || path == null || !Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Title="Projekt speichern",
            Filter=resin ? "DorlaLix Resin-Projekt (*.msresin)|*.msresin" : "3MF-Projekt (*.3mf)|*.3mf", DefaultExt=extension, AddExtension=true,
            FileName=path != null ? Path.GetFileNameWithoutExtension(path) + extension : (items.Count > 0 ? SafeExportName(items[0].Name) : "DorlaLix_Projekt") + extension };
        if (path != null) dialog.InitialDirectory = Path.GetDirectoryName(path);
        if (dialog.ShowDialog(this) != true) return false;
        path = dialog.FileName;
    }
    // For resin, the layout check runs before anything is written, and failing it aborts the save.
    if (resin && !CheckResinLayout(items.Select(o => o.Mesh).ToArray(), Profile, ReadResinSettings())) return false;
    // Whether resin preparation is open is recorded before the edit runs. After the save it
    // decides whether OpenResinPreparation is called again.
    bool reopen = resinPreparing;
    bool success = false;
    await RunEdit(async () =>
    {
        // One snapshot is both written and kept as the new baseline, so the baseline matches
        // exactly what is on disk.
        WorkspaceProject state = CaptureProject();
        Status.Text="Projekt wird gespeichert …";
        // The file is written on the thread pool. The assignments after the await run only if Save
        // returned without throwing, so on failure the old path and baseline stay in place.
        await Task.Run(() => ProjectStorage.Save(path, state));
        savedWorkspace=state; projectPath=path; Title="DorlaLix 2.0 · " + Path.GetFileName(path); success=true;
        Status.Text=resin ? "Resin-Projekt gespeichert · " + (state.ResinPreparation is { } prep ? $"{prep.Columns.Length} Stützen · {prep.DrainHoles.Length} Öffnungen" : "Modell und Einstellungen")
                          : "3MF-Projekt gespeichert";
    });
    // After a failed save the preparation view is reopened even when reopenView is false, so the
    // user is returned to where they were.
    if (reopen && resinLayout != null && (reopenView || !success)) await OpenResinPreparation(false);
    return success;
}

/// <summary>
/// Builds a modal dialog with three buttons. Enter triggers Save (IsDefault) and Escape triggers
/// Cancel (IsCancel).
/// </summary>
private UnsavedChoice AskUnsavedProject(string operation)
{
    var dialog = new Window { Owner=this, Title=operation, Width=450, SizeToContent=SizeToContent.Height, ResizeMode=ResizeMode.NoResize,
        WindowStartupLocation=WindowStartupLocation.CenterOwner, ShowInTaskbar=false };
    var p = new StackPanel { Margin=new Thickness(18) }; dialog.Content=p;
    string current = projectPath == null ? "Ungespeichertes Projekt" : Path.GetFileName(projectPath);
    p.Children.Add(new TextBlock { Text=UiLanguage.English ? "“" + UiLanguage.Text(current) + "” has unsaved changes. Do you want to save them?" : "„" + current + "“ enthält ungespeicherte Änderungen. Möchtest du sie speichern?",
        TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,18) });
    var row = new WrapPanel { HorizontalAlignment=System.Windows.HorizontalAlignment.Right }; p.Children.Add(row);
    // Starts as Cancel, so closing the window without pressing a button counts as cancelling.
    var choice=UnsavedChoice.Cancel;
    void Add(string text,UnsavedChoice value,bool preferred,bool cancel)
    { var b=new Button{Content=UiLanguage.Text(text),IsDefault=preferred,IsCancel=cancel,MinWidth=120,Height=32,Margin=new Thickness(0,0,8,0)};
      b.Click += (_,_) => { choice=value; dialog.Close(); }; row.Children.Add(b); }
    Add("Speichern", UnsavedChoice.Save, true, false);
    Add("Nicht speichern", UnsavedChoice.Discard, false, false);
    Add("Abbrechen", UnsavedChoice.Cancel, false, true);
    DialogLayoutStore.ShowDialog(dialog, true);
    return choice;
}
/// <summary>
/// Gate for operations that replace the current project; true means go ahead. While busy it always
/// refuses. Choosing Save proceeds only if the save succeeded, and passes reopenView false because
/// the project is about to be replaced.
/// </summary>
private async Task<bool> ConfirmProjectReplacementAsync(string operation)
{
    if (busy) return false;
    if (!HasUnsavedWorkspaceChanges()) return true;
    switch (AskUnsavedProject(operation))
    {
        case UnsavedChoice.Save: return await SaveWorkspaceProjectAsync(false, false);
        case UnsavedChoice.Discard: return true;
        default: return false;
    }
}
/// <summary>
/// The question runs later through the dispatcher, not inside the calling handler.
/// projectCloseApproved is true only during the Close() call made here, and both flags are reset in
/// finally whatever the outcome.
/// </summary>
private void RequestProjectClose()
{
    projectClosePending = true;
    Dispatcher.BeginInvoke(new Action(async () =>
    {
        try { if (await ConfirmProjectReplacementAsync("DorlaLix beenden")) { projectCloseApproved = true; Close(); } }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Projekt speichern", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { projectClosePending = false; projectCloseApproved = false; }
    }));
}
private static string PurgeMatrixPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorlaLix","purge-matrix.json");
/// <summary>
/// Merges the stored overrides into the matrix for these colours and key. Unlike EditPurgeMatrix,
/// load exceptions are not caught here.
/// </summary>
private FdmPurgeMatrix ReadPurgeMatrix(string key, uint[] colors)
    => FdmPurgeMatrix.Create(colors, key, FdmPurgeMatrix.Load(PurgeMatrixPath));
/// <summary>
/// Returns true only when the matrix was saved and the dialog was closed with a positive result.
/// </summary>
private bool EditPurgeMatrix(Window owner, string key, uint[] colors)
{
    PurgeOverride[] existing;
    // A load failure ends the method before the file is touched, so an unreadable file is never
    // overwritten.
    try { existing=FdmPurgeMatrix.Load(PurgeMatrixPath); }
    catch (Exception ex) { MessageBox.Show(owner,"Spülmengen konnten nicht geladen werden. Die Datei bleibt unverändert.\n"+ex.Message,"Spülmengen",MessageBoxButton.OK,MessageBoxImage.Warning); return false; }
    // before holds the current effective values. defaults holds the suggestions without overrides,
    // used for tooltips, Reset and to tell which cells differ from the suggestion.
    var before=FdmPurgeMatrix.Create(colors,key,existing);
    var defaults=FdmPurgeMatrix.Create(colors,key,Array.Empty<PurgeOverride>());
    // wasCustom is a working copy of the custom flags. Minimal, Undo and Reset change it, and
    // Save stores every cell that is custom or differs from its suggestion.
    var wasCustom=(bool[])before.IsCustom.Clone();
    var dialog=FilamentWindow(owner,"Spülmengen · ACE 1 / ACE 2",940,600);
    var root=new DockPanel{Margin=new Thickness(14)}; dialog.Content=root;
    var header=new StackPanel(); DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
    header.Children.Add(new TextBlock{Text="Spülmengen je Farbwechsel (mm³)",FontSize=20,FontWeight=FontWeights.SemiBold});
    header.Children.Add(new TextBlock{Text="Zeile = bisheriges Fach, Spalte = neues Fach. Die Werte werden dem neuen Filament zugerechnet. Grau = Vorschlag, Orange = individuell gespeichert. Vorschläge sind unkalibrierte Startwerte; später am konkreten Drucker und Material prüfen.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,10)});
    var footer=new StackPanel(); DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer);
    footer.Children.Add(new TextBlock{Text="Mengen-Schätzung wird sofort aktualisiert. Für eine neu optimierte Farbfolge und aktuelle Turmbahnen nach einer Änderung erneut slicen. Keine Änderung der Drucker-Firmware.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,6)});
    var errorText=new TextBlock{Foreground=Brushes.DarkOrange,TextWrapping=TextWrapping.Wrap}; footer.Children.Add(errorText);
    var buttons=new WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right}; footer.Children.Add(buttons);
    var reset=new Button{Content="Vorschlagswerte wiederherstellen",Margin=new Thickness(0,3,8,0)};
    var minimal=new Button{Content="Minimal (−66,7 %)",Margin=new Thickness(0,3,8,0),ToolTip="Aktuelle Matrix einmalig auf ein Drittel reduzieren. Experimentelle Startwerte; Farben und Materialwechsel am Drucker prüfen."};
    var undoMinimal=new Button{Content="Vor Minimal zurück",IsEnabled=false,Margin=new Thickness(0,3,8,0),ToolTip="Stellt alle Einträge wieder her, die unmittelbar vor der Reduktion im Dialog standen."};
    var save=new Button{Content="Speichern",IsDefault=true,Margin=new Thickness(0,3,8,0)};
    var cancel=new Button{Content="Abbrechen",IsCancel=true,Margin=new Thickness(0,3,0,0)};
    buttons.Children.Add(minimal); buttons.Children.Add(undoMinimal); buttons.Children.Add(reset); buttons.Children.Add(save); buttons.Children.Add(cancel);
    var grid=new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(142)});
    // Column 0 and row 0 hold the slot headers. The remaining 8×8 cells are the from/to slot
    // pairs.
    for(int c=0;c<8;++c) grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(86)});
    for(int r=0;r<9;++r) grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
    root.Children.Add(new ScrollViewer{Content=grid,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
    void Place(UIElement e,int col,int row){Grid.SetColumn(e,col);Grid.SetRow(e,row);grid.Children.Add(e);}
    Place(new TextBlock{Text="Von ↓ / Nach →",VerticalAlignment=VerticalAlignment.Center},0,0);
    // The editor holds the dialog's state; its handlers reduce, undo, reset and save the cells.
    var editor=new PurgeMatrixEditor{grid=grid,colors=colors,wasCustom=wasCustom,defaults=defaults,undoMinimal=undoMinimal,minimal=minimal,error=errorText,existing=existing,key=key,dialog=dialog};
    for(int i=0;i<8;++i)
    {
        Place(editor.SlotLabel(i,false),0,i+1);
        Place(editor.SlotLabel(i,true),i+1,0);
    }
    var cells=new TextBox[64];
    for(int from=0;from<8;++from)for(int to=0;to<8;++to)
    {
        // Row-major index. For example, from slot 2 to slot 5 gives 2*8+5 = 21. The diagonal gets
        // a dash instead of a text box.
        int index=from*8+to;
        if(from==to){Place(new TextBlock{Text="—",HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center},from+1,to+1);continue;}
        var cell=new TextBox{Text=before.VolumeMm3[index].ToString("0.##",CultureInfo.CurrentCulture),Margin=new Thickness(3),MinHeight=24,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Right,ToolTip=$"{SlotName(from)} → {SlotName(to)}; Vorschlag: {defaults.VolumeMm3[index]:0.##} mm³"};
        MarkCustomValue(cell,wasCustom[index]);
        cells[index]=cell;
        // Each edit recolours the cell: custom, unreadable or away from the suggestion.
        cell.TextChanged+=new PurgeCell{cell=cell,index=index,editor=editor}.CellChanged;
        Place(cell,to+1,from+1);
    }
    editor.cells=cells;
    minimal.Click+=editor.Minimal;
    undoMinimal.Click+=editor.UndoMinimal;
    reset.Click+=editor.Defaults;
    save.Click+=editor.Save;
    // Only a DialogResult of true set by the Save handler gives true. Cancel or closing the window
    // gives false.
    return DialogLayoutStore.ShowDialog(dialog,true)==true;
}
/// <summary>
/// JSON dictionary of tower positions, keyed by the printer key and profile name.
/// </summary>
private static string TowerPositionPath => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorlaLix","tower-position.json");
/// <summary>
/// Runs once per window because of the towerReady guard. Entries that are null or not finite are
/// skipped. A read or parse error sets towerStorageError and a status message, and keeps whatever
/// was loaded so far. The timer stops when the window closes, and the first refresh is forced so it
/// runs even while busy.
/// </summary>
private void TowerView_Loaded(object sender, RoutedEventArgs e)
{
    if(towerReady)return;towerReady=true;
    try
    {
        if(File.Exists(TowerPositionPath))
            foreach(var item in JsonSerializer.Deserialize<Dictionary<string,TowerXY>>(File.ReadAllText(TowerPositionPath)) ?? throw new InvalidDataException("Leere Turmpositionsdatei."))
                if(item.Value!=null && double.IsFinite(item.Value.X) && double.IsFinite(item.Value.Y))towerPositions[item.Key]=item.Value;
    }
    catch(Exception ex){towerStorageError=true;Status.Text="Turmposition: "+ex.Message;}
    towerTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(350)};
    towerTimer.Tick += (_,_)=>RefreshTowerPreview();
    Closed += (_,_)=>towerTimer.Stop();
    towerTimer.Start();RefreshTowerPreview(true);
}
/// <summary>
/// Decides whether the placeholder is shown. Vase mode, the vase test object and calibration towers
/// never get one. When FdmTowerPlanner.SingleAceSlot returns a slot, there is no tower.
/// </summary>
private bool WantsTower(PrintSettings settings)
{
    if(settings.VaseMode || items.Any(o=>o.Name=="DorlaLix Vasentest" || o.Name.StartsWith("Kalibrierturm ",StringComparison.Ordinal)))return false;
    settings=settings.Effective();
    if(Profile.Technology!=PrintTechnology.Fdm || settings.Tower=="Aus")return false;
    var colours=items.SelectMany(o=>o.Colors).Select(slot=>(int)slot);
    if(settings.Supports!="Aus" && settings.SupportSlot>=0)colours=colours.Append(settings.SupportSlot);
    var requiredAceSlot=FdmTowerPlanner.SingleAceSlot(settings with { Supports="Aus" },colours);
    if(requiredAceSlot.HasValue)return false;
    // "Ein" always shows the tower. Otherwise, only ACE feed shows it, and only when more than one
    // slot below 8 is used, or a single model slot differs from the support slot. For example,
    // models in slot 2 with supports in slot 5 give true.
    if(settings.Tower=="Ein")return true;
    if(settings.Feed!="ACE")return false;
    int single=-1;
    foreach(var o in items)foreach(byte c in o.Colors)if(c<8){if(single<0)single=c;else if(c!=single)return true;}
    if(single>=0 && settings.Supports!="Aus" && settings.SupportSlot>=0)return settings.SupportSlot!=single;
    return false;
}
/// <summary>
/// Keeps the footprint on the bed. For example, Width 250 and size 40 limit X to 0..210. Max(0, …)
/// keeps the range valid when the tower is wider than the bed.
/// </summary>
private TowerXY ClampTower(TowerXY p)=>new(Math.Clamp(p.X,0,Math.Max(0,Profile.Width-towerSize)),Math.Clamp(p.Y,0,Math.Max(0,Profile.Depth-towerSize)));
/// <summary>
/// Called by the timer. It does nothing while dragging and hides the tower during the FDM preview.
/// Otherwise it recomputes only when settings are marked dirty, the printer changed, the item list
/// changed or force is set.
/// </summary>
private void RefreshTowerPreview(bool force=false)
    {
        if(!towerReady || towerDragging)return;
        if(fdmPreviewActive)
        {
            HideTowerPreview();
            return;
        }
        if(busy && !force)return;
        string sizingKey = FilamentPrinterKey + "|" + Profile.Name;
        bool sourcePrinterChanged=Profile!=towerProfile || sizingKey!=towerKey;
        // SequenceEqual checks the current items against the snapshot taken on the last recompute,
        // so adding, removing or reordering items triggers a rebuild.
        bool needsSettings=towerSettingsDirty || sourcePrinterChanged || !items.SequenceEqual(towerSources) || force;
        if(!needsSettings)return;
        if(towerSettingsDirty || sourcePrinterChanged || towerSettings==null || force)towerSettings=ReadProcessSettings();
        towerSettingsDirty=false;towerSources=items.ToArray();towerProfile=Profile;towerEnabled=WantsTower(towerSettings);
        if(!towerEnabled)
        {
            towerKey=sizingKey;
            HideTowerPreview();towerBody=null;towerOverlay.Children.Clear();towerCollision=false;return;
        }
        towerSizeMode=FdmTowerFootprint.ResolveMode(towerSettings,items.SelectMany(o=>o.Colors).Select(slot=>(int)slot));
        double size=FdmTowerFootprint.Size(towerSettings with { TowerSizeMode=towerSizeMode },Profile.Width,Profile.Depth);
        towerModelBounds=items.Select(item=>item.Mesh.Bounds()).ToArray();
        // The height follows the tallest model, limited to 8 mm below and to the printer height
        // above. For example, a model 3 mm tall gives 8, a 300 mm model on a 250 mm printer gives
        // 250, and an empty bed gives 8.
        double height=Math.Min(Profile.Height,Math.Max(8,towerModelBounds.Length==0?8:towerModelBounds.Max(b=>b.Max.Z)));
        bool geometryChanged=towerBody==null || size!=towerSize || height!=towerHeight;
        towerSize=size;towerHeight=height;
        // The stored position, or the fallback, is used after a printer change, on the first
        // build, or when the size or height changed and no position is stored for this key.
        // Otherwise the current position is only clamped again. Fallback example: Depth 220 and
        // size 30 give (5, 185).
        if(sourcePrinterChanged || towerBody==null || geometryChanged && !towerPositions.ContainsKey(sizingKey))
        {
            var fallback=new TowerXY(5,Profile.Depth-towerSize-5);
            towerPosition=ClampTower(towerPositions.GetValueOrDefault(sizingKey)??fallback);
        }
        else towerPosition=ClampTower(towerPosition);
        towerKey=sizingKey;
        if(geometryChanged)BuildTowerBody();
        // The overlay is added to the scene only once. It is removed again by HideTowerPreview.
        if(!scene.Children.Contains(towerOverlay))scene.Children.Add(towerOverlay);
        UpdateTowerTransform();
    }
    private void HideTowerPreview()
    {
        if(scene.Children.Contains(towerOverlay))scene.Children.Remove(towerOverlay);
        if(TowerPreviewBadge!=null)TowerPreviewBadge.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Axis-aligned box with its corner at the origin, made of 8 corners and 12 triangles.
    /// UpdateTowerTransform places it with a translation, so moving it never rebuilds the mesh.
    /// </summary>
    private void BuildTowerBody()
    {
        towerOverlay.Children.Clear();
        var mesh=new MeshGeometry3D();
        double s=towerSize,h=towerHeight;
        foreach(var p in new[]{new Point3D(0,0,0),new Point3D(s,0,0),new Point3D(s,s,0),new Point3D(0,s,0),new Point3D(0,0,h),new Point3D(s,0,h),new Point3D(s,s,h),new Point3D(0,s,h)})mesh.Positions.Add(p);
        foreach(int i in new[]{0,2,1,0,3,2,4,5,6,4,6,7,0,1,5,0,5,4,1,2,6,1,6,5,2,3,7,2,7,6,3,0,4,3,4,7})mesh.TriangleIndices.Add(i);
        mesh.Freeze();
        towerBody=new GeometryModel3D{Geometry=mesh};
        towerOverlay.Children.Add(towerBody);
    }
    /// <summary>
    /// XY-only overlap test with a 2 mm margin on each side of the tower. For example, a tower at X
    /// 100 of size 30 collides with a model whose Min.X is below 132 and whose Max.X is above 98,
    /// provided Y also overlaps.
    /// </summary>
    private bool TowerOverlapsModel()
        => towerModelBounds.Any(b=>towerPosition.X-2<b.Max.X && towerPosition.X+towerSize+2>b.Min.X && towerPosition.Y-2<b.Max.Y && towerPosition.Y+towerSize+2>b.Min.Y);
    /// <summary>
    /// Recomputes the collision, position, colour and info text on every call. A new frozen brush
    /// and material are created each time.
    /// </summary>
    private void UpdateTowerTransform()
    {
        if(towerBody==null)return;
        towerCollision=TowerOverlapsModel();
        towerOverlay.Transform=new TranslateTransform3D(towerPosition.X,towerPosition.Y,0);
        var brush=new SolidColorBrush(towerCollision?Color.FromArgb(210,210,72,72):Color.FromArgb(175,94,175,200));
        brush.Freeze();var material=new DiffuseMaterial(brush);material.Freeze();towerBody.Material=towerBody.BackMaterial=material;
        TowerPreviewBadge.Visibility = Visibility.Visible;
        TowerPreviewInfo.Text=$"Reinigungsturm · {towerSizeMode} · Platzhalter {towerSize:0} × {towerSize:0} mm\nX {towerPosition.X:0.0} · Y {towerPosition.Y:0.0} · Mit der Maus verschieben"+(towerCollision?"\nAchtung: Platzbedarf überschneidet sich mit Modell.":"");
        TowerPreviewInfo.Foreground=towerCollision?Brushes.OrangeRed:(Brush)FindResource("TextBrush");
    }
    /// <summary>
    /// Position and size in round-trip invariant format, for example "5|185|30". Null when the
    /// tower is disabled.
    /// </summary>
    private string TowerPlacementKey()
        => towerEnabled ? FormattableString.Invariant($"{towerPosition.X:R}|{towerPosition.Y:R}|{towerSize:R}") : null;
}
