/*
 * Adds extra support-tree segments under grid cells flagged as missing support, working from the
 * top layer down. Each tip is placed contactGap layers below its cell and is grown downward as a
 * chain of short segments until one rests on the model, on the existing tree or on an accepted
 * extra segment. Accepted segments are kept per layer in grid-keyed dictionaries and appended to
 * the tree layers. Clearance checks are cached per layer and capped by a shared query budget.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Zusätzliche, kollisionsgeprüfte Baumspitzen für nicht gefüllte Sichtinseln.</summary>
internal static class FdmHollowBranchRecovery
{
    public static LayerSegment[][] Build(LayerSegment[][] model,LayerSegment[][] tree,bool[][] missing,int w,int h,float x0,float y0,float step,PrintSettings s,CancellationToken ct,float bedWidth,float bedDepth,out int added,int contactGap=1)
    {
        // The grid pitch is 0.34 of the nozzle and each segment is 2×0.45 of the nozzle long; for
        // a 0.4 nozzle, that is 0.136 and 0.36. The reach bounds how far a tip may sit from its
        // target.
        float nozzle=(float)s.Nozzle,pitch=nozzle*.34f,half=nozzle*.45f,reach=Math.Min(step*1.8f,TreeSupportFoundation.MaxBridge(nozzle)*.5f);
        int layers=model.Length;added=0;
        var extra=Enumerable.Range(0,layers).Select(_=>new Dictionary<Cell,LayerSegment>()).ToArray();
        var clearance=new SupportContourClearance?[layers];
        var roots=new TreeSupportFoundation.Backing?[layers];
        var combined=Enumerable.Range(0,layers).Select(k=>model[k].Concat(tree[k]).ToArray()).ToArray();
        // The counter is shared by every clearance query. Beyond 1,600,000 queries, Free returns
        // false and the loops stop.
        var knownFree=Enumerable.Range(0,layers).Select(_=>new Dictionary<Cell,bool>()).ToArray();long queries=0;

        // Von oben nach unten werden nur Spitzen zugelassen, die auf einem freien Weg
        // bis zu einem tragenden Untergrund oder bereits akzeptierten Stamm reichen.
        for(int k=layers-1;k>=2;k--)
        {
            ct.ThrowIfCancellationRequested();
            // Ranks each missing cell by how many missing cells lie in its 3×3 neighbourhood,
            // counting itself, from 1 to 9. Crowded cells are handled first.
            foreach(int idx in Enumerable.Range(0,missing[k].Length).Where(i=>missing[k][i]).OrderByDescending(i=>{
                // Dicht belegte Fehlstellen zuerst bearbeiten.
                int i0=i%w,j0=i/w,local=0;
                for(int dy=-1;dy<=1;dy++)for(int dx=-1;dx<=1;dx++)if(i0+dx>=0&&i0+dx<w&&j0+dy>=0&&j0+dy<h&&missing[k][(j0+dy)*w+i0+dx])local++;
                return local;
            })){
                if(queries>1600000)break;
                // This is the cell centre in bed coordinates. For example, with idx 23 and w 10,
                // the column is 3 and the row is 2.
                var target=new Vector2(x0+(idx%w+.5f)*step,y0+(idx/w+.5f)*step);
                // Skips the cell if an accepted tip already lies within reach of it.
                if(SurvivingTip(k-contactGap,target))continue;
                var connected=Support(k-contactGap,target);if(connected==null)continue;
                added++;
                // Walks the route from its lowest segment up through Above and adds one segment
                // per layer. TryAdd keeps any segment already stored at that cell.
                for(Route? r=connected;r!=null;r=r.Above)extra[r.Layer].TryAdd(r.Cell,Segment(r.Cell));
            }
        }
        // Only tree and extra segments are returned; the model segments are not included.
        return tree.Select((row,k)=>row.Concat(extra[k].Values).ToArray()).ToArray();

        Vector2 Center(Cell c)=>new(c.X*pitch,c.Y*pitch);
        // A vertical cell lies along Y and any other cell along X, centred on the cell point.
        LayerSegment Segment(Cell c){var p=Center(c);var off=c.Vertical?new Vector2(0,half):new Vector2(half,0);return new(p-off,p+off);}
        Cell Cell(Vector2 p,bool vertical)=>new((int)MathF.Round(p.X/pitch),(int)MathF.Round(p.Y/pitch),vertical);
        // Scans a square window of (2·range+1)² positions, in both orientations, for accepted
        // extra segments.
        IEnumerable<KeyValuePair<Cell,LayerSegment>> Near(int k,Cell c,int range)
        {for(int y=-range;y<=range;y++)for(int x=-range;x<=range;x++)for(int v=0;v<2;v++){var cell=new Cell(c.X+x,c.Y+y,v==1);if(extra[k].TryGetValue(cell,out var existing))yield return new(cell,existing);}}
        bool Free(int k,Cell c)
        {
            if(!knownFree[k].TryGetValue(c,out bool free)){
                long q=queries+1;queries=q;if(q>1600000)return false;
                var seg=Segment(c);clearance[k]??=new(combined,s.Nozzle,ct,solidContours:false);
                // The segment must keep one nozzle width from every bed edge and must pass the
                // clearance check against model and tree on that layer.
                free=seg.A.X>=nozzle&&seg.A.Y>=nozzle&&seg.B.X+nozzle<=bedWidth&&seg.B.Y+nozzle<=bedDepth&&clearance[k]!.IsSegmentFree(k,seg,nozzle);
                // When the clearance check is exhausted, false is cached for later lookups even if
                // this call found the segment free.
                knownFree[k][c]=free&&!clearance[k]!.Exhausted;
            }
            if(!free)return false;
            // This spacing check is not cached because extra keeps growing. It rejects cells
            // closer than √1.65 nozzle widths, about 0.51 for a 0.4 nozzle, to an accepted
            // segment.
            return !Near(k,c,4).Any(pair=>Vector2.DistanceSquared(Center(c),Center(pair.Key))<nozzle*nozzle*1.65f);
        }
        // Model and tree segments are cut into pieces no longer than four nozzle widths before the
        // backing is built, and the backing is built lazily once per layer.
        TreeSupportFoundation.Backing BackingFor(int k)=>roots[k]??=new(combined[k].SelectMany(s=>{int segs=Math.Max(1,(int)Math.Ceiling(Vector2.Distance(s.A,s.B)/(nozzle*4)));return Enumerable.Range(0,segs).Select(i=>new LayerSegment(Vector2.Lerp(s.A,s.B,i/(float)segs),Vector2.Lerp(s.A,s.B,(i+1)/(float)segs)));}).ToList(),nozzle,.43f);
        // Layer 0 always stands. Otherwise, a cell stands when the layer below covers its segment,
        // or when an accepted segment of the same orientation sits within 0.43 nozzle widths
        // directly below it.
        bool RootStands(int k,Cell c){
            if(k==0)return true;
            var seg=Segment(c);
            if(BackingFor(k-1).Covers([seg],ct))return true;
            foreach(var lower in Near(k-1,c,2)){
                if(lower.Key.Vertical!=c.Vertical||Vector2.DistanceSquared(Center(c),Center(lower.Key))>nozzle*nozzle*.43f*.43f)continue;
                return true;
            }
            return false;
        }
        bool SurvivingTip(int k,Vector2 p){
            var contact=Cell(p,false);
            int range=(int)Math.Ceiling((reach+half)/pitch);
            return Near(k,contact,range).Any(pair=>Vector2.DistanceSquared(p,Center(pair.Key))<=reach*reach);
        }
        Route? Support(int k,Vector2 p)
        {
            // Works as a beam search that descends one layer per step and returns the lowest
            // Route, whose Above links lead back up to the tip.
            var contact=Cell(p,false);var open=new List<Route>();int range=(int)Math.Ceiling(reach/pitch);
            var children=new List<(Cell Cell,float Cost)>();
            // Candidate tips lie within √0.82 of the reach, about 0.91 of it. They start with
            // their squared distance to the target as cost.
            for(int dy=-range;dy<=range;dy++)for(int dx=-range;dx<=range;dx++){var c=new Cell(contact.X+dx,contact.Y+dy,false);float d=Vector2.DistanceSquared(Center(c),p);if(d<=reach*reach*.82f)children.Add((c,d));}
            foreach(var child in children.OrderBy(q=>q.Cost)){
                // Both orientations are tried, and the first free tip that already stands is
                // returned. Up to 16 other free tips seed the search.
                foreach(var tip in new[]{child.Cell,child.Cell with{Vertical=true}})if(Free(k,tip)){var candidate=new Route(k,tip,null,child.Cost);if(RootStands(k,tip))return candidate;if(open.Count<16)open.Add(candidate);}
            }
            var frontier=open.OrderBy(r=>r.Cost).Take(16).ToArray();
            for(int l=k;l>=0&&frontier.Length>0;l--){ct.ThrowIfCancellationRequested();if(queries>1600000)break;foreach(var item in frontier)if(RootStands(l,item.Cell))return item;if(l==0)break;
                var next=new Dictionary<Cell,Route>();
                // Each node may stay in place or move one pitch step on the layer below. A
                // sideways step adds 0.035 to the cost, and every node adds 0.001 times its
                // squared distance to the target. Only the cheapest route per cell is kept, and a
                // cell that stands ends the search.
                foreach(var item in frontier)foreach(var (dx,dy) in new[]{(0,0),(-1,0),(1,0),(0,-1),(0,1)}){var c=new Cell(item.Cell.X+dx,item.Cell.Y+dy,item.Cell.Vertical);if(!Free(l-1,c))continue;float cost=item.Cost+(dx==0&&dy==0?0:.035f)+Vector2.DistanceSquared(Center(c),p)*.001f;if(!next.TryGetValue(c,out var old)||cost<old.Cost){var r=new Route(l-1,c,item,cost);if(RootStands(l-1,c))return r;next[c]=r;}}
                frontier=next.Values.OrderBy(r=>r.Cost).Take(16).ToArray();
            }
            // Null means the beam ran out of free cells or the query budget ran out. Because layer
            // 0 always stands, a non-empty beam that reaches layer 0 always returns a route.
            return null;
        }
    }

    private readonly record struct Cell(int X,int Y,bool Vertical);
    /// <summary>
    /// Each node links to the node one layer above it, and Cost ranks nodes within the beam.
    /// </summary>
    private sealed record Route(int Layer,Cell Cell,Route? Above,float Cost);
}
