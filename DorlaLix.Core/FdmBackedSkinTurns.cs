/*
 * Rotates a finished set of straight skin rows so they lie horizontal, lets FdmRowSerpentine.Build
 * join row ends with turns approved by BackedTurn, and rotates the joined paths back. A turn is
 * allowed only between endpoints of long, fully supported rows whose gap is close to one nozzle
 * width. The turn must also lie inside the skin, rest on the previous layer's non-skin paths and
 * touch neither the current walls nor the trailing edge fill. Any failed precondition or check
 * returns the input unchanged.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Joins straight two-node solid-skin rows with short turn segments where the
/// turn is supported by the previous layer and stays clear of walls and edge fill.
/// </summary>
public static class FdmBackedSkinTurns
{
    public static FdmRowSerpentine.Result Apply(
        FdmRowSerpentine.Result finished,
        int rowCount, double angle, double pitch, double nozzle,
        FdmLayer previous, FdmPath[] currentWalls,
        Func<Vector2, Vector2, FdmPathKind, bool> insideSkin,
        CancellationToken ct = default)
    {
        if (rowCount < 2 || rowCount > finished.Paths.Length || rowCount > 30_000 ||
            pitch <= 0 || nozzle <= 0) return finished;
        FdmPath[] rows = finished.Paths[..rowCount];
        FdmPath[] tail = finished.Paths[rowCount..];
        // Every row must be a plain two-point skin line with no width and no per-point or
        // per-segment data; otherwise nothing is changed.
        if (rows.Any(p => !FdmSkinMinimum.IsSkin(p.Kind) || p.Points.Length != 2 ||
            p.Width > 0 || p.PointZ is not null || p.BridgeSegments is not null ||
            p.OverhangSegments is not null || p.SegmentSpeeds is not null ||
            p.SegmentSeconds is not null)) return finished;

        // Support comes from the previous layer with its top, bottom and internal paths removed.
        var cover = new FdmBridgePlanner.Coverage(
            previous with { Paths = previous.Paths.Where(p => p.Kind is not (FdmPathKind.Top or FdmPathKind.Bottom or FdmPathKind.Skin)).ToArray() },
            nozzle, ct, 0.45);
        var walls = new FdmBridgePlanner.Coverage(
            new FdmLayer(0, previous.Height, currentWalls), nozzle, ct, 0.55);
        var edgeFill = new FdmBridgePlanner.Coverage(
            new FdmLayer(0, previous.Height, tail), nozzle, ct, 0.65);
        Vector2 origin = rows[0].Points[0];
        float c = (float)Math.Cos(angle), sn = (float)Math.Sin(angle);
        var eligible = new HashSet<Vector2>();
        var ambiguous = new HashSet<Vector2>();
        var originals = new Dictionary<Vector2, Vector2>();
        // Translates to the first row's start and rotates by minus angle, so rows running along
        // angle become horizontal.
        Vector2 R(Vector2 p) { p -= origin; return new(c * p.X + sn * p.Y, -sn * p.X + c * p.Y); }
        FdmPath[] rotated = new FdmPath[rows.Length];
        for (int index = 0; index < rows.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            FdmPath path = rows[index];
            Vector2 start = R(path.Points[0]), end = R(path.Points[1]);
            if (Math.Abs(start.Y - end.Y) > .001) return finished;
            foreach ((Vector2 q, Vector2 original) in new[] { (start, path.Points[0]), (end, path.Points[1]) })
            {
                // The map must be reversible for Unrotate: two different originals landing on one
                // rotated key abort the whole pass, and an endpoint shared by two rows is kept but
                // marked ambiguous so that no turn uses it.
                if (originals.TryGetValue(q, out Vector2 prior) && prior != original) return finished;
                if (originals.ContainsKey(q)) ambiguous.Add(q); else originals.Add(q, original);
            }
            if (path.Kind != FdmPathKind.Bottom && Vector2.Distance(path.Points[0], path.Points[1]) >= nozzle * 2 && Supported(path.Points[0], path.Points[1]))
            {
                eligible.Add(start);
                eligible.Add(end);
            }
            rotated[index] = path with { Points = [start, end] };
        }
        // At least four eligible endpoints means at least two distinct rows could be joined.
        if (!cover.Complete || eligible.Count < 4) return finished;
        FdmRowSerpentine.Result added = FdmRowSerpentine.Build(
            rotated, false, pitch, BackedTurn, ct);
        if (added.Turns == 0 || !cover.Complete || !walls.Complete || !edgeFill.Complete) return finished;
        FdmPath[] paths = added.Paths.Select(Unrotate).Concat(tail).ToArray();
        double delta = paths.Sum(FdmSkinMinimum.Length) - finished.Paths.Sum(FdmSkinMinimum.Length);
        // The added length must fit the turns, since each turn spans at most 1.1 nozzle widths: 3
        // turns at nozzle 0.4 allow up to 1.321 mm.
        if (delta < 0 || delta > added.Turns * nozzle * 1.1 + .001) return finished;
        return new FdmRowSerpentine.Result(paths, finished.Turns + added.Turns,
            finished.AddedMm + delta);

        bool Supported(Vector2 a, Vector2 b)
        {
            double length = Vector2.Distance(a, b);
            // Samples every tenth of a nozzle width with both ends included: 2 mm at nozzle 0.4
            // gives n = 50 and 51 checks.
            int n = Math.Max(1, (int)Math.Ceiling(length / (nozzle * .1)));
            for (int i = 0; i <= n; i++)
            {
                if ((i & 255) == 0) ct.ThrowIfCancellationRequested();
                if (!cover.Supported(Vector2.Lerp(a, b, i / (float)n))) return false;
            }
            return cover.Complete;
        }
        static bool CornerSafe(Vector2 a, Vector2 b, FdmBridgePlanner.Coverage walls,
            FdmBridgePlanner.Coverage edges, double nozzle)
        {
            int n = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(a, b) / (nozzle * .1)));
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)n);
                // A single sample covered by a wall or by edge fill rejects the turn.
                if (walls.Supported(p) || edges.Supported(p)) return false;
            }
            return walls.Complete && edges.Complete;
        }
        bool BackedTurn(Vector2 a, Vector2 b, FdmPathKind kind)
        {
            if (!eligible.Contains(a) || !eligible.Contains(b) ||
                ambiguous.Contains(a) || ambiguous.Contains(b)) return false;
            Vector2 start = originals[a], end = originals[b];
            double d = Vector2.Distance(start, end);
            return d >= nozzle * .6 && d <= nozzle * 1.1 && insideSkin(start, end, kind) &&
                Supported(start, end) && CornerSafe(start, end, walls, edgeFill, nozzle);
        }
        // Every output point is looked up in originals, so the paths from Build must consist only
        // of rotated row endpoints.
        FdmPath Unrotate(FdmPath p) => p with { Points = [.. p.Points.Select(v => originals[v])] };
    }
}
