/*
 * Encodes a span-based exposure mask as a 1-bit grayscale PNG made of a header chunk, one
 * zlib-compressed data chunk holding every row, and an end chunk. Each chunk goes through Chunk,
 * which frames it with its big-endian length and a CRC-32 computed from the static table.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace DorlaLix.Core;

/// <summary>Minimal PNG writer for an exposure mask (1-bit grayscale).</summary>
public static class ResinMaskPng
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        var value = (uint)i;
        for (var bit = 0; bit < 8; bit++)
            value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
        return value;
    }).ToArray();

    private static void Chunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)data.Length);
        output.Write(header);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        // The CRC covers the type and the data but not the length field.
        var crc = 0xFFFFFFFFu;
        foreach (var value in typeBytes) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);

        foreach (var value in data) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(header, crc ^ 0xFFFFFFFFu);
        output.Write(header);
    }

    public static void Write(Stream output, ResinRasterMask mask, CancellationToken ct = default)
    {
        // PNG requires this fixed eight-byte signature before the first chunk. The cleared IHDR
        // bytes leave colour type grayscale and compression, filter and interlace at zero.
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Span<byte> ihdr = stackalloc byte[13];
        ihdr.Clear();
        BinaryPrimitives.WriteInt32BigEndian(ihdr, mask.Width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr[4..], mask.Height);
        ihdr[8] = 1; // 1 bpp gray
        Chunk(output, "IHDR", ihdr);
        using var zlib = new MemoryStream();
        using (var compression = new ZLibStream(zlib, CompressionLevel.Fastest, true))
        {
            // Each row is one leading filter byte, left zero by the clear, plus the row's bits
            // rounded up to whole bytes, so width 10 gives 3 bytes. Pixel x sets bit 0x80 >> (x &
            // 7) of byte 1 + x / 8.
            var row = new byte[1 + (mask.Width + 7) / 8];
            for (var y = 0; y < mask.Height; y++)
            {
                ct.ThrowIfCancellationRequested();
                Array.Clear(row);
                foreach (var span in mask.Rows[y])
                {
                    // Fill partial leading bits first, then full bytes
                    // directly, then the trailing bits
                    var start = span.Start;
                    while (start < span.End && (start & 7) != 0) { row[1 + (start >> 3)] |= (byte)(0x80 >> (start & 7)); start++; }
                    // For span 3..20, the first loop sets pixels 3–7 singly, one full 0xFF byte
                    // covers 8–15, and the last loop sets 16–19.
                    var bytes = (span.End - start) / 8;
                    if (bytes > 0)
                    {
                        Array.Fill(row, (byte)0xFF, 1 + (start >> 3), bytes);
                        start += bytes * 8;
                    }
                    while (start < span.End) { row[1 + (start >> 3)] |= (byte)(0x80 >> (start & 7)); start++; }
                }
                compression.Write(row);
            }
        }
        // The compression stream was disposed above, which flushes its last block, while leaveOpen
        // keeps the buffer readable. Only its first Length bytes are valid.
        Chunk(output, "IDAT", zlib.GetBuffer().AsSpan(0, (int)zlib.Length));
        Chunk(output, "IEND", ReadOnlySpan<byte>.Empty);
    }
}
