/*
 * Remembers where secondary windows were placed, how big they were, whether they were maximized
 * and which tab was selected, and keeps this in a JSON file under local application data.
 * Initialize loads the file and creates the save timer, and it must run before any dialog is
 * shown. Show and ShowDialog call Prepare, which restores a saved layout only when enough of it
 * lies on the virtual screen, then hooks window events. Those events update the shared dictionary
 * and mark it dirty, and Save writes it after a pause or when a window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorlaLix.App;

/// Persists secondary window geometry, with bounds validation against disconnected monitors.
/// MainWindow owns its geometry separately.
internal static class DialogLayoutStore
{
    /// <summary>
    /// Saved layouts keyed by Key(w), shared by every window and written out whole by Save.
    /// </summary>
    private static readonly Dictionary<string, Layout> values = new();
    /// <summary>
    /// Windows already hooked by Prepare, so showing the same instance again adds no second set of
    /// handlers.
    /// </summary>
    private static readonly HashSet<Window> attached = new();
    private static DispatcherTimer? timer;
    private static bool dirty;
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "dialog-layouts.json");
    private sealed record Layout(double Left, double Top, double Width, double Height, bool Maximized, int? Tab, bool? ManualSize = null);
    public static void Initialize()
    {
        // A missing, unreadable or malformed file is ignored and leaves the layouts empty; null
        // entries are skipped.
        try { if (File.Exists(FilePath)) { var loaded = JsonSerializer.Deserialize<Dictionary<string, Layout>>(File.ReadAllText(FilePath)); if (loaded is not null) foreach (var v in loaded) if (v.Value is not null) values[v.Key] = v.Value; } }
        catch (Exception) { }
        // Each Capture restarts this timer, so a drag or resize is saved once, 350 ms after the
        // last change.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) => { timer.Stop(); Save(); };
    }
    public static bool? ShowDialog(Window w, bool restoreTab = true) { Prepare(w, restoreTab); w.Loaded += (_, _) => UiLanguage.Apply(w); return w.ShowDialog(); }
    public static void Show(Window w) { Prepare(w, true); w.Loaded += (_, _) => UiLanguage.Apply(w); w.Show(); }
    /// <summary>
    /// Searches depth-first for the first TabControl, first through the logical tree and then
    /// through visual children of visual nodes.
    /// </summary>
    private static TabControl? FindTab(DependencyObject d) { if (d is TabControl tc) return tc; foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) { var found = FindTab(c); if (found is not null) return found; } if (d is not Visual and not System.Windows.Media.Media3D.Visual3D) return null; for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) { var found = FindTab(VisualTreeHelper.GetChild(d, i)); if (found is not null) return found; } return null; }
    /// <summary>
    /// Plain Window instances share their type, so they are told apart by title; subclasses use
    /// their full type name.
    /// </summary>
    private static string Key(Window w) => w.GetType() == typeof(Window) ? w.Title : w.GetType().FullName ?? w.Title;
    private static bool Valid(Rect r) => !r.IsEmpty && new[] { r.Left, r.Top, r.Width, r.Height }.All(double.IsFinite) && r.Width >= 100 && r.Height >= 50;
    private static void Prepare(Window w, bool restoreTab)
    {
        // Fixed-size windows are left alone and so are the windows listed here.
        if (w is MainWindow || w is StlCreatorDialog || w.ResizeMode == ResizeMode.NoResize || !attached.Add(w)) return;
        string key = Key(w); bool maximized = false, ready = false;
        try
        {
            if (values.TryGetValue(key, out var saved) && new[] { saved.Left, saved.Top, saved.Width, saved.Height }.All(double.IsFinite) && saved.Width >= 100 && saved.Height >= 50)
            {
                var vs = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // The saved size is raised to the window's minimums before the on-screen test.
                var candidate = new Rect(saved.Left, saved.Top, Math.Max(w.MinWidth, saved.Width), Math.Max(w.MinHeight, saved.Height));
                var r = Rect.Intersect(candidate, vs);
                // At least 100×50 of the window must be visible. For example, a saved Left of 3000
                // on a 1920-wide virtual screen gives an empty intersection, so default placement
                // is kept.
                if (!r.IsEmpty && r.Width >= 100 && r.Height >= 50)
                {
                    w.WindowStartupLocation = WindowStartupLocation.Manual;
                    // The upper bound is never below the minimum, so Clamp cannot throw. For
                    // example, with MinWidth 400 and a saved width of 2500 on a 1920-wide screen,
                    // the width becomes 1920.
                    if (saved.ManualSize == true || w.SizeToContent == SizeToContent.Manual) { w.SizeToContent = SizeToContent.Manual; w.Width = Math.Clamp(candidate.Width, w.MinWidth, Math.Max(w.MinWidth, Math.Min(w.MaxWidth, vs.Width))); w.Height = Math.Clamp(candidate.Height, w.MinHeight, Math.Max(w.MinHeight, Math.Min(w.MaxHeight, vs.Height))); }
                    w.Left = candidate.Left; w.Top = candidate.Top;
                    if (saved.Maximized) { maximized = true; w.WindowState = WindowState.Maximized; }
                }
                // The tab is restored even when the bounds were rejected, but only for an index in
                // range whose item is not a hidden TabItem.
                if (restoreTab && saved.Tab is int selected && FindTab(w) is { } tab && selected >= 0 && selected < tab.Items.Count && tab.Items[selected] is not TabItem { Visibility: not System.Windows.Visibility.Visible }) tab.SelectedIndex = selected;
            }
        }
        catch (Exception) { }
        // Does nothing until Loaded, so the values set above are not recorded again. Normal state
        // uses live bounds, otherwise RestoreBounds, and a minimized window keeps its last
        // maximized flag. Because records compare by value, an unchanged layout does not set
        // dirty.
        void Capture(bool immediate = false) { if (!ready) return; try { if (w.WindowState != WindowState.Minimized) maximized = w.WindowState == WindowState.Maximized; var r = w.RestoreBounds; if (w.WindowState == WindowState.Normal && new[] { w.Left, w.Top, w.ActualWidth, w.ActualHeight }.All(double.IsFinite) && w.ActualWidth >= 100 && w.ActualHeight >= 50) r = new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight); if (!Valid(r)) return; var current = new Layout(r.Left, r.Top, r.Width, r.Height, maximized, FindTab(w)?.SelectedIndex, w.SizeToContent == SizeToContent.Manual); if (!values.TryGetValue(key, out var old) || old != current) { values[key] = current; dirty = true; } if (immediate) Save(); else { timer?.Stop(); timer?.Start(); } } catch (Exception) { } }
        // The idle-priority capture runs after the first layout pass, once the real size is known.
        w.Loaded += (_, _) => { if (ready) return; ready = true; if (FindTab(w) is { } tab) tab.SelectionChanged += (_, _) => Capture(); w.Dispatcher.BeginInvoke(() => Capture(), DispatcherPriority.ContextIdle); };
        // Closed removes the window from attached, so showing it again re-hooks it.
        w.LocationChanged += (_, _) => Capture(); w.SizeChanged += (_, _) => Capture(); w.StateChanged += (_, _) => Capture(); w.Closing += (_, _) => Capture(true); w.Closed += (_, _) => { attached.Remove(w); Save(); };
    }
    public static void Save()
    {
        if (!dirty) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // A unique temporary file is written and then moved over the target, so a failed write
            // leaves the old file in place and dirty stays set.
            string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, JsonSerializer.Serialize(values)); File.Move(temp, FilePath, true); dirty = false; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch (Exception) { }
    }
}
