/*
 * Builds a WPF 3D preview of a triangle mesh in which every face takes one colour from a palette.
 * The constructor unrolls the mesh into three separate vertices per face, each carrying that
 * face's normal, and makes one frozen diffuse material per palette entry. Build then takes one
 * palette index per face and collects each face's three vertex indices into a list per colour. It
 * returns one model per colour actually used, and all of those models share the same positions and
 * normals. A record struct for rotation-ring hits and a record of stored window, camera, painting
 * and preview settings sit beside it.
 */
using DorlaLix.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Vector3 = System.Numerics.Vector3;
namespace DorlaLix.App
{
    public partial class MainWindow : Window
    {
        private readonly partial record struct RotationSegment;

        /// <summary>
        /// As a record struct it is an immutable value type whose equality compares all three
        /// fields.
        /// </summary>
        private readonly record struct RotationRingHit(int Axis, System.Windows.Vector Tangent, double PixelsPerDegree);

        private sealed class SolidColorMeshPreview
        {
            private readonly Mesh mesh;
            private readonly Material[] materials;
            /// <summary>
            /// Shared by every geometry Build creates; face i occupies entries 3i to 3i+2, which is
            /// the layout Build's index lists rely on.
            /// </summary>
            private readonly Point3DCollection positions = new();
            private readonly Vector3DCollection normals = new();

            public SolidColorMeshPreview(Mesh mesh, Vector3[] faceNormals, uint[] palette, bool vertexNormalsReady = false)
            {
                this.mesh = mesh;
                // Vertices are copied per face rather than shared, so each copy can hold its own
                // face's normal; a 12-face cube yields 36 positions and 36 normals.
                for (int faceIndex = 0; faceIndex < mesh.Faces.Length; faceIndex++)
                {
                    Face face = mesh.Faces[faceIndex];
                    Vector3 normal = FlatSurface.Normal(mesh, faceIndex);
                    foreach (int vertexIndex in new[] { face.A, face.B, face.C })
                    {
                        Vector3 vertex = mesh.Vertices[vertexIndex];
                        positions.Add(new Point3D(vertex.X, vertex.Y, vertex.Z));
                        normals.Add(new Vector3D(normal.X, normal.Y, normal.Z));
                    }
                }
                // Frozen collections are read-only, which lets every geometry from every Build
                // call reuse them.
                positions.Freeze();
                normals.Freeze();
                materials = palette.Select(color =>
                {
                    // Green comes from bits 8 to 15 and blue from the low 8 bits, since each byte
                    // cast keeps only the low 8 bits of the shifted value.
                    var material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color)));
                    material.Freeze();
                    return (Material)material;
                }).ToArray();
            }

            public Model3D Build(byte[] colors)
            {
                // Exactly one colour byte per face is required, checked before any geometry is
                // built.
                if (colors.Length != mesh.Faces.Length)
                    throw new ArgumentException("Farbdaten passen nicht zum Modell.");
                Int32Collection[] indicesPerMaterial = materials.Select(_ => new Int32Collection()).ToArray();
                for (int faceIndex = 0; faceIndex < colors.Length; faceIndex++)
                {
                    // The byte indexes the material lists directly, so it must be below the
                    // palette length or an IndexOutOfRangeException is thrown; face 2 with colour
                    // 1 adds 6, 7 and 8 to list 1.
                    Int32Collection indices = indicesPerMaterial[colors[faceIndex]];
                    indices.Add(3 * faceIndex);
                    indices.Add(3 * faceIndex + 1);
                    indices.Add(3 * faceIndex + 2);
                }
                var group = new Model3DGroup();
                for (int materialIndex = 0; materialIndex < indicesPerMaterial.Length; materialIndex++)
                {
                    // Unused palette entries produce no model, so a mesh painted in one colour
                    // gives a single child.
                    if (indicesPerMaterial[materialIndex].Count == 0)
                        continue;
                    indicesPerMaterial[materialIndex].Freeze();
                    var geometry = new MeshGeometry3D { Positions = positions, Normals = normals, TriangleIndices = indicesPerMaterial[materialIndex] };
                    geometry.Freeze();
                    FlatSurface.Register(geometry, mesh);
                    // Using the same material on the back keeps back-facing triangles drawn in the
                    // face's colour.
                    var model = new GeometryModel3D(geometry, materials[materialIndex]) { BackMaterial = materials[materialIndex] };
                    model.Freeze();
                    group.Children.Add(model);
                }
                group.Freeze();
                return group;
            }
        }

        /// <summary>
        /// As a positional record it gets value equality and init-only properties, and its constructor
        /// binds arguments by position, so inserting a parameter mid-list shifts every later argument.
        /// The members marked with ? can hold null as a state of its own, apart from false or zero,
        /// while the plain bool and double members always carry a value.
        /// </summary>
        private sealed partial record ViewSettings(
            double Left,
            double Top,
            double Width,
            double Height,
            bool Maximized,
            double Yaw,
            double Pitch,
            double Distance,
            double X,
            double Y,
            double Z,
            bool Rotate,
            bool? DarkTheme,
            bool AlwaysImportColors = false,
            double? BrushDiameter = null,
            double? AngleLimit = null,
            double? WandStrength = null,
            double? Extent = null,
            bool? FollowRound = null,
            string? PaintTool = null,
            double? ColorCleanupSize = null,
            bool? ColorCleanupProtect = null,
            bool? ColorCleanupAutomatic = null,
            bool? Gpu = null,
            bool? KeepProportions = null,
            bool? AllLayers = null,
            bool? ShowInfill = null,
            bool? ShowSupports = null,
            bool? FilamentColors = null,
            bool? SpeedColors = null,
            bool? BridgeColors = null,
            bool? TravelPaths = null,
            double? PlaneThickness = null);
    }
}
