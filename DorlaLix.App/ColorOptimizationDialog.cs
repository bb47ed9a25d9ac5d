/*
 * Shows a mesh's per-triangle colors before and after a color cleanup, as two 3D views that share
 * one camera. Each calculation passes the chosen mode, slider size and detail flag to a
 * ColorCleanupPipeline on a worker task. The resulting colors go through the injected build
 * delegate to make a preview model. In automatic mode every settings change cancels the current
 * run and restarts a short timer, so a full run from the original starts only after the input
 * pauses. A version counter drops results that a newer request has overtaken. Closing while a
 * calculation runs cancels it and defers the close until it has unwound.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DorlaLix.Core;
using Point = System.Windows.Point;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace DorlaLix.App
{
    internal sealed class ColorOptimizationDialog : Window
    {
        /// <summary>
        /// originalColors is a private clone, so later changes to the caller's array do not affect
        /// change counting or the Apply check; working starts as the same reference and is only
        /// replaced by finished results or a reset.
        /// </summary>
        private readonly Mesh mesh; private readonly byte[] originalColors;
        private readonly Model3D originalVisual;
        /// <summary>
        /// Converts a color array into a displayable model; it receives the calculation's token so
        /// a superseded preview build can be cancelled.
        /// </summary>
        private readonly Func<byte[], CancellationToken, Task<Model3D>> build;
        /// <summary>
        /// Each group holds one view's content; both start with originalVisual, and only afterModel
        /// is swapped by ShowAfter.
        /// </summary>
        private readonly Model3DGroup beforeModel = new(), afterModel = new();
        private readonly PerspectiveCamera camera;
        private readonly Slider size; private readonly CheckBox details;
        private readonly CheckBox automatic;
        private readonly Border busyBanner;
        private readonly TextBlock busyText;
        private readonly ProgressBar busyProgress;
        /// <summary>
        /// Used as a one-shot debounce: the Tick handler stops it, and ScheduleAutomatic restarts
        /// it on every change, so slider moves closer than 160 ms apart produce a single run.
        /// </summary>
        private readonly DispatcherTimer autoTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
        private readonly TextBlock status, changeInfo; private readonly WrapPanel operations; private readonly Button apply, reset;
        private ColorCleanupPipeline pipeline;
        private byte[] working;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// running means a calculation is in flight and runningAutomatic that it came from the
        /// timer; autoPending means settings changed and an automatic run is waiting; autoDue means
        /// the debounce has elapsed for that request.
        /// </summary>
        private bool running, runningAutomatic, closingRequested, autoPending, autoDue;
        /// <summary>
        /// Raised by each automatic request and by StopAutomatic; Calculate captures it at start
        /// and discards its result if it no longer matches.
        /// </summary>
        private int requestVersion;
        public byte[] Result { get; private set; }
        public double CleanupSize => size.Value;
        public bool ProtectDetails => details.IsChecked == true;
        public bool AutomaticMode => automatic.IsChecked == true;
        /// <summary>
        /// Orbit camera state: the camera sits distance away from target in the direction given by
        /// yaw around Z and pitch above the XY plane.
        /// </summary>
        private Point3D target; private double yaw, pitch, distance; private Point last; private Viewport3D dragView;
        private MouseButton dragButton;
        public ColorOptimizationDialog(Window owner, PerspectiveCamera sourceCamera, Mesh mesh, byte[] colors, Model3D original, float initial,
            Func<byte[], CancellationToken, Task<Model3D>> build, bool protectDetails = true, bool autoMode = true)
        {
            Owner = owner; Title = "Farboptimierung – Vorher / Nachher"; Width = 1120; Height = 740;
            MinWidth = 640; MinHeight = 450; MaxWidth = SystemParameters.WorkArea.Width; MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = (Brush)owner.FindResource("PanelBrush"); Foreground = (Brush)owner.FindResource("TextBrush");
            // Copies the owner's resources so keys looked up by this window's content resolve the
            // same way.
            foreach (System.Collections.DictionaryEntry resource in owner.Resources) Resources[resource.Key] = resource.Value;
            this.mesh = mesh; this.build = build; originalColors = (byte[])colors.Clone(); working = originalColors; originalVisual = original;
            camera = sourceCamera.CloneCurrentValue();
            // The orbit target is the point one LookDirection ahead of the camera, so the vector's
            // length becomes the orbit distance.
            target = camera.Position + camera.LookDirection;
            distance = Math.Max(0.1, camera.LookDirection.Length);
            // Angles come from the reversed look direction so UpdateCamera puts the camera back
            // where it was; e.g. LookDirection (-3,0,-4) gives d = (0.6,0,0.8), yaw 0, pitch
            // asin(0.8) ≈ 0.927, and position = target + d·5.
            Vector3D d = -camera.LookDirection; d.Normalize(); yaw = Math.Atan2(d.Y, d.X); pitch = Math.Asin(Math.Clamp(d.Z, -1, 1));
            UpdateCamera();
            var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
            var left = new StackPanel(); DockPanel.SetDock(left, Dock.Top); root.Children.Add(left);
            var sizeLabel = new TextBlock { FontWeight = FontWeights.SemiBold };
            void RefreshSizeLabel() => sizeLabel.Text = $"Bearbeitungsgröße: {size.Value:F1} mm – maximale Größe der bearbeiteten Farbgrenze";
            left.Children.Add(sizeLabel);
            // The slider covers 0.1–5 mm in snapped 0.1 steps, and out-of-range initial values are
            // clamped into it.
            size = new Slider { Minimum = .1, Maximum = 5, Value = Math.Clamp(initial, .1f, 5f), TickFrequency = .1, IsSnapToTickEnabled = true };
            left.Children.Add(size); size.ValueChanged += (_, _) => RefreshSizeLabel(); RefreshSizeLabel();
            details = new CheckBox { Content = "Kleine Farbdetails schützen (empfohlen)", IsChecked = protectDetails, ToolTip = "Schützt kleine zusammenhängende Farbregionen wie Pupillen. Nur mikroskopische Einzel-Dreiecke können als Farbspeck entfernt werden.", Margin = new Thickness(0,6,0,6) };
            var optionRow = new WrapPanel(); optionRow.Children.Add(details);
            automatic = new CheckBox { Content = "Automatik – bei Regleränderung alles durchführen", IsChecked = autoMode, Margin = new Thickness(20,6,0,6), ToolTip = "Berechnet nach einer kurzen Pause beim Verschieben automatisch alle vier Schritte vom Original. Ausschalten für manuelle Einzelschritte." };
            optionRow.Children.Add(automatic); left.Children.Add(optionRow);
            operations = new WrapPanel(); left.Children.Add(operations);
            // Modes 0–3 are single steps applied to the current preview, and mode 4 runs all steps
            // from the original; clicks during a run or a pending automatic run are ignored by
            // Calculate.
            void Btn(string text, int mode) { var b = new Button { Content = text, Margin = new Thickness(0,0,5,5), Padding = new Thickness(9,5,9,5) }; b.Click += async (_, _) => await Calculate(mode); operations.Children.Add(b); }
            Btn("Inseln entfernen", 0); Btn("Ausläufer", 1); Btn("Kontur glätten", 2); Btn("Kantenschutz", 3); Btn("Alles", 4);
            left.Children.Add(new TextBlock { Text="Einzelschritte bearbeiten die aktuelle Vorschau. Alles und Automatik starten vom Original: Inseln → Ausläufer → Kontur → Kantenschutz. Erst Übernehmen ändert das Modell.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,2,0,6)});
            busyText = new TextBlock { Text = "Bitte warten …", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
            busyProgress = new ProgressBar { Width = 132, Height = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,4,0) };
            var busyRow = new DockPanel(); DockPanel.SetDock(busyProgress, Dock.Right); busyRow.Children.Add(busyProgress); busyRow.Children.Add(busyText);
            busyBanner = new Border { Child = busyRow, Background = new SolidColorBrush(Color.FromArgb(35, 240, 147, 30)), BorderBrush = Brushes.DarkOrange, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(8,4,8,4), Margin = new Thickness(0,0,0,6), Visibility = Visibility.Hidden };
            left.Children.Add(busyBanner);
            var bottom = new StackPanel { Margin=new Thickness(0,7,0,0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            status = new TextBlock { Text="Wähle eine Optimierung. Original bleibt unverändert.", TextWrapping=TextWrapping.Wrap}; bottom.Children.Add(status);
            changeInfo = new TextBlock { Text = "0 Dreiecke geändert", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,3,0,4) };
            bottom.Children.Add(changeInfo);
            var actions = new WrapPanel { HorizontalAlignment=HorizontalAlignment.Right }; bottom.Children.Add(actions);
            Button Action(string title) { var b = new Button { Content = title, Margin=new Thickness(4,0,0,0), Padding=new Thickness(9,5,9,5) }; actions.Children.Add(b); return b; }
            Action("Objekt einpassen").Click += (_,_) => Fit();
            // Reset only points working back at the original array and shows the original model,
            // with no recalculation; it is ignored while work is running or scheduled.
            reset = Action("Vorschau zurücksetzen"); reset.Click += (_,_) => { if (running || autoPending) return; working=originalColors; ShowAfter(originalVisual); apply.IsEnabled=false; changeInfo.Text="0 Dreiecke geändert"; status.Text="Vorschau zurückgesetzt."; };
            Action("Abbrechen").Click += (_,_) => Close(); apply = Action("Übernehmen"); apply.IsEnabled = false;
            // Apply hands back the working array as Result and closes with DialogResult true, but
            // only when it differs from the original and nothing is running or pending.
            apply.Click += (_,_) => { if (running || autoPending || working.SequenceEqual(originalColors)) return; Result=working; DialogResult=true; };
            var grid = new Grid(); grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); grid.ColumnDefinitions.Add(new(){Width=new GridLength(8)}); grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); root.Children.Add(grid);
            // Both viewports use the same camera object, so moving either view moves both; the
            // display group sits inside the light group so swapping its children keeps the
            // lighting.
            void View(string title, Model3DGroup display, int col)
            {
                var panel = new DockPanel(); Grid.SetColumn(panel, col); grid.Children.Add(panel);
                var header = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin=new Thickness(0,0,0,5) };
                DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
                var view = new Viewport3D { Camera = camera, ClipToBounds = true };
                var lights = new Model3DGroup(); lights.Children.Add(new AmbientLight(Color.FromRgb(95,95,95))); lights.Children.Add(new DirectionalLight(Colors.White,new Vector3D(-1,-2,-3))); lights.Children.Add(new DirectionalLight(Color.FromRgb(100,120,145),new Vector3D(1,2,-1)));
                lights.Children.Add(display);
                view.Children.Add(new ModelVisual3D { Content = lights });
                display.Children.Add(originalVisual);
                var hit = new Grid { Background = (Brush)owner.FindResource("SurfaceBrush"), ClipToBounds = true };
                hit.Children.Add(view); panel.Children.Add(hit);
                // Only one drag may be active across both views; if mouse capture fails the drag
                // state is cleared so later moves are ignored.
                hit.MouseDown += (s, e) => { if (dragView != null || (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right && e.ChangedButton != MouseButton.Middle)) return; last = e.GetPosition(view); dragButton = e.ChangedButton; dragView = view; if (!hit.CaptureMouse()) { dragView = null; return; } e.Handled = true; };
                // Left drag orbits at 0.008 rad per pixel, with pitch kept just inside ±π/2 so the
                // fixed Z up vector never lines up with the view. Other buttons pan by f world
                // units per pixel, matching the screen scale at the target: distance 100, 45°
                // field of view and a width of 500 give f ≈ 2·100·0.414/500 ≈ 0.166.
                hit.MouseMove += (s, e) => { if (dragView != view) return; var p = e.GetPosition(view); var dx=p.X-last.X;var dy=p.Y-last.Y;last=p; if (dragButton == MouseButton.Left) { yaw -= dx*.008; pitch=Math.Clamp(pitch+dy*.008,-1.54,1.54);} else { var fwd=camera.LookDirection;fwd.Normalize();var right=Vector3D.CrossProduct(fwd,camera.UpDirection);right.Normalize();var up=Vector3D.CrossProduct(right,fwd);up.Normalize();var f=2*distance*Math.Tan(camera.FieldOfView*Math.PI/360)/Math.Max(1,view.ActualWidth);target += (-right*dx + up*dy)*f;} UpdateCamera(); e.Handled = true; };
                // Only releasing the button that began the drag ends it, so pressing a second
                // button mid-drag does not drop capture.
                hit.MouseUp += (s, e) => { if (dragView != view || e.ChangedButton != dragButton) return; dragView = null; hit.ReleaseMouseCapture(); e.Handled = true; };
                // Clears the drag if capture is taken away, for example by a focus change, so the
                // next press can start a new one.
                hit.LostMouseCapture += (_, _) => { if (dragView == view) dragView = null; };
                // Each 120-unit wheel notch multiplies distance by 0.85, so two notches forward
                // give 0.7225× and backward notches zoom out, clamped to 0.1–20000.
                hit.MouseWheel += (_, e) => { distance = Math.Clamp(distance * Math.Pow(.85, e.Delta/120.0), .1, 20000); UpdateCamera(); e.Handled = true; };
                hit.ToolTip = "Links ziehen: drehen · Rechts/Mitte ziehen: verschieben · Mausrad: zoomen. Beide Ansichten synchron.";
            }
            View("Vorher · Original", beforeModel, 0); View("Nachher · Vorschau", afterModel, 2);
            // These handlers are attached after the controls are built, so the initial values set
            // in the constructor do not schedule a run.
            size.ValueChanged += (_, _) => ScheduleAutomatic();
            details.Checked += (_, _) => ScheduleAutomatic();
            details.Unchecked += (_, _) => ScheduleAutomatic();
            automatic.Checked += (_, _) => ScheduleAutomatic();
            automatic.Unchecked += (_, _) => StopAutomatic();
            // The timer only marks the request due; if a run is still active, StartAutomatic
            // returns and the finally block of that run starts the pending one.
            autoTimer.Tick += async (_, _) => { autoTimer.Stop(); if (autoPending && automatic.IsChecked == true && !closingRequested) { autoDue = true; await StartAutomatic(); } };
            // While a calculation runs the close is cancelled and the token cancelled; Calculate's
            // finally calls Close again once running is false, and this handler then lets it
            // through.
            Closing += (_, e) => {
                closingRequested = true; autoTimer.Stop(); autoPending = autoDue = false;
                if (!running) return;
                e.Cancel = true; cancellation?.Cancel(); busyText.Text = "Bitte warten – Berechnung wird beendet …"; status.Text = busyText.Text;
            };
        }
        private void UpdateCamera()
        {
            // Spherical to Cartesian with Z up; the look vector is the reversed offset, so it
            // always points from the camera to the target.
            var d=new Vector3D(Math.Cos(pitch)*Math.Cos(yaw),Math.Cos(pitch)*Math.Sin(yaw),Math.Sin(pitch));
            camera.Position=target+d*distance; camera.LookDirection=-d*distance; camera.UpDirection=new Vector3D(0,0,1);
            camera.NearPlaneDistance=.01; camera.FarPlaneDistance=100000;
        }
        /// <summary>
        /// Centers the orbit on the mesh bounds and backs off to twice the bounding diagonal, at
        /// least 1, keeping the current angles.
        /// </summary>
        private void Fit() { var (min,max)=mesh.Bounds(); var c=(min+max)/2f; target=new Point3D(c.X,c.Y,c.Z); distance=Math.Max(1,(max-min).Length()*2); UpdateCamera(); }
        private void ShowAfter(Model3D visual) { afterModel.Children.Clear(); afterModel.Children.Add(visual); }

        private void RefreshActivity()
        {
            bool active = this.running || autoPending;
            busyBanner.Visibility = active ? Visibility.Visible : Visibility.Hidden;
            busyProgress.IsIndeterminate = active;
            operations.IsEnabled = reset.IsEnabled = !active && !closingRequested;
            // During an automatic run size and details stay enabled so a new change can cancel and
            // reschedule it; during a manual run they are locked.
            size.IsEnabled = details.IsEnabled = !closingRequested && (!this.running || automatic.IsChecked == true);
            automatic.IsEnabled = !closingRequested;
            apply.IsEnabled = !running && !closingRequested && !working.SequenceEqual(originalColors);
        }

        private void ScheduleAutomatic()
        {
            if (automatic.IsChecked != true || closingRequested) return;
            // Bumping the version and cancelling makes any in-flight result stale before the timer
            // restarts.
            autoPending = true; autoDue = false; requestVersion++; cancellation?.Cancel();
            autoTimer.Stop(); autoTimer.Start();
            busyText.Text = $"Bitte warten – Vorschau für {size.Value:F1} mm …";
            status.Text = "Automatik · aktuelle Einstellungen werden berechnet …";
            RefreshActivity();
        }
        private void StopAutomatic()
        {
            bool pending = autoPending;
            autoTimer.Stop(); autoPending = autoDue = false;
            // Only automatic work is cancelled here; a manual step already running is left to
            // finish.
            if (runningAutomatic || pending) { requestVersion++; cancellation?.Cancel(); if (running) busyText.Text = "Bitte warten – Berechnung wird beendet …"; status.Text="Automatik ausgeschaltet · letzte fertige Vorschau bleibt erhalten."; }
            RefreshActivity();
        }
        private async Task StartAutomatic()
        {
            // Rechecks every condition because the call may arrive later through the timer or a
            // dispatcher post, after the state has changed.
            if (running || !autoPending || !autoDue || automatic.IsChecked != true || closingRequested) return;
            autoPending = autoDue = false;
            await Calculate(4, fromAuto: true);
        }
        private async Task Calculate(int mode, bool fromAuto = false)
        {
            // A pending automatic run also blocks manual steps, so the two never overlap.
            if (running || autoPending || closingRequested) return;
            running = true; runningAutomatic = fromAuto; int version = requestVersion; var cts=new CancellationTokenSource(); cancellation=cts; var token=cts.Token;
            // Settings are read once on the UI thread; mode 4 restarts from the original while
            // single steps build on the current preview, so repeated clicks accumulate.
            float amount=(float)size.Value; bool protect = details.IsChecked == true; var start=mode==4?originalColors:working;
            busyText.Text = $"Bitte warten – Farboptimierung ({amount:F1} mm) …";
            status.Text="Analysiere Farbregionen und glätte Farbgrenzen …"; RefreshActivity();
            try {
                // The pipeline is created lazily on the worker thread on first use and reused by
                // later runs; it is built with that first run's token.
                var result = await Task.Run(() => { pipeline ??= new ColorCleanupPipeline(mesh, token); return pipeline.Run(start, mode, amount, protect, token); }, token);
                token.ThrowIfCancellationRequested();
                // A result is kept only if no newer request or close arrived while it was
                // computed.
                if (version != requestVersion || closingRequested) return;
                // Counts entries that differ from the original; this count is what is shown as
                // changed triangles, and zero skips building a new model.
                int changed=0; for(int i=0;i<originalColors.Length;i++) if(originalColors[i]!=result.Colors[i]) changed++;
                busyText.Text = "Bitte warten – 3D-Vorschau wird aufgebaut …";
                var visual = changed == 0 ? originalVisual : await build(result.Colors, token);
                token.ThrowIfCancellationRequested();
                if (version != requestVersion || closingRequested) return;
                working=result.Colors; ShowAfter(visual);
                changeInfo.Text = $"{changed:N0} von {originalColors.Length:N0} Dreiecken gegenüber Original geändert · {result.ProtectedRegions:N0} kleine Farbregionen geschützt";
                status.Text=$"{(fromAuto?"Automatik":"Letzter Durchlauf")} ({amount:F1} mm): Inseln {result.IslandFaces:N0} · Ausläufer {result.TipFaces:N0} · Kontur {result.ContourFaces:N0} · Kanten {result.SurfaceFaces:N0}"
                    +$" · Farbgrenzen {result.BoundaryBefore:N1} → {result.BoundaryAfter:N1} mm";
                // The shortening is appended only above 0.01 mm so that rounding noise is not
                // reported.
                double shortened=result.BoundaryBefore-result.BoundaryAfter; if(shortened>.01) status.Text+=$" ({shortened:N1} mm kürzer)";
                if(result.CoarseBoundaryFaces>0) status.Text+=$" · {result.CoarseBoundaryFaces:N0} gröbere Randdreiecke ausgelassen (ggf. Malauflösung erhöhen).";
                if (changed == 0) status.Text+=" · Keine Änderung gegenüber dem Original.";
            } catch (OperationCanceledException) { if (!autoPending && !closingRequested) status.Text="Berechnung abgebrochen. Bisherige Vorschau bleibt erhalten."; }
            catch (Exception ex) { if (version == requestVersion && !closingRequested) status.Text="Farboptimierung: "+ex.Message; }
            finally {
                // Running is cleared before the close check so that the Closing handler no longer
                // cancels this Close call.
                running=runningAutomatic=false; cancellation=null; cts.Dispose();
                if (closingRequested) Close(); else { RefreshActivity();
                // A request that became due while this run was active is started after this
                // handler unwinds, at background priority.
                if(autoPending&&autoDue)Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(async()=>await StartAutomatic())); }
            }
        }
    }
}
