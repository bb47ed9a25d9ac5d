// Stand-in for the GTA V resource format library (CodeWalker), written from this project's callers
// (CreatorYddDocument, CreatorYddExport). It does not read or write real game files.
// Vertex layouts: a declaration holds a 16-bit presence mask (Flags) and 16 four-bit component
// type codes (Types); component i's bytes follow those of every present component before it.
using System.Buffers.Binary;
using SharpDX;

namespace CodeWalker.GameFiles;

/// <summary>Sixteen 4-bit component type codes, component i in bits 4i..4i+3.</summary>
public enum VertexDeclarationTypes : ulong { }

/// <summary>Vertex layout identifier; the callers use the declaration's presence mask as its value.</summary>
public enum VertexType : uint { }

/// <summary>Storage type of one vertex component (the 4-bit code in VertexDeclarationTypes).</summary>
public enum VertexComponentType : byte
{
    Nothing = 0, Half2 = 1, Float = 2, Half4 = 3, Short2 = 4, Float2 = 5, Float3 = 6, Float4 = 7,
    UByte4 = 8, Colour = 9, Dec3N = 10, Short4 = 11, UShort2 = 12, UShort4 = 13, Byte4N = 14, UInt = 15,
}

public class VertexDeclaration
{
    public uint Flags;
    public ushort Stride;
    public byte Count;
    public VertexDeclarationTypes Types;

    public VertexComponentType GetComponentType(int index) => (VertexComponentType)(((ulong)Types >> (index * 4)) & 0xF);

    internal bool HasComponent(int index) => index >= 0 && index < 16 && (Flags & (1u << index)) != 0;

    internal static int SizeOf(VertexComponentType type) => type switch
    {
        VertexComponentType.Nothing => 0,
        VertexComponentType.Float2 or VertexComponentType.Half4 or VertexComponentType.Short4 or VertexComponentType.UShort4 => 8,
        VertexComponentType.Float3 => 12,
        VertexComponentType.Float4 => 16,
        _ => 4,
    };

    /// <summary>Byte offset of component index inside one vertex.</summary>
    internal int GetComponentOffset(int index)
    {
        int offset = 0;
        for (int i = 0; i < index; i++) if (HasComponent(i)) offset += SizeOf(GetComponentType(i));
        return offset;
    }

    /// <summary>Recomputes Count (present components) and Stride (their summed sizes) from Flags and Types.</summary>
    public void UpdateCountAndStride()
    {
        int count = 0, stride = 0;
        for (int i = 0; i < 16; i++)
        {
            if (!HasComponent(i)) continue;
            count++; stride += SizeOf(GetComponentType(i));
        }
        Count = (byte)count; Stride = (ushort)stride;
    }
}

/// <summary>Interleaved vertex bytes described by Info; components are read and written in place.</summary>
public class VertexData
{
    public VertexDeclaration Info;
    public int VertexStride;
    public int VertexCount;
    public VertexType VertexType;
    public byte[] VertexBytes;

    private int Stride => VertexStride > 0 ? VertexStride : Info.Stride;

    public void AllocateData(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        VertexCount = count;
        VertexBytes = new byte[checked(count * Stride)];
    }

    /// <summary>Span of one component of one vertex; the component must be present with the given type.</summary>
    private Span<byte> Slot(int vertex, int component, VertexComponentType expected)
    {
        if (Info == null || VertexBytes == null) throw new InvalidOperationException("Vertex data not allocated.");
        if ((uint)vertex >= (uint)VertexCount) throw new ArgumentOutOfRangeException(nameof(vertex));
        if (!Info.HasComponent(component) || Info.GetComponentType(component) != expected)
            throw new InvalidOperationException($"Vertex component {component} is not present as {expected}.");
        return VertexBytes.AsSpan(vertex * Stride + Info.GetComponentOffset(component), VertexDeclaration.SizeOf(expected));
    }

    private static float F(Span<byte> s, int i) => BinaryPrimitives.ReadSingleLittleEndian(s[(i * 4)..]);
    private static void F(Span<byte> s, int i, float v) => BinaryPrimitives.WriteSingleLittleEndian(s[(i * 4)..], v);

    public Vector3 GetVector3(int vertex, int component)
    {
        var s = Slot(vertex, component, VertexComponentType.Float3);
        return new Vector3(F(s, 0), F(s, 1), F(s, 2));
    }

    public Vector4 GetVector4(int vertex, int component)
    {
        var s = Slot(vertex, component, VertexComponentType.Float4);
        return new Vector4(F(s, 0), F(s, 1), F(s, 2), F(s, 3));
    }

    public void SetVector2(int vertex, int component, Vector2 v)
    {
        var s = Slot(vertex, component, VertexComponentType.Float2);
        F(s, 0, v.X); F(s, 1, v.Y);
    }

    public void SetVector3(int vertex, int component, Vector3 v)
    {
        var s = Slot(vertex, component, VertexComponentType.Float3);
        F(s, 0, v.X); F(s, 1, v.Y); F(s, 2, v.Z);
    }

    public void SetVector4(int vertex, int component, Vector4 v)
    {
        var s = Slot(vertex, component, VertexComponentType.Float4);
        F(s, 0, v.X); F(s, 1, v.Y); F(s, 2, v.Z); F(s, 3, v.W);
    }

    /// <summary>Stores the colour as four bytes R, G, B, A.</summary>
    public void SetColour(int vertex, int component, Color c)
    {
        var s = Slot(vertex, component, VertexComponentType.Colour);
        s[0] = c.R; s[1] = c.G; s[2] = c.B; s[3] = c.A;
    }
}

public class VertexBuffer
{
    public VertexDeclaration Info;
    public ushort VertexStride;
    public uint VertexCount;
    public VertexData Data1;
    public VertexData Data2;
}

public class IndexBuffer
{
    public ushort[] Indices;
}
