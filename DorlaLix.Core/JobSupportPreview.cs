/*
 * Plans support geometry for a stack of sliced layers, returning for each layer the short support
 * segments to print, a count of overhang points left unsupported, and a note. BuildQualified
 * rasterises every layer onto a shared grid by scanline filling, marks as contacts the cells that
 * are solid but have no solid cell below and lie farther than the overhang distance from the lower
 * layer's outline, and optionally adds interior contacts for hollow parts. It then tries tree
 * routing in successive passes (default, dense retry, fine tips, then local bridge and branch
 * repair), keeping the result with the fewest uncovered interior contacts. Otherwise it builds
 * straight columns to the bed or onto the model. All passes share the grid origin, cell size and
 * dimensions, and the contact arrays, which must be used with the same row * w + col indexing.
 */
using System.Numerics;
using System.Threading;

namespace DorlaLix.Core;

static class JobSupportPreview
{
    /// <summary>
    /// Keeps only the routed layers and the unresolved count; the note and any qualification
    /// failure are dropped. No model layers are passed, so neither model backing nor hollow
    /// supports can apply here.
    /// </summary>
    public static LayerSegment[][] Build(
        IReadOnlyList<LayerSegment[]> layers, PrintSettings s, CancellationToken ct, out int unresolved,
        float bedWidth = float.PositiveInfinity, float bedDepth = float.PositiveInfinity)
        => BuildWithReport(layers, s, ct, out unresolved, out _, bedWidth, bedDepth);

    /// <summary>
    /// Like Build, but also returns the note and accepts model layers, which enable model backing
    /// and, in hollow mode, interior supports.
    /// </summary>
    public static LayerSegment[][] BuildWithReport(
        IReadOnlyList<LayerSegment[]> layers, PrintSettings s, CancellationToken ct,
        out int unresolved, out string? note,
        float bedWidth = float.PositiveInfinity, float bedDepth = float.PositiveInfinity,
        IReadOnlyList<FdmLayer>? modelLayers = null)
        => BuildQualified(layers, s, ct, out unresolved, out note, out _, bedWidth, bedDepth, modelLayers);

