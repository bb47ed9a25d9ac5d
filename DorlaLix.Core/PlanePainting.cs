/*
 * Paints every part of a mesh that lies in a horizontal Z band with one colour slot, cutting faces
 * that cross the band's lower or upper plane. Each crossing face is clipped against the planes,
 * the pieces are fanned back into triangles, and only the piece inside the band takes the new
 * slot. Cut points are cached per edge and height, so neighbouring faces share them. The input
 * arrays are only read, so a thrown error leaves the model as it was.
 */
using System.Numerics;
namespace DorlaLix.Core;
/// <summary>
/// Intersection reuses an endpoint that already lies on the plane and interpolates in double from
/// the lower end to the higher one. Clip keeps the polygon's side on or above (or below) z and
/// drops repeated corners. Emit fans from the first corner and skips zero-area triangles.
/// </summary>
public static class PlanePainting{public static(Mesh Mesh,byte[] Colors)Paint(Mesh mesh,byte[] colors,float center,float thickness,byte slot,int faceLimit=4_000_000){if(colors.Length!=mesh.Faces.Length||!float.IsFinite(center)||!float.IsFinite(thickness)||thickness<=0||faceLimit<mesh.Faces.Length)throw new ArgumentException("Ungültige Ebenen-Einfärbung.");float lower=center-thickness/2,upper=center+thickness/2;if(!float.IsFinite(lower)||!float.IsFinite(upper)||lower>=upper)throw new ArgumentException("Ungültige Ebenendicke.");var vertices=new List<Vector3>(mesh.Vertices);var outputFaces=new List<Face>(mesh.Faces.Length);var paint=new List<byte>(colors.Length);var cuts=new Dictionary<(int,int,float),int>();bool modified=false;int Intersection(int first,int second,float z){if(vertices[first].Z==z)return first;if(vertices[second].Z==z)return second;if(first>second)(first,second)=(second,first);var key=(first,second,z);if(cuts.TryGetValue(key,out int existing))return existing;var from=vertices[first];var to=vertices[second];if(from.Z>to.Z)(from,to)=(to,from);double ratio=((double)z-from.Z)/((double)to.Z-from.Z);int index=vertices.Count;vertices.Add(new((float)(from.X+((double)to.X-from.X)*ratio),(float)(from.Y+((double)to.Y-from.Y)*ratio),z));cuts.Add(key,index);return index;}List<int> Clip(List<int> polygon,float z,bool above){var result=new List<int>(polygon.Count+1);if(polygon.Count==0)return result;int previous=polygon[^1];bool previousInside=above?vertices[previous].Z>=z:vertices[previous].Z<=z;void Add(int index){if(result.Count==0||result[^1]!=index)result.Add(index);}foreach(int current in polygon){bool currentInside=above?vertices[current].Z>=z:vertices[current].Z<=z;if(currentInside!=previousInside)Add(Intersection(previous,current,z));if(currentInside)Add(current);previous=current;previousInside=currentInside;}if(result.Count>1&&result[0]==result[^1])result.RemoveAt(result.Count-1);return result;}void Emit(List<int> poly,byte color){for(int second=1;second+1<poly.Count;second++){int a=poly[0],b=poly[second],c=poly[second+1];if(Vector3.Cross(vertices[b]-vertices[a],vertices[c]-vertices[a]).LengthSquared()==0)continue;if(outputFaces.Count>=faceLimit)throw new InvalidOperationException("Ebenen-Einfärbung: Dreieckslimit erreicht; Modell unverändert.");outputFaces.Add(new(a,b,c));paint.Add(color);}}
// A face that touches a plane only from outside keeps its colour. Example: for corners at Z 0 and
// 10 and a band from 4 to 6, the parts below 4 and above 6 keep the old colour and the strip from
// 4 to 6 gets slot.
for(int i=0;i<mesh.Faces.Length;i++){var face=mesh.Faces[i];byte color=colors[i];float za=vertices[face.A].Z,zb=vertices[face.B].Z,zc=vertices[face.C].Z;float zMin=Math.Min(za,Math.Min(zb,zc)),zMax=Math.Max(za,Math.Max(zb,zc));if(zMax<lower||zMin>upper||(zMax==lower&&zMin<lower)||(zMin==upper&&zMax>upper)){outputFaces.Add(face);paint.Add(color);continue;}if(zMin>=lower&&zMax<=upper){outputFaces.Add(face);paint.Add(slot);modified|=color!=slot;continue;}var working=new List<int>{face.A,face.B,face.C};if(zMin<lower){Emit(Clip(working,lower,false),color);working=Clip(working,lower,true);}if(zMax>upper){Emit(Clip(working,upper,true),color);working=Clip(working,upper,false);}
int before = outputFaces.Count;
Emit(working,slot);
// A change counts only when a slot piece was actually emitted over a different colour.
modified |= color != slot && outputFaces.Count > before;
if (outputFaces.Count > faceLimit) throw new InvalidOperationException("Ebenen-Einfärbung: Dreieckslimit erreicht; Modell unverändert.");}
    if (outputFaces.Count > faceLimit) throw new InvalidOperationException("Ebenen-Einfärbung: Dreieckslimit erreicht; Modell unverändert.");
    // With no colour change, the original mesh and array are returned and any cut vertices are
    // discarded.
    if (!modified) return (mesh, colors);
    return (new Mesh(vertices.ToArray(), outputFaces.ToArray()), paint.ToArray());
}}
