/*
 * Reads and writes workspace projects as 3MF zip packages, and imports foreign model files when a
 * package is not one of its own. Save checks the project, then writes the content types, the root
 * relationship and a single model part. That part holds a JSON metadata blob, a basematerials
 * palette, one mesh object per project object with a palette slot on each triangle, and one build
 * item per object. The package is written to a temp file, its uncompressed size is checked, and
 * only then does it replace the target. Load first tries OwnProject, which accepts only the exact
 * shape Save writes. Otherwise it imports the file through ModelLoader and maps face colours onto
 * palette slots.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
namespace DorlaLix.Core;
/// <summary>Validierbares DorlaLix-3MF-Projekt.</summary>
public static class ProjectStorage
{
  /// <summary>
  /// Save and Load both require this extension, compared case-insensitively, exactly when the
  /// project carries a resin project profile.
  /// </summary>
  public const string ResinExtension = ".msresin";
  private const string Core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
  private const string Ms = "https://dorlalix.local/3mf/workspace/1";
  private const string Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
  private const string Content = "http://schemas.openxmlformats.org/package/2006/content-types";
  private const string ModelRel = "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel";
  private const string ModelPath = "3D/3dmodel.model";
  /// <summary>
  /// IncludeFields makes System.Text.Json serialize public fields as well as properties of the
  /// metadata and nested settings types.
  /// </summary>
  private static readonly JsonSerializerOptions MetadataJson = new()
  {
    IncludeFields = true
  };
  /// <summary>
  /// Limit in uncompressed bytes, checked against the model entry and the sum of all entries, and
  /// used as the XML reader's character limit.
  /// </summary>
  private const long XmlLimit = 734_003_200;
  private const int MaxObjects = 1000;
  public static bool IsResinProjectPath(string path) =>
    Path.GetExtension(path).Equals(ResinExtension, StringComparison.OrdinalIgnoreCase);
  /// <summary>True when a saved resin profile matches the local resin profile apart from its name and network connection.</summary>
  public static bool CompatibleResinProfile(PrinterProfile saved, PrinterProfile local)
  {
    // If either profile is not a resin profile, the result is always false.
    if (saved.Technology != PrintTechnology.Resin ||
        local.Technology != PrintTechnology.Resin) return false;
    // Copies the profile with the local name and a fresh default network connection, so record
    // equality compares only the remaining members.
    PrinterProfile Recipe(PrinterProfile p) => p with
    {
      Name = local.Name, ResinNetwork = new ResinConnection()
    };
    return Recipe(saved) == Recipe(local);
  }
  /// <summary>
  /// JSON payload stored in the model metadata; Load accepts only Version 1, and Orientations holds
  /// one [x, y, z, w] quaternion per object in build order.
  /// </summary>
  private sealed record Metadata(int Version, string Printer, uint[] Palette,
    float[][] Orientations, PrintSettings? Process, ResinPrintSettings? Resin, double[]? Tower,
    PrinterProfile? ResinProjectProfile = null,
    ResinProjectPreparation? ResinPreparation = null);
  /// <summary>
  /// The "R" format round-trips, so coordinates reparse to the same float on load.
  /// </summary>
  private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
  private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
  private static string? Attr(XElement e, string name) => (string?)e.Attribute(name);
  /// <summary>
  /// Num and Int throw InvalidDataException when the attribute is absent; a malformed value makes
  /// Parse throw instead.
  /// </summary>
  private static float Num(XElement e, string name) =>
    float.Parse(Attr(e, name) ?? throw new InvalidDataException("3MF-Koordinate fehlt."),
      CultureInfo.InvariantCulture);
  private static int Int(XElement e, string name) =>
    int.Parse(Attr(e, name) ?? throw new InvalidDataException("3MF-Index fehlt."),
      CultureInfo.InvariantCulture);
  private static void Check(ProjectObject o)
  {
    // Rejects names over 4096 characters, fewer than three vertices, no faces, a colour count that
    // differs from the face count, or a slot outside the palette.
    if (o.Name.Length > 4096 || o.Mesh.Vertices.Length < 3 || o.Mesh.Faces.Length == 0 ||
      o.Colors.Length != o.Mesh.Faces.Length || o.Colors.Any(c => c >= Palette.Size))
      throw new InvalidDataException("Ungültiges Projektobjekt.");
    if (o.Mesh.Vertices.Any(v => !float.IsFinite(v.X) || !float.IsFinite(v.Y) || !float.IsFinite(v.Z)))
      throw new InvalidDataException("Ungültige Koordinaten.");
    int n = o.Mesh.Vertices.Length;
    // The uint cast turns negative indices into huge values, so one comparison catches both cases;
    // for example -1 becomes 4294967295, which is at least n.
    if (o.Mesh.Faces.Any(f => (uint)f.A >= (uint)n || (uint)f.B >= (uint)n || (uint)f.C >= (uint)n))
      throw new InvalidDataException("Ungültige Dreiecksindizes.");
  }
  private static void CheckMetadata(WorkspaceProject p)
  {
    // Palette entries are 24-bit RGB values, so anything above 0xFFFFFF is rejected, as is a
    // palette whose length differs from Palette.Size.
    if (string.IsNullOrWhiteSpace(p.Printer) || p.Palette is not { Length: Palette.Size } ||
        p.Palette.Any(c => c > 0xFFFFFF) ||
        p.Objects.Length > MaxObjects)
      throw new InvalidDataException("Ungültiges Projekt.");
    if (p.Process?.Validate() is not null || p.Resin?.Validate() is not null)
      throw new InvalidDataException("Ungültige Druckparameter im Projekt.");
    if (p.ResinProjectProfile is { } lcd)
    {
      // A resin project must have a valid resin profile, resin settings valid for that profile, no
      // FDM process or tower, and a printer name equal to the profile name.
      if (lcd.Technology != PrintTechnology.Resin || lcd.Validate() is not null ||
          p.Resin is null || p.Resin.ValidateFor(lcd) is not null ||
         p.Process is not null || p.Tower is not null || p.Printer != lcd.Name)
        throw new InvalidDataException("Ungültiges Resin-Projektprofil.");
    }
    else if (p.ResinPreparation is not null)
      throw new InvalidDataException("Resin-Druckvorbereitung ohne LCD-Profil.");
    p.ResinPreparation?.Validate();
    // The tower position, when present, is two finite coordinates in the range 0 to 10000.
    if (p.Tower is not null && (p.Tower.Length != 2 || p.Tower.Any(
        x => !double.IsFinite(x) || x < 0 || x > 10_000)))
      throw new InvalidDataException("Ungültige Turmposition.");
  }
  public static void Save(string path, WorkspaceProject project)
  {
    CheckMetadata(project);
    // The extension must match whether a resin profile is present; for example, saving a resin
    // project to a .3mf path throws.
    if (IsResinProjectPath(path) != (project.ResinProjectProfile is not null))
      throw new InvalidDataException("Resin-Projekte benötigen die Endung .msresin.");
    // The sums are taken as long so they cannot overflow int; Load enforces the same 20-million
    // limits on vertices and faces.
    if (project.Objects.Sum(o => (long)o.Mesh.Vertices.Length) > 20_000_000 ||
        project.Objects.Sum(o => (long)o.Mesh.Faces.Length) > 20_000_000)
      throw new InvalidDataException("Projekt-Geometriebudget überschritten.");
    foreach (var o in project.Objects) Check(o);
    // Orientations are passed through ObjectOrientation.Valid before storing, and the resin
    // profile is stored with a fresh default network connection.
    var metadata = new Metadata(1, project.Printer, project.Palette,
      project.Objects.Select(o => { var q = ObjectOrientation.Valid(o.Orientation); return new[] { q.X, q.Y, q.Z, q.W }; }).ToArray(),
      project.Process, project.Resin,
      project.Tower,
       project.ResinProjectProfile is { } lcd ? lcd with
       {
         ResinNetwork = new ResinConnection()
       } : null,
       project.ResinPreparation);
    // The temp file sits beside the target, and finally deletes it if it is still present, so a
    // failed save leaves an existing file unchanged.
    string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      // The archive is disposed when this block ends, which finishes the zip before it is reopened
      // for the size check.
      using (var fs = File.Create(tmp))
      using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
      {
        XNamespace ctypes = Content, rels = Rel;
         void write(string name, XElement root)
         {
           using var e = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Fastest).Open();
           root.Save(e);
         }
         // The content types map the rels and model extensions to their 3MF media types.
         write("[Content_Types].xml", new XElement(ctypes + "Types",
           new XElement(ctypes + "Default", new XAttribute("Extension", "rels"),
             new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
           new XElement(ctypes + "Default", new XAttribute("Extension", "model"),
             new XAttribute("ContentType", "application/vnd.ms-package.3dmanufacturing-3dmodel+xml"))));
         // The root relationship points at the single model part.
         write("_rels/.rels", new XElement(rels + "Relationships",
           new XElement(rels + "Relationship", new XAttribute("Id", "rel0"),
             new XAttribute("Type", ModelRel), new XAttribute("Target", "/" + ModelPath))));
         using Stream es = zip.CreateEntry(ModelPath, System.IO.Compression.CompressionLevel.Fastest).Open();
         // A streaming XmlWriter writes the meshes without building an XML tree; the encoding is
         // UTF-8 without a byte order mark.
         using var w = XmlWriter.Create(es, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false });
        w.WriteStartDocument();
        // el writes every element in the 3MF core namespace.
        void el(string name) => w.WriteStartElement(name, Core);
        void a(string key, string value) => w.WriteAttributeString(key, value);
        el("model"); a("unit", "millimeter");
        // Binds the ms prefix to the workspace namespace, so the loader can resolve the metadata
        // name "ms:workspace".
        w.WriteAttributeString("xmlns", "ms", null, Ms);
        el("metadata"); a("name", "ms:workspace"); a("preserve", "1");
         w.WriteString(JsonSerializer.Serialize(metadata, MetadataJson));
        w.WriteEndElement();
        el("resources");
        // Material group 1 holds the palette in slot order; for example, colour 0x123456 is
        // written as "#123456FF".
        el("basematerials"); a("id", "1");
        for (int i = 0; i < Palette.Size; i++)
        {
          el("base"); a("name", "Filament " + I(i + 1)); a("displaycolor", $"#{project.Palette[i]:X6}FF"); w.WriteEndElement();
        }
        w.WriteEndElement();
        for (int k = 0; k < project.Objects.Length; k++)
        {
          var o = project.Objects[k];
          // Object ids start at 2 because id 1 belongs to the material group; the build item for
          // object k also refers to k + 2.
          el("object"); a("id", I(k + 2)); a("type", "model"); a("name", o.Name); a("pid", "1"); a("pindex", "0");
          el("mesh"); el("vertices");
          foreach (var v in o.Mesh.Vertices) { el("vertex"); a("x", F(v.X)); a("y", F(v.Y)); a("z", F(v.Z)); w.WriteEndElement(); }
          w.WriteEndElement(); el("triangles");
          for (int t = 0; t < o.Mesh.Faces.Length; t++)
          {
            var f = o.Mesh.Faces[t];
            el("triangle"); a("v1", I(f.A)); a("v2", I(f.B)); a("v3", I(f.C));
            // Each triangle's p1 is its palette slot in group 1; Load rejects triangles whose pid
            // is not "1".
            a("pid", "1"); a("p1", I(o.Colors[t]));
            w.WriteEndElement();
          }
          w.WriteEndElement(); w.WriteEndElement(); w.WriteEndElement();
        }
        w.WriteEndElement(); el("build");
        // Build items carry no transform and follow object order, which OwnProject requires.
        for (int k = 0; k < project.Objects.Length; k++) { el("item"); a("objectid", I(k + 2)); w.WriteEndElement(); }
        w.WriteEndElement(); w.WriteEndElement(); w.WriteEndDocument();
      }
       using (var reopened = System.IO.Compression.ZipFile.OpenRead(tmp))
       // The sum of the uncompressed entry lengths is checked before the move, so an oversized
       // package throws and its temp file is deleted.
       if (reopened.Entries.Sum(e => e.Length) > XmlLimit)
         throw new InvalidDataException("3MF-Projekt überschreitet das entpackte Dateibudget.");
       File.Move(tmp, path, true);
     }
     finally { if (File.Exists(tmp)) File.Delete(tmp); }
   }
   /// <summary>
   /// Returns null for any package that differs from Save's shape, so Load falls back to import;
   /// throws for oversized or structurally broken packages.
   /// </summary>
   private static WorkspaceProject? OwnProject(string path)
   {
     using var zip = System.IO.Compression.ZipFile.OpenRead(path);
     var entry = zip.GetEntry(ModelPath);
     if (entry is null) return null;
     if (entry.Length > XmlLimit || zip.Entries.Sum(e => e.Length) > XmlLimit)
       throw new InvalidDataException("3MF entpackt zu groß.");
     // DTDs are prohibited and no resolver is set, so entity declarations and external resources
     // are not processed.
     var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = XmlLimit };
     // Avoid parsing arbitrary foreign XML into LINQ: inspect the bounded metadata while streaming.
     bool ownMetadata = false;
     using (var probeStream = entry.Open())
     using (var r = XmlReader.Create(probeStream, settings))
     {
       while (r.Read())
       {
         // Save writes the metadata before resources, so the probe stops before reaching mesh
         // data.
         if (r.NodeType == XmlNodeType.Element && r.LocalName == "resources") break;
         if (r.NodeType == XmlNodeType.Element && r.LocalName == "metadata" && r.NamespaceURI == Core)
         {
           var name = r.GetAttribute("name");
           int colon = name?.IndexOf(':') ?? -1;
           // The prefix is resolved through the reader's namespace scope, so any prefix bound to
           // the workspace namespace is accepted.
           if (colon > 0 && name![(colon + 1)..] == "workspace" &&
               r.LookupNamespace(name[..colon]) == Ms) { ownMetadata = true; break; }
         }
       }
     }
     if (!ownMetadata) return null;
    using var es = entry.Open();
    using var xr = XmlReader.Create(es, settings);
    var doc = XDocument.Load(xr);
    XNamespace n = Core;
    // The root must be a core model element with unit millimeter.
    if (doc.Root?.Name != n + "model" || Attr(doc!.Root!, "unit") != "millimeter") return null;
     var metadataElement = doc.Root!.Elements(n + "metadata").FirstOrDefault(e =>
     { var name = Attr(e, "name"); if (name is null) return false;
       int c = name.IndexOf(':'); return c > 0 && name[(c + 1)..] == "workspace" &&
       e.GetNamespaceOfPrefix(name[..c])?.NamespaceName == Ms; });
     if (metadataElement is null) return null;
     // The metadata text is capped at 4,000,000 characters before deserialising.
     if (metadataElement.Value.Length > 4_000_000)
       throw new InvalidDataException("DorlaLix-Metadaten zu groß.");
     var meta = JsonSerializer.Deserialize<Metadata>(metadataElement.Value, MetadataJson)
       ?? throw new InvalidDataException("DorlaLix-Metadaten fehlen.");
    if (meta.Version != 1) throw new InvalidDataException("Unbekannte DorlaLix-3MF-Projektversion.");
    var resources = doc.Root.Element(n + "resources") ?? throw new InvalidDataException("3MF-Ressourcen fehlen.");
    var build = (doc.Root.Element(n + "build") ?? throw new InvalidDataException("3MF-Build fehlt.")).Elements(n + "item").ToArray();
    // There must be one stored orientation per build item.
    if (build.Length > MaxObjects || meta.Orientations is null || meta.Orientations.Length != build.Length)
      return null;
    // Items with a transform, printable="0" or any attribute named path are treated as foreign,
    // because Save never writes them.
    if (build.Any(i => i.Attribute("transform") is not null || Attr(i, "printable") == "0" ||
      i.Attributes().Any(a => a.Name.LocalName == "path"))) return null;
     // Throws on a missing id through Int, and on duplicate ids through ToDictionary.
     var objects = resources.Elements(n + "object").ToDictionary(e => Int(e, "id"));
    var materials = resources.Elements(n + "basematerials").FirstOrDefault(x => Attr(x, "id") == "1")?.Elements(n + "base").ToArray();
    // The palette must have Palette.Size entries in both the metadata and material group 1, and
    // each displaycolor must match its metadata colour, ignoring case.
    if (meta.Palette is not { Length: Palette.Size } || materials is not { Length: Palette.Size }) return null;
    for (int c = 0; c < Palette.Size; c++)
      if (!string.Equals(Attr(materials[c], "displaycolor"), $"#{meta.Palette[c]:X6}FF",
              StringComparison.OrdinalIgnoreCase)) return null;
    var parsed = new ProjectObject[build.Length];
    long totalVertices = 0, totalFaces = 0;
    for (int k = 0; k < build.Length; k++)
    {
      // Item k must reference object k + 2, matching the ids Save assigns.
      if (Int(build[k], "objectid") != k + 2 || !objects.TryGetValue(k + 2, out var mo)) return null;
      var mesh = mo.Element(n + "mesh");
      if (mesh is null) return null;
      var vertices = (mesh.Element(n + "vertices") ?? throw new InvalidDataException("3MF-Eckpunkte fehlen.")).Elements(n + "vertex")
        .Select(e => new Vector3(Num(e, "x"), Num(e, "y"), Num(e, "z"))).ToArray();
      var faces = (mesh.Element(n + "triangles") ?? throw new InvalidDataException("3MF-Dreiecke fehlen.")).Elements(n + "triangle").ToArray();
      // Running totals make the budget throw as soon as it is exceeded, before further objects are
      // parsed.
      if ((totalVertices += vertices.Length) > 20_000_000 || (totalFaces += faces.Length) > 20_000_000)
        throw new InvalidDataException("Projekt-Geometriebudget überschritten.");
      var ff = new Face[faces.Length]; var slots = new byte[faces.Length];
      for (int t = 0; t < faces.Length; t++)
      {
        var f = faces[t];
        ff[t] = new Face(Int(f, "v1"), Int(f, "v2"), Int(f, "v3"));
        // Optional p2 and p3 must equal the slot; for example, p1="3" with p2="3" is accepted,
        // while p2="4" makes the file foreign.
        if (Attr(f, "pid") != "1" || !byte.TryParse(Attr(f, "p1"), out byte slot) || slot >= Palette.Size ||
            Attr(f, "p2") is { } p2 && p2 != I(slot) || Attr(f, "p3") is { } p3 && p3 != I(slot))
          return null;
        slots[t] = slot;
      }
       var q = meta.Orientations[k];
       if (q is null || q.Length != 4) return null;
       // An unnamed object is called "Objekt k+1"; Check then validates indices, coordinates and
       // slots.
       parsed[k] = new ProjectObject(Attr(mo, "name") ?? ("Objekt " + I(k + 1)), new Mesh(vertices, ff), slots,
         ObjectOrientation.Valid(new System.Numerics.Quaternion(q[0], q[1], q[2], q[3])));
       Check(parsed[k]);
    }
    var project = new WorkspaceProject(meta.Printer, meta.Palette, parsed)
    {
      Process = meta.Process,
      Resin = meta.Resin,
      Tower = meta.Tower,
       ResinProjectProfile = meta.ResinProjectProfile is { } lcd ? lcd with
       {
         ResinNetwork = new ResinConnection()
       } : null,
       ResinPreparation = meta.ResinPreparation
     };
     // Settings read from the file go through the same validation as Save, so invalid values
     // throw.
     CheckMetadata(project);
     return project;
   }
  public static WorkspaceProject Load(string path, string? printer = null, uint[]? palette = null)
  {
    if (OwnProject(path) is { } own)
    {
      // A native project whose extension does not match its resin profile throws instead of
      // loading.
      if (IsResinProjectPath(path) != (own.ResinProjectProfile is not null))
        throw new InvalidDataException("Falsche Projektdateiendung für diesen Druckertyp.");
      return own with { IsNativeProject = true };
    }
    // A .msresin path that is not a native project is never imported.
    if (IsResinProjectPath(path)) throw new InvalidDataException("Keine gültige DorlaLix-Resin-Projektdatei.");
    palette ??= new uint[] { 0x7DB546, 0x202020, 0xF2F2F2, 0xD84135, 0x347BC9, 0xEBC443, 0x985B38, 0xA765C8 };
    var imported = ModelLoader.LoadObjectsWithColors(path, fallbackPalette: palette);
    if (imported.Count > MaxObjects) throw new InvalidDataException("Zu viele Projektobjekte.");
    // Face colours of all objects are mapped in one pass, so every object shares one palette;
    // mapping.Slots is flattened in object order.
    var mapping = ImportPalette.Map(imported.SelectMany(p => p.FaceColors).ToArray(), palette, []);
    int index = 0;
    var objs = imported.Select((p, i) =>
    {
      // index walks the flattened slots; for objects with 10 and 4 faces, it takes 0..10 and then
      // 10..14, which relies on ToArray running the selector once and in order.
      var slots = mapping.Slots[index..(index + p.Mesh.Faces.Length)]; index += slots.Length;
      // When more than one object is imported, each name gets the suffix " · n".
      return new ProjectObject(Path.GetFileNameWithoutExtension(path) +
        (imported.Count > 1 ? " · " + I(i + 1) : ""), p.Mesh, slots, System.Numerics.Quaternion.Identity);
    }).ToArray();
    // Without a printer, the first default profile's name is used; the import note is set when
    // colours were approximated or missing.
    return new WorkspaceProject(printer ?? Profiles.Defaults[0].Name, mapping.Palette, objs)
    {
      ImportNote = mapping.Approximated || imported.Any(p => p.MissingSourceColors)
        ? "Einige Quellfarben fehlen oder wurden auf die acht Filamentfarben angenähert."
        : null
    };
  }
}
