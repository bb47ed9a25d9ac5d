/*
 * Recolours a sliced multi-material job for preview: each layer's painted faces are cut into
 * coloured edges, and every path takes a slot 0..7 from them. Apply drives the work. It validates
 * face slots, buckets faces by layer height and slices them into edges kept in an Index tree.
 * Outer walls then cast across themselves onto that tree, inner walls copy the nearest outer-wall
 * edge, and infill and bridges vote by length against the wall edges. Split outer walls lose short
 * alternating fragments in CloseTinyGaps, and skin runs go to FdmSkinMinimum.MergeColorRuns. Local
 * functions share Apply's counters and current path list, and RunState carries one path's walk
 * through ProjectPath, Slot and PointAt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace DorlaLix.Core;

// Assigns a filament slot to every sliced path from the per-face slots of the
// models. Outer walls project onto the coloured cross-section, inner walls
// follow the outer walls, and infill takes one slot per path from the walls
// beside it. Geometry and deposition stay unchanged.
public static class FdmFilamentPreview
{
    /// <summary>
    /// Pairs a mesh with one slot per face, in the order of Mesh.Faces; Apply rejects any other
    /// count or a slot of 8 or more.
    /// </summary>
    public sealed record Input(Mesh Mesh, byte[] Slots);

    /// <summary>
    /// One segment of a sliced cross-section or of a retagged wall run, with its slot; Object is
    /// the input object's index for sliced faces and 0 for wall edges.
    /// </summary>
    private readonly record struct Edge(Vector2 A, Vector2 B, byte Slot, int Object)
    {
        /// <summary>
        /// Sort key along the split axis when the tree is built.
        /// </summary>
        public Vector2 Center => (A + B) * 0.5f;
    }

    // KD-tree over edge segments, split at the median of the wider axis.
    private sealed class Node
    {
        /// <summary>
        /// Bounds every endpoint of edges[Start .. Start+Count).
        /// </summary>
        public Vector2 Lo, Hi;
        /// <summary>
        /// Either both children are set or both are null; a leaf holds at most 12 edges.
        /// </summary>
        public Node Left, Right;
        /// <summary>
        /// Build sorts the shared edge array in place, so each node's edges form one contiguous
        /// range.
        /// </summary>
        public int Start, Count;
    }

    /// <summary>
    /// Callers always hand in a fresh ToArray() copy, because Build reorders the array it is given
    /// and later queries read that order.
    /// </summary>
    private sealed class Index
    {
        private readonly Edge[] edges;
        private readonly Node root;

        public Index(Edge[] e)
        {
            edges = e;
            root = Build(0, e.Length);
        }

        /// <summary>
        /// Computes the node's box, then splits ranges of more than 12 edges by sorting them on the
        /// edge centre along the wider axis and halving them, left getting count / 2. Example: 25
        /// edges give a 12-edge leaf and a 13-edge node, which splits again into 6 and 7.
        /// </summary>
        private Node Build(int start, int count)
        {
            // Infinite starting bounds let the first edge set the box; an empty range would leave
            // Lo above Hi, so Index is only built for non-empty lists.
            var n = new Node { Start = start, Count = count, Lo = new Vector2(float.PositiveInfinity), Hi = new Vector2(float.NegativeInfinity) };
            for (int i = start; i < start + count; i++)
            {
                n.Lo = Vector2.Min(n.Lo, Vector2.Min(edges[i].A, edges[i].B));
                n.Hi = Vector2.Max(n.Hi, Vector2.Max(edges[i].A, edges[i].B));
            }
            if (count > 12)
            {
                // Equal widths split on X.
                bool wide = n.Hi.X - n.Lo.X >= n.Hi.Y - n.Lo.Y;
                Array.Sort(edges, start, count, Comparer<Edge>.Create((a, b) =>
                {
                    float ka = wide ? a.Center.X : a.Center.Y;
                    return ka.CompareTo(wide ? b.Center.X : b.Center.Y);
                }));
                int half = count / 2;
                n.Left = Build(start, half);
                n.Right = Build(start + half, count - half);
            }
            return n;
        }

        /// <summary>
        /// Squared distance from p to the box, zero inside it. Example: box (0,0)-(2,2) and p (3,5)
        /// give per-axis gaps (1,3), so 10.
        /// </summary>
        private static float BoxDistance(Node n, Vector2 p) =>
            Vector2.Max(Vector2.Zero, Vector2.Max(n.Lo - p, p - n.Hi)).LengthSquared();

        /// <summary>
        /// Branch-and-bound search: it visits the nearer child first and skips any box farther than
        /// the best squared distance so far. A leaf measures exact point-to-segment distance, and
        /// the strict &lt; keeps the first of equal hits. It returns default(Edge), slot 0, only
        /// when no edge is closer than infinity.
        /// </summary>
        public Edge Nearest(Vector2 p)
        {
            var best = float.PositiveInfinity;
            var result = default(Edge);
            void Search(Node n)
            {
                if (BoxDistance(n, p) > best) return;
                if (n.Left is not null && n.Right is not null)
                {
                    (Node first, Node second) = BoxDistance(n.Left, p) <= BoxDistance(n.Right, p)
                        ? (n.Left, n.Right) : (n.Right, n.Left);
                    Search(first);
                    Search(second);
                    return;
                }
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    Edge s = edges[i];
                    Vector2 d = s.B - s.A;
                    float len = d.LengthSquared();
                    // Projection parameter clamped to the segment; a zero-length edge is measured
                    // to A. Example: A (0,0), B (4,0), p (1,3) give t = 0.25, the foot (1,0) and q
                    // = 9.
                    float t = len > 0f ? Math.Clamp(Vector2.Dot(p - s.A, d) / len, 0f, 1f) : 0f;
                    float q = Vector2.DistanceSquared(p, s.A + t * d);
                    if (q < best)
                    {
                        best = q;
                        result = s;
                    }
                }
            }
            Search(root);
            return result;
        }

        // Casts a line through `p` across `tangent` and returns the slot of the
        // closest edge it crosses within `maxDistance`; without a crossing the
        // nearest edge decides.
        public byte SurfaceSlot(Vector2 p, Vector2 tangent, float maxDistance)
        {
            // The cast runs along the perpendicular of tangent; tangent (1,0) gives normal (0,1),
            // so the line crosses a path that runs along X.
            var normal = new Vector2(-tangent.Y, tangent.X);
            // best starts at the cast limit and shrinks to the closest crossing, which tightens
            // the pruning in Search.
            float best = maxDistance;
            byte slot = 0;
            bool found = false;
            float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;
            void Search(Node n)
            {
                // Compares squared box distance with the squared limit; the small tolerance keeps
                // boxes lying exactly at the limit.
                if (BoxDistance(n, p) > best * best + 1e-8f) return;
                if (n.Left is not null && n.Right is not null)
                {
                    (Node first, Node second) = BoxDistance(n.Left, p) <= BoxDistance(n.Right, p)
                        ? (n.Left, n.Right) : (n.Right, n.Left);
                    Search(first);
                    Search(second);
                    return;
                }
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    Edge e = edges[i];
                    Vector2 d = e.B - e.A;
                    // A zero cross product means the edge is parallel to the cast line, so the
                    // edge cannot be crossed.
                    float den = Cross(normal, d);
                    if (MathF.Abs(den) <= 1e-10f) continue;
                    Vector2 w = e.A - p;
                    // Solves p + along·normal = A + across·d: along is the signed distance on
                    // either side of p, across the position on the edge. Example: p (0,0), normal
                    // (0,1), edge (-1,2)-(1,2) give den -2, along 2, across 0.5.
                    float along = Cross(w, d) / den;
                    float across = Cross(w, normal) / den;
                    // The tolerance lets hits at shared endpoints count; a crossing at exactly the
                    // best distance still replaces the earlier one, because only larger distances
                    // are skipped.
                    if (across is < -1e-5f or > 1f + 1e-5f || MathF.Abs(along) > best) continue;
                    best = MathF.Abs(along);
                    slot = e.Slot;
                    found = true;
                }
            }
            Search(root);
            // Without any crossing inside maxDistance the nearest edge at any distance decides.
            return found ? slot : Nearest(p).Slot;
        }
    }

    /// <summary>
    /// Walk state of ProjectPath, passed by ref to Slot, PointAt, EmitPoint and AppendPoint. run
    /// holds the open run's points and slotNow its slot, -1 before the first sample; result
    /// collects finished runs. arc holds cumulative length per point and exists only when
    /// projecting. a, b, tangent and length describe the current segment, and segment is the index
    /// of its end point.
    /// </summary>
    private struct RunState
    {
        public List<Vector2> run;
        public int slotNow;
        public List<FdmPath> result;
        public FdmPath p;
        public double[] arc;
        public bool closed;
        public bool project;
        public Index source;
        public Vector2 a, b, tangent;
        public float length;
        public int segment;
    }

    // Merges runs no longer than a nozzle whose neighbours on both sides share
    // one slot into those neighbours; on closed paths the seam is joined first.
    private static int CloseTinyGaps(List<FdmPath> runs, bool closed, double nozzle, CancellationToken ct)
    {
        double Length(FdmPath l)
        {
            double sum = 0;
            for (int i = 1; i < l.Points.Length; i++)
                sum += Vector2.Distance(l.Points[i - 1], l.Points[i]);
            return sum;
        }
        // Drops v's first point, which must equal u's last point; every caller checks that before
        // joining.
        FdmPath Join(FdmPath u, FdmPath v) => u with
        {
            Points = u.Points.Concat(v.Points.Skip(1)).ToArray()
        };

        if (runs.Count < 2)
            return 0;
        // A closed loop whose last and first runs share a slot and meet at the seam becomes one
        // run, so the seam is not treated as a colour boundary.
        if (closed && runs[0].Slot == runs[^1].Slot
            && runs[^1].Points[^1] == runs[0].Points[0])
        {
            // Last run first keeps the points in path order.
            runs[0] = Join(runs[^1], runs[0]);
            runs.RemoveAt(runs.Count - 1);
        }

        int changed = 0;
        var lengths = runs.Select(Length).ToList();
        // A run needs two other runs as neighbours; each merge removes two entries, so the loop
        // ends.
        while (runs.Count >= 3)
        {
            ct.ThrowIfCancellationRequested();
            int best = -1;
            // The threshold starts at one nozzle plus a tolerance and drops to each accepted
            // length, so the shortest candidate wins and ties keep the lower index.
            double bestLength = nozzle + 1e-6;
            for (int i = 0; i < runs.Count; i++)
            {
                // On open paths the end runs have only one neighbour and are never merged.
                if (!closed && (i == 0 || i == runs.Count - 1)) continue;
                // The wrap-around only matters on closed paths, where index 0 and the last index
                // are neighbours.
                int before = (i + runs.Count - 1) % runs.Count, after = (i + 1) % runs.Count;
                if (lengths[i] > bestLength || runs[before].Slot != runs[after].Slot
                    || runs[i].Slot == runs[before].Slot) continue;
                // Together the neighbours must be at least a nozzle long and no shorter than the
                // fragment.
                if (lengths[before] + lengths[after] < Math.Max(nozzle, lengths[i])) continue;
                if (runs[before].Points[^1] != runs[i].Points[0]
                    || runs[i].Points[^1] != runs[after].Points[0]) continue;
                best = i;
                bestLength = lengths[i];
            }
            if (best < 0) break;
            if (best == 0 || best == runs.Count - 1)
            {
                // Rotate the closed path so the chosen run sits at index 1
                // with both of its neighbours inside the list.
                int shift = (best + runs.Count - 1) % runs.Count;
                var rotated = runs.Skip(shift).Concat(runs.Take(shift)).ToArray();
                var rotatedLengths = lengths.Skip(shift).Concat(lengths.Take(shift)).ToArray();
                runs.Clear();
                runs.AddRange(rotated);
                lengths.Clear();
                lengths.AddRange(rotatedLengths);
                best = 1;
            }
            int before_ = best - 1;
            // The fragment takes the preceding slot, and the following run is appended, so three
            // runs become one at before_.
            runs[before_] = Join(Join(runs[before_], runs[best] with { Slot = runs[before_].Slot }), runs[best + 1]);
            lengths[before_] += lengths[best] + lengths[best + 1];
            runs.RemoveRange(best, 2);
            lengths.RemoveRange(best, 2);
            changed++;
        }
        // With two runs on a loop each is the other's neighbour on both sides. The short one joins
        // the long one only if it is at most a nozzle long, the long one at least a nozzle, and
        // they meet at both ends.
        if (closed && runs.Count == 2)
        {
            int big = lengths[0] > lengths[1] ? 0 : 1, small = 1 - big;
            if (lengths[small] <= nozzle + 1e-6 && lengths[big] >= nozzle
                && runs[big].Points[^1] == runs[small].Points[0]
                && runs[small].Points[^1] == runs[big].Points[0])
            {
                var joined = Join(runs[big], runs[small] with { Slot = runs[big].Slot });
                runs.Clear();
                runs.Add(joined);
                changed++;
            }
        }
        return changed;
    }

    // Returns a copy of the job whose path tags mirror the supplied filaments.
    // Layer contours, deposition and therefore print time remain unchanged.
    public static FdmJob Apply(FdmJob job, Input[] objects, CancellationToken ct)
    {
        // An empty job or no objects returns the job unchanged, without report lines.
        if (job.Layers.Length == 0 || objects.Length == 0) return job;
        var warnings = job.Warnings.ToList();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Counts faces per slot, not surface area.
        var faceCounts = new long[8];
        // Every face needs exactly one slot in 0..7.
        foreach (var o in objects)
        {
            if (o.Slots.Length != o.Mesh.Faces.Length || o.Slots.Any(s => s >= Palette.Size))
                throw new InvalidDataException("Ungültige Filamentzuordnung im Modell.");
            foreach (byte s in o.Slots)
                faceCounts[s]++;
        }
        // The slot painted on the most faces, ties going to the lowest index. It serves as the
        // automatic support slot and as the only slot when one is in use.
        byte supportAuto = (byte)Array.IndexOf(faceCounts, faceCounts.Max());
        // A negative setting selects the automatic slot.
        byte supportSlot = job.Settings.SupportSlot >= 0 ? (byte)job.Settings.SupportSlot : supportAuto;
        // With at most one slot in use every path simply takes the dominant slot.
        bool singleSlot = faceCounts.Count(c => c > 0) <= 1;

        var layers = new FdmLayer[job.Layers.Length];
        double[] lengths = new double[8];
        // last is the slot of the previous emitted path; -1 makes the next path count no switch.
        int switches = 0, last = -1, unassigned = 0, shortGaps = 0, infillWithoutWalls = 0, infillAssigned = 0, solidAligned = 0;
        List<FdmPath> paths;

        // Each layer is sampled at SampleZ, otherwise at mid-height: Z 0.6 and Height 0.2 give
        // 0.5. The binary search below needs these heights in ascending order.
        double[] layerZ = job.Layers.Select(static l => l.SampleZ ?? (l.Z - l.Height * 0.5)).ToArray();

        var layersAt = Enumerable.Range(0, layerZ.Length).Select(static _ => new List<(int, int)>()).ToArray();
        if (!singleSlot)
        {
            // Bucket every face by the layers whose sample height it spans.
            for (int o = 0; o < objects.Length; o++)
            {
                Mesh mesh = objects[o].Mesh;
                for (int f = 0; f < mesh.Faces.Length; f++)
                {
                    // Checks for cancellation once every 1024 faces.
                    if ((f & 0x3ff) == 0) ct.ThrowIfCancellationRequested();
                    Face face = mesh.Faces[f];
                    double za = mesh.Vertices[face.A].Z, zb = mesh.Vertices[face.B].Z, zc = mesh.Vertices[face.C].Z;
                    double min = Math.Min(za, Math.Min(zb, zc)), max = Math.Max(za, Math.Max(zb, zc));
                    // A flat face never lies strictly on both sides of a sample height, so it is
                    // skipped.
                    if (min == max) continue;
                    // Starts at the first layer at or above the face's lowest point and stops
                    // before its highest. Example: heights 0.1, 0.3, 0.5 and a face from 0.2 to
                    // 0.45 give s = 1, and only layer 1 is added.
                    int s = Array.BinarySearch(layerZ, min);
                    if (s < 0) s = ~s;
                    for (; s < layerZ.Length && layerZ[s] < max; s++)
                        layersAt[s].Add((o, f));
                }
            }
        }

        for (int i = 0; i < layers.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var layer = job.Layers[i];

            // Slice the painted faces at this layer's sample height into
            // coloured edges.
            var edges = new List<Edge>();
            // The foreach below is the body of this if.
            if (!singleSlot)
            foreach (var (o, f) in layersAt[i])
            {
                var mesh = objects[o].Mesh;
                Face face = mesh.Faces[f];
                Vector3 u = mesh.Vertices[face.A], v = mesh.Vertices[face.B], w = mesh.Vertices[face.C];
                var a = new Vector2();
                var b = new Vector2();
                int n = 0;
                bool Cross(Vector3 lo, Vector3 hi)
                {
                    // Strict comparison puts a vertex exactly at the sample height below it, so a
                    // crossing face yields exactly two points and a touching one yields none.
                    if (lo.Z > layerZ[i] == hi.Z > layerZ[i])
                        return false;
                    // Interpolates in double to limit rounding in the float vertices.
                    double t = (layerZ[i] - lo.Z) / ((double)hi.Z - lo.Z);
                    var p = new Vector2((float)(lo.X + t * ((double)hi.X - lo.X)), (float)(lo.Y + t * ((double)hi.Y - lo.Y)));
                    if (n++ == 0) a = p; else b = p;
                    return true;
                }
                Cross(u, v);
                Cross(v, w);
                Cross(w, u);
                if (n == 2 && a != b)
                    edges.Add(new Edge(a, b, objects[o].Slots[f], o));
            }
            // Null when no face crosses this height; then every path other than support stays
            // unassigned.
            Index? objectIndex = edges.Count > 0 ? new Index(edges.ToArray()) : null;

            paths = new List<FdmPath>();
            // Keyed by path index, so the main loop can emit retagged walls in the original path
            // order.
            var retaggedWalls = new Dictionary<int, List<FdmPath>>();
            var anchorEdges = new List<Edge>();
            var infillAnchors = new List<Edge>();

            // Outer walls project onto the coloured cross-section; their runs
            // become the surface the inner walls follow and, together with the
            // inner walls, the anchors for infill.
            if (!singleSlot && objectIndex is not null)
            {
                for (int pi = 0; pi < layer.Paths.Length; pi++)
                {
                    ct.ThrowIfCancellationRequested();
                    FdmPath q = layer.Paths[pi];
                    if (q.Points.Length < 2 || q.Kind != FdmPathKind.Outer) continue;
                    // Outer walls cast across their own direction onto the sliced edges, and their
                    // short fragments are merged.
                    var retagged = ProjectPath(q, objectIndex, project: true);
                    retaggedWalls[pi] = retagged;
                    AddEdges(retagged, anchorEdges);
                    AddEdges(retagged, infillAnchors);
                }

                // Then the inner perimeter rings — the exterior surface is
                // known by then.
                var surface = anchorEdges.Count > 0 ? new Index(anchorEdges.ToArray()) : objectIndex;
                for (int pi = 0; pi < layer.Paths.Length; pi++)
                {
                    ct.ThrowIfCancellationRequested();
                    FdmPath p = layer.Paths[pi];
                    if (p.Points.Length < 2 || p.Kind != FdmPathKind.Inner) continue;
                    // Without projection each sample takes the nearest surface edge, and no
                    // fragments are merged.
                    var retagged = ProjectPath(p, surface, project: false);
                    retaggedWalls[pi] = retagged;
                    AddEdges(retagged, infillAnchors);
                }
            }

            var clipAnchors = infillAnchors.Count > 0 ? new Index(infillAnchors.ToArray()) : null;

            // Turns retagged runs into edges with the run's slot, dropping zero-length segments.
            void AddEdges(List<FdmPath> runs, List<Edge> dest)
            {
                foreach (var cut in runs)
                    for (int c = 1; c < cut.Points.Length; c++)
                    {
                        var a = cut.Points[c - 1]; var b = cut.Points[c];
                        if (a != b) dest.Add(new Edge(a, b, (byte)cut.Slot, 0));
                    }
            }

            // Emits the layer's paths in their original order; a path with fewer than two points
            // is dropped.
            for (int pti = 0; pti < layer.Paths.Length; pti++)
            {
                ct.ThrowIfCancellationRequested();
                FdmPath pt = layer.Paths[pti];
                if (pt.Points.Length < 2) continue;
                // Support always prints with the support slot.
                if (pt.Kind == FdmPathKind.Support)
                {
                    // Support is handled first, so it gets a slot even on layers without a
                    // cross-section.
                    EmitWhole(pt.Points, pt.Kind, supportSlot, pt.Width);
                    continue;
                }

                // With a single slot in use every path takes it.
                if (singleSlot)
                {
                    EmitWhole(pt.Points, pt.Kind, supportAuto, pt.Width);
                    if (pt.Kind == FdmPathKind.Infill) infillAssigned++;
                    continue;
                }
                // The path keeps its old slot and is counted unassigned, which clears Complete at
                // the end; resetting last keeps it out of the switch count.
                if (objectIndex is null) { unassigned++; paths.Add(pt); last = -1; continue; }

                if (retaggedWalls.TryGetValue(pti, out var retaggedRuns))
                {
                    foreach (var rt in retaggedRuns)
                        EmitWhole(rt.Points, rt.Kind, (byte)rt.Slot, rt.Width);
                    continue;
                }

                // Infill and bridges print one slot per path: the one whose
                // walls lie beside most of its length.
                if (pt.Kind == FdmPathKind.Infill || pt.Kind == FdmPathKind.Bridge)
                {
                    // Without wall edges the cross-section's edges stand in.
                    var drape = clipAnchors ?? objectIndex;
                    // Counts infill and bridge paths that fall back to the sliced edges.
                    if (clipAnchors is null) infillWithoutWalls++;
                    var slotLength = new double[8];
                    for (int pi = 1; pi < pt.Points.Length; pi++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var segStart = pt.Points[pi - 1]; var segEnd = pt.Points[pi];
                        double span = Vector2.Distance(segStart, segEnd);
                        if (span <= 0) continue;
                        // Samples about one nozzle apart, never closer than 0.2. Example: a 1.0 mm
                        // segment with nozzle 0.4 gives 3 samples at 1/6, 1/2 and 5/6, each adding
                        // a third of a millimetre.
                        int count = Math.Max(1, (int)Math.Ceiling(span / Math.Max(0.2, job.Settings.Nozzle)));
                        for (int s = 0; s < count; s++)
                        {
                            if ((s & 0xff) == 0) ct.ThrowIfCancellationRequested();
                            slotLength[drape.Nearest(Vector2.Lerp(segStart, segEnd, (s + .5f) / count)).Slot] += span / count;
                        }
                    }
                    // The slot with the most sampled length wins; ties go to the lowest slot.
                    byte choice = (byte)Array.IndexOf(slotLength, slotLength.Max());
                    EmitWhole(pt.Points, pt.Kind, choice, pt.Width);
                    infillAssigned++;
                    continue;
                }

                // All remaining kinds are split wherever the nearest sliced edge changes slot.
                var runs = ProjectPath(pt, objectIndex, project: false);

                // Skin runs are passed to FdmSkinMinimum.MergeColorRuns, and its count is added to
                // the report.
                if (FdmSkinMinimum.IsSkin(pt.Kind))
                    solidAligned += FdmSkinMinimum.MergeColorRuns(runs, job.Settings.Nozzle, ct);
                foreach (var run in runs)
                    EmitWhole(run.Points, run.Kind, (byte)run.Slot, run.Width);
            }
            layers[i] = layer with { Paths = paths.ToArray() };
        }

        warnings.Add("Filamentvorschau: Außenwand-Normalprojektion auf eingefärbte Schnittkontur; Innenwände folgen Außenwänden. Deckflächen sind Näherungen. Infill übernimmt pro zusammenhängender Bahn genau einen wandgewichteten Filamentslot. Stützfilament Auto = häufigster Modellslot. Wechsel und Spülmengen werden anschließend geplant.");
        warnings.Add($"Farbkontinuität: {shortGaps} kurze alternierende Außenwand-Farbfragmente bis {job.Settings.Nozzle:F3} mm zusammengeführt (einschließlich Kontur-Naht).");
        warnings.Add($"Vollmaterial-Farbkontinuität: {solidAligned:N0} zu kurze Farbläufe an benachbarte Farbe angeschlossen; Geometrie erhalten, Außenwandfarben unverändert.");
        warnings.Add($"Infill-Farbzuordnung: {infillAssigned:N0} durchgehend einfarbige Bahnen; {infillWithoutWalls} Bahnen ohne Wandreferenz (Ersatz: eingefärbte Schnittkante).");
        // The slot is shown 1-based with a group of four and a position in it: slot 5 shows as 6,
        // group 2, position 2.
        warnings.Add($"Stützfilament: Slot {supportSlot + 1} (ACE {supportSlot / 4 + 1}, Fach {supportSlot % 4 + 1}) · {(job.Settings.SupportSlot >= 0 ? "manuell" : "automatisch")}");
        warnings.Add($"Filamentzuordnung: {sw.Elapsed.TotalSeconds:F2} s · {switches} Slotwechsel in aktueller, noch nicht optimierter Bahnfolge · {unassigned} unzugeordnete Bahnen.");
        // Lengths are summed in the path's units and reported divided by 1000, for slots with any
        // length.
        for (int s = 0; s < lengths.Length; s++)
            if (lengths[s] > 0)
                warnings.Add($"Fach {s + 1}: {lengths[s] / 1000.0:F2} m Bahnlänge (nicht Filamentverbrauch).");
        // Complete stays true only when no path was left unassigned.
        return job with { Layers = layers, Warnings = warnings.ToArray(), Complete = job.Complete && unassigned == 0 };

        // Emit one uniformly labelled final path and count slot changes and
        // path length per slot.
        void EmitWhole(Vector2[] pts, FdmPathKind kind, byte slot, double width = 0)
        {
            // Paths with fewer than two points are never emitted or measured.
            if (pts.Length < 2) return;
            paths.Add(new FdmPath(pts, kind, slot) { Width = width });
            // Switches are counted between consecutive emitted paths, across layer boundaries too,
            // because last is not reset per layer.
            if (last >= 0 && last != slot) switches++;
            last = slot;
            for (int j = 1; j < pts.Length; j++)
                lengths[slot] += Vector2.Distance(pts[j - 1], pts[j]);
        }

        // Splits a deposited path wherever the reconstructed slot changes.
        List<FdmPath> ProjectPath(FdmPath p, Index source, bool project = false)
        {
            // Samples each segment at n midpoints, spaced nozzle × 0.2 when projecting, otherwise
            // nozzle × 0.5, and never closer than 0.035. Example: a 2 mm segment with nozzle 0.4
            // and projection gives n = 25. Where two samples differ in slot, a bisection places
            // the boundary, and the run ends there.
            var s = new RunState
            {
                p = p, project = project, source = source,
                result = new List<FdmPath>(),
                run = new List<Vector2> { p.Points[0] },
                slotNow = -1,
                arc = null,
            };
            if (s.project)
            {
                // Cumulative length at each point, read by PointAt and Slot.
                s.arc = new double[s.p.Points.Length];
                for (int i = 1; i < s.arc.Length; i++)
                    s.arc[i] = s.arc[i - 1] + Vector2.Distance(s.p.Points[i - 1], s.p.Points[i]);
            }
            // A path whose first and last points coincide is closed; PointAt then wraps distances
            // around it.
            s.closed = s.p.Points[0] == s.p.Points[^1];
            for (int i = 1; i < s.p.Points.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var va = s.p.Points[i - 1]; var vb = s.p.Points[i];
                float length = Vector2.Distance(va, vb);
                // Zero-length segments are skipped; they have no direction to cast across.
                if (length <= 0) continue;
                var tangent = (vb - va) / length;
                s.a = va;
                s.b = vb;
                s.length = length;
                s.tangent = tangent;
                s.segment = i;
                int n = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.035, job.Settings.Nozzle * (s.project ? 0.2 : 0.5))));
                float lastT = 0.5f / n;
                // This last is the previous sample's slot inside the walk and hides Apply's last.
                int last = Slot(lastT, ref s);
                // The first sample of the path sets the opening slot, so no empty leading run is
                // produced.
                if (s.slotNow < 0) s.slotNow = last;
                // If the new segment's first sample differs from the open run, the boundary falls
                // on the segment's start vertex.
                EmitPoint(va, last, ref s);
                for (int j = 1; j < n; j++)
                {
                    if ((j & 0xff) == 0) ct.ThrowIfCancellationRequested();
                    float t = (j + .5f) / n;
                    int slot = Slot(t, ref s);
                    if (slot != last)
                    {
                        float u = lastT, v = t;
                        // u stays on the old slot and v on the new one; up to 12 halvings shrink
                        // the gap to 0.008 of length or less.
                        for (int k = 0; k < 12 && (v - u) * length > .008f; k++)
                        {
                            float m = (u + v) * .5f;
                            if (Slot(m, ref s) == last) u = m; else v = m;
                        }
                        // The boundary point ends the old run and also starts the new one.
                        EmitPoint(Vector2.Lerp(va, vb, (u + v) * .5f), slot, ref s);
                        last = slot;
                    }
                    lastT = t;
                }
                // The end vertex is appended without starting a new run.
                AppendPoint(vb, ref s);
            }
            // Flushes the last run; a run of a single point is dropped.
            if (s.slotNow >= 0 && s.run.Count >= 2) s.result.Add(s.p with { Points = s.run.ToArray(), Slot = s.slotNow });
            // Only projected walls get their short alternating fragments merged.
            if (s.project) shortGaps += CloseTinyGaps(s.result, s.p.Points[0] == s.p.Points[^1], job.Settings.Nozzle, ct);
            return s.result;
        }

        void AppendPoint(Vector2 v, ref RunState s)
        {
            // Keeps consecutive duplicate points out of a run.
            if (s.run[^1] != v) s.run.Add(v);
        }

        void EmitPoint(Vector2 v, int slot, ref RunState s)
        {
            if (s.slotNow != slot)
            {
                AppendPoint(v, ref s);
                // A finished run keeps the source path's other properties, such as kind and width,
                // and only changes points and slot.
                if (s.slotNow >= 0 && s.run.Count >= 2) s.result.Add(s.p with { Points = s.run.ToArray(), Slot = s.slotNow });
                s.run = new List<Vector2> { v };
                s.slotNow = slot;
            }
        }

        // Maps an arc distance to a point on the path; closed paths wrap modulo the total length,
        // open ones clamp. Example: arc [0, 3, 5] and distance 4 give insertion index 2, halfway
        // between points 1 and 2.
        Vector2 PointAt(double distance, ref RunState s)
        {
            var a = s.arc;
            double total = a[^1];
            if (s.closed && total > 0)
            {
                distance %= total;
                if (distance < 0) distance += total;
            }
            else distance = Math.Clamp(distance, 0, total);
            int i = Array.BinarySearch(a, distance);
            if (i >= 0) return s.p.Points[i];
            i = ~i;
            if (i <= 0) return s.p.Points[0];
            if (i >= a.Length) return s.p.Points[^1];
            return Vector2.Lerp(s.p.Points[i - 1], s.p.Points[i], (float)((distance - a[i - 1]) / (a[i] - a[i - 1])));
        }

        // Without projection the nearest edge decides. With projection the
        // chord over one nozzle width around the point gives the direction to
        // cast across, as long as it agrees with the segment; otherwise the
        // segment's own direction is used.
        byte Slot(float t, ref RunState s)
        {
            // When projecting, the chord from half a nozzle behind to half a nozzle ahead sets the
            // cast direction if it is within about 37 degrees of the segment (dot > 0.8), which
            // smooths the cast near corners; otherwise the segment direction is used. The cast
            // reaches 1.25 nozzles.
            var p = Vector2.Lerp(s.a, s.b, t);
            if (!s.project) return s.source.Nearest(p).Slot;
            double distance = s.arc[s.segment - 1] + s.length * t;
            double step = job.Settings.Nozzle * 0.5;
            var chord = PointAt(distance + step, ref s) - PointAt(distance - step, ref s);
            if (chord.LengthSquared() > 1e-12f)
            {
                chord = Vector2.Normalize(chord);
                if (Vector2.Dot(chord, s.tangent) > 0.8f)
                    return s.source.SurfaceSlot(p, chord, (float)(job.Settings.Nozzle * 1.25));
            }
            return s.source.SurfaceSlot(p, s.tangent, (float)(job.Settings.Nozzle * 1.25));
        }
    }
}
