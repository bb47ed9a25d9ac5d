/*
 * Converts text, a raster image or an SVG file into a printable Mesh. Text and SVG shapes become
 * WPF Geometry, which Extrude flattens into polygon contours in millimetres and passes to
 * CreatorExtrusion.FromContours at a height of 3. Photos skip geometry: they are shrunk, converted
 * to 8-bit gray and handed to CreatorExtrusion.Relief. For SVG, a recursive walk composes the
 * nested transform matrices, unions every filled shape, and then converts user units to
 * millimetres from the root width and viewBox.
 */
namespace DorlaLix.App;
using DorlaLix.Core;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

internal static class CreatorArtwork
{
    /// <summary>
    /// Reads only the leading number and ignores any suffix, so "50mm" gives 50; blank or
    /// non-numeric input returns fallback.
    /// </summary>
    static double N(string s,double fallback=0)=>string.IsNullOrWhiteSpace(s)?fallback:Regex.Match(s,@"^[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?").Success?double.Parse(Regex.Match(s,@"^[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?").Value,CultureInfo.InvariantCulture):fallback;
    /// <summary>
    /// Pulls every number out of a list in any separator style, for example "10,20 -3e1" gives [10,
    /// 20, -30].
    /// </summary>
    static double[] Numbers(string s)=>Regex.Matches(s,@"[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?").Select(m=>double.Parse(m.Value,CultureInfo.InvariantCulture)).ToArray();
    static Mesh Extrude(Geometry g,double scale,float height)
    {
        // Flattening with an absolute tolerance of 0.12 in source units leaves only line and
        // polyline segments, which are the only kinds the loop below reads.
        var path=g.GetOutlinedPathGeometry().GetFlattenedPathGeometry(.12,ToleranceType.Absolute);
        var contours=new List<System.Numerics.Vector2[]>();
        // Y is negated because screen coordinates grow downward while the mesh's Y grows upward.
        foreach(var f in path.Figures){var v=new List<System.Numerics.Vector2>{new((float)(f.StartPoint.X*scale),(float)(-f.StartPoint.Y*scale))};
            void Add(Point x)=>v.Add(new((float)(x.X*scale),(float)(-x.Y*scale)));
            foreach(var s in f.Segments)switch(s){case LineSegment l:Add(l.Point);break;case PolyLineSegment pl:foreach(var x in pl.Points)Add(x);break;}
            // Figures with fewer than three points enclose no area and are dropped.
            if(v.Count>=3)contours.Add(v.ToArray());}
        return CreatorExtrusion.FromContours(contours,height);
    }
    /// <summary>
    /// A 36-unit Segoe UI outline scaled by 0.5, extruded to a height of 3.
    /// </summary>
    public static Mesh Text(string text,double dpi){if(string.IsNullOrWhiteSpace(text)||text.Length>100)throw new InvalidOperationException("Bitte 1–100 Zeichen eingeben.");return Extrude(new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),36,Brushes.Black,dpi).BuildGeometry(new Point()),.5,3);}
    /// <summary>
    /// The longest side is capped at 128 pixels and never enlarged, so 1024×512 becomes 128×64. The
    /// Gray8 stride is w because each pixel is one byte.
    /// </summary>
    public static Mesh Photo(string path){using var s=File.OpenRead(path);var frame=BitmapDecoder.Create(s,BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.OnLoad).Frames[0];double scale=Math.Min(1,128d/Math.Max(frame.PixelWidth,frame.PixelHeight));var gray=new FormatConvertedBitmap(new TransformedBitmap(frame,new ScaleTransform(scale,scale)),PixelFormats.Gray8,null,0);int w=gray.PixelWidth,h=gray.PixelHeight;byte[] pixels=new byte[w*h];gray.CopyPixels(pixels,w,0);return CreatorExtrusion.Relief(pixels,w,h,60,1,3);}
    /// <summary>
    /// Each new transform is multiplied in before the ones already read, so the rightmost one acts
    /// first, as SVG requires. For translate(10,0) scale(2), the point (1,0) becomes (2,0) and then
    /// (12,0). Unknown transform names or wrong argument counts throw.
    /// </summary>
    static Matrix Transform(string? s){var m=Matrix.Identity;if(s==null)return m;foreach(Match match in Regex.Matches(s,@"([a-zA-Z]+)\s*\(([^)]*)\)")){var a=Numbers(match.Groups[2].Value);var next=Matrix.Identity;switch(match.Groups[1].Value){case"translate":if(a.Length<1)throw new InvalidDataException("SVG-Transformation nicht unterstützt.");next.Translate(a[0],a.Length>1?a[1]:0);break;case"scale":if(a.Length<1)throw new InvalidDataException("SVG-Transformation nicht unterstützt.");next.Scale(a[0],a.Length>1?a[1]:a[0]);break;case"rotate":if(a.Length==1)next.Rotate(a[0]);else if(a.Length==3)next.RotateAt(a[0],a[1],a[2]);else throw new InvalidDataException("SVG-Transformation nicht unterstützt.");break;case"matrix":if(a.Length!=6)throw new InvalidDataException("SVG-Transformation nicht unterstützt.");next=new Matrix(a[0],a[1],a[2],a[3],a[4],a[5]);break;case"skewX":if(a.Length!=1)throw new InvalidDataException("SVG-Transformation nicht unterstützt.");next.Skew(a[0],0);break;case"skewY":if(a.Length==1)next.Skew(0,a[0]);else throw new InvalidDataException("SVG-Transformation nicht unterstützt.");break;default:throw new InvalidDataException("SVG-Transformation nicht unterstützt.");}next.Append(m);m=next;}return m;}
    public static Mesh Svg(string path){
        // DTDs are prohibited, the resolver is disabled and the size is capped, so hostile files
        // cannot expand entities or fetch resources.
        using var r=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=5_000_000});
        var doc=XDocument.Load(r).Root ?? throw new InvalidDataException("SVG leer.");
        Geometry? combined=null;int count=0;
        void Visit(XElement e,Matrix parent,int depth)
        {
            static string? A(string name,XElement e)=>(string?)e.Attribute(name);static double Dv(string name,XElement e,double fallback=0)=>N(A(name,e),fallback);
            // Depth and total element count limits stop oversized or deeply nested files. Hidden
            // elements still count toward the limit.
            if(depth>64||++count>4000)throw new InvalidDataException("SVG zu komplex.");
            var local=Transform(A("transform",e));local.Append(parent);Geometry? shape=null;
            var style=A("display",e);if(style=="none"||A("visibility",e)=="hidden"||e.Name.LocalName is "defs" or "clipPath" or "mask" or "symbol")return;
            switch(e.Name.LocalName){
                // An evenodd fill-rule maps to WPF's F0 prefix; anything else maps to nonzero F1.
                case"path":if(A("d",e)is{} d)shape=Geometry.Parse((A("fill-rule",e)=="evenodd"?"F0 ":"F1 ")+d);break;
                case"rect":if(Dv("width",e)>0&&Dv("height",e)>0)shape=new RectangleGeometry(new Rect(Dv("x",e),Dv("y",e),Dv("width",e),Dv("height",e)),Dv("rx",e),Dv("ry",e,Dv("rx",e)));break;
                case"circle":if(Dv("r",e)>0)shape=new EllipseGeometry(new Point(Dv("cx",e),Dv("cy",e)),Dv("r",e),Dv("r",e));break;
                case"ellipse":if(Dv("rx",e)>0&&Dv("ry",e)>0)shape=new EllipseGeometry(new Point(Dv("cx",e),Dv("cy",e)),Dv("rx",e),Dv("ry",e));break;
                case"polygon":var p=Numbers(A("points",e)??"");if(p.Length>=6&&p.Length%2==0){var f=new PathFigure{StartPoint=new Point(p[0],p[1]),IsClosed=true};f.Segments.Add(new PolyLineSegment(Enumerable.Range(1,p.Length/2-1).Select(i=>new Point(p[i*2],p[i*2+1])),true));shape=new PathGeometry(new[]{f});}break;
                // Only svg and g elements recurse, passing down their composed matrix.
                case"svg":case"g":foreach(var c in e.Elements())Visit(c,local,depth+1);break;
            }
            // Unfilled shapes are skipped. Every other shape is given its composed transform and
            // unioned into one geometry.
            if(shape!=null&&A("fill",e)!="none"){shape=shape.Clone();shape.Transform=new MatrixTransform(local);combined=combined==null?shape:Geometry.Combine(combined,shape,GeometryCombineMode.Union,null);}
        }
        Visit(doc,Matrix.Identity,0);
        if(combined==null||combined.Bounds.IsEmpty)throw new InvalidDataException("SVG enthält keine unterstützte gefüllte Kontur.");
        // Defaults to CSS pixels, at 25.4/96 mm per unit. With width="50mm" and a viewBox width of
        // 100, the scale is 50/100 = 0.5 mm per unit.
        double scale=25.4/96;var vb=Numbers((string?)doc.Attribute("viewBox")??"");var w=(string?)doc.Attribute("width");if(vb.Length==4&&vb[2]>0&&w!=null){var rw=N(w);if(rw>0&&!w.Trim().EndsWith("%"))scale=rw*(w.EndsWith("mm")?1:w.EndsWith("cm")?10:w.EndsWith("in")?25.4:w.EndsWith("pt")?25.4/72:w.EndsWith("pc")?25.4/6:25.4/96)/vb[2];}
        return Extrude(combined,scale,3);
    }
}
