/*
 * Picks an importer by file extension after a file-size check. STL goes to ModelLoader, OBJ is
 * parsed line by line with polygons cut into triangles by ear clipping, and glTF/GLB is parsed as
 * JSON, its buffers resolved and its node tree walked. The OBJ and glTF paths both collect
 * vertices and Face entries into lists and end in Finish, which applies the triangle and vertex
 * limits and rejects non-finite coordinates. For glTF, a GltfBuilder passed by ref carries the
 * JSON sections, buffers, cancellation token and growing lists through Node, Primitive and
 * Accessor.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace DorlaLix.Core;

/// <summary>
/// Importiert bewusst vertraute Creator-Formate. Neue native Modellformate müssen zuerst
/// durch eine verlustarme GLB/OBJ-Konvertierung erzeugt werden; sonst entsteht ein zweites,
/// schlechter unterstütztes Workflow-Format.
/// </summary>
public static class CreatorImport
{
    public static Mesh Load(string path, CancellationToken ct = default)
    {
        path = Path.GetFullPath(path);
        // The path is made absolute first, and a file over 150,000,000 bytes fails before any
        // parsing starts.
        if (new FileInfo(path).Length > 150_000_000)
            throw new InvalidDataException("Importdatei zu groß.");

        // The extension is lower-cased, so model.OBJ takes the OBJ path; any other extension
        // throws NotSupportedException.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".stl" => ModelLoader.Load(path, ct),
            ".obj" => Obj(path, ct),
            ".gltf" or ".glb" => Gltf(path, ct),
            _ => throw new NotSupportedException("Dateiformat nicht unterstützt.")
        };
    }

    private static Mesh Obj(string path, CancellationToken ct)
    {
        // N parses with the invariant culture, so a decimal point is read the same under any
        // system locale; a comma separator or malformed number throws FormatException.
        static float N(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        var v = new List<System.Numerics.Vector3>(); var f = new List<Face>();
        foreach (var line0 in File.ReadLines(path))
        {
            ct.ThrowIfCancellationRequested();
            // Text after # is dropped, a null separator splits on any whitespace, and empty
            // entries are removed so repeated spaces or tabs create no empty tokens.
            var parts = line0.Split('#')[0].Split(null as char[],
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Only v and f records are used; other keywords are ignored, and a v line with fewer
            // than three coordinates or an f line with fewer than three corners is skipped
            // silently.
            if (parts[0] == "v" && parts.Length >= 4)
                v.Add(new(N(parts[1]), N(parts[2]), N(parts[3])));
            else if (parts[0] == "f" && parts.Length >= 4)
            {
                // Fan-Triangulation (`1,k-1,k`) erzeugt bei konkaven Polygonen überlappende
                // Geometrie – daher konvexe Ohren schneiden.
                var ids = parts.Skip(1).Select(s =>
                {
                    // Only the part before the first slash counts, so 5/2/7 and 5//7 both use
                    // vertex 5.
                    int i = int.Parse(s.Split('/')[0], System.Globalization.CultureInfo
                        .InvariantCulture);
                    // Indices are 1-based and negative ones count back from the vertices read so
                    // far: with 10 vertices, 1 maps to 0 and -1 maps to 9, while 0 maps to -1 and
                    // is rejected. Because v.Count is read here, a face can only use vertices
                    // listed above it.
                    int k = i > 0 ? i - 1 : i < 0 ? v.Count + i : -1;
                    if (k < 0 || k >= v.Count)
                        throw new InvalidDataException("OBJ: ungültiger Index.");
                    return k;
                }).ToList();
                // A closing corner that repeats the first is dropped, so 1 2 3 4 1 becomes the
                // quad 1 2 3 4.
                if (ids.Count > 3 && ids[0] == ids[^1]) ids.RemoveAt(ids.Count - 1);
                Triangulate(ids, v, f);
            }
        }
        return Finish(v, f);
    }

    /// <summary>
    /// Triangulate consumes ids, removing corners as ears are cut, and appends the triangles to f.
    /// </summary>
    private static void Triangulate(List<int> ids, List<System.Numerics.Vector3> v, List<Face> f)
    {
        if (ids.Count == 3)
        {
            f.Add(new(ids[0], ids[1], ids[2]));
            return;
        }
        // The cap bounds the clipping work, which grows roughly with the cube of the corner count,
        // since up to n passes each test n candidates against n corners.
        if (ids.Count > 4096) throw new InvalidDataException("OBJ-Fläche zu komplex.");

        // Summing the cross products of consecutive corners gives a vector along the polygon
        // normal whose direction encodes the winding.
        var normal = System.Numerics.Vector3.Zero;
        for (int i = 0; i < ids.Count; i++)
            normal += System.Numerics.Vector3.Cross(v[ids[i]], v[ids[(i + 1) % ids.Count]]);
        var a = System.Numerics.Vector3.Abs(normal);
        // The polygon is projected onto the coordinate plane across the largest normal component,
        // which keeps its projected area largest; ties prefer X, then Y.
        int axis = a.X >= a.Y && a.X >= a.Z ? 0 : a.Y >= a.Z ? 1 : 2;
        System.Numerics.Vector2 Proj(int i)
        {
            var p = v[i];
            // The pairs (Y,Z), (Z,X) and (X,Y) are cyclic, so a polygon turning counter-clockwise
            // seen from the positive dominant axis stays counter-clockwise in 2D.
            return axis == 0 ? new(p.Y, p.Z) : axis == 1 ? new(p.Z, p.X) : new(p.X, p.Y);
        }
        // sign corrects for a normal along the negative axis; for a degenerate polygon whose
        // normal is zero, sign is 0, every ear test fails and the face is rejected below.
        var sign = Math.Sign(axis == 0 ? normal.X : axis == 1 ? normal.Y : normal.Z);
        while (ids.Count > 3)
        {
            bool clipped = false;
            for (int k = 0; k < ids.Count; k++)
            {
                int ia = ids[(k + ids.Count - 1) % ids.Count];
                int ib = ids[k];
                int ic = ids[(k + 1) % ids.Count];
                var a2 = Proj(ia); var b = Proj(ib); var c = Proj(ic);
                // A corner is a candidate only if it turns the same way as the polygon with more
                // than a tiny area; reflex and collinear corners are skipped.
                if (Cross(a2, b, c) * sign <= 1e-8f) continue;
                // The candidate fails if any other corner lies inside the triangle or on its
                // edges; corners whose vertex index equals one of the three are not tested.
                bool blocked = ids.Any(j =>
                    j != ia && j != ib && j != ic && Cross(a2, b, Proj(j)) * sign >= -1e-8f &&
                    Cross(b, c, Proj(j)) * sign >= -1e-8f && Cross(c, a2, Proj(j)) * sign >= -1e-8f);
                if (blocked) continue;
                // Cutting removes corner k and the scan restarts at the first corner; a convex
                // square 0 1 2 3 gives triangle (3,0,1) first, leaving 1 2 3 for the final
                // triangle.
                f.Add(new(ia, ib, ic));
                ids.RemoveAt(k);
                clipped = true;
                break;
            }
            // A full scan without an ear fails the whole import instead of dropping the face.
            if (!clipped) throw new InvalidDataException("OBJ: nicht triangulierbare Fläche.");
        }
        f.Add(new(ids[0], ids[1], ids[2]));
    }

    private static Mesh Finish(List<System.Numerics.Vector3> v, List<Face> f)
    {
        // The limits are 500,000 triangles and 1,500,000 vertices; an empty face list or any NaN
        // or infinite coordinate also fails, while unreferenced vertices are kept.
        if (f.Count == 0 || f.Count > 500_000 || v.Count > 1_500_000 ||
            v.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)))
            throw new InvalidDataException("Keine gültigen Dreiecke oder Import zu komplex.");
        return new(v.ToArray(), f.ToArray());
    }

    private static Mesh Gltf(string path, CancellationToken ct)
    {
        // embedded stays empty for .gltf files, so a buffer without uri there has zero bytes and
        // passes below only if its byteLength is zero or absent.
        byte[] data, embedded = Array.Empty<byte>();
        if (Path.GetExtension(path).Equals(".glb", StringComparison.OrdinalIgnoreCase))
        {
            using var r = new BinaryReader(File.OpenRead(path));
            // The header must carry the expected magic, version 2 and a total length equal to the
            // file length, so truncated or padded files fail.
            if (r.ReadUInt32() != 0x46546C67 || r.ReadUInt32() != 2 || r.ReadUInt32() != r.BaseStream.Length)
                throw new InvalidDataException("Ungültige GLB-Datei.");
            data = Array.Empty<byte>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                // Each chunk is a length and a type followed by its bytes, and the length must fit
                // in what remains. One constant type becomes the JSON text, the other the embedded
                // buffer; later chunks of a type replace earlier ones. Without a JSON chunk, data
                // stays empty and the parse below throws.
                int n = r.ReadInt32(); uint t = r.ReadUInt32();
                if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Ungültiger GLB-Block.");
                var chunk = r.ReadBytes(n);
                if (t == 0x4E4F534A) data = chunk; else if (t == 0x004E4942) embedded = chunk;
            }
        }
        else data = File.ReadAllBytes(path);

        using var doc = System.Text.Json.JsonDocument.Parse(data);
        var root = doc.RootElement;
        // GetProperty throws when asset or version is missing, so such files fail as well as any
        // version other than 2.0.
        if (root.GetProperty("asset").GetProperty("version").GetString() != "2.0")
            throw new InvalidDataException("Nur glTF 2.0.");
        var buffers = new List<byte[]>();
        // dir ends in a separator, so the prefix check below cannot be met by a sibling folder
        // such as models2 when the model lives in models.
        long total = 0; var dir = Path.GetFullPath(Path.GetDirectoryName(path)!) + Path.DirectorySeparatorChar;
        foreach (var b in root.GetProperty("buffers").EnumerateArray())
        {
            byte[] bytes;
            // A buffer without uri takes the GLB binary chunk; several such buffers would share
            // the same bytes.
            if (!b.TryGetProperty("uri", out var uriEl)) bytes = embedded;
            else
            {
            var uri = uriEl.GetString()!;
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = uri.IndexOf(',');
                // Only data URIs with ;base64 right before the comma are accepted, and only the
                // text after the comma is decoded; invalid Base64 throws FormatException.
                if (comma < 0 || !uri[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("glTF: nur Base64-Puffer.");
                bytes = Convert.FromBase64String(uri[(comma + 1)..]);
            }
            else
            {
                // The uri is percent-decoded, joined to the model folder and normalised, so ..
                // segments are resolved before the prefix check; any string parsing as an absolute
                // URI is refused.
                var file = Path.GetFullPath(Path.Combine(dir, Uri.UnescapeDataString(uri)));
                if (Uri.TryCreate(uri, UriKind.Absolute, out _) || !file.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ||
                    new FileInfo(file).Length > 150_000_000) throw new InvalidDataException("glTF: nur lokale Puffer im Modellordner.");
                bytes = File.ReadAllBytes(file);
            }
            }
            total += bytes.Length;
            // The sum of all buffers may not exceed 150,000,000 bytes, and each buffer must hold
            // at least its declared byteLength; extra bytes are allowed.
            if (total > 150_000_000 || bytes.Length < Int(b, "byteLength"))
                throw new InvalidDataException("glTF-Puffer zu groß oder unvollständig.");
            buffers.Add(bytes);
        }
        var acc = root.GetProperty("accessors");
        var views = root.GetProperty("bufferViews");
        var build = new GltfBuilder
        {
            acc = acc, views = views, buffers = buffers, meshes = root.GetProperty("meshes"), ct = ct,
            v = new List<System.Numerics.Vector3>(), f = new List<Face>()
        };
        // TryGetProperty also stores nodes into the builder; with no nodes array every mesh is
        // loaded once with the identity transform.
        if (!root.TryGetProperty("nodes", out build.nodes))
            for (int m = 0; m < build.meshes.GetArrayLength(); m++) Primitive(m, System.Numerics.Matrix4x4.Identity, ref build);
        else
        {
            // active holds the nodes on the current recursion path, so a node reaching itself is
            // rejected while a node shared by two branches is visited in each.
            var active = new HashSet<int>();
            if (root.TryGetProperty("scenes", out var scenes))
            {
                // Only the scene chosen by scene, index 0 when absent, is walked, its root nodes
                // starting from the identity transform.
                foreach (var n in scenes[Int(root, "scene")].GetProperty("nodes").EnumerateArray())
                    Node(n.GetInt32(), System.Numerics.Matrix4x4.Identity, 0, ref build, ref active);
            }
            else
            {
                // Without scenes, every node that never appears as a child is treated as a root.
                var children = new HashSet<int>();
                foreach (var n in build.nodes.EnumerateArray())
                    if (n.TryGetProperty("children", out var ch)) foreach (var c in ch.EnumerateArray()) children.Add(c.GetInt32());
                for (int n = 0; n < build.nodes.GetArrayLength(); n++)
                    if (!children.Contains(n)) Node(n, System.Numerics.Matrix4x4.Identity, 0, ref build, ref active);
            }
        }
        return Finish(build.v, build.f);
    }

    /// <summary>
    /// Cross returns twice the signed area of triangle a, b, c, positive for a counter-clockwise
    /// turn: (0,0), (1,0), (0,1) gives 1.
    /// </summary>
    internal static float Cross(System.Numerics.Vector2 a, System.Numerics.Vector2 b,
        System.Numerics.Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// Accessor returns where the elements start in their buffer, the step between them, their
    /// count and component type, after checking that all elements fit inside the view and the view
    /// inside the buffer.
    /// </summary>
    private static (byte[] data, int offset, int stride, int count, int ctype) Accessor(int idx, string type,
        ref GltfBuilder build)
    {
        var a = build.acc[idx];
        if (a.TryGetProperty("sparse", out _) || a.GetProperty("type").GetString() != type)
            throw new InvalidDataException("glTF: nicht unterstützter Accessor.");
        var view = build.views[a.GetProperty("bufferView").GetInt32()];
        int component = Int(a, "componentType");
        int size = component switch { 5121 => 1, 5123 => 2, 5125 or 5126 => 4, _ =>
            throw new InvalidDataException("glTF: Datentyp nicht unterstützt.") };
        // Component codes map to sizes 1, 2 and 4; defaultStride is the packed element size, 12
        // for a 4-byte VEC3 and the component size for SCALAR.
        int defaultStride = size * (type == "VEC3" ? 3 : 1);
        int stride = Int(view, "byteStride", defaultStride);
        int offset = Int(a, "byteOffset"), viewOffset = Int(view, "byteOffset");
        int count = Int(a, "count"), viewLen = Int(view, "byteLength");
        var data = build.buffers[Int(view, "buffer")];
        // The last element ends at offset + (count-1)*stride + defaultStride, computed in long:
        // offset 0, count 3, stride 12 gives 36, so a 36-byte view passes and 35 fails. A zero
        // count still needs offset + defaultStride inside the view.
        if (count < 0 || count > 1_500_000 || offset < 0 || viewOffset < 0 || viewLen < 0 ||
            stride < defaultStride || (long)viewOffset + viewLen > data.Length ||
            offset + (long)Math.Max(0, count - 1) * stride + defaultStride > viewLen)
            throw new InvalidDataException("glTF: ungültiger Accessor-Bereich.");
        return (data, viewOffset + offset, stride, count, component);
    }

    private static void Primitive(int idx, System.Numerics.Matrix4x4 matrix, ref GltfBuilder build)
    {
        foreach (var p in build.meshes[idx].GetProperty("primitives").EnumerateArray())
        {
            build.ct.ThrowIfCancellationRequested();
            // Only triangle lists, mode 4 and also the default, are accepted, and any primitive
            // with extensions is refused.
            if (Int(p, "mode", 4) != 4 || p.TryGetProperty("extensions", out _))
                throw new InvalidDataException("glTF: nur unkomprimierte Dreiecksnetze.");
            var position = Accessor(p.GetProperty("attributes").GetProperty("POSITION").GetInt32(), "VEC3", ref build);
            if (position.ctype != 5126) throw new InvalidDataException("glTF: POSITION muss Float sein.");
            // vBase is the vertex count before this primitive, used to shift its local indices
            // into the shared list.
            int vBase = build.v.Count;
            float F(int o, ref int s)
            { return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(position.data.AsSpan(s + o, 4))); }
            for (int j = 0; j < position.count; j++)
            {
                int s = position.offset + j * position.stride;
                // Each position gets the accumulated node matrix, is scaled by 1000 and turned so
                // Y becomes Z: (1, 2, 3) becomes (1000, -3000, 2000). The axis swap is a rotation,
                // so winding is kept.
                var local = System.Numerics.Vector3.Transform(new(F(0, ref s), F(4, ref s), F(8, ref s)), matrix);
                build.v.Add(new(local.X * 1000f, -local.Z * 1000f, local.Y * 1000f));
            }
            int[] ids;
            if (p.TryGetProperty("indices", out var indices))
            {
                var ix = Accessor(indices.GetInt32(), "SCALAR", ref build);
                ids = new int[ix.count];
                for (int j = 0; j < ix.count; j++)
                {
                    int o = ix.offset + j * ix.stride;
                    // Index values are read little-endian; a 4-byte value above int.MaxValue
                    // throws from the checked cast, and a float index accessor reaches the default
                    // arm.
                    ids[j] = ix.ctype switch
                    {
                        5121 => ix.data[o],
                        5123 => BinaryPrimitives.ReadUInt16LittleEndian(ix.data.AsSpan(o, 2)),
                        5125 => checked((int)BinaryPrimitives.ReadUInt32LittleEndian(ix.data.AsSpan(o, 4))),
                        _ => throw new InvalidDataException("glTF: ungültige Indizes.")
                    };
                }
            }
            else ids = Enumerable.Range(0, position.count).ToArray();
            // Indices are checked against this primitive's own vertex count, and a count not
            // divisible by three fails; without indices, consecutive vertex triples form the
            // triangles.
            if (ids.Length % 3 != 0 || ids.Any(i => i < 0 || i >= position.count))
                throw new InvalidDataException("glTF: ungültige Dreiecksindizes.");
            // A negative determinant means the transform mirrors the geometry, so the second and
            // third corners are swapped to keep the winding.
            bool reverse = matrix.GetDeterminant() < 0;
            for (int j = 0; j < ids.Length; j += 3)
                build.f.Add(new(vBase + ids[j], vBase + ids[j + (reverse ? 2 : 1)], vBase + ids[j + (reverse ? 1 : 2)]));
            // Checking after each primitive stops an oversized model early instead of at Finish.
            if (build.f.Count > 500_000 || build.v.Count > 1_500_000) throw new InvalidDataException("glTF-Modell zu komplex.");
        }
    }

    internal static float[] Floats(JsonElement n, string key, float[] fallback) =>
        n.TryGetProperty(key, out var e) ? e.EnumerateArray().Select(j => j.GetSingle()).ToArray() : fallback;

    /// <summary>
    /// Int returns fallback, 0 by default, when the key is missing; a non-integer value throws from
    /// GetInt32.
    /// </summary>
    internal static int Int(JsonElement e, string k, int fallback = 0) =>
        e.TryGetProperty(k, out var v) ? v.GetInt32() : fallback;

    private static void Node(int idx, System.Numerics.Matrix4x4 parent, int depth, ref GltfBuilder build, ref HashSet<int> active)
    {
        build.ct.ThrowIfCancellationRequested();
        // Nesting deeper than 128 levels or a node already on the current path fails.
        if (depth > 128 || !active.Add(idx)) throw new InvalidDataException("glTF: ungültiger Szenengraph.");
        var n = build.nodes[idx];
        System.Numerics.Matrix4x4 local;
        if (n.TryGetProperty("matrix", out _))
        {
            var f = Floats(n, "matrix", Array.Empty<float>());
            if (f.Length != 16) throw new InvalidDataException("glTF: Matrix.");
            // glTF stores matrices column-major; read in order into this row-major constructor
            // they give the row-vector layout of System.Numerics, putting the translation in M41
            // to M43.
            local = new(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8], f[9], f[10], f[11],
                f[12], f[13], f[14], f[15]);
        }
        else
        {
            var s = Floats(n, "scale", new float[] { 1, 1, 1 });
            var q = Floats(n, "rotation", new float[] { 0, 0, 0, 1 });
            var t = Floats(n, "translation", new float[] { 0, 0, 0 });
            // With row vectors this product applies scale, then rotation, then translation.
            local = System.Numerics.Matrix4x4.CreateScale(s[0], s[1], s[2]) *
                System.Numerics.Matrix4x4.CreateFromQuaternion(new(q[0], q[1], q[2], q[3])) *
                System.Numerics.Matrix4x4.CreateTranslation(t[0], t[1], t[2]);
        }
        // local * parent applies the node's own transform before its parent's, so a child
        // translated by (1,0,0) under a parent translated by (0,2,0) ends at (1,2,0).
        var mat = local * parent;
        if (n.TryGetProperty("mesh", out var m)) Primitive(m.GetInt32(), mat, ref build);
        if (n.TryGetProperty("children", out var ch))
            foreach (var c in ch.EnumerateArray())
                Node(c.GetInt32(), mat, depth + 1, ref build, ref active);
        // Removing the node when leaving lets other branches reuse it.
        active.Remove(idx);
    }

    /// <summary>
    /// A struct passed by ref, so every call shares the same fields; the two lists collect vertices
    /// and faces across all primitives.
    /// </summary>
    private struct GltfBuilder
    {
        public JsonElement acc;
        public JsonElement views;
        public List<byte[]> buffers;
        public JsonElement meshes;
        public CancellationToken ct;
        public List<System.Numerics.Vector3> v;
        public List<Face> f;
        public JsonElement nodes;
    }
}

public sealed record CreatorRepairResult(Mesh Mesh, MeshTopologyRepair.Report Before,
    MeshTopologyRepair.Report After, bool Changed, bool Closed, string Message);
