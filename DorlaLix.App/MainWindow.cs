/*
 * Handles the interactive cut tool, the job buttons and the filament slicing run for the main
 * window. The cut plane's angle sliders give a normal and the position slider gives a level. From
 * these the code builds a square plane around the selected mesh, projects its corners into view
 * pixels, and lets the user cut the mesh in a background edit. Slicing first checks the settings
 * on the UI thread. It then snapshots the scene and runs the slice in a task started once a modal
 * progress dialog has loaded. Finally it writes a per-layer diagnostics file, shows the job and
 * may raise one adhesion warning.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Microsoft.Win32;
using DorlaLix.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridComboBoxColumn = System.Windows.Controls.DataGridComboBoxColumn;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;

namespace DorlaLix.App;
public partial class MainWindow
{
    private void DrawCutScreen()
    {
        // The overlay is cleared and hidden before any guard, so every early return leaves no
        // stale contour on screen.
        if(cutScreen is null)return;
        cutScreen.Children.Clear(); cutScreen.Visibility=Visibility.Collapsed;
        var corners=cutScreenCorners;
        // Drawing happens only with four corners, workspace tool 4, no FDM preview, an interactive
        // view and a selected object.
        if(corners is null||corners.Length!=4||workspaceTool!=4||fdmPreviewActive||View is null||!View.IsHitTestVisible||SelectedObject is null)return;
        double width=View.ActualWidth,height=View.ActualHeight; if(width<1||height<1)return;
        // Builds an orthonormal camera basis (forward f, right, up); a zero look vector or one
        // parallel to the up direction would give a zero cross product, so the method returns
        // instead.
        var f=camera.LookDirection; if(f.LengthSquared<1e-12)return; f.Normalize();
        var right=Vector3D.CrossProduct(f,camera.UpDirection); if(right.LengthSquared<1e-12)return; right.Normalize();
        var up=Vector3D.CrossProduct(right,f); up.Normalize();
        // Pinhole focal length in pixels from the vertical field of view in degrees (PI/360 gives
        // the half angle in radians): with 90° and width 800, tan 45° = 1, so focal = 400.
        double focal=width/(2*Math.Tan(camera.FieldOfView*Math.PI/360)); if(!double.IsFinite(focal)||focal<=0)return;
        var eye=camera.Position; double near=Math.Max(0.01,camera.NearPlaneDistance*1.001);
        Point3D P(Vector3 p)
        {
            var d=new Vector3D(p.X-eye.X,p.Y-eye.Y,p.Z-eye.Z); double depth=Vector3D.DotProduct(d,f);
            // Points at or behind the near plane are pushed forward along the look direction so
            // the divide below uses a positive depth; with a unit-length look vector the depth
            // lands exactly on near.
            if(depth<near){double t=(near-depth)/(camera.LookDirection.Length*camera.LookDirection.Length); d+=camera.LookDirection*t; depth=Vector3D.DotProduct(d,f);}  
            // Perspective projection to view pixels with the origin at the centre; y is subtracted
            // because screen y grows downward, and depth is kept in Z for the contour drawer.
            return new Point3D(width/2+Vector3D.DotProduct(d,right)*focal/depth,height/2-Vector3D.DotProduct(d,up)*focal/depth,depth);
        }
        // The plane is drawn first, so the contour lies on top of it. The local projector P is
        // handed on, so contour drawing uses the same camera snapshot as this call.
        new CutScreenOutline{eye=eye,right=right,up=up,forward=f,corners=corners,near=near,width=width,focal=focal,height=height,owner=this}.Draw();
        DrawCutContourScreen(P,eye,focal,near,width,height);
        cutScreen.Visibility=Visibility.Visible;
    }

    private Vector3 CutNormal()
    {
        // Slider degrees are converted to radians; UnitZ is rotated about X first, then Y, giving
        // the plane normal (0°, 0° leaves it pointing along +Z).
        float x=(float)(CutAngleX.Value*Math.PI/180),y=(float)(CutAngleY.Value*Math.PI/180);
        return Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ,Matrix4x4.CreateRotationX(x)*Matrix4x4.CreateRotationY(y)));
    }

    private (Vector3 Normal,float Level,Vector3 Center,float Size) CutGeometry(SceneObject item)
    {
        // Mesh vertices are projected onto the normal to find their extent a..b along it; the
        // bounding-box centre c anchors the drawn square.
        var n=CutNormal(); var (min,max)=item.Mesh.Bounds(); var c=(min+max)/2; float a=float.PositiveInfinity,b=float.NegativeInfinity;
        foreach(var v in item.Mesh.Vertices){float d=Vector3.Dot(v,n);a=Math.Min(a,d);b=Math.Max(b,d);}
        // The percentage slider maps linearly onto that extent: a=2, b=22 and 50 % give a level of
        // 12.
        float level=a+(b-a)*(float)(CutPosition.Value/100);
        // The centre is moved along the normal onto the plane, and the square's half-width is 0.65
        // of the box diagonal but at least 2.
        return (n,level,c+n*(level-Vector3.Dot(c,n)),Math.Max(2,(max-min).Length()*.65f));
    }
    /// <summary>
    /// Wraps any angle into [-180, 180): 190 gives -170, -190 gives 170.
    /// </summary>
    private static double WrapCutAngle(double v) => ((v+180)%360+360)%360-180;
    private void CutPlaneChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
    {
        RefreshCutPlane();
    }

    private void CutAxis_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;
        // The "Y" button sets X=-90, turning the normal onto the Y axis; "X" sets Y=90, turning it
        // onto the X axis; any other label resets both angles to 0, a horizontal cut.
        string? axis=(sender as Button)?.Content as string; CutAngleX.Value=axis=="Y"?-90:0; CutAngleY.Value=axis=="X"?90:0; RefreshCutPlane();
    }
    private void ResetCut_Click(object sender,RoutedEventArgs e)
    {
        if(busy||pointerAction!=PointerAction.None)return;
        CutPosition.Value=50;CutAngleX.Value=0;CutAngleY.Value=0;RefreshCutPlane();
    }
    private void CancelCut_Click(object sender,RoutedEventArgs e)
    {
        SetWorkspaceTool(0);
    }

    private void RefreshCutPlane()
    {
        Point3D P(Vector3 p)=>new(p.X,p.Y,p.Z);
        void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,Color color)
        {
            var mesh=new MeshGeometry3D{Positions=new Point3DCollection{P(a),P(b),P(c),P(d)},TriangleIndices=new Int32Collection{0,1,2,0,2,3}};
            var material=new EmissiveMaterial(new SolidColorBrush(color));
            cutOverlay.Children.Add(new GeometryModel3D(mesh,material){BackMaterial=material});
        }
        // Each refresh rebuilds the 3D overlay, corners and screen overlay from scratch, so the
        // contour and plane never keep data from an earlier plane.
        cutOverlay.Children.Clear();
        cutScreenCorners=null;
        if(cutScreen is not null){cutScreen.Children.Clear();cutScreen.Visibility=Visibility.Collapsed;}
        if(resinPreparing||CutInfo is null||CutAngleX is null||CutAngleY is null||CutPosition is null||workspaceTool!=4){ClearCutContour();return;}
        var item=SelectedObject;
        if(item is null||item.Mesh.Vertices.Length==0){ClearCutContour();CutInfo.Text="Bitte Objekt auswählen";return;}
        var (n,level,center,size)=CutGeometry(item);
        CutInfo.Text=$"{CutPosition.Value:F1} % · {level:F2} mm";
        // The helper axis is Y when the normal is nearly vertical and Z otherwise, so the cross
        // product never approaches zero; u and w then span the plane.
        var u=Vector3.Normalize(Vector3.Cross(MathF.Abs(n.Z)>0.9f?Vector3.UnitY:Vector3.UnitZ,n));
        var w=Vector3.Cross(n,u);
        Vector3 c0=center-u*size-w*size,c1=center+u*size-w*size,c2=center+u*size+w*size,c3=center-u*size+w*size;
        // Corners must be stored before EnsureCutScreen and DrawCutScreen, which read
        // cutScreenCorners.
        cutScreenCorners=new[]{c0,c1,c2,c3};
        EnsureCutScreen();
        UpdateCutContour(item.Mesh,n,level,size);
        DrawCutScreen();
        if(!fdmPreviewActive&&!scene.Children.Contains(cutOverlay))scene.Children.Add(cutOverlay);
        // When the screen overlay exists it draws the plane itself, and the 3D quads below are
        // built only as a fallback.
        if(cutScreen is not null)return;
        Quad(c0,c1,c2,c3,Color.FromArgb(65,255,190,35));
        // The rim width scales with the plane size within 0.12 to 0.8: a size of 50 gives 0.4.
        float edge=Math.Clamp(size*0.008f,0.12f,0.8f);
        var rim=Color.FromRgb(255,190,35);
        // Four thin quads, each lying inside one edge, form the solid rim around the translucent
        // plane.
        Quad(c0,c1,c1+w*edge,c0+w*edge,rim);
        Quad(c1,c2,c2-u*edge,c1-u*edge,rim);
        Quad(c2,c3,c3-w*edge,c2-w*edge,rim);
        Quad(c3,c0,c0+u*edge,c3+u*edge,rim);
    }

    private async void ExecuteCut_Click(object sender,RoutedEventArgs e)
    {
        if(busy||pointerAction!=PointerAction.None||SelectedObject is not {} item)return;
        var g=CutGeometry(item);
        // The slot and the geometry are read on the UI thread before the background task starts.
        var slot=(byte)SelectedSlot;
        bool done=false;
        // done becomes true only when CutObject committed the parts, so a failed cut leaves the
        // tool open.
        await RunEdit(async()=>done=await CutObject(item,g.Normal,g.Level,slot));
        if(done)SetWorkspaceTool(0);
    }

    private void Donate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing opens unless the user answers Yes.
        if(MessageBox.Show(this,"DorlaLix ist kostenlos. Möchtest du PayPal für eine freiwillige Unterstützung öffnen? Du entscheidest dort über Betrag und Zahlung.","DorlaLix unterstützen",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
        // Shell execution hands the escaped donation address to the system's default browser; a
        // failure is only reported.
        try{Process.Start(new ProcessStartInfo($"https://www.paypal.com/donate/?business={Uri.EscapeDataString("spenden@donate.example")}&currency_code=EUR"){UseShellExecute=true});}
        catch(Exception ex){MessageBox.Show(this,"PayPal konnte nicht geöffnet werden: "+ex.Message,"Spenden",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }

    /// <summary>
    /// True only while the job and every snapshot taken at slicing (objects, palette, profile,
    /// settings, effective settings, tower placement) still equal the current state.
    /// </summary>
    private bool CurrentFdmJob()
        => fdmJob is not null&&slicedObjects is not null&&items.SequenceEqual(slicedObjects)&&slicedPalette is not null&&palette.SequenceEqual(slicedPalette)&&Profile==slicedProfile&&fdmJob.Settings==slicedSettings&&EffectiveSettingsMatch(slicedSettings)&&slicedTowerPlacement==TowerPlacementKey();
    private void UpdateJobButtons()
    {
        if(JobSaveButton is null)return;
        bool resin=Profile.Technology==PrintTechnology.Resin;
        if(JobPrinterMonitorButton is not null){
            JobPrinterMonitorButton.Visibility=Visibility.Visible;
            JobPrinterMonitorButton.Content=resin?"Resin-Netzwerk":"Druckerüberwachung";
            JobPrinterMonitorButton.ToolTip=resin?"Lokale Weboberfläche öffnen, falls unterstützt":"Druckerüberwachung öffnen";
        }
        if(JobCalibrationButton is not null)JobCalibrationButton.Visibility=resin?Visibility.Collapsed:Visibility.Visible;
        if(JobFilamentManagerButton is not null)JobFilamentManagerButton.Visibility=resin?Visibility.Collapsed:Visibility.Visible;
        if(JobViewButton is not null){
            JobViewButton.IsEnabled=true;
            JobViewButton.Content=resin?"Schichtmasken":fdmPreviewActive?"Modellansicht":"Slice-Ansicht";
            JobViewButton.ToolTip=resin?"Berechnete Belichtungsschichten ansehen":"Zwischen Modell und aktueller Slice-Ansicht wechseln";
        }
        // Resin printers get the pw0 label only when the profile supports that export; otherwise
        // masks are saved.
        bool pw0Export=resin&&ResinPhotonZeroExport.Supports(Profile);
        JobSaveButton.Content=resin?(pw0Export?"PW0 speichern":"Masken speichern"):"G-Code speichern";
        JobSaveButton.IsEnabled=true;
        JobSaveButton.ToolTip=resin?(pw0Export?"Photon Zero .pw0 oder neutrales Prüf-ZIP":"Neutrales ZIP mit exakten Belichtungsmasken; keine Druckerdatei"):"Kobra 3 Max Maschinen-G-Code oder Prüf-G-Code; ACE speichert .gcode und .gcode.3mf gemeinsam (ohne Netzwerk)";
        JobSliceButton.IsEnabled=true;JobSliceButton.ToolTip=resin?"Resin-Belichtungsmasken berechnen":"FDM-Schichten vollständig berechnen";
        // Re-hooks the print button and marks the tower settings dirty, since the technology
        // switch changes which controls apply.
        HookPrintButton();UpdatePrintButton();towerSettingsDirty=true;UpdateAceLists();
    }
    private void JobSlice_Click(object sender,RoutedEventArgs e)
    {
        // The build-volume check runs only when idle; a failed check stops both resin and FDM
        // slicing.
        if(!busy&&!CheckBuildVolumeForSlicing())return;
        if(Profile.Technology==PrintTechnology.Resin){SliceResin();return;}
        if(busy||items.Count==0||Profile.Technology!=PrintTechnology.Fdm){Status.Text="Bitte FDM-Modell laden.";return;}
        PrintSettings requested;
        string recipeSource;
        FdmCalibrationRecipe? calibration;
        PrintSettings settings;
        try{
            requested=ReadProcessSettings();
            recipeSource=UsesProjectProcess?"Projektprofil":"Globale Druckparameter";
            calibration=CurrentCalibration();
            // Every read or check that can throw sits in this try, so a bad setting shows one
            // warning before any state is cleared.
            settings=EffectiveFdmSettings();
            // Slicing/Kombinieren must not rewrite the user's printer master limits. Automatic
            // FDM targets are applied only as a sliced job / G-code target.
            if(calibration is null)requested=FdmAutomaticSpeedProfiles.Targets(requested,Profile.MaxSpeed);
            // Take(2) stops counting after a second distinct colour; vase mode needs one object
            // and at most one colour.
            if(settings.VaseMode&&(items.Count!=1||items.SelectMany(o=>o.Colors).Distinct().Take(2).Count()>1))throw new InvalidOperationException("Vasenmodus benötigt genau ein einfarbiges Objekt ohne Farbwechsel.");
            if(calibration is not null&&(items.Count!=1||!FdmCalibration.Matches(items[0].Mesh,calibration)||items[0].Colors.Distinct().Take(2).Count()>1))throw new InvalidOperationException("Kalibrierturm muss allein, unverändert und einfarbig auf der Platte stehen.");
        }catch(Exception ex){MessageBox.Show(this,ex.Message,"Slicen",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        // The previous job and all plans derived from it are cleared before slicing, so a failed
        // run never shows stale results.
        ExitFdmPreview();RefreshTowerPreview(true);fdmViewCache=null;fdmJob=null;UpdatePrintButton();
        filamentEstimate=null;filamentEstimateError=null;fdmColorPlan=null;colorPlanningError=null;plannedPurgeVolumes=null;
        var source=items.ToArray();
        var profile=Profile;
        var slicingColors=(uint[])palette.Clone();
        // A non-null single slot suppresses both the tower note and the tower geometry.
        var aceSlot=FdmTowerPlanner.SingleAceSlot(settings,source.SelectMany(o=>o.Colors).Select(slot=>(int)slot));
        var singleAce=aceSlot!=null;
        string? towerNote=singleAce?null:TowerPlanNote();
        string towerPlacement=TowerPlacementKey();
        // Tower geometry goes to the slicer only with several slots, the tower enabled and no
        // collision.
        FdmTowerPlacement? towerGeometry=singleAce||!towerEnabled||towerCollision?null:new(towerPosition.X,towerPosition.Y,towerSize){SizeMode=towerSizeMode};
        FdmPurgeMatrix? planningMatrix=null;
        if(settings.Feed=="ACE"){
            // A purge matrix that cannot be loaded stops the whole ACE slice.
            try{planningMatrix=ReadPurgeMatrix(FilamentPrinterKey,slicingColors);}
            catch(Exception ex){Status.Text="Spülmatrix konnte nicht geladen werden.";MessageBox.Show(this,ex.Message,"ACE-Spülmatrix",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        }
        compute.PreferGpu=GpuPreferred.IsChecked==true;
        var cancellation=new CancellationTokenSource();
        FdmColorPlan? colorPlan=null;
        try{
        var dialog=new Window{Title="Slicen · DorlaLix",Owner=this,Width=400,Height=160,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
        var content=new StackPanel{Margin=new Thickness(16)};dialog.Content=content;
        var label=new TextBlock{Text="Berechne alle Schichten …"};
        var bar=new ProgressBar{Minimum=0,Maximum=100,IsIndeterminate=false,Height=18,Margin=new Thickness(0,10,0,10)};
        var cancel=new Button{Content="Abbrechen"};
        content.Children.Add(label);content.Children.Add(bar);content.Children.Add(cancel);
        // While cancellation is pending and the work is unfinished, closing is refused; closing the
        // window otherwise cancels like the button. The cancel button sets done first, so its own
        // Close goes through.
        bool done=false;dialog.Closing+=(_,a)=>{if(done)return;if(cancellation.IsCancellationRequested)a.Cancel=true;else cancellation.Cancel();};
        cancel.Click+=(_,_)=>{cancellation.Cancel();
            // Native OpenGL can require several seconds to drain its driver queue. Hide
            // the slicing dialog immediately; the background operation exits at its next safe phase
            // and shows an explicit cancelled message.
            done=true;dialog.Close();
        };
        // Progress<T> posts to the UI thread that created it; reports after done are dropped so a
        // closed dialog is not updated.
        var nativeProgress=new Progress<int>(p=>{if(!done){bar.Value=p;label.Text=$"{p} % · positionierter Scheibenkörper";}});
        var watch=Stopwatch.StartNew();
        var progress=new Progress<string>(m=>{if(!done){label.Text=$"{m}\nSeit {watch.Elapsed.TotalSeconds:F0} s";}});
        busy=true;
        // The work starts only once the dialog has loaded; ShowDialog below blocks until the
        // finally block or cancel closes it.
        dialog.Loaded+=(_,_)=>_=Task.Run(async()=>{
            try{
                fdmJob=calibration is null
                    ?await compute.SliceAsync(FdmModel.Prepare(source.Select(o=>(o.Mesh,o.Colors)),settings),requested,settings,palette,cancellation.Token,planningMatrix,towerGeometry,progress,nativeProgress,profile,plan=>colorPlan=plan)
                    :FdmCalibration.Slice(source[0].Mesh,calibration,settings,profile,cancellation.Token);
            }catch(OperationCanceledException){fdmJob=null;}catch(Exception ex){
                // The message box is sent to the dispatcher because it must run on the UI thread.
                fdmJob=null;Dispatcher.InvokeAsync(()=>MessageBox.Show(this,ex.Message,"DorlaLix",MessageBoxButton.OK,MessageBoxImage.Warning));
            }finally{done=true;Dispatcher.InvokeAsync(()=>{busy=false;if(dialog.IsVisible)dialog.Close();});}});
        DialogLayoutStore.ShowDialog(dialog,true);
        // A null job after a cancel gives a status note; any other null shows the current status
        // text as a warning.
        if(fdmJob is null){if(cancellation.IsCancellationRequested){Status.Text="Slicen abgebrochen.";return;}
            MessageBox.Show(this,Status.Text,"DorlaLix",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
        // The job keeps what it was sliced from, so CurrentFdmJob notices later changes.
        slicedObjects=source;slicedProfile=profile;slicedSettings=settings;slicedPalette=slicingColors;slicedTowerPlacement=towerPlacement;
        // A reserved tower that the chain did not plan is noted; without its geometry the job is blocked.
        if(towerNote is not null&&fdmJob.TowerReport is null)
            fdmJob=fdmJob with{Warnings=[..fdmJob.Warnings,towerNote,..(towerGeometry is null?new[]{"DRUCKSPERRE: Reinigungsturm-Reservierung nicht verfügbar oder kollidiert mit dem Modell."}:[])],Complete=towerGeometry is not null&&fdmJob.Complete};
        // A failed material estimate or ACE colour plan is only kept as a note for the stock summary.
        try{filamentEstimate=FdmMaterialEstimate.Calculate(fdmJob);}catch(Exception ex){filamentEstimateError=ex.Message;}
        if(settings.Feed=="ACE"){
            const string planFailure="DRUCKSPERRE: ACE-Farbplanung fehlgeschlagen: ";
            if(fdmJob.Warnings.FirstOrDefault(w=>w.StartsWith(planFailure,StringComparison.Ordinal)) is { } failed)colorPlanningError=failed[planFailure.Length..];
            else{fdmColorPlan=colorPlan??FdmColorOrder.Inspect(fdmJob);plannedPurgeVolumes=planningMatrix?.VolumeMm3;}
        }
        Status.Text=$"0.25h · {(calibration?.IsQuick==true?"Schnellkalibrierung":compute.SliceBackend)} · {fdmJob.Layers.Length} Schichten · {watch.Elapsed.TotalSeconds:F1} s · Prüfausgabe";
        try{
            string diagnosticsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorlaLix","Slicing-Diagnose.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(diagnosticsPath)!);
            // The file begins with an ISO 8601 timestamp, the requested and effective settings,
            // and the object names.
            var diagnosticLines=new List<string>{DateTime.Now.ToString("O"),
                $"Quelle: {recipeSource}; gewählte Stützen: {requested.Supports}; Brücken erstellen: {requested.CreateBridges}; Brückendichte: {requested.BridgeDensityPercent} %; Volumenstrom: {requested.MaxVolumetricFlow}",
                calibration?.IsQuick==true?"Schnellkalibrierung":compute.SliceBackend,
                $"Schichthöhe: {settings.Layer}, Düse: {settings.Nozzle}, Wandlinien: {settings.WallLoops}",
                $"Zuführung: {settings.Feed}; Stützen: {settings.Supports}; Brückenplanung: {settings.EmptyInteriorBridges}; Job-Stützen: {fdmJob.Settings.Supports}; Job-Brückenplanung: {fdmJob.Settings.EmptyInteriorBridges}; Reinigungsturm (Einstellung): {settings.Tower}; Bahnplan vollständig: {fdmJob.Complete}",
                string.Join("; ",source.Select(o=>o.Name))};
            diagnosticLines.AddRange(fdmJob.Warnings);
            // Header columns must follow the order of FdmPathKind values, since each row counts
            // paths per kind in that order.
            diagnosticLines.Add("Schicht;Z;Aussen;Innen;Boden;Deck;Skin;Infill;Stuetzen;Turm;Turmspuelen;Bodenhaftung;Innenbruecken");
            for(int i=0;i<fdmJob.Layers.Length;i++){var layer=fdmJob.Layers[i];
                // Rows are 1-based, with Z in invariant culture: the first layer at 0.2 gives
                // "1;0.200000;" followed by the counts.
                diagnosticLines.Add($"{i+1};{layer.Z.ToString("F6",CultureInfo.InvariantCulture)};"+
                    string.Join(";",Enum.GetValues<FdmPathKind>().Select(kind=>layer.Paths.Count(p=>p.Kind==kind))));
            }
            File.WriteAllLines(diagnosticsPath,diagnosticLines);
        }catch(Exception ex){Status.Text+=" · Diagnose konnte nicht gespeichert werden: "+ex.Message;}
        ShowFdmJob(fdmJob,profile);
        HookPrintButton();UpdatePrintButton();
        UpdateFilamentStockInfo();
        // Only the last adhesion warning is shown, skipping ones that say the first layer is kept
        // and preview notes that do not mention the bed edge.
        string? adhesionWarning=fdmJob.Warnings.LastOrDefault(w=>w.StartsWith("Bodenhaftung:",StringComparison.Ordinal)&&!w.Contains("erste Schicht bleibt erhalten",StringComparison.Ordinal)&&(!w.Contains("Geometrische Vorschau")||w.Contains("Druckbettrand")));
        if(adhesionWarning!=null)MessageBox.Show(this,adhesionWarning,"Bodenhaftung",MessageBoxButton.OK,MessageBoxImage.Warning);
        }finally{cancellation?.Dispose();}
    }
}
