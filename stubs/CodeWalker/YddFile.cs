// Stand-in for the GTA V resource format library (CodeWalker), written from this project's callers
// (CreatorYddDocument, CreatorYddExport). It does not read or write real game files: Save writes a
// self-defined container that only this stand-in's Load reads back.
//
// Container: 16-byte header { u32 0x37435352 ("RSC7"), u32 165, u32 systemFlags, u32 graphicsFlags }
// followed by one raw deflate stream of the system block then the graphics block, each zero-padded
// to a multiple of 16 bytes; RpfResourceFileEntry.GetSizeFromFlags gives each block's length.
// The system block starts with "DLXY" and format version 1 and holds the object graph (little
// endian, strings length-prefixed UTF-8, -1 counts for null arrays, shared declarations and vertex
// data stored once in tables and referenced by index); the graphics block holds vertex bytes and
// 16-bit indices, each 16-byte aligned and referenced from the system block by offset and length.
using System.Buffers.Binary;
using System.IO.Compression;
using SharpDX;

namespace CodeWalker.GameFiles;

public class YddFile
{
    private const uint Magic = 0x37435352u, Version = 165, BodyMagic = 0x59584C44u /* "DLXY" */, BodyVersion = 1;

    public DrawableDictionary DrawableDict;

    public byte[] Save()
    {
        var writer = new Writer();
        writer.WriteFile(this);
        byte[] system = Pad(writer.SystemBlock.ToArray()), graphics = Pad(writer.Graphics.ToArray());
        using var output = new MemoryStream();
        using (var header = new BinaryWriter(output, System.Text.Encoding.UTF8, true))
        {
            header.Write(Magic); header.Write(Version);
            header.Write(RpfResourceFileEntry.GetFlagsFromSize(system.Length));
            header.Write(RpfResourceFileEntry.GetFlagsFromSize(graphics.Length));
        }
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
        {
            deflate.Write(system); deflate.Write(graphics);
        }
        return output.ToArray();
    }

