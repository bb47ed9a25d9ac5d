/*
 * Converts packed RGB colours to CIELAB, takes the straight-line distance between them, and picks
 * the palette index with the smallest distance.
 */
using System;
using System.Linq;

namespace DorlaLix.Core;

public static class ImportColorMatch
{
    public const double AutomaticTolerance = 10.0;

    /// <summary>
    /// Uses only the low three bytes as red, green and blue, so a top byte is ignored; white
    /// 0xFFFFFF gives L near 100.
    /// </summary>
    static (double L, double a, double b) Lab(uint rgb)
    {
        double Linear(int shift)
        {
            var u = ((rgb >> shift) & 0xff) / 255.0;
            return u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        }

        double F(double v) => v > 0.008856451679035631 ? Math.Cbrt(v) : (903.2962962962963 * v + 16.0) / 116.0;
        var r = Linear(16);
        var g = Linear(8);
        var b = Linear(0);
        var x = F((0.4124564 * r + 0.3575761 * g + 0.1804375 * b) / 0.95047);
        var y = F(0.2126729 * r + 0.7151522 * g + 0.0721750 * b);
        var z = F((0.0193339 * r + 0.1191920 * g + 0.9503041 * b) / 1.08883);
        return (116.0 * y - 16.0, 500.0 * (x - y), 200.0 * (y - z));
    }

    public static double Distance(uint a, uint b)
    {
        var x = Lab(a);
        var y = Lab(b);
        return Math.Sqrt(Math.Pow(x.L - y.L, 2) + Math.Pow(x.a - y.a, 2) + Math.Pow(x.b - y.b, 2));
    }

    /// <summary>
    /// Ties keep the lowest index; an empty palette makes MinBy throw.
    /// </summary>
    public static int Nearest(uint color, uint[] palette) => Enumerable.Range(0, palette.Length).MinBy(i => Distance(color, palette[i]));
}
