/*
 * Keeps triangle meshes as vertices with index-triple faces and moves them onto the print bed.
 */
using System.Numerics;
namespace DorlaLix.Core;
public readonly record struct Face(int A,int B,int C);
/// <summary>
/// The offset centres the bounding box on x,y and lowers the lowest point to Z zero.
/// </summary>
public sealed record Mesh(Vector3[] Vertices,Face[] Faces){public (Vector3 Min,Vector3 Max)Bounds(){var min=Vertices[0];var max=min;foreach(var v in Vertices){min=Vector3.Min(min,v);max=Vector3.Max(max,v);}return(min,max);}public Mesh CenterOnBed(float x,float y){var (min,max)=Bounds();var offset=new Vector3(x-(min.X+max.X)/2,y-(min.Y+max.Y)/2,-min.Z);return new Mesh(Vertices.Select(v=>v+offset).ToArray(),Faces);}}
