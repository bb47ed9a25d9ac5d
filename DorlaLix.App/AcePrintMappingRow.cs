/*
 * Builds one row that maps a single print color to an ACE tray: the color on the left, an arrow,
 * and a combo box of reported trays. Each tray is checked with RequireAceSlot. Trays that fail the
 * check stay listed but disabled, with the exception message as tooltip. Callers read
 * SelectedIndex or SelectedSlot after Changed fires, and SelectedSlot checks the chosen tray again
 * against the slots passed in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorlaLix.Core;

namespace DorlaLix.App;

/// <summary>Manual per-print mapping of every slice color to an ACE tray.</summary>
sealed class AcePrintMappingRow
{
    public FrameworkElement View { get; }
    private readonly ComboBox choice = new() { MinWidth = 235, VerticalAlignment = VerticalAlignment.Center };
    private readonly AceSlot[] reported;
    public AcePrintMappingRow(int source, uint[] palette, AceSlot[] slots)
    {
        reported = slots;
        var panel = new StackPanel { Margin = new Thickness(0, 9, 0, 9) };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var from = ColorLabel(source, palette[source]);
        Grid.SetColumn(from, 0);
        grid.Children.Add(from);
        var arrow = new TextBlock { Text = "→", FontSize = 18, Margin = new(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);
        foreach (var s in slots.OrderBy(s => s.Index))
        {   if (s.Index is < 0 or >= 32 || s.Index >= palette.Length) continue;
            bool available = true; string? issue = null;
            try { NativeLanPrintClient.RequireAceSlot(slots, s.Index); }
            catch (InvalidOperationException ex) { available = false; issue = ex.Message; }
            var item = new ComboBoxItem { Tag = s.Index, Content = ColorLabel(s.Index, palette[s.Index], s.Material), IsEnabled = available, ToolTip = issue };
            choice.Items.Add(item);
            // A tray is preselected only when its index equals the source color and it passed the
            // check. For source 2 with tray 2 disabled, nothing is selected, and the hint below is
            // shown.
            if (available && s.Index == source) choice.SelectedItem = item;
        }
        Grid.SetColumn(choice, 2); grid.Children.Add(choice); panel.Children.Add(grid);
        if (choice.SelectedItem is null) panel.Children.Add(new TextBlock { Text = "Bitte ein aktuell gemeldetes PLA-Fach wählen.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 0) });
        View = panel;
        // The handler is attached after preselection, so the initial selection does not raise
        // Changed.
        choice.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }
    static StackPanel ColorLabel(int slot, uint rgb, string? material = null)
    {   var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // rgb is read as 0xRRGGBB, and each byte cast keeps the low 8 bits. For example, 0xFF8000
        // gives R 255, G 128, B 0, and any top byte is ignored.
        p.Children.Add(new Border{Width=19,Height=19,Background=new SolidColorBrush(Color.FromRgb((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb)),BorderBrush=Brushes.Gray,BorderThickness=new(1),CornerRadius=new(3),Margin=new(0,0,6,0)});
        var text = new StackPanel(); text.Children.Add(new TextBlock { Text = NativeLanPrintClient.AceName(slot) });
        // X6 pads to six hex digits, and the material is appended only when it is not blank.
        text.Children.Add(new TextBlock { Text = $"#{rgb:X6}" + (string.IsNullOrWhiteSpace(material) ? "" : " · " + material), FontSize = 10 });
        p.Children.Add(text); return p;
    }
    /// <summary>Raised only when the user changes the per-print slot decision.</summary>
    public event EventHandler? Changed;
    /// <summary>Unreported selections are disabled in the choice list.</summary>
    public int? SelectedIndex => (choice.SelectedItem as ComboBoxItem)?.Tag is int n ? n : null;
    /// <summary>Returns the selected, still-reported real tray.</summary>
    public AceSlot SelectedSlot() => choice.SelectedItem is ComboBoxItem { Tag: int n }
        ? NativeLanPrintClient.RequireAceSlot(reported, n)
        : throw new InvalidOperationException("Bitte ein gemeldetes ACE-Fach auswählen.");
}
