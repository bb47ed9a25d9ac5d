/*
 * Describes a calibration tower that steps one parameter from Start to End by Step over stages of
 * equal height, and round-trips it through the object name. Values checks all fields together and
 * yields each stage's value. Parse reads the bracketed tag back and calls Values, so an
 * inconsistent tag throws instead of producing a recipe. StageHeight, Height and StageAt map
 * heights to stages, and each of them validates again through Values.
 */
using System.Globalization;

namespace DorlaLix.Core;

// Rezept eines Kalibrierturms: ordnet jeder Stufe einen Parameterwert zu;
// die Kennung steckt im Objektnamen.
public sealed record FdmCalibrationRecipe(
    string Kind, int Start, int End, int Step, int LayersPerStage, double Layer,
    // Vorlage ("", Quick, Open, Long oder ein Material).
    string Template = "")
{
    public bool IsFlow => Kind == "Volumenstrom";
    public bool IsQuick => Template == "Quick";
    /// <summary>
    /// Quick also counts as open, so open-template rules apply to it unless they exclude it with
    /// !IsQuick.
    /// </summary>
    public bool IsOpen => Template is "Open" or "Long" or "Quick";

    public static readonly string[] Kinds = ["Geschwindigkeit", "Qualität", "Temperatur", "Volumenstrom"];

    public string Unit => Kind == "Temperatur" ? "°C" : IsFlow ? "mm³/s" : "mm/s";

    /// <summary>Layer height of the towers the calibration dialog creates.</summary>
    public const double DialogLayer = 0.2;

    /// <summary>The dialog's kind list holds Kinds first; only the temperature entry takes a material.</summary>
    public static bool IsTemperatureKind(int kind) => kind >= 0 && kind < Kinds.Length && Kinds[kind] == "Temperatur";

    /// <summary>
    /// Start values the dialog shows for a kind. The temperature kind takes the material's range
    /// (PLA without one) with its 5 °C steps and 10 mm stages; index Kinds.Length is the fixed
    /// 28–35 mm³/s follow-up flow test, later entries take no values.
    /// </summary>
    public static (int Start, int End, int Step, int LayerCount) DefaultValues(int kind, (int Start, int End)? range = null)
    {
        if (IsTemperatureKind(kind))
        {
            var (start, end) = range ?? CalibrationModels.Range(null);
            return (start, end, start > end ? -5 : 5, Math.Max(10, (int)Math.Round(10 / DialogLayer)));
        }
        return kind switch { 0 => (50, 600, 50, 10), 1 => (50, 250, 50, 10), 3 => (5, 25, 5, 20), 4 => (28, 35, 1, 20), _ => (0, 0, 0, 0) };
    }

    /// <summary>
    /// Recipe for a dialog entry: speed and flow run as quick test, or labelled (Open, Long) when
    /// asked; quality is a plain or labelled tower; temperature uses the material's template when
    /// its values are the template's, else a plain tower. Values checks the result, so wrong input
    /// throws its message. The dialog writes a labelled tower's layer count as 100 + layers − 1
    /// (119 for 20 layers) and, once the box is unchecked again, as 333 + layers − 1; both are
    /// read back here.
    /// </summary>
    public static FdmCalibrationRecipe Create(int kind, string? material, float start, float end, float step, int layersPerStage, bool labelled)
    {
        if (kind < 0 || kind >= Kinds.Length) throw new ArgumentOutOfRangeException(nameof(kind), "Unbekannte Kalibrierart.");
        layersPerStage -= labelled ? 99 : layersPerStage >= 333 ? 332 : 0;
        int first = (int)Math.Round(start), last = (int)Math.Round(end), increment = (int)Math.Round(step);
        string template = Kinds[kind] switch
        {
            "Temperatur" => material is not null && CalibrationModels.Materials.Contains(material)
                && CalibrationModels.Temperature(material, DialogLayer) is var t && (t.Start, t.End, t.Step) == (first, last, increment) ? material : "",
            "Volumenstrom" => labelled ? "Long" : "Quick",
            "Geschwindigkeit" => labelled ? "Open" : "Quick",
            _ => labelled ? "Open" : ""
        };
        var recipe = new FdmCalibrationRecipe(Kinds[kind], first, last, increment, layersPerStage, DialogLayer, template);
        recipe.Values();
        return recipe;
    }

    public int[] Values()
    {
        // A stage must span 10–100 layers, or up to 125 for a material template, and the layer
        // height must be 0.08–0.32.
        if (!Kinds.Contains(Kind) || Step == 0 || LayersPerStage < 10 ||
            LayersPerStage > (Template != "" && !IsOpen ? 125 : 100) ||
            !double.IsFinite(Layer) || Layer is < 0.08 or > 0.32)
            throw new InvalidOperationException("Kalibrierturm: ungültige Parameter.");

        // Ranges are flow 2–60, temperature 150–300, and 30–600 otherwise. Step must point toward
        // End and divide the gap exactly: 200→170 passes with step -10 and fails with step -7.
        var min = IsFlow ? 2 : Kind == "Temperatur" ? 150 : 30;
        var max = IsFlow ? 60 : Kind == "Temperatur" ? 300 : 600;
        if (Start < min || Start > max || End < min || End > max || Start == End ||
            Step is > 100 or < -100 || Math.Sign(End - Start) != Math.Sign(Step) || (End - Start) % Step != 0)
            throw new InvalidOperationException("Kalibrierturm: Start, Ende und Schritt müssen zusammenpassen.");

        // Materialtestturm: fixer 5°C-Abwärts-Test mit vom Material vorgegebener Starttemperatur (7 Stufen).
        if (Template != "" && !IsOpen && (!CalibrationModels.Materials.Contains(Template) || Kind != "Temperatur" || Step != -5 || End != Start - 30 ||
            Start != Template switch { "PLA" => 210, "PETG" => 250, "ABS" => 265, "ASA" => 260, "TPU" => 250, _ => 0 }))
            throw new InvalidOperationException("Kalibriervorlage und Temperaturstufen stimmen nicht überein.");

        // Flow towers need the Long or Quick template and a rising step.
        if (IsFlow && Template is not ("Long" or "Quick") || IsFlow && Step < 1)
            throw new InvalidOperationException("Volumenstrom: aufsteigende Stufen mit langer Testkontur erforderlich.");
        // Schnelltest nur für Geschwindigkeit und Volumenstrom, mindestens 2 mm je Stufe.
        if (IsQuick && (Kind is not ("Geschwindigkeit" or "Volumenstrom") || Layer * LayersPerStage < 1.99999999))
            throw new InvalidOperationException("Schnelltest: mindestens 2 mm je Stufe.");

        // Beschriftete Türme außer Quick: nicht für Temperatur, mindestens 4 mm je Stufe.
        if (IsOpen && !IsQuick && (Kind == "Temperatur" || Layer * LayersPerStage < 4))
            throw new InvalidOperationException("Beschriftete Türme benötigen mindestens 4 mm je Stufe.");

        // Example: 210→180 by -5 gives 7 stages, as the material test requires.
        var stages = (End - Start) / Step + 1;
        if (stages is < 2 or > 16)
            throw new InvalidOperationException("Kalibrierturm: 2–16 Stufen.");

        return [.. Enumerable.Range(0, stages).Select(i => Start + i * Step)];
    }

    /// <summary>
    /// The invariant culture keeps the layer height's decimal point the same whatever the current
    /// culture is.
    /// </summary>
    public string Name => $"Kalibrierturm {Kind} [MiCal:{Start}:{End}:{Step}:{LayersPerStage}:{Layer.ToString("G", CultureInfo.InvariantCulture)}{(Template == "" ? "" : ":" + Template)}]";

    // Fünf oder sechs Felder; älteren 5-Feld-Kennungen fehlt Template.
    public static FdmCalibrationRecipe? Parse(string name)
    {
        // Names without the prefix or the tag return null. A wrong field count, an unparsable
        // number or a rule violation throws. Kind is the text between the prefix and the tag.
        var at = name.IndexOf(" [MiCal:", StringComparison.Ordinal);
        if (!name.StartsWith("Kalibrierturm ", StringComparison.Ordinal) || at < 0)
            return null;
        var v = name[(at + 8)..].TrimEnd(']').Split(':');
        if (v.Length is not 5 and not 6)
            throw new InvalidOperationException("Kalibrierturm-Kennung beschädigt.");
        var parsed = new FdmCalibrationRecipe(
            name["Kalibrierturm ".Length..at], int.Parse(v[0], CultureInfo.InvariantCulture),
            int.Parse(v[1], CultureInfo.InvariantCulture), int.Parse(v[2], CultureInfo.InvariantCulture),
            int.Parse(v[3], CultureInfo.InvariantCulture), double.Parse(v[4], CultureInfo.InvariantCulture),
            v.Length == 6 ? v[5] : "");
        // Called only for its exceptions; the values are discarded.
        parsed.Values();
        return parsed;
    }

    /// <summary>
    /// Material templates use a fixed 10 per stage; other recipes use LayersPerStage × Layer, for
    /// example 20 × 0.2 = 4.
    /// </summary>
    public double StageHeight => Template == "" || IsOpen ? LayersPerStage * Layer : 10;
    public double Height => Values().Length * StageHeight;
    /// <summary>
    /// The epsilon keeps a z lying exactly on a boundary from flooring into the stage below, and
    /// the clamp keeps the index valid. Example: stage height 4 and z 8 give stage 2.
    /// </summary>
    public int StageAt(double z) => Math.Clamp((int)Math.Floor((z + 1e-8) / StageHeight), 0, Values().Length - 1);
}
