/*
 * Builds closed triangle meshes from 2D input. FromContours cuts outlines into horizontal bands
 * between distinct vertex Y values and fan-fills each band on a top plane at the given height. It
 * then copies that plane to z=0 and walls off every edge used by only one top triangle. Relief
 * turns a pixel grid into a height field with a flat base and side walls. In both, each bottom
 * vertex index is its top vertex index plus a fixed offset.
 */
using System.Numerics;

namespace DorlaLix.Core;

public static class CreatorExtrusion {
	public static Mesh FromContours(IReadOnlyList<Vector2[]> contours,float height) {
		// Rounding to 1e-4 makes shared points compare equal and matches the key grid that V uses.
		contours=contours.Select(c=>c.Select(p=>new Vector2(MathF.Round(p.X*10000)/10000,MathF.Round(p.Y*10000)/10000)).ToArray()).ToArray();
		// Horizontal edges are dropped because no band midpoint crosses them, and X would divide
		// by zero on them.
		var edges=contours.SelectMany(c=>Enumerable.Range(0,c.Length).Select(i=>(A:c[i],B:c[(i+1)%c.Length]))).Where(e=>MathF.Abs(e.A.Y-e.B.Y)>1e-5f).ToArray();
		var ys=contours.SelectMany(c=>c).Select(p=>p.Y).Distinct().OrderBy(y=>y).ToArray();
		if(ys.Length<2||edges.Length>20000||(long)ys.Length*edges.Length>40000000||height<=0) throw new InvalidOperationException("Leere oder zu komplexe Kontur.");
		var spans=new List<(float A,float B,float C,float D,int Layer)>();var rows=ys.Select(_=>new List<float>()).ToArray();
		for(int l=0;l<ys.Length-1;l++) {
			float y0=ys[l],y1=ys[l+1],mid=(y0+y1)/2;if(y1-y0<1e-6f)continue;
			// Edges crossing the band midpoint, sorted by x, pair up into inside intervals
			// (even-odd rule). For example, a square gives one pair: its left and right sides.
			var crossing=edges.Where(e=>mid>Math.Min(e.A.Y,e.B.Y)&&mid<Math.Max(e.A.Y,e.B.Y)).OrderBy(e=>X(e,mid)).ToArray();
			if(crossing.Length%2!=0) throw new InvalidOperationException("Kontur nicht geschlossen."); for(int i=0;i<crossing.Length;i+=2) {var left=crossing[i];var right=crossing[i+1];float bl=X(left,y0),br=X(right,y0),tr=X(right,y1),tl=X(left,y1);spans.Add((bl,br,tr,tl,l));rows[l].AddRange([bl,br]);rows[l+1].AddRange([tr,tl]);}
		}
		var vertices=new List<Vector3>();var faces=new List<Face>();Dictionary<(long X,long Y),int> ids=new();Dictionary<(int A,int B),(int Count,int A,int B)> edgeCount=new();int V(float x,float y){(long X,long Y) key=((long)Math.Round(x*10000),(long)Math.Round(y*10000));if(ids.TryGetValue(key,out int id))return id;id=vertices.Count;ids[key]=id;vertices.Add(new(x,y,height));return id;}
		// T drops degenerate or clockwise triangles (cross product Z below 1e-8), so only
		// upward-facing top faces are kept and their edges are counted.
		void T(int a,int b,int c){if(a==b||b==c||a==c||Vector3.Cross(vertices[b]-vertices[a],vertices[c]-vertices[a]).Z<1e-8f)return;faces.Add(new(a,b,c));E(a,b);E(b,c);E(c,a);}
		var cols=rows.Select(row=>row.Distinct().OrderBy(x=>x).ToArray()).ToArray();
		// Each span collects every column x on both band rows, not just its corners. Neighbouring
		// bands therefore share vertices along common rows, and the center fan closes the span
		// without gaps.
		foreach(var (bl,br,tr,tl,l) in spans) {var cells=new List<int>();foreach(var x in cols[l])if(x>=bl-1e-6f&&x<=br+1e-6f)cells.Add(V(x,ys[l]));foreach(var x in cols[l+1].Reverse())if(x>=tl-1e-6f&&x<=tr+1e-6f)cells.Add(V(x,ys[l+1]));if(cells.Count<3)continue;var center=V((bl+br+tr+tl)/4,(ys[l]+ys[l+1])/2);for(int i=0;i<cells.Count;i++)T(center,cells[i],cells[(i+1)%cells.Count]);}
		if(faces.Count==0)throw new InvalidOperationException("Kontur ergibt keine Fläche.");int bottom=vertices.Count;vertices.AddRange(vertices.ToArray().Select(p=>new Vector3(p.X,p.Y,0)));
		void E(int x,int y){(int A,int B) edge=x<y?(x,y):(y,x);var c=edgeCount.GetValueOrDefault(edge);edgeCount[edge]=(c.Count+1,x,y);}
		// Bottom faces reverse their winding to face down. Edges counted once lie on the outline
		// and each gets a two-triangle wall.
		foreach(var f in faces.ToArray())faces.Add(new(f.A+bottom,f.C+bottom,f.B+bottom));foreach(var e in edgeCount.Values) if(e.Count==1) { int a=e.A,b=e.B;faces.Add(new(b,a,a+bottom));faces.Add(new(b,a+bottom,b+bottom));}
		return new Mesh(vertices.ToArray(),faces.ToArray());
	}
	public static Mesh Relief(byte[] pixels,int width,int height,float size=60,float baseHeight=1,float relief=3) {
		if(width<2||height<2||width>256||height>256||pixels.Length!=width*height) throw new InvalidOperationException("Ungültiges Reliefbild.");
		// The longer side spans size. For example, a 61×31 image with size 60 gives step 1.
		int n=width*height;float step=size/Math.Max(width-1,height-1);var vertices=new Vector3[n*2];var faces=new List<Face>();
		void Side(int a,int b){faces.Add(new(b,a,a+n));faces.Add(new(b,a+n,b+n));}
		// Rows are flipped so image row 0 lies at the largest Y. Brightness 255 gives a Z of
		// baseHeight+relief, which is 4 with the defaults.
		for(int y=0;y<height;y++)for(int x=0;x<width;x++) {int i=y*width+x;vertices[i]=new(x*step,(height-1-y)*step,baseHeight+pixels[i]/255f*relief);vertices[i+n]=new(vertices[i].X,vertices[i].Y,0);}
		for(int y=0;y<height-1;y++)for(int x=0;x<width-1;x++) {int i=y*width+x,r=i+1,u=i+width,ur=u+1;faces.Add(new(i,u,ur));faces.Add(new(i,ur,r));faces.Add(new(i+n,ur+n,u+n));faces.Add(new(i+n,r+n,ur+n));}
		// Walls close the four borders, each ordered to face outward.
		for(int x=0;x<width-1;x++) {Side(x+1,x);int i=(height-1)*width+x;Side(i,i+1);} for(int y=0;y<height-1;y++){int i=y*width;Side(i,i+width);i+=width-1;Side(i+width,i);}
		return new Mesh(vertices,faces.ToArray());
	}
	internal static float X((Vector2 A,Vector2 B) e,float y)=>e.A.X+(e.B.X-e.A.X)*(y-e.A.Y)/(e.B.Y-e.A.Y);
}
