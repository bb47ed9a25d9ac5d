/*
 * Turns closed outline rings into a signed distance grid, taken from an optional caller-supplied
 * provider or computed here, then extracts one marching-squares contour set per wall from that
 * grid. The field's size and values are checked before any contour is traced. Each wall's vertex
 * graph must have degree two everywhere before it is walked into loops. When the deepest point is
 * too shallow for the first wall, ThinStrip tries a single centre line, which it verifies against
 * the exact edges through Sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaLix.Core;

/// <summary>
/// 2D-Abstandsfunktion der Schichtkontur auf einem Raster (Schrittweite Breite/6).
/// Wandkonturen als Isolinien iso = (n+0,5)*Breite + 0,15*Schritt per Marching Squares.
/// Feldberechnung parallel je Rasterzeile.
/// </summary>
public static class LayerDistanceWalls
{
    /// <summary>
    /// Optional replacement for the built-in field loop. It gets the flattened edges, the grid
    /// origin, the step and the grid size, and its array is read row-major (index j*nx+i) with
    /// positive values inside. Returning null falls back to the built-in computation.
    /// </summary>
    public delegate float[] FieldProvider(float[] edges, float x, float y, float step, int nx, int ny,
        CancellationToken ct);

    /// <summary>Ringe → geschlossene Kantensegmente → <see cref="BuildSegments"/>.</summary>
    public static LayerWallResult? Build(Vector2[][] rings, double width, int count, CancellationToken ct,
        FieldProvider? provider = null, double fillOverlap = 0)
    {
        // The modulo index pairs each ring's last point with its first, so every ring is closed.
        // An empty ring adds no segments but still counts in rings.Length.
        var segments = rings
            .SelectMany(r => r.Select((a, i) => new LayerSegment(a, r[(i + 1) % r.Length]))).ToArray();
        return BuildSegments(segments, rings.Length, width, count, ct, provider, fillOverlap);
    }

    /// <summary>
    /// contours is only passed through into every result and takes no part in the geometry.
    /// </summary>
    public static LayerWallResult? BuildSegments(LayerSegment[] segments, int contours, double width, int count,
        CancellationToken ct, FieldProvider? provider = null, double fillOverlap = 0)
    {
        // Returning early here also keeps the Min and Max calls below from running on an empty
        // sequence, which would throw.
        if (count == 0 || segments.Length == 0)
        {
            return new LayerWallResult(Array.Empty<WallPath>(), contours, null);
        }

        var edges = segments.SelectMany(e => new[] { e.A.X, e.A.Y, e.B.X, e.B.Y }).ToArray();
        var step = (float)(width / 6.0);
        // The origin sits two steps below the smallest coordinate and three cells are added to
        // each count, so the outermost cells always lie outside the outline. Example: width 0.42
        // gives step 0.07, and a 10 mm x extent gives ceil(10.14 / 0.07) + 3 = 148 columns.
        var x = (float)(segments.Min(e => Math.Min(e.A.X, e.B.X)) - step * 2);
        var y = (float)(segments.Min(e => Math.Min(e.A.Y, e.B.Y)) - step * 2);
        var columns = Math.Ceiling((segments.Max(e => Math.Max(e.A.X, e.B.X)) - x) / step) + 3;
        var rows = Math.Ceiling((segments.Max(e => Math.Max(e.A.Y, e.B.Y)) - y) / step) + 3;
        // Four million cells, e.g. 2000 by 2000, is the budget. This check runs before any array
        // is allocated.
        if (columns * rows > 4000000)
        {
            return new LayerWallResult(Array.Empty<WallPath>(), contours, "Abstandsfeld: Berechnungsbudget überschritten.");
        }

        var nx = (int)columns;
        var ny = (int)rows;
        // A provider's array goes through the same length and finiteness check below as the
        // built-in field.
        var field = provider?.Invoke(edges, x, y, step, nx, ny, ct);
        if (ct.IsCancellationRequested)
        {
            return null;
        }

        if (field == null)
        {
            // Nur relevante Kanten je Feldzeile (y-Band innerhalb der Reichweite).
            var radius = (float)((count + 1) * width + step);
            var limit = radius * radius;
            field = new float[nx * ny];
            var f = field;
            // Each edge is bucketed into the rows within radius of its y range. Any edge crossing
            // a row's line falls inside that band, so the crossing list used for the sign stays
            // complete.
            var edgeRows = new List<int>[ny];
            for (var j = 0; j < ny; j++)
            {
                edgeRows[j] = new List<int>();
            }

            for (var e = 0; e < edges.Length; e += 4)
            {
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                var r0 = Math.Max(0, (int)Math.Floor((Math.Min(edges[e + 1], edges[e + 3]) - radius - y) / step));
                var r1 = Math.Min(ny - 1,
                    (int)Math.Ceiling((Math.Max(edges[e + 1], edges[e + 3]) + radius - y) / step));
                for (var j = r0; j <= r1; j++)
                {
                    edgeRows[j].Add(e);
                }
            }

            // Each row writes only its own slice of f and only reads the shared edges and buckets,
            // so the rows can run in parallel without locks.
            Parallel.For(0, ny, j =>
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                var yl = y + j * step;
                var row = j * nx;
                var xs = new List<float>();
                Array.Fill(f, limit, row, nx);
                foreach (var e in edgeRows[j])
                {
                    var ax = edges[e];
                    var ay = edges[e + 1];
                    var bx = edges[e + 2];
                    var by = edges[e + 3];
                    var dx = bx - ax;
                    var dy = by - ay;
                    var l2 = dx * dx + dy * dy;
                    // An endpoint exactly on yl counts as below. A vertex shared by two edges
                    // therefore counts once when the outline passes through it, and dy is never
                    // zero in the division.
                    if (ay > yl != by > yl)
                    {
                        xs.Add(ax + (yl - ay) * dx / dy);
                    }

                    // Only columns within radius of the edge's x range are touched; all other
                    // cells keep the cap.
                    var i0 = Math.Max(0, (int)Math.Floor((Math.Min(ax, bx) - radius - x) / step));
                    var i1 = Math.Min(nx - 1,
                        (int)Math.Ceiling((Math.Max(ax, bx) + radius - x) / step));
                    for (var i = i0; i <= i1; i++)
                    {
                        var xl = x + i * step;
                        // The projection parameter, clamped to 0..1, gives the nearest point on
                        // the segment. A zero-length segment uses its start point.
                        var t = l2 > 0 ? Math.Clamp(((xl - ax) * dx + (yl - ay) * dy) / l2, 0f, 1f) : 0f;
                        var ex = xl - ax - t * dx;
                        var ey = yl - ay - t * dy;
                        f[row + i] = Math.Min(f[row + i], ex * ex + ey * ey);
                    }
                }

                // Vorzeichen aus der Anzahl der Kreuzungen rechts vom Punkt: ungerade = innen (positiv).
                xs.Sort();
                var k = 0;
                for (var i = 0; i < nx; i++)
                {
                    var xl = x + i * step;
                    // Because xs is sorted, k only moves forward, and xs.Count - k counts the
                    // crossings strictly right of the cell.
                    while (k < xs.Count && xs[k] <= xl)
                    {
                        k++;
                    }

                    // Cells still at the cap become ±radius, so the field stays within [-radius,
                    // radius].
                    f[row + i] = ((xs.Count - k) % 2 == 1 ? 1f : -1f) * MathF.Sqrt(f[row + i]);
                }
            });
        }

        if (ct.IsCancellationRequested)
        {
            return null;
        }

        // Either field source fails here on a wrong length or a NaN or infinite value, which
        // yields no walls and a warning.
        if (field.Length != nx * ny || field.Any(v => !float.IsFinite(v)))
        {
            return new LayerWallResult(Array.Empty<WallPath>(), contours, "Abstandsfeld: ungültige Werte.");
        }

        var walls = new List<WallPath>();
        var degenerate = false;
        var outerThin = false;
        for (var n = 0; n < count; n++)
        {
            // Wall n lies (n + 0.5) widths inside the outline, plus 0.15 step. fillOverlap lowers
            // only the last of several walls. Example: width 0.42 and step 0.07 give 0.2205 for
            // wall 0 and 0.6405 for wall 1.
            var iso = (float)((n + 0.5) * width + step * 0.15 - (n == count - 1 && n > 0 ? fillOverlap : 0));
            if (n == 0)
            {
                // The maximum is the deepest interior distance. If it is positive but not above
                // the first level, the outer wall has no contour at full width.
                var maxV = field.Max();
                if (maxV > 0 && maxV <= iso)
                {
                    // The candidates are just under twice the depth, capped at width, and 0.65
                    // width. Example: width 0.42, step 0.07 and maxV 0.18 give 1.9 * 0.1779 =
                    // 0.338 and then 0.273. A candidate below 0.65 width, or whose half exceeds
                    // the depth, is skipped.
                    var reduced = Math.Min(width, 1.9 * (maxV - step * 0.03));
                    foreach (var w in new[] { reduced, width * 0.65 }.Distinct())
                    {
                        if (w < width * 0.65 || w * 0.5 > maxV)
                        {
                            continue;
                        }
                        // The first candidate that yields a verified centre line ends planning
                        // with that single open path.
                        if (ThinStrip(field, nx, ny, x, y, step, edges, w, ct) is { } mid)
                        {
                            // Drucklinie statt Flächengeometrie: Extrusionsbreite wird im Slice gesetzt.
                            return new LayerWallResult(new[] { new WallPath(mid, 0) { Width = w, Closed = false } }, contours,
                                null)
                            { Notice = $"Schmale Außenwand: einzelne Mittellinie, Extrusionsbreite {w:F3} mm." };
                        }
                    }

                    // If no centre line passes, one contour is traced at half the depth and
                    // flagged, so the final result carries a warning.
                    iso = (float)(maxV * 0.5);
                    outerThin = true;
                    degenerate = true;
                }
            }

            // verts maps a grid edge, stored as an ordered index pair, to a vertex. p holds the
            // positions and adj the neighbour lists. All three are rebuilt for every wall.
            var verts = new Dictionary<(int, int), int>();
            var p = new List<Vector2>();
            var adj = new List<List<int>>();
            // Both cells sharing a grid edge get the same vertex, so contours join across cells.
            // The pair is ordered first so both cells use the same key.
            int Vert(int a, int b)
            {
                if (a > b)
                {
                    (a, b) = (b, a);
                }

                if (verts.TryGetValue((a, b), out var found))
                {
                    return found;
                }

                var fa = field[a] - iso;
                var fb = field[b] - iso;
                // One corner is above iso and the other at or below it, so fa - fb is never zero.
                // t interpolates the crossing linearly and stays on the edge.
                var t = Math.Clamp(fa / (fa - fb), 0f, 1f);
                var pa = new Vector2(x + a % nx * step, y + a / nx * step);
                var pb = new Vector2(x + b % nx * step, y + b / nx * step);
                found = p.Count;
                p.Add(Vector2.Lerp(pa, pb, t));
                adj.Add(new List<int>());
                verts[(a, b)] = found;
                return found;
            }

            void Add(int a, int b)
            {
                if (a == b)
                {
                    return;
                }

                adj[a].Add(b);
                adj[b].Add(a);
            }

            var c = new int[4];
            var e = new int[4];
            for (var j = 0; j < ny - 1; j++)
            {
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                for (var i = 0; i < nx - 1; i++)
                {
                    // The corners go round the cell in order, so e[] collects crossings on edges
                    // c0-c1, c1-c2, c2-c3 and c3-c0, and k ends as 0, 2 or 4.
                    c[0] = j * nx + i;
                    c[1] = c[0] + 1;
                    c[2] = c[1] + nx;
                    c[3] = c[0] + nx;
                    var k = 0;
                    for (var m = 0; m < 4; m++)
                    {
                        var s = c[m];
                        var eIdx = c[(m + 1) % 4];
                        // A corner is above only when strictly greater than iso, the same rule
                        // Vert relies on.
                        if ((field[s] > iso) != (field[eIdx] > iso))
                        {
                            e[k++] = Vert(s, eIdx);
                        }
                    }

                    if (k == 2)
                    {
                        Add(e[0], e[1]);
                    }
                    else if (k == 4)
                    {
                        // In a saddle cell where the average lies on c[0]'s side, c[0] and c[2]
                        // stay joined and c[1] and c[3] are cut off. Otherwise c[0] and c[2] are
                        // cut off.
                        if ((field[c[0]] + field[c[1]] + field[c[2]] + field[c[3]]) * 0.25f > iso == (field[c[0]] > iso))
                        {
                            Add(e[0], e[1]);
                            Add(e[2], e[3]);
                        }
                        else
                        {
                            Add(e[0], e[3]);
                            Add(e[1], e[2]);
                        }
                    }
                }
            }

            // A vertex without exactly two neighbours means an open or branched contour. The walls
            // of earlier levels are returned along with the warning.
            if (adj.Any(a => a.Count != 2))
            {
                return new LayerWallResult(walls.ToArray(), contours, "Abstandsfeld: Kontur nicht geschlossen.");
            }

            var used = new bool[p.Count];
            var before = walls.Count;
            // Each walk leaves every vertex by the neighbour it did not arrive from, until it
            // returns to v0. It starts by adj[v0][0], because prev is -1.
            for (var v0 = 0; v0 < p.Count; v0++)
            {
                if (used[v0])
                {
                    continue;
                }

                var loop = new List<Vector2>();
                var prev = -1;
                var v = v0;
                do
                {
                    if (ct.IsCancellationRequested)
                    {
                        return null;
                    }

                    // A vertex met a second time before the loop closes ends planning with the
                    // walls collected so far.
                    if (used[v])
                    {
                        return new LayerWallResult(walls.ToArray(), contours, "Abstandsfeld: Kontur verzweigt.");
                    }

                    used[v] = true;
                    // Consecutive points closer than 1e-6 are merged, as happens when
                    // interpolation clamps onto a grid node.
                    if (loop.Count == 0 || Vector2.DistanceSquared(loop[^1], p[v]) > 1e-12f)
                    {
                        loop.Add(p[v]);
                    }

                    var next = adj[v][0] == prev ? adj[v][1] : adj[v][0];
                    prev = v;
                    v = next;
                } while (v != v0);

                // A closing point that repeats the first is dropped, because the loop is closed
                // implicitly.
                if (loop.Count > 2 && Vector2.DistanceSquared(loop[0], loop[^1]) < 1e-12f)
                {
                    loop.RemoveAt(loop.Count - 1);
                }

                // Loops under three points enclose no area. Kept loops are tagged with wall index
                // n.
                if (loop.Count >= 3)
                {
                    walls.Add(new WallPath(loop.ToArray(), n));
                }
            }

            // A level without any loop only marks the result as degenerate; the later levels are
            // still traced.
            if (walls.Count == before)
            {
                degenerate = true;
            }
        }

        if (outerThin)
        {
            return new LayerWallResult(walls.ToArray(), contours, "Abstandsbasierte Vorschau: Außenwand unterhalb der möglichen reduzierten Extrusionsbreite. Kleinere Düse oder andere Ausrichtung wählen.");
        }

        // With no wall of index 0, a warning is returned even if other walls were traced.
        if (!walls.Any(p => p.Index == 0))
        {
            return new LayerWallResult(walls.ToArray(), contours, "Abstandsfeld: keine Außenwand in regulärer Breite.");
        }

        return new LayerWallResult(walls.ToArray(), contours, null)
        {
            Notice = degenerate
                ? "Abstandsbasierte Wandplanung: innere Versatzkontur lokal nicht erforderlich/möglich."
                : "Abstandsbasierte Wandplanung: geschlossene Versatzkonturen."
        };
    }

    /// <summary>Einzelne Mittellinie eines schmalen Streifens: Rasterpunkte mit Abstand ≥ Breite/2.</summary>
    private static Vector2[]? ThinStrip(float[] field, int nx, int ny, float x, float y, float step, float[] edges,
        double width, CancellationToken ct)
    {
        // With ny >= nx each line is a grid row scanned along x; otherwise lines are columns. At
        // handles the index swap.
        var alongY = ny >= nx;
        float At(int u, int v) => field[alongY ? u * nx + v : v * nx + u];
        var lines = alongY ? ny : nx;
        var cross = alongY ? nx : ny;
        var path = new List<Vector2>();
        var lastLine = -1;
        var needed = width * 0.5;
        long work = 0;
        for (var line = 0; line < lines; line++)
        {
            // Cancellation here throws OperationCanceledException, which leaves BuildSegments as
            // an exception rather than as null.
            ct.ThrowIfCancellationRequested();
            var first = -1;
            var lastPositive = -1;
            var start = -1;
            var end = -1;
            for (var c = 0; c < cross; c++)
            {
                var dist = At(line, c);
                if (dist <= 0)
                {
                    continue;
                }

                // The positive cells of a line must form one contiguous run; a gap rejects the
                // centre line.
                if (lastPositive >= 0 && c != lastPositive + 1)
                {
                    return null; // nicht zusammenhängend/Einschluss
                }

                if (first < 0)
                {
                    first = c;
                }

                lastPositive = c;
                // start..end is the run deep enough for half the width plus 0.03 step. Its
                // midpoint, possibly a half index, becomes this line's centre point.
                if (dist >= needed + step * 0.03)
                {
                    if (start < 0)
                    {
                        start = c;
                    }

                    end = c;
                }
            }

            if (start < 0)
            {
                continue;
            }

            // Nach dem ersten Treffer darf die Mittelspur nicht wieder verschwinden (Insel/Verschluss).
            if (lastLine >= 0 && lastLine + 1 != line)
            {
                return null;
            }

            lastLine = line;
            var center = (start + end) * 0.5f;
            var p = alongY ? new Vector2(x + center * step, y + line * step) : new Vector2(x + line * step, y + center * step);
            // Neighbouring centre points more than 1.8 steps apart, more than one diagonal step,
            // reject the path.
            if (path.Count > 0 && Vector2.Distance(path[^1], p) > step * 1.8f)
            {
                return null; // Einschluss oder instabile Verzweigung
            }

            path.Add(p);
        }

        // The path needs at least two points, spanning at least a quarter width end to end.
        if (path.Count < 2 || Vector2.Distance(path[0], path[^1]) < width * 0.25)
        {
            return null;
        }

        // Abstand entlang der gesamten Mittellinie prüfen, nicht nur an den Rasterpunkten.
        work = 0;
        for (var i = 1; i < path.Count; i++)
        {
            // Each segment is split into pieces of at most half a step. Example: step 0.07 and a
            // 0.1 segment give n = ceil(0.1 / 0.035) = 3, so four samples.
            var n = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(path[i - 1], path[i]) / (step * 0.5)));
            for (var j = 0; j <= n; j++)
            {
                ct.ThrowIfCancellationRequested();
                // work counts edge evaluations, one per edge for each sample. Past eight million,
                // the centre line is abandoned.
                if ((work += edges.Length / 4) > 8_000_000)
                {
                    return null;
                }

                // A sample closer than half the width minus 0.001 to any edge, or lying outside,
                // rejects the path.
                if (Vector2.Lerp(path[i - 1], path[i], j / (float)n) is var q &&
                    Sample(edges, q.X, q.Y) < needed - 0.001)
                {
                    return null;
                }
            }
        }

        return path.ToArray();
    }

    /// <summary>Vorzeichenbehafteter Abstand: positiv innen (ungerade Kreuzungsanzahl), sonst außen.</summary>
    private static float Sample(float[] edges, float x, float y)
    {
        // Works by brute force over every edge, using the grid field's sign and distance rules but
        // with no radius cap.
        var nearest = float.MaxValue;
        var inside = false;
        for (var i = 0; i < edges.Length; i += 4)
        {
            var ax = edges[i];
            var ay = edges[i + 1];
            var bx = edges[i + 2];
            var by = edges[i + 3];
            var dx = bx - ax;
            var dy = by - ay;
            var l2 = dx * dx + dy * dy;
            var t = l2 > 0 ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / l2, 0f, 1f) : 0f;
            var ex = x - ax - t * dx;
            var ey = y - ay - t * dy;
            nearest = Math.Min(nearest, ex * ex + ey * ey);
            // An edge crosses the ray only if its intersection lies strictly to the right of x.
            if (ay > y != by > y && x < ax + (y - ay) * dx / dy)
            {
                inside = !inside;
            }
        }

        return (inside ? 1 : -1) * MathF.Sqrt(nearest);
    }
}
