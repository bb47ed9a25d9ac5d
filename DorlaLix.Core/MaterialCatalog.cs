/*
 * Names a filament colour for the ACE slot list: Name picks the catalogue colour nearest to a
 * 0xRRGGBB value by squared RGB distance, ties going to the earlier entry.
 */
namespace DorlaLix.Core;

public static class MaterialCatalog
{
    static readonly (string Name, uint Rgb)[] Colors =
    [
        ("Weiß", 0xFFFFFF), ("Schwarz", 0x000000), ("Grau", 0x808080), ("Silber", 0xC0C0C0),
        ("Rot", 0xE02020), ("Orange", 0xFF8000), ("Gelb", 0xFFE000), ("Grün", 0x20A040),
        ("Blau", 0x2050D0), ("Hellblau", 0x60C0F0), ("Violett", 0x8040C0), ("Rosa", 0xF090C0),
        ("Braun", 0x804020), ("Beige", 0xE8D8B0),
    ];

    /// <summary>Example: 0xFE0102 is nearest to Rot (0xE02020).</summary>
    public static string Name(uint color)
    {
        static int Dist(uint a, uint b) { int dr = (int)(a >> 16 & 255) - (int)(b >> 16 & 255), dg = (int)(a >> 8 & 255) - (int)(b >> 8 & 255), db = (int)(a & 255) - (int)(b & 255); return dr * dr + dg * dg + db * db; }
        return Colors.MinBy(c => Dist(color, c.Rgb)).Name;
    }
}
