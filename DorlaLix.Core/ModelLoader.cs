/*
 * Turns an STL or 3MF file into a Mesh, optionally with one nullable RGB colour per face. STL is
 * read as binary when the header's face count matches the file size, and as ASCII text otherwise.
 * 3MF is opened as a zip, and its main model part is found through the package relationships. Each
 * printable build item is then expanded recursively through components, which may sit in other
 * parts, with transforms composed along the way. Every triangle goes through Builder, which merges
 * vertices, drops degenerate faces and enforces a triangle budget derived from memory, while
 * SlicerColors maps filament slots to colours and PaintedTriangles splits painted faces.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace DorlaLix.Core;

public static class ModelLoader
{
    /// <summary>
    /// Caps the total number of Visit calls in one 3MF import, so a file that references the same
    /// objects over and over still fails instead of expanding without end.
    /// </summary>
    private const int MaxVisits=5_000_000;
    /// <summary>
    /// Applied to the summed declared entry lengths, to each XML part read, and as the XmlReader
    /// character cap.
    /// </summary>
    private const long MaxThreeMfUncompressedBytes = 700L * 1024 * 1024;

    /// <summary>
    /// Subtracts the larger of the system memory load and the managed heap size from the total
    /// available bytes, floors the result at zero and divides by bytesPerElement. Clamping to
    /// Array.MaxLength/3 keeps the result within an int. Example: 1 GiB free at 512 bytes per
    /// element allows 2,097,152 elements.
    /// </summary>
    internal static int GeometryBudget(long bytesPerElement)
    {
        var m=GC.GetGCMemoryInfo();
        long free=Math.Max(0, m.TotalAvailableMemoryBytes-Math.Max(m.MemoryLoadBytes,GC.GetTotalMemory(false)));
        return (int)Math.Clamp(free/bytesPerElement,0,Array.MaxLength/3);
    }
    /// <summary>
    /// Invariant culture parses "1.5" the same on every locale, and NumberStyles.Float also accepts
    /// exponents such as "1e-3".
    /// </summary>
    private static float F(string s)=>float.Parse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Rejects NaN and infinite coordinates before a vertex can enter the builder's merge
    /// dictionary.
    /// </summary>
    private static void Check(System.Numerics.Vector3 v){if(!float.IsFinite(v.X)||!float.IsFinite(v.Y)||!float.IsFinite(v.Z))throw new InvalidDataException("Ungültiger Eckpunkt.");}

    /// <summary>
    /// Dispatch uses the file extension only, ignoring case. The 3MF branch discards colours and
    /// returns the merged mesh of all printable items.
    /// </summary>
    public static Mesh Load(string path,CancellationToken ct=default)=>Path.GetExtension(path).ToLowerInvariant() switch{".stl"=>Stl(path,ct),".3mf"=>ThreeMf(path,ct).Mesh,_=>throw new NotSupportedException("Nur STL und 3MF.")};
    private static Mesh Stl(string path,CancellationToken ct)
    {
        using var s=File.OpenRead(path); using var r=new BinaryReader(s);
        System.Numerics.Vector3 V()=>new(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
        var b=new Builder();
        // A binary STL has an 80-byte header, a uint32 face count and 50 bytes per face, so the
        // file must be exactly 84+50·faces bytes long. The ulong arithmetic cannot overflow here.
        // Any other length falls through to ASCII parsing.
        if(s.Length>=84){s.Position=80;uint faces=r.ReadUInt32();
            if(84UL+50UL*faces==(ulong)s.Length){
                if(faces>(uint)GeometryBudget(512))throw new InvalidDataException("STL überschreitet das geschätzte Arbeitsspeicherbudget.");
                // The stored normal and the 2-byte attribute word are read only to advance the
                // stream.
                for(uint i=0;i<faces;i++){ct.ThrowIfCancellationRequested();V();var p1=V();var p2=V();var p3=V();r.ReadUInt16();b.Triangle(p1,p2,p3);}
                return b.Finish();
            }}
        // Text files get a flat size cap; Builder's per-triangle budget still applies while
        // parsing.
        if(s.Length>300_000_000)throw new InvalidDataException("ASCII-STL zu groß.");
        s.Position=0;using var text=new StreamReader(s);
        var points=new List<System.Numerics.Vector3>(3);string? line;
        while((line=text.ReadLine())!=null){ct.ThrowIfCancellationRequested();var t=line.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries);
            // Only lines of exactly four tokens that start with "vertex" count. Each run of three
            // such lines becomes one triangle, in file order.
            if(t.Length==4&&t[0].Equals("vertex",StringComparison.OrdinalIgnoreCase)){points.Add(new(F(t[1]),F(t[2]),F(t[3])));if(points.Count==3){b.Triangle(points[0],points[1],points[2]);points.Clear();}}}
        // One or two leftover vertices mean the last facet is truncated.
        if(points.Count!=0)throw new InvalidDataException("Unvollständiges STL.");
        return b.Finish();
    }

    private static System.Numerics.Matrix4x4 Transform(string? s)
    {
        if(string.IsNullOrWhiteSpace(s))return System.Numerics.Matrix4x4.Identity;
        var v=s.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries).Select(F).ToArray();
        if(v.Length!=12)throw new InvalidDataException("3MF-Transformation ungültig.");
        // The 12 values form the 3MF 3×4 matrix, placed as rows of a row-vector Matrix4x4 with the
        // translation in the last row, which is the layout Vector3.Transform expects. Example: "1
        // 0 0 0 1 0 0 0 1 10 0 0" moves points by +10 on X.
        return new(v[0],v[1],v[2],0,v[3],v[4],v[5],0,v[6],v[7],v[8],0,v[9],v[10],v[11],1);
    }

    /// <summary>
    /// Colors stays parallel to the accepted faces: a colour is appended only when its triangle
    /// survives, so Colors[i] always belongs to face i.
    /// </summary>
    sealed class Builder
    {
        /// <summary>
        /// The budget is sampled once per builder, so each separate object gets a fresh estimate.
        /// </summary>
        private readonly int triangleBudget=GeometryBudget(512);
        private readonly Dictionary<System.Numerics.Vector3,int> index=new();
        private readonly List<System.Numerics.Vector3> vertices=new();
        private readonly List<Face> faces=new();
        public readonly List<uint?> Colors=new();
        /// <summary>
        /// Vertices are merged only on exact Vector3 equality; points that differ by rounding stay
        /// separate.
        /// </summary>
        private int Add(System.Numerics.Vector3 v){Check(v);if(index.TryGetValue(v,out int i))return i;i=vertices.Count;vertices.Add(v);index.Add(v,i);return i;}
        /// <summary>
        /// The budget counts accepted faces and is checked before anything is added. A triangle is
        /// dropped when two corners share an index or its edge cross product is zero, and its
        /// colour is dropped with it.
        /// </summary>
        public void Triangle(System.Numerics.Vector3 a,System.Numerics.Vector3 b,System.Numerics.Vector3 c,uint? color=null){if(faces.Count>=triangleBudget)throw new InvalidDataException($"Arbeitsspeicherbudget für Modellimport erreicht ({triangleBudget:N0} Dreiecke). Bitte Speicher freigeben oder Modell vereinfachen.");int ia=Add(a),ib=Add(b),ic=Add(c);if(ia!=ib&&ib!=ic&&ia!=ic&&System.Numerics.Vector3.Cross(b-a,c-a).LengthSquared()>0){faces.Add(new(ia,ib,ic));Colors.Add(color);}}
        /// <summary>
        /// Throws when no triangle was accepted, including when every input triangle was
        /// degenerate.
        /// </summary>
        public Mesh Finish()=>faces.Count==0?throw new InvalidDataException("Keine gültigen Dreiecke."):new([.. vertices],[.. faces]);
    }

    /// <summary>
    /// STL has no colours here, so the mesh is paired with an all-null colour array of matching
    /// length and MissingColors false.
    /// </summary>
    public static ImportedModel LoadWithColors(string path,CancellationToken ct=default,uint[]?fallbackPalette=null)
    { if(Path.GetExtension(path).Equals(".3mf",StringComparison.OrdinalIgnoreCase))return ThreeMf(path,ct,fallbackPalette); var mesh=Load(path,ct);return new(mesh,new uint?[mesh.Faces.Length],false); }

    /// <summary>
    /// For 3MF, the list is filled with one ImportedModel per printable build item; any other file
    /// yields a one-element list.
    /// </summary>
    public static IReadOnlyList<ImportedModel> LoadObjectsWithColors(string path,CancellationToken ct=default,uint[]?fallbackPalette=null)
    {
        if(!Path.GetExtension(path).Equals(".3mf",StringComparison.OrdinalIgnoreCase))return [LoadWithColors(path,ct,fallbackPalette)];
        var objects=new List<ImportedModel>();ThreeMf(path,ct,fallbackPalette,objects);return objects;
    }

    /// <summary>
    /// Keyed weakly by a part's root element, so each part's colour resources are parsed on first
    /// use and released together with the XML tree.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<XElement,Dictionary<string,uint?[]>> colorCache=new();

    /// <summary>
    /// Maps each basematerials or colorgroup id to its colours in element order, so p1, p2 and p3
    /// are indices into that array. Unparsable entries stay null, and a later duplicate id
    /// overwrites an earlier one.
    /// </summary>
    private static Dictionary<string,uint?[]> ReadColorResources(XElement root)
    {
        var result=new Dictionary<string,uint?[]>();
        foreach(var group in root.Element(root.Name.Namespace+"resources")?.Elements()??[])
        {
            var attribute=group.Name.LocalName switch{"basematerials"=>"displaycolor","colorgroup"=>"color",_=>null};
            var id=(string?)group.Attribute("id");
            if(attribute!=null&&id!=null)result[id]=group.Elements().Select(e=>ParseColor((string?)e.Attribute(attribute))).ToArray();
        }
        return result;
    }
    /// <summary>
    /// Accepts "#RRGGBB" or "#RRGGBBAA" but keeps only the RGB digits, so "#FF800080" yields
    /// 0xFF8000. A missing or malformed value gives null.
    /// </summary>
    private static uint? ParseColor(string? value)
        =>value!=null&&value.StartsWith('#')&&(value.Length==7||value.Length==9)&&uint.TryParse(value.AsSpan(1,6),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out uint color)?color:null;
    /// <summary>
    /// The face's pid and p1 take precedence over the object's pid and pindex. If p1 has no colour,
    /// the face is uncoloured. A missing p2 or p3 defaults to p1, and an unresolvable one uses p1's
    /// colour. The three colours are averaged per channel with integer division, so 0xFF0000,
    /// 0x0000FF and 0x0000FF give 0x5500AA.
    /// </summary>
    private static uint? ReadFaceColor(XElement root,XElement obj,XElement face)
    {
        string? id=(string?)face.Attribute("pid")??(string?)obj.Attribute("pid");
        int? first=(int?)face.Attribute("p1")??(int?)obj.Attribute("pindex");
        if(id==null||first==null||!colorCache.GetValue(root,ReadColorResources).TryGetValue(id,out var values))return null;
        uint? ColorAt(int i)=>i<0||i>=values.Length?null:values[i];var a=ColorAt(first.Value);
        if(a==null)return null;var b=ColorAt((int?)face.Attribute("p2")??first.Value)??a.Value;var c=ColorAt((int?)face.Attribute("p3")??first.Value)??a.Value;
        uint Channel(int shift)=>(((a.Value>>shift)&255)+((b>>shift)&255)+((c>>shift)&255))/3;
        return (Channel(16)<<16)|(Channel(8)<<8)|Channel(0);
    }

    /// <summary>
    /// Emits, through emit, either the original triangle with a single slot or every leaf of the
    /// paint subdivision; the code string must be consumed exactly.
    /// </summary>
    private static void PaintedTriangles(string code,System.Numerics.Vector3 a,System.Numerics.Vector3 b,
        System.Numerics.Vector3 c,int? defaultSlot,Action<System.Numerics.Vector3,System.Numerics.Vector3,System.Numerics.Vector3,int?> emit)
    {
        // paint_color is read from its last hex digit backwards: the low two
        // bits select the split, the high two bits its orientation; a leaf
        // stores its extruder there instead (3 = add the next digit).
        if(code.Length>200_000)throw new InvalidDataException("3MF-Farbunterteilung zu groß.");
        // offset walks from the end of the code towards index 0. count tallies Subdivide calls
        // across the whole tree and, together with the depth cap, bounds the work.
        int offset=code.Length-1,count=0;List<(System.Numerics.Vector3 A,System.Numerics.Vector3 B,System.Numerics.Vector3 C,int? Slot)>? leaves=null;
        int Digit(){
            if(offset<0)throw new InvalidDataException("Unvollständige 3MF-Farbunterteilung.");
            var hex="0123456789ABCDEF";int value=hex.IndexOf(char.ToUpperInvariant(code[offset--]));
            if(value<0)throw new InvalidDataException("Ungültige 3MF-Farbunterteilung.");
            return value;
        }
        void Subdivide(System.Numerics.Vector3 x,System.Numerics.Vector3 y,System.Numerics.Vector3 z,int depth)
        {
            if(depth>48||++count>50_000)throw new InvalidDataException("3MF-Farbunterteilung zu komplex.");
            int digit=Digit(),selection=digit&3,direction=digit>>2;
            if(selection==0){
                // Digit 4 is a leaf with paint 1, giving slot 0. Digit C reads one more digit, so
                // "1C" gives paint 4, slot 3. Paint 0 keeps the inherited slot.
                int paint=direction==3?3+Digit():direction;
                int? slot=paint==0?defaultSlot:paint-1;
                if(depth==0){if(offset!=-1)throw new InvalidDataException("Zusätzliche 3MF-Farbdaten.");emit(x,y,z,slot);}
                else (leaves??=[]).Add((x,y,z,slot));
                return;
            }
            // direction rotates the corners to choose where the split starts. A four-way split has
            // no orientation, so it allows only direction 0.
            if(direction>2||(selection==3&&direction!=0))throw new InvalidDataException("Ungültige 3MF-Farbkante.");
            if(direction==1)(x,y,z)=(y,z,x);else if(direction==2)(x,y,z)=(z,x,y);
            var mx=(x+y)*0.5f;var my=(y+z)*0.5f;var mz=(z+x)*0.5f;
            // Selection 1 halves the triangle at the midpoint of its y–z edge, selection 2 cuts it
            // into three pieces, and selection 3 is the four-way midpoint split. Every child keeps
            // the parent's winding.
            var children=selection switch{
                1=>new[]{(x,y,my),(my,z,x)},
                2=>new[]{(x,mx,mz),(mx,y,mz),(y,z,mz)},
                _=>new[]{(x,mx,mz),(mx,y,my),(my,z,mz),(mx,my,mz)}};
            // Children are visited last to first, matching digits read from the end. Example: for
            // "441", the 1 splits the triangle in two, then a 4 for each half gives slot 0 twice.
            for(int i=children.Length-1;i>=0;i--)Subdivide(children[i].Item1,children[i].Item2,children[i].Item3,depth+1);
        }
        Subdivide(a,b,c,0);if(offset!=-1)throw new InvalidDataException("Zusätzliche 3MF-Farbdaten.");
        if(leaves==null)return;
        // Leaves that all share one slot collapse back into the original triangle.
        if(leaves.All(v=>v.Slot==leaves[0].Slot))emit(a,b,c,leaves[0].Slot);
        else foreach(var v in leaves)emit(v.A,v.B,v.C,v.Slot);
    }

    /// <summary>
    /// Checks the declared entry length before opening the entry, prohibits DTDs with no resolver,
    /// and also caps the characters the reader will parse.
    /// </summary>
    private static XElement ReadXml(ZipArchiveEntry entry)
    {
        if(entry.Length>MaxThreeMfUncompressedBytes)throw new InvalidDataException("3MF-Modellteil zu groß: "+entry.FullName+".");
        using var s=entry.Open();using var r=XmlReader.Create(s,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxThreeMfUncompressedBytes});return XDocument.Load(r).Root??throw new InvalidDataException("Leeres 3MF-XML.");
    }
    /// <summary>
    /// Decodes percent escapes and strips leading slashes, so "/3D/Objects/a%20b.model" becomes
    /// "3D/Objects/a b.model". Backslashes, colons, "?" and "#" are rejected, as are empty, "." and
    /// ".." segments.
    /// </summary>
    private static string PartPath(string value)
    {
        var p=Uri.UnescapeDataString(value).TrimStart('/');
        if(p.Length==0||p.Contains('\\')||p.Contains(':')||p.Contains('?')||p.Contains('#')||p.Split('/').Any(s=>s is ""or "."or".."))throw new InvalidDataException("Ungültiger interner 3MF-Pfad.");
        return p;
    }
    /// <summary>
    /// When separate is given, each printable item gets its own Builder and is added to that list,
    /// and the first entry is returned. Otherwise all items are merged into one mesh.
    /// </summary>
    private static ImportedModel ThreeMf(string path,CancellationToken ct,uint[]?fallbackPalette=null,List<ImportedModel>? separate=null)
    {
        using var zip=ZipFile.OpenRead(path);
        if(zip.Entries.Sum(e=>e.Length)>MaxThreeMfUncompressedBytes)throw new InvalidDataException("3MF zu groß: Die entpackten Daten überschreiten 700 MiB.");
        // Directory entries have an empty Name and are left out. Lookups ignore case.
        var entries=zip.Entries.Where(e=>e.Name.Length>0).ToDictionary(e=>e.FullName,StringComparer.OrdinalIgnoreCase);
        var slicer=new SlicerColors(entries);
        var cache=new Dictionary<string,ModelPart>(StringComparer.OrdinalIgnoreCase);
        string main="3D/3dmodel.model";
        // The root relationship whose Type ends in "/3dmodel" names the main part; without one,
        // the default path is kept. External targets are refused.
        if(entries.TryGetValue("_rels/.rels",out var rels)){var rel=ReadXml(rels).Elements().FirstOrDefault(e=>e.Name.LocalName=="Relationship"&&((string?)e.Attribute("Type"))?.EndsWith("/3dmodel",StringComparison.OrdinalIgnoreCase)==true);if(rel!=null){if((string?)rel.Attribute("TargetMode")=="External")throw new InvalidDataException("Externes 3MF-Hauptmodell nicht erlaubt.");main=PartPath((string?)rel.Attribute("Target")??throw new InvalidDataException("3MF-Ziel fehlt."));}}
        var mainPart=Part(main);
        // stack holds the (part, object id) chain currently being expanded. visits counts
        // expansions across all items.
        var b=new Builder();var stack=new HashSet<(string Path,string ID)>();int visits=0;
        foreach(var item in mainPart.Root.Element(mainPart.Ns+"build")?.Elements(mainPart.Ns+"item")??throw new InvalidDataException("3MF-Build fehlt.")){if((string?)item.Attribute("printable")=="0")continue;
            // The local functions capture b, so reassigning it here sends all of this item's
            // triangles to the new builder.
            if(separate!=null)b=new();
            Expand(mainPart,item,System.Numerics.Matrix4x4.Identity);
            // MissingColors comes from the shared SlicerColors and is never reset, so once set it
            // also shows on every later object.
            if(separate!=null)separate.Add(new(b.Finish(),[.. b.Colors],slicer.MissingColors));}
        if(separate!=null)return separate.Count>0?separate[0]:throw new InvalidDataException("Keine druckbaren Objekte.");
        return new(b.Finish(),[.. b.Colors],slicer.MissingColors);

        // Loads each .model part once and caches it by entry name. The unit attribute becomes a
        // millimetre scale, for example 25.4 for "inch", and objects are indexed by their id.
        ModelPart Part(string name)
        {
            ct.ThrowIfCancellationRequested();
            if(cache.TryGetValue(name,out var p))return p;
            if(!name.EndsWith(".model",StringComparison.OrdinalIgnoreCase)||!entries.TryGetValue(name,out var e))throw new InvalidDataException("3MF-Modellteil fehlt: "+name);
            var xml=ReadXml(e);
            var ns=xml.Name.Namespace;
            if(xml.Name.LocalName!="model")throw new InvalidDataException("Ungültiger 3MF-Modellteil.");
            var unit=(string?)xml.Attribute("unit");
            float scale=unit switch{null or "millimeter"=>1f,"micron"=>.001f,"centimeter"=>10f,"meter"=>1000f,"inch"=>25.4f,"foot"=>304.8f,_=>throw new InvalidDataException("Unbekannte 3MF-Einheit.")};
            var resources=xml.Element(ns+"resources")??throw new InvalidDataException("3MF-Ressourcen fehlen.");
            var objects=resources.Elements(ns+"object").ToDictionary(o=>(string?)o.Attribute("id")!);
            return cache[name]=new(e.FullName,xml,ns,scale,objects);
        }

        // A path attribute in any namespace selects another part; otherwise the current part is
        // used. The reference's own transform is applied before the outer one, so nested
        // transforms compose from the innermost outward. top stays the build item's object id for
        // slot lookups.
        void Expand(ModelPart parent,XElement reference,System.Numerics.Matrix4x4 outer,string? top=null,
            int? defaultSlot=null)
        {
            var path=reference.Attributes().FirstOrDefault(a=>a.Name.LocalName=="path"&&!a.IsNamespaceDeclaration)?.Value;
            var part=path==null?parent:Part(PartPath(path));
            if(part.Scale!=mainPart.Scale)throw new InvalidDataException("Unterschiedliche Einheiten in 3MF-Modellteilen werden noch nicht unterstützt.");
            var id=(string?)reference.Attribute("objectid")??throw new InvalidDataException("3MF-Objekt-ID fehlt.");
            Visit(part,id,Transform((string?)reference.Attribute("transform"))*outer,top??id,defaultSlot);
        }

        // A key stays on stack only while its subtree is being expanded. The same object may
        // therefore appear twice side by side, but one that contains itself, directly or through
        // other parts, throws.
        void Visit(ModelPart part,string id,System.Numerics.Matrix4x4 matrix,string top,int? defaultSlot)
        {
            ct.ThrowIfCancellationRequested();
            var key=(part.Path,id);
            if(++visits>MaxVisits||stack.Count>=30||!stack.Add(key))throw new InvalidDataException("Zyklische oder zu komplexe 3MF-Komponenten.");
            try{
            if(!part.Objects.TryGetValue(id,out var obj))throw new InvalidDataException($"3MF-Objekt {id} fehlt in {part.Path}.");
            // A per-part setting for (top, id) wins over the slot passed down, which in turn wins
            // over the top object's default.
            defaultSlot=slicer.Default(top,id,defaultSlot);
            var ns=part.Ns;var mesh=obj.Element(ns+"mesh");
            if(mesh!=null){
                var vertices=mesh.Element(ns+"vertices")!.Elements(ns+"vertex").Select(v=>new System.Numerics.Vector3(F((string?)v.Attribute("x")!),F((string?)v.Attribute("y")!),F((string?)v.Attribute("z")!))).ToArray();
                // A negative determinant mirrors the geometry and would reverse face orientation,
                // so Add swaps the last two corners.
                bool mirrored=matrix.GetDeterminant()<0;
                // Scale is applied after the transform, so translations are converted to
                // millimetres as well.
                System.Numerics.Vector3 Vertex(string attr,XElement face)=>System.Numerics.Vector3.Transform(vertices[(int)face.Attribute(attr)!],matrix)*part.Scale;
                foreach(var face in mesh.Element(ns+"triangles")!.Elements(ns+"triangle")){
                    ct.ThrowIfCancellationRequested();
                    var corner1=Vertex("v1",face);var corner2=Vertex("v2",face);var corner3=Vertex("v3",face);
                    var standard=ReadFaceColor(part.Root,obj,face);
                    var paint=face.Attributes().FirstOrDefault(a=>a.Name.LocalName=="paint_color")?.Value;
                    void Add(System.Numerics.Vector3 a,System.Numerics.Vector3 c1,System.Numerics.Vector3 c2,
                        int? slot)=>b.Triangle(a,mirrored?c2:c1,mirrored?c1:c2,slicer.At(slot,standard,fallbackPalette));
                    // Painted faces start from the inherited slot, or slot 0. An unpainted face
                    // keeps its standard colour when it has one, because a null slot makes At
                    // return it; otherwise Base supplies the object's slot.
                    if(!string.IsNullOrEmpty(paint))PaintedTriangles(paint,corner1,corner2,corner3,defaultSlot??0,Add);
                    else Add(corner1,corner2,corner3,standard==null?slicer.Base(defaultSlot):null);
                }
            }else if(obj.Element(ns+"components")is{} co){
                foreach(var c in co.Elements(ns+"component"))Expand(part,c,matrix,top,defaultSlot);
            }else throw new InvalidDataException("3MF-Objekt ohne unterstützte Geometrie.");
            }finally{stack.Remove(key);}
        }
    }

    /// <summary>
    /// Reads a filament colour palette from the project settings JSON, and per-object and per-part
    /// extruder numbers from the model settings XML. These are later used to turn slots into face
    /// colours.
    /// </summary>
    sealed class SlicerColors
    {
        private readonly Dictionary<string,int> defaults=new();
        private readonly Dictionary<(string Top,string Part),int> parts=new();
        private readonly uint?[] colors=[];
        public bool MissingColors{get;private set;}
        public SlicerColors(Dictionary<string,ZipArchiveEntry> entries)
        {
            if(entries.TryGetValue("Metadata/project_settings.config",out var cfg))
            {
                using var s=cfg.Open();using var doc=JsonDocument.Parse(s);
                // Either key spelling is accepted. Non-string or unparsable entries become nulls,
                // so indices still line up with slots.
                if(doc.RootElement.ValueKind==JsonValueKind.Object&&(
                    doc.RootElement.TryGetProperty("filament_colour",out var a)||
                    doc.RootElement.TryGetProperty("filament_color",out a))&&a.ValueKind==JsonValueKind.Array)
                    colors=a.EnumerateArray().Select(x=>x.ValueKind==JsonValueKind.String?ParseColor(x.GetString()):null).ToArray();
            }
            if(entries.TryGetValue("Metadata/model_settings.config",out var meta))
            foreach(var obj in ReadXml(meta).Elements().Where(x=>x.Name.LocalName=="object"))
            {
                string id=(string?)obj.Attribute("id")??"";int? v=Extruder(obj);if(v!=null)defaults[id]=v.Value;
                foreach(var p in obj.Elements().Where(x=>x.Name.LocalName=="part"))
                {
                    string? sub=(string?)p.Attribute("subtype");
                    // A part with any of these subtypes makes the whole import throw.
                    if(sub is "negative_part" or "modifier_part" or "support_enforcer" or "support_blocker")
                        throw new NotSupportedException("3MF enthält Modifier oder negative Teilkörper; deren Geometrie wird noch nicht unterstützt.");
                    v=Extruder(p);if(v!=null)parts[(id,(string?)p.Attribute("id")??"")]=v.Value;
                }
            }
        }
        /// <summary>
        /// Extruder numbers are 1-based, so "2" becomes slot 1; zero, negative or non-numeric
        /// values give null.
        /// </summary>
        private static int? Extruder(XElement element)
            =>int.TryParse(element.Elements().FirstOrDefault(x=>x.Name.LocalName=="metadata"&&(string?)x.Attribute("key")=="extruder")?.Attribute("value")?.Value,out int v)&&v>0?v-1:null;
        public int? Default(string top,string id,int? inherited)
            =>parts.TryGetValue((top,id),out int v)?v:inherited??(defaults.TryGetValue(top,out v)?v:null);
        /// <summary>
        /// A null slot returns the standard colour without setting the flag. With a two-entry
        /// palette, slot 1 returns colors[1], while slot 3 sets MissingColors and returns
        /// fallback[3] if the fallback has four entries, or the standard colour otherwise.
        /// </summary>
        public uint? At(int? slot,uint? standard,uint[]? fallback)
        {
            if(slot==null)return standard;
            if(slot.Value>=0&&slot.Value<colors.Length&&colors[slot.Value] is{} color)return color;
            MissingColors=true;return fallback!=null&&slot.Value>=0&&slot.Value<fallback.Length?fallback[slot.Value]:standard;
        }
        /// <summary>
        /// An unassigned face falls back to slot 0 only when a palette exists; without one it stays
        /// uncoloured.
        /// </summary>
        public int? Base(int? slot)=>slot??(colors.Length==0?null:0);
    }
    /// <summary>
    /// Path holds the entry's actual FullName and, with an object id, forms the cycle key. Root is
    /// the colour cache key.
    /// </summary>
    sealed record ModelPart(string Path,XElement Root,XNamespace Ns,float Scale,Dictionary<string,XElement> Objects);
}
