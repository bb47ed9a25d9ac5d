/*
 * Recolours a copy of a mesh's per-face colour indices. The constructor pairs each triangle edge
 * with the single other triangle sharing it, and caches each face's area, unit normal and longest
 * edge. Run then uses that adjacency in a fixed order: it floods same-colour regions to find
 * protected details and absorbable islands, merges qualifying islands into their surrounding
 * region, collects unprotected border faces, and runs the smoothing stages chosen by mode over
 * that list. The colour array and region ids are shared state that every stage updates, so each
 * stage sees the edits of the stages before it.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Changed counts faces whose final colour differs from the input. BoundaryBefore and BoundaryAfter
/// sum the lengths of linked edges whose two faces differ in colour, before and after cleanup.
/// </summary>
public sealed record ColorCleanupResult(
    byte[] Colors,
    int Changed,
    int IslandFaces,
    int TipFaces,
    int ContourFaces,
    int SurfaceFaces,
    int ProtectedRegions,
    int CoarseBoundaryFaces,
    double BoundaryBefore,
    double BoundaryAfter);

public sealed class ColorCleanupPipeline
{
    private readonly Mesh mesh;
    /// <summary>
    /// A value of -1 marks an open, collapsed or over-shared edge; any other value is a half-edge
    /// index 3*face+edge, so the neighbour face is that value divided by 3.
    /// </summary>
    private readonly int[] links;
    /// <summary>
    /// Longest edge per face; border faces longer than the smoothing size are only counted, never
    /// smoothed.
    /// </summary>
    private readonly float[] diameter;
    private readonly float[] area;
    /// <summary>
    /// Degenerate faces get the zero vector, whose dot product of 0 falls below both positive
    /// thresholds, so every pair involving them counts as sharp.
    /// </summary>
    private readonly Vector3[] normals;
    private const float SharpCos = 0.70710678f;
    /// <summary>
    /// StrictCos is larger than SharpCos, so more neighbour pairs count as sharp under it and fewer
    /// faces qualify for recolouring.
    /// </summary>
    private const float StrictCos = 0.81915204f;

    // links[3f+e] ist die topologisch passende Gegenkante derselben Facettierung.
    public ColorCleanupPipeline(Mesh mesh, CancellationToken ct = default)
    {
        this.mesh = mesh;
        int count = mesh.Faces.Length;
        // checked makes an oversized face count throw OverflowException instead of wrapping to a
        // wrong array size.
        links = new int[checked(count * 3)];
        Array.Fill(links, -1);
        diameter = new float[count];
        area = new float[count];
        normals = new Vector3[count];
        var edges = new Dictionary<ulong, int>();
        for (int f = 0; f < count; f++)
        {
            if ((f & 1023) == 0) ct.ThrowIfCancellationRequested();
            var face = mesh.Faces[f];
            var a = mesh.Vertices[face.A]; var b = mesh.Vertices[face.B]; var c = mesh.Vertices[face.C];
            var faceNormal = Vector3.Cross(b - a, c - a);
            float twiceArea = faceNormal.Length();
            area[f] = twiceArea * 0.5f;
            normals[f] = twiceArea > 0 ? faceNormal / twiceArea : Vector3.Zero;
            diameter[f] = MathF.Max(Vector3.Distance(a, b), MathF.Max(Vector3.Distance(b, c), Vector3.Distance(c, a)));
            Link(face.A, face.B, 3 * f); Link(face.B, face.C, 3 * f + 1); Link(face.C, face.A, 3 * f + 2);
        }
        ct.ThrowIfCancellationRequested();

        // Pairs half-edges by their unordered vertex pair, ignoring winding. The first half-edge
        // is stored and the second is linked to it both ways. A third face on the same edge
        // unlinks the pair and stores -1, so every later face on that edge stays unlinked as well.
        void Link(int a, int b, int half)
        {
            // Collapsed edges never link, and the smaller index is packed high so A-B and B-A give
            // the same key.
            if (a == b) return; ulong key = ((ulong)(uint)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
            if (!edges.TryGetValue(key, out int previous)) { edges.Add(key, half); return; }
            if (previous < 0) return;
            if (links[previous] >= 0)
            {
                links[links[previous]] = -1; links[previous] = -1; edges[key] = -1; return;
            }
            // Two edges of the same face with one vertex pair also poison the key instead of
            // linking the face to itself.
            if (previous / 3 == half / 3) { edges[key] = -1; return; }
            links[previous] = half; links[half] = previous;
        }
    }

    private float EdgeLength(int face, int edge)
    {
        var abc = mesh.Faces[face];
        return edge switch
        {
            0 => Vector3.Distance(mesh.Vertices[abc.A], mesh.Vertices[abc.B]),
            1 => Vector3.Distance(mesh.Vertices[abc.B], mesh.Vertices[abc.C]),
            _ => Vector3.Distance(mesh.Vertices[abc.C], mesh.Vertices[abc.A]),
        };
    }

    private int Neighbor(int face, int edge)
    {
        int other = links[3 * face + edge];
        return other < 0 ? -1 : other / 3;
    }

    private bool Sharp(int a, int b, float cos) => Vector3.Dot(normals[a], normals[b]) < cos;

    public ColorCleanupResult Run(byte[] source, int mode, float size, bool protectDetails = true,
        CancellationToken ct = default)
    {
        // Colours must be below 8 because totals has exactly eight slots.
        if (source.Length != mesh.Faces.Length || source.Any(c => c >= Palette.Size) ||
            !float.IsFinite(size) || size <= 0 || mode is < 0 or > 4)
            throw new ArgumentException("Ungültige Farboptimierungsparameter.");
        var colors = (byte[])source.Clone();
        int count = colors.Length;
        // A region id is the lowest face index in its component, because the scan runs upward and
        // stamps `first` on every face it reaches.
        var region = new int[count];
        Array.Fill(region, -1);
        var protectedRegion = new bool[count];
        // Used as a FIFO queue; after a flood, stack[0..used) lists exactly that component's
        // faces, and the next component overwrites it.
        var stack = new int[count];
        var totals = new int[8];
        foreach (byte color in source) totals[color]++;
        var islands = new List<Island>();
        int protectedRegions = 0;
        bool islandAllowed = mode is 0 or 4;
        for (int first = 0; first < count; first++)
        {
            if ((first & 1023) == 0) ct.ThrowIfCancellationRequested();
            if (region[first] >= 0) continue;
            byte color = source[first]; int pointer = 0, used = 1, largest = first;
            stack[0] = first; region[first] = first;
            var bounds = (Lo: new Vector3(float.PositiveInfinity), Hi: new Vector3(float.NegativeInfinity));
            // externalOnly survives only if the region is closed, touches exactly one other
            // colour, and has no sharp border to it; neighborColor records that colour.
            double componentArea = 0; int neighborColor = -1; bool externalOnly = true;
            while (pointer < used)
            {
                if ((pointer & 1023) == 0) ct.ThrowIfCancellationRequested();
                int f = stack[pointer++]; componentArea += area[f]; if (area[f] > area[largest]) largest = f;
                var face = mesh.Faces[f];
                Grow(mesh.Vertices[face.A], ref bounds); Grow(mesh.Vertices[face.B], ref bounds); Grow(mesh.Vertices[face.C], ref bounds);
                for (int e = 0; e < 3; e++)
                {
                    int other = Neighbor(f, e);
                    if (other < 0) { externalOnly = false; continue; }
                    if (source[other] == color)
                    {
                        if (region[other] < 0) { region[other] = first; stack[used++] = other; }
                    }
                    else { if (Sharp(f, other, SharpCos)) externalOnly = false; if (neighborColor < 0) neighborColor = source[other]; else if (neighborColor != source[other]) externalOnly = false; }
                }
            }
            float extent = (bounds.Hi - bounds.Lo).Length();
            // Example: with size 2, a region counts as small if it has at most 12 faces or its box
            // diagonal is at most 3.
            bool smallDetail = used <= 12 || extent <= size * 1.5f;
            if (protectDetails && smallDetail) { protectedRegions++; for (int i = 0; i < used; i++) protectedRegion[stack[i]] = true; }
            else protectedRegion[largest] = true;
            // A single face with a diagonal of at most 0.3 (for size 2), whose colour also appears
            // elsewhere.
            bool singleTinyFace = used == 1 && extent <= size * 0.15f && totals[color] > 1;
            // The area of a circle with diameter size; for size 2 this is about 3.14.
            double maxArea = Math.PI * size * size / 4;
            // With protectDetails, only single tiny faces pass. The face list is copied because
            // the stack is reused for the next region.
            if (islandAllowed && externalOnly && neighborColor >= 0 && extent <= size && componentArea <= maxArea
                && (!protectDetails || singleTinyFace))
                islands.Add(new Island(stack.AsSpan(0, used).ToArray(), (byte)neighborColor));
        }
        int islandResult = 0;
        foreach (var island in islands)
        {
            ct.ThrowIfCancellationRequested();
            int onlyRegion = -1; bool areaAllowed = true;
            // The checks below use the current colours, since earlier merges may already have
            // changed this island or its neighbours.
            byte actual = colors[island.Faces[0]];
            // Skips any merge that would remove every remaining face of a colour.
            if (protectDetails && totals[actual] <= island.Faces.Length) continue;
            foreach (int f in island.Faces)
            {
                if (colors[f] != actual) { areaAllowed = false; break; }
                for (int edge = 0; edge < 3; edge++)
                {
                    int other = Neighbor(f, edge);
                    if (other < 0) { areaAllowed = false; break; }
                    // Neighbours in the island's own region are interior. Every other neighbour
                    // must have the target colour and belong to one single region.
                    if (region[other] == region[f]) continue;
                    if (colors[other] != island.Target) { areaAllowed = false; break; }
                    if (onlyRegion < 0) onlyRegion = region[other];
                    else if (onlyRegion != region[other]) { areaAllowed = false; break; }
                }
                if (!areaAllowed) break;
            }
            if (!areaAllowed || onlyRegion < 0) continue;
            totals[actual] -= island.Faces.Length; totals[island.Target] += island.Faces.Length;
            // Joined faces take that region's id so later same-region tests treat them as part of
            // it; the protected flag keeps them out of the smoothing list.
            foreach (int f in island.Faces) { colors[f] = island.Target; region[f] = onlyRegion; protectedRegion[f] = true; islandResult++; }
        }

        var boundary = new List<int>();
        var eligible = new bool[count];
        int coarseBoundary = 0;
        for (int f = 0; f < count; f++)
        {
            if ((f & 1023) == 0) ct.ThrowIfCancellationRequested();
            bool visibleCut = false; bool edgeClosed = true;
            // Uses source colours, so borders as they were before island merging decide which
            // faces are candidates.
            for (int e = 0; e < 3; e++) { int other = Neighbor(f, e); if (other < 0) edgeClosed = false; else visibleCut |= source[other] != source[f]; }
            if (!visibleCut) continue;
            // Coarse faces are counted even if protected; only finer, fully linked and unprotected
            // faces become eligible.
            if (diameter[f] > size) coarseBoundary++;
            else if (edgeClosed && !protectedRegion[f]) { boundary.Add(f); eligible[f] = true; }
        }
        int surfaceFaces = 0, tipFaces = 0, contourFaces = 0;
        // Mode 4 runs island merging plus all three stages, in the order 1, 2, 3.
        if (mode is 1 or 4) tipFaces = RemoveZigZagBands(2, SharpCos, 0.2f) + RemoveNarrowTransitions(2, SharpCos, 0.15f);
        if (mode is 2 or 4) contourFaces = RemoveZigZagBands(4, SharpCos, 0.02f) + RemoveNarrowTransitions(2, SharpCos, 0.02f) + RemoveZigZagBands(2, SharpCos, 0.02f);
        if (mode is 3 or 4) surfaceFaces = RemoveZigZagBands(3, StrictCos, 0.01f);
        int changed = 0; double before = 0, after = 0;
        for (int f = 0; f < count; f++)
        {
            if ((f & 1023) == 0) ct.ThrowIfCancellationRequested();
            if (colors[f] != source[f]) changed++;
            for (int e = 0; e < 3; e++)
            {
                // Skips unlinked edges, and visits each shared edge only from its lower-index
                // face, so no length is counted twice.
                int other = Neighbor(f, e); if (other <= f) continue;
                if (source[f] == source[other] && colors[f] == colors[other]) continue;
                float len = EdgeLength(f, e); if (source[f] != source[other]) before += len;
                if (colors[f] != colors[other]) after += len;
            }
        }
        // The mode 1, 2 and 3 stage counts fill TipFaces, ContourFaces and SurfaceFaces
        // respectively.
        return new ColorCleanupResult(colors, changed, islandResult, tipFaces, contourFaces, surfaceFaces, protectedRegions, coarseBoundary, before, after);

        // Zwei benachbarte gleichfarbige Randfacetten innerhalb der Glättungsgröße übernehmen gemeinsam
        // die umgebende Farbe, wenn ihnen nur eine eigene Kante bleibt und die fremden Kanten überwiegen.
        int RemoveNarrowTransitions(int passes, float cos, float gain)
        {
            int changed = 0;
            for (int pass = 0; pass < passes; pass++)
            {
                int passChanged = 0;
                for (int n = 0; n < boundary.Count; n++)
                {
                    if ((n & 511) == 0) ct.ThrowIfCancellationRequested();
                    int first = boundary[n]; byte own = colors[first];
                    for (int e = 0; e < 3; e++)
                    {
                        // Each pair is tried once, from its lower-index face. Both faces must be
                        // eligible and share colour and region, with no sharp fold between them.
                        int second = Neighbor(first, e); if (second <= first || !eligible[second] || colors[second] != own || region[second] != region[first] || Sharp(first, second, cos)) continue;
                        var firstFace = mesh.Faces[first]; var secondFace = mesh.Faces[second];
                        var bounds = (Lo: Vector3.Min(mesh.Vertices[firstFace.A], mesh.Vertices[firstFace.B]),
                            Hi: Vector3.Max(mesh.Vertices[firstFace.A], mesh.Vertices[firstFace.B]));
                        Grow(mesh.Vertices[firstFace.C], ref bounds);
                        Grow(mesh.Vertices[secondFace.A], ref bounds); Grow(mesh.Vertices[secondFace.B], ref bounds); Grow(mesh.Vertices[secondFace.C], ref bounds);
                        // The diagonal of the box around all six vertices must fit within size.
                        if ((bounds.Hi - bounds.Lo).Length() > size) continue;
                        int target = -1, targetRegion = -1, ownEdges = 0, otherEdges = 0; float ownLength = 0, otherLength = 0; bool allow = true;
                        AddPair(first, second, ref target, ref targetRegion, ref ownEdges, ref otherEdges, ref ownLength, ref otherLength, ref allow);
                        if (allow) AddPair(second, first, ref target, ref targetRegion, ref ownEdges, ref otherEdges, ref ownLength, ref otherLength, ref allow);
                        // Of the four outer edges, exactly one must keep the own colour and three
                        // must face the target. Example: gain 0.15, own edge 1.0, foreign edges
                        // summing 1.2; 1.2 > 1.15, so the pair is recoloured.
                        if (!allow || target < 0 || ownEdges != 1 || otherEdges != 3 || otherLength <= ownLength * (1 + gain) + 1e-6f) continue;
                        // Leaves the edge loop because first's colour has changed and `own` is
                        // stale.
                        colors[first] = colors[second] = (byte)target; region[first] = region[second] = targetRegion; passChanged += 2; break;
                    }

                    // Walks the two outer edges of f, skipping the shared edge. It rejects open or
                    // sharp edges, own-colour neighbours from another region, and foreign
                    // neighbours that disagree on colour or region.
                    void AddPair(int f, int other, ref int target, ref int targetRegion, ref int ownEdges,
                        ref int otherEdges, ref float ownLength, ref float otherLength, ref bool allow)
                    {
                        for (int e = 0; e < 3; e++)
                        {
                            int next = Neighbor(f, e); if (next == other) continue;
                            if (next < 0 || Sharp(f, next, cos)) { allow = false; return; }
                            float len = EdgeLength(f, e);
                            if (colors[next] == own)
                            {
                                if (region[next] != region[first]) { allow = false; return; }
                                ownEdges++; ownLength += len;
                            }
                            else
                            {
                                if (target >= 0 && (target != colors[next] || targetRegion != region[next])) { allow = false; return; }
                                target = colors[next]; targetRegion = region[next]; otherEdges++; otherLength += len;
                            }
                        }
                    }
                }
                changed += passChanged;
                // Stops early after a pass with no change. The total counts recolour operations,
                // and a face may change again in a later pass.
                if (passChanged == 0) break;
            }
            return changed;
        }

        // Eine Randfacette mit genau einer eigenen und zwei fremden Kanten derselben Zielregion übernimmt
        // deren Farbe, wenn die fremden Kanten deutlich länger sind.
        int RemoveZigZagBands(int passes, float cos, float minRelativeGain)
        {
            int changed = 0;
            for (int pass = 0; pass < passes; pass++)
            {
                int passChanged = 0;
                for (int n = 0; n < boundary.Count; n++)
                {
                    if ((n & 511) == 0) ct.ThrowIfCancellationRequested();
                    // Odd passes walk the list backwards, so faces decide after their neighbours
                    // on the other side have been updated.
                    int f = boundary[(pass % 2 == 0) ? n : boundary.Count - 1 - n];
                    byte own = colors[f]; int target = -1, targetRegion = -1, ownEdges = 0, otherEdges = 0;
                    float ownLength = 0, otherLength = 0; bool allow = true;
                    for (int e = 0; e < 3; e++)
                    {
                        int other = Neighbor(f, e);
                        if (other < 0 || Sharp(f, other, cos)) { allow = false; break; }
                        float len = EdgeLength(f, e);
                        if (colors[other] == own)
                        {
                            if (region[other] != region[f]) { allow = false; break; }
                            ownEdges++; ownLength += len;
                        }
                        else
                        {
                            if (target >= 0 && (target != colors[other] || region[other] != targetRegion)) { allow = false; break; }
                            target = colors[other]; targetRegion = region[other]; otherEdges++; otherLength += len;
                        }
                    }
                    // Example: gain 0.2, own edge 1.0, foreign edges 0.7 each; 1.4 > 1.2
                    // recolours, but at 0.55 each, 1.1 fails.
                    if (!allow || target < 0 || ownEdges != 1 || otherEdges != 2 ||
                        otherLength <= ownLength * (1 + minRelativeGain) + 1e-6f) continue;
                    // Updating the region keeps the same-region tests of later faces consistent
                    // with the new colour.
                    colors[f] = (byte)target; region[f] = targetRegion; passChanged++;
                }
                changed += passChanged;
                if (passChanged == 0) break;
            }
            return changed;
        }
    }

    /// <summary>
    /// Widens an axis-aligned box; starting from infinite Lo and negative-infinite Hi, the first
    /// point sets both corners.
    /// </summary>
    private static void Grow(Vector3 value, ref (Vector3 Lo, Vector3 Hi) bounds)
    {
        bounds.Lo = Vector3.Min(bounds.Lo, value); bounds.Hi = Vector3.Max(bounds.Hi, value);
    }

    /// <summary>
    /// Target is the single neighbouring colour found during the flood; Faces is an owned copy of
    /// that region's faces.
    /// </summary>
    private sealed record Island(int[] Faces, byte Target);
}
