/*
 * Checks a triangle mesh, scales its coordinates down by 1000 and writes it as a YDD holding one
 * drawable whose only shader samples a generated white texture, so the colour comes from per-face
 * vertex colours. Create does all the work. WhiteTexture feeds both the texture dictionary and the
 * shader. The faces are cut into chunks, and each chunk becomes one geometry with unshared
 * vertices. The chunk boxes become the model bounds, and the saved bytes are parsed again by
 * CreatorYddDocument before they are returned.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.IO;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
namespace DorlaLix.Core
{
    // Builds a static YDD (drawable dictionary) holding one textured drawable made from a mesh.
    public static class CreatorYddExport
    {
        /// <summary>
        /// Converts a System.Numerics vector to the SharpDX type that the CodeWalker setters and
        /// drawable fields expect.
        /// </summary>
        static SharpDX.Vector3 D(Vector3 p) => new(p.X, p.Y, p.Z);
        /// <summary>
        /// Builds a CodeWalker box from two corners, with the unused W components set to 0.
        /// </summary>
        static AABB_s B(Vector3 lo, Vector3 hi) => new()
        {
            Min = new(lo.X, lo.Y, lo.Z, 0),
            Max = new(hi.X, hi.Y, hi.Z, 0)
        };
        // Opaque white 4x4 uncompressed 32-bit ARGB texture for the diffuse sampler,
        // so the model renders with its vertex colours (matMaterialColorScale stays at 1,1,1).
        static Texture WhiteTexture()
        {
            // 4 bytes of magic, a 124-byte header, and 64 bytes of pixel data (4x4 pixels at 4
            // bytes each).
            var dds = new byte[4 + 124 + 64];
            void U(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(dds.AsSpan(o, 4), v);
            U(0,0x20534444); U(4,124); U(8,0x100F); U(12,4); U(16,4); U(20,16);
            U(76,32); U(80,0x41); U(88,32); U(92,0xFF0000); U(96,0xFF00); U(100,0xFF); U(104,0xFF000000);
            U(108,0x1000); // DDSCAPS_TEXTURE
            // Sets every pixel byte after the 128-byte header to 0xFF, so each pixel is opaque
            // white.
            Array.Fill(dds, (byte)0xFF, 128, 64);
            var tex = DDSIO.GetTexture(dds);
            tex.Name = "dorlalix_white";
            tex.NameHash = JenkHash.GenHash(tex.Name);
            return tex;
        }
        /// <summary>
        /// Returns the saved YDD bytes, or throws InvalidDataException if the mesh is rejected or
        /// the reloaded file does not match it.
        /// </summary>
        public static byte[] Create(Mesh mesh, string name, uint[] colours = null)
        {
            // Faces are split into geometries of at most 21000 faces each.
            if (mesh.Vertices.Length == 0 || mesh.Faces.Length == 0 || mesh.Faces.Length > 500000
                || mesh.Vertices.Any(p => !CreatorVertexEditing.Finite(p))
                || mesh.Faces.Any(f => (uint)f.A >= mesh.Vertices.Length || (uint)f.B >= mesh.Vertices.Length || (uint)f.C >= mesh.Vertices.Length))
                throw new InvalidDataException("Ungültiges YDD-Netz.");
            // Lower-cases the name, replaces anything other than an ASCII letter, digit or
            // underscore with '_', and keeps at most 80 characters, so "My Model!" becomes
            // "my_model_".
            name = new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_').Take(80).ToArray());
            if (name.Length == 0) name = "dorlalix_model";
            var white = WhiteTexture();
            var td = new TextureDictionary();
            td.BuildFromTextureList(new() { white });
            var shader = new ShaderFX();
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<Item><Name>default</Name><FileName>default.sps</FileName><RenderBucket value=\"0\"/><Parameters><Item name=\"DiffuseSampler\" type=\"Texture\"><Name>dorlalix_white</Name></Item><Item name=\"matMaterialColorScale\" type=\"Vector\" x=\"1\" y=\"1\" z=\"1\" w=\"1\"/></Parameters></Item>");
            shader.ReadXml(doc.DocumentElement);
            // Parameter 0 is DiffuseSampler because it comes first in the XML, and the texture
            // object is attached here directly.
            shader.ParametersList.Parameters[0].Data = white;
            var group = new ShaderGroup { TextureDictionary = td, Shaders = new ResourcePointerArray64<ShaderFX> { data_items = [shader] } };
            var geometries = new List<DrawableGeometry>();
            // Chunks of at most 21000 faces give at most 63000 unshared vertices, which keeps
            // every index within ushort. The 500000-face limit allows at most 24 chunks.
            for (int f0 = 0; f0 < mesh.Faces.Length; f0 += 21000)
            {
                int faceCount = Math.Min(21000, mesh.Faces.Length - f0);
                // Position, normal, colour and UV0; every face has its own vertices.
                var decl = new VertexDeclaration { Types = (VertexDeclarationTypes)0x7755555555996996L, Flags = 89 };
                decl.UpdateCountAndStride();
                var data = new VertexData { Info = decl, VertexStride = (int)decl.Stride, VertexType = (VertexType)decl.Flags };
                data.AllocateData(faceCount * 3);
                var vertices = new Vector3[faceCount * 3];
                var indices = new ushort[faceCount * 3];
                for (int local = 0; local < faceCount; local++)
                {
                    var face = mesh.Faces[f0 + local];
                    // Divides each coordinate by 1000, so a vertex at (2500, 0, 1000) becomes
                    // (2.5, 0, 1).
                    var pa = mesh.Vertices[face.A] / 1000f; var pb = mesh.Vertices[face.B] / 1000f; var pc = mesh.Vertices[face.C] / 1000f;
                    var normal = Vector3.Cross(pb - pa, pc - pa);
                    // Degenerate faces, whose cross product has a squared length of 1e-20 or less,
                    // would fail to normalise, so they get UnitZ instead.
                    normal = normal.LengthSquared() > 1e-20f ? Vector3.Normalize(normal) : Vector3.UnitZ;
                    // Per-face colours are used only when the array has exactly one entry per
                    // face; otherwise every face is white.
                    uint color = colours != null && colours.Length == mesh.Faces.Length ? colours[f0 + local] : 0xFFFFFF;
                    for (int j = 0; j < 3; j++)
                    {
                        int vi = local * 3 + j; var p = j == 0 ? pa : (j == 1 ? pb : pc);
                        // Each corner gets its own vertex, so the index list is just 0, 1, 2, …
                        // and each face keeps a flat normal and a single colour.
                        vertices[vi] = p; indices[vi] = (ushort)vi;
                        data.SetVector3(vi, 0, D(p)); data.SetVector3(vi, 3, D(normal));
                        // Splits 0xRRGGBB into bytes, so 0x336699 gives R=0x33, G=0x66, B=0x99,
                        // always with alpha 255.
                        data.SetColour(vi, 4, new SharpDX.Color((byte)(color>>16), (byte)(color>>8), (byte)color, (byte)255));
                        // UV0 is taken from the X and Y of the scaled position.
                        data.SetVector2(vi, 6, new SharpDX.Vector2(p.X, p.Y));
                    }
                }
                var vb = new VertexBuffer { Info = decl, VertexStride = decl.Stride, VertexCount = (uint)vertices.Length, Data1 = data, Data2 = data };
                geometries.Add(new DrawableGeometry { VertexBuffer = vb, VertexData = data, IndexBuffer = new() { Indices = indices }, ShaderID = 0, Shader = shader, AABB = B(vertices.Aggregate(Vector3.Min), vertices.Aggregate(Vector3.Max)) });
            }
            var (raw0,raw1) = mesh.Bounds();
            Vector3 lo = raw0 / 1000f, hi = raw1 / 1000f;
            Vector3 center = (lo + hi) / 2;
            var bounds = geometries.Select(g => g.AABB).ToList();
            // With several geometries, the box of the whole mesh is placed before the per-geometry
            // boxes; a single geometry keeps only its own box.
            if (bounds.Count > 1) bounds.Insert(0, B(lo, hi));
            // ShaderMapping is all zeros, so every geometry uses the single shader.
            var model = new DrawableModel { Geometries = geometries.ToArray(), GeometriesCount1=(ushort)geometries.Count, GeometriesCount2=(ushort)geometries.Count, GeometriesCount3=(ushort)geometries.Count, ShaderMapping=new ushort[geometries.Count], BoundsData=bounds.ToArray(), RenderMask=255 };
            // The bounding sphere is centred on the box centre, with a radius equal to the
            // farthest scaled vertex's distance from it.
            var drawable = new Drawable { Name = name, LightAttributes = new ResourceSimpleList64<LightAttributes>(), FileVFT=0x40573178, FileUnknown=1, ShaderGroup=group, BoundingBoxMin=D(lo), BoundingBoxMax=D(hi), BoundingCenter=D(center), BoundingSphereRadius=mesh.Vertices.Max(v=>Vector3.Distance(v/1000f,center)), LodDistHigh=9998,LodDistMed=9998,LodDistLow=9998,LodDistVlow=9998, FlagsHigh=1 };
            drawable.DrawableModels = new() { Owner = drawable, High = [model] };
            drawable.BuildAllModels(); drawable.BuildVertexDecls(); drawable.BuildRenderMasks();
            var yddFile = new YddFile { DrawableDict = new() { FileUnknown = 1, Hashes=[JenkHash.GenHash(name)], Drawables = new(){ data_items=[drawable] } } };
            var ydd = yddFile.Save();
            var preview = new CreatorYddDocument(ydd);
            // Parses the saved bytes again and rejects the result if it loads as skinned or its
            // preview face count differs from the input.
            if (preview.Skinned || preview.Preview.Faces.Length != mesh.Faces.Length) throw new InvalidDataException("YDD-Export: Rundlaufprüfung fehlgeschlagen.");
            return ydd;
        }
    }
}