    public void Load(byte[] data)
    {
        if (data == null || data.Length < 16) throw new InvalidDataException("Resource too short.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)) != Version)
            throw new InvalidDataException("Not a resource of this container format.");
        long systemSize = RpfResourceFileEntry.GetSizeFromFlags(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8)));
        long graphicsSize = RpfResourceFileEntry.GetSizeFromFlags(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12)));
        long total = systemSize + graphicsSize;
        if (systemSize < 8 || total > Array.MaxLength) throw new InvalidDataException("Invalid resource section sizes.");
        // Inflates in chunks and stops as soon as the stream exceeds the announced length, so a
        // wrong header never causes a large allocation up front.
        var payload = new MemoryStream();
        using (var deflate = new DeflateStream(new MemoryStream(data, 16, data.Length - 16, false), CompressionMode.Decompress))
        {
            byte[] buffer = new byte[65536]; int read;
            while ((read = deflate.Read(buffer)) > 0)
            {
                if (payload.Length + read > total) throw new InvalidDataException("Resource payload longer than announced.");
                payload.Write(buffer, 0, read);
            }
        }
        if (payload.Length != total) throw new InvalidDataException("Resource payload shorter than announced.");
        byte[] bytes = payload.GetBuffer();
        try
        {
            DrawableDict = new Reader(bytes, (int)systemSize, (int)graphicsSize).ReadFile();
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException or OverflowException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("Malformed resource body.", e);
        }
    }

    private static byte[] Pad(byte[] block)
    {
        if (block.Length % 16 == 0) return block;
        Array.Resize(ref block, (block.Length + 15) / 16 * 16);
        return block;
    }

    private sealed class Writer
    {
        public readonly MemoryStream SystemBlock = new(), Graphics = new();
        private readonly BinaryWriter w;
        private readonly Dictionary<object, int> decls = new(ReferenceEqualityComparer.Instance), datas = new(ReferenceEqualityComparer.Instance);
        private readonly List<VertexDeclaration> declList = [];
        private readonly List<VertexData> dataList = [];

        public Writer() { w = new BinaryWriter(SystemBlock); }

        private void Str(string s) { w.Write(s != null); if (s != null) w.Write(s); }
        private void V3(Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        private void V4(Vector4 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(v.W); }
        private void Box(AABB_s b) { V4(b.Min); V4(b.Max); }
        private void Count<T>(T[] a) => w.Write(a == null ? -1 : a.Length);

        /// <summary>Appends bytes to the graphics block at a 16-byte aligned offset and writes offset and length.</summary>
        private void Blob(byte[] bytes)
        {
            if (bytes == null) { w.Write(-1); w.Write(0); return; }
            long aligned = (Graphics.Length + 15) / 16 * 16;
            Graphics.SetLength(aligned); Graphics.Position = aligned;
            w.Write(checked((int)Graphics.Position)); w.Write(bytes.Length);
            Graphics.Write(bytes);
        }

        private int Index<T>(Dictionary<object, int> map, List<T> list, T item) where T : class
        {
            if (item == null) return -1;
            if (!map.TryGetValue(item, out int i)) { map[item] = i = list.Count; list.Add(item); }
            return i;
        }

        private static IEnumerable<DrawableGeometry> Geometries(DrawableDictionary dict) =>
            (dict?.Drawables?.data_items ?? []).Where(d => d?.DrawableModels != null)
                .SelectMany(d => d.DrawableModels.Levels).Where(l => l != null).SelectMany(l => l)
                .Where(m => m?.Geometries != null).SelectMany(m => m.Geometries).Where(g => g != null);

        public void WriteFile(YddFile file)
        {
            w.Write(BodyMagic); w.Write(BodyVersion);
            var dict = file.DrawableDict;
            // Tables first, so the reader can resolve every reference when it meets it.
            foreach (var g in Geometries(dict))
            {
                foreach (var d in new[] { g.VertexData, g.VertexBuffer?.Data1, g.VertexBuffer?.Data2 })
                    if (Index(datas, dataList, d) >= 0) Index(decls, declList, d.Info);
                Index(decls, declList, g.VertexBuffer?.Info);
            }
            w.Write(declList.Count);
            foreach (var d in declList) { w.Write(d.Flags); w.Write(d.Stride); w.Write(d.Count); w.Write((ulong)d.Types); }
            w.Write(dataList.Count);
            foreach (var d in dataList)
            {
                w.Write(Index(decls, declList, d.Info)); w.Write(d.VertexStride); w.Write(d.VertexCount); w.Write((uint)d.VertexType);
                Blob(d.VertexBytes);
            }
            w.Write(dict != null);
            if (dict == null) return;
            w.Write(dict.FileUnknown);
            Count(dict.Hashes); foreach (uint h in dict.Hashes ?? []) w.Write(h);
            var drawables = dict.Drawables?.data_items;
            w.Write(dict.Drawables != null); Count(drawables);
            foreach (var d in drawables ?? []) WriteDrawable(d ?? throw new InvalidOperationException("Drawable dictionary holds a null drawable."));
        }

        private void WriteDrawable(Drawable d)
        {
            Str(d.Name); w.Write(d.FileVFT); w.Write(d.FileUnknown);
            V3(d.BoundingCenter); w.Write(d.BoundingSphereRadius); V3(d.BoundingBoxMin); V3(d.BoundingBoxMax);
            w.Write(d.LodDistHigh); w.Write(d.LodDistMed); w.Write(d.LodDistLow); w.Write(d.LodDistVlow); w.Write(d.FlagsHigh);
            // LightAttributes has no fields, so only the list's presence and length are kept.
            w.Write(d.LightAttributes != null); Count(d.LightAttributes?.data_items);
            var group = d.ShaderGroup;
            var shaders = group?.Shaders?.data_items;
            w.Write(group != null);
            if (group != null)
            {
                var td = group.TextureDictionary;
                w.Write(td != null);
                if (td != null)
                {
                    Count(td.Textures);
                    foreach (var t in td.Textures ?? [])
                    {
                        Str(t.Name); w.Write(t.NameHash); w.Write(t.Width); w.Write(t.Height);
                        Blob(t.Data);
                    }
                }
                w.Write(group.Shaders != null); Count(shaders);
                foreach (var s in shaders ?? []) { w.Write(s != null); if (s != null) WriteShader(s, td); }
            }
            var block = d.DrawableModels ?? throw new InvalidOperationException($"Drawable {d.Name} has no models block.");
            var models = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            var modelList = new List<DrawableModel>();
            foreach (var level in block.Levels) foreach (var m in level ?? []) Index(models, modelList, m);
            w.Write(modelList.Count);
            foreach (var m in modelList) WriteModel(m, shaders);
            foreach (var level in block.Levels)
            {
                Count(level);
                foreach (var m in level ?? []) w.Write(Index(models, modelList, m));
            }
        }

        private void WriteShader(ShaderFX s, TextureDictionary td)
        {
            var ps = s.ParametersList?.Parameters;
            Count(ps);
            foreach (var p in ps ?? [])
            {
                Str(p.Name); w.Write((byte)p.DataType);
                if (p.DataType == ShaderParamType.Texture)
                {
                    if (p.Data != null && p.Data is not Texture) throw new InvalidOperationException($"Shader parameter {p.Name} holds no texture.");
                    var t = (Texture)p.Data;
                    // A texture of the drawable's own dictionary is referenced by position, so the
                    // reader attaches the same object; others keep only name and hash.
                    w.Write(t == null ? -1 : Array.IndexOf(td?.Textures ?? [], t));
                    w.Write(t != null);
                    if (t != null) { Str(t.Name); w.Write(t.NameHash); }
                }
                else
                {
                    // Only texture and single-vector parameters can be written; the library's
                    // shader parameters can also hold arrays of vectors.
                    if (p.Data is not Vector4 v) throw new InvalidOperationException($"Shader parameter {p.Name} holds no vector.");
                    V4(v);
                }
            }
        }

        private void WriteModel(DrawableModel m, ShaderFX[] shaders)
        {
            w.Write(m.GeometriesCount1); w.Write(m.GeometriesCount2); w.Write(m.GeometriesCount3);
            Count(m.ShaderMapping); foreach (ushort s in m.ShaderMapping ?? []) w.Write(s);
            Count(m.BoundsData); foreach (var b in m.BoundsData ?? []) Box(b);
            w.Write(m.RenderMask); w.Write(m.HasSkin);
            Count(m.Geometries);
            foreach (var g in m.Geometries ?? [])
            {
                w.Write(g != null);
                if (g == null) continue;
                w.Write(Index(datas, dataList, g.VertexData));
                var vb = g.VertexBuffer;
                w.Write(vb != null);
                if (vb != null)
                {
                    w.Write(Index(decls, declList, vb.Info)); w.Write(vb.VertexStride); w.Write(vb.VertexCount);
                    w.Write(Index(datas, dataList, vb.Data1)); w.Write(Index(datas, dataList, vb.Data2));
                }
                var indices = g.IndexBuffer?.Indices;
                w.Write(g.IndexBuffer != null);
                if (g.IndexBuffer != null)
                {
                    byte[] raw = null;
                    if (indices != null)
                    {
                        raw = new byte[indices.Length * 2];
                        for (int i = 0; i < indices.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(i * 2), indices[i]);
                    }
                    Blob(raw);
                }
                w.Write(g.ShaderID);
                w.Write(g.Shader == null ? -1 : Array.IndexOf(shaders ?? [], g.Shader));
                Box(g.AABB);
            }
        }
    }

    private sealed class Reader
    {
        private readonly BinaryReader r;
        private readonly MemoryStream system;
        private readonly byte[] bytes;
        private readonly int graphicsStart, graphicsSize;
        private VertexDeclaration[] decls;
        private VertexData[] datas;

        public Reader(byte[] bytes, int systemSize, int graphicsSize)
        {
            this.bytes = bytes; graphicsStart = systemSize; this.graphicsSize = graphicsSize;
            system = new MemoryStream(bytes, 0, systemSize, false);
            r = new BinaryReader(system);
        }

        private string Str() => r.ReadBoolean() ? r.ReadString() : null;
        private Vector3 V3() => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private Vector4 V4() => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private AABB_s Box() => new() { Min = V4(), Max = V4() };

        /// <summary>Reads an element count (-1 for a null array) that the remaining system bytes can hold.</summary>
        private int Count(int minBytesEach)
        {
            int n = r.ReadInt32();
            if (n < -1 || (long)n * Math.Max(1, minBytesEach) > system.Length - system.Position) throw new InvalidDataException("Invalid element count.");
            return n;
        }

        private T[] Array<T>(int minBytesEach, Func<T> item)
        {
            int n = Count(minBytesEach);
            if (n < 0) return null;
            var a = new T[n];
            for (int i = 0; i < n; i++) a[i] = item();
            return a;
        }

        private static T Ref<T>(T[] table, int index) where T : class =>
            index == -1 ? null : index >= 0 && index < (table?.Length ?? 0) ? table[index] : throw new InvalidDataException("Invalid table reference.");

        private byte[] Blob()
        {
            int offset = r.ReadInt32(), length = r.ReadInt32();
            if (offset == -1) return null;
            if (offset < 0 || length < 0 || (long)offset + length > graphicsSize) throw new InvalidDataException("Invalid graphics reference.");
            return bytes.AsSpan(graphicsStart + offset, length).ToArray();
        }

        public DrawableDictionary ReadFile()
        {
            if (r.ReadUInt32() != BodyMagic || r.ReadUInt32() != BodyVersion) throw new InvalidDataException("Unknown resource body.");
            decls = Array(15, () => new VertexDeclaration { Flags = r.ReadUInt32(), Stride = r.ReadUInt16(), Count = r.ReadByte(), Types = (VertexDeclarationTypes)r.ReadUInt64() }) ?? [];
            datas = Array(24, () =>
            {
                var d = new VertexData
                {
                    Info = Ref(decls, r.ReadInt32()), VertexStride = r.ReadInt32(), VertexCount = r.ReadInt32(),
                    VertexType = (VertexType)r.ReadUInt32(), VertexBytes = Blob(),
                };
                // Vertex bytes must be exactly VertexCount whole vertices of the declared stride.
                if (d.VertexCount < 0 || d.Info != null && d.VertexStride != d.Info.Stride ||
                    d.VertexBytes != null && d.VertexBytes.Length != (long)d.VertexCount * d.VertexStride)
                    throw new InvalidDataException("Inconsistent vertex data.");
                return d;
            }) ?? [];
            if (!r.ReadBoolean()) return null;
            var dict = new DrawableDictionary { FileUnknown = r.ReadUInt32(), Hashes = Array(4, r.ReadUInt32) };
            bool hasList = r.ReadBoolean();
            var drawables = Array(1, ReadDrawable);
            if (hasList) dict.Drawables = new ResourcePointerArray64<Drawable> { data_items = drawables };
            return dict;
        }

        private Drawable ReadDrawable()
        {
            var d = new Drawable
            {
                Name = Str(), FileVFT = r.ReadUInt32(), FileUnknown = r.ReadUInt32(),
                BoundingCenter = V3(), BoundingSphereRadius = r.ReadSingle(), BoundingBoxMin = V3(), BoundingBoxMax = V3(),
                LodDistHigh = r.ReadSingle(), LodDistMed = r.ReadSingle(), LodDistLow = r.ReadSingle(), LodDistVlow = r.ReadSingle(),
                FlagsHigh = r.ReadUInt32(),
            };
            bool hasLights = r.ReadBoolean();
            // Lights are read back as new empty objects, so only their number survives Save and
            // Load; the library's LightAttributes carry each light's data and keep it.
            var lights = Array(0, () => new LightAttributes());
            if (hasLights) d.LightAttributes = new ResourceSimpleList64<LightAttributes> { data_items = lights };
            ShaderFX[] shaders = null;
            if (r.ReadBoolean())
            {
                var group = new ShaderGroup();
                if (r.ReadBoolean())
                {
                    group.TextureDictionary = new TextureDictionary();
                    // Only name, hash, width, height and the raw data bytes are kept per texture;
                    // the library's textures also carry format, mip level count and stride.
                    group.TextureDictionary.Textures = Array(17, () => new Texture
                    {
                        Name = Str(), NameHash = r.ReadUInt32(), Width = r.ReadUInt16(), Height = r.ReadUInt16(), Data = Blob(),
                    });
                }
                bool hasShaders = r.ReadBoolean();
                shaders = Array(1, () => r.ReadBoolean() ? ReadShader(group.TextureDictionary) : null);
                if (hasShaders) group.Shaders = new ResourcePointerArray64<ShaderFX> { data_items = shaders };
                d.ShaderGroup = group;
            }
            var models = Array(10, () => ReadModel(shaders)) ?? [];
            var block = new DrawableModelsBlock { Owner = d };
            DrawableModel[] Level() => Array(4, () => Ref(models, r.ReadInt32()));
            block.High = Level(); block.Med = Level(); block.Low = Level(); block.VLow = Level(); block.Extra = Level();
            d.DrawableModels = block;
            d.BuildAllModels(); d.BuildRenderMasks();
            return d;
        }

        private ShaderFX ReadShader(TextureDictionary td)
        {
            var s = new ShaderFX();
            var ps = Array(3, () =>
            {
                var p = new ShaderParameter { Name = Str(), DataType = (ShaderParamType)r.ReadByte() };
                if (p.DataType == ShaderParamType.Texture)
                {
                    int own = r.ReadInt32();
                    Texture t = r.ReadBoolean() ? new Texture { Name = Str(), NameHash = r.ReadUInt32() } : null;
                    p.Data = own >= 0 ? Ref(td?.Textures, own) : t;
                }
                else if (p.DataType == ShaderParamType.Vector) p.Data = V4();
                else throw new InvalidDataException("Unknown shader parameter type.");
                return p;
            });
            s.ParametersList = new ShaderParametersBlock { Parameters = ps };
            return s;
        }

        private DrawableModel ReadModel(ShaderFX[] shaders)
        {
            var m = new DrawableModel { GeometriesCount1 = r.ReadUInt16(), GeometriesCount2 = r.ReadUInt16(), GeometriesCount3 = r.ReadUInt16() };
            m.ShaderMapping = Array(2, r.ReadUInt16);
            m.BoundsData = Array(32, Box);
            m.RenderMask = r.ReadByte(); m.HasSkin = r.ReadByte();
            m.Geometries = Array(1, () =>
            {
                if (!r.ReadBoolean()) return null;
                var g = new DrawableGeometry { VertexData = Ref(datas, r.ReadInt32()) };
                if (r.ReadBoolean())
                    g.VertexBuffer = new VertexBuffer
                    {
                        Info = Ref(decls, r.ReadInt32()), VertexStride = r.ReadUInt16(), VertexCount = r.ReadUInt32(),
                        Data1 = Ref(datas, r.ReadInt32()), Data2 = Ref(datas, r.ReadInt32()),
                    };
                if (r.ReadBoolean())
                {
                    byte[] raw = Blob();
                    if (raw != null && raw.Length % 2 != 0) throw new InvalidDataException("Odd index data length.");
                    ushort[] indices = raw == null ? null : new ushort[raw.Length / 2];
                    for (int i = 0; indices != null && i < indices.Length; i++) indices[i] = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(i * 2));
                    g.IndexBuffer = new IndexBuffer { Indices = indices };
                }
                g.ShaderID = r.ReadUInt16();
                g.Shader = Ref(shaders, r.ReadInt32());
                g.AABB = Box();
                return g;
            });
            return m;
        }
    }
}
