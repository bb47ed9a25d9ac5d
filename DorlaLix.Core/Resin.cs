/*
 * Holds the settings and results of a resin print job and reads layers from a sliced job's ZIP
 * archive. The screen and connection records report a problem through `Validate`, which returns a
 * German message string, or null when the values are acceptable. The manifest sums per-layer data
 * and flags hollowed models that have no drain holes. `ResinSliceJob` owns its archive file: it
 * reads single layers from it on demand, exports copies of it, and deletes it when disposed.
 */
using System.IO.Compression;
using System.Text.Json.Serialization;

namespace DorlaLix.Core;

public sealed record ResinScreenProfile(
    int PixelsX = 1920,
    int PixelsY = 1080,
    bool MirrorX = false,
    bool MirrorY = false)
{
    public int? MinLayerMicrons { get; init; }
    public int? MaxLayerMicrons { get; init; }
    public double? PlateWidthMm { get; init; }
    public double? PlateDepthMm { get; init; }

    [JsonIgnore] public int EffectiveMinLayerMicrons => MinLayerMicrons ?? 10;
    [JsonIgnore] public int EffectiveMaxLayerMicrons => MaxLayerMicrons ?? 200;

    /// <summary>
    /// Each pitch is the exposed size in millimetres divided by the pixel count, in microns. For
    /// example, 120 mm across 1920 pixels gives 62.5 µm.
    /// </summary>
    public (double X, double Y) PixelPitchMicrons(double exposedWidth, double exposedDepth) =>
        (1000.0 * exposedWidth / PixelsX, 1000.0 * exposedDepth / PixelsY);

    public string? Validate()
    {
        // Each axis is checked first, and then the total pixel count is checked as a long. A
        // screen of 16384×16384 passes the per-axis test but fails the 100-million-pixel limit.
        if (PixelsX is < 64 or > 16384 || PixelsY is < 64 or > 16384 || (long)PixelsX * PixelsY > 100_000_000) return "LCD-Auflösung: 64–16384 Pixel je Achse, maximal 100 Mio. Pixel.";
        // The range check uses the effective values, so an unset bound falls back to 10 or 200 µm
        // before it is checked.
        if (EffectiveMinLayerMicrons is < 10 or > 200 || EffectiveMaxLayerMicrons is < 10 or > 200 || EffectiveMinLayerMicrons > EffectiveMaxLayerMicrons) return "Schichthöhenbereich: 10–200 µm, Minimum nicht größer als Maximum.";
        // Plate dimensions are both set or both null. Each set value must be finite and between 10
        // and 2000 mm.
        if ((PlateWidthMm is null) != (PlateDepthMm is null) || new[] { PlateWidthMm, PlateDepthMm }.Any(v => v is { } d && (!double.IsFinite(d) || d is < 10 or > 2000))) return "Mechanische Druckplatte: beide Abmessungen (10–2000 mm) oder keine angeben.";
        return null;
    }
}

public sealed record ResinConnection(string Address = "", int Port = 80, bool Https = false)
{
    /// <summary>
    /// A blank address counts as valid, so an unconfigured connection passes. A non-blank address
    /// must satisfy `LanDiscovery.Private`, and the port must be between 1 and 65535.
    /// </summary>
    public string? Validate() { if (Port is >= 1 and <= 65535 && (string.IsNullOrWhiteSpace(Address) || LanDiscovery.Private(Address))) return null; return "Private IPv4-Adresse und gültigen Port eingeben."; }
    /// <summary>
    /// The URI is null when the address is blank or validation fails, so callers need no separate
    /// validity check.
    /// </summary>
    [JsonIgnore] public Uri? WebUri => !string.IsNullOrWhiteSpace(Address) && Validate() is null ? new UriBuilder(Https ? "https" : "http", Address, Port).Uri : null;
}

public sealed record ResinLayerInfo(int Index, double Z, double ExposureSeconds, long Pixels, long UnsupportedPixels)
{
    public int IslandCount { get; init; }
    public long IslandPixels { get; init; }
}
public sealed record ResinSliceManifest(int Version, PrinterProfile Printer, ResinPrintSettings Settings, ResinLayerInfo[] Layers, double ResinMl, double Seconds, string[] Warnings)
{
    /// <summary>Total islands over all layers.</summary>
    public int IslandCount => Layers.Sum(l => l.IslandCount);
    /// <summary>
    /// A layer with zero pixels also counts as unsupported, as well as any layer with unsupported
    /// pixels.
    /// </summary>
    public bool HasUnsupported => Layers.Any(l => l.UnsupportedPixels > 0 || l.Pixels == 0);
    public int GeneratedSupports { get; init; }

    /// <summary>Pixels removed from the model interior by hollowing.</summary>
    public long HollowPixelsRemoved { get; init; }

    /// <summary>Anzahl automatischer Entleerungslöcher.</summary>
    public int DrainHoleCount { get; init; }

    /// <summary>Hohlraum entfernt, aber kein Entleerungsloch → eingeschlossenes Harz droht beim Druck.</summary>
    public bool RequiresDrainageReview => Settings.HollowEnabled && HollowPixelsRemoved > 0 && DrainHoleCount == 0;
}

/// <summary>A sliced resin job on disk: a ZIP archive with one PNG entry per layer.</summary>
public sealed class ResinSliceJob : IDisposable
{
    public string ArchivePath { get; }
    public ResinSliceManifest Manifest { get; }
    /// <summary>Downsampled object preview carried with the job; null if unknown.</summary>
    public ushort[]? ObjectThumbnail { get; }

    internal ResinSliceJob(string path, ResinSliceManifest manifest, ushort[]? objectThumbnail = null)
    {
        ArchivePath = path;
        Manifest = manifest;
        ObjectThumbnail = objectThumbnail;
    }

    /// <summary>
    /// Entry names are one-based and zero-padded to six digits: index 0 maps to
    /// "layers/000001.png".
    /// </summary>
    public static string LayerEntry(int index) => $"layers/{index + 1:D6}.png";

    public byte[] ReadLayer(int index)
    {
        // Casting to uint rejects negative indexes with the same comparison.
        if ((uint)index >= Manifest.Layers.Length) throw new ArgumentOutOfRangeException(nameof(index));
        // The archive is opened afresh on every call, and no handle is kept between reads.
        using var zip = ZipFile.OpenRead(ArchivePath);
        using var s = (zip.GetEntry(LayerEntry(index)) ?? throw new InvalidDataException("Schicht fehlt.")).Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Export a copy of the archive. The temp file name is GUID unique so two concurrent exports cannot collide.</summary>
    public void Save(string target)
    {
        // The copy goes to a temporary file first, and then the move replaces the target.
        var temp = target + ".dorlalix-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(ArchivePath, temp);
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public void Dispose()
    {
        // Disposing deletes the archive itself. IO and access errors are ignored, so the file may
        // remain on disk.
        try { File.Delete(ArchivePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
