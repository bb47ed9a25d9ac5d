/*
 * Runs a mesh repair or smoothing pass in the background and shows the outcome in a 3D preview,
 * next to geometry check reports for the original and the result. Every control change goes
 * through Schedule, which bumps a generation counter, cancels the running token and restarts a 350
 * ms timer. The timer's tick runs Calculate once input settles. Calculate snapshots the settings,
 * awaits each background step and drops its output when the generation has moved on. A finished
 * run stores the mesh, colors and model for ShowModel, and Apply copies them to Result and
 * ResultColors before closing with a true dialog result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using DorlaLix.Core;
namespace DorlaLix.App;

internal sealed class RepairPreviewDialog : Window
{
    private readonly Mesh source;
    /// <summary>
    /// Colors passed in with the source mesh, used as repair and smoothing input unless a retry
    /// supplies its own.
    /// </summary>
    private readonly byte[] colors;
    private readonly Func<Mesh,byte[],Task<Model3D>> build;
    private readonly Model3DGroup models = new();
    private readonly Model3D original;
    private readonly Slider tolerance, passes, angle;
    private readonly TextBlock status = new();
    private readonly CheckBox checkOnly = new() { Content = "Nur Geometrie prüfen (ohne Reparatur)" };
    private readonly TextBlock geometryBefore = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) };
    private readonly TextBlock geometryAfter = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) };
    /// <summary>
    /// Check report of the untouched source mesh, computed on the first successful run and reused
    /// afterwards, since source never changes.
    /// </summary>
    private MeshGeometryCheck.Report sourceGeometry;
    private readonly CheckBox topology = new() { Content="Mesh-Reparatur (Topologie statt Glättung)", IsChecked=true };
    private readonly StackPanel smoothPanel = new();
    private byte[] resultColors;
    private MeshTopologyRepair.Result lastReport;
    /// <summary>
    /// When set by the retry button, the next topology repair starts from this earlier result
    /// instead of source; toggling check-only or topology mode clears it, so the new mode starts
    /// again from the original.
    /// </summary>
    private Mesh retryMesh;
    private byte[] retryColors;
    private readonly Button retry = new() { Content="Erneut reparieren", IsEnabled=false, Margin=new Thickness(4) };
    private readonly Button apply = new() { Content="Übernehmen", IsEnabled=false };
    private readonly CheckBox before = new() { Content="Original anzeigen" };
    private readonly DispatcherTimer timer = new(){ Interval=TimeSpan.FromMilliseconds(350) };
    private CancellationTokenSource cancel;
    /// <summary>
    /// running prevents overlapping Calculate runs, closeRequested defers a close until the run
    /// ends, and generation identifies the newest request so stale results can be dropped.
    /// </summary>
    private bool running, closed, closeRequested; private int generation;
    /// <summary>
    /// Latest completed preview model and mesh; preview stays null until the first run finishes, so
    /// ShowModel falls back to the original.
    /// </summary>
    private Model3D preview; private Mesh result;
    public byte[] ResultColors { get; private set; }
    public Mesh Result { get; private set; }

    public RepairPreviewDialog(Window owner,PerspectiveCamera camera,Mesh mesh,byte[] colors,
                               Func<Mesh,byte[],Task<Model3D>> build,Model3D original)
    {
        Owner = owner; Title="Objekt reparieren – Vorschau";
        Width=790; Height=790;
        MinHeight=650; MinWidth=650;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        source=mesh;
        this.colors=colors;
        this.build=build;
        this.original=original;

        DockPanel root=new(){ Margin=new Thickness(12) };
        Content=root;
        StackPanel controls=new();
        DockPanel.SetDock(controls,Dock.Bottom);
        root.Children.Add(controls);
        controls.Children.Add(checkOnly);
        // Check-only mode shows the original and discards any retry input before rescheduling.
        checkOnly.Checked+=(_,_)=>{
            topology.IsEnabled=false;
            smoothPanel.IsEnabled=false;
            retryMesh=null;
            retryColors=null;
            ShowModel();
            Schedule();
        };
        checkOnly.Unchecked+=(_,_)=>{
            topology.IsEnabled=true;
            smoothPanel.IsEnabled=true;
            Schedule();
        };
        controls.Children.Add(topology);
        controls.Children.Add(smoothPanel);
        smoothPanel.Visibility=Visibility.Collapsed;

        // The sliders are created here because their fields are readonly; AddSlider places them in the
        // smoothing panel, which stays collapsed while topology repair is checked.
        tolerance=AddSlider("Formabweichung (mm)",0.005,0.5,0.15,0.005);
        passes=AddSlider("Glättungsdurchgänge",0,30,12,1);
        angle=AddSlider("Kantenschutz (Grad)",15,90,45,1);
        topology.Checked+=(_,_)=>
        {
            retryMesh=null;
            retryColors=null;
            smoothPanel.Visibility=Visibility.Collapsed;
            Schedule();
        };
        topology.Unchecked+=(_,_)=>
        {
            retryMesh=null;
            retryColors=null;
            smoothPanel.Visibility=Visibility.Visible;
            Schedule();
        };
        controls.Children.Add(before);
        before.Checked+=(_,_)=>ShowModel();
        before.Unchecked+=(_,_)=>ShowModel();
        status.TextWrapping=TextWrapping.Wrap;
        controls.Children.Add(status);
        Grid geometryGrid = new();
        geometryGrid.ColumnDefinitions.Add(new ColumnDefinition());
        geometryGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(geometryAfter, 1);
        geometryGrid.Children.Add(geometryBefore);
        geometryGrid.Children.Add(geometryAfter);
        StackPanel geometryPanel=new();
        geometryPanel.Children.Add(geometryGrid);
        geometryPanel.Children.Add(new TextBlock{
            Text="Identische Punkte werden nur für die Prüfung zusammengefasst. Keine Selbstschnitt- oder vollständige Volumenprüfung.",
            TextWrapping=TextWrapping.Wrap, Margin=new Thickness(5,0,5,4)});
        controls.Children.Add(new GroupBox{
            Header="Geometrie-Prüfung", Content=geometryPanel, Margin=new Thickness(0,5,0,5) });
        geometryBefore.Text="Original – noch nicht geprüft";
        geometryAfter.Text="Vorschau – noch nicht geprüft";
        StackPanel buttons=new(){ Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right };
        Button cancelButton = new(){ Content="Abbrechen", Margin=new Thickness(4) };
        cancelButton.Click += (_,_) => Close();
        apply.Margin = new Thickness(4);
        // A topology repair whose edges are still not closed needs a confirmation that defaults to
        // No; smoothing results, with lastReport null, apply directly.
        apply.Click += (_, _) => {
            MeshTopologyRepair.Result report=lastReport;
            if(report!=null && !report.After.Closed &&
               MessageBox.Show(this,
                   "Die Mesh-Reparatur war nur teilweise erfolgreich. Es bleiben Kantenfehler. Schneiden kann weiterhin fehlschlagen. Trotzdem übernehmen?",
                   "Mesh-Reparatur",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)
               !=MessageBoxResult.Yes) return;
            // Setting DialogResult closes the dialog; Result stays null if the dialog closes any
            // other way.
            Result=result; ResultColors=resultColors; DialogResult=true;
        };
        // Feeds the current result back in as input for another topology pass.
        retry.Click += (_,_)=> {
            if(result==null || resultColors==null)return;
            retryMesh=result; retryColors=resultColors;
            Schedule();
        };
        buttons.Children.Add(retry); buttons.Children.Add(cancelButton); buttons.Children.Add(apply);
        controls.Children.Add(buttons);

        // A copy of the caller camera's current value, so this viewport does not share the camera
        // instance.
        Viewport3D viewport=new(){ Camera=(Camera)camera.CloneCurrentValue() };
        Model3DGroup modelGroup=new();
        modelGroup.Children.Add(new AmbientLight(Color.FromRgb(100,100,100)));
        modelGroup.Children.Add(new DirectionalLight(Colors.White,new Vector3D(-1,-2,-3)));
        modelGroup.Children.Add(models);
        viewport.Children.Add(new ModelVisual3D{Content=modelGroup});
        root.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(27,34,43)),Child=viewport});

        // models always holds exactly one child, which ShowModel replaces.
        models.Children.Add(original);
        // Stopping first makes the timer one-shot, so each burst of Schedule calls yields at most
        // one Calculate per tick.
        timer.Tick += async (_,_)=>{ timer.Stop(); await Calculate(); };
        Loaded += (_, _)=>Schedule();
        // Closing during a run is refused once and the run is cancelled; Calculate's finally calls
        // Close again, which then takes the else branch and marks the dialog closed so queued
        // ticks do nothing.
        Closing += (_, e) => {
            if(running){ e.Cancel=true; closeRequested=true; timer.Stop();
                status.Text="Berechnung wird beendet …"; cancel?.Cancel(); }
            else { closed=true; timer.Stop(); cancel?.Dispose(); }
        };
    }

    private void Schedule()
    {
        // Incrementing first invalidates any run in flight, because its captured id no longer
        // matches, so it returns or swallows its cancellation quietly. For example, moving a
        // slider during run 3 makes the generation 4, and run 3's output is discarded.
        generation++;
        apply.IsEnabled=false; retry.IsEnabled=false;
        lastReport=null;
        // Restarting the timer debounces rapid slider moves into one calculation 350 ms after the
        // last change.
        cancel?.Cancel(); timer.Stop(); timer.Start();
        status.Text=checkOnly.IsChecked==true
            ? "Bitte warten – Geometrie wird geprüft …"
            : "Bitte warten – Geometrie und Vorschau werden geprüft …";
        geometryAfter.Text=checkOnly.IsChecked==true
            ? "Keine Reparatur – nur Prüfung des Originals"
            : "Vorschau – Prüfung läuft …";
    }
    private void ShowModel()
    {
        models.Children.Clear();
        // The original is shown in check-only mode, when the compare box is ticked, or before any
        // preview exists.
        models.Children.Add(checkOnly.IsChecked==true || before.IsChecked==true || preview==null
            ? original : preview);
    }

    private static string GeometryText(string title,MeshGeometryCheck.Report r)=>
        $"{title} · {(r.Passed?"Prüfung bestanden":"Auffälligkeiten gefunden")}\n"+
        $"{r.Triangles:N0} Dreiecke\n"+
        $"Offene Kanten: {r.Open:N0} · Mehrfach: {r.Multiple:N0}\n"+
        $"Falsch orientiert: {r.Orientation:N0}\n"+
        $"Entartete Flächen: {r.Degenerate:N0} · Doppelte: {r.Duplicate:N0}\n"+
        $"Ungültige Flächen: {r.Invalid:N0}";
    private async Task Calculate()
    {
        if(closed)return;
        // A tick that arrives while the previous run is still unwinding is postponed by another
        // timer interval rather than dropped.
        if(running){ timer.Start(); return; }
        running=true; int id=generation;
        cancel?.Dispose(); cancel=new();
        CancellationToken ct=cancel.Token;
        // Settings are copied before the first await, so later control changes cannot alter this
        // run's inputs.
        float t=(float)tolerance.Value;int p=(int)passes.Value;float a=(float)angle.Value;
        bool repair=topology.IsChecked==true;
        bool only=checkOnly.IsChecked==true;
        Mesh retryInput=retryMesh;
        byte[] retryPaint=retryColors;
        try{
            // A null baseline or a superseded run ends here without caching anything, so the next
            // run inspects again.
            if(sourceGeometry==null)
            {
                MeshGeometryCheck.Report baseline=await Task.Run(()=>MeshGeometryCheck.Inspect(source,ct));
                if(id!=generation||ct.IsCancellationRequested||baseline==null)return;
                sourceGeometry=baseline;
            }
            geometryBefore.Text=GeometryText("Original",sourceGeometry);
            if(only)
            {
                ShowModel();
                status.Text=sourceGeometry.Passed
                    ? "Geometrieprüfung abgeschlossen – keine der geprüften Auffälligkeiten gefunden."
                    : "Geometrieprüfung abgeschlossen – Auffälligkeiten gefunden. Für die Reparatur den Prüfmodus deaktivieren.";
                return;
            }
            MeshTopologyRepair.Result report=null;
            byte[] paint=colors;
            Mesh final;
            if(repair)
            {
                // Repair gets no token, so a cancel is only noticed after it returns.
                report=await Task.Run(() => MeshTopologyRepair.Repair(retryInput ?? source,retryPaint ?? colors));
                if(id!=generation||ct.IsCancellationRequested)return;
                // A retry pass that leaves edges open and raises any error count above its own
                // input is rejected: the result is replaced by the retry input, with Before
                // reported twice, so retryImproved below comes out false. Example: a retry input
                // with Open 4 that comes back with Open 6 keeps the 4-open mesh.
                if(retryInput!=null && !report.After.Closed &&
                   (report.After.Open>report.Before.Open ||
                    report.After.Multiple>report.Before.Multiple ||
                    report.After.Orientation>report.Before.Orientation))
                    report=new MeshTopologyRepair.Result(retryInput,retryPaint,report.Before,report.Before);
                final=report.Mesh; paint=report.Colors;
            }
            else final=await Task.Run(() => MeshRepair.Smooth(source,colors,t,p,a,ct));
            if(id!=generation||ct.IsCancellationRequested)return;
            // Reference equality means nothing was changed, so the cached source report is reused
            // instead of inspecting again.
            MeshGeometryCheck.Report checkedPreview = ReferenceEquals(final,source)
                ? sourceGeometry
                : await Task.Run(()=>MeshGeometryCheck.Inspect(final,ct));
            if(id!=generation||ct.IsCancellationRequested||checkedPreview==null)return;
            geometryAfter.Text=GeometryText("Vorschau",checkedPreview);
            // build is called after the await resumes on the dispatcher, and its model becomes the
            // preview only if the generation is still current afterwards.
            Model3D model=await build(final,paint);
            if(id!=generation||ct.IsCancellationRequested)return;
            result=final; resultColors=paint; preview=model;
            ShowModel();
            lastReport=report;
            if(report==null)
            {
                apply.IsEnabled=true;
                status.Text=$"Glättungsvorschau bereit · {final.Faces.Length:N0} Dreiecke";
            }
            else
            {
                MeshTopologyRepair.Report initial=MeshTopologyRepair.Inspect(source);
                MeshTopologyRepair.Report current=report.After;
                // improved requires that no count gets worse and at least one drops, compared with
                // the original source. Example: Open 12→4 with Multiple and Orientation unchanged
                // is improved; Open 12→4 but Multiple 0→2 is not.
                bool improved = current.Open<=initial.Open && current.Multiple<=initial.Multiple && current.Orientation<=initial.Orientation &&
                    (current.Open<initial.Open || current.Multiple<initial.Multiple || current.Orientation<initial.Orientation);
                // The same test against this pass's input, which differs from source only on a
                // retry; it decides whether another retry is offered.
                bool retryImproved=current.Open<=report.Before.Open && current.Multiple<=report.Before.Multiple && current.Orientation<=report.Before.Orientation &&
                    (current.Open<report.Before.Open || current.Multiple<report.Before.Multiple || current.Orientation<report.Before.Orientation);
                apply.IsEnabled=current.Closed || improved;
                retry.IsEnabled=!current.Closed && retryImproved;
                string outcome=current.Closed
                    ? (initial.Closed ? "Keine Kantenfehler festgestellt – Reparatur nicht erforderlich." : "Reparatur erfolgreich – Kantenprüfung bestanden.")+" Keine vollständige Volumenprüfung."
                    : improved ? "Reparatur teilweise erfolgreich – Restfehler vorhanden. Übernahme nach Bestätigung möglich."
                    : "Reparatur nicht erfolgreich – Original bleibt erhalten.";
                status.Text=$"Reparaturstatus (Netzindizes): Vorher: {initial}\nNachher: {current}\n{outcome}";
                if(retryInput!=null && !retryImproved && !current.Closed)
                    status.Text+=" Kein weiterer Fortschritt in diesem Durchgang.";
            }
            if(!checkedPreview.Passed)
                status.Text+=" Weitere Auffälligkeiten: Geometrie-Prüfung beachten.";
        }catch(OperationCanceledException){if(id==generation&&!closeRequested)status.Text="Berechnung abgebrochen.";}
        catch(Exception ex){if(id==generation&&!closeRequested){status.Text=ex.Message;geometryAfter.Text="Vorschau – Prüfung/Berechnung nicht abgeschlossen";}}
        finally{ running=false; if(closeRequested)Close(); }
    }
    /// <summary>
    /// Creates a labelled snapping slider in the smoothing panel. ValueChanged is attached after
    /// Value is set, so building the sliders does not trigger Schedule.
    /// </summary>
    private Slider AddSlider(string name,double min,double max,double value,double tick)
    {
        TextBlock label=new(){Text=$"{name}: {value:0.###}"};Slider s=new(){Minimum=min,Maximum=max,Value=value,TickFrequency=tick,IsSnapToTickEnabled=true};
        s.ValueChanged+=(_,_)=>{label.Text=$"{name}: {s.Value:0.###}";Schedule();};
        smoothPanel.Children.Add(label);smoothPanel.Children.Add(s);return s;
    }
}
