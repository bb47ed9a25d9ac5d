/*
 * Holds one user solid as an immutable record with defaults, derives a display caption and the
 * largest allowed edge radius, and checks the values in Validate. Validate returns the first
 * German error text that applies, or null once every check passes. It relies on Shapes,
 * ImportShape and the shape names in MaxRounding, so renaming a shape means updating all of them.
 */
using System;
using System.Linq;

namespace DorlaLix.Core;

/// <summary>Ein Anwender‑Körper: Form (Quader/Zylinder/Kugel/Dach/Kegel/RundDach/Keil/Pyramide/Polygon/…) + Maße + Position + Drehung. Cut schneidet den Körper aus der Datei heraus, sonst wird hinzugefügt.</summary>
public sealed record CreatorBlock(
    string Shape = "Quader", bool Cut = false,
    double Width = 20, double Depth = 20, double Height = 20,
    double Wall = 2, int Segments = 48,
    double X = 0, double Y = 0, double Z = 0,
    double Rx = 0, double Ry = 0, double Rz = 0,
    uint Color = 0x4FBDB6,
    /// <summary>Für Shape=Import: die aus einer importierten Datei konvertierte Mesh (Weltkoordinaten).</summary>
    Mesh? Imported = null,
    /// <summary>Bezeichnung in der Ablage (z. B. Dateiname).</summary>
    string Label = "",
    /// <summary>Kantenradius in mm, 0 = scharfe Kanten.</summary>
    double Rounding = 0)
{
    /// <summary>
    /// Import and Text blocks show Label instead of the shape name, and sizes print with at most
    /// two decimals, so 20 shows as "20" and 20.5 as "20.5".
    /// </summary>
    public string Caption => $"{(Cut ? "Ausschneiden" : "Hinzufügen")} · {(Shape == ImportShape || Shape == "Text" ? Label : Shape)}   {Width:0.##} × {Depth:0.##} × {Height:0.##} mm";
    /// <summary>Größter zulässiger Kantenradius: knapp die Hälfte der kleinsten Abmessung (beim Rohr einschließlich Wandstärke); Formen ohne Rundung liefern 0.</summary>
    public double MaxRounding => Shape switch
    {
        "Quader" or "Zylinder" => Math.Max(0, Math.Min(Width, Math.Min(Depth, Height)) * 0.49),
        "Rohr" => Math.Max(0, Math.Min(Wall, Math.Min(Width, Math.Min(Depth, Height))) * 0.49),
        _ => 0,
    };

    /// <summary>Prüft die Eingabewerte vor dem Übernehmen: gültige Form, endliche Zahlen in vernünftigen Grenzen (verhindert Spikes/Mesh-Fehler durch z.B. 0-Mm-Quader, Segmente &lt; 3 oder überlaufende Farbe).</summary>
    public string? Validate()
    {
        // An unknown shape returns the same general text as a value outside its range.
        if (!Shapes.Contains(Shape) && Shape != ImportShape) return "Ungültige Formmaße, Position, Drehung oder Segmentzahl.";
        // Colour must fit in 24 bits, and the segment limits apply to every shape: Polygon needs
        // at least 3, all others at least 8, and none may exceed 256.
        if (Color > 0xFFFFFF || new[] { Width, Depth, Height }.Any(v => !double.IsFinite(v) || v < 0.05 || v > 2000)
            || new[] { X, Y, Z }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000) || new[] { Rx, Ry, Rz }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 36000)
            || Segments < (Shape == "Polygon" ? 3 : 8) || Segments > 256) return "Ungültige Formmaße, Position, Drehung oder Segmentzahl.";
        // Twice the wall must stay below the smaller of Width and Depth, so with Width 20 and
        // Depth 10 the wall must be under 5.
        if ((Shape == "Rohr" || Shape == "Torus") && (!double.IsFinite(Wall) || Wall < 0.05 || 2 * Wall >= Math.Min(Width, Depth))) return "Rohr/Torus: Wandstärke muss kleiner als der kleinste Radius sein.";
        // For a 20 × 10 × 30 Quader the limit is 4.9, and the 1e-8 margin lets a value equal to
        // that computed limit pass; shapes with a limit of 0 accept only 0.
        if (!double.IsFinite(Rounding) || Rounding < 0 || Rounding > MaxRounding + 1e-8) return "Kantenradius außerhalb der möglichen Abmessungen.";
        // Text is listed in Shapes, so it passes the shape check but still needs an Imported mesh.
        if ((Shape == ImportShape || Shape == "Text") && Imported == null) return "Keine importierte Geometrie vorhanden.";
        return null;
    }

    /// <summary>
    /// Shapes does not contain this value, which is why the shape check tests it separately.
    /// </summary>
    public const string ImportShape = "Import";
    public static readonly string[] Shapes = { "Quader", "Zylinder", "Kugel", "Dach", "Kegel", "Rund-Dach", "Text", "Keil", "Pyramide", "Halbkugel", "Polygon", "Paraboloid", "Torus", "Rohr", "Herz", "Stern" };
}
