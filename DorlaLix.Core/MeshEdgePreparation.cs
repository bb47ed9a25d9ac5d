/*
 * Turns a mesh into a closed one ready for slicing, or returns the input mesh with a message.
 * Identical vertices are merged first, and each step after that runs only while some edge still
 * lacks exactly two faces. Next, boundary vertices within 1e-4 are welded. After that, vertices
 * lying inside open edges (T-junctions) are found, and the faces touching them are fanned around
 * their centroid. Colors are per face and are copied to every replacement triangle.
 */
using System.Numerics;
namespace DorlaLix.Core;
internal static class MeshEdgePreparation
{
    private const double Tol = 1e-4;
    private static (int,int) Edge(int a,int b)=>a<b?(a,b):(b,a);
    /// <summary>
    /// Counts faces per undirected edge; a closed manifold mesh has every count equal to 2.
    /// </summary>
    private static Dictionary<(int,int),int>Edges(IEnumerable<Face>faces){var e=new Dictionary<(int,int),int>();foreach(var f in faces)foreach(var x in new[]{Edge(f.A,f.B),Edge(f.B,f.C),Edge(f.C,f.A)})e[x]=e.GetValueOrDefault(x)+1;return e;}
    /// <summary>
    /// colors is indexed by face, so it needs at least one entry per face.
    /// </summary>
    internal static (Mesh Mesh,byte[] Colors,string? Error) Prepare(Mesh mesh,byte[]colors,bool allowOpen=false){
        if(mesh.Faces.Length==0)return(mesh,colors,"Modell enthält keine Dreiecke.");
        var map=new Dictionary<Vector3,int>();var vertices=new List<Vector3>();var pos=new int[mesh.Vertices.Length];
        for(int i=0;i<pos.Length;i++){var p=mesh.Vertices[i];if(!map.TryGetValue(p,out int id)){id=vertices.Count;map[p]=id;vertices.Add(p);}pos[i]=id;}
        var faces=mesh.Faces.Select(f=>new Face(pos[f.A],pos[f.B],pos[f.C])).ToArray();var e0=Edges(faces);
        if(e0.Values.All(n=>n==2))return(new Mesh(vertices.ToArray(),faces),colors,null);

        long C(Vector3 p)=>(long)Math.Floor(p.X/Tol);long Cy(Vector3 p)=>(long)Math.Floor(p.Y/Tol);long Cz(Vector3 p)=>(long)Math.Floor(p.Z/Tol);
        var boundary=e0.Where(e=>e.Value==1).SelectMany(e=>new[]{e.Key.Item1,e.Key.Item2}).Distinct().ToArray();
        var cells=new Dictionary<(long,long,long),List<int>>();var remap=Enumerable.Range(0,vertices.Count).ToArray();
        // best starts at 1e-8 squared distance, i.e. a 1e-4 radius, and keeps the closest match.
        // Only boundary vertices already placed in a cell can be targets.
        foreach(var id in boundary){var p=vertices[id];long x=C(p),y=Cy(p),z=Cz(p);int match=-1;double best=1e-8;for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++)for(int dz=-1;dz<=1;dz++)if(cells.TryGetValue((x+dx,y+dy,z+dz),out var l))foreach(int o in l){double d=Vector3.DistanceSquared(p,vertices[o]);if(d<=best){best=d;match=o;}}
            if(match>=0)remap[id]=match;else{if(!cells.TryGetValue((x,y,z),out var l2))cells[(x,y,z)]=l2=new();l2.Add(id);}
        }
        faces=faces.Select(f=>new Face(remap[f.A],remap[f.B],remap[f.C])).ToArray();if(faces.Any(f=>f.A==f.B||f.B==f.C||f.C==f.A))return(mesh,colors,"Sehr kleine oder entartete Dreiecke an offenen Kanten. Bitte Objekt reparieren.");var e1=Edges(faces);
        if(e1.Values.All(n=>n==2))return(new Mesh(vertices.ToArray(),faces),colors,null);

