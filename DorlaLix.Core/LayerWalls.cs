/*
 * Turns one layer's cut segments into perimeter paths. Endpoints are welded into a grid, duplicate
 * edges are dropped, and the edges are followed into closed rings. Each ring is oriented by how
 * deeply it is nested and offset inward once per wall. Any case the simple offset cannot prove
 * correct goes to LayerDistanceWalls: branching vertices, too many vertices, rings that cross or
 * touch, or an offset that fails a check. Cancellation makes Build return null.
 */
using System.Numerics;
namespace DorlaLix.Core;
/// <summary>
/// Area is the shoelace sum, positive for counterclockwise rings; Inside is an even-odd ray cast,
/// so a point in a hole counts as outside.
/// </summary>
public static class LayerWalls{private const double Eps=0.0001;private static double Cross(Vector2 a,Vector2 b)=>a.X*(double)b.Y-a.Y*(double)b.X;private static double Area(Vector2[]p){double a=0;for(int i=0;i<p.Length;i++)a+=Cross(p[i],p[(i+1)%p.Length]);return a/2;}private static bool Inside(Vector2 p,Vector2[]ring){bool inside=false;for(int i=0,j=ring.Length-1;i<ring.Length;j=i++){var pi=ring[i];var pj=ring[j];if(pi.Y>p.Y!=pj.Y>p.Y&&p.X<(double)(pj.X-pi.X)*(p.Y-pi.Y)/(pj.Y-pi.Y)+pi.X)inside=!inside;}return inside;}
/// <summary>
/// Projects p onto segment ab and clamps t to [0,1], so points past an end measure to that
/// endpoint; a zero-length segment measures to a.
/// </summary>
private static double PointDist(Vector2 p,Vector2 a,Vector2 b){var ab=b-a;double l=ab.LengthSquared();if(l==0)return Vector2.Distance(p,a);double t=Math.Clamp(Vector2.Dot(p-a,ab)/l,0,1);return Vector2.Distance(p,a+(float)t*ab);}
/// <summary>
/// Returns 0 only for a strict crossing; touching or collinear overlap falls through to the
/// endpoint distances, which are then 0 or near 0.
/// </summary>
private static double Distance(Vector2 a,Vector2 b,Vector2 c,Vector2 d){double o1=Cross(b-a,c-a),o2=Cross(b-a,d-a),o3=Cross(d-c,a-c),o4=Cross(d-c,b-c);if(((o1>0&&o2<0)||(o1<0&&o2>0))&&((o3>0&&o4<0)||(o3<0&&o4>0)))return 0;return Math.Min(Math.Min(PointDist(a,c,d),PointDist(b,c,d)),Math.Min(PointDist(c,a,b),PointDist(d,a,b)));}
/// <summary>
/// Drops a vertex lying within Eps of the line through its neighbours only if the path keeps going
/// forward (dot &gt;= 0), so (0,0),(1,0),(2,0) loses (1,0) but a back-tracking spike stays; never
/// shrinks below 3 points.
/// </summary>
private static Vector2[] Simplify(List<Vector2>list){bool changed=true;while(changed&&list.Count>3){changed=false;for(int i=list.Count-1;i>=0&&list.Count>3;i--){var prev=list[(i+list.Count-1)%list.Count];var cur=list[i];var next=list[(i+1)%list.Count];if(PointDist(cur,prev,next)<=Eps&&Vector2.Dot(cur-prev,next-cur)>=0){list.RemoveAt(i);changed=true;}}}return list.ToArray();}
public static LayerWallResult Build(LayerSegment[]lines,double width,int count,CancellationToken ct=default,LayerDistanceWalls.FieldProvider?field=null,double fillOverlap=0){LayerWallResult Fail(string msg)=>new(Array.Empty<WallPath>(),0,msg);
// Checks every pair of non-adjacent edges, skipping neighbours (j starts at i+2) and the closing
// pair of first and last edge; cancellation also reports false.
bool Simple(Vector2[]r){for(int i=0;i<r.Length;i++){if(ct.IsCancellationRequested)return false;for(int j=i+2;j<r.Length;j++)if((i!=0||j!=r.Length-1)&&Distance(r[i],r[(i+1)%r.Length],r[j],r[(j+1)%r.Length])<=Eps)return false;}return true;}
bool Apart(Vector2[]x,Vector2[]y,double min){for(int i=0;i<x.Length;i++){if(ct.IsCancellationRequested)return false;for(int j=0;j<y.Length;j++)if(Distance(x[i],x[(i+1)%x.Length],y[j],y[(j+1)%y.Length])<min)return false;}return true;}
// The fill overlap may be at most a quarter of the width, e.g. 0.1 for width 0.4.
if(!double.IsFinite(width)||width<=0||count<0)return Fail("Ungültige Wandparameter.");if(!double.IsFinite(fillOverlap)||fillOverlap<0||fillOverlap>width*.25)return Fail("Ungültige Füllungsüberlappung.");if(lines.Length==0)return new([],0,null);
// Welds points within Eps by searching the 3x3 neighbouring cells, so near points on either side
// of a cell border still merge; the first match wins.
var points=new List<Vector2>();var cells=new Dictionary<(long,long),List<int>>();int Vertex(Vector2 p){long gx=(long)Math.Floor(p.X/Eps),gy=(long)Math.Floor(p.Y/Eps);for(long x=gx-1;x<=gx+1;x++)for(long y=gy-1;y<=gy+1;y++)if(cells.TryGetValue((x,y),out var l))foreach(int i in l)if(Vector2.Distance(points[i],p)<=Eps)return i;int id=points.Count;points.Add(p);if(!cells.TryGetValue((gx,gy),out var list))cells[(gx,gy)]=list=new();list.Add(id);return id;}
// Zero-length segments are skipped, and each undirected edge is stored once, however many segments
// repeat it.
var adj=new List<List<int>>();var seen=new HashSet<(int,int)>();foreach(var l in lines){if(ct.IsCancellationRequested)return null;int a=Vertex(l.A),b=Vertex(l.B);if(a==b)continue;for(;adj.Count<points.Count;)adj.Add(new());if(seen.Add((Math.Min(a,b),Math.Max(a,b)))){adj[a].Add(b);adj[b].Add(a);}}for(;adj.Count<points.Count;)adj.Add(new());
// A vertex with odd degree means some path ends there, so the outline is open.
if(adj.Any(a=>a.Count%2!=0))return Fail("Offene Schichtkontur. Bitte Mesh prüfen.");
// Degree above 2 means branching outlines, which the ring walk below cannot follow.
if(adj.Any(a=>a.Count>2)){if(count==0)return new([],0,null);return LayerDistanceWalls.BuildSegments(seen.Select(e=>new LayerSegment(points[e.Item1],points[e.Item2])).ToArray(),0,width,count,ct,field,fillOverlap);}
var rings=new List<Vector2[]>();var used=new bool[points.Count];
// Every vertex has degree 2 here, so the next vertex is the neighbour we did not come from; rings
// with fewer than 3 points or near-zero area after simplifying are dropped.
for(int s=0;s<points.Count;s++){if(used[s]||adj[s].Count==0)continue;var ring=new List<Vector2>();int prev=-1,cur=s;do{if(ct.IsCancellationRequested)return null;if(used[cur])return Fail("Kontur nicht eindeutig.");used[cur]=true;ring.Add(points[cur]);int next=adj[cur][0]==prev?adj[cur][1]:adj[cur][0];prev=cur;cur=next;}while(cur!=s);var clean=Simplify(ring);if(clean.Length>=3&&!(Math.Abs(Area(clean))<1e-8))rings.Add(clean);}
if(rings.Count==0)return Fail("Keine geschlossene Schichtkontur.");
if(count==0)return new([],rings.Count,null);
if(rings.Sum(r=>r.Length)>256&&count>0)return LayerDistanceWalls.Build(rings.ToArray(),width,count,ct,field,fillOverlap);
if(rings.Sum(r=>r.Length)>6000)return new([],rings.Count,"Schichtkontur zu komplex für vollständige Prüfung.");
// Simple and Apart also return false when cancelled, hence the cancellation check before falling
// back.
for(int r=0;r<rings.Count;r++){if(!Simple(rings[r])){if(!ct.IsCancellationRequested)return LayerDistanceWalls.Build(rings.ToArray(),width,count,ct,field,fillOverlap);return null;}for(int o=0;o<r;o++)if(!Apart(rings[r],rings[o],Eps)){if(!ct.IsCancellationRequested)return LayerDistanceWalls.Build(rings.ToArray(),width,count,ct,field,fillOverlap);return null;}}
// Outer rings (even depth) end up with positive area and holes with negative area, so the left
// normal used below always points into the material.
for(int r=0;r<rings.Count;r++){var ring=rings[r];int depth=0;for(int other=0;other<rings.Count;other++)if(r!=other&&Inside(ring[0],rings[other]))depth++;if(Area(ring)>0!=(depth%2==0))Array.Reverse(ring);}
var walls=new List<WallPath>();string? warning=null;
// Wall centres lie at (i+0.5)*width; only the last of several walls shifts outward by fillOverlap,
// e.g. width 0.4, count 3, overlap 0.1 gives 0.2, 0.6, 0.9.
for(int i=0;i<count;i++){if(ct.IsCancellationRequested)return null;double overlap=i==count-1&&i>0?fillOverlap:0,d=(i+.5)*width-overlap;var candidate=new List<Vector2[]>();bool ok=true;
// Miter offset: (n1+n2)*d/(1+n1·n2) moves a 90° corner by d along both normals; a near-reversing
// corner makes div vanish and fails.
foreach(var ring in rings){var cr=new Vector2[ring.Length];for(int a=0;a<ring.Length;a++){var prev=Vector2.Normalize(ring[a]-ring[(a+ring.Length-1)%ring.Length]);var next=Vector2.Normalize(ring[(a+1)%ring.Length]-ring[a]);var n1=new Vector2(-prev.Y,prev.X);var n2=new Vector2(-next.Y,next.X);float div=1+Vector2.Dot(n1,n2);if(div<1e-6){ok=false;break;}cr[a]=ring[a]+(n1+n2)*(float)(d/div);if(!float.IsFinite(cr[a].X)||!float.IsFinite(cr[a].Y)){ok=false;break;}}
if(!ok||Math.Sign(Area(cr))!=Math.Sign(Area(ring))||!Simple(cr)){ok=false;break;}
// Each offset vertex must lie inside an odd number of rings, and each offset edge must stay at
// least d from every original edge.
for(int a=0;a<cr.Length&&ok;a++){if(ct.IsCancellationRequested)return null;var p=cr[a];var q=cr[(a+1)%cr.Length];if(rings.Count(o=>Inside(p,o))%2!=1){ok=false;break;}foreach(var o in rings){for(int b=0;b<o.Length;b++)if(Distance(p,q,o[b],o[(b+1)%o.Length])<d-.001){ok=false;break;}if(!ok)break;}}
if(!ok)break;
foreach(var other in candidate){if(!Apart(cr,other,width-.001)){ok=false;break;}}
if(!ok)break;
foreach(var other in walls){if(!Apart(cr,other.Points,width-overlap-.001)){ok=false;break;}}
if(!ok)break;candidate.Add(cr);}
if(ct.IsCancellationRequested)return null;
// One failing wall discards all accepted walls and rebuilds the whole layer with the distance
// builder.
if(!ok){return LayerDistanceWalls.Build(rings.ToArray(),width,count,ct,field,fillOverlap);}foreach(var p in candidate)walls.Add(new(p,i));}
return new(walls.ToArray(),rings.Count,warning);}}
