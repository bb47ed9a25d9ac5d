/*
 * Detects overhangs and tests travel crossings. FdmOuterCrossings buckets each layer's outer-wall
 * segments into 5 mm cells and answers whether a straight move strictly crosses one, returning
 * null once its limits are hit. FdmOverhangPlanner samples each wall and skin segment against the
 * previous layer's coverage and sets per-segment overhang masks.
 */
using System.Numerics;
namespace DorlaLix.Core;

/// <summary>Gleichmäßiges Zellraster der Außenkontur-Segmente für Kreuzungstests.</summary>
public sealed class FdmOuterCrossings{
 /// <summary>
 /// totalChecks lives as long as the instance and adds up over every Crosses call, up to
 /// LayerCheckBudget.
 /// </summary>
 const double CellSize=5;const int MaxEntries=500_000;long totalChecks;const long LayerCheckBudget=4_000_000;
 static int Cell(float v)=>(int)Math.Floor(v/CellSize);
 /// <summary>
 /// Proper needs a strict sign change on both segments beyond 1e-7, so touching, shared end points
 /// and collinear overlap do not count as crossings.
 /// </summary>
 static double Cross(Vector2 a,Vector2 b,Vector2 c)=>(double)(b.X-a.X)*(c.Y-a.Y)-(double)(b.Y-a.Y)*(c.X-a.X);static bool Proper(Vector2 a,Vector2 b,Vector2 c,Vector2 d){double d1=Cross(a,b,c),d2=Cross(a,b,d),d3=Cross(c,d,a),d4=Cross(c,d,b);return ((d1>1e-7&&d2<-1e-7)||(d2>1e-7&&d1<-1e-7))&&((d3>1e-7&&d4<-1e-7)||(d4>1e-7&&d3<-1e-7));}
 readonly Dictionary<(int,int),List<(Vector2,Vector2)>> cells=new();bool available=true;
 /// <summary>
 /// Each segment goes into every cell of its bounding box; (0,0)–(12,3) fills cells x 0..2, y 0. If
 /// the total would exceed MaxEntries, the grid is cleared and Crosses then always returns null.
 /// </summary>
 public FdmOuterCrossings(FdmLayer layer,CancellationToken ct=default){int n=0;foreach(var p in layer.Paths)if(p.Kind==FdmPathKind.Outer)for(int i=1;i<p.Points.Length;i++){if((i&4095)==0)ct.ThrowIfCancellationRequested();var a=p.Points[i-1];var b=p.Points[i];if(a==b)continue;int x0=Cell(Math.Min(a.X,b.X)),x1=Cell(Math.Max(a.X,b.X)),y0=Cell(Math.Min(a.Y,b.Y)),y1=Cell(Math.Max(a.Y,b.Y));if((long)(x1-x0+1)*(long)(y1-y0+1)>MaxEntries-n){available=false;cells.Clear();return;}for(int x=x0;x<=x1;x++)for(int y=y0;y<=y1;y++){if(!cells.TryGetValue((x,y),out var list))cells[(x,y)]=list=new();list.Add((a,b));n++;}}}
 /// <summary>Echte Kreuzung mit einem Außenkontur-Segment in den durchlaufenen Zellen; null, wenn das Raster fehlt oder ein Prüfbudget erschöpft ist.</summary>
 public bool? Crosses(Vector2 a,Vector2 b,CancellationToken ct=default){if(!available||totalChecks>=LayerCheckBudget)return null;if(a==b||cells.Count==0)return false;int ax=Cell(a.X),ay=Cell(a.Y),bx=Cell(b.X),by=Cell(b.Y);double dx=b.X-a.X,dy=b.Y-a.Y;int sx=Math.Sign(dx),sy=Math.Sign(dy);double tx=sx==0?double.PositiveInfinity:((sx>0?ax+1:ax)*CellSize-a.X)/dx,ty=sy==0?double.PositiveInfinity:((sy>0?ay+1:ay)*CellSize-a.Y)/dy,deltaX=sx==0?double.PositiveInfinity:CellSize/Math.Abs(dx),deltaY=sy==0?double.PositiveInfinity:CellSize/Math.Abs(dy);int steps=0,checks=0;
  // Returns null after 100 000 edge tests in one call or when the shared budget runs out.
  bool? Test(int xx,int yy){if(!cells.TryGetValue((xx,yy),out var edges))return false;foreach(var(c,d) in edges){if(++checks>100_000||++totalChecks>LayerCheckBudget)return null;if(Proper(a,b,c,d))return true;}return false;}
  while(true){if((steps++&63)==0)ct.ThrowIfCancellationRequested();if(steps>2048)return null;var tested=Test(ax,ay);if(tested!=false)return tested;if(ax==bx&&ay==by)return false;
   // Cell walk along the segment: tx and ty are the parameters of the next vertical and horizontal
   // cell boundary, and the smaller one sets the step. When the segment passes exactly through a
   // corner, both side cells are tested before the diagonal step. After 2048 cells the walk
   // returns null.
   if(ax==bx){ay+=sy;ty+=deltaY;continue;}if(ay==by){ax+=sx;tx+=deltaX;continue;}if(Math.Abs(tx-ty)<1e-12){tested=Test(ax+sx,ay);if(tested!=false)return tested;tested=Test(ax,ay+sy);if(tested!=false)return tested;ax+=sx;ay+=sy;tx+=deltaX;ty+=deltaY;}else if(tx<ty){ax+=sx;tx+=deltaX;}else{ay+=sy;ty+=deltaY;}}}}
