/*
 * Fits per-face colours onto a fixed printer palette without touching occupied slots. Map works on
 * a copy of the existing palette and makes three passes over the distinct colours: exact reuse,
 * then free slots, then the nearest slot by Distance. It then fills the per-face slots from the
 * resulting colour-to-slot map.
 */
using System.Linq;

namespace DorlaLix.Core;

public sealed record ImportedModel(Mesh Mesh, uint?[] FaceColors, bool MissingSourceColors = false);

public sealed record PaletteMapping(uint[] Palette, byte[] Slots, bool Approximated);

public static class ImportPalette
{
    public static PaletteMapping Map(uint?[] colors, uint[] existing, IEnumerable<byte> occupied)
    {
        uint[] palette = (uint[])existing.Clone();
        HashSet<byte> used = [.. occupied];
        Dictionary<uint, byte> map = [];
        byte[] slots = new byte[colors.Length];
        bool approximated = false;
        // Uncoloured faces keep the default slot 0, so slot 0 is reserved whenever any face lacks
        // a colour.
        if (colors.Any(c => c is null)) used.Add(0);
        // Reuse before adding: most-common first so rare colours approximate
        // instead of consuming slots.
        uint[] ordered = colors.OfType<uint>().GroupBy(c => c).OrderByDescending(g => g.Count()).Select(g => g.Key).ToArray();
        foreach (uint color in ordered)
        {
            int index = Array.IndexOf(palette, color);
            if (index < 0) { continue; }
            map[color] = (byte)index;
            used.Add((byte)index);
        }
        foreach (uint color in ordered)
        {
            if (map.ContainsKey(color)) continue;
            // This is the lowest unused index, or -1 when none is left; such colours fall through
            // to the approximation pass.
            int free = Enumerable.Range(0, palette.Length).FirstOrDefault(i => !used.Contains((byte)i), -1);
            if (free < 0) continue;
            palette[free] = color;
            map[color] = (byte)free;
            used.Add((byte)free);
        }
        foreach (uint color in ordered)
        {
            if (map.ContainsKey(color)) continue;
            // Picks the nearest slot across the whole palette, including slots filled by the pass
            // above; ties go to the lowest index.
            map[color] = (byte)Enumerable.Range(0, palette.Length).MinBy(i => Distance(color, palette[i]));
            approximated = true;
        }
        for (int i = 0; i < colors.Length; i++)
        {
            if (colors[i] is uint c) slots[i] = map[c];
        }
        return new PaletteMapping(palette, slots, approximated);
    }
    /// <summary>
    /// Squared distance over the three low bytes, ignoring the top byte; 0x102030 against 0x102031
    /// gives 1.
    /// </summary>
    internal static long Distance(uint a, uint b)
    {
        long total = 0;
        foreach (int shift in new[] { 0, 8, 16 })
        {
            long d = (long)(a >> shift & 0xff) - (b >> shift & 0xff);
            total += d * d;
        }
        return total;
    }
}
