/*
 * Converts a sliced resin job into a single binary container, starting from one 1-bit PNG mask per
 * layer stored in a zip archive. Save checks the profile with Supports and reads each mask through
 * ReadMask. EncodeMask then rotates and run-length encodes the mask and appends a LayerChecksum
 * value. Header sections go first at fixed offsets and layer data next. The layer table is written
 * last, by seeking back once every layer's offset and size is known. All output goes to a
 * temporary file that replaces the target only after every step succeeded.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DorlaLix.Core;

/// <summary>Photon Zero .pw0-Container mit CRC je Schicht.</summary>
public static class ResinPhotonZeroExport
{
    /// <summary>
    /// Save checks stream positions against offsets derived from these sizes, so any change to the
    /// fields written in a section must be matched here.
    /// </summary>
    private const int FileHeaderBytes = 48;
    private const int HeaderBytes = 96;
    private const int PreviewWidth = 224, PreviewHeight = 168;
    /// <summary>
    /// 28 bytes of section marker and dimensions plus two bytes per pixel: 224 × 168 × 2 = 75264,
    /// giving 75292 in all.
    /// </summary>
    private const int PreviewBytes = 28 + PreviewWidth * PreviewHeight * 2;
    private const int LayerRecordBytes = 32;
    /// <summary>
    /// Table built bit by bit with the reflected polynomial 0xA001; every entry fits in 16 bits.
    /// </summary>
    private static readonly ushort[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        int c = n; for (int i = 0; i < 8; i++) c = (c >> 1) ^ ((c & 1) != 0 ? 0xA001 : 0); return (ushort)c;
    }).ToArray();
    /// <summary>
    /// Only an 854 × 480 resin screen whose width and depth lie within 0.5 of 97 and 54 is
    /// accepted.
    /// </summary>
    public static bool Supports(PrinterProfile p) => p.Technology == PrintTechnology.Resin
        && p.ResinScreen.PixelsX == 854 && p.ResinScreen.PixelsY == 480
        && Math.Abs(p.Width - 97f) < .5f && Math.Abs(p.Depth - 54f) < .5f;
    /// <summary>
    /// Writes the ASCII mark, zero-padded to length bytes; a mark longer than length makes the
    /// padding size negative and throws.
    /// </summary>
    private static void Mark(BinaryWriter writer, string mark, int length = 12)
    {
        var value = Encoding.ASCII.GetBytes(mark); writer.Write(value); writer.Write(new byte[length - value.Length]);
    }
    public static ushort LayerChecksum(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        // Each byte is first mapped through the table and then mixed with the high byte of the
        // running value; the shift and XOR wrap within 16 bits.
        foreach (byte value in data) crc = unchecked((ushort)((crc << 8) ^ CrcTable[((crc >> 8) ^ CrcTable[value]) & 255]));
        // The result is the table entry of the low byte shifted high, added to the table entry of
        // the high byte.
        return unchecked((ushort)((CrcTable[crc & 255] << 8) + CrcTable[crc >> 8]));
    }
    public static byte[] EncodeMask(ResinRasterMask mask)
    {
        using var stream = new MemoryStream(); int run = 0; bool lit = false;
        // Runs are cut into chunks of at most 4095. Each chunk stores 0xF0 in the high nibble when
        // lit and the 12-bit length below it, so 5000 lit pixels become FF FF then F3 89.
        void Flush() { while (run > 0) { int l = Math.Min(run, 0xFFF); stream.WriteByte((byte)((lit ? 0xF0 : 0) | (l >> 8))); stream.WriteByte((byte)l); run -= l; } }
        // A change of colour flushes the previous run; a first dark pixel just extends the initial
        // empty dark run.
        void Add(bool white, int n) { if (n <= 0) return; if (lit != white) { Flush(); lit = white; } run += n; }
        var rotated = new bool[checked(mask.Width * mask.Height)];
        // Pixel (x, r) moves to x × Height + Height − 1 − r, so the output walks source columns
        // left to right, each from the bottom row upward; for 854 × 480, pixel (0, 479) lands at
        // index 0.
        for (int r = 0; r < mask.Height; r++) foreach (var s in mask.Rows[r]) for (int x = s.Start; x < s.End; x++) rotated[x * mask.Height + mask.Height - 1 - r] = true;
        foreach (bool value in rotated) Add(value, 1); Flush();
        // The checksum covers only the runs, which are copied out before its two bytes are
        // appended big-endian.
        var payload = stream.ToArray(); ushort crc = LayerChecksum(payload);
        stream.WriteByte((byte)(crc >> 8)); stream.WriteByte((byte)crc);
        return stream.ToArray();
    }
    /// <summary>
    /// Accepts only the given width and height, 1-bit grayscale, no interlace and filter type 0 on
    /// every row; anything else throws.
    /// </summary>
    public static ResinRasterMask ReadMask(Stream png, int width, int height)
    {
        Span<byte> signature = stackalloc byte[8]; png.ReadExactly(signature);
        ReadOnlySpan<byte> pngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!signature.SequenceEqual(pngSignature)) throw new InvalidDataException("Ungültige Belichtungsmaske.");
        using var idat = new MemoryStream(); bool header = false, done = false;
        Span<byte> buffer = stackalloc byte[8];
        Span<byte> crc = stackalloc byte[4];
        while (!done)
        {
            png.ReadExactly(buffer);
            var length = BinaryPrimitives.ReadInt32BigEndian(buffer);
            // A negative length or one above 64 MiB is refused before any buffer is allocated.
            if (length < 0 || length > 67_108_864) throw new InvalidDataException("Ungültige PNG-Blockgröße.");
            var name = Encoding.ASCII.GetString(buffer[4..]);
            // The four CRC bytes are read only to advance to the next chunk.
            var data = new byte[length]; png.ReadExactly(data); png.ReadExactly(crc);
            if (name == "IHDR")
            {
                if (length != 13 || BinaryPrimitives.ReadInt32BigEndian(data) != width || BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4)) != height || data[8] != 1 || data[9] != 0 || data[10] != 0 || data[11] != 0 || data[12] != 0) throw new InvalidDataException("LCD-Maske passt nicht zum Photon Zero.");
                header = true;
            }
            // IDAT data is concatenated in order and reading stops at IEND; a stream that ends
            // earlier throws from ReadExactly.
            if (name == "IDAT") idat.Write(data); if (name == "IEND") done = true;
        }
        if (!header) throw new InvalidDataException("PNG-Kopf fehlt.");
        idat.Position = 0; using var z = new ZLibStream(idat, CompressionMode.Decompress);
        // Each decoded row is one filter byte plus packed bits, so 1 + 107 = 108 bytes for width
        // 854.
        var rows = new ResinSpan[height][]; var line = new byte[1 + (width + 7) / 8];
        for (int r = 0; r < height; r++)
        {
            z.ReadExactly(line); if (line[0] != 0) throw new InvalidDataException("Unerwarteter PNG-Filter.");
            var spans = new List<ResinSpan>(); int start = -1;
            // Running to x == width, with cur forced false, closes a span that touches the right
            // edge; spans are half-open, [start, x).
            for (int x = 0; x <= width; x++)
            {
                bool cur = x < width && (line[1 + (x >> 3)] & (0x80 >> (x & 7))) != 0;
                if (cur && start < 0) start = x; if (!cur && start >= 0) { spans.Add(new(start, x)); start = -1; }
            }
            rows[r] = spans.ToArray();
        }
        // Any decompressed byte left after the last row means the image is larger than declared.
        if (z.ReadByte() != -1) throw new InvalidDataException("Zusätzliche Maskendaten.");
        return new(width, height, rows);
    }
    /// <summary>
    /// Both the profile and the job are checked before any file is created.
    /// </summary>
    public static void Save(ResinSliceJob job, string target, CancellationToken ct = default)
    {
        var m = job.Manifest; var p = m.Printer; var s = m.Settings;
        if (!Supports(p)) throw new InvalidOperationException("PW0 ist ausschließlich für das Photon-Zero-LCD-Profil 854 × 480 vorgesehen.");
        if (m.Layers.Length == 0 || s.ValidateFor(p) != null) throw new InvalidDataException("Ungültiger Resin-Druckjob.");
        // A unique sibling name; CreateNew fails rather than overwrite an existing file.
        string partial = target + ".dorlalix-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            {
                // Leaving this inner block disposes the archive and the output stream before the
                // file is moved.
                using var zip = ZipFile.OpenRead(job.ArchivePath);
                ResinRasterMask Read(int index)
                { using var stream = (zip.GetEntry(ResinSliceJob.LayerEntry(index)) ?? throw new InvalidDataException("Belichtungsmaske fehlt.")).Open(); return ReadMask(stream, p.ResinScreen.PixelsX, p.ResinScreen.PixelsY); }
                using var output = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite);
                using var w = new BinaryWriter(output, Encoding.ASCII, true);
                // previewOffset marks where the preview section starts, layerTableOffset where the
                // layer table starts, and maskDataOffset where mask data begins; for n = 100 these are
                // 144, 75436 and 75436 + 20 + 3200 = 78656.
                int n = m.Layers.Length; uint previewOffset = unchecked((uint)(FileHeaderBytes + HeaderBytes)); uint layerTableOffset = previewOffset + unchecked((uint)PreviewBytes);
                uint maskDataOffset = checked(layerTableOffset + 20u + (uint)n * LayerRecordBytes);
                Mark(w, "ANYCUBIC", 12); w.Write(1); w.Write(4); w.Write(FileHeaderBytes); w.Write(0); w.Write(previewOffset); w.Write(0); w.Write(layerTableOffset); w.Write(0); w.Write(maskDataOffset);
                Mark(w, "HEADER", 12); w.Write(HeaderBytes - 16); w.Write(115.5f); w.Write((float)s.Layer); w.Write((float)s.ExposureSeconds); w.Write((float)s.WaitBeforeExposure); w.Write((float)s.BottomExposureSeconds); w.Write((float)s.BottomLayers); w.Write((float)s.LiftDistance); w.Write((float)(s.LiftSpeed / 60)); w.Write((float)(s.RetractSpeed / 60)); w.Write((float)m.ResinMl);
                // The Y pixel count precedes X, in line with the rotated masks.
                w.Write(1); w.Write((uint)p.ResinScreen.PixelsY); w.Write((uint)p.ResinScreen.PixelsX); w.Write((float)m.ResinMl); w.Write(0f);
                Mark(w, "$", 4); w.Write(0); w.Write(checked((uint)Math.Ceiling(m.Seconds))); w.Write(0); w.Write(0);
                // These position checks catch any drift between the fields written and the offsets
                // stored in the file header.
                if (output.Position != previewOffset) throw new InvalidDataException("PW0-Headergröße fehlerhaft.");
                Mark(w, "PREVIEW", 12); w.Write(PreviewBytes - 16); w.Write(PreviewWidth); Mark(w, "*", 4); w.Write(PreviewHeight);
                var thumb = job.ObjectThumbnail; if (thumb == null || thumb.Length != PreviewWidth * PreviewHeight) throw new InvalidDataException("PW0-Objektvorschau fehlt.");
                foreach (var color in thumb) w.Write(color);
                if (output.Position != layerTableOffset) throw new InvalidDataException("PW0-Vorschaugröße fehlerhaft.");
                // The table records stay unwritten for now: the stream jumps past them and returns
                // once the offsets and sizes are known.
                Mark(w, "LAYERDEF", 12); w.Write(checked(4 + n * LayerRecordBytes)); w.Write(n); output.Position = maskDataOffset;
                var offsets = new uint[n]; var sizes = new uint[n];
                // Each mask must match the pixel count recorded in the manifest, and cancellation
                // is checked before each layer.
                for (int i = 0; i < n; i++) { ct.ThrowIfCancellationRequested(); var mask = Read(i); if (mask.Pixels != m.Layers[i].Pixels) throw new InvalidDataException("Pixelzahl der Belichtungsmaske stimmt nicht."); var encoded = EncodeMask(mask); offsets[i] = checked((uint)output.Position); sizes[i] = (uint)encoded.Length; w.Write(encoded); }
                output.Position = layerTableOffset + 20;
                // Each 32-byte record holds the offset, size, lift distance, lift speed, that
                // layer's exposure, layer height and two zero fields.
                for (int i = 0; i < n; i++) { w.Write(offsets[i]); w.Write(sizes[i]); w.Write((float)s.LiftDistance); w.Write((float)(s.LiftSpeed / 60)); w.Write((float)m.Layers[i].ExposureSeconds); w.Write((float)s.Layer); w.Write(0); w.Write(0); }
                if (output.Position != maskDataOffset) throw new InvalidDataException("PW0-Schichttabelle fehlerhaft.");
            }
            // The move replaces any existing target; afterwards the finally block finds no partial
            // file, while on failure it deletes the partial file.
            ct.ThrowIfCancellationRequested(); File.Move(partial, target, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
