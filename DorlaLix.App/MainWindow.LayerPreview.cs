/*
 * Shows a layer preview in a modal window, places model-creator output on the bed, switches theme
 * brushes, and keeps a canvas of travel-move lines for one job layer. The layer preview renders
 * one layer at a time from the loaded meshes through a LayerPreview state that shares the slider,
 * the overlay checkboxes and the running render. Creator output goes through RunEdit, which takes
 * an undo snapshot and rechecks `closing` after every await. EnsureTravelScreen builds the shadow
 * and colored line paths once. ClearTravelScreen resets the cached job and layer, so the next
 * SetTravelScreen call redraws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Numerics;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using DorlaLix.Core;

namespace DorlaLix.App;

public partial class MainWindow : Window
{
    void SlicePreview_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is computed while another operation is running or when no object is loaded.
        if (busy || items.Count==0) {
            Status.Text="Bitte zuerst ein Modell laden.";
            return;
        }
        var meshes=items.Select(x=>x.Mesh).ToArray();
        (Vector3 lo,Vector3 hi)=SceneBounds();
        var s=ReadProcessSettings().Effective();
        bool resin=Profile.Technology==PrintTechnology.Resin;
        // The layer height comes from the resin settings for resin printers, otherwise from the
        // effective process settings. `top` is the highest Z of the whole scene.
        double l=resin?ReadResinSettings().Layer:s.Layer,top=hi.Z;
        // Rejects NaN or infinite heights and scenes that lie entirely at or below the bed.
        if (!double.IsFinite(top)||top<=0) {
            Status.Text="Keine Geometrie oberhalb des Druckbetts.";
            return;
        }
        // Example: top 10.1 with layer 0.2 gives 50.5, rounded up to 51 layers; the last layer is
        // clamped to `top` in draw. A zero layer height gives infinity, which the next check
        // rejects.
        double slices=Math.Ceiling(top/l);
        // Guards the int cast below, which the slider maximum and the layer labels depend on.
        if (slices>int.MaxValue) {
            Status.Text="Zu viele Schichten für die Vorschau.";
            return;
        }
        int total=(int)slices;
        // The preview takes its panel and text brushes from the current resources, so it opens in
        // the active theme.
        var w=new Window{Title="Schichtvorschau · DorlaLix",Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Width=760,Height=650,MinWidth=360,MinHeight=300,Background=(System.Windows.Media.Brush)FindResource("PanelBrush"),Foreground=(System.Windows.Media.Brush)FindResource("TextBrush")};
        var g=new DockPanel{Margin=new Thickness(12)};
        w.Content=g;
        var controls=new StackPanel();
        // The controls dock to the bottom, and the image is added last, so the image fills the
        // remaining space of the DockPanel.
        DockPanel.SetDock(controls,Dock.Bottom);
        g.Children.Add(controls);
        var info=new TextBlock{TextWrapping=TextWrapping.Wrap};
        controls.Children.Add(info);
        var mode=new TextBlock{TextWrapping=TextWrapping.Wrap,
            Text=resin?"Resin · geometrische Schnittvorschau (noch keine Belichtungsmasken)":
              s.HollowMode?$"Hohlraum · Infill 0 % · {s.WallLoops} Wandlinien · innere Baumstützen in vollständiger Slice-Ansicht":"Normalmodus · geometrische Schnittvorschau"};
        controls.Children.Add(mode);
        // The FDM overlay checkboxes are collapsed for resin printers, so they stay unchecked
        // there.
        var walls=new System.Windows.Controls.CheckBox{Content="Wandbahnen anzeigen (FDM-Vorschau)",IsChecked=false,Visibility=resin?Visibility.Collapsed:Visibility.Visible,Margin=new Thickness(0,5,0,5)};
        controls.Children.Add(walls);
        var skin=new System.Windows.Controls.CheckBox{Content="Boden- und Deckbahnen anzeigen (FDM-Vorschau)",IsChecked=false,Visibility=resin?Visibility.Collapsed:Visibility.Visible,Margin=new Thickness(0,0,0,5)};
        controls.Children.Add(skin);
        // The infill overlay can only be turned on when infill is enabled with a density above
        // zero.
        var infill=new System.Windows.Controls.CheckBox{Content="Infill anzeigen (FDM-Vorschau)",IsChecked=false,Visibility=resin?Visibility.Collapsed:Visibility.Visible,IsEnabled=s.InfillEnabled&&s.Infill>0,Margin=new Thickness(0,0,0,5)};
        controls.Children.Add(infill);
        var support=new System.Windows.Controls.CheckBox{Content="Stützstruktur anzeigen (Rastervorschau)",IsChecked=false,Visibility=resin?Visibility.Collapsed:Visibility.Visible,Margin=new Thickness(0,0,0,5)};
        controls.Children.Add(support);
        // Layers are numbered from 1 to total. Snapping keeps the value a whole number, and a
        // single-layer scene leaves the slider disabled.
        var slider=new Slider{Minimum=1,Maximum=total,Value=1,TickFrequency=1,IsSnapToTickEnabled=true,IsEnabled=total>1};
        controls.Children.Add(slider);
        var img=new Image{Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(0,0,0,8)};
        g.Children.Add(img);
        // Coalesces rapid slider moves into one render 100 ms after the last change.
        var debounce=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
        // The margin is 4 % of the larger XY extent, at least 1. Example: a 50 × 30 footprint
        // gives margin 2, so chartW = 54 and chartH = 34.
        double margin=Math.Max(1,Math.Max(hi.X-lo.X,hi.Y-lo.Y)*0.04);
        double chartW=Math.Max(1,hi.X-lo.X+2*margin);
        double chartH=Math.Max(1,hi.Y-lo.Y+2*margin);
        // The preview state holds the controls and the scene data; each render slices the layer
        // on a worker, and a newer render cancels the one still running.
        var preview=new LayerPreview{slider=slider,resin=resin,support=support,skin=skin,infill=infill,walls=walls,top=top,layer=l,info=info,total=total,meshes=meshes,lo=lo,margin=margin,hi=hi,settings=s,width=chartW,height=chartH,img=img,debounce=debounce};
        // Stopping first makes each pause in slider movement produce exactly one render.
        debounce.Tick+=preview.DebounceTick;
        // Restarting on every change delays rendering until the slider has rested for the
        // interval.
        slider.ValueChanged+=preview.SliderChanged;
        // Checkbox toggles render at once.
        support.Checked+=preview.SupportChecked;
        support.Unchecked+=preview.SupportUnchecked;
        infill.Checked+=preview.InfillChecked;
        infill.Unchecked+=preview.InfillUnchecked;
        skin.Checked+=preview.SkinChecked;
        skin.Unchecked+=preview.SkinUnchecked;
        walls.Checked+=preview.WallsChecked;
        walls.Unchecked+=preview.WallsUnchecked;
        // The first layer is drawn only once the window has loaded.
        w.Loaded+=preview.WindowLoaded;
        // On close, the timer is stopped and a running render is cancelled, so nothing redraws.
        w.Closed+=preview.WindowClosed;
        // The preview is modal, so this handler returns only after the window closes.
        DialogLayoutStore.ShowDialog(w,true);
    }
    void SoftwareInfo_Click(object sender,RoutedEventArgs e)=>
        DialogLayoutStore.ShowDialog(new SoftwareInfoDialog(this),false);
    /// <summary>
    /// Returns true when hit is root itself or lies anywhere below it inside nested Model3DGroups.
    /// A non-group model that differs from hit returns false.
    /// </summary>
    static bool ContainsVisual(Model3D root,Model3D hit) {
        if (!ReferenceEquals(root,hit)) {
            var group=root as Model3DGroup;
            return group!=null && group.Children.Any(child=>ContainsVisual(child,hit));
        }
        return true;
    }
    /// <summary>
    /// Marks each masked face with a small gold rectangle that lies along the face's first edge and
    /// floats just above the surface. Returns null whenever cancellation is requested.
    /// </summary>
    static System.Windows.Media.Media3D.Model3D BuildWandOverlay(Mesh mesh,bool[] mask,System.Threading.CancellationToken ct) {
        if (ct.IsCancellationRequested) return null;
        var geometry=new System.Windows.Media.Media3D.MeshGeometry3D();
        var normals=FacePainting.Normals(mesh);
        (Vector3 min,Vector3 max)=mesh.Bounds();
        // Marker size scales with the mesh: 1/180 of the bounding-box diagonal, at least 0.15.
        // Example: a diagonal of 90 gives 0.5.
        float indicator=Math.Max(0.15f,(max-min).Length()/180f);
        // The stride keeps markers at about 20,000 at most. Example: 50,000 masked faces give
        // stride 3, so about 16,667 markers. With no masked faces the stride is 1.
        int count=mask.Count(x=>x),stride=Math.Max(1,(count+19999)/20000),visible=0;
        for (int index=0;index<mask.Length;index++) {
            if (ct.IsCancellationRequested) return null;
            if (!mask[index]) continue;
            // Every masked face is counted here, before the degenerate checks below, so a skipped
            // face still uses its stride slot.
            if (visible++%stride!=0) continue;
            Face face=mesh.Faces[index];
            Vector3 a=mesh.Vertices[face.A],b=mesh.Vertices[face.B],c=mesh.Vertices[face.C],normal=normals[index];
            // A zero normal or a near-zero first edge cannot define the marker's axes, so the face
            // gets no marker.
            if (normal==Vector3.Zero) continue;
            Vector3 edge=b-a;
            if (edge.LengthSquared()<1e-12f) continue;
            edge=Vector3.Normalize(edge);
            // The tangent is perpendicular to both the normal and the edge. The center is lifted
            // along the normal by at least 0.015 so the marker sits above the face.
            Vector3 tangent=Vector3.Cross(normal,edge),center=(a+b+c)/3f+normal*Math.Max(0.015f,indicator*0.04f);
            // Length is capped by 55 % of the indicator and by 24 % of the shorter edge from a,
            // and width is 17 % of the length. Example: indicator 0.5 caps length at 0.275.
            float length=Math.Min(indicator*0.55f,Math.Min((b-a).Length(),(c-a).Length())*0.24f),width=length*0.17f;
            int first=geometry.Positions.Count;
            // The four rectangle corners are split into the triangles 0-1-2 and 0-2-3.
            foreach (Vector3 offset in new[]{center-edge*length-tangent*width,center+edge*length-tangent*width,center+edge*length+tangent*width,center-edge*length+tangent*width})
                geometry.Positions.Add(new Point3D(offset.X,offset.Y,offset.Z));
            foreach (int indexRelative in new[]{0,1,2,0,2,3}) geometry.TriangleIndices.Add(first+indexRelative);
        }
        if (ct.IsCancellationRequested) return null;
        // Frozen geometry, material and model can be used on a thread other than the one that
        // built them.
        geometry.Freeze();
        var material=new System.Windows.Media.Media3D.EmissiveMaterial(System.Windows.Media.Brushes.Gold);
        material.Freeze();
        // Using the same material on the back keeps markers visible from either side.
        var result=new System.Windows.Media.Media3D.GeometryModel3D(geometry,material){BackMaterial=material};
        result.Freeze();
        return result;
    }
    void StlCreator_Click(object sender,RoutedEventArgs e) {
        if (busy) return;
        var dialog=new StlCreatorDialog(Profile,darkTheme,(System.Windows.Media.Brush)FindResource("SurfaceBrush"))
        {
            Owner=this,
            Background=(System.Windows.Media.Brush)FindResource("PanelBrush"),
            Foreground=(System.Windows.Media.Brush)FindResource("TextBrush")
        };
        // Copies the window's current resources, so the creator matches the active theme. A later
        // theme switch replaces the window's entries but not these copies.
        foreach (System.Collections.DictionaryEntry resource in Resources) dialog.Resources[resource.Key]=resource.Value;
        dialog.TransferHandler=data=>TransferCreatorOutput(dialog,data);
        DialogLayoutStore.ShowDialog(dialog,true);
    }
    /// <summary>
    /// Returns true only when the creator object was actually added to the scene.
    /// </summary>
    async System.Threading.Tasks.Task<bool> TransferCreatorOutput(Window owner,CreatorOutput data) {
        if (busy||closing) return false;
        bool done=false;
        await RunEdit(async()=> {
            try {
                // Taken before any change, so Remember can store it for undo once the object is in
                // place.
                var old=Snapshot();
                var profile=Profile;
                // The bounds of the existing objects tell the placement which bed areas are taken,
                // with 3 passed as spacing.
                var occupied=items.Select(o=>o.Mesh.Bounds()).ToArray();
                // Placement runs on the thread pool with a local copy of the profile. Closing is
                // checked again after each await.
                Mesh placed=await System.Threading.Tasks.Task.Run(()=>BedPlacement.TryPlace(data.Mesh,profile,occupied,3f));
                if (closing) return;
                if (placed==null) {
                    MessageBox.Show(owner,"Die Konstruktion passt momentan nicht auf die Druckplatte. Bitte Maße anpassen oder Platz schaffen. Die Konstruktion bleibt im Creator erhalten.","Auf Druckplatte übernehmen",MessageBoxButton.OK,MessageBoxImage.Information);
                    return;
                }
                // A null palette means the user cancelled.
                var palette=ChooseImportPalette(data.Colors.Select(c=>(uint?)c).ToArray(),true,owner);
                if (palette==null) return;
                var name=data.Raw?data.Name+" (ungeprüft)":"STL-Creator";
                var result=await CreateObject(new DorlaLix.Core.ProjectObject(name,placed,palette.Slots,default(System.Numerics.Quaternion)));
                if (closing) return;
                // The FDM preview is left first. Then the object is added to the item list, the
                // scene and the object list. The undo snapshot and `done` come only after that
                // succeeds.
                ExitFdmPreview();
                items.Add(result); objects.Children.Add(result.Visual); ObjectList.Items.Add(result); ObjectList.SelectedItem=result;
                Remember(old);
                done=true;
                Describe(); Fit(); RefreshTowerPreview(true);
                Status.Text=data.Raw?"Creator: ungeprüfter Baustein übernommen – vor dem Druck reparieren.":"STL-Creator: farbige Konstruktion übernommen";
            } catch(Exception ex) {
                MessageBox.Show(owner,ex.Message,"Creator-Übernahme",MessageBoxButton.OK,MessageBoxImage.Warning);
            }
        });
        return done;
    }
    void ThemeToggle_Click(object s,RoutedEventArgs e) { ApplyTheme(!darkTheme); SaveViewSettings(); }
    /// <summary>
    /// Each SetBrush call puts a new brush under the key. Named controls are null-checked, so this
    /// also runs when they are not yet set.
    /// </summary>
    void ApplyTheme(bool dark)
    {
        darkTheme=dark;
        SetBrush("ButtonBlueBrush",dark?System.Windows.Media.Color.FromRgb(53,92,133):System.Windows.Media.Color.FromRgb(174,205,235));
        SetBrush("ButtonTextBrush",dark?System.Windows.Media.Colors.White:System.Windows.Media.Colors.Black);
        SetBrush("ButtonBlueBorderBrush",dark?System.Windows.Media.Color.FromRgb(35,59,84):System.Windows.Media.Color.FromRgb(115,148,178));
        SetBrush("ButtonBlueHoverBorderBrush",dark?System.Windows.Media.Color.FromRgb(76,120,166):System.Windows.Media.Color.FromRgb(77,122,165));
        SetBrush("ButtonBluePressedBorderBrush",dark?System.Windows.Media.Color.FromRgb(28,46,66):System.Windows.Media.Color.FromRgb(85,119,150));
        SetBrush("WindowBgBrush",dark?System.Windows.Media.Color.FromRgb(34,40,49):System.Windows.Media.Color.FromRgb(232,237,243));
        SetBrush("PanelBrush",dark?System.Windows.Media.Color.FromRgb(48,59,71):System.Windows.Media.Color.FromRgb(210,220,230));
        SetBrush("SurfaceBrush",dark?System.Windows.Media.Color.FromRgb(27,34,43):System.Windows.Media.Color.FromRgb(248,250,252));
        SetBrush("TextBrush",dark?System.Windows.Media.Color.FromRgb(231,237,242):System.Windows.Media.Color.FromRgb(34,46,58));
        SetBrush("MutedTextBrush",dark?System.Windows.Media.Color.FromRgb(184,201,213):System.Windows.Media.Color.FromRgb(85,103,120));
        SetBrush("ScrollTrackBrush",dark?System.Windows.Media.Color.FromRgb(37,49,60):System.Windows.Media.Color.FromRgb(196,206,216));
        SetBrush("ScrollThumbBrush",dark?System.Windows.Media.Color.FromRgb(131,147,161):System.Windows.Media.Color.FromRgb(120,138,156));
        SetBrush("ScrollThumbHoverBrush",dark?System.Windows.Media.Color.FromRgb(184,201,213):System.Windows.Media.Color.FromRgb(95,115,136));
        SetBrush("ScrollThumbDragBrush",dark?System.Windows.Media.Color.FromRgb(224,232,236):System.Windows.Media.Color.FromRgb(75,95,116));
        if (ThemeToggleButton!=null) ThemeToggleButton.ToolTip=dark?"In hellen Modus umschalten":"In dunklen Modus umschalten";
        UpdateThemeIcon();
        UpdateModeColors();
        // The bed is redrawn only when a printer is selected.
        if (Printer?.SelectedItem!=null) UpdateBed();
    }
    void SetBrush(string key,System.Windows.Media.Color color) =>
        Resources[key]=new System.Windows.Media.SolidColorBrush(color);
    void UpdateThemeIcon()
    {
        if (ThemeToggleIcon==null) return;
        ThemeToggleIcon.Data=System.Windows.Media.Geometry.Parse(darkTheme?
            // Aufgehender Mond im dunklen Modus; Klick wechselt in den hellen Modus.
            "M12,2 A1,1 0 0 1 12,22 A8,8 0 1 1 12,2 Z":
            // Sonne im hellen Modus; Klick wechselt in den dunklen Modus.
            "M12,4 L13.8,7.7 18,6.8 16.1,10.4 20,12 16.1,13.6 18,17.2 13.8,16.3 12,20 10.2,16.3 6,17.2 7.9,13.6 4,12 7.9,10.4 6,6.8 10.2,7.7 Z");
    }
    async System.Threading.Tasks.Task CommitMouseTransform(SceneObject original,System.Windows.Media.Media3D.Model3DGroup preview,Vector3 translation,Vector3 rotation,Vector3 scale) =>
        await RunEdit(()=>ApplyTransform(original,preview,translation,rotation,scale));
    /// <summary>
    /// Setting the cached job to null and the layer to -1 makes the next SetTravelScreen call
    /// redraw. All three move-type paths are emptied and the canvas is hidden.
    /// </summary>
    void ClearTravelScreen() {
        travelScreenJob=null;
        travelScreenLayer=-1;
        if (TravelScreenCanvas!=null) {
            TravelScreenCanvas.Visibility=Visibility.Collapsed;
            for (int type=0;type<3;type++) {
                if (travelShadows[type]!=null) travelShadows[type].Data=null;
                if (travelLines[type]!=null) travelLines[type].Data=null;
            }
        }
        if (JobTravelInfo!=null) {
            JobTravelInfo.Text="";
            JobTravelInfo.Visibility=Visibility.Collapsed;
        }
    }
    void SetTravelScreen(FdmJob job,int index) {
        // When the travel checkbox is not checked, the screen is cleared.
        if (JobTravelPaths?.IsChecked!=true) {
            ClearTravelScreen();
            return;
        }
        FdmMotionReport report=job.MotionReport;
        // A missing motion report or an out-of-range layer clears the screen and asks for a new
        // slice.
        if (report==null||index<0||index>=report.Layers.Length) {
            ClearTravelScreen();
            if (JobTravelInfo!=null) {
                JobTravelInfo.Visibility=Visibility.Visible;
                JobTravelInfo.Text="Keine Fahrwegdaten – bitte neu slicen.";
            }
            return;
        }
        FdmTravel[] travels=report.Layers[index].Travels;
        if (JobTravelInfo!=null) {
            // Tool changes are counted first, and a retract counts only when it is not also a tool
            // change. Example: 10 travels, 2 tool changes and 3 plain retracts leave 5 normal
            // moves.
            int toolChanges=travels.Count(move=>move.ToolChange),retracts=travels.Count(move=>move.Retract && !move.ToolChange);
            JobTravelInfo.Visibility=Visibility.Visible;
            JobTravelInfo.Text=travels.Length==0?$"Schicht {index+1}: keine XY-Leerfahrten vorhanden. Wähle eine andere Schicht.":$"Schicht {index+1}: {travels.Length:N0} Leerfahrten · Cyan {travels.Length-toolChanges-retracts:N0} normal · Orange {retracts:N0} Rückzug · Magenta {toolChanges:N0} Filamentwechsel.";
        }
        // The text above is always refreshed, but the lines are rebuilt only for a different job
        // object or layer.
        if (ReferenceEquals(travelScreenJob,job) && travelScreenLayer==index) return;
        travelScreenJob=job;
        travelScreenLayer=index;
        RefreshTravelScreen();
    }
    void EnsureTravelScreen() {
        // The paths are built only once; a set first line means all six already exist.
        if (travelLines[0]!=null) return;
        System.Windows.Shapes.Path Line(System.Windows.Media.Brush brush,double width) {
            return new System.Windows.Shapes.Path{Stroke=brush,StrokeThickness=width,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,IsHitTestVisible=false,Stretch=System.Windows.Media.Stretch.None};
        }
        // Index 0 holds normal moves, 1 retracts and 2 tool changes, matching the cyan, orange and
        // magenta counts in the info text.
        var colors=new[]{System.Windows.Media.Colors.Cyan,System.Windows.Media.Color.FromRgb(255,165,35),System.Windows.Media.Colors.Magenta};
        // The shadows are added first, so the canvas draws them beneath the colored lines. Their
        // 1.8 width outlines the 1.0 lines.
        for (int type=0;type<3;type++) {
            travelShadows[type]=Line(System.Windows.Media.Brushes.Black,1.8);
            TravelScreenCanvas.Children.Add(travelShadows[type]);
        }
        for (int type=0;type<3;type++) {
            var brush=new System.Windows.Media.SolidColorBrush(colors[type]); brush.Freeze();
            travelLines[type]=Line(brush,1.0);
            TravelScreenCanvas.Children.Add(travelLines[type]);
        }
    }
    /// <summary>
    /// Clips segment p–q to the rectangle from (0,0) to (w,h) by narrowing the parameter range
    /// [t0,t1]. Returns false for non-finite points or a segment fully outside, and otherwise moves
    /// p and q onto the visible part.
    /// </summary>
    static bool ClipTravelLine(ref System.Windows.Point p,ref System.Windows.Point q,double w,double h) {
        if (!double.IsFinite(p.X)||!double.IsFinite(p.Y)||!double.IsFinite(q.X)||!double.IsFinite(q.Y)) return false;
        double x0=p.X,y0=p.Y,dx=q.X-x0,dy=q.Y-y0,t0=0,t1=1;
        bool Clip(double denominator,double numerator) {
            // A segment parallel to this edge is kept only if its start lies on the inner side.
            if (Math.Abs(denominator)<1e-14) return numerator>=0;
            double r=numerator/denominator;
            // A negative denominator means the segment enters across this edge and raises t0.
            // Otherwise it leaves, which lowers t1, and an empty range rejects the segment.
            if (denominator<0) {
                if (r>t1) return false;
                t0=Math.Max(t0,r);
            } else {
                if (r<t0) return false;
                t1=Math.Min(t1,r);
            }
            return true;
        }
        // Checks the left, right, top and bottom edges in that order. Example: p(-10,5), q(10,5),
        // w 20: the left edge gives t0 0.5, so p becomes (0,5) and q stays (10,5).
        if (!Clip(-dx,x0) || !Clip(dx,w-x0) || !Clip(-dy,y0) || !Clip(dy,h-y0)) return false;
        p=new System.Windows.Point(x0+dx*t0,y0+dy*t0); q=new System.Windows.Point(x0+dx*t1,y0+dy*t1);
        return true;
    }
    /// <summary>
    /// View settings are stored per user in a DorlaLix folder under local application data.
    /// </summary>
    static string ViewSettingsPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorlaLix","view.json");
}
