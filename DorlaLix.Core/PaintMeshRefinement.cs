/*
 * Subdivides a triangle mesh until no edge is longer than maxEdge, so colour painting can follow
 * finer detail. Each pass splits every too-long edge at its midpoint, shares that midpoint between
 * the faces on the edge, and copies each face's colour to its pieces. Passes repeat up to 16 times
 * or until nothing splits.
 */
using System.Numerics;
namespace DorlaLix.Core;
/// <summary>
/// Lengths are compared squared, so a maxEdge of 2 gives a threshold of 4. The mask records which
/// edges split: one split gives two triangles, two give three, and all three give four. If the
/// projected face count would pass limit, the result of the last finished pass is returned, never a
/// partial one.
/// </summary>
public static class PaintMeshRefinement{public static(Mesh Mesh,byte[] Colors)Refine(Mesh mesh,byte[] colors,float maxEdge,int limit=1_500_000){if(!float.IsFinite(maxEdge)||maxEdge<=0||colors.Length!=mesh.Faces.Length)throw new ArgumentException("Ungültige Verfeinerung.");if(mesh.Faces.Length>=limit)return(mesh,colors);float threshold=maxEdge*maxEdge;byte[]slots=colors;for(int pass=0;pass<16;pass++){var vertices=new List<Vector3>(mesh.Vertices);var mids=new Dictionary<(int,int),int>();var faces=new List<Face>();var nextColors=new List<byte>();int Mid(int a,int b){if(Vector3.DistanceSquared(vertices[a],vertices[b])<=threshold)return-1;var key=a<b?(a,b):(b,a);if(mids.TryGetValue(key,out int value))return value;value=vertices.Count;vertices.Add((vertices[a]+vertices[b])*.5f);mids.Add(key,value);return value;}void Add(int x,int y,int z,byte color){faces.Add(new(x,y,z));nextColors.Add(color);}for(int i=0;i<mesh.Faces.Length;i++){var face=mesh.Faces[i];int a=face.A,b=face.B,c=face.C;int ab=Mid(a,b),bc=Mid(b,c),ca=Mid(c,a);int mask=(ab>=0?1:0)|(bc>=0?2:0)|(ca>=0?4:0);switch(mask){case 0:Add(a,b,c,slots[i]);break;case 1:Add(a,ab,c,slots[i]);Add(ab,b,c,slots[i]);break;case 2:Add(b,bc,a,slots[i]);Add(bc,c,a,slots[i]);break;case 4:Add(c,ca,b,slots[i]);Add(ca,a,b,slots[i]);break;case 3:Add(b,bc,ab,slots[i]);Add(a,ab,c,slots[i]);Add(ab,bc,c,slots[i]);break;case 6:Add(c,ca,bc,slots[i]);Add(b,bc,a,slots[i]);Add(bc,ca,a,slots[i]);break;case 5:Add(a,ab,ca,slots[i]);Add(c,ca,b,slots[i]);Add(ca,ab,b,slots[i]);break;default:Add(a,ab,ca,slots[i]);Add(ab,b,bc,slots[i]);Add(ca,bc,c,slots[i]);Add(ab,bc,ca,slots[i]);break;}if(faces.Count+(mesh.Faces.Length-i-1)>limit)return(mesh,slots);}if(mids.Count==0)return(mesh,slots);mesh=new(vertices.ToArray(),faces.ToArray());slots=nextColors.ToArray();}return(mesh,slots);}}
