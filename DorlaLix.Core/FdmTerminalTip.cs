/*
 * Decides whether the model geometry at or above start fits within one nozzle width and sits over
 * the layer below. It gathers the XY bounding box of every vertex at or above start and of every
 * edge crossing it, then tests the four box corners against the previous layer's outline. On
 * success, the box diagonal is returned as diameter.
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class FdmTerminalTip
{
    public static bool CanOmit(
        Mesh[] meshes, double start, double nozzle, LayerSegment[] bottom,
        LayerSegment[] previous, CancellationToken ct, out double diameter)
    {
        diameter = 0;
        // Either layer being empty, or a wall build on it returning null or a non-null Warning,
        // rules the tip out.
        if (bottom.Length == 0 || previous.Length == 0 ||
            LayerWalls.Build(bottom, nozzle, 0, ct) is not { Warning: null } ||
            LayerWalls.Build(previous, nozzle, 0, ct) is not { Warning: null })
            return false;
        var lo = new Vector2(float.PositiveInfinity);
        var hi = new Vector2(float.NegativeInfinity);
        bool found = false;
        void Include(Vector3 q) {
            var p = new Vector2(q.X, q.Y);
            lo = Vector2.Min(lo, p); hi = Vector2.Max(hi, p); found = true;
        }
        void Clip(Vector3 a, Vector3 b) {
            // An edge counts only when exactly one endpoint is above start, and its crossing point
            // comes from linear interpolation of X and Y.
            if (a.Z > start != b.Z > start)
                Include(new((float)(a.X + (start - a.Z)/((double)b.Z-a.Z)*((double)b.X-a.X)),
                    (float)(a.Y + (start - a.Z)/((double)b.Z-a.Z)*((double)b.Y-a.Y)), (float)start));
        }
        foreach (var m in meshes) foreach (var f in m.Faces) {
            // Sloped tips cheaply reject at face level. Nothing is spatially
            // skipped, so wide self-overlapping solids cannot miss an unvisited cell.
            ct.ThrowIfCancellationRequested();
            var a = m.Vertices[f.A]; var b = m.Vertices[f.B]; var c = m.Vertices[f.C];
            if (a.Z <= start && b.Z <= start && c.Z <= start) continue;
            if (a.Z >= start) Include(a); if (b.Z >= start) Include(b); if (c.Z >= start) Include(c);
            Clip(a, b); Clip(b, c); Clip(c, a);
            // For example, with a 0.4 nozzle a 0.3 by 0.3 box has a diagonal of about 0.42, so the
            // scan ends at once.
            if (found && Vector2.Distance(lo, hi) > nozzle) return false;
        }
        if (!found) return false;
        diameter = Vector2.Distance(lo, hi);
        foreach (var p in new[] { lo, hi, new Vector2(lo.X, hi.Y), new Vector2(hi.X, lo.Y) })
        {
            bool inside = false;
            // This is an even-odd ray cast, where each segment spanning p.Y whose crossing lies
            // right of p toggles inside.
            foreach (var seg in previous)
                if ((seg.A.Y > p.Y) != (seg.B.Y > p.Y) && p.X <
                    seg.A.X + (double)(seg.B.X - seg.A.X) * (p.Y - seg.A.Y) / (seg.B.Y - seg.A.Y))
                    inside = !inside;
            if (!inside) return false;
        }
        return true;
    }
}
