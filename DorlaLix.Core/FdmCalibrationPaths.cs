/*
 * Shortens plain wall paths by dropping the inner points of straight, axis-aligned runs.
 */
using System.Numerics;

namespace DorlaLix.Core;
internal static class FdmCalibrationPaths {
private const float Tol=.001f;
private static Vector2[] Combine(Vector2[] points){
if(points.Length<3)return points;
var result=new List<Vector2>{points[0]};
for(int i=0,to;i<points.Length-1;i=to){
to=i+1; var d=points[to]-points[i];
bool h=Math.Abs(d.Y)<=Tol&&Math.Abs(d.X)>Tol; bool v=Math.Abs(d.X)<=Tol&&Math.Abs(d.Y)>Tol;
float Axis(Vector2 p)=>h?p.X:p.Y; float Other(Vector2 p)=>h?p.Y:p.X;
// A horizontal or vertical step is extended while the next points keep the other coordinate within
// Tol and move further the same way; (0,0),(5,0),(10,0),(10,5) becomes (0,0),(10,0),(10,5).
if(h||v){float sign=Math.Sign(h?d.X:d.Y); while(to+1<points.Length){var n=points[to+1];if(Math.Abs(Other(n)-Other(points[i]))>Tol||sign*(Axis(n)-Axis(points[to]))<=0)break;to++;}}
result.Add(points[to]);}
return [.. result];
}
public static FdmLayer[] CombineStraightWalls(FdmLayer[] layers)=>[.. layers.Select(l=>l with{Paths=l.Paths.Select(p=>p.Kind is FdmPathKind.Outer or FdmPathKind.Inner&&p.PointZ is null&&p.BridgeSegments is null&&p.SegmentSpeeds is null?p with{Points=Combine(p.Points)}:p).ToArray()})];
}
