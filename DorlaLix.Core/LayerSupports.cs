/*
 * Slices every layer into a boolean grid of filled cells by scanline-filling its contours, then
 * walks from the top layer down to the requested one to find empty cells with material a little
 * above them. Cells chosen for the requested layer become short horizontal marker strokes,
 * returned with a fixed German warning text. The grid extent comes from all mesh vertices and its
 * pitch from the nozzle, and the whole layer stack is held in memory, so size limits are checked
 * before allocating. Cancellation is checked throughout and yields null.
 */
using System.Numerics;

namespace DorlaLix.Core;

public sealed record LayerSupportResult(LayerSegment[] Paths, string Warning);

public static class LayerSupports
{
    /// <summary>
    /// index is one-based, so layer index - 1 is the one previewed, and total must be at least 2.
    /// </summary>
    public static LayerSupportResult Build(IReadOnlyList<Mesh> meshes, int index, int total, double top, PrintSettings settings, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return null;
        if (settings.Supports == "Aus")
            return new LayerSupportResult([], null);

        var tree = settings.SupportShape == "Baum";
        if (index < 1 || index > total || total < 2)
            return new LayerSupportResult([], null);

        var vertices = meshes.SelectMany(x => x.Vertices);
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var maxY = float.NegativeInfinity;
        foreach (var vertex in vertices)
        {
            if (ct.IsCancellationRequested)
                return null;
            minX = Math.Min(minX, vertex.X);
            minY = Math.Min(minY, vertex.Y);
            maxX = Math.Max(maxX, vertex.X);
            maxY = Math.Max(maxY, vertex.Y);
        }

        // The bounds stay infinite only when no mesh has any vertex, since every vertex updates
        // all four.
        if (!float.IsFinite(minX) || !float.IsFinite(maxX))
            return Empty("Keine gültige Stützgeometrie.");

        const int MaximumLayerCells = 1_000_000;
        const long MaximumCells = 12_000_000;
        // Pitch is three nozzle widths but at least 1.2, so a 0.4 nozzle gives 1.2 and a 0.6
        // nozzle gives 1.8; left and bottom snap down to a pitch multiple.
        var pitch = Math.Max(1.2, settings.Nozzle * 3.0);
        var left = Math.Floor(minX / pitch) * pitch;
        var bottom = Math.Floor(minY / pitch) * pitch;
        var columns = Math.Ceiling((maxX - left) / pitch) + 1.0;
        var rows = Math.Ceiling((maxY - bottom) / pitch) + 1.0;
        // One layer grid is capped at a million cells and the whole stack at twelve million,
        // checked in double before any cast to int.
        if (columns * rows * total > MaximumCells || columns * rows > MaximumLayerCells)
            return Empty("Stützvorschau zu groß für die aktuelle Rasterberechnung.");

        var gridColumns = (int)columns;
        var gridRows = (int)rows;
        var gridSize = gridColumns * gridRows;
        var filled = new bool[total][];
        for (var layer = 0; layer < total; layer++)
        {
            if (ct.IsCancellationRequested)
                return null;
            // Samples each layer at mid-height, using the remaining height for a short top slab:
            // layer height 0.2, top 1.1 and layer 5 give 1.0 + 0.1 * 0.5 = 1.05.
            var z = layer * settings.Layer + Math.Min(settings.Layer, top - layer * settings.Layer) * 0.5;
            var contours = LayerContours.Intersect(meshes, z, ct);
            if (contours is null)
                return null;
            var cells = new bool[gridSize];
            filled[layer] = cells;
            var walls = LayerWalls.Build(contours, settings.Nozzle, 0, ct, null, 0d);
            if (walls == null)
                return null;
            if (walls.Warning != null)
                return Empty("Stützvorschau: " + walls.Warning);

            for (var row = 0; row < gridRows; row++)
            {
                if (ct.IsCancellationRequested)
                    return null;
                var y = bottom + (row + 0.5) * pitch;
                var crossings = new List<double>();
                // The half-open test counts an edge only when y separates its endpoints, so a
                // shared vertex is not counted twice and horizontal edges never divide by zero.
                foreach (var segment in contours)
                    if (segment.A.Y > y != segment.B.Y > y)
                        crossings.Add(segment.A.X + (y - segment.A.Y) * (segment.B.X - segment.A.X) / (segment.B.Y - segment.A.Y));
                crossings.Sort();
                // Every inside span needs an entry and an exit crossing, so an odd count means a
                // contour is not closed.
                if (crossings.Count % 2 != 0)
                    return Empty("Stützvorschau: offene Rasterkontur.");
                for (var pair = 0; pair < crossings.Count; pair += 2)
                {
                    // Marks cells whose centre lies in the span: left 0, pitch 1.2 and span 1.0 to
                    // 4.0 give start ceil(0.33) = 1 and end floor(2.83) = 2, centres 1.8 and 3.0.
                    var start = Math.Max(0, (int)Math.Ceiling((crossings[pair] - left) / pitch - 0.5));
                    var end = Math.Min(gridColumns - 1, (int)Math.Floor((crossings[pair + 1] - left) / pitch - 0.5));
                    for (var column = start; column <= end; column++)
                        cells[row * gridColumns + column] = true;
                }
            }
        }

        var candidate = new bool[gridSize];
        var supported = new bool[gridSize];
        var underBed = new bool[gridSize];
        // In bed-only mode, any cell filled in the previewed layer or any layer below it is
        // excluded.
        if (settings.Supports == "Nur Druckbett")
            for (var layer = 0; layer < index; layer++)
                for (var cell = 0; cell < gridSize; cell++)
                    underBed[cell] |= filled[layer][cell];

        // Top-down order lets supported carry a per-cell flag downward: it is raised under an
        // empty layer lying just below material two layers up, and cleared at any filled cell.
        for (var layer = total - 1; layer >= index - 1; layer--)
        {
            if (ct.IsCancellationRequested)
                return null;
            var filledLayer = filled[layer];
            for (var cell = 0; cell < gridSize; cell++)
            {
                if (filledLayer[cell])
                {
                    supported[cell] = false;
                    continue;
                }
                if (layer + 2 < total && filled[layer + 2][cell] && !filled[layer + 1][cell])
                    supported[cell] = true;
                // A candidate must be flagged, not excluded, and empty in the layer right above.
                if (layer == index - 1)
                    candidate[cell] = supported[cell] && !underBed[cell] && (layer + 1 >= total || !filled[layer + 1][cell]);
            }
        }

        var paths = new List<LayerSegment>();
        for (var row = 0; row < gridRows; row++)
            for (var column = 0; column < gridColumns; column++)
            {
                if (ct.IsCancellationRequested)
                    return null;
                if (!candidate[row * gridColumns + column])
                    continue;
                var x = left + (column + 0.5) * pitch;
                var y = bottom + (row + 0.5) * pitch;
                // Each marker is a horizontal stroke 0.6 pitch long through the cell centre.
                var half = pitch * 0.3;
                paths.Add(new LayerSegment(new Vector2((float)(x - half), (float)y), new Vector2((float)(x + half), (float)y)));
            }

        // Tree shape and hollow mode only add sentences; they change no geometry here.
        var warning = (tree ? "Baumstützen werden in DorlaLix Native derzeit als vereinfachte Stützvorschau dargestellt. " : "") +
                      "Raster-Stützvorschau: Kontaktabstand, Überhangwinkel, Brücken und durchgehende Extrusionsbahnen noch nicht druckfertig." +
                      (settings.HollowMode ? " Innere Baumstützen sind in der vollständigen Slice-Ansicht sichtbar." : "");
        return new LayerSupportResult([.. paths], warning);
    }

    internal static LayerSupportResult Empty(string message) => new([], message);
}