        // Open-edge endpoints are sorted along each axis so each edge can range-search along its
        // longest axis.
        var open=e1.Where(e=>e.Value==1).Select(e=>e.Key).ToArray();var candidates=open.SelectMany(e=>new[]{e.Item1,e.Item2}).Distinct().ToArray();var axes=Enumerable.Range(0,3).Select(axis=>candidates.OrderBy(id=>axis==0?vertices[id].X:axis==1?vertices[id].Y:vertices[id].Z).ToArray()).ToArray();
        var splits=new Dictionary<(int,int),int[]>();long scans=0;
        // A binary search finds the first vertex at or above min. Hits must lie strictly between
        // the ends and within 1e-4 of the line. The scan count is capped at 20,000,000.
        foreach(var k in open){var a=vertices[k.Item1];var b=vertices[k.Item2];var d=b-a;double l2=d.LengthSquared();if(l2<=1e-8)continue;int axis=Math.Abs(d.X)>=Math.Abs(d.Y)&&Math.Abs(d.X)>=Math.Abs(d.Z)?0:Math.Abs(d.Y)>=Math.Abs(d.Z)?1:2;var sorted=axes[axis];float Axis(int id)=>axis==0?vertices[id].X:axis==1?vertices[id].Y:vertices[id].Z;double min=Math.Min(Axis(k.Item1),Axis(k.Item2))-Tol,max=Math.Max(Axis(k.Item1),Axis(k.Item2))+Tol;int start=0,countNear=sorted.Length;while(start<countNear){int mid=start+(countNear-start)/2;if(Axis(sorted[mid])<min)start=mid+1;else countNear=mid;}var hits=new List<(double,int)>();for(int i=start;i<sorted.Length&&Axis(sorted[i])<=max;i++){if(++scans>20000000)return(mesh,colors,"Zu viele offene Kanten für die automatische Schnittvorbereitung. Bitte Objekt reparieren.");int id=sorted[i];if(id==k.Item1||id==k.Item2)continue;var p=vertices[id];double t=Vector3.Dot(p-a,d)/l2;if(t<=0||t>=1)continue;if(Vector3.DistanceSquared(p,a+d*(float)t)<=1e-8&&Vector3.DistanceSquared(p,a)>1e-8&&Vector3.DistanceSquared(p,b)>1e-8)hits.Add((t,id));}
            // Hits are ordered by t from the lower-id endpoint, because the key is (min, max).
            if(hits.Count>0)splits[k]=hits.OrderBy(h=>h.Item1).Select(h=>h.Item2).ToArray();
        }
        // Inserts split points in walking order, reversing them when the face walks the edge from
        // the higher id.
        void Side(int a,int b,List<int>ring){ring.Add(a);if(splits.TryGetValue(Edge(a,b),out var mid))ring.AddRange(a<b?mid:mid.Reverse());}
        var outFaces=new List<Face>();var outColors=new List<byte>();
        for(int i=0;i<faces.Length;i++){var f=faces[i];var ring=new List<int>();Side(f.A,f.B,ring);Side(f.B,f.C,ring);Side(f.C,f.A,ring);
            // A triangle with one split point gives a 4-vertex ring, so it becomes 4 triangles
            // sharing a new centroid vertex.
            if(ring.Count==3){outFaces.Add(f);outColors.Add(colors[i]);continue;}int center=vertices.Count;vertices.Add((vertices[f.A]+vertices[f.B]+vertices[f.C])/3f);for(int r=0;r<ring.Count;r++){outFaces.Add(new Face(center,ring[r],ring[(r+1)%ring.Count]));outColors.Add(colors[i]);}
        }
        var e2=Edges(outFaces);int openCount=e2.Values.Count(n=>n==1),multi=e2.Values.Count(n=>n>2);
        // allowOpen only skips this last check; earlier failures still return the original mesh.
        if(!allowOpen&&(openCount!=0||multi!=0))return(mesh,colors,$"Modell nicht geschlossen: {openCount} offene, {multi} mehrfach belegte Kanten. Bitte Objekt reparieren.");
        return(new Mesh([.. vertices],[.. outFaces]),[.. outColors],null);
    }
}
