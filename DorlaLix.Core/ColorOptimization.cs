/*
 * Fills small enclosed colour islands with the colour that surrounds them. Faces are joined
 * through manifold edges, and a breadth-first flood fill gathers each same-coloured region. The
 * region's area, bounding box and neighbouring colours then decide whether it is recoloured.
 * Decisions read the original colours and write to a copy, so within one call a fill never enables
 * another.
 */
using System.Collections.Generic;
using System.Numerics;

namespace DorlaLix.Core;

public static class ColorOptimization
{
    /// <summary>Füllt nur bis zu durchmesser große, farbfremde Flächeninseln.</summary>
    public static byte[] CloseIslands(Mesh mesh, byte[] colors, float diameter)
    {
        if (!float.IsFinite(diameter) || diameter <= 0) throw new ArgumentException("Ungültige Größe.");
        var edges = new Dictionary<(int,int), List<int>>();
        var neighbors = new List<int>[mesh.Faces.Length]; var boundary = new bool[mesh.Faces.Length]; var area=new float[mesh.Faces.Length];
        for (int i=0;i<mesh.Faces.Length;i++)
        {
            var f=mesh.Faces[i]; void A(int a,int b){var k=(Math.Min(a,b),Math.Max(a,b));if(!edges.TryGetValue(k,out var l))edges[k]=l=[];l.Add(i);}
            A(f.A,f.B);A(f.B,f.C);A(f.C,f.A);area[i]=Vector3.Cross(mesh.Vertices[f.B]-mesh.Vertices[f.A],mesh.Vertices[f.C]-mesh.Vertices[f.A]).Length()/2;
        }
        foreach (var e in edges.Values)
        {
            if (e.Count==2){(neighbors[e[0]]??=[]).Add(e[1]);(neighbors[e[1]]??=[]).Add(e[0]);}
            else foreach(var f in e)boundary[f]=true; // nicht-manifold/offen nie auffüllen
        }
        var result=(byte[])colors.Clone();var seen=new bool[colors.Length];var queue=new Queue<int>();var region=new List<int>();
        // The area limit is a disk of that diameter: diameter 2 allows π ≈ 3.14 square units.
        float maxArea=MathF.PI*diameter*diameter/4;
        for(int start=0;start<colors.Length;start++)
        {
            if(seen[start])continue;seen[start]=true;queue.Enqueue(start);region.Clear();
            byte? surround=null;bool ok=true;float total=0;var min=new Vector3(float.PositiveInfinity);var max=new Vector3(float.NegativeInfinity);
            while(queue.Count>0)
            {
                int cur=queue.Dequeue();region.Add(cur);total+=area[cur];if(boundary[cur])ok=false;
                var face=mesh.Faces[cur];foreach(var v in new[]{face.A,face.B,face.C}){min=Vector3.Min(min,mesh.Vertices[v]);max=Vector3.Max(max,mesh.Vertices[v]);}
                // Same-coloured neighbours grow the region. The first foreign colour becomes the
                // surround, and a second distinct one disqualifies the region.
                if(neighbors[cur]is not null)foreach(var n in neighbors[cur])
                    if(colors[n]==colors[start])
                    {
                        if (!seen[n])
                        {
                            seen[n]=true;
                            queue.Enqueue(n);
                        }
                    }
                    else if(surround is null)surround=colors[n];else if(surround!=colors[n])ok=false;
            }
            // A region with no foreign neighbour, such as a single-coloured component, is never
            // filled, and the bounding-box diagonal must also fit within the diameter.
            if(ok&&surround!=null&&total<=maxArea&&(max-min).Length()<=diameter)foreach(int f in region)result[f]=surround.Value;
        }
        return result;
    }
}
