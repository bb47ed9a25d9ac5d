// Stand-in for the GTA V resource format library (CodeWalker), written from this project's callers
// (CreatorYddDocument, CreatorYddExport). It does not read or write real game files.
using System.Buffers.Binary;
using System.Globalization;
using System.Xml;
using CodeWalker.GameFiles;

namespace CodeWalker.GameFiles
{
    public class ShaderGroup
    {
        public TextureDictionary TextureDictionary;
        public ResourcePointerArray64<ShaderFX> Shaders;
    }

    public enum ShaderParamType : byte { Texture = 0, Vector = 1 }

    public class ShaderParameter
    {
        public string Name;
        public ShaderParamType DataType;
        /// <summary>A Texture for texture parameters, a SharpDX.Vector4 for vector parameters.</summary>
        public object Data;
    }

    public class ShaderParametersBlock
    {
        public ShaderParameter[] Parameters = [];
    }

    public class ShaderFX
    {
        public string Name;
        public uint NameHash;
        public string FileName;
        public byte RenderBucket;
        public ShaderParametersBlock ParametersList = new();

        /// <summary>
        /// Reads Name, FileName, RenderBucket/@value and Parameters/Item elements (@name, @type
        /// "Texture" with a Name child, or "Vector" with x, y, z, w attributes), in document order.
        /// </summary>
        public void ReadXml(XmlNode node)
        {
            Name = node.SelectSingleNode("Name")?.InnerText;
            NameHash = JenkHash.GenHash(Name);
            FileName = node.SelectSingleNode("FileName")?.InnerText;
            string bucket = node.SelectSingleNode("RenderBucket")?.Attributes?["value"]?.Value;
            RenderBucket = bucket == null ? (byte)0 : byte.Parse(bucket, CultureInfo.InvariantCulture);
            var parameters = new List<ShaderParameter>();
            foreach (XmlNode item in node.SelectNodes("Parameters/Item"))
            {
                string type = item.Attributes?["type"]?.Value;
                var p = new ShaderParameter { Name = item.Attributes?["name"]?.Value };
                float A(string n) => float.Parse(item.Attributes?[n]?.Value ?? "0", CultureInfo.InvariantCulture);
                switch (type)
                {
                    case "Texture":
                        p.DataType = ShaderParamType.Texture;
                        string tex = item.SelectSingleNode("Name")?.InnerText;
                        p.Data = tex == null ? null : new Texture { Name = tex, NameHash = JenkHash.GenHash(tex) };
                        break;
                    case "Vector":
                        p.DataType = ShaderParamType.Vector;
                        p.Data = new SharpDX.Vector4(A("x"), A("y"), A("z"), A("w"));
                        break;
                    default:
                        throw new InvalidDataException($"Shader parameter type '{type}' is not supported.");
                }
                parameters.Add(p);
            }
            ParametersList = new ShaderParametersBlock { Parameters = parameters.ToArray() };
        }
    }

    public enum TextureFormat : byte { Unknown = 0, A8R8G8B8 = 1, X8R8G8B8 = 2, DXT1 = 3, DXT3 = 4, DXT5 = 5 }

    public class Texture
    {
        public string Name;
        public uint NameHash;
        public ushort Width, Height;
        public byte Levels = 1;
        public TextureFormat Format;
        /// <summary>Pixel data of all mip levels, as in the DDS body.</summary>
        public byte[] Data;
    }

    public class TextureDictionary
    {
        /// <summary>Textures sorted by NameHash, and the matching hashes.</summary>
        public Texture[] Textures = [];
        public uint[] TextureNameHashes = [];

        public void BuildFromTextureList(List<Texture> textures)
        {
            Textures = textures.Where(t => t != null).OrderBy(t => t.NameHash).ToArray();
            TextureNameHashes = Textures.Select(t => t.NameHash).ToArray();
        }

        internal Texture Lookup(uint hash) => Textures?.FirstOrDefault(t => t.NameHash == hash);
    }
}

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        /// <summary>
        /// Parses a DDS file with the plain 124-byte header (no DX10 extension) into a Texture with
        /// size, mip count, format (32-bit ARGB/XRGB or DXT1/3/5) and the pixel bytes of all levels.
        /// The leading magic word is not checked (this project's caller writes 0x20535444 there);
        /// the header size 124 and pixel-format size 32 are.
        /// </summary>
        public static Texture GetTexture(byte[] dds)
        {
            uint U(int o) => BinaryPrimitives.ReadUInt32LittleEndian(dds.AsSpan(o, 4));
            if (dds == null || dds.Length < 128 || U(4) != 124 || U(76) != 32)
                throw new InvalidDataException("Not a DDS file.");
            uint height = U(12), width = U(16), mips = Math.Max(1u, U(28)), pfFlags = U(80), fourCC = U(84);
            if (width == 0 || height == 0 || width > 16384 || height > 16384 || mips > 15) throw new InvalidDataException("Unsupported DDS size.");
            TextureFormat format;
            if ((pfFlags & 0x4) != 0)
                format = fourCC switch
                {
                    0x31545844 => TextureFormat.DXT1, 0x33545844 => TextureFormat.DXT3, 0x35545844 => TextureFormat.DXT5,
                    _ => throw new InvalidDataException("Unsupported DDS compression."),
                };
            else if ((pfFlags & 0x40) != 0 && U(88) == 32 && U(92) == 0xFF0000 && U(96) == 0xFF00 && U(100) == 0xFF)
                format = (pfFlags & 0x1) != 0 && U(104) == 0xFF000000 ? TextureFormat.A8R8G8B8 : TextureFormat.X8R8G8B8;
            else throw new InvalidDataException("Unsupported DDS pixel format.");
            long size = 0;
            for (int m = 0; m < mips; m++)
            {
                long w = Math.Max(1, width >> m), h = Math.Max(1, height >> m);
                size += format switch
                {
                    TextureFormat.DXT1 => ((w + 3) / 4) * ((h + 3) / 4) * 8,
                    TextureFormat.DXT3 or TextureFormat.DXT5 => ((w + 3) / 4) * ((h + 3) / 4) * 16,
                    _ => w * h * 4,
                };
            }
            if (dds.Length - 128 < size) throw new InvalidDataException("DDS pixel data truncated.");
            return new Texture { Width = (ushort)width, Height = (ushort)height, Levels = (byte)mips, Format = format, Data = dds.AsSpan(128, (int)size).ToArray() };
        }
    }
}
