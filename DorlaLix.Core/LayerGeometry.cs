/*
 * Cuts meshes with the horizontal plane at height z: each triangle that crosses z yields one
 * segment joining its two edge crossings, collected across all meshes in face order, with
 * cancellation polled every 1024 faces.
 */
using System.Numerics;
namespace DorlaLix.Core;
/// <summary>One native toolpath line in mesh X/Y millimetres.</summary>
public readonly record struct LayerSegment(Vector2 A,Vector2 B);
public static class LayerContours
{
 /// <summary>Returns native toolpath lines at a Z, or null when cancelled.</summary>
 public static LayerSegment[]? Intersect(IReadOnlyList<Mesh> meshes,double z,CancellationToken ct=default)
 {
  var result=new List<LayerSegment>();
  foreach(var mesh in meshes)
  {
   for(int i=0;i<mesh.Faces.Length;i++)
   {
    if((i&1023)==0&&ct.IsCancellationRequested)return null;
    var f=mesh.Faces[i];var a=mesh.Vertices[f.A];var b=mesh.Vertices[f.B];var c=mesh.Vertices[f.C];
    Vector2 first=default,second=default;int count=0;
    void Edge(System.Numerics.Vector3 p,System.Numerics.Vector3 q)
    {
     // An edge counts only when its ends lie on opposite sides of z, a vertex exactly at z
     // counting as below, so a triangle yields zero or two crossings.
     if((p.Z>z)==(q.Z>z))return;
     double t=(z-p.Z)/((double)q.Z-p.Z);var point=new Vector2((float)(p.X+t*((double)q.X-p.X)),(float)(p.Y+t*((double)q.Y-p.Y)));
     if(count++==0)first=point;else second=point;
    }
    Edge(a,b);Edge(b,c);Edge(c,a);
    // Zero-length segments are dropped.
    if(count==2&&first!=second)result.Add(new(first,second));
   }
  }
  return ct.IsCancellationRequested?null:result.ToArray();
 }
}
