/*
 * Shows a modal-style preview of a sliced resin job. The header is built once from the job
 * manifest, and a slider selects the layer whose exposure mask is decoded off the UI thread and
 * shown scaled. Slider changes set the shared `requested` index. A debounce timer or direct call
 * then runs `RenderRequested`, which records the decoded layer in `loaded`. The playback timer
 * advances the slider only after the current frame has been decoded. Saving goes through the
 * static `Export`, which lets the user pick a native .pw0 file or a ZIP of masks and writes it on
 * a background task while the window refuses to close.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorlaLix.Core;
using Microsoft.Win32;

namespace DorlaLix.App;

/// <summary>
/// Everything runs on the UI thread except the bitmap decode and the file write, so the plain bool
/// and int fields need no locking.
/// </summary>
internal sealed class ResinPreviewDialog : Window
{
    private readonly ResinSliceJob job;
    private readonly Image image;
    private readonly Slider slider;
    private readonly TextBlock info;
    private readonly DispatcherTimer timer;
    private readonly DispatcherTimer playbackTimer;
    private readonly Button play;
    private bool playing;
    private bool closed;
    private bool loading;
    private bool saving;
    /// <summary>
    /// Zero-based layer index chosen by the slider; the slider itself counts from 1.
    /// </summary>
    private int requested;
    /// <summary>
    /// Zero-based index of the mask now shown, or -1 when the image is empty; comparing it with
    /// `requested` decides whether a render or a playback step is due.
    /// </summary>
    private int loaded = -1;

    public ResinPreviewDialog(Window owner, ResinSliceJob job, string baseName)
    {
        this.job = job;
        var m = job.Manifest;
        Owner = owner;
        Title = "Resin · Belichtungsmasken";
        Width = 850;
        Height = 760;
        MinWidth = 420;
        MinHeight = 400;
        var work = SystemParameters.WorkArea;
        // Capping the height at the work area keeps the 760-pixel default from running off smaller
        // screens.
        MaxHeight = work.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            Text = $"{m.Printer.Name} · LCD {m.Printer.ResinScreen.PixelsX} × {m.Printer.ResinScreen.PixelsY}",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // Days are printed separately because the hour field wraps at 24; for example 93784
        // seconds shows as "1 T 02:03".
        var duration = TimeSpan.FromSeconds(m.Seconds);
        top.Children.Add(new TextBlock
        {
            Text = $"{m.Layers.Length:N0} Schichten · {m.ResinMl:0.00} ml Harz gesamt · ca. {duration.Days} T {duration.Hours:00}:{duration.Minutes:00} h (ohne Geräte-Setup)",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 5)
        });
        // The line is only shown when a price is set. Millilitres times price per litre divided by
        // 1000 gives the cost, so 50 ml at 40 per litre shows 2.00.
        if (m.Settings.ResinPricePerLiter > 0)
        {
            top.Children.Add(new TextBlock
            {
                Text = $"Harzkosten: {m.ResinMl * m.Settings.ResinPricePerLiter / 1000.0:F2} € (nur belichtetes Harz)"
            });
        }
        // Raft thickness is the raft layer count times the layer height. With 5 raft layers at
        // 0.05 mm it shows "0.25 mm".
        top.Children.Add(new TextBlock
        {
            Text = $"Stützen: {m.GeneratedSupports:N0} · Öffnungen: {m.DrainHoleCount} · Raft: {(m.Settings.RaftEnabled ? $"{ResinMaskPreparation.RaftLayers(m.Settings) * m.Settings.Layer:0.##} mm" : "Aus")} · Hohlraum: {(m.Settings.HollowEnabled ? $"{m.Settings.WallThickness:0.##} mm Wand" : "Aus")}",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        });
        top.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 135,
            Content = new TextBlock
            {
                Text = string.Join("\n", m.Warnings),
                TextWrapping = TextWrapping.Wrap,
                Foreground = m.HasUnsupported || m.RequiresDrainageReview
                    ? System.Windows.Media.Brushes.DarkOrange
                    : SystemColors.ControlTextBrush,
                Margin = new Thickness(0, 0, 0, 7)
            }
        });
        if (ResinPhotonZeroExport.Supports(m.Printer))
        {
            top.Children.Add(new TextBlock
            {
                Text = "Photon Zero · natives Format .pw0 · neutrales ZIP optional.",
                TextWrapping = TextWrapping.Wrap
            });
        }

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        info = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 3)
        };
        bottom.Children.Add(info);
        // With a single layer the slider and the play button stay disabled, because there is
        // nothing to step through.
        slider = new Slider
        {
            Minimum = 1,
            Maximum = m.Layers.Length,
            Value = 1,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            IsEnabled = m.Layers.Length > 1
        };
        bottom.Children.Add(slider);
        var playerRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
        bottom.Children.Add(playerRow);
        var first = new Button { Content = "|◀", Padding = new Thickness(10, 3, 10, 3), ToolTip = "Zur ersten Schicht" };
        playerRow.Children.Add(first);
        play = new Button { Content = "▶ Abspielen", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(5, 0, 8, 0), IsEnabled = m.Layers.Length > 1 };
        playerRow.Children.Add(play);
        playerRow.Children.Add(new TextBlock { Text = "Schichten/s:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        // The default of 50 layers per second matches the 20 ms interval given to `playbackTimer`
        // below. Changing the selection recomputes the interval as 1/fps.
        var speed = new ComboBox { ItemsSource = new[] { 2, 5, 10, 20, 30, 40, 50 }, SelectedItem = 50, Width = 65 };
        playerRow.Children.Add(speed);
        playbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        playbackTimer.Tick += (_, _) =>
        {
            // Advancing only once the shown layer equals the requested one keeps playback from
            // outrunning decoding, so every layer is actually displayed even at high speeds.
            if (loading || loaded != requested) return;
            if (requested >= m.Layers.Length - 1)
            {
                StopPlayback();
            }
            else
            {
                // `requested` is zero-based, so adding 2 moves the one-based slider to the next
                // layer; for example `requested` 4 (layer 5) sets the slider to 6.
                slider.Value = requested + 2;
            }
        };
        speed.SelectionChanged += (_, _) =>
        {
            if (speed.SelectedItem is int fps)
            {
                playbackTimer.Interval = TimeSpan.FromSeconds(1.0 / fps);
            }
        };

        first.Click += (_, _) => { StopPlayback(); slider.Value = 1; };
        play.Click += (_, _) =>
        {
            if (playing)
            {
                StopPlayback();
                return;
            }
            playing = true;
            play.Content = "Ⅱ Pause";
            // Pressing play on the last layer restarts from the first layer instead of stopping
            // immediately.
            if (requested == m.Layers.Length - 1) slider.Value = 1;
            playbackTimer.Start();
        };
        // Any direct mouse or keyboard use of the slider ends playback, so the user's choice isn't
        // overwritten by the next tick.
        slider.PreviewMouseLeftButtonDown += (_, _) => StopPlayback();
        slider.PreviewKeyDown += (_, _) => StopPlayback();
        // Holds the `Index` values of layers with islands, which `MoveIsland` compares directly
        // against the one-based slider value.
        var islands = m.Layers.Where(static l => l.IslandCount > 0).Select(static l => l.Index).ToArray();
        var islandRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
        bottom.Children.Add(islandRow);
        islandRow.Children.Add(new TextBlock
        {
            Text = $"Inselprüfung: {m.IslandCount:N0} · {islands.Length:N0} Schichten",
            VerticalAlignment = VerticalAlignment.Center
        });
        var previousIsland = new Button
        {
            Content = "Vorherige Insel",
            IsEnabled = islands.Length > 0,
            Margin = new Thickness(8, 0, 3, 0),
            Padding = new Thickness(5, 2, 5, 2)
        };
        previousIsland.Click += (_, _) => MoveIsland(false);
        islandRow.Children.Add(previousIsland);
        var nextIsland = new Button
        {
            Content = "Nächste Insel",
            IsEnabled = islands.Length > 0,
            Padding = new Thickness(5, 2, 5, 2)
        };
        nextIsland.Click += (_, _) => MoveIsland(true);
        islandRow.Children.Add(nextIsland);
        bottom.Children.Add(new TextBlock
        {
            Text = "Weiß = belichten · Schwarz = nicht belichten · Anzeige skaliert, Export in voller LCD-Auflösung",
            TextWrapping = TextWrapping.Wrap
        });
        // Jumps to the next or previous island layer and wraps around at the ends. With islands at
        // 3 and 10, going forward from layer 12 finds none, so the zero from `FirstOrDefault` is
        // replaced by 3. Going backward from layer 2 wraps to 10.
        void MoveIsland(bool forward)
        {
            StopPlayback();
            var layer = (int)slider.Value;
            var target = forward
                ? islands.FirstOrDefault(x => x > layer)
                : islands.LastOrDefault(x => x < layer);
            if (target == 0 && islands.Length > 0) target = forward ? islands[0] : islands[^1];
            // A target of 0 is left only when there are no island layers, and then the slider is
            // not moved.
            if (target > 0) slider.Value = target;
        }
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(actions);
        var save = new Button
        {
            Content = ResinPhotonZeroExport.Supports(m.Printer) ? "Druckdatei speichern" : "Masken als ZIP speichern",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0)
        };
        actions.Children.Add(save);
        var close = new Button
        {
            Content = "Schließen",
            IsCancel = true,
            Padding = new Thickness(10, 4, 10, 4)
        };
        actions.Children.Add(close);
        save.Click += async (_, _) =>
        {
            StopPlayback();
            // The flag makes the `Closing` handler cancel the close while the file is written.
            // Disabling Close as well covers the button path.
            saving = true;
            save.IsEnabled = close.IsEnabled = false;
            try
            {
                var exported = await Export(this, job, baseName);
                if (exported)
                {
                    save.Content = "Datei gespeichert · erneut speichern";
                }
            }
            finally
            {
                // Restoring the flags in `finally` re-enables closing even when `Export` throws,
                // although `Export` already catches write errors itself.
                saving = false;
                save.IsEnabled = close.IsEnabled = true;
            }
        };
        Closing += (_, e) =>
        {
            if (saving) e.Cancel = true;
        };
        image = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            SnapsToDevicePixels = true
        };
        root.Children.Add(new Border
        {
            Background = System.Windows.Media.Brushes.Black,
            Child = image,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1)
        });

        // Debounce timer: it is restarted on every slider change, so dragging only decodes the
        // layer where the slider settles for 100 ms.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += async (_, _) =>
        {
            // Stopping first makes each tick a one-shot; `ScheduleRender` restarts the timer when
            // needed.
            timer.Stop();
            await RenderRequested();
        };
        slider.ValueChanged += (_, _) =>
        {
            requested = (int)Math.Round(slider.Value) - 1;
            UpdateInfo();
            // During playback the debounce is skipped and the render starts at once, because the
            // playback tick has already waited for the previous frame.
            if (playing)
            {
                timer.Stop();
                _ = RenderRequested();
            }
            else ScheduleRender();
        };
        Loaded += (_, _) =>
        {
            UpdateInfo();
            timer.Start();
        };
        Closed += (_, _) =>
        {
            // Setting `closed` makes any decode still in flight discard its result instead of
            // touching the closed window.
            closed = true;
            timer.Stop();
            playbackTimer.Stop();
        };
    }

    private void StopPlayback()
    {
        playing = false;
        playbackTimer.Stop();
        play.Content = "▶ Abspielen";
    }

    private void ScheduleRender()
    {
        timer.Stop();
        // The 1 ms interval applies when a render is rescheduled during playback, so a missed
        // frame is picked up almost at once.
        timer.Interval = TimeSpan.FromMilliseconds(playing ? 1 : 100);
        timer.Start();
    }

    private void UpdateInfo()
    {
        var layer = job.Manifest.Layers[requested];
        info.Text = $"Schicht {layer.Index:N0}/{job.Manifest.Layers.Length:N0} · Z {layer.Z:0.000} mm · Belichtung {layer.ExposureSeconds:0.##} s · {layer.Pixels:N0} Pixel" +
            (layer.UnsupportedPixels > 0 ? $" · {layer.UnsupportedPixels:N0} nicht direkt unterlegt" : "") +
            (layer.IslandCount > 0 ? $" · {layer.IslandCount} Inseln ({layer.IslandPixels:N0} Pixel)" : "");
        // When the user steps to another layer, the old mask is cleared so a stale image never
        // sits under the new layer's text. During playback the previous frame stays up until the
        // next one is decoded, which avoids flicker.
        if (!playing && loaded != requested)
        {
            image.Source = null;
            loaded = -1;
        }
    }

    private async Task RenderRequested()
    {
        // Only one decode runs at a time. Requests made meanwhile are picked up by the check in
        // `finally`.
        if (closed || loading || loaded == requested) return;
        loading = true;
        // The index is captured so the result can be compared with `requested` afterwards, since
        // the user may have moved on during the decode.
        var index = requested;
        try
        {
            var source = await Task.Run(() =>
            {
                using var stream = new MemoryStream(job.ReadLayer(index));
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // `OnLoad` decodes the whole image during `EndInit`, so the memory stream can be
                // disposed when the lambda returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at no more than 1600 pixels wide keeps memory and decode time bounded
                // for high-resolution screens. Height follows the aspect ratio because only the
                // width is set.
                bitmap.DecodePixelWidth = Math.Min(job.Manifest.Printer.ResinScreen.PixelsX, 1600);
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing is what allows the bitmap created on a thread-pool thread to be
                // assigned to the `Image` on the UI thread.
                bitmap.Freeze();
                return bitmap;
            });
            if (!closed && requested == index)
            {
                image.Source = source;
                loaded = index;
            }
        }
        catch (Exception ex)
        {
            if (!closed && requested == index)
            {
                StopPlayback();
                image.Source = null;
                info.Text += $" · Vorschau: {ex.Message}";
                // Marking the failed layer as loaded keeps the `finally` block from rescheduling
                // it, which would otherwise retry the same failing layer endlessly.
                loaded = index;
            }
        }
        finally
        {
            loading = false;
            // If the slider moved while this decode ran, the newer layer is scheduled now.
            if (!closed && loaded != requested) ScheduleRender();
        }
    }

    /// <summary>
    /// Returns true only when a file was actually written. Cancelling, rejecting the extension,
    /// declining the drainage warning or a write error all return false.
    /// </summary>
    public static async Task<bool> Export(Window owner, ResinSliceJob job, string baseName)
    {
        var native = ResinPhotonZeroExport.Supports(job.Manifest.Printer);
        var save = new SaveFileDialog
        {
            Filter = native
                ? "Photon Zero (*.pw0)|*.pw0|DorlaLix Resin-Masken (*.zip)|*.zip"
                : "DorlaLix Resin-Masken (*.zip)|*.zip",
            FileName = baseName + (native ? ".pw0" : ".zip"),
            DefaultExt = native ? ".pw0" : ".zip",
            AddExtension = true
        };
        if (save.ShowDialog(owner) != true) return false;
        // The format follows the extension the user ended up with, not the filter index, because a
        // name can be typed freely in the dialog.
        var isNative = Path.GetExtension(save.FileName).Equals(".pw0", StringComparison.OrdinalIgnoreCase);
        // A typed .pw0 name is refused when the printer profile doesn't support the native format.
        if (isNative && !native)
        {
            MessageBox.Show(owner, "PW0 ist nur für das Photon-Zero-Profil freigegeben.",
                "Resin-Export", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
        if (!isNative && !Path.GetExtension(save.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(owner, "Bitte .pw0 oder .zip wählen.",
                "Resin-Export", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
        // The confirmation defaults to No, so pressing Enter does not save a model whose hollow
        // regions have no drain holes.
        if (job.Manifest.RequiresDrainageReview &&
            MessageBox.Show(owner,
                                "Das Modell enthält Hohlräume, aber keine gesetzten Entleerungsöffnungen. Harz kann eingeschlossen bleiben.\n\nDatei trotzdem speichern?",
                                "Resin · Hohlraum prüfen",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning,
                                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return false;
        }
        try
        {
            // The write runs on a thread pool thread so the window stays responsive. Its
            // exceptions come back through the `await` and are shown in the message box below.
            await Task.Run(() =>
            {
                if (isNative) ResinPhotonZeroExport.Save(job, save.FileName);
                else job.Save(save.FileName);
            });
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Resin-Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