/// <summary>Markiert Segmente, die zu mindestens einem Viertel nicht auf der vorigen Schicht aufliegen, als Überhang; nicht vollständig prüfbare Schichten bleiben unverändert.</summary>
public static class FdmOverhangPlanner{
 /// <summary>
 /// The layer array is cloned, so the input job keeps its layers. Vase mode and calibration jobs
 /// are returned unchanged.
 /// </summary>
 public static FdmJob Apply(FdmJob job,CancellationToken ct=default){if(job.Settings.VaseMode||job.Calibration!=null)return job;var layers=(FdmLayer[])job.Layers.Clone();double nozzle=job.Settings.Nozzle;double total=0;int skipped=0;
   // Layer 0 is never checked, because each layer is tested against the coverage of the layer
   // below it.
   for(int i=1;i<layers.Length;i++){ct.ThrowIfCancellationRequested();var layer=layers[i];var cover=new FdmBridgePlanner.Coverage(layers[i-1],nozzle,ct,0.6);var paths=(FdmPath[])layer.Paths.Clone();long steps=0;double layerTotal=0;
     // Only kinds from Outer to Bottom in enum order are checked, and segments already marked as
     // bridges are skipped. Samples sit at the midpoints of n equal parts about half a nozzle
     // apart. With nozzle 0.4 and length 1.0, n=5: 2 unsupported samples mark the segment (8≥5), 1
     // does not (4<5). More than 1 000 000 samples in a layer mark the coverage incomplete.
     for(int p=0;p<paths.Length&&cover.Complete;p++){ct.ThrowIfCancellationRequested();var path=paths[p];if(path.Kind is >= FdmPathKind.Outer and <= FdmPathKind.Bottom){var mask=new bool[Math.Max(0,path.Points.Length-1)];for(int s=0;s<mask.Length&&cover.Complete;s++){bool preplanned=path.BridgeSegments is {} m&&s<m.Length&&m[s];if(preplanned)continue;var a=path.Points[s];var b=path.Points[s+1];double length=Vector2.Distance(a,b);if(length<1e-8)continue;int n=Math.Max(1,(int)Math.Ceiling(length/(nozzle*.5)));if((steps+=n)>1_000_000){cover.Complete=false;break;}int outside=0;for(int k=0;k<n&&cover.Complete;k++){if((k&1023)==0)ct.ThrowIfCancellationRequested();if(!cover.Supported(Vector2.Lerp(a,b,(k+.5f)/n)))outside++;}if(outside>0&&outside*4>=n){mask[s]=true;layerTotal+=length;}}
       // Any existing OverhangSegments value is replaced, with null when no segment qualifies.
       paths[p]=path with{OverhangSegments=mask.Any(b=>b)?mask:null};}}
     // An incomplete layer keeps its original paths and adds nothing to the total length.
     if(!cover.Complete){skipped++;continue;}layers[i]=layer with{Paths=paths};total+=layerTotal;}
   return job with{Layers=layers,Warnings=job.Warnings.Append($"Überhänge: {total:F1} mm gezielt langsamer; {skipped} Schichten nicht vollständig prüfbar.").ToArray()};}
}
