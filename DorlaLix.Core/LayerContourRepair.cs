/*
 * Repairs layer outlines in two passes built the same way: each point is merged into the first
 * earlier point within a tolerance, found through a grid of tolerance-sized cells searched three
 * by three, and edges are kept as unordered vertex-index pairs so reversed duplicates collapse.
 * Canonicalize only welds and dedupes. NormalizeOverlaps also splits each edge at other vertices
 * lying on it and returns the result only if LayerWalls.Build reports no warning. Both return null
 * on cancellation.
 */
using System.Numerics;
namespace DorlaLix.Core;
/// <summary>Deterministic native contour repair shared by preview and printer export.</summary>
public static class LayerContourRepair
{
 /// <summary>Exactly snap-welds and removes duplicate or reverse segments in one contour.</summary>
 public static LayerSegment[]? Canonicalize(LayerSegment[] lines,CancellationToken ct=default)
 {
  var points=new List<Vector2>();
  var buckets=new Dictionary<(long X,long Y),List<int>>();
  const double S=0.0001;
  int Vertex(Vector2 p)
  {
   // Cells are S wide, so any point within S lies in this cell or a neighbour; the first match in
   // scan order wins, not the nearest.
   var cursor=((long)Math.Floor(p.X/S),(long)Math.Floor(p.Y/S));
   for(long bucketX=cursor.Item1-1;bucketX<=cursor.Item1+1;bucketX++)
    for(long bucketY=cursor.Item2-1;bucketY<=cursor.Item2+1;bucketY++)
     if(buckets.TryGetValue((bucketX,bucketY),out var candidates))
      foreach(int index in candidates)
       if(Vector2.Distance(points[index],p)<=S)return index;
   int created=points.Count;points.Add(p);
   if(!buckets.TryGetValue(cursor,out var bucket))buckets[cursor]=bucket=new();
   bucket.Add(created);return created;
  }
  var unique=new HashSet<(int,int)>();var output=new List<LayerSegment>(lines.Length);
  foreach(var line in lines)
  {
   if(ct.IsCancellationRequested)return null;
   var first=Vertex(line.A);var second=Vertex(line.B);
   // Skips segments whose ends weld together and any segment already seen in either direction.
   if(first==second||!unique.Add((Math.Min(first,second),Math.Max(first,second))))continue;
   // Emits welded positions, so endpoints shared by segments become exactly equal.
   output.Add(new LayerSegment(points[first],points[second]));
  }
  return output.ToArray();
 }
 /// <summary>Conservatively splits extruded walls at collinear T-junction points.</summary>
 public static LayerSegment[]? NormalizeOverlaps(LayerSegment[] lines,double nozzle,CancellationToken ct=default)
 {
  // Rejects tiny or very large layers and invalid nozzle widths first, since the split pass
  // compares every edge with every point.
  if(lines.Length<3||lines.Length>6000||!double.IsFinite(nozzle)||nozzle<=0)return null;
  // Tolerance is nozzle × 0.00125 capped at 0.0005: a 0.4 nozzle gives 0.0005, a 0.2 nozzle
  // 0.00025.
  double tolerance=Math.Min(0.0005,nozzle*0.00125);var points=new List<Vector2>();
  var buckets=new Dictionary<(long X,long Y),List<int>>();
  int Vertex(Vector2 p)
  {
   var c=((long)Math.Floor(p.X/tolerance),(long)Math.Floor(p.Y/tolerance));
   for(long x=c.Item1-1;x<=c.Item1+1;x++)for(long y=c.Item2-1;y<=c.Item2+1;y++)
     if(buckets.TryGetValue((x,y),out var candidates))foreach(int i in candidates)
       if(Vector2.Distance(points[i],p)<=tolerance)return i;
   int created=points.Count;points.Add(p);
   if(!buckets.TryGetValue(c,out var bucket))bucket=[];buckets[c]=bucket;bucket.Add(created);
   return created;
  }
  var original=new HashSet<(int,int)>();
  foreach(var line in lines)
  {
   if(ct.IsCancellationRequested)return null;
   int first=Vertex(line.A),second=Vertex(line.B);
   if(first!=second)original.Add((Math.Min(first,second),Math.Max(first,second)));
  }
  var rewritten=new HashSet<(int,int)>();
  foreach(var edge in original)
  {
   if(ct.IsCancellationRequested)return null;
   Vector2 a=points[edge.Item1],b=points[edge.Item2],delta=b-a;double sizeSquared=delta.LengthSquared();
   // Endpoints sit at positions 0 and 1, and points found on the edge are inserted between them.
   var splits=new List<(double Position,int Vertex)>{(0,edge.Item1),(1,edge.Item2)};
   for(int i=0;i<points.Count;i++)
   {
    if(i==edge.Item1||i==edge.Item2)continue;var p=points[i];
    if(p.X<Math.Min(a.X,b.X)-tolerance||p.X>Math.Max(a.X,b.X)+tolerance||p.Y<Math.Min(a.Y,b.Y)-tolerance||p.Y>Math.Max(a.Y,b.Y)+tolerance)continue;
    // Fraction of the way from a to b of p's projection: a=(0,0), b=(2,0), p=(0.5,0.0002) gives
    // 0.25.
    double position=(((double)(p.X-a.X)*delta.X)+((double)(p.Y-a.Y)*delta.Y))/sizeSquared;
    // Keeps only points strictly inside the edge that lie within tolerance of their projection.
    if(position<=0||position>=1||Vector2.Distance(p,a+(float)position*delta)>tolerance)continue;
    splits.Add((position,i));
   }
   splits.Sort((x,y)=>x.Position.CompareTo(y.Position));
   // Consecutive sorted split points become the replacement sub-edges.
   for(int i=1;i<splits.Count;i++)
   {
    int first=splits[i-1].Vertex,second=splits[i].Vertex;
    if(first!=second)rewritten.Add((Math.Min(first,second),Math.Max(first,second)));
   }
  }
  var output=rewritten.Select(e=>new LayerSegment(points[e.Item1],points[e.Item2])).ToArray();
  // Accept a local rewrite only when the complete normalized layer remains a printable flow path.
  if(output.Length<3||LayerWalls.Build(output,nozzle,0,ct,null,0)is not { Warning:null})return null;
  return output;
 }
}
