/*
 * Builds tree supports as two passes over a stack of per-layer occupancy grids. The first pass
 * walks from the top layer down, carrying a list of Branch values. Each layer pairs branches,
 * seeds new tips under contact cells, moves branches sideways and grows them, merges overlapping
 * ones, and records each survivor as a Node linked to the nodes above it. The second pass walks
 * from the bed up and keeps only nodes whose chain reaches a root. It turns each group of touching
 * disks into outline, bridge, ring or hatch segments, and each layer's segments become the backing
 * tested by the layer above. Branches that cannot be placed or landed, tips that cannot be seeded,
 * and groups that produce no fill are all counted in the unresolved output.
 */
using System.Numerics;

namespace DorlaLix.Core;

internal static class TreeSupportPreview
{
    /// <summary>
    /// Convenience entry that uses the built-in grid clearance test, because it passes no clearance
    /// callback.
    /// </summary>
    public static LayerSegment[][]? Build(
        bool[][] masks, bool[][] contacts, int w, int h, float x0, float y0, float step,
        PrintSettings s, CancellationToken ct, out int unresolved, float bedWidth, float bedDepth) =>
        BuildWithClearance(masks, contacts, w, h, x0, y0, step, s, ct, out unresolved, bedWidth, bedDepth, null);

    /// <summary>
    /// Returns null whenever the token is cancelled. Otherwise it returns one segment array per
    /// mask layer. masks[layer] and contacts[layer] are row-major w×h grids whose cell (x, y) is at
    /// index y * w + x, with cell origin (x0, y0) and cell size step.
    /// </summary>
    internal static LayerSegment[][]? BuildWithClearance(
        bool[][] masks, bool[][] contacts, int w, int h, float x0, float y0, float step,
        PrintSettings s, CancellationToken ct, out int unresolved, float bedWidth, float bedDepth,
        Func<int, Vector2, float, bool>? clearance, Func<int, Vector2, bool>? modelBacked = null,
        float hollowTipScale = 0.8f, bool[][]? bondedContacts = null)
    {
        unresolved = 0;
        int failed = 0;
        var result = new LayerSegment[masks.Length][];
        var active = new List<Branch>();
        var nodes = new List<Node>();
        var roots = new List<int>();
        float nozzle = (float)s.Nozzle;
        // Caps how far a branch may shift sideways per layer. With Layer 0.2 and Nozzle 0.4 this
        // is min(0.16, 0.112) = 0.112.
        float maxMove = Math.Min((float)s.Layer * 0.8f, nozzle * 0.28f);
        float minRadius = nozzle * hollowTipScale;
        float strength = Math.Clamp(s.TreeStrengthPercent, 50, 150) / 100f;
        // With strength 1 and step 1 the cap is max(0.32, 4) = 4, so maxRadius is never below 4 ×
        // strength.
        float maxRadius = Math.Max(nozzle * 0.8f, Math.Max(4f, step * 3.4f) * strength);
        // The eight compass directions, diagonals included at unit length, used for nudging tips
        // and placing branches.
        Vector2[] directions =
        [
            new(1f, 0f), new(-1f, 0f), new(0f, 1f), new(0f, -1f),
            new(0.7071f, 0.7071f), new(-0.7071f, 0.7071f), new(0.7071f, -0.7071f), new(-0.7071f, -0.7071f)
        ];

        // World-space centre of grid cell (x, y).
        Vector2 Center(int x, int y) => new(x0 + (x + 0.5f) * step, y0 + (y + 0.5f) * step);

        // For example, in the non-hollow branch with Nozzle 0.4 and scale 0.8, minRadius is 0.32.
        // Load 4 at age 0 gives growth 0.4·0.8·(2−1) = 0.32, so the radius is 0.64 at strength 1.
        // The result always lies within [minRadius, maxRadius].
        float RadiusFor(int load, float age = 0f)
        {
            if (s.HollowMode)
            {
                float hollow = minRadius * MathF.Sqrt(load) + Math.Min(age * 0.025f, 0.45f);
                // When strength is not 1, only the growth above minRadius is scaled.
                return Math.Clamp(strength == 1f ? hollow : minRadius + (hollow - minRadius) * strength, minRadius, maxRadius);
            }
            float growth = nozzle * 0.48f * MathF.Sqrt(Math.Max(0f, age / nozzle)) + nozzle * 0.8f * (MathF.Sqrt(load) - 1f);
            return Math.Clamp(minRadius + growth * strength, minRadius, maxRadius);
        }

        // Once a branch has been placed with a radius, that stored radius wins over the formula.
        float RadiusOf(Branch branch) => branch.ActualRadius > 0f ? branch.ActualRadius : RadiusFor(branch.Load, branch.Age);

        // Tests whether a disk of radius r, padded by half a nozzle, fits at p on this layer. It
        // fails if the padded disk leaves the bed or the grid. The custom callback, when given,
        // replaces the cell scan.
        bool Clear(int layer, Vector2 p, float r)
        {
            if (layer < 0) return false;
            float reach = r + nozzle * 0.5f;
            if (p.X < reach || p.Y < reach || p.X + reach > bedWidth || p.Y + reach > bedDepth) return false;
            int minX = (int)MathF.Floor((p.X - reach - x0) / step);
            int maxX = (int)MathF.Floor((p.X + reach - x0) / step);
            int minY = (int)MathF.Floor((p.Y - reach - y0) / step);
            int maxY = (int)MathF.Floor((p.Y + reach - y0) / step);
            if (minX < 0 || minY < 0 || maxX >= w || maxY >= h) return false;
            if (clearance != null) return clearance(layer, p, reach);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    if (!masks[layer][y * w + x]) continue;
                    var cell = Center(x, y);
                    // dx and dy give the gap from p to the nearest point of the cell square, so a
                    // cell whose square edge lies within reach blocks the spot even if its centre
                    // is farther away.
                    float dx = Math.Max(0f, Math.Abs(p.X - cell.X) - step * 0.5f);
                    float dy = Math.Max(0f, Math.Abs(p.Y - cell.Y) - step * 0.5f);
                    if (dx * dx + dy * dy <= reach * reach) return false;
                }
            }
            return true;
        }

        // A branch that cannot be placed may still end on the model below. The "Nur Druckbett"
        // setting disables this.
        bool Landed(int layer, Branch branch)
        {
            if (s.Supports == "Nur Druckbett" || layer < 0) return false;
            // With a callback, the branch is landed if its centre is backed or if every sampled
            // point on its rim ring is backed.
            if (modelBacked != null)
                return modelBacked(layer, branch.P) ||
                    TreeSupportFoundation.Ring(branch.P, RadiusOf(branch), nozzle).All(e => modelBacked(layer, e.A));
            int cx = (int)MathF.Floor((branch.P.X - x0) / step);
            int cy = (int)MathF.Floor((branch.P.Y - y0) / step);
            return cx >= 0 && cx < w && cy >= 0 && cy < h && masks[layer][cy * w + cx];
        }

        // Top-down pass. The active list holds the branches carried from the layer above.
        for (int layer = masks.Length - 1; layer >= 0; layer--)
        {
            if (ct.IsCancellationRequested) return null;
            var next = new List<Branch>();

            // Pair each branch with its nearest partner that it can meet halfway.
            var partner = new int[active.Count];
            Array.Fill(partner, -1);
            // Heavier branches choose partners first. The position tie-breaks make the order
            // deterministic.
            var order = Enumerable.Range(0, active.Count)
                .OrderByDescending(index => active[index].Load)
                .ThenBy(index => active[index].P.X)
                .ThenBy(index => active[index].P.Y);
            foreach (int i in order)
            {
                if (partner[i] >= 0) continue;
                // Only partners closer than 10 cell widths are considered, and only when the
                // midpoint is clear for the thinner of the two.
                float best = step * step * 100f;
                int match = -1;
                for (int j = 0; j < active.Count; j++)
                {
                    if (i == j || partner[j] >= 0) continue;
                    float distance = Vector2.DistanceSquared(active[i].P, active[j].P);
                    if (distance < best &&
                        Clear(layer, (active[i].P + active[j].P) * 0.5f, Math.Min(RadiusOf(active[i]), RadiusOf(active[j]))))
                    {
                        best = distance;
                        match = j;
                    }
                }
                if (match >= 0)
                {
                    partner[i] = match;
                    // Pairing is mutual, so each branch appears in at most one pair.
                    partner[match] = i;
                }
            }

            // Seed new tips below contact cells.
            if (layer + 1 < masks.Length)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int cell = y * w + x;
                        // Tips are seeded from contacts two layers up, or from bonded contacts one
                        // layer up.
                        if (!(layer + 2 < masks.Length && contacts[layer + 2][cell] ||
                              bondedContacts != null && bondedContacts[layer + 1][cell])) continue;
                        var p = Center(x, y);
                        float tip = RadiusFor(1);
                        if (!Clear(layer, p, tip))
                        {
                            // If the tip is blocked at the cell centre, the code first tries a
                            // short nudge. It then tries rings at 0.5, 0.75, 1.0 and 1.25 steps.
                            bool moved = false;
                            foreach (var direction in directions)
                            {
                                var candidate = p + direction * Math.Min(step * 0.3f, nozzle * 0.8f);
                                if (Clear(layer, candidate, tip))
                                {
                                    p = candidate;
                                    moved = true;
                                    break;
                                }
                            }
                            if (!moved)
                            {
                                for (float distance = step * 0.5f; distance <= step * 1.25f && !moved; distance += step * 0.25f)
                                {
                                    foreach (var direction in directions)
                                    {
                                        var candidate = p + direction * distance;
                                        if (!Clear(layer, candidate, tip)) continue;
                                        int cx = (int)MathF.Floor((candidate.X - x0) / step);
                                        int cy = (int)MathF.Floor((candidate.Y - y0) / step);
                                        // A ring candidate is accepted only if its own cell has
                                        // the same mask value as the contact's cell.
                                        if (cx >= 0 && cx < w && cy >= 0 && cy < h && masks[layer][cy * w + cx] == masks[layer][cell])
                                        {
                                            p = candidate;
                                            moved = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (!moved)
                            {
                                failed++;
                                continue;
                            }
                        }
                        // The tip is skipped if an existing branch lies within about 0.89 steps or
                        // a new tip lies within 1.5 steps, so contacts do not crowd each other.
                        if (!active.Any(other => Vector2.DistanceSquared(other.P, p) < step * step * 0.8f) &&
                            !next.Any(other => Vector2.DistanceSquared(other.P, p) < step * step * 2.25f))
                        {
                            next.Add(new Branch(p, 1));
                        }
                    }
                }
            }

            // Fallback order: the preferred spot, then staying put, then the first direction at
            // full maxMove that fits.
            bool Place(Vector2 from, Vector2 preferred, float radius, out Vector2 at)
            {
                at = preferred;
                if (Clear(layer, at, radius)) return true;
                if (Clear(layer, from, radius))
                {
                    at = from;
                    return true;
                }
                foreach (var direction in directions)
                {
                    var candidate = from + direction * maxMove;
                    if (Clear(layer, candidate, radius))
                    {
                        at = candidate;
                        return true;
                    }
                }
                return false;
            }

            // Move every branch one layer down, growing it where there is room.
            for (int i = 0; i < active.Count; i++)
            {
                if (ct.IsCancellationRequested) return null;
                var branch = active[i];
                var target = branch.P;
                // A paired branch heads toward the pair midpoint, at most maxMove per layer.
                if (partner[i] >= 0) target = (branch.P + active[partner[i]].P) * 0.5f;
                var delta = target - branch.P;
                var move = delta.LengthSquared() > 1e-9f ? Vector2.Normalize(delta) * Math.Min(maxMove, delta.Length()) : Vector2.Zero;
                var preferred = branch.P + move;
                float current = RadiusOf(branch);
                // Growth is limited to 0.07 nozzle per layer, and a branch never shrinks here.
                float radius = Math.Max(current, Math.Min(RadiusFor(branch.Load, branch.Age + (float)s.Layer), current + nozzle * 0.07f));
                bool placed = Place(branch.P, preferred, radius, out var position);
                // On failure the code retries at the current radius. After that it retries at a
                // radius shrunk by 0.07 nozzle (never below minRadius) without moving.
                if (!placed)
                {
                    radius = current;
                    placed = Place(branch.P, preferred, radius, out position);
                }
                if (!placed)
                {
                    radius = Math.Max(minRadius, current - nozzle * 0.07f);
                    placed = Place(branch.P, branch.P, radius, out position);
                }
                if (placed)
                    next.Add(new Branch(position, branch.Load, position - branch.P, branch.Age + (float)s.Layer, -1, [branch.Id], radius));
                else if (Landed(layer, branch))
                    roots.Add(branch.Id);
                else
                    failed++;
            }

            // Merge overlapping branches.
            var merged = new List<Branch>();
            // Greedy merge in list order: each branch joins the first merged entry it overlaps
            // with, if the result fits.
            foreach (var branch in next)
            {
                bool joined = false;
                for (int j = 0; j < merged.Count; j++)
                {
                    var other = merged[j];
                    float reach = RadiusOf(other) + RadiusOf(branch);
                    if (Vector2.DistanceSquared(other.P, branch.P) > reach * reach) continue;
                    int load = other.Load + branch.Load;
                    float age = Math.Max(other.Age, branch.Age);
                    var center = (other.P + branch.P) * 0.5f;
                    int[] upper = (other.Upper ?? Array.Empty<int>()).Concat(branch.Upper ?? Array.Empty<int>()).ToArray();
                    // The merged radius must enclose both disks and every upper node's disk,
                    // measured from the midpoint.
                    float radius = Math.Max(Vector2.Distance(center, other.P) + RadiusOf(other), Vector2.Distance(center, branch.P) + RadiusOf(branch));
                    foreach (int id in upper)
                        radius = Math.Max(radius, Vector2.Distance(center, nodes[id].P) + nodes[id].Radius);
                    // A merge is rejected if it exceeds maxRadius, grows more than 0.38 nozzle
                    // beyond the larger input, or is not clear.
                    if (radius > maxRadius || radius > Math.Max(RadiusOf(other), RadiusOf(branch)) + nozzle * 0.38f ||
                        !Clear(layer, center, radius)) continue;
                    // Velocity becomes the load-weighted average of the two.
                    merged[j] = new Branch(center, load, (other.Velocity * other.Load + branch.Velocity * branch.Load) / load, age, -1, upper, radius);
                    joined = true;
                    break;
                }
                if (!joined) merged.Add(branch);
            }

            // Record nodes; on the bed layer try to widen the foot.
            for (int j = 0; j < merged.Count; j++)
            {
                var branch = merged[j];
                float radius = RadiusOf(branch);
                float foot = radius;
                // Only on layer 0 does the foot flare. It starts at radius + max(3, 1.5·radius)
                // and steps down by a quarter nozzle until a clear size is found. If none is
                // found, the foot keeps the branch radius.
                for (float flare = layer == 0 ? radius + Math.Max(3f, radius * 1.5f) : radius; flare > radius; flare -= nozzle * 0.25f)
                {
                    if (Clear(layer, branch.P, flare))
                    {
                        foot = flare;
                        break;
                    }
                }
                int id = nodes.Count;
                nodes.Add(new Node(layer, branch.P, radius, foot, branch.Upper ?? Array.Empty<int>()));
                // Stamping the node index into the branch makes the next layer's Upper links point
                // at this node.
                merged[j] = branch with { Id = id };
                if (layer == 0) roots.Add(id);
            }
            active = merged;
        }

        var layerLines = new List<LayerSegment>[masks.Length];
        for (int i = 0; i < layerLines.Length; i++) layerLines[i] = new List<LayerSegment>();
        // Depth-first walk from roots along Upper links. It records each reachable node's lower
        // neighbour in parent and buckets the node by layer. Unreachable nodes are never drawn.
        var visited = new bool[nodes.Count];
        var parent = Enumerable.Repeat(-1, nodes.Count).ToArray();
        var rootIds = new HashSet<int>(roots);
        var pending = new Stack<int>(roots);
        var byLayer = Enumerable.Range(0, masks.Length).Select(_ => new List<int>()).ToArray();
        while (pending.Count > 0)
        {
            if (ct.IsCancellationRequested) return null;
            int id = pending.Pop();
            if (id < 0 || visited[id]) continue;
            visited[id] = true;
            byLayer[nodes[id].Layer].Add(id);
            foreach (int up in nodes[id].Upper)
            {
                parent[up] = id;
                pending.Push(up);
            }
        }

        var accepted = new bool[nodes.Count];
        // lower holds the segments accepted on the layer below. It starts empty for layer 0.
        var lower = new TreeSupportFoundation.Backing(Array.Empty<LayerSegment>(), nozzle, 0.43f);
        for (int k = 0; k < layerLines.Length; k++)
        {
            if (ct.IsCancellationRequested) return null;
            // Because layers are processed from the bed up, a node is kept only if it is a root or
            // its lower neighbour was already accepted.
            int[] ids = byLayer[k].Where(id => rootIds.Contains(id) || parent[id] >= 0 && accepted[parent[id]]).ToArray();
            if (ids.Length == 0)
            {
                // An empty layer leaves nothing underneath, so the layer above it can rely only on
                // the model.
                lower = new TreeSupportFoundation.Backing(Array.Empty<LayerSegment>(), nozzle, 0.43f);
                continue;
            }
            var disks = ids.Select(id => new TreeSupportFoundation.Disk(nodes[id].P, nodes[id].Foot)).ToArray();
            foreach (int[] group in TreeSupportFoundation.Groups(disks, ct))
            {
                int[] members = group.Select(i => ids[i]).ToArray();
                var circles = group.Select(i => disks[i]).ToArray();
                bool allowModel = s.Supports != "Nur Druckbett";

                // Reads the layer below, k − 1, because support for layer k must come from beneath
                // it.
                bool ModelAt(Vector2 p)
                {
                    if (!allowModel || k == 0) return false;
                    if (modelBacked != null) return modelBacked(k - 1, p);
                    int cx = (int)MathF.Floor((p.X - x0) / step);
                    int cy = (int)MathF.Floor((p.Y - y0) / step);
                    return cx >= 0 && cx < w && cy >= 0 && cy < h && masks[k - 1][cy * w + cx];
                }

                bool Supported(Vector2 p) => k == 0 || lower.Contains(p) || ModelAt(p);

                // When model support is disabled, coverage comes only from the backing below.
                // Otherwise each segment is sampled every 0.1 nozzle, so a 2 mm segment at Nozzle
                // 0.4 gives 50 intervals and 51 points, each of which must be supported.
                bool Covered(LayerSegment[] segments)
                {
                    if (k == 0) return true;
                    if (!allowModel) return lower.Covers(segments, ct);
                    foreach (var e in segments)
                    {
                        ct.ThrowIfCancellationRequested();
                        int samples = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(e.A, e.B) / (nozzle * 0.1f)));
                        for (int i = 0; i <= samples; i++)
                            if (!Supported(Vector2.Lerp(e.A, e.B, (float)i / samples))) return false;
                    }
                    return true;
                }

                // Vertical hatching swaps X and Y before and after UnionChords, so one horizontal
                // routine serves both orientations.
                LayerSegment[] Hatch(bool vertical)
                {
                    var source = vertical
                        ? circles.Select(d => new TreeSupportFoundation.Disk(new Vector2(d.Center.Y, d.Center.X), d.Radius)).ToArray()
                        : circles;
                    var kept = new List<LayerSegment>();
                    foreach (var chord in TreeSupportFoundation.UnionChords(source, nozzle, ct))
                    {
                        var line = vertical ? new LayerSegment(new Vector2(chord.A.Y, chord.A.X), new Vector2(chord.B.Y, chord.B.X)) : chord;
                        if (Covered([line]))
                        {
                            kept.Add(line);
                            continue;
                        }
                        int samples = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(line.A, line.B) / (nozzle * 0.1f)));
                        int start = -1;
                        // This collects runs of supported samples. A run closes at the first
                        // unsupported sample (ending one sample earlier) or at the last sample.
                        // Runs shorter than 0.45 nozzle or not covered are dropped.
                        for (int i = 0; i <= samples; i++)
                        {
                            bool ok = Supported(Vector2.Lerp(line.A, line.B, (float)i / samples));
                            if (ok && start < 0) start = i;
                            if (start < 0 || ok && i != samples) continue;
                            int end = ok ? i : i - 1;
                            var a = Vector2.Lerp(line.A, line.B, (float)start / samples);
                            var b = Vector2.Lerp(line.A, line.B, (float)end / samples);
                            if (Vector2.Distance(a, b) >= nozzle * 0.45f && Covered([new LayerSegment(a, b)]))
                                kept.Add(new LayerSegment(a, b));
                            start = -1;
                        }
                    }
                    return kept.ToArray();
                }

                LayerSegment[] outline = TreeSupportFoundation.UnionOutline(circles, nozzle, ct);
                // If the outline would hang in the air, only the supported fill is printed. The
                // orientation with more total length is chosen.
                if (outline.Length == 0 || !Covered(outline))
                {
                    var horizontal = Hatch(false);
                    var verticalFill = Hatch(true);
                    var fill = horizontal.Sum(e => Vector2.Distance(e.A, e.B)) >= verticalFill.Sum(e => Vector2.Distance(e.A, e.B))
                        ? horizontal : verticalFill;
                    if (fill.Length == 0)
                    {
                        // A group with no usable fill counts all of its nodes as unresolved, and
                        // they stay unaccepted, so their chains end here.
                        failed += members.Length;
                    }
                    else
                    {
                        foreach (int id in members) accepted[id] = true;
                        layerLines[k].AddRange(fill);
                    }
                    continue;
                }

                var lines = new List<LayerSegment>(outline);
                // With Layer 0.2 the threshold is max(0.6, 0.8) = 0.8, so layers 0 to 3 count as
                // near the bed.
                bool nearBed = k * (float)s.Layer < Math.Max((float)s.Layer * 3f, 0.8f);
                int[] above = members.SelectMany(id => nodes[id].Upper).Distinct().ToArray();
                var backing = new TreeSupportFoundation.Backing(outline, nozzle, 0.43f);
                // Chords bridge the outline when near the bed, when several disks share a group,
                // or when several nodes rest on it. Chords are also used when a node above has a
                // foot ring that this outline cannot back.
                bool bridge = nearBed || members.Length > 1 || above.Length > 1;
                if (!bridge)
                {
                    foreach (int id in above)
                    {
                        var node = nodes[id];
                        if (!backing.Covers(TreeSupportFoundation.Ring(node.P, node.Foot, nozzle), ct)) bridge = true;
                    }
                }
                if (bridge)
                {
                    foreach (var chord in TreeSupportFoundation.UnionChords(circles, nozzle, ct))
                    {
                        if (ct.IsCancellationRequested) return null;
                        // A chord is kept on the bed layer, when the lower backing allows it, or
                        // when the model holds both ends and the chord is no longer than
                        // MaxBridge.
                        if (k == 0 || lower.AllowsChord(chord, ct) ||
                            allowModel && Supported(chord.A) && Supported(chord.B) &&
                            Vector2.Distance(chord.A, chord.B) <= TreeSupportFoundation.MaxBridge(nozzle))
                        {
                            lines.Add(chord);
                        }
                    }
                }
                else
                {
                    var disk = circles[0];
                    for (int ring = 1; ring <= 2; ring++)
                    {
                        // A single disk gets inner rings inset by one and two nozzles. The first
                        // ring needs a radius of at least 2.25 nozzles, the second at least 4.
                        if (disk.Radius < nozzle * (ring == 1 ? 2.25f : 4f)) break;
                        var inner = TreeSupportFoundation.Ring(disk.Center, disk.Radius - ring * nozzle, nozzle);
                        if (Covered(inner)) lines.AddRange(inner);
                    }
                }
                foreach (int id in members) accepted[id] = true;
                layerLines[k].AddRange(lines);
            }
            // The full set of this layer's segments becomes the backing for layer k + 1.
            lower = new TreeSupportFoundation.Backing(layerLines[k], nozzle, 0.43f);
        }

        // If no accepted node is a tip (one with no Upper links), no tree reaches a contact. Every
        // layer is then emptied and at least one failure is reported.
        if (!Enumerable.Range(0, nodes.Count).Any(i => accepted[i] && nodes[i].Upper.Length == 0) && nodes.Count > 0)
        {
            failed = Math.Max(1, failed);
            for (int i = 0; i < result.Length; i++) result[i] = Array.Empty<LayerSegment>();
        }
        else
        {
            for (int i = 0; i < result.Length; i++) result[i] = layerLines[i].ToArray();
        }
        unresolved = failed;
        return result;
    }

    /// <summary>
    /// Node is a recorded branch cross-section. Foot is the flared radius on the bed layer and
    /// equals Radius elsewhere. Upper holds indices of the nodes it supports on the layer above.
    /// </summary>
    private sealed record Node(int Layer, Vector2 P, float Radius, float Foot, int[] Upper);
    /// <summary>
    /// Branch is a tree in progress during the downward pass. Load counts the merged tips, Age is
    /// the accumulated layer height, and an ActualRadius of 0 means the radius is still computed
    /// from Load and Age.
    /// </summary>
    private readonly record struct Branch(Vector2 P, int Load, Vector2 Velocity = default, float Age = 0f, int Id = -1, int[]? Upper = null, float ActualRadius = 0f);
}
