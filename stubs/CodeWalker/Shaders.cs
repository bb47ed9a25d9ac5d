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
        public ShaderParametersBlock ParametersList = new();

        /// <summary>
        /// Reads the Parameters/Item elements (@name, @type "Texture" with a Name child, or
        /// "Vector" with x, y, z, w attributes), in document order.
        /// </summary>
        public void ReadXml(XmlNode node)
        {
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

    /// <summary>An uncompressed 32-bit ARGB texture of one level.</summary>
    public class Texture
    {
        public string Name;
        public uint NameHash;
        public ushort Width, Height;
        /// <summary>Pixel data, as in the DDS body.</summary>
        public byte[] Data;
    }

    public class TextureDictionary
    {
        /// <summary>Textures sorted by NameHash.</summary>
        public Texture[] Textures = [];

        public void BuildFromTextureList(List<Texture> textures)
        {
            Textures = textures.Where(t => t != null).OrderBy(t => t.NameHash).ToArray();
        }
    }
}

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        /// <summary>
        /// Parses a DDS file with the plain 124-byte header (no DX10 extension) holding the one
        /// uncompressed 32-bit ARGB level this project's caller writes into a Texture with size and
        /// pixel bytes. The leading magic word "DDS ", the header size 124 and the pixel-format size
        /// 32 are checked.
        /// </summary>
        public static Texture GetTexture(byte[] dds)
        {
            uint U(int o) => BinaryPrimitives.ReadUInt32LittleEndian(dds.AsSpan(o, 4));
            if (dds == null || dds.Length < 128 || U(0) != 0x20534444 || U(4) != 124 || U(76) != 32)
                throw new InvalidDataException("Not a DDS file.");
            uint height = U(12), width = U(16), pfFlags = U(80);
            if (width == 0 || height == 0 || width > 16384 || height > 16384) throw new InvalidDataException("Unsupported DDS size.");
            if ((pfFlags & 0x41) != 0x41 || U(88) != 32 || U(92) != 0xFF0000 || U(96) != 0xFF00 || U(100) != 0xFF || U(104) != 0xFF000000)
                throw new InvalidDataException("Unsupported DDS pixel format.");
            long size = (long)width * height * 4;
            if (dds.Length - 128 < size) throw new InvalidDataException("DDS pixel data truncated.");
            return new Texture { Width = (ushort)width, Height = (ushort)height, Data = dds.AsSpan(128, (int)size).ToArray() };
        }
    }
}