    /// <summary>
    /// Returns null when cancelled, when the grid would be too large, when an outline row has an
    /// odd number of crossings, or when hollow support data cannot be built. qualificationFailure
    /// is set when a result exists but does not meet the support goal.
    /// </summary>
    internal static LayerSegment[][]? BuildQualified(
        IReadOnlyList<LayerSegment[]> layers, PrintSettings s, CancellationToken ct,
        out int unresolved, out string? note, out string? qualificationFailure,
        float bedWidth, float bedDepth, IReadOnlyList<FdmLayer>? modelLayers)
    {
        qualificationFailure = null;
        s = s.Effective();
        note = null;
        unresolved = 0;
        // With supports set to "Aus", or with no outline edges at all, each layer gets an empty
        // array, so the result length always matches the layer count.
        if (s.Supports == "Aus")
            return layers.Select(_ => Array.Empty<LayerSegment>()).ToArray();
        var allPoints = layers.SelectMany(a => a);
        if (!allPoints.Any())
            return layers.Select(_ => Array.Empty<LayerSegment>()).ToArray();
        // The grid cell is three nozzle widths but never below 1.2, e.g. nozzle 0.4 gives 1.2 and
        // nozzle 0.6 gives 1.8.
        float step = (float)Math.Max(1.2, s.Nozzle * 3);
        // Tree routing gets twelve cells of border so branches can swing outside the model
        // footprint; other shapes get one cell.
        float margin = s.SupportShape == "Baum" ? step * 12f : step;
        float x0 = allPoints.Min(e => Math.Min(e.A.X, e.B.X)) - margin;
        float y0 = allPoints.Min(e => Math.Min(e.A.Y, e.B.Y)) - margin;
        // Worked width: X from 0 to 10, step 1.2, margin 1.2 gives x0 = -1.2 and ceil(11.2/1.2) =
        // 10, plus one margin cell plus one, so 12 columns covering -1.2 to 13.2. The margin is
        // added again on the far side.
        int w = (int)Math.Ceiling((allPoints.Max(e => Math.Max(e.A.X, e.B.X)) - x0) / step) + (int)Math.Ceiling(margin / step) + 1;
        int h = (int)Math.Ceiling((allPoints.Max(e => Math.Max(e.A.Y, e.B.Y)) - y0) / step) + (int)Math.Ceiling(margin / step) + 1;
        // Caps total cells over all layers at 32 million, which bounds the memory for the solid
        // and contact arrays.
        if ((long)w * h * layers.Count > 32_000_000) return null; // Speicher-/Zeitobergrenze
        int cells = w * h;
        bool[][] solid = new bool[layers.Count][];
        var bed = new LayerSegment[layers.Count][];
        for (int k = 0; k < layers.Count; k++)
        {
            if (ct.IsCancellationRequested) return null;
            solid[k] = new bool[cells];
            // Rasterzeilen werden jeweils über Flächenschnitte gefüllt.
            for (int row = 0; row < h; row++)
            {
                // Each row is sampled at its cell centre, so a cell counts as solid when its
                // centre lies inside the outline on that line.
                float y = y0 + (row + 0.5f) * step;
                var crossings = new List<float>();
                // The half-open test (one end above y, one not) counts a vertex shared by two
                // edges only once and skips horizontal edges, so closed outlines give an even
                // crossing count.
                foreach (var edge in layers[k])
                    if (edge.A.Y > y != edge.B.Y > y)
                        crossings.Add(edge.A.X + (y - edge.A.Y) * (edge.B.X - edge.A.X) / (edge.B.Y - edge.A.Y));
                crossings.Sort();
                // An odd count means the outline is not closed on this row; the whole plan is
                // abandoned rather than filling wrong spans.
                if (crossings.Count % 2 != 0) return null;
                for (int pair = 0; pair < crossings.Count; pair += 2)
                {
                    // First and last are the columns whose centres fall between the crossing pair.
                    // Example: x0 = -1.2, step 1.2, crossing at 2.0 gives ceil(2.667 - 0.5) = 3,
                    // whose centre 3.0 is inside, while column 2's centre 1.8 is not.
                    int first = Math.Max(0, (int)Math.Ceiling((crossings[pair] - x0) / step - 0.5));
                    int last = Math.Min(w - 1, (int)Math.Floor((crossings[pair + 1] - x0) / step - 0.5));
                    for (int col = first; col <= last; col++)
                        solid[k][row * w + col] = true;
                }
            }
        }
        // Horizontal reach that the layer below may carry: layer height over the tangent of the
        // overhang angle, e.g. 0.2 at 45 degrees gives 0.2 and at 60 degrees about 0.115.
        float overhang = (float)(s.Layer / Math.Tan(s.SupportOverhangAngle * Math.PI / 180));
        var contacts = new bool[layers.Count][];
        for (int k = 0; k < layers.Count; k++)
        {
            if (ct.IsCancellationRequested) return null;
            contacts[k] = new bool[cells];
            if (k == 0) continue; // ohne Ebene darunter kein Überhang gegenüber dem Druckbett
            var lower = layers[k - 1];
            // Buckets each lower-layer edge into every row whose centre lies within its Y span
            // widened by the overhang, so the per-cell distance test only scans nearby edges.
            var rowBuckets = new List<LayerSegment>[h];
            for (int row = 0; row < h; row++) rowBuckets[row] = new List<LayerSegment>();
            foreach (var edge in lower)
            {
                int firstRow = Math.Max(0, (int)Math.Floor((Math.Min(edge.A.Y, edge.B.Y) - overhang - y0) / step - 0.5f));
                int lastRow = Math.Min(h - 1, (int)Math.Ceiling((Math.Max(edge.A.Y, edge.B.Y) + overhang - y0) / step - 0.5f));
                for (int row = firstRow; row <= lastRow; row++) rowBuckets[row].Add(edge);
            }
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    int cell = row * w + col;
                    // Only cells solid here but empty in the layer below can be contacts; a cell
                    // resting on solid material is already carried.
                    if (!solid[k][cell] || solid[k - 1][cell]) continue; // nur freie Unterseite
                    var p = new Vector2(x0 + (col + 0.5f) * step, y0 + (row + 0.5f) * step);
                    bool tragend = false;
                    foreach (var e in rowBuckets[row])
                    {
                        // Cheap X-span rejection before the exact point-to-segment distance.
                        if (p.X < Math.Min(e.A.X, e.B.X) - overhang || p.X > Math.Max(e.A.X, e.B.X) + overhang) continue;
                        var ab = e.B - e.A;
                        float len2 = ab.LengthSquared();
                        // t projects the cell centre onto the edge and is clamped to the segment;
                        // a zero-length edge falls back to its start point.
                        float t = len2 > 0 ? Math.Clamp(Vector2.Dot(p - e.A, ab) / len2, 0, 1) : 0;
                        if (Vector2.DistanceSquared(p, e.A + ab * t) <= overhang * overhang) { tragend = true; break; }
                    }
                    // A cell becomes a contact only when no lower edge lies within the overhang
                    // distance, so short ledges near the wall below stay unsupported on purpose.
                    contacts[k][cell] = !tragend;
                }
        }
        // Actual model paths are fetched only in hollow mode with model layers; they replace the
        // outlines for clearance tests later.
        var actual = s.HollowMode && modelLayers != null ? FdmHollowSupports.ModelSegments(modelLayers, ct) : null;
        bool[][]? interior = null;
        bool[][]? interiorContacts = null;
        if (s.HollowMode)
        {
            // Hollow mode cannot go on without model paths, so it fails with a reason instead of
            // silently planning exterior supports only.
            if (actual == null || modelLayers == null)
            {
                qualificationFailure = "Hohlraum: tatsächliche Modellbahnen für Innenstützen fehlen.";
                return null;
            }
            // Interior contacts go into separate arrays of the same shape, so exterior contacts
            // stay unchanged and both can be passed to routing.
            interiorContacts = contacts.Select(row => new bool[row.Length]).ToArray();
            interior = FdmHollowSupports.AddContacts(modelLayers, actual, solid, interiorContacts,
                w, h, x0, y0, step, s, ct);
            if (interior == null)
            {
                qualificationFailure = "Hohlraum: Innenstützbedarf nicht vollständig berechenbar.";
                return null;
            }
        }
        // internalContacts only feeds the notes; totalContacts sums exterior and interior contact
        // cells and decides whether any routing is needed.
        int internalContacts = interior == null ? 0 : interior.Sum(c => c.Count(v => v));
        int totalContacts = contacts.Sum(c => c.Count(v => v))
            + (interiorContacts == null ? 0 : interiorContacts.Sum(c => c.Count(v => v)));
        if (totalContacts == 0)
        {
            note = "Keine Überhänge im Stützraster erkannt (Winkel und Ausrichtung prüfen).";
            // No contacts means nothing to support: empty layers and a note asking to check angle
            // and orientation, with unresolved left at 0.
            return layers.Select(_ => Array.Empty<LayerSegment>()).ToArray();
        }
        // Clearance uses the actual paths when present; in that case ContourFree widens every
        // query radius by half a nozzle.
        var clearance = new SupportContourClearance(actual ?? layers, s.Nozzle, ct, actual == null);
        var backing = new Dictionary<int, TreeSupportFoundation.Backing>();
        // Lazily builds, per model layer, a backing from the model's extrusion paths split into
        // chords of at most four nozzle widths (a 5 mm move with nozzle 0.4 gives ceil(3.125) = 4
        // chords). At most four layers are cached; the first key is evicted when full.
        TreeSupportFoundation.Backing? BackingFor(int k)
        {
            if (modelLayers == null || k < 0 || k >= modelLayers.Count) return null;
            if (!backing.TryGetValue(k, out var value))
            {
                if (backing.Count >= 4) backing.Remove(backing.Keys.First());
                var chords = new List<LayerSegment>();
                foreach (var path in modelLayers[k].Paths)
                    for (int p = 1; p < path.Points.Length; p++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var a = path.Points[p - 1]; var b = path.Points[p];
                        int subsegments = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(a, b) / (s.Nozzle * 4)));
                        // If the chord list for one layer would pass 500,000, an empty backing is
                        // cached for that layer and this call returns null.
                        if (subsegments > 500_000 - chords.Count)
                        {
                            chords.Clear();
                            value = new TreeSupportFoundation.Backing(chords, (float)s.Nozzle,
                                s.HollowMode ? 0.52f : 0.43f);
                            backing[k] = value;
                            return null;
                        }
                        for (int i = 0; i < subsegments; i++)
                            chords.Add(new LayerSegment(Vector2.Lerp(a, b, (float)i / subsegments),
                                Vector2.Lerp(a, b, (float)(i + 1) / subsegments)));
                    }
                value = new TreeSupportFoundation.Backing(chords, (float)s.Nozzle,
                    s.HollowMode ? 0.52f : 0.43f);
                backing[k] = value;
            }
            return value;
        }
        bool BackingContains(int k, Vector2 p) => BackingFor(k)?.Contains(p) ?? false;
        // A column may end on a model edge only when that layer's backing covers the edge or
        // allows it as a chord; without a backing the answer is always false.
        bool FirstTouchAllowed(int k, LayerSegment e)
        {
            var value = BackingFor(k);
            return value != null && (value.Covers(new[] { e }, ct) || value.AllowsChord(e, ct));
        }
        LayerSegment[][]? BedColumnsOrModelBacking(out int missed)
        {
            // Uses plain bed columns unless supports are "Automatisch" and model layers exist;
            // only then may columns land on the model.
            if (s.Supports != "Automatisch" || modelLayers == null)
                return BedColumns(layers, contacts, w, h, x0, y0, step, s, ct,
                    bedWidth, bedDepth, out missed);
            return ModelSupportColumns.Build(actual ?? layers, contacts, w, h, x0, y0, step, s,
                ct, bedWidth, bedDepth, (k, e) => FirstTouchAllowed(k, e), out missed,
                actual != null);
        }
        bool ContourFree(int layer, Vector2 p, float r)
            => clearance.IsFree(layer, p, r + (actual == null ? 0 : (float)s.Nozzle * 0.5f));
        if (s.SupportShape == "Baum")
        {
            // First tree pass: default clearance, backing tests only with model layers, factor
            // 0.80, and exterior plus interior contacts.
            var tree = TreeSupportPreview.BuildWithClearance(solid, contacts, w, h, x0, y0, step, s, ct,
                out unresolved, bedWidth, bedDepth,
                (k, p, r) => ContourFree(k, p, r), modelLayers == null ? null : BackingContains,
                0.80f, interiorContacts);
            if (ct.IsCancellationRequested) return null;
            int treeUncovered = int.MaxValue;
            int treeUnresolved = unresolved;
            LayerSegment[][]? bestTree = null;
            // A tree counts only if the clearance budget was not exhausted and at least one layer
            // has segments. Without interior contacts uncovered is 0, so outside hollow mode any
            // valid first tree is returned at once.
            if (!clearance.Exhausted && tree != null && tree.Any(p => p.Length > 0))
            {
                treeUncovered = interior == null
                    ? 0
                    : FdmHollowSupports.Uncovered(interior, tree, w, h,
                        x0, y0, step, s, ct, modelLayers);
                bestTree = tree;
                if (treeUncovered == 0)
                {
                    note = $"Baumstützen: {totalContacts} Routenziele"
                        + (s.HollowMode ? $"; {internalContacts} Innen-Deckflächenproben mit nahem Auflager." : ".");
                    return tree;
                }
            }
            // Dense retry, run only when interior contacts exist: a fresh clearance without
            // segment budget, and the interior array passed as the last argument instead of the
            // interior contact array.
            SupportContourClearance? retryClearance = null;
            if (interior != null && actual != null && internalContacts > 0)
            {
                retryClearance = new SupportContourClearance(actual, s.Nozzle, ct, solidContours: false);
                var retryTree = TreeSupportPreview.BuildWithClearance(solid, contacts, w, h, x0, y0,
                    step, s, ct, out int retryUnresolved, bedWidth, bedDepth,
                    (k, p, r) => retryClearance.IsFree(k, p, r + (float)s.Nozzle * 0.5f),
                    modelLayers == null ? null : BackingContains,
                    0.80f, interior);
                if (!retryClearance.Exhausted && retryTree != null && retryTree.Any(p => p.Length > 0))
                {
                    int uncovered = FdmHollowSupports.Uncovered(interior, retryTree, w, h,
                        x0, y0, step, s, ct, modelLayers);
                    if (uncovered == 0)
                    {
                        unresolved = retryUnresolved;
                        note = $"Baumstützen: dichter Kontrolllauf;"
                            + $" {internalContacts} Innen-Deckflächenproben mit nahem Auflager.";
                        return retryTree;
                    }
                    // Keeps whichever tree leaves the fewest interior contacts uncovered, with its
                    // unresolved count, so later passes can only improve on it.
                    if (uncovered < treeUncovered)
                    {
                        treeUncovered = uncovered;
                        bestTree = retryTree;
                        treeUnresolved = retryUnresolved;
                    }
                }
            }
            // Fine-tip pass: same setup as the dense retry but with factor 0.58.
            SupportContourClearance? fineClearance = null;
            if (interior != null && actual != null && internalContacts > 0)
            {
                fineClearance = new SupportContourClearance(actual, s.Nozzle, ct, solidContours: false);
                var fineTree = TreeSupportPreview.BuildWithClearance(solid, contacts, w, h, x0, y0,
                    step, s, ct, out int fineUnresolved, bedWidth, bedDepth,
                    (k, p, r) => fineClearance.IsFree(k, p, r + (float)s.Nozzle * 0.5f),
                    modelLayers == null ? null : BackingContains,
                    0.58f, interior);
                if (!fineClearance.Exhausted && fineTree != null && fineTree.Any(p => p.Length > 0))
                {
                    int uncovered = FdmHollowSupports.Uncovered(interior, fineTree, w, h,
                        x0, y0, step, s, ct, modelLayers);
                    if (uncovered == 0)
                    {
                        unresolved = fineUnresolved;
                        note = $"Baumstützen: verzweigte Feinspitzen;"
                            + $" {internalContacts} Innen-Deckflächenproben mit nahem Auflager.";
                        return fineTree;
                    }
                    if (uncovered < treeUncovered)
                    {
                        treeUncovered = uncovered;
                        bestTree = fineTree;
                        treeUnresolved = fineUnresolved;
                    }
                }
            }
            // Repair chain on the best tree: bridge recovery, local branch recovery needing one
            // branch, then bridge recovery again for floaters. Each step gets a freshly filled
            // remaining array listing what is still uncovered after the step before.
            if (s.HollowMode && bestTree != null && interior != null && actual != null
                && treeUncovered > 0)
            {
                var remaining = interior.Select(row => new bool[row.Length]).ToArray();
                FdmHollowSupports.Uncovered(interior, bestTree, w, h, x0, y0, step, s, ct,
                    modelLayers, remaining);
                var repaired = FdmHollowBridgeRecovery.Build(actual, bestTree, remaining, w, h,
                    x0, y0, step, s, ct, out _);
                remaining = interior.Select(row => new bool[row.Length]).ToArray();
                FdmHollowSupports.Uncovered(interior, repaired, w, h, x0, y0, step, s, ct,
                    modelLayers, remaining);
                var branchRepaired = FdmHollowBranchRecovery.Build(actual, repaired, remaining, w, h,
                    x0, y0, step, s, ct, bedWidth, bedDepth, out int localAdded, contactGap: 1);
                remaining = interior.Select(row => new bool[row.Length]).ToArray();
                FdmHollowSupports.Uncovered(interior, branchRepaired, w, h, x0, y0, step, s, ct,
                    modelLayers, remaining);
                var floaterRepaired = FdmHollowBridgeRecovery.Build(actual, branchRepaired, remaining,
                    w, h, x0, y0, step, s, ct, out int floaterAdded);
                remaining = interior.Select(row => new bool[row.Length]).ToArray();
                int repairedUncovered = FdmHollowSupports.Uncovered(interior, floaterRepaired, w, h,
                    x0, y0, step, s, ct, modelLayers, remaining);
                // If contacts remain, one deeper branch pass needing two branches is tried and
                // kept only when it lowers the uncovered count.
                if (repairedUncovered > 0)
                {
                    var deepBranchRepaired = FdmHollowBranchRecovery.Build(actual, floaterRepaired,
                        remaining, w, h, x0, y0, step, s, ct, bedWidth, bedDepth,
                        out int deepLocalAdded, contactGap: 2);
                    int deepUncovered = FdmHollowSupports.Uncovered(interior, deepBranchRepaired,
                        w, h, x0, y0, step, s, ct, modelLayers);
                    if (deepUncovered < repairedUncovered)
                    {
                        floaterRepaired = deepBranchRepaired;
                        repairedUncovered = deepUncovered;
                        localAdded += deepLocalAdded;
                    }
                }
                // The repaired tree replaces the best one only if it does strictly better; a full
                // repair returns at once with the number of added branches in the note.
                if (repairedUncovered < treeUncovered)
                {
                    bestTree = floaterRepaired;
                    treeUncovered = repairedUncovered;
                    if (treeUncovered == 0)
                    {
                        unresolved = treeUnresolved;
                        note = $"Baumstützen: gemeinsame Stämme,"
                            + $" {localAdded} kurze ergänzende Äste; {internalContacts} Innen-Deckflächenproben mit nahem Auflager.";
                        return bestTree;
                    }
                }
            }
            // In hollow mode the best partial tree is still returned, but the remaining uncovered
            // count is reported as a qualification failure; with no tree at all, unresolved is at
            // least 1.
            if (s.HollowMode)
            {
                unresolved = bestTree == null ? Math.Max(1, totalContacts) : treeUnresolved;
                note = $"Baumstützen: gemeinsame Stämme und"
                    + $" verzweigte Kontakte; {internalContacts} Innen-Deckflächenproben.";
                if (bestTree == null)
                {
                    qualificationFailure = "Hohlraum: keine durchgängige Baumroute gefunden.";
                    return layers.Select(_ => Array.Empty<LayerSegment>()).ToArray();
                }
                qualificationFailure = $"Hohlraum: {treeUncovered} Innen-Deckflächenkontakte ohne tragfähige Baumstütze.";
                return bestTree;
            }
            // Last tree attempt outside hollow mode: clearance against the layer outlines without
            // the extra half-nozzle radius, and factor 0.58.
            var narrowClearance = new SupportContourClearance(layers, s.Nozzle, ct);
            var narrowTree = TreeSupportPreview.BuildWithClearance(solid, contacts, w, h, x0, y0, step,
                s, ct, out int narrowUnresolved, bedWidth, bedDepth,
                (k, p, r) => narrowClearance.IsFree(k, p, r),
                modelLayers == null ? null : BackingContains,
                0.58f);
            if (!narrowClearance.Exhausted && narrowTree != null && narrowTree.Any(p => p.Length > 0))
            {
                unresolved = narrowUnresolved;
                note = $"Baumstützen: verzweigte Feinspitzen;"
                    + $" {totalContacts} Routenziele.";
                return narrowTree;
            }
            // When no tree can be routed, no column fallback is used: the result is empty, every
            // contact counts as unresolved, and at least 1 is reported.
            unresolved = Math.Max(1, totalContacts);
            qualificationFailure = "Keine durchgängige Baumroute für die erkannten Überhänge gefunden.";
            note = "Baumstützen konnten nicht ohne Modellkollision geroutet werden; keine klassischen Ersatzstützen.";
            return layers.Select(_ => Array.Empty<LayerSegment>()).ToArray();
        }
        // "Nur Druckbett" always uses straight columns to the bed, even when model layers exist.
        if (s.Supports == "Nur Druckbett")
        {
            note = $"Normale Druckbett-Stützen: {totalContacts} erkannte Überhang-Rasterpunkte.";
            return BedColumns(layers, contacts, w, h, x0, y0, step, s, ct, bedWidth, bedDepth, out unresolved);
        }
        if (modelLayers != null)
        {
            note = $"Normale Stützen: {totalContacts} erkannte Überhang-Rasterpunkte, Auflager auf Druckbett oder Modell geprüft.";
            return BedColumnsOrModelBacking(out unresolved);
        }
        // Fallback column planning without model layers. target holds each cell's lowest solid
        // layer, or int.MaxValue if the cell is never solid.
        var target = new int[cells]; Array.Fill(target, int.MaxValue);
        for (int k = 0; k < layers.Count; k++)
            for (int c2 = 0; c2 < cells; c2++)
                if (solid[k][c2]) target[c2] = Math.Min(target[c2], k);
        var hasTarget = new bool[cells];
        // Walks top-down. A cell starts wanting support when a contact sits two layers above it,
        // and stops when it meets solid material, so columns stop under the part rather than pass
        // through it.
        for (int k = layers.Count - 1; k >= 0; k--)
        {
            if (ct.IsCancellationRequested) return null;
            var support = new List<LayerSegment>();
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    int cell = r * w + c;
                    if (solid[k][cell]) { hasTarget[cell] = false; continue; }
                    float x1 = x0 + (c + 0.5f) * step, y1 = y0 + (r + 0.5f) * step;
                    if (k + 2 < layers.Count && contacts[k + 2][cell]) hasTarget[cell] = true;
                    if (!hasTarget[cell]) continue;
                    if (s.Supports == "Nur Druckbett" && target[cell] <= k) continue;
                    // Leaves an empty layer directly under solid material, so the segment never
                    // touches the part.
                    if (k + 1 < layers.Count && solid[k + 1][cell]) continue;
                    // Each column is a short horizontal segment 0.6 cells long, centred on the
                    // cell.
                    var a = new Vector2(x1 - step * 0.3f, y1);
                    var b = new Vector2(x1 + step * 0.3f, y1);
                    var edge = new LayerSegment(a, b);
                    float r2 = (float)s.Nozzle * 0.5f;
                    // A segment within half a nozzle of the bed edge, or one that hits the
                    // contour, is not placed and counts as unresolved.
                    if (a.X < r2 || y1 < r2 || b.X + r2 > bedWidth || y1 + r2 > bedDepth
                        || !clearance.IsSegmentFree(k, edge, r2))
                        unresolved++;
                    else support.Add(edge);
                }
            bed[k] = support.ToArray();
        }
        // When clearance ran out of budget its answers cannot be relied on, so the plan switches
        // to bed columns, which recount unresolved from scratch.
        if (clearance.Exhausted)
        {
            note = "Normale Stützplanung: Konturbudget erreicht; senkrechte Druckbett-Stützen als Ersatz geprüft.";
            return BedColumns(layers, contacts, w, h, x0, y0, step, s, ct, bedWidth, bedDepth, out unresolved);
        }
        // Bottom-up continuity filter: a segment above layer 0 survives only if the same cell kept
        // a segment on the layer just below. In "Automatisch" it may also start on solid model
        // material. anchored holds only the previous layer's cells.
        var anchored = new HashSet<int>();
        for (int k = 0; k < bed.Length; k++)
        {
            ct.ThrowIfCancellationRequested();
            var joinedAnchors = new HashSet<int>();
            var joined = new List<LayerSegment>();
            foreach (var edge in bed[k])
            {
                var mid = (edge.A + edge.B) * 0.5f;
                // The midpoint is the cell centre, so flooring the offset gives back the cell's
                // own column and row.
                int col = (int)MathF.Floor((mid.X - x0) / step), row = (int)MathF.Floor((mid.Y - y0) / step);
                int cell = row * w + col;
                if (k > 0 && !anchored.Contains(cell))
                {
                    if (s.Supports != "Automatisch" || !solid[k - 1][cell])
                    {
                        unresolved++;
                        continue;
                    }
                }
                joinedAnchors.Add(cell);
                joined.Add(edge);
            }
            bed[k] = joined.ToArray(); anchored = joinedAnchors;
        }
        // When filtering removes every segment, the plan switches to bed columns rather than
        // returning nothing.
        if (!bed.Any(p => p.Length > 0))
        {
            note = "Keine durchgängigen normalen Stützsäulen; senkrechte Druckbett-Stützen als Ersatz geprüft.";
            return BedColumns(layers, contacts, w, h, x0, y0, step, s, ct, bedWidth, bedDepth, out unresolved);
        }
        note = $"Normale Stützen: {totalContacts} erkannte Überhang-Rasterpunkte.";
        return bed;
    }

    /// <summary>
    /// Builds straight pillars from layer 0 under each contact cell. Each pillar tries two anchor
    /// orientations and keeps the one that reaches the higher contact. Returns null when the
    /// clearance budget runs out.
    /// </summary>
    static LayerSegment[][]? BedColumns(IReadOnlyList<LayerSegment[]> layers, bool[][] contacts,
        int w, int h, float x0, float y0, float step, PrintSettings s, CancellationToken ct,
        float bedWidth, float bedDepth, out int unresolved)
    {
        unresolved = 0;
        int cells = w * h;
        float nozzle = (float)s.Nozzle;
        float halfNozzle = nozzle * 0.5f;
        // Half of a pillar segment's length: at least half a nozzle, else 0.27 cells, e.g.
        // max(0.2, 0.324) = 0.324 for nozzle 0.4 and step 1.2.
        float pad = Math.Max(nozzle * 0.5f, step * 0.27f);
        // Pillars stop two layers below the contact they serve, leaving a gap under the part.
        const int contactGapLayers = 2;
        int total = 0;
        var targets = Enumerable.Repeat(-1, cells).ToArray();
        var reached = Enumerable.Repeat(-1, cells).ToArray();
        // Layers ascend, so targets keeps the highest contact per cell, minus two; total counts
        // every contact on layer 2 and above.
        for (int k = contactGapLayers; k < contacts.Length; k++)
            for (int c = 0; c < cells; c++)
                if (contacts[k][c]) { targets[c] = k - contactGapLayers; total++; }
        var pillars = Enumerable.Range(0, cells).Where(i => targets[i] >= 0).ToArray();
        var xSegments = new LayerSegment[cells];
        var ySegments = new LayerSegment[cells];
        var selected = new LayerSegment[cells];
        var xFree = new bool[cells];
        var yFree = new bool[cells];
        var yReached = Enumerable.Repeat(-1, cells).ToArray();
        foreach (int c in pillars)
        {
            float x = x0 + (c % w + 0.5f) * step, y = y0 + (c / w + 0.5f) * step;
            xSegments[c] = new LayerSegment(new Vector2(x - pad, y), new Vector2(x + pad, y));
            ySegments[c] = new LayerSegment(new Vector2(x, y - pad), new Vector2(x, y + pad));
            // An orientation is usable only if its segment stays at least half a nozzle inside the
            // bed; bed sizes are measured from 0.
            xFree[c] = x - pad >= halfNozzle && x + pad + halfNozzle <= bedWidth
                && y >= halfNozzle && y + halfNozzle <= bedDepth;
            yFree[c] = y - pad >= halfNozzle && y + pad + halfNozzle <= bedDepth
                && x >= halfNozzle && x + halfNozzle <= bedWidth;
        }
        var preview = new SupportContourClearance(layers, s.Nozzle, ct);
        for (int target = 0; target < layers.Count - contactGapLayers; target++)
        {
            ct.ThrowIfCancellationRequested();
            // Climbing layer by layer, an orientation is dropped for good at its first collision.
            // A contact is recorded as reached only while the orientation is still free at the
            // layer two below it.
            foreach (int c in pillars)
            {
                if (target > targets[c]) continue;
                if (xFree[c]) xFree[c] = preview.IsSegmentFree(target, xSegments[c], halfNozzle);
                if (yFree[c]) yFree[c] = preview.IsSegmentFree(target, ySegments[c], halfNozzle);
                // An exhausted clearance budget makes the collision results unreliable, so the
                // whole column plan is abandoned.
                if (preview.Exhausted) return null;
                if (!contacts[target + contactGapLayers][c]) continue;
                if (xFree[c]) reached[c] = target;
                if (yFree[c]) yReached[c] = target;
            }
        }
        foreach (int c in pillars)
        {
            // The X-direction segment is the default; the Y-direction segment wins only if it
            // reaches a strictly higher contact.
            if (yReached[c] > reached[c])
            {
                reached[c] = yReached[c];
                selected[c] = ySegments[c];
            }
            else
                selected[c] = xSegments[c];
        }
        var result = new LayerSegment[layers.Count][];
        int reuses = 0;
        for (int k = 0; k < result.Length; k++)
        {
            ct.ThrowIfCancellationRequested();
            // A pillar occupies every layer from 0 up to its reached layer; a pillar that reached
            // nothing stays at -1 and appears on no layer.
            result[k] = pillars.Where(i => reached[i] >= k).Select(i => selected[i]).ToArray();
            if (k + contactGapLayers < contacts.Length)
                reuses += pillars.Count(i => reached[i] >= k && contacts[k + contactGapLayers][i]);
        }
        // Unresolved is contacts not served, plus all contacts on layer 1, which no pillar can
        // serve because pillars only start below layer 2 contacts.
        unresolved = Math.Max(0, total - reuses) + (contacts.Length > 1 ? contacts[1].Count(v => v) : 0);
        return result;
    }
}
