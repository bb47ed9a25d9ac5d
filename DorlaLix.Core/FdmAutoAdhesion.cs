/*
 * Flood-fills a bed-contact raster into 4-connected regions, measures each region's contact area
 * and the shorter side of its bounding box, and flags a brim when the region is small, thin, or
 * tall compared with that side. Assess changes the caller's mask in place, so each cell joins at
 * most one region and a second call on the same array finds nothing. Region.Meets then tests a
 * polygon's bounding box against a region's box.
 */
namespace DorlaLix.Core;

/// <summary>
/// Groups connected cells of a bed-contact raster into regions and flags
/// regions whose contact area, span or height call for a brim.
/// </summary>
internal static class FdmAutoAdhesion
{
    /// <param name="mask">0 free, 1 contact, values above 1 are skipped; visited cells are raised by 3.</param>
    public static Region[] Assess(byte[] mask, int nx, int ny, float x0, float y0,
        float step, double height, CancellationToken ct)
    {
        if (mask.Length != nx * ny) throw new ArgumentException("Haftungsraster.");
        // Sized to the whole raster: push raises a cell above 1 as soon as it is queued, so no
        // cell is queued twice and tail never passes mask.Length.
        int[] queue = new int[mask.Length];
        var regions = new List<Region>();
        for (int start = 0; start < mask.Length; start++)
        {
            if ((start & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            if (mask[start] > 1) continue;
            int head = 0, tail = 0, contact = 0;
            int minX = nx, minY = ny, maxX = 0, maxY = 0;
            push(start);
            while (head < tail)
            {
                if ((head & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
                int i = queue[head++];
                int x = i % nx, y = i / nx;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                if (x > 0) push(i - 1);
                if (x + 1 < nx) push(i + 1);
                if (y > 0) push(i - nx);
                if (y + 1 < ny) push(i + nx);
            }
            // Growth passes through free cells as well as contact cells, so a region is kept only
            // if it reached at least one contact cell.
            if (contact == 0) continue;
            double area = contact * (double)step * step;
            double span = Math.Min(maxX - minX + 1, maxY - minY + 1) * step;
            // Example: step 0.5 and 120 contact cells give an area of 30 mm², which is below 40,
            // so a brim is flagged whatever the span or height.
            bool brim = area < 40d || span < 4d || (height > 10d && height > span * 4d);
            regions.Add(new Region(x0 + minX * step, y0 + minY * step,
                x0 + maxX * step, y0 + maxY * step, area, span, brim));
            void push(int i)
            {
                if (mask[i] > 1) return;
                if (mask[i] == 1) contact++;
                mask[i] += 3; queue[tail++] = i;
            }
        }
        return regions.ToArray();
    }

    internal readonly record struct Region(float MinX, float MinY, float MaxX,
        float MaxY, double ContactMm2, double MinSpan, bool NeedsBrim)
    {
        public bool Meets(System.Numerics.Vector2[] ring)
        {
            float mx = ring.Min(p => p.X), my = ring.Min(p => p.Y);
            float ax = ring.Max(p => p.X), ay = ring.Max(p => p.Y);
            return mx <= MaxX && ax >= MinX && my <= MaxY && ay >= MinY;
        }
    }
}
