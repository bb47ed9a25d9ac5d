/*
 * Supplies calibration geometry: binary STL templates read from embedded resources, a temperature
 * recipe per filament, and labelled towers. SpeedTower describes a tower as axis-aligned boxes and
 * snaps them onto one grid built from every box edge. It then fills the covered cells and emits
 * only the cell faces that border empty space.
 */
using System.Numerics;using System.IO;namespace DorlaLix.Core;
public static class CalibrationModels
{
 public const string VaseName="DorlaLix Vasentest", BenchyName="DorlaLix Demo · Mini Benchy";
 public static readonly string[] Materials={"PLA","PETG","ABS","ASA","TPU"};
 /// <summary>
 /// Only the first switch rejects unknown materials; the second falls back to 220, which TPU also
 /// gets. The fifth argument is round(10/layer) with a floor of 10, so a layer of 0.2 gives 50.
 /// </summary>
 public static FdmCalibrationRecipe Temperature(string material,double layer)=>new("Temperatur",material switch{"PLA"=>210,"PETG"=>250,"ABS"=>265,"ASA"=>260,"TPU"=>250,_=>throw new ArgumentException("Unbekanntes Filament.")},material switch{"PLA"=>180,"PETG"=>220,"ABS"=>235,"ASA"=>230,_=>220},-5,Math.Max(10,(int)Math.Round(10/layer)),layer,material);
 /// <summary>Start and end temperature of the material's tower; no material counts as PLA.</summary>
 public static (int Start,int End) Range(string? material){var r=Temperature(material??Materials[0],.2);return(r.Start,r.End);}
 public static Mesh Load(string file)
 {using var stream=typeof(CalibrationModels).Assembly.GetManifestResourceStream($"DorlaLix.CalibrationModels.{file}.stl") ?? throw new InvalidOperationException($"Kalibriervorlage fehlt: {file}");
 // Binary STL has an 80-byte header, a triangle count, then 50 bytes per triangle, so the stream
 // length must match exactly.
 using var r=new BinaryReader(stream);r.ReadBytes(80);uint n=r.ReadUInt32();if(n==0||n>2_000_000||stream.Length!=84+50L*n)throw new InvalidDataException("Ungültige Kalibriervorlage.");
 var verts=new List<Vector3>();var faces=new List<Face>();var ids=new Dictionary<Vector3,int>();int Vertex(){var p=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!ids.TryGetValue(p,out int id)){id=verts.Count;ids.Add(p,id);verts.Add(p);}return id;}
 // The 12-byte normal and 2-byte attribute are skipped. Corners merge by exact coordinate
 // equality, and triangles that collapse as a result are dropped.
 for(uint i=0;i<n;i++){r.ReadBytes(12);int a=Vertex(),b=Vertex(),c=Vertex();r.ReadUInt16();if(a!=b&&b!=c&&a!=c)faces.Add(new Face(a,b,c));}
 return new Mesh(verts.ToArray(),faces.ToArray());
 }
 public static Mesh SpeedTower(FdmCalibrationRecipe r)
 {
  int[] values=r.Values();float stage=(float)r.StageHeight;float total=(float)r.Height;
  if(stage<4)throw new InvalidOperationException("Beschriftete Türme benötigen mindestens 4 mm je Stufe.");
  var boxes=new List<Box>();
  void AddBox(float x0,float x1,float y0,float y1,float z0,float z1)=>boxes.Add(new Box(x0,x1,y0,y1,z0,z1));
  // Builds a hollow rectangle 15 mm deep with 2.4 mm walls, spanning x0 to x1 over the full
  // height.
  void Pillar(float x0,float x1){AddBox(x0,x1,0,2.4f,0,total);AddBox(x0,x1,12.6f,15,0,total);AddBox(x0,x0+2.4f,2.4f,12.6f,0,total);AddBox(x1-2.4f,x1,2.4f,12.6f,0,total);}
  float width=r.Template=="Long"?180:r.Kind=="Geschwindigkeit"?94:62;
  Pillar(0,24);Pillar(width-24,width);AddBox(23,width-23,12.6f,15,0,total);
  string[] digits={"abcdef","bc","abdeg","abcdg","bcfg","acdfg","acdefg","abc","abcdefg","abcdfg"};
  float penX=0,penZ=0;
  // Label strokes stand 0.65 mm proud of the front face and sink 0.15 mm into it, so they join the
  // pillar.
  void Segment(float xa,float xb,float za,float zb)=>AddBox(penX+xa,penX+xb,-.65f,.15f,penZ+za,penZ+zb);
  for(int i=0;i<values.Length;i++)
  {
   float bottom=i*stage,top=i==values.Length-1?total:(i+1)*stage;
   // Unless the recipe is a flow test, a band up to 1.2 mm tall marks the top of each stage.
   if(!r.IsFlow)AddBox(23,width-23,0,2.4f,top-Math.Min(1.2f,stage*.2f),top);
   string label=values[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
   // Digit size scales with the stage height. A 4 mm stage gives h 2.4, w 1.344 and t 0.456, while
   // from 7.6 mm upward h caps at 6 and t at 0.9.
   float h=Math.Min(stage-1.6f,6f),w=h*.56f,t=Math.Min(.9f,h*.19f),spacing=.65f;
   // Centres the label across the 24 mm left pillar and vertically within its stage.
   penX=(24-label.Length*w-(label.Length-1)*spacing)/2;penZ=bottom+(stage-h)/2;
   foreach(char ch in label)
   {
    string on=digits[ch-'0'];
    if(on.Contains('a'))Segment(0,w,h-t,h);
    if(on.Contains('b'))Segment(w-t,w,h/2-t/2,h);
    if(on.Contains('c'))Segment(w-t,w,0,h/2+t/2);
    if(on.Contains('d'))Segment(0,w,0,t);
    if(on.Contains('e'))Segment(0,t,0,h/2+t/2);
    if(on.Contains('f'))Segment(0,t,h/2-t/2,h);
    if(on.Contains('g'))Segment(0,w,h/2-t/2,h/2+t/2);
    penX+=w+spacing;
   }
  }
  // Because every box shares one grid, neighbouring faces always meet at identical corners.
  float[] xs=boxes.SelectMany(b=>new[]{b.X0,b.X1}).Distinct().OrderBy(v=>v).ToArray();
  float[] ys=boxes.SelectMany(b=>new[]{b.Y0,b.Y1}).Distinct().OrderBy(v=>v).ToArray();
  float[] zs=boxes.SelectMany(b=>new[]{b.Z0,b.Z1}).Distinct().OrderBy(v=>v).ToArray();
  int nx=xs.Length-1,ny=ys.Length-1,nz=zs.Length-1;
  var cells=new bool[nx,ny,nz];
  // Every box edge is itself a grid coordinate, so IndexOf returns exact cell bounds.
  foreach(var box in boxes)
   for(int i=Array.IndexOf(xs,box.X0);i<Array.IndexOf(xs,box.X1);i++)
    for(int j=Array.IndexOf(ys,box.Y0);j<Array.IndexOf(ys,box.Y1);j++)
     for(int k=Array.IndexOf(zs,box.Z0);k<Array.IndexOf(zs,box.Z1);k++)cells[i,j,k]=true;
  var vertices=new List<Vector3>();var faces=new List<Face>();var ids=new Dictionary<(int,int,int),int>();
  bool Filled(int x,int y,int z)=>x>=0&&x<nx&&y>=0&&y<ny&&z>=0&&z<nz&&cells[x,y,z];
  int Corner(int x,int y,int z){var key=(x,y,z);if(!ids.TryGetValue(key,out int id)){id=vertices.Count;ids.Add(key,id);vertices.Add(new Vector3(xs[x],ys[y],zs[z]));}return id;}
  void Quad(int a,int b,int c,int d){faces.Add(new Face(a,b,c));faces.Add(new Face(a,c,d));}
  for(int i=0;i<nx;i++)for(int j=0;j<ny;j++)for(int k=0;k<nz;k++)
  {
   if(!cells[i,j,k])continue;
   // Each quad is wound so its normal points out of the cell. For this face, +Z × (+Y+Z) = −X.
   if(!Filled(i-1,j,k))Quad(Corner(i,j,k),Corner(i,j,k+1),Corner(i,j+1,k+1),Corner(i,j+1,k));
   if(!Filled(i+1,j,k))Quad(Corner(i+1,j,k),Corner(i+1,j+1,k),Corner(i+1,j+1,k+1),Corner(i+1,j,k+1));
   if(!Filled(i,j-1,k))Quad(Corner(i,j,k),Corner(i+1,j,k),Corner(i+1,j,k+1),Corner(i,j,k+1));
   if(!Filled(i,j+1,k))Quad(Corner(i,j+1,k),Corner(i,j+1,k+1),Corner(i+1,j+1,k+1),Corner(i+1,j+1,k));
   if(!Filled(i,j,k-1))Quad(Corner(i,j,k),Corner(i,j+1,k),Corner(i+1,j+1,k),Corner(i+1,j,k));
   if(!Filled(i,j,k+1))Quad(Corner(i,j,k+1),Corner(i+1,j,k+1),Corner(i+1,j+1,k+1),Corner(i,j+1,k+1));
  }
  return new Mesh(vertices.ToArray(),faces.ToArray());
 }
 private readonly record struct Box(float X0,float X1,float Y0,float Y1,float Z0,float Z1);
}
