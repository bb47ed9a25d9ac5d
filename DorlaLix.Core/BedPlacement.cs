/*
 * Checks whether a model's bounding box lies inside the build volume and picks a bed spot beside
 * models already placed. TryPlace tests a few candidate corners and keeps the clear one nearest
 * the bed centre. PlaceForEditing falls back to parking the model past the right-hand edge when no
 * spot is clear.
 */
using System.Numerics;
namespace DorlaLix.Core;
public static class BedPlacement
{
 /// <summary>
 /// Any NaN or infinite coordinate fails, and Z may dip 0.001 below the bed to absorb rounding.
 /// </summary>
 public static bool Fits((Vector3 Min,Vector3 Max) bounds,PrinterProfile profile)=>float.IsFinite(bounds.Min.X)&&float.IsFinite(bounds.Min.Y)&&float.IsFinite(bounds.Min.Z)&&float.IsFinite(bounds.Max.X)&&float.IsFinite(bounds.Max.Y)&&float.IsFinite(bounds.Max.Z)&&bounds.Min.X>=0&&bounds.Min.Y>=0&&bounds.Min.Z>=-.001f&&bounds.Max.X<=profile.Width&&bounds.Max.Y<=profile.Depth&&bounds.Max.Z<=profile.Height;
 public static bool Fits(Mesh mesh,PrinterProfile profile)=>mesh.Vertices.Length>0&&Fits(mesh.Bounds(),profile);
 public static Mesh PlaceForEditing(Mesh mesh,PrinterProfile profile,IReadOnlyList<(Vector3 Min,Vector3 Max)> occupied,float gap=3)
 {var placed=TryPlace(mesh,profile,occupied,gap);if(placed!=null)return placed;var b=mesh.Bounds();var size=b.Max-b.Min;var x=occupied.Count==0?profile.Width/2:Math.Max(profile.Width,occupied.Max(o=>o.Max.X))+gap+size.X/2;return mesh.CenterOnBed(x,profile.Depth/2);}
 public static Mesh? TryPlace(Mesh mesh,PrinterProfile profile,IReadOnlyList<(Vector3 Min,Vector3 Max)> occupied,float gap=3)
 {var b=mesh.Bounds();var size=b.Max-b.Min;if(size.X>profile.Width||size.Y>profile.Depth||size.Z>profile.Height)return null;
  // Candidates are minimum corners at the near edge, centre and far edge of each axis. For
  // example, width 200 and model width 40 give 0, 80 and 160.
  var xs=new List<float>{0,(profile.Width-size.X)/2,profile.Width-size.X};var ys=new List<float>{0,(profile.Depth-size.Y)/2,profile.Depth-size.Y};
  foreach(var item in occupied){xs.Add(item.Max.X+gap);xs.Add(item.Min.X-size.X-gap);ys.Add(item.Max.Y+gap);ys.Add(item.Min.Y-size.Y-gap);}
  bool Clear(float x,float y)=>x>=0&&y>=0&&x+size.X<=profile.Width&&y+size.Y<=profile.Depth&&occupied.All(item=>x+size.X+gap<=item.Min.X||x>=item.Max.X+gap||y+size.Y+gap<=item.Min.Y||y>=item.Max.Y+gap);
  // Candidates are ordered by squared distance from the model's centre to the bed centre.
  var best=xs.Distinct().SelectMany(x=>ys.Distinct().Select(y=>(x,y))).Where(a=>Clear(a.x,a.y)).OrderBy(a=>MathF.Pow(a.x+size.X/2-profile.Width/2,2)+MathF.Pow(a.y+size.Y/2-profile.Depth/2,2)).Select(a=>(a.x,a.y)).Take(1);
  foreach(var (px,py) in best)return mesh.CenterOnBed(px+size.X/2,py+size.Y/2);
  return null;
 }
}
