/*
 * Recolours single faces along colour borders so jagged contours straighten. A face flips only if
 * its longest edge fits within size, it has exactly three manifold neighbours, and two of those
 * share one other colour that outweighs its own by edge length. Each pass reads one array and
 * writes a copy, so parallel faces never see partial changes. Passes stop early once one changes
 * nothing.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Stabilisiert Kontur inseläshnlicher Kantenfarben ohne Flächen zur dahinter liegenden Zeichnung zu diffundieren.</summary>
public static class ColorContourSmoothing
{
    public static byte[] Smooth(Mesh mesh, byte[] colors, float size, bool followSurface, int passes = 2)
    {
        if (colors.Length != mesh.Faces.Length || !float.IsFinite(size) || size <= 0 || passes is < 1 or > 10)
            throw new ArgumentException("Ungültige Konturparameter.");
        // Keys are sorted vertex pairs, so both windings of a shared edge meet in one list of
        // faces.
        var edges = new Dictionary<(int,int), List<int>>();
        Vector3[] normals = new Vector3[colors.Length]; float[] diam = new float[colors.Length];
        for (int i=0;i<colors.Length;i++)
        {
            var f=mesh.Faces[i]; var a=mesh.Vertices[f.A]; var b=mesh.Vertices[f.B]; var c=mesh.Vertices[f.C];
            var n=Vector3.Cross(b-a,c-a); normals[i]=n.LengthSquared()>0?Vector3.Normalize(n):Vector3.Zero;
            diam[i]=Math.Max(Vector3.Distance(a,b),Math.Max(Vector3.Distance(b,c),Vector3.Distance(c,a)));
            void A(int x,int y){var k=(Math.Min(x,y),Math.Max(x,y)); if(!edges.TryGetValue(k,out var l))edges[k]=l=[]; l.Add(i);} A(f.A,f.B); A(f.B,f.C); A(f.C,f.A);
        }
        var adjacent=new List<(int,float,bool)>[colors.Length]; bool[] blocked=new bool[colors.Length];
        foreach (var pair in edges)
        {
            var fs=pair.Value;
            // Open or non-manifold edges block every face touching them from recolouring.
            if(fs.Count!=2){foreach(var f in fs)blocked[f]=true;continue;}
            int f1=fs[0],f2=fs[1]; float e=Vector3.Distance(mesh.Vertices[pair.Key.Item1],mesh.Vertices[pair.Key.Item2]);
            // 45° genügt als harte Kontaktkante
            float dot=Vector3.Dot(normals[f1],normals[f2]); bool contact=dot<0.70710677f;
            // Perpendicular faces (dot 0) halve the weight, and opposite faces bottom out at 0.05.
            if(followSurface)e*=Math.Clamp((dot+1)/2,.05f,1);
            (adjacent[f1]??=[]).Add((f2,e,contact));(adjacent[f2]??=[]).Add((f1,e,contact));
        }
        var current=(byte[])colors.Clone();
        for(int pass=0;pass<passes;pass++)
        {
            var next=(byte[])current.Clone();
            Parallel.For(0,current.Length,i=>{var list=adjacent[i]; if(blocked[i]||diam[i]>size||list is null||list.Count!=3)return;
                byte c=current[i]; byte? other=null; float same=0,otherWeight=0;int otherCount=0;
                foreach(var a in list){byte o=current[a.Item1]; if(o==c)same+=a.Item2; else
                {if(a.Item3&&!followSurface)return;if(other!=null&&other!=o)return;other=o;otherWeight+=a.Item2;otherCount++;}}
                // Example: two other-coloured edges of length 10 weigh 20 against 1.1 × 10, so the
                // face flips; a same-coloured edge of 20 gives 20 < 22 and it stays.
                if(otherCount==2&&other!=null&&otherWeight>same*1.1f)next[i]=other.Value;});
            if(next.SequenceEqual(current)) break;current=next;
        }
        return current;
    }
}
