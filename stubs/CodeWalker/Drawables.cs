// Stand-in for the GTA V resource format library (CodeWalker), written from this project's callers
// (CreatorYddDocument, CreatorYddExport). It does not read or write real game files.
using SharpDX;

namespace CodeWalker.GameFiles;

/// <summary>Axis-aligned box; W components are carried along unchanged.</summary>
public struct AABB_s
{
    public Vector4 Min;
    public Vector4 Max;
}

/// <summary>Light description; the callers only create empty lists of it, so it has no members.</summary>
public class LightAttributes
{
}

public class DrawableDictionary
{
    public uint FileUnknown;
    public uint[] Hashes;
    public ResourcePointerArray64<Drawable> Drawables;
}

public class DrawableGeometry
{
    public VertexBuffer VertexBuffer;
    public IndexBuffer IndexBuffer;
    public VertexData VertexData;
    public ShaderFX Shader;
    public ushort ShaderID;
    public AABB_s AABB;
}

public class DrawableModel
{
    public DrawableGeometry[] Geometries;
    public ushort GeometriesCount1, GeometriesCount2, GeometriesCount3;
    public ushort[] ShaderMapping;
    /// <summary>One box per geometry, preceded by an enclosing box when there are several.</summary>
    public AABB_s[] BoundsData;
    public byte RenderMask;
    public byte HasSkin;
}

/// <summary>Models of one drawable per detail level (High to VLow, plus Extra).</summary>
public class DrawableModelsBlock
{
    public Drawable Owner;
    public DrawableModel[] High, Med, Low, VLow, Extra;

    internal DrawableModel[][] Levels => [High, Med, Low, VLow, Extra];
}

public class Drawable
{
    public string Name;
    public ResourceSimpleList64<LightAttributes> LightAttributes;
    public uint FileVFT;
    public uint FileUnknown;
    public ShaderGroup ShaderGroup;
    public Vector3 BoundingCenter;
    public float BoundingSphereRadius;
    public Vector3 BoundingBoxMin;
    public Vector3 BoundingBoxMax;
    public float LodDistHigh, LodDistMed, LodDistLow, LodDistVlow;
    public uint FlagsHigh;
    public DrawableModelsBlock DrawableModels;
    /// <summary>Every model of every level in level order, each once; filled by BuildAllModels.</summary>
    public DrawableModel[] AllModels;
    /// <summary>Per level (High, Med, Low, VLow, Extra) the OR of its models' RenderMask; filled by BuildRenderMasks.</summary>
    public byte[] LevelRenderMasks = new byte[5];

    public void BuildAllModels()
    {
        var seen = new HashSet<DrawableModel>(ReferenceEqualityComparer.Instance);
        var list = new List<DrawableModel>();
        foreach (var level in DrawableModels?.Levels ?? [])
            foreach (var model in level ?? [])
                if (model != null && seen.Add(model)) list.Add(model);
        AllModels = list.ToArray();
    }

    /// <summary>
    /// Makes geometries with equal layouts (Flags, Types, Stride) share one declaration instance and
    /// gives every vertex buffer without a declaration the one of its vertex data.
    /// </summary>
    public void BuildVertexDecls()
    {
        var shared = new Dictionary<(uint, ulong, ushort), VertexDeclaration>();
        VertexDeclaration Share(VertexDeclaration d)
        {
            if (d == null) return null;
            var key = (d.Flags, (ulong)d.Types, d.Stride);
            if (!shared.TryGetValue(key, out var s)) shared[key] = s = d;
            return s;
        }
        foreach (var model in AllModels ?? [])
            foreach (var g in model?.Geometries ?? [])
            {
                if (g == null) continue;
                foreach (var data in new[] { g.VertexData, g.VertexBuffer?.Data1, g.VertexBuffer?.Data2 })
                    if (data != null) data.Info = Share(data.Info);
                if (g.VertexBuffer != null) g.VertexBuffer.Info = Share(g.VertexBuffer.Info ?? g.VertexData?.Info);
            }
    }

    public void BuildRenderMasks()
    {
        var levels = DrawableModels?.Levels ?? new DrawableModel[5][];
        LevelRenderMasks = new byte[5];
        for (int i = 0; i < 5; i++)
            foreach (var model in levels[i] ?? [])
                if (model != null) LevelRenderMasks[i] |= model.RenderMask;
    }
}
