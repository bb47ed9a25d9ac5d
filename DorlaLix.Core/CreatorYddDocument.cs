/*
 * Loads a packed drawable dictionary, validates its header, compressed payload and every
 * geometry's vertex and index layout, and flattens all geometries of all detail levels into one
 * position array scaled by 1000. Each geometry becomes a Section recording its offset in that
 * array, so the constructor, VisibleMesh and Export all address vertices by Start plus local
 * index. Only faces from each drawable's first non-empty detail level form the preview. Export
 * applies the difference between edited and stored preview positions to every vertex buffer,
 * adjusts normals, tangents and bounds, saves, then reloads the result through the same
 * constructor as a check.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using CodeWalker.GameFiles;

namespace DorlaLix.Core;

public sealed class CreatorYddDocument
{
    /// <summary>
    /// Start is the section's offset into the flattened position array and Count its vertex count;
    /// Visible marks geometries belonging to the drawable's first non-empty level.
    /// </summary>
    private sealed record Section(Drawable Drawable, DrawableModel Model, DrawableGeometry Geometry, int Start, int Count, bool Visible);
    private const uint Rsc7Magic = 0x37435352u;
    /// <summary>
    /// Export decodes this private copy afresh on every call, so edits never accumulate in the
    /// loaded state.
    /// </summary>
    private readonly byte[] original;
    public Mesh Preview { get; }
    public Face[] AllLodFaces { get; }
    public int LodGeometryCount { get; }
    public bool Skinned { get; }
    private static Vector3 V(SharpDX.Vector3 p)
    {
        return new(p.X, p.Y, p.Z);
    }
    private static SharpDX.Vector3 D(Vector3 p)
    {
        return new(p.X, p.Y, p.Z);
    }
    /// <summary>
    /// True only when component i is flagged present and stored as three floats; elsewhere
    /// component 0 is read as position, 3 as normal and 14 as tangent.
    /// </summary>
    private static bool Float3(VertexData data, int i)
    {
        return ((int)data.Info.Flags & (1 << i)) != 0 && data.Info.GetComponentType(i).ToString() == "Float3";
    }
    private static bool Float4(VertexData data, int i)
    {
        return ((int)data.Info.Flags & (1 << i)) != 0 && data.Info.GetComponentType(i).ToString() == "Float4";
    }
    private static YddFile Decode(byte[] bytes)
    {
        // Requires at least 17 bytes, the resource magic and version 165 in the first eight bytes;
        // anything else is rejected before any parsing.
        if (bytes.Length < 17 || bytes.Length > 150_000_000 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Rsc7Magic ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4)) != 165)
        { throw new InvalidDataException("YDD: nur PC Legacy RSC7 (Version 165) wird unterstützt."); }
        // The flag words at offsets 8 and 12 give the system and graphics sizes, whose sum is the
        // expected decompressed length.
        int system = RpfResourceFileEntry.GetSizeFromFlags(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8))),
            graphics = RpfResourceFileEntry.GetSizeFromFlags(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12)));
        long total = (long)system + graphics;
        if (system <= 0 || graphics < 0 || total > 200_000_000L) { throw new InvalidDataException("YDD-Ressource zu groß oder ungültig."); }
        // The payload after the 16-byte header is inflated into a reused buffer only to count
        // bytes; counting throws as soon as the total exceeds the expected length, so an oversized
        // stream is never fully inflated, and a short stream fails the equality test.
        using (MemoryStream memory = new(bytes, 16, bytes.Length - 16, false))
        using (DeflateStream deflate = new(memory, CompressionMode.Decompress))
        {
            byte[] buffer = new byte[65536];
            long total2 = 0;
            int read;
            while ((read = deflate.Read(buffer)) > 0) { if ((total2 += read) > total) { throw new InvalidDataException("YDD-Ressource zu groß."); } }
            if (total2 != total) { throw new InvalidDataException("YDD-Ressource unvollständig."); }
        }
        YddFile yddFile = new(); yddFile.Load(bytes);
        if (yddFile.DrawableDict?.Drawables?.data_items == null || yddFile.DrawableDict.Drawables.data_items.Length == 0)
        { throw new InvalidDataException("YDD enthält keine Modelle."); }
        return yddFile;
    }
    private static System.Collections.Generic.List<Section> Sections(YddFile file)
    {
        System.Collections.Generic.List<Section> result = [];
        int total = 0;
        foreach (Drawable drawable in file.DrawableDict.Drawables.data_items)
        {
            DrawableModelsBlock blocks = drawable.DrawableModels;
            // Picks the first non-empty level among High, Med, Low, VLow and Extra; if High is
            // empty and Med filled, Med's models become the visible preview.
            DrawableModel[] visibleModels = new[] { blocks.High, blocks.Med, blocks.Low, blocks.VLow, blocks.Extra }.FirstOrDefault(x => x != null && x.Length > 0);
            foreach (DrawableModel model in drawable.AllModels ?? Array.Empty<DrawableModel>())
            {
                foreach (DrawableGeometry geometry in model.Geometries ?? Array.Empty<DrawableGeometry>())
                {
                    VertexData data = geometry.VertexData; ushort[]? indices = geometry.IndexBuffer?.Indices;
                    // Each geometry needs float3 positions, 1 to 65535 vertices, vertex bytes
                    // exactly VertexCount times Stride long, whole triangles and indices inside
                    // the vertex range; one failing geometry rejects the whole file.
                    if (data?.Info == null || data.VertexBytes == null || !Float3(data, 0) || data.VertexCount <= 0 ||
                        data.VertexCount > 65535 || data.VertexBytes.Length != data.VertexCount * data.Info.Stride ||
                        indices == null || indices.Length % 3 != 0 || indices.Any(i => i >= data.VertexCount))
                    { throw new InvalidDataException("YDD enthält ein nicht unterstütztes Netzlayout."); }
                    // A distinct second buffer must match the first in vertex count and byte
                    // length and also hold float3 positions, because Export writes the same
                    // per-vertex delta into it.
                    VertexData? second = geometry.VertexBuffer?.Data2; if (second != null && !ReferenceEquals(second, data))
                    {
                        if (second.VertexCount != data.VertexCount || second.Info == null || second.VertexBytes == null ||
                            second.VertexBytes.Length != second.VertexCount * second.Info.Stride || !Float3(second, 0))
                        { throw new InvalidDataException("YDD enthält einen abweichenden zweiten Vertexpuffer."); }
                    }
                    // Start is the running total before this geometry, so a first geometry of 100
                    // vertices gets Start 0 and the next gets Start 100.
                    result.Add(new Section(drawable, model, geometry, total, data.VertexCount, visibleModels?.Contains(model) == true));
                    // checked makes overflow throw, and the 1,500,000 cap over all levels bounds
                    // the flattened array.
                    total = checked(total + data.VertexCount); if (total > 1_500_000) { throw new InvalidDataException("YDD-Netz zu groß."); }
                }
            }
        }
        if (result.Count == 0 || !result.Any(s => s.Visible)) { throw new InvalidDataException("YDD enthält kein sichtbares Netz."); }
        return result;
    }
    public static CreatorYddDocument Load(string path)
    {
        // The length is checked before reading so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > 150_000_000) { throw new InvalidDataException("YDD zu groß."); }
        return new(File.ReadAllBytes(path));
    }
    public CreatorYddDocument(byte[] bytes)
    {
        original = (byte[])bytes.Clone();
        System.Collections.Generic.List<Section> sections = Sections(Decode(original));
        LodGeometryCount = sections.Count;
        // Any model with nonzero HasSkin, visible or not, marks the document skinned.
        Skinned = sections.Any(s => s.Model.HasSkin != 0);
        Vector3[] geometry = new Vector3[sections.Sum(s => s.Count)];
        System.Collections.Generic.List<Face> visible = [], all = [];
        foreach (Section s in sections)
        {
            for (int i = 0; i < s.Count; i++)
            {
                // Positions are scaled by 1000 for the preview, so a stored 0.25 appears as 250;
                // Export divides deltas by 1000 to undo this.
                Vector3 p = V(s.Geometry.VertexData.GetVector3(i, 0)) * 1000f;
                if (!CreatorVertexEditing.Finite(p)) { throw new InvalidDataException("YDD: ungültige Koordinaten."); }
                geometry[s.Start + i] = p;
            }
            ushort[] indices = s.Geometry.IndexBuffer.Indices;
            for (int i = 0; i < indices.Length; i += 3)
            {
                // Local indices are shifted by Start so faces refer to the flattened array;
                // AllLodFaces keeps every level's faces, the preview only visible ones.
                Face face = new(s.Start + indices[i], s.Start + indices[i + 1], s.Start + indices[i + 2]);
                all.Add(face); if (s.Visible) { visible.Add(face); }
            }
        }
        if (visible.Count == 0 || visible.Count > 500_000) { throw new InvalidDataException("YDD-Vorschau zu komplex."); }
        // Preview keeps vertices of every level, including ones no visible face references.
        Preview = new(geometry, visible.ToArray()); AllLodFaces = all.ToArray();
    }
    /// <summary>
    /// Keeps only vertices used by preview faces, in order of first appearance, and renumbers
    /// faces; faces (5,7,9) and (7,9,12) map vertices 5, 7, 9, 12 to 0 to 3.
    /// </summary>
    public Mesh VisibleMesh(Vector3[] vertices)
    {
        if (vertices.Length != Preview.Vertices.Length) { throw new ArgumentException("Vertexanzahl geändert."); }
        int[] ids = [.. Preview.Faces.SelectMany(f => new[] { f.A, f.B, f.C }).Distinct()];
        var remap = ids.Select((id, i) => (id, i)).ToDictionary(t => t.id, t => t.i);
        return new([.. ids.Select(i => vertices[i])], [.. Preview.Faces.Select(f => new Face(remap[f.A], remap[f.B], remap[f.C]))]);
    }
    private static SharpDX.Vector4 ToVector4(Vector3 p, float w)
    {
        return new(p.X, p.Y, p.Z, w);
    }
    /// <summary>
    /// Only the extents are replaced; the W components of the old box are carried over.
    /// </summary>
    private static AABB_s Bounds(Vector3[] v, AABB_s old)
    {
        Vector3 min = v.Aggregate(Vector3.Min), max = v.Aggregate(Vector3.Max);
        return new() { Min = ToVector4(min, old.Min.W), Max = ToVector4(max, old.Max.W) };
    }
    /// <summary>
    /// Rotates n by the rotation taking a onto b. For parallel a and b the cross product vanishes:
    /// same direction returns n unchanged, opposite direction rotates by pi about an axis
    /// perpendicular to a, using UnitY when a lies nearly along X.
    /// </summary>
    private static Vector3 RotateNormal(Vector3 n, Vector3 a, Vector3 b)
    {
        float c = Math.Clamp(Vector3.Dot(a, b), -1, 1); Vector3 axis = Vector3.Cross(a, b);
        if (axis.LengthSquared() < 1e-12f)
        {
            if (c > 0) { return n; }
            axis = Vector3.Cross(a, Math.Abs(a.X) < .9f ? Vector3.UnitX : Vector3.UnitY);
        }
        return Vector3.Transform(n, Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.Acos(c)));
    }
    public byte[] Export(Vector3[] positions)
    {
        if (positions.Length != Preview.Vertices.Length || positions.Any(p => !CreatorVertexEditing.Finite(p)))
        { throw new InvalidDataException("YDD: Geometrie stimmt nicht mit dem Original überein."); }
        // With no position changed, the original bytes are returned without re-encoding.
        if (positions.AsSpan().SequenceEqual(Preview.Vertices)) { return (byte[])original.Clone(); }
        YddFile file = Decode(original);
        System.Collections.Generic.List<Section> current = Sections(file);
        foreach (Section section in current)
        {
            DrawableGeometry geometry = section.Geometry; VertexData data = geometry.VertexData;
            Vector3[] before = new Vector3[section.Count], after = new Vector3[section.Count];
            bool changed = false;
            for (int i = 0; i < section.Count; i++)
            {
                before[i] = V(data.GetVector3(i, 0));
                // Deltas are in preview units, so a move of 5 shifts the stored position by 0.005;
                // sections with no moved vertex are skipped, keeping their normals and bounds.
                Vector3 delta = positions[section.Start + i] - Preview.Vertices[section.Start + i];
                after[i] = before[i] + delta / 1000f; changed |= (delta != Vector3.Zero);
            }
            if (!changed) { continue; }
            ushort[] ids = geometry.IndexBuffer.Indices;
            Face[] faces = Enumerable.Range(0, ids.Length / 3).Select(i => new Face(ids[i * 3], ids[i * 3 + 1], ids[i * 3 + 2])).ToArray();
            // Vertex normals computed before and after the move define a per-vertex rotation;
            // stored normals and tangents are rotated by it rather than overwritten.
            Vector3[] normalsOld = CreatorVertexEditing.Normals(before, faces), normalsNew = CreatorVertexEditing.Normals(after, faces);
            // Distinct keeps a buffer referenced more than once from receiving the delta twice.
            foreach (VertexData vertexData in new[] { data, geometry.VertexBuffer.Data1, geometry.VertexBuffer.Data2 }.Where(v => v != null).Distinct())
            {
                for (int i = 0; i < section.Count; i++)
                {
                    Vector3 delta = after[i] - before[i];
                    if (delta != Vector3.Zero) { vertexData.SetVector3(i, 0, D(V(vertexData.GetVector3(i, 0)) + delta)); }
                    // The negated less-than also treats a NaN distance as changed.
                    if (!(Vector3.DistanceSquared(normalsOld[i], normalsNew[i]) < 1e-12f))
                    {
                        if (Float3(vertexData, 3))
                        { vertexData.SetVector3(i, 3, D(RotateNormal(V(vertexData.GetVector3(i, 3)), normalsOld[i], normalsNew[i]))); }
                        if (Float4(vertexData, 14))
                        {
                            var tangent = vertexData.GetVector4(i, 14);
                            Vector3 rotated = RotateNormal(new(tangent.X, tangent.Y, tangent.Z), normalsOld[i], normalsNew[i]);
                            // The tangent's W component is written back unchanged.
                            vertexData.SetVector4(i, 14, ToVector4(rotated, tangent.W));
                        }
                    }
                }
            }
            // The geometry box is recomputed from the moved positions in file units.
            geometry.AABB = Bounds(after, geometry.AABB);
        }
        foreach (DrawableModel model in current.Select(s => s.Model).Distinct())
        {
            // With several geometries an enclosing box is inserted first, followed by one box per
            // geometry; a single geometry keeps just its own box.
            var all = model.Geometries.Select(g => g.AABB).ToList();
            if (all.Count > 1)
            {
                var min = all.Select(b => b.Min).Aggregate(SharpDX.Vector4.Min); var max = all.Select(b => b.Max).Aggregate(SharpDX.Vector4.Max);
                all.Insert(0, new() { Min = min, Max = max });
            }
            model.BoundsData = all.ToArray();
        }
        foreach (Drawable d in current.Select(s => s.Drawable).Distinct())
        {
            // Drawable bounds use the edited positions of all its sections across every level,
            // scaled back by 1000; the centre is the box midpoint and the radius the farthest
            // vertex from it.
            Vector3[] values = current.Where(s => ReferenceEquals(s.Drawable, d)).SelectMany(s => Enumerable.Range(s.Start, s.Count).Select(i => positions[i] / 1000f)).ToArray();
            Vector3 min = values.Aggregate(Vector3.Min), max = values.Aggregate(Vector3.Max), center = (min + max) / 2;
            d.BoundingBoxMin = D(min); d.BoundingBoxMax = D(max); d.BoundingCenter = D(center);
            d.BoundingSphereRadius = values.Max(v => Vector3.Distance(v, center));
        }
        byte[] result = file.Save();
        // The saved bytes pass full validation again, and must give the same vertex count,
        // identical preview faces, the same skinned flag and every vertex within 0.01 preview
        // units of its requested position.
        CreatorYddDocument check = new(result);
        if (check.Preview.Vertices.Length != positions.Length || !check.Preview.Faces.SequenceEqual(Preview.Faces) ||
            check.Skinned != Skinned || check.Preview.Vertices.Zip(positions).Any(t => Vector3.Distance(t.First, t.Second) > .01f))
        { throw new InvalidDataException("YDD-Rundlaufprüfung fehlgeschlagen."); }
        return result;
    }
}
