/*
 * Turns the closed loops left where a mesh was cut into cap triangles. TryBuild projects each loop
 * to 2-D and ranks the loops by containment to find outer rings and holes. It flips each ring so
 * outer rings run counter-clockwise and holes clockwise. For each outer ring it splices the direct
 * holes in through Bridge and hands the single polygon to EarClip. Turn, Area, Inside, On and
 * Crosses are the 2-D predicates every step relies on. An outer ring's triangles are kept only
 * after an area check and a directed-edge check on world positions, and any failure makes the
 * whole call return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Closed planar-cut-cap triangulation that derives the nesting and winding of
/// the cut loops from their geometry instead of trusting their input order.
/// Outer loops get their holes bridged in, are ear-clipped, and the result is
/// checked against the cap area and for a closed, consistently oriented edge
/// set.  Geometry that cannot be triangulated robustly yields false.
/// </summary>
internal static class CutCapTriangulation
{
    /// <summary>
    /// One cap vertex: its cut-plane-local 2-D coordinate paired with the
    /// exact 3-D world vertex it maps to, so the emitted cap carries the
    /// precise cut-vertex positions.
    /// </summary>
    internal readonly record struct Point(Vector3 World, Vector2 Flat);

    /// <summary>
    /// EarClip always emits the flat corners in counter-clockwise order, so Turn over a Triangle is
    /// always positive.
    /// </summary>
    internal readonly record struct Triangle(Point A, Point B, Point C);

    /// <summary>
    /// Twice the signed area of triangle abc, computed in double: positive when c lies left of a→b,
    /// negative to the right, zero when collinear; for a=(0,0), b=(1,0), c=(0,1) it gives 1.
    /// </summary>
    private static double Turn(Vector2 a, Vector2 b, Vector2 c) =>
        ((double)b.X - a.X) * ((double)c.Y - a.Y) - ((double)b.Y - a.Y) * ((double)c.X - a.X);

    /// <summary>
    /// Shoelace signed area built from a fan of triangles around vertex 0, positive for
    /// counter-clockwise rings; a unit square listed counter-clockwise gives 1, and rings with
    /// fewer than three points give 0, which TryBuild rejects.
    /// </summary>
    private static double Area(List<Point> polygon)
    {
        double area = 0.0;
        for (int index = 1; index + 1 < polygon.Count; index++)
        {
            area += Turn(polygon[0].Flat, polygon[index].Flat, polygon[index + 1].Flat);
        }

        return area / 2.0;
    }

    /// <summary>
    /// Even-odd ray cast toward +X: each edge that straddles p's Y and crosses the ray to the right
    /// of p toggles the result. The half-open Y test counts a vertex shared by two edges once, and
    /// points exactly on an edge may fall either way.
    /// </summary>
    private static bool Inside(Vector2 p, List<Point> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vector2 pi = poly[i].Flat;
            Vector2 pj = poly[j].Flat;
            if ((pi.Y > p.Y) != (pj.Y > p.Y)
                && p.X < ((double)pj.X - pi.X) * (p.Y - pi.Y) / ((double)pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// True when p is exactly collinear with a and b and inside their bounding box, that is, on the
    /// closed segment.
    /// </summary>
    private static bool On(Vector2 a, Vector2 b, Vector2 p) =>
        Turn(a, b, p) == 0.0
        && p.X >= Math.Min(a.X, b.X)
        && p.X <= Math.Max(a.X, b.X)
        && p.Y >= Math.Min(a.Y, b.Y)
        && p.Y <= Math.Max(a.Y, b.Y);

    /// <summary>
    /// Segments block each other when they cross properly, when one touches the other anywhere but
    /// a shared endpoint, or when they are the same segment in either direction; sharing an
    /// endpoint alone does not count, so a bridge may leave a vertex whose own edges meet it.
    /// </summary>
    private static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        double t1 = Turn(a, b, c);
        double t2 = Turn(a, b, d);
        double t3 = Turn(c, d, a);
        double t4 = Turn(c, d, b);
        if ((t1 > 0 && t2 < 0 || t1 < 0 && t2 > 0)
            && (t3 > 0 && t4 < 0 || t3 < 0 && t4 > 0))
        {
            return true;
        }

        return c != a && c != b && On(a, b, c)
            || d != a && d != b && On(a, b, d)
            || a != c && a != d && On(c, d, a)
            || b != c && b != d && On(c, d, b)
            || a == c && b == d
            || a == d && b == c;
    }

    /// <summary>
    /// Joins hole into outer, the polygon being spliced. It uses the hole's right-most vertex (the
    /// first one on ties) and the nearest outer vertex whose connecting segment crosses no edge of
    /// boundaries or of outer, and whose midpoint lies inside shell but inside no hole; returns
    /// false when no such vertex exists.
    /// </summary>
    private static bool Bridge(
        List<Point> outer,
        List<Point> hole,
        List<List<Point>> boundaries,
        List<Point> shell,
        List<List<Point>> holes)
    {
        int start = 0;
        for (int i = 1; i < hole.Count; i++)
        {
            if (hole[i].Flat.X > hole[start].Flat.X)
            {
                start = i;
            }
        }

        Vector2 h = hole[start].Flat;
        int best = -1;
        double bestDist = double.PositiveInfinity;
        for (int i = 0; i < outer.Count; i++)
        {
            Vector2 v = outer[i].Flat;
            if (h == v)
            {
                continue;
            }

            double dx = (double)v.X - h.X;
            double dy = (double)v.Y - h.Y;
            double d = dx * dx + dy * dy;
            if (d >= bestDist)
            {
                continue;
            }

            bool blocked = false;
            // Testing the spliced polygon as well keeps a new bridge from cutting across bridges
            // added earlier.
            foreach (List<Point> poly in boundaries.Append(outer))
            {
                for (int j = 0; j < poly.Count; j++)
                {
                    if (Crosses(h, v, poly[j].Flat, poly[(j + 1) % poly.Count].Flat))
                    {
                        blocked = true;
                        break;
                    }
                }

                if (blocked)
                {
                    break;
                }
            }

            if (blocked)
            {
                continue;
            }

            Vector2 mid = (h + v) * 0.5f;
            if (Inside(mid, shell) && !holes.Any(ring => Inside(mid, ring)))
            {
                best = i;
                bestDist = d;
            }
        }

        if (best < 0)
        {
            return false;
        }

        // The hole is walked fully from start, back to hole[start], then to outer[best], so the
        // bridge is traversed once in each direction; a 4-vertex hole inserts 6 points.
        List<Point> spliced = new();
        for (int i = 0; i < hole.Count; i++)
        {
            spliced.Add(hole[(start + i) % hole.Count]);
        }

        spliced.Add(hole[start]);
        spliced.Add(outer[best]);
        outer.InsertRange(best + 1, spliced);
        return true;
    }

    /// <summary>
    /// Clips ears from a counter-clockwise polygon. Each pass takes the first convex vertex whose
    /// triangle holds no other remaining vertex, removes it and rescans; a pass that clips nothing
    /// returns false.
    /// </summary>
    private static bool EarClip(List<Point> poly, List<Triangle> triangles)
    {
        List<int> remaining = Enumerable.Range(0, poly.Count).ToList();
        while (remaining.Count > 3)
        {
            bool clipped = false;
            for (int position = 0; position < remaining.Count; position++)
            {
                int previous = remaining[(position + remaining.Count - 1) % remaining.Count];
                int current = remaining[position];
                int next = remaining[(position + 1) % remaining.Count];
                Point a = poly[previous];
                Point b = poly[current];
                Point c = poly[next];
                // Reflex and collinear corners are never ears, so a clockwise polygon cannot be
                // clipped at all.
                if (Turn(a.Flat, b.Flat, c.Flat) <= 0)
                {
                    continue;
                }

                bool ear = true;
                foreach (int other in remaining)
                {
                    Vector2 p = poly[other].Flat;
                    // Bridge duplicates vertices at the same positions, and without this skip
                    // those copies would block every ear along a bridge.
                    if (p == a.Flat || p == b.Flat || p == c.Flat)
                    {
                        continue;
                    }

                    // The non-strict tests count points on the triangle's edges as inside, so such
                    // ears are refused.
                    if (Turn(a.Flat, b.Flat, p) >= 0
                        && Turn(b.Flat, c.Flat, p) >= 0
                        && Turn(c.Flat, a.Flat, p) >= 0)
                    {
                        ear = false;
                        break;
                    }
                }

                if (!ear)
                {
                    continue;
                }

                triangles.Add(new Triangle(a, b, c));
                remaining.RemoveAt(position);
                clipped = true;
                break;
            }

            if (!clipped)
            {
                return false;
            }
        }

        Point x = poly[remaining[0]];
        Point y = poly[remaining[1]];
        Point z = poly[remaining[2]];
        // The last three vertices must still form a strictly counter-clockwise triangle; a
        // degenerate remainder fails.
        if (Turn(x.Flat, y.Flat, z.Flat) <= 0)
        {
            return false;
        }

        triangles.Add(new Triangle(x, y, z));
        return true;
    }

    internal static bool TryBuild(
        List<List<Vector3>> loops,
        Func<Vector3, Vector2> project,
        out List<Triangle> triangles)
    {
        // Each Point keeps the exact world vertex beside its projection, and an empty loop list
        // ends with false.
        triangles = new List<Triangle>();
        List<List<Point>> rings = loops
            .Select(l => l.Select(v => new Point(v, project(v))).ToList())
            .ToList();
        int count = rings.Count;
        double[] signed = rings.Select(Area).ToArray();
        // A zero or non-finite area marks a collapsed ring whose orientation and nesting cannot be
        // decided.
        if (signed.Any(a => a == 0 || !double.IsFinite(a)))
        {
            return false;
        }

        // A ring's parent is the smallest ring of strictly larger absolute area that contains the
        // child's first vertex, so rings of equal area never nest; depth counts the ring's
        // ancestors.
        int[] parent = Enumerable.Repeat(-1, count).ToArray();
        int[] depth = new int[count];
        for (int child = 0; child < count; child++)
        {
            for (int candidate = 0; candidate < count; candidate++)
            {
                if (candidate == child || Math.Abs(signed[candidate]) <= Math.Abs(signed[child]))
                {
                    continue;
                }

                Point sample = rings[child][0];
                if (!Inside(sample.Flat, rings[candidate]))
                {
                    continue;
                }

                if (parent[child] < 0 || Math.Abs(signed[candidate]) < Math.Abs(signed[parent[child]]))
                {
                    parent[child] = candidate;
                }
            }
        }

        for (int index = 0; index < count; index++)
        {
            for (int ancestor = parent[index]; ancestor >= 0; ancestor = parent[ancestor])
            {
                depth[index]++;
            }

            // Even depth marks an outer ring, which must be counter-clockwise, and odd depth a
            // hole, which must be clockwise; signed keeps its values from before reversal, but
            // only their magnitudes are read after this.
            bool isCCW = signed[index] > 0;
            bool wantCCW = depth[index] % 2 == 0;
            if (wantCCW != isCCW)
            {
                rings[index].Reverse();
            }
        }

        for (int index = 0; index < count; index++)
        {
            // Odd-depth rings are handled as holes of their parent, while a ring at depth 2 is an
            // island and gets its own pass as an outer ring.
            if (depth[index] % 2 != 0)
            {
                continue;
            }

            List<Point> outer = rings[index];
            List<List<Point>> holeRings = Enumerable
                .Range(0, count)
                .Where(child => parent[child] == index)
                .Select(child => rings[child])
                .OrderByDescending(h => h.Max(p => p.Flat.X))
                .ToList();
            // boundary holds the outer ring and its holes unspliced, and Bridge tests every new
            // bridge against it.
            List<List<Point>> boundary = new() { outer };
            boundary.AddRange(holeRings);
            List<Point> spliced = new(outer);
            foreach (List<Point> hole in holeRings)
            {
                if (!Bridge(spliced, hole, boundary, outer, holeRings))
                {
                    return false;
                }
            }

            List<Triangle> local = new();
            if (!EarClip(spliced, local))
            {
                return false;
            }

            // After reversal, holes are clockwise, so their areas subtract: an outer ring of area
            // 100 with a hole of area 4 gives 96, and the triangles must sum to that within
            // max(1e-8, 96·1e-7) = 9.6e-6.
            double capArea = Area(outer) + holeRings.Sum(h => Area(h));
            double triSum = local.Sum(t => Turn(t.A.Flat, t.B.Flat, t.C.Flat) / 2.0);
            if (capArea <= 0 || Math.Abs(triSum - capArea) > Math.Max(1e-8, capArea * 1e-7))
            {
                return false;
            }

            var directed = new Dictionary<(Vector3 A, Vector3 B), int>();
            void Add(Vector3 a, Vector3 b)
            {
                (Vector3 A, Vector3 B) edge = (a, b);
                directed[edge] = directed.GetValueOrDefault(edge) + 1;
            }

            foreach (Triangle t in local)
            {
                Add(t.A.World, t.B.World);
                Add(t.B.World, t.C.World);
                Add(t.C.World, t.A.World);
            }

            // Each boundary edge must appear exactly once in its own direction and never reversed;
            // it is then removed so that only interior edges remain.
            foreach (List<Point> boundaryRing in boundary)
            {
                for (int i = 0; i < boundaryRing.Count; i++)
                {
                    (Vector3 A, Vector3 B) edge = (boundaryRing[i].World, boundaryRing[(i + 1) % boundaryRing.Count].World);
                    if (directed.GetValueOrDefault(edge) != 1
                        || directed.ContainsKey((edge.B, edge.A)))
                    {
                        return false;
                    }

                    directed.Remove(edge);
                }
            }

            // Every interior edge, both bridge copies included, must occur once and be paired with
            // exactly one reverse edge, which makes the cap closed and consistently wound.
            foreach (KeyValuePair<(Vector3 A, Vector3 B), int> edge in directed)
            {
                if (edge.Value != 1
                    || directed.GetValueOrDefault((edge.Key.B, edge.Key.A)) != 1)
                {
                    return false;
                }
            }

            triangles.AddRange(local);
        }

        return triangles.Count > 0;
    }
}
