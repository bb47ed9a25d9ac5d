/*
 * Turns the per-layer raster masks of a sliced model into printable resin layers. It can hollow
 * them by box erosion, place vertical support columns under newly appearing overhang pixels, join
 * columns with braces and build a raft. CreateLayout runs the automatic steps and returns a Layout
 * that holds two mask stacks: the unhollowed solid masks, which every clearance and collision test
 * uses, and the hollowed model masks, which are printed. Edits on a Layout, such as drilling drain
 * holes or adding, moving and resizing supports, are checked against those masks and reset the
 * cached brace list. Render cuts the holes and draws supports, braces and raft into copies, so the
 * stored masks stay unchanged.
 */
namespace DorlaLix.Core;

using System.Numerics;

public static class ResinMaskPreparation {
 /// <summary>
 /// Outcome of a render: one mask per layer, an error text (Render passes null), note strings, the
 /// support count and the number of hollowed-out pixels.
 /// </summary>
 public sealed record Result(ResinRasterMask[] Masks, string? Error, string[] Warnings, int Supports = 0, long HollowPixels = 0);
 /// <summary>
 /// Support proposal kept per grid cell while contact optimisation is on. Contact is the number of
 /// model pixels under the tip disk. Distance is the squared offset from the cell center in cell
 /// units and breaks ties.
 /// </summary>
 private sealed record Candidate(ResinSupportColumn Column, long Contact, double Distance);
 public sealed class Layout {
  /// <summary>
  /// solid holds the unhollowed slices and serves every occupancy, clearance and budget test. model
  /// is the same stack with the cavity subtracted, and it is the stack that gets printed.
  /// </summary>
  readonly ResinRasterMask[] solid, model;
  /// <summary>
  /// baseRaft includes the raft margin. raftCore is the same raft built with zero margin; it only
  /// exists when the raft edge lift is requested, see RaftMasks.
  /// </summary>
  readonly ResinRasterMask? baseRaft, raftCore;
  readonly string[] warnings;
  /// <summary>
  /// removed is the hollowed pixel count, and drilling requires it to be above zero. budget records
  /// that the automatic support search hit a work limit.
  /// </summary>
  readonly long removed;
  readonly bool budget;
  readonly List<ResinSupportColumn> columns;
  readonly List<ResinDrainHole> drainHoles = new();
  public IReadOnlyList<ResinSupportColumn> Columns => columns.AsReadOnly();
  public IReadOnlyList<ResinDrainHole> DrainHoles => drainHoles.AsReadOnly();
  /// <summary>
  /// Cached brace list, filled lazily by Braces or Render. Every change to columns or drain holes
  /// sets it back to null.
  /// </summary>
  List<ResinSupportBrace>? braces;
  public IReadOnlyList<ResinSupportBrace> Braces => braces ??= FindBraces(solid, columns, Profile, Settings, drainHoles, CancellationToken.None);
  public Mesh[] Meshes { get; }
  public PrinterProfile Profile { get; }
  /// <summary>
  /// Settings only changes through TryUpdateTiming, which never accepts a geometric change.
  /// </summary>
  public ResinPrintSettings Settings { get; private set; }
  public int TotalLayers => solid.Length;
  /// <summary>
  /// Z offset that lifts mesh coordinates to layer-stack heights: raft layers plus lift layers,
  /// times the layer height. For example, 10 raft layers and 60 lift layers at 0.05 mm give 3.5 mm.
  /// </summary>
  public double ModelOffset => (RaftLayers(Settings) + LiftLayers(Settings)) * Settings.Layer;
  public bool Edited { get; private set; }
  internal Layout(Mesh[] meshes, PrinterProfile p, ResinPrintSettings s, ResinRasterMask[] solid, ResinRasterMask[] model,
   ResinRasterMask? raft, ResinRasterMask? core, List<ResinSupportColumn> columns, string[] warnings, long removed, bool budget) {
   // Meshes gets a copy of the array, so later changes to the caller's array do not affect Matches
   // or the drainage search. The masks are assigned, not copied.
   Meshes = (Mesh[])meshes.Clone(); Profile = p; Settings = s; this.solid = solid; this.model = model; baseRaft = raft; raftCore = core;
   this.columns = columns; this.warnings = warnings; this.removed = removed; this.budget = budget;
  }
  /// <summary>
  /// Copy shares all masks and settings but gets its own column and hole lists, so edits on the
  /// copy leave this layout untouched. Its brace cache starts empty and is rebuilt on demand.
  /// </summary>
  public Layout Copy() {
   var copy = new Layout(Meshes, Profile, Settings, solid, model, baseRaft, raftCore, this.columns.ToList(), warnings, removed, budget) { Edited = Edited };
   copy.drainHoles.AddRange(drainHoles);
   return copy;
  }
  /// <summary>
  /// True only when profile, settings and mesh sequence are all equal, meaning this layout can be
  /// reused as it is.
  /// </summary>
  public bool Matches(Mesh[] meshes, PrinterProfile p, ResinPrintSettings s) => Profile == p && Settings == s && Meshes.SequenceEqual(meshes);
  /// <summary>
  /// Accepts new settings when only price, exposure, bottom-layer and motion values differ. The
  /// with expression copies exactly those fields from s into the current settings, so any remaining
  /// difference is geometric. The new settings must also pass ValidateFor, and profile and meshes
  /// must be unchanged.
  /// </summary>
  public bool TryUpdateTiming(Mesh[] meshes, PrinterProfile p, ResinPrintSettings s) {
   if (Profile != p || !Meshes.SequenceEqual(meshes) || s.ValidateFor(p) is not null) return false;
   // Geometric parameters are baked into the masks; reject any change.
   if (Settings with { ResinPricePerLiter = s.ResinPricePerLiter, ExposureSeconds = s.ExposureSeconds, BottomExposureSeconds = s.BottomExposureSeconds, BottomLayers = s.BottomLayers,
    LiftDistance = s.LiftDistance, LiftSpeed = s.LiftSpeed, RetractSpeed = s.RetractSpeed, WaitBeforeExposure = s.WaitBeforeExposure } != s) return false;
   Settings = s; return true;
  }
  /// <summary>
  /// Maps a layer-stack point in millimetres to its pixel and layer, then reports whether a span
  /// covers that pixel. Pixel columns run along +X unless MirrorX; pixel rows start at the far Y
  /// edge unless MirrorY. For example, on a 100 mm bed 1000 pixels wide, X = 12.34 maps to column
  /// 123. Points outside the bed or the stack count as empty.
  /// </summary>
  bool Occupied(ResinRasterMask[] masks, Vector3 q) {
   int w = solid[0].Width, h = solid[0].Height;
   int x = (int)Math.Floor((double)((Profile.ResinScreen.MirrorX ? Profile.Width - q.X : q.X) * w / Profile.Width));
   int y = (int)Math.Floor((double)((Profile.ResinScreen.MirrorY ? q.Y : Profile.Depth - q.Y) * h / Profile.Depth));
   int k = (int)Math.Floor(q.Z / Settings.Layer);
   return k >= 0 && k < masks.Length && x >= 0 && x < w && y >= 0 && y < h && masks[k].Rows[y].Any(s => s.Start <= x && s.End > x);
  }
  /// <summary>
  /// Samples the column center at each layer midpoint, from 2 mm below the hole (but not below the
  /// raft top) up to 2 mm above it (but not above the column Top). A hit is reported when a sample
  /// lies within the column radius at that layer plus 0.1 mm of the hole capsule.
  /// </summary>
  bool HoleHitsColumn(ResinDrainHole h, ResinSupportColumn c) {
   var (x, y) = World(c);
   int first = Math.Max(RaftLayers(Settings), (int)Math.Floor((Math.Min(h.Start.Z, h.End.Z) - h.Diameter * .5 - 2) / Settings.Layer));
   int last = Math.Min(c.Top, (int)Math.Ceiling((Math.Max(h.Start.Z, h.End.Z) + h.Diameter * .5 + 2) / Settings.Layer));
   for (int k = first; k <= last; k++)
    if (WithinDrain(h, new Vector3((float)x, (float)y, (float)((k + .5) * Settings.Layer)), SupportDiameterAt(c, k, Settings) * .5 + .1)) return true;
   return false;
  }
  /// <summary>
  /// Places one drain hole at a picked surface point. It tries the direction against the normal
  /// first and then along it, so it works whichever way the normal points. The hole runs from an
  /// air point just outside the wall to the first cavity point behind the wall. On success the
  /// brace cache is dropped and Edited is set.
  /// </summary>
  public bool TryDrill(Vector3 surface, Vector3 normal, double diameter, out string error) {
   error = "";
   if (!Settings.HollowEnabled || removed <= 0) { error = "Zuerst einen Hohlraum erzeugen."; return false; }
   // Rejects diameters outside 1–8 mm, and any zero, infinite or NaN normal or surface point,
   // before any marching starts.
   if (!double.IsFinite(diameter) || diameter < 1 || diameter > 8 || !float.IsFinite(normal.LengthSquared()) || normal.LengthSquared() < 1e-8f || !float.IsFinite(surface.LengthSquared())) {
    error = "Bohrung: Durchmesser 1–8 mm und gültige Oberfläche erforderlich."; return false;
   }
   if (drainHoles.Count >= 64) { error = "Maximal 64 Entleerungsöffnungen."; return false; }
   // Surface points of two holes must be at least the mean of their diameters apart; for example,
   // a 3 mm hole and a 5 mm hole need 4 mm.
   if (drainHoles.Any(h => Vector3.Distance(h.Surface, surface) < (h.Diameter + diameter) * .5)) { error = "Hier befindet sich bereits eine Öffnung."; return false; }
   normal = Vector3.Normalize(normal);
   // The march step is half the finest of layer height and pixel pitch, bounded to 0.005–0.1 mm,
   // so no pixel or layer is skipped. For example, 0.05 mm layers with 0.05 mm pixels give a 0.025
   // mm step.
   double step = Math.Clamp(Math.Min(Settings.Layer, Math.Min((double)Profile.Width / solid[0].Width, (double)Profile.Depth / solid[0].Height)) * .5, .005, .1);
   foreach (var direction in new[] { -normal, normal }) {
    // Start lies the hole radius plus 0.4 mm on the other side of the surface. It must be outside
    // the solid; otherwise this direction leads out of the model rather than into it.
    var start = surface - direction * (float)(diameter * .5 + .4);
    if (Occupied(solid, start)) continue;
    bool wall = false;
    // Marching depth is capped at three wall thicknesses plus the diameter, and at 24 mm. Empty
    // points before the wall are skipped, while an empty point after the wall means the ray left
    // the model without finding a cavity. Model points mark the wall. The first point that is in
    // solid but not in model is cavity, and it ends the hole only if a wall came before it.
    for (double t = 0; t <= Math.Min(24, Settings.WallThickness * 3 + diameter); t += step) {
     var q = surface + direction * (float)t;
     if (!Occupied(solid, q)) { if (wall) break; continue; }
     if (Occupied(model, q)) { wall = true; continue; }
     if (!wall) break;
     var hole = new ResinDrainHole(surface, start, q, diameter);
     // A hole whose lower edge reaches the raft layers is refused, and so is one whose capsule
     // touches a column. Both cases only end this direction, so the other direction is still
     // tried.
     if (Settings.RaftEnabled && Math.Min(start.Z, q.Z) - diameter * .5 < RaftLayers(Settings) * Settings.Layer) { error = "Öffnung liegt zu nah am Raft. Einen freien Wandbereich wählen."; break; }
     if (columns.Any(c => HoleHitsColumn(hole, c))) { error = "Die Öffnung würde eine Stütze berühren. Stütze versetzen oder andere Wandstelle wählen."; break; }
     drainHoles.Add(hole); braces = null; Edited = true;
     return true;
    }
   }
   if (error.Length == 0) error = "An dieser Stelle wurde kein erreichbarer Hohlraum gefunden. Andere Wandstelle wählen.";
   return false;
  }
  /// <summary>
  /// Returns a copy with up to two automatically drilled holes per mesh, leaving this layout
  /// untouched. Holes already inside a mesh's bounds count toward its two, so a mesh that already
  /// has two gets none. Each new hole must be at least minDistance from the holes counted for that
  /// mesh.
  /// </summary>
  public Layout SuggestDrainage(double diameter, CancellationToken ct = default) {
   var result = Copy();
   if (!Settings.HollowEnabled || removed <= 0 || !double.IsFinite(diameter) || diameter < 1 || diameter > 8) return result;
   foreach (var mesh in Meshes) {
    ct.ThrowIfCancellationRequested();
    if (result.drainHoles.Count >= 64) break;
    var (lo, hi) = mesh.Bounds();
    // For example, 3 mm holes on a 40 × 60 mm mesh give max(6, 8) = 8 mm spacing.
    float minDistance = (float)Math.Max(diameter * 2, Math.Min(hi.X - lo.X, hi.Y - lo.Y) * .2);
    var faces = new List<(Vector3 Center, Vector3 Normal, float Area)>();
    // Faces are sampled with a stride so that large meshes yield about 12000 candidates; 50000
    // faces give stride 4. Degenerate faces are skipped. The normal is made unit length, the
    // cross-product length serves as an area weight, and the centroid is lifted by ModelOffset.
    int stride = Math.Max(1, mesh.Faces.Length / 12000);
    for (int i = 0; i < mesh.Faces.Length; i += stride) {
     var face = mesh.Faces[i];
     Vector3 v0 = mesh.Vertices[face.A], v1 = mesh.Vertices[face.B], v2 = mesh.Vertices[face.C];
     var n = Vector3.Cross(v1 - v0, v2 - v0); float length = n.Length();
     if (length < 1e-7f) continue;
     faces.Add(((v0 + v1 + v2) / 3f + new Vector3(0, 0, (float)ModelOffset), n / length, length));
    }
    var near = result.drainHoles.Where(h => h.Surface.X >= lo.X && h.Surface.X <= hi.X && h.Surface.Y >= lo.Y && h.Surface.Y <= hi.Y
     && h.Surface.Z >= lo.Z + ModelOffset && h.Surface.Z <= hi.Z + ModelOffset).ToList();
    // pass starts at the number of holes already near the mesh. Pass 0 prefers the lowest faces;
    // pass 1 prefers faces farthest from the first hole. Ties go to larger faces, and only the
    // best 100 are tried. When a pass drills nothing, later passes are skipped.
    for (int pass = near.Count; pass < 2; pass++) {
     var first = near.FirstOrDefault();
     foreach (var candidate in faces.Where(f => near.All(h => Vector3.Distance(h.Surface, f.Center) >= minDistance))
      .OrderBy(f => pass == 0 ? f.Center.Z : -Vector3.DistanceSquared(f.Center, first.Surface)).ThenByDescending(f => f.Area).Take(100)) {
      ct.ThrowIfCancellationRequested();
      if (result.TryDrill(candidate.Center, candidate.Normal, diameter, out _)) { near.Add(result.drainHoles[^1]); break; }
     }
     if (near.Count <= pass) break;
    }
   }
   return result;
  }
  public bool RemoveDrain(ResinDrainHole hole) { if (!drainHoles.Remove(hole)) return false; braces = null; Edited = true; return true; }
  /// <summary>
  /// Returns mask copies with every hole capsule cleared. Within the hole's pixel bounding box on
  /// each layer, pixel centers are tested against the capsule, and the run from the first hit to
  /// the last is subtracted as one span, because a capsule cut by a row is convex. Rows are
  /// replaced rather than modified, so the input masks stay intact.
  /// </summary>
  ResinRasterMask[] CutDrainHoles(ResinRasterMask[] masks, CancellationToken ct) {
   if (drainHoles.Count == 0) return masks;
   var result = (ResinRasterMask[])masks.Clone();
   int w = solid[0].Width, h = solid[0].Height;
   double sx = (double)Profile.Width / w, sy = (double)Profile.Depth / h, layer = Settings.Layer;
   double WorldX(int x) => Profile.ResinScreen.MirrorX ? Profile.Width - (x + .5) * sx : (x + .5) * sx;
   double WorldY(int y) => Profile.ResinScreen.MirrorY ? (y + .5) * sy : Profile.Depth - (y + .5) * sy;
   foreach (var hole in drainHoles) {
    Vector3 a = hole.Start, b = hole.End, axis = b - a; float l2 = axis.LengthSquared(); double r = hole.Diameter * .5;
    // The lower bound never goes below the raft layer count, so holes cannot cut into the raft.
    // The upper bound is clipped to the stack height.
    int first = Math.Max(RaftLayers(Settings), (int)Math.Floor((Math.Min(a.Z, b.Z) - r) / layer));
    int last = Math.Min(result.Length - 1, (int)Math.Floor((Math.Max(a.Z, b.Z) + r) / layer));
    double minX = Math.Min(a.X, b.X) - r, maxX = Math.Max(a.X, b.X) + r, minY = Math.Min(a.Y, b.Y) - r, maxY = Math.Max(a.Y, b.Y) + r;
    // Under mirroring the min and max ends swap, because the pixel axis then runs against the
    // world axis. The results are clamped to the image.
    int x0 = Math.Clamp((int)Math.Floor((Profile.ResinScreen.MirrorX ? Profile.Width - maxX : minX) / sx), 0, w - 1);
    int x1 = Math.Clamp((int)Math.Ceiling((Profile.ResinScreen.MirrorX ? Profile.Width - minX : maxX) / sx), 0, w - 1);
    int y0 = Math.Clamp((int)Math.Floor((Profile.ResinScreen.MirrorY ? minY : Profile.Depth - maxY) / sy), 0, h - 1);
    int y1 = Math.Clamp((int)Math.Ceiling((Profile.ResinScreen.MirrorY ? maxY : Profile.Depth - minY) / sy), 0, h - 1);
    for (int k = first; k <= last; k++) {
     ct.ThrowIfCancellationRequested();
     var rows = (ResinSpan[][])result[k].Rows.Clone();
     for (int y = y0; y <= y1; y++) {
      if (rows[y].Length == 0) continue;
      int left = -1, right = -1;
      for (int x = x0; x <= x1; x++) {
       var q = new Vector3((float)WorldX(x), (float)WorldY(y), (float)((k + .5) * layer));
       // t projects the pixel center onto the hole axis and is clamped to the segment, giving the
       // distance to the nearest point of the axis. A zero-length axis reduces the capsule to a
       // sphere around Start.
       float t = l2 > 0 ? Math.Clamp(Vector3.Dot(q - a, axis) / l2, 0, 1) : 0;
       if (Vector3.DistanceSquared(q, a + t * axis) <= r * r) { if (left < 0) left = x; right = x + 1; }
      }
      if (left >= 0) rows[y] = Subtract(rows[y], [new(left, right)]);
     }
     result[k] = new(w, h, rows);
    }
   }
   return result;
  }
  /// <summary>
  /// Center of a column's pixel in bed millimetres, the inverse of the mapping in Occupied.
  /// </summary>
  public (double X, double Y) World(ResinSupportColumn c) {
   double x = (c.X + .5) * Profile.Width / solid[0].Width, y = (c.Y + .5) * Profile.Depth / solid[0].Height;
   return (Profile.ResinScreen.MirrorX ? Profile.Width - x : x, Profile.ResinScreen.MirrorY ? y : Profile.Depth - y);
  }
  /// <summary>
  /// Removing a column drops the brace cache, because braces depend on the column set.
  /// </summary>
  public bool Remove(ResinSupportColumn c) { if (!columns.Remove(c)) return false; Edited = true; braces = null; return true; }
  /// <summary>
  /// Computes where a support at a bed position would end, without changing the layout. The column
  /// rises from the raft top until its tip disk first touches solid, and Top is the layer below
  /// that contact. The tip there must touch model pixels and may not sit on the raft top itself.
  /// With replace, that column is ignored for spacing and budget.
  /// </summary>
  public bool TryPreviewSupport(double worldX, double worldY, out ResinSupportColumn? candidate, out string error,
   ResinSupportColumn? replace = null, double diameter = 0, CancellationToken ct = default) {
   candidate = null; error = "";
   if (!Settings.SupportsEnabled) { error = "Stützen in der Modellvorbereitung aktivieren."; return false; }
   var p = Profile; var s = Settings; int w = solid[0].Width, h = solid[0].Height; int raftLayers = RaftLayers(s);
   if (!double.IsFinite(worldX) || !double.IsFinite(worldY) || worldX < 0 || worldX >= p.Width || worldY < 0 || worldY >= p.Depth) { error = "Position außerhalb der Druckfläche."; return false; }
   double px = (double)w / p.Width, py = (double)h / p.Depth;
   int x = Math.Clamp((int)Math.Floor((p.ResinScreen.MirrorX ? p.Width - worldX : worldX) * px), 0, w - 1);
   int y = Math.Clamp((int)Math.Floor((p.ResinScreen.MirrorY ? worldY : p.Depth - worldY) * py), 0, h - 1);
   // Shaft diameter for the checks: a positive diameter stored on the replaced column, else the
   // argument, else the settings default. The stored diameter is the replaced column's or the
   // argument, where 0 means the default.
   double shaft = replace?.Diameter > 0 ? replace.Diameter : (diameter != 0 ? diameter : s.SupportDiameter);
   if (!ValidDiameter(shaft, out error)) return false;
   double footDiameter = shaft * s.SupportFootPercent / 100;
   // Foot radius in pixels; the whole foot must lie inside the image. For example, a 1.2 mm shaft
   // with a 150 % foot at 10 px/mm gives a 9 pixel radius.
   int rx = (int)Math.Ceiling(footDiameter * .5 * px), ry = (int)Math.Ceiling(footDiameter * .5 * py);
   if (x < rx || x + rx >= w || y < ry || y + ry >= h) { error = "Stützfuß liegt zu nahe am Druckbettrand."; return false; }
   // Two columns are too close when their center distance in millimetres is below the mean of
   // their shaft diameters.
   if (columns.Any(c => c != replace && Math.Pow((c.X - x) / px, 2) + Math.Pow((c.Y - y) / py, 2) < Math.Pow((shaft + (c.Diameter > 0 ? c.Diameter : s.SupportDiameter)) * .5, 2))) { error = "Eine Stütze liegt bereits zu nahe an diesem Punkt."; return false; }
   int total = columns.Count + (replace is null ? 1 : 0);
   // Same limits as the automatic search: 3000 columns, 5 000 000 column-layers, and 35 000 000
   // for columns × layers × foot width in pixels.
   if (total > 3000 || (long)total * solid.Length > 5_000_000 || (long)total * solid.Length * (2L * Math.Max(rx, ry) + 1) > 35_000_000) { error = "Stützenbudget erreicht."; return false; }
   for (int i = raftLayers; i < solid.Length; i++) {
    if ((i & 31) == 0) ct.ThrowIfCancellationRequested();
    if (Contact(solid[i], x, y, s.SupportTipDiameter * .5 * px, s.SupportTipDiameter * .5 * py) == 0) continue;
    if (i == raftLayers || Contact(model[i], x, y, s.SupportTipDiameter * .5 * px, s.SupportTipDiameter * .5 * py) == 0) { error = "Kein freier Modellkontakt über der Druckplatte."; return false; }
    // Top is the last free layer under the contact. FitsColumn then checks the whole tapered shaft
    // and the drain holes.
    var column = new ResinSupportColumn(x, y, i - 1, replace?.Diameter ?? diameter);
    if (!FitsColumn(column, out error)) return false;
    candidate = column;
    return true;
   }
   error = "An der Position wurde kein erreichbarer Modellkontakt gefunden.";
   return false;
  }
  /// <summary>
  /// Commits a preview. A replaced column is removed and the new one appended at the end, which
  /// changes the column order that brace search follows.
  /// </summary>
  public bool TryAdd(double worldX, double worldY, out string error, ResinSupportColumn? replace = null, CancellationToken ct = default, double diameter = 0) {
   if (!TryPreviewSupport(worldX, worldY, out var candidate, out error, replace, diameter, ct)) return false;
   if (replace is not null) columns.Remove(replace);
   columns.Add(candidate!); Edited = true; braces = null;
   return true;
  }
  /// <summary>
  /// Shaft diameters must be finite, at most 3 mm, and at least the larger of 0.4 mm and the tip
  /// diameter.
  /// </summary>
  private bool ValidDiameter(double diameter, out string error) {
   error = "";
   if (!double.IsFinite(diameter) || diameter < Math.Max(.4, Settings.SupportTipDiameter) || diameter > 3) { error = "Schaftdurchmesser 0,4–3 mm, nicht kleiner als die Spitze."; return false; }
   return true;
  }
  /// <summary>
  /// Walks the column from the raft top to Top with the tapered diameter. Its disk must stay inside
  /// the image. It may touch solid only within the tip length below Top, and only where that
  /// contact includes model pixels. A column that meets a drain hole capsule is refused as well.
  /// </summary>
  private bool FitsColumn(ResinSupportColumn c, out string error) {
   error = "";
   double px = (double)solid[0].Width / Profile.Width, py = (double)solid[0].Height / Profile.Depth;
   for (int k = RaftLayers(Settings); k <= c.Top; k++) {
    double shaft = ResinMaskPreparation.SupportDiameterAt(c, k, Settings) * .5;
    // Pixel radii are at least half a pixel, matching Disk, so even thin sections cover their
    // center pixel.
    double rx = Math.Max(.5, shaft * px), ry = Math.Max(.5, shaft * py);
    if (c.X - rx < 0 || c.Y - ry < 0 || c.X + rx >= solid[0].Width || c.Y + ry >= solid[0].Height) { error = "Stütze liegt zu nahe am Druckbettrand."; return false; }
    if (Contact(solid[k], c.X, c.Y, rx, ry) > 0 && ((c.Top - k) * Settings.Layer >= Settings.SupportTipLength || Contact(model[k], c.X, c.Y, rx, ry) == 0)) { error = "Stützschaft würde das Modell berühren."; return false; }
   }
   if (drainHoles.Any(hole => HoleHitsColumn(hole, c))) { error = "Stütze würde eine Entleerungsöffnung verschließen."; return false; }
   return true;
  }
  private bool ValidateResize(ResinSupportColumn c, double diameter, out string error) {
   if (!ValidDiameter(diameter, out error)) return false;
   double old = c.Diameter > 0 ? c.Diameter : Settings.SupportDiameter;
   // Shrinking cannot enlarge any cross-section; these combinations are already proven valid.
   return diameter <= old || FitsColumn(c with { Diameter = diameter }, out error);
  }
  public bool TryResize(ResinSupportColumn c, double diameter, out string error) {
   if (!columns.Contains(c)) { error = "Stütze nicht gefunden."; return false; }
   if (!ValidateResize(c, diameter, out error)) return false;
   // The column is replaced at its own index, which keeps the order brace search depends on.
   columns[columns.IndexOf(c)] = c with { Diameter = diameter }; braces = null; Edited = true;
   return true;
  }
  public bool TryResizeAll(double diameter, out string error) => TryResizeAll(diameter, out _, out error);
  /// <summary>
  /// Sets every column to the diameter. Columns that cannot grow that far are bisected down to the
  /// largest fitting size and counted in limited. Returns false only for an invalid diameter or an
  /// empty list.
  /// </summary>
  public bool TryResizeAll(double diameter, out int limited, out string error) {
   limited = 0;
   if (!ValidDiameter(diameter, out error)) return false;
   if (columns.Count == 0) { error = "Keine Stützen vorhanden."; return false; }
   for (int i = 0; i < columns.Count; i++) {
    var c = columns[i]; double d = diameter;
    if (!ValidateResize(c, d, out _)) {
     limited++;
     // low starts at the current diameter, which ValidateResize accepts, and stays a passing
     // value; ten halvings shrink the gap below a thousandth. The result is rounded down to 0.01
     // mm but never below the current diameter. For example, current 1.0 mm, target 2.0 mm and low
     // 1.4375 give 1.43 mm.
     double low = c.Diameter > 0 ? c.Diameter : Settings.SupportDiameter, high = d;
     for (int step = 0; step < 10; step++) { double mid = (low + high) * .5; if (ValidateResize(c, mid, out _)) low = mid; else high = mid; }
     d = Math.Max(c.Diameter > 0 ? c.Diameter : Settings.SupportDiameter, Math.Floor(low * 100) / 100);
    }
    columns[i] = c with { Diameter = d };
   }
   braces = null; Edited = true; return true;
  }
  /// <summary>
  /// A single raft layer with a foot disk for each column, or null without a raft.
  /// </summary>
  public ResinRasterMask? RaftMask(CancellationToken ct = default) => baseRaft is null ? null : AddRaftFeet(baseRaft, ct);
  /// <summary>
  /// Draws each column's foot, the shaft diameter times SupportFootPercent, into a copy of the row
  /// array.
  /// </summary>
  ResinRasterMask AddRaftFeet(ResinRasterMask mask, CancellationToken ct = default) {
   var rows = (ResinSpan[][])mask.Rows.Clone(); int w = mask.Width, h = mask.Height;
   foreach (var c in columns) {
    ct.ThrowIfCancellationRequested();
    double footDiameter = (c.Diameter > 0 ? c.Diameter : Settings.SupportDiameter) * Settings.SupportFootPercent / 100;
    Disk(rows, w, c.X, c.Y, footDiameter * .5 * w / Profile.Width, footDiameter * .5 * h / Profile.Depth);
   }
   return new(w, h, rows);
  }
  /// <summary>
  /// One mask per raft layer, all sharing the full raft by default. With a core, the lowest layers
  /// use the raft shrunk inward and joined with the core, so the outer edge steps outward with
  /// height.
  /// </summary>
  public ResinRasterMask[] RaftMasks(CancellationToken ct = default) {
   if (baseRaft is null) return [];
   // Build the full raft with feet once; lower layers near the edge share cached inset variants.
   var f = AddRaftFeet(baseRaft, ct); int rl = RaftLayers(Settings);
   var rafts = Enumerable.Repeat(f, rl).ToArray();
   if (raftCore is null || rl < 2) return rafts;
   // The bottom inset is the smallest of 0.5 mm, half the raft margin and the raft height above
   // layer 0, and it shrinks by one layer height per layer. For example, with 0.05 mm layers at 10
   // px/mm, a 0.5 mm inset gives 5, 4, 4, 3, 3 … pixels, and layer 10 upward keeps the full raft.
   double margin = Math.Min(.5, Math.Min(Settings.RaftMargin * .5, (rl - 1) * Settings.Layer));
   var cores = new Dictionary<(int X, int Y), ResinRasterMask> {};
   for (int k = 0; k < rl; k++) {
    ct.ThrowIfCancellationRequested();
    double level = Math.Max(0, margin - k * Settings.Layer);
    // The 1e-8 keeps exact pixel multiples from flooring one pixel lower because of rounding
    // error.
    int insetX = (int)Math.Floor(level * f.Width / Profile.Width + 1e-8);
    int insetY = (int)Math.Floor(level * f.Height / Profile.Depth + 1e-8);
    if (insetX == 0 && insetY == 0) continue;
    // Equal inset pairs reuse one cached mask, so consecutive layers share an instance.
    if (!cores.TryGetValue((insetX, insetY), out var raft)) { raft = AddRaftFeet(Combine(InsetRaft(baseRaft, insetX, insetY, ct), raftCore, ct), ct); cores[(insetX, insetY)] = raft; }
    rafts[k] = raft;
   }
   return rafts;
  }
  /// <summary>
  /// Builds the final layers in a fixed order. Holes are cut from the model first, then supports
  /// and braces are drawn, so holes do not cut them. Raft layers are unioned over the lowest layers
  /// last.
  /// </summary>
  public Result Render(CancellationToken ct = default) {
   var cut = CutDrainHoles(model, ct);
   var rendered = columns.Count > 0 ? ResinMaskPreparation.RasterizeSupports(cut, columns, Profile, Settings, ct) : cut;
   // Filling the cache here means later reads of Braces and captures reuse this list.
   var currentBraces = braces ??= ResinMaskPreparation.FindBraces(solid, columns, Profile, Settings, drainHoles, ct);
   rendered = ResinMaskPreparation.RasterizeBraces(rendered, currentBraces, Profile, ct);
   var notes = warnings.ToList();
    if (drainHoles.Count > 0) notes.Add($"Entleerungsöffnungen: {drainHoles.Count} manuell gesetzt und in den Modellmasken ausgeschnitten. Freie Öffnungen, Harzfallen und alle Hohlräume prüfen.");
    if (Settings.SupportsEnabled) notes.Add($"Querstreben: {currentBraces.Count:N0} · Stützverteilung und Tragfähigkeit am Modell prüfen.");
    if (Settings.SupportsEnabled) notes.Add($"Stützen: {columns.Count:N0} senkrechte, zur Bauplatte freie Stützen · {(Edited ? "manuell bearbeitet." : Settings.OptimizeSupports ? "Kontaktpunkte optimiert." : "Erster geeigneter Kontakt je Rasterzelle.")} Überhänge, Inseln und Tragfähigkeit prüfen.{(budget ? " Automatisches Stützenbudget erreicht." : "")}");
   var raftMasks = RaftMasks(ct);
   if (raftMasks.Length != 0) {
    rendered = (ResinRasterMask[])rendered.Clone(); int layers = RaftLayers(Settings);
    // Only the first RaftLayers masks receive the raft, capped at the stack height.
    for (int k = 0; k < Math.Min(layers, rendered.Length); k++) rendered[k] = ResinMaskPreparation.Combine(rendered[k], raftMasks[k], ct);
    notes.Add($"Raft · {layers} Schichten ({layers * Settings.Layer:0.##} mm) · {(Settings.RaftContour ? "Kontur der Modellprojektion" : "Rechteckige Objektgrundflächen")} und Stützfüße.{(raftMasks.Distinct().Count() > 1 ? " Abgeschrägte Unterkante zum Ablösen." : "")}");
   }
   return new(rendered, null, notes.ToArray(), columns.Count, removed);
  }
  /// <summary>
  /// Snapshot with format number 1 holding copies of the columns, holes and braces, plus Edited.
  /// Reading Braces builds the brace list if it is not cached.
  /// </summary>
  public ResinProjectPreparation CaptureProjectPreparation() => new(1, [.. columns], [.. drainHoles], [.. Braces], Edited);
  /// <summary>
  /// Rebuilds columns and holes from saved data on a staged copy and commits only after every item
  /// passes. A thrown InvalidDataException therefore leaves this layout unchanged. Braces
  /// recomputed from the restored lists must match the saved ones exactly, including order.
  /// </summary>
  public void RestoreProjectPreparation(ResinProjectPreparation data, CancellationToken ct = default) {
   data.Validate();
   var staged = Copy(); staged.columns.Clear(); staged.drainHoles.Clear(); staged.braces = null;
   if (!Settings.SupportsEnabled && data.Columns.Length != 0 || !Settings.HollowEnabled && data.DrainHoles.Length != 0) throw new InvalidDataException("Projektvorbereitung passt nicht zu den Druckparametern.");
   int w = solid[0].Width, h = solid[0].Height, raftLayers = RaftLayers(Settings);
   double sx = (double)w / Profile.Width, sy = (double)h / Profile.Depth;
   if ((long)data.Columns.Length * solid.Length > 5_000_000) throw new InvalidDataException("Gespeichertes Stützenbudget überschritten.");
   foreach (var c in data.Columns) {
    ct.ThrowIfCancellationRequested();
    // A saved column needs a Top from the raft top to the second-to-last layer, a valid diameter,
    // and model contact under its tip on the layer above Top. Its shaft must pass FitsColumn;
    // holes are still empty at this point and are checked against columns afterwards.
    if (c.X >= w || c.Y >= h || c.Top < raftLayers || c.Top >= solid.Length - 1 || !ValidDiameter(c.Diameter > 0 ? c.Diameter : Settings.SupportDiameter, out _)
     || Contact(model[c.Top + 1], c.X, c.Y, Settings.SupportTipDiameter * .5 * sx, Settings.SupportTipDiameter * .5 * sy) == 0 || !staged.FitsColumn(c, out _))
     throw new InvalidDataException("Gespeicherte Stütze passt nicht mehr zur Modellgeometrie.");
    staged.columns.Add(c);
   }
   foreach (var hole in data.DrainHoles) {
    ct.ThrowIfCancellationRequested();
    var inward = hole.End - hole.Surface; var outward = hole.Surface - hole.Start;
    double depth = inward.Length(), offset = outward.Length();
    // Hole geometry must match a TryDrill result: inward depth within the march limit, Start
    // within 0.01 mm of radius plus 0.4 mm outside the surface, and Start, Surface and End on one
    // line. Start must be in air and End in cavity. The raft, column and surface-spacing rules of
    // TryDrill apply too.
    if (depth <= 0 || depth > Math.Min(24, Settings.WallThickness * 3 + hole.Diameter) + .001 || Math.Abs(offset - (hole.Diameter * .5 + .4)) > .01
     || Vector3.Dot(Vector3.Normalize(inward), Vector3.Normalize(outward)) < .999f
     || staged.Occupied(solid, hole.Start) || !staged.Occupied(solid, hole.End) || staged.Occupied(model, hole.End)
     || Settings.RaftEnabled && Math.Min(hole.Start.Z, hole.End.Z) - hole.Diameter * .5 < raftLayers * Settings.Layer
     || staged.columns.Any(c => staged.HoleHitsColumn(hole, c))
     || staged.drainHoles.Any(other => Vector3.Distance(other.Surface, hole.Surface) < (other.Diameter + hole.Diameter) * .5))
     throw new InvalidDataException("Gespeicherte Entleerungsöffnung passt nicht mehr zum Hohlraum.");
    // The path from Surface to End is marched again. It must cross model wall. Reaching cavity
    // before any wall fails, and so does reaching air after the wall.
    double step = Math.Clamp(Math.Min(Settings.Layer, Math.Min((double)Profile.Width / w, (double)Profile.Depth / h)) * .5, .005, .1);
    bool wall = false;
    for (double t = 0; t < depth; t += step) {
     var q = hole.Surface + inward * (float)(t / depth);
     if (staged.Occupied(solid, q)) {
      if (staged.Occupied(model, q)) { wall = true; continue; }
      if (wall) continue;
      break;
     }
     if (wall) { wall = false; break; }
    }
    if (!wall) throw new InvalidDataException("Gespeicherte Entleerungsöffnung durchquert keine Modellwand.");
    staged.drainHoles.Add(hole);
   }
   // Saved braces act as a consistency check: any change that moves brace placement rejects the
   // data.
   var rebuiltBraces = ResinMaskPreparation.FindBraces(solid, staged.columns, Profile, Settings, staged.drainHoles, ct);
   if (!rebuiltBraces.SequenceEqual(data.Braces)) throw new InvalidDataException("Gespeicherte Querstreben passen nicht mehr zur Druckvorbereitung.");
   columns.Clear(); columns.AddRange(staged.columns);
   drainHoles.Clear(); drainHoles.AddRange(staged.drainHoles);
   braces = rebuiltBraces;
   Edited = data.Edited;
  }
 }
 /// <summary>
 /// Connects nearby columns with diagonal braces. Columns are visited in list order, and each pairs
 /// with later columns from one default shaft diameter to 12 mm away, nearest first. A column takes
 /// part in at most three pairs. A brace is kept only if its swept disk clears the solid masks and
 /// drain holes on every layer.
 /// </summary>
 private static List<ResinSupportBrace> FindBraces(ResinRasterMask[] solid, IReadOnlyList<ResinSupportColumn> columns, PrinterProfile p, ResinPrintSettings s, IReadOnlyList<ResinDrainHole> holes, CancellationToken ct) {
  var result = new List<ResinSupportBrace>();
  if (!s.SupportBracing || columns.Count < 2) return result;
  double px = (double)solid[0].Width / p.Width, py = (double)solid[0].Height / p.Depth;
  // Braces start above the raft, the foot height and 0.4 mm. They end below the shorter column's
  // Top by the tip length plus 0.4 mm, so feet and tips stay free.
  int raftLayers = RaftLayers(s), footLayers = (int)Math.Ceiling((s.SupportFootHeight + .4) / s.Layer);
  int tipLayers = (int)Math.Ceiling((s.SupportTipLength + .4) / s.Layer);
  var degree = new int[columns.Count]; long search = 0;
  for (int i = 0; i < columns.Count; i++) {
   ct.ThrowIfCancellationRequested();
   var a = columns[i];
   if (degree[i] >= 3) continue;
   foreach (var peer in Enumerable.Range(i + 1, columns.Count - i - 1).Where(j => degree[j] < 3).Select(j => (J: j, Distance: Math.Sqrt(Math.Pow((a.X - columns[j].X) / px, 2) + Math.Pow((a.Y - columns[j].Y) / py, 2)))).Where(v => v.Distance >= s.SupportDiameter && v.Distance <= 12).OrderBy(v => v.Distance)) {
    if (degree[i] >= 3) break;
    int j = peer.J; var b = columns[j];
    double da = a.Diameter > 0 ? a.Diameter : s.SupportDiameter, db = b.Diameter > 0 ? b.Diameter : s.SupportDiameter;
    // Brace diameter follows the thinner column: BraceDiameter scaled by that column's ratio to
    // the default shaft, clamped to 0.4–3 mm. For example, 0.8 mm braces, a 1.2 mm default and a
    // 0.9 mm column give 0.6 mm.
    double diameter = Math.Clamp(s.BraceDiameter * Math.Min(da, db) / s.SupportDiameter, .4, 3);
    int rx = (int)Math.Ceiling((diameter * .5 + .15) * px), ry = (int)Math.Ceiling((diameter * .5 + .15) * py);
    // Rising one layer per layer height of horizontal distance gives a 45° climb; 5 mm at 0.05 mm
    // layers spans 100 layers. Braces repeat every max(height + 1, 8 mm in layers) layers and
    // alternate direction after each kept brace.
    int height = Math.Max(1, (int)Math.Ceiling(peer.Distance / s.Layer));
    int maximum = Math.Min(a.Top, b.Top) - tipLayers;
    bool established = false, reversed = false;
    int spacing = Math.Max(height + 1, (int)Math.Ceiling(8 / s.Layer));
    for (int first = raftLayers + footLayers; first + height <= maximum; first += spacing) {
     var candidate = new ResinSupportBrace(reversed ? b : a, reversed ? a : b, first, first + height, diameter);
     bool clear = true;
     for (int k = candidate.First; k <= candidate.Last && clear; k++) {
      // One million checked layers or 6000 braces end the search early with the braces found so
      // far.
      if (++search > 1_000_000 || result.Count >= 6000) return result;
      var position = BracePixel(candidate, k);
      // Clear tests a box of brace radius plus 0.15 mm against the solid mask, which covers the
      // model and its cavity.
      if (!Clear(solid[k], position.X, position.Y, rx, ry)) { clear = false; continue; }
      // Drain holes are tested in world millimetres at the brace pixel center, with the same 0.15
      // mm extra clearance.
      if (holes.Count > 0) {
       float wx = (float)((position.X + .5) / px), wy = (float)((position.Y + .5) / py);
       var q = new Vector3(p.ResinScreen.MirrorX ? p.Width - wx : wx, p.ResinScreen.MirrorY ? wy : p.Depth - wy, (float)((k + .5) * s.Layer));
       if (holes.Any(hole => WithinDrain(hole, q, diameter * .5 + .15))) clear = false;
      }
     }
     if (!clear) continue;
     result.Add(candidate);
     established = true; reversed = !reversed;
    }
    // Degrees count only pairs that received at least one brace.
    if (!established) continue;
    degree[i]++; degree[j]++;
   }
  }
  return result;
 }
 /// <summary>
 /// Linear interpolation from From at layer First to To at layer Last, rounded to pixels. Last
 /// always exceeds First because height is at least 1.
 /// </summary>
 private static (int X, int Y) BracePixel(ResinSupportBrace b, int k) {
  double t = (double)(k - b.First) / (b.Last - b.First);
  return ((int)Math.Round(b.From.X + (b.To.X - b.From.X) * t), (int)Math.Round(b.From.Y + (b.To.Y - b.From.Y) * t));
 }
 /// <summary>
 /// Each affected layer's rows are cloned once, shared by all braces crossing that layer, and
 /// written back at the end.
 /// </summary>
 private static ResinRasterMask[] RasterizeBraces(ResinRasterMask[] output, IReadOnlyList<ResinSupportBrace> braces, PrinterProfile p, CancellationToken ct) {
  if (braces.Count == 0) return output;
  output = (ResinRasterMask[])output.Clone();
  var edited = new Dictionary<int, ResinSpan[][]> { };
  int w = output[0].Width, h = output[0].Height;
  foreach (var brace in braces) for (int k = brace.First; k <= brace.Last; k++) {
   ct.ThrowIfCancellationRequested();
   if (!edited.TryGetValue(k, out var rows)) { rows = (ResinSpan[][])output[k].Rows.Clone(); edited[k] = rows; }
   var position = BracePixel(brace, k);
   Disk(rows, w, position.X, position.Y, brace.Diameter * .5 * w / p.Width, brace.Diameter * .5 * h / p.Depth);
  }
  foreach (var (k, rows) in edited) output[k] = new(w, h, rows);
  return output;
 }
 public static bool Enabled(ResinPrintSettings s) => s.RaftEnabled || s.SupportsEnabled || s.HollowEnabled;
 /// <summary>
 /// Layer counts round up with a 1e-9 tolerance, so an exact multiple gains no extra layer from
 /// floating-point error; 0.5 mm at 0.05 mm gives 10.
 /// </summary>
 public static int RaftLayers(ResinPrintSettings s) => s.RaftEnabled ? (int)Math.Ceiling(s.RaftThickness / s.Layer - 1e-9) : 0;
 public static int LiftLayers(ResinPrintSettings s) => s.SupportsEnabled ? (int)Math.Ceiling(s.ModelLift / s.Layer - 1e-9) : 0;
 /// <summary>
 /// All rows share one empty array; this works because the code replaces span arrays instead of
 /// writing into them.
 /// </summary>
 public static ResinRasterMask Empty(int w, int h) => new(w, h, Enumerable.Repeat(Array.Empty<ResinSpan>(), h).ToArray());
 /// <summary>
 /// Merges two sorted, non-overlapping span lists by start, joining spans that touch or overlap;
 /// [0,3) and [3,5) become [0,5). If one side is empty, the other array is returned as it is.
 /// </summary>
 static ResinSpan[] Union(ResinSpan[] a, ResinSpan[] b) {
  if (a.Length == 0) return b; if (b.Length == 0) return a;
  var result = new List<ResinSpan>(); int i = 0, j = 0;
  while (i < a.Length || j < b.Length) {
   var next = j < b.Length && (i >= a.Length || a[i].Start > b[j].Start) ? b[j++] : a[i++];
   if (result.Count == 0 || next.Start > result[^1].End) result.Add(next);
   else result[^1] = new(result[^1].Start, Math.Max(result[^1].End, next.End));
  }
  return [.. result];
 }
 /// <summary>
 /// Two-pointer intersection of sorted lists that advances whichever span ends first; [0,5) with
 /// [2,8),[9,12) gives [2,5).
 /// </summary>
 static ResinSpan[] Intersect(ResinSpan[] a, ResinSpan[] b) {
  if (a.Length == 0 || b.Length == 0) return [];
  var result = new List<ResinSpan>(); int i = 0, j = 0;
  while (i < a.Length && j < b.Length) {
   int start = Math.Max(a[i].Start, b[j].Start), end = Math.Min(a[i].End, b[j].End);
   if (end > start) result.Add(new(start, end));
   if (a[i].End < b[j].End) i++; else j++;
  }
  return [.. result];
 }
 /// <summary>
 /// Removes b from a. Both lists are sorted, so j only moves forward; [0,10) minus [2,4),[6,8)
 /// gives [0,2),[4,6),[8,10).
 /// </summary>
 static ResinSpan[] Subtract(ResinSpan[] a, ResinSpan[] b) {
  if (a.Length == 0 || b.Length == 0) return a;
  var result = new List<ResinSpan>(); int j = 0;
  foreach (var s in a) {
   int p = s.Start;
   while (j < b.Length && b[j].End <= p) j++;
   for (int k = j; k < b.Length && b[k].Start < s.End; k++) {
    if (b[k].Start > p) result.Add(new(p, Math.Min(s.End, b[k].Start)));
    p = Math.Max(p, b[k].End);
    if (p >= s.End) break;
   }
   if (p < s.End) result.Add(new(p, s.End));
  }
  return [.. result];
 }
 /// <summary>
 /// Widens each span by radius within 0..width and merges the overlaps this creates; the input must
 /// be sorted.
 /// </summary>
 static ResinSpan[] Expand(ResinSpan[] spans, int radius, int width) {
  if (spans.Length == 0) return spans;
  var result = new List<ResinSpan>();
  foreach (var s in spans) {
   var e = new ResinSpan(Math.Max(0, s.Start - radius), Math.Min(width, s.End + radius));
   if (result.Count == 0 || e.Start > result[^1].End) result.Add(e);
   else result[^1] = new(result[^1].Start, Math.Max(e.End, result[^1].End));
  }
  return [.. result];
 }
 /// <summary>
 /// Shrinks each span by radius on both sides and drops spans not longer than twice the radius;
 /// with radius 2, [0,5) becomes [2,3) and [0,4) disappears.
 /// </summary>
 static ResinSpan[] Inset(ResinSpan[] spans, int radius) => spans.Where(s => s.End - s.Start > 2 * radius).Select(s => new ResinSpan(s.Start + radius, s.End - radius)).ToArray();
 /// <summary>
 /// Row-wise union of two equally sized masks, polling cancellation every 128 rows.
 /// </summary>
 static ResinRasterMask Combine(ResinRasterMask a, ResinRasterMask b, CancellationToken ct) {
  var rows = new ResinSpan[a.Height][];
  for (int y = 0; y < rows.Length; y++) { if ((y & 127) == 0) ct.ThrowIfCancellationRequested(); rows[y] = Union(a.Rows[y], b.Rows[y]); }
  return new(a.Width, a.Height, rows);
 }
 /// <summary>
 /// Erodes a sequence of rows: output row y keeps only pixels set in every input row from y −
 /// radius to y + radius. Two stacks hold each row with a running intersection, which gives the
 /// window result without re-intersecting the whole window. Rows within radius of either end stay
 /// empty, and so does everything when the window exceeds the input. A radius of zero or less
 /// returns the input array itself.
 /// </summary>
 private static ResinSpan[][] ErodeAxis(ResinSpan[][] input, int radius, CancellationToken ct) {
  var result = Enumerable.Repeat(Array.Empty<ResinSpan>(), input.Length).ToArray();
  if (radius <= 0) return input;
  if (2L * radius + 1 > input.Length) return result;
  var right = new Stack<(ResinSpan[] Row, ResinSpan[] Union)>();
  var left = new Stack<(ResinSpan[] Row, ResinSpan[] Intersection)>();
  void Push(ResinSpan[] x) { right.Push((x, right.Count == 0 ? x : Intersect(right.Peek().Union, x))); }
  void Pop() {
   // When the older stack is empty, all rows move over from the newer stack. This reverses their
   // order, so the oldest row ends on top, carrying the intersection of every moved row.
   if (left.Count == 0) while (right.Count > 0) { var x = right.Pop().Row; left.Push((x, left.Count == 0 ? x : Intersect(left.Peek().Intersection, x))); }
   left.Pop();
  }
  int window = 2 * radius + 1;
  for (int y = 0; y < input.Length; y++) {
   if ((y & 127) == 0) ct.ThrowIfCancellationRequested();
   Push(input[y]);
   if (y + 1 >= window) {
    // The window covers rows y − 2·radius to y, and its result goes to the center row y − radius.
    result[y - radius] = left.Count == 0 ? right.Peek().Union : right.Count == 0 ? left.Peek().Intersection : Intersect(left.Peek().Intersection, right.Peek().Union);
    Pop();
   }
  }
  return result;
 }
 /// <summary>
 /// A pixel becomes cavity only when the box of wall thickness around it in X, Y and layers is
 /// entirely solid, so at least that much wall remains. X is eroded with Inset, Y with ErodeAxis
 /// per layer, and layers with ErodeAxis per image row. The first and last bottom layers are never
 /// hollowed.
 /// </summary>
 public static (ResinRasterMask[] Masks, long RemovedPixels) Hollow(ResinRasterMask[] source, PrinterProfile p, ResinPrintSettings s, CancellationToken ct = default) {
  int w = source[0].Width, h = source[0].Height;
  // Erode in both screen axes and along the layers by the wall thickness.
  int rx = (int)Math.Ceiling(s.WallThickness * w / p.Width), ry = (int)Math.Ceiling(s.WallThickness * h / p.Depth);
  // For example, 2 mm walls at 10 px/mm with 0.05 mm layers erode 20 pixels in X and Y and 40
  // layers.
  int bottom = (int)Math.Ceiling(s.WallThickness / s.Layer);
  var eroded = new ResinSpan[source.Length][][];
  for (int i = 0; i < source.Length; i++) { ct.ThrowIfCancellationRequested(); eroded[i] = ErodeAxis(source[i].Rows.Select(row => Inset(row, rx)).ToArray(), ry, ct); }
  var result = source.Select(m => new ResinRasterMask(w, h, new ResinSpan[h][])).ToArray();
  long removed = 0;
  for (int y = 0; y < h; y++) {
   ct.ThrowIfCancellationRequested();
   var cavity = ErodeAxis(eroded.Select(rows => rows[y]).ToArray(), bottom, ct);
   for (int i = 0; i < source.Length; i++) {
    result[i].Rows[y] = Subtract(source[i].Rows[y], cavity[i]);
    foreach (var span in cavity[i]) removed += span.End - span.Start;
   }
  }
  return (result, removed);
 }
 public static Result Prepare(ResinRasterMask[] solid, Mesh[] meshes, PrinterProfile p, ResinPrintSettings s, CancellationToken ct = default) =>
   CreateLayout(solid, meshes, p, s, ct).Render(ct);
 /// <summary>
 /// Capsule test: true when q lies within the hole radius plus clearance of the segment from Start
 /// to End.
 /// </summary>
 static bool WithinDrain(ResinDrainHole h, Vector3 q, double clearance) {
  var axis = h.End - h.Start; float l2 = axis.LengthSquared(); float t = l2 > 0 ? Math.Clamp(Vector3.Dot(q - h.Start, axis) / l2, 0, 1) : 0;
  return Vector3.DistanceSquared(q, h.Start + t * axis) <= Math.Pow(h.Diameter * .5 + clearance, 2);
 }
 /// <summary>
 /// Hollows first, so supports look for tip contact in the hollowed model while clearance uses the
 /// solid. The zero-margin raft core is built only when the raft edge lift is on and the margin is
 /// positive.
 /// </summary>
 public static Layout CreateLayout(ResinRasterMask[] solid, Mesh[] meshes, PrinterProfile p, ResinPrintSettings s, CancellationToken ct = default) {
  var warnings = new List<string>();
  var model = solid; long removed = 0;
  if (s.HollowEnabled) {
   (model, removed) = Hollow(solid, p, s, ct);
   warnings.Add(removed > 0 ? $"Hohlraum · Wandstärke mindestens {s.WallThickness:0.##} mm im XYZ-Raster · Entleerungsöffnungen manuell setzen und alle Hohlräume vor einem realen Druck prüfen."
    : "Hohlraum: kein Innenvolumen gefunden; Modell bleibt massiv.");
  }
  var columns = new List<ResinSupportColumn>(); bool budget = false;
  if (s.SupportsEnabled) (columns, budget) = FindSupports(solid, model, p, s, ct);
  var raft = s.RaftEnabled ? (s.RaftContour ? ContourRaft(solid, p, s, ct) : RectangularRaft(meshes, p, s, solid[0].Width, solid[0].Height)) : null;
  var raftCore = raft is not null && s.RaftEdgeLift && s.RaftMargin > 0 ? (s.RaftContour ? ContourRaft(solid, p, s with { RaftMargin = 0 }, ct) : RectangularRaft(meshes, p, s with { RaftMargin = 0 }, solid[0].Width, solid[0].Height)) : null;
  return new(meshes, p, s, solid, model, raft, raftCore, columns, warnings.ToArray(), removed, budget);
 }
 /// <summary>
 /// Each mesh's XY bounding box, grown by the raft margin, is mapped to pixels with the mirroring
 /// used elsewhere, clamped to the image and unioned row by row.
 /// </summary>
 private static ResinRasterMask RectangularRaft(Mesh[] meshes, PrinterProfile p, ResinPrintSettings s, int w, int h) {
  var rows = Empty(w, h).Rows;
  foreach (var mesh in meshes) {
   var (ml, mh) = mesh.Bounds();
   double X(double x) => (p.ResinScreen.MirrorX ? w - x / p.Width * w : x / p.Width * w);
   double Y(double y) => (p.ResinScreen.MirrorY ? y / p.Depth * h : h - y / p.Depth * h);
   double xa = X(ml.X - s.RaftMargin), xb = X(mh.X + s.RaftMargin), ya = Y(ml.Y - s.RaftMargin), yb = Y(mh.Y + s.RaftMargin);
   int x0 = Math.Clamp((int)Math.Floor(Math.Min(xa, xb)), 0, w), x1 = Math.Clamp((int)Math.Ceiling(Math.Max(xa, xb)), 0, w);
   int y0 = Math.Clamp((int)Math.Floor(Math.Min(ya, yb)), 0, h), y1 = Math.Clamp((int)Math.Ceiling(Math.Max(ya, yb)), 0, h);
   for (int y = y0; y < y1; y++) rows[y] = Union(rows[y], [new(x0, x1)]);
  }
  return new(w, h, rows);
 }
 /// <summary>
 /// Shrinks a raft by rx pixels in X and ry rows in Y. Rows within ry of the border become empty,
 /// and every other row is intersected directly with its neighbours.
 /// </summary>
 private static ResinRasterMask InsetRaft(ResinRasterMask mask, int rx, int ry, CancellationToken ct) {
  var spans = mask.Rows.Select(row => row.Where(span => span.End - span.Start > 2 * rx).Select(span => new ResinSpan(span.Start + rx, span.End - rx)).ToArray()).ToArray();
  var rows = new ResinSpan[mask.Height][];
  for (int y = 0; y < mask.Height; y++) {
   ct.ThrowIfCancellationRequested();
   if (y < ry || y + ry >= mask.Height) { rows[y] = Array.Empty<ResinSpan>(); continue; }
   var current = spans[y];
   for (int k = y - ry; k <= y + ry && current.Length > 0; k++) if (k != y) current = Intersect(current, spans[k]);
   rows[y] = current;
  }
  return new(mask.Width, mask.Height, rows);
 }
 /// <summary>
 /// The union of all layers gives the footprint. It is grown by the margin in X with Expand, and in
 /// Y by a sliding-window union over 2·ry + 1 rows.
 /// </summary>
 private static ResinRasterMask ContourRaft(ResinRasterMask[] solid, PrinterProfile p, ResinPrintSettings s, CancellationToken ct) {
  int w = solid[0].Width, h = solid[0].Height; var combined = Empty(w, h);
  foreach (var mask in solid) { ct.ThrowIfCancellationRequested(); combined = Combine(combined, mask, ct); }
  int rx = Math.Min(w, (int)Math.Ceiling(s.RaftMargin * w / p.Width)), ry = Math.Min(h, (int)Math.Ceiling(s.RaftMargin * h / p.Depth));
  var rows = combined.Rows.Select(row => Expand(row, rx, w)).ToArray();
  if (ry == 0) return new(w, h, rows);
  var result = new ResinSpan[h][];
  var right = new Stack<(ResinSpan[] Row, ResinSpan[] Union)>();
  var left = new Stack<(ResinSpan[] Row, ResinSpan[] Intersection)>();
  // Same two-stack window as ErodeAxis but with union; the Union and Intersection fields hold
  // running unions here.
  void Push(ResinSpan[] row) { right.Push((row, right.Count == 0 ? row : Union(right.Peek().Union, row))); }
  void Pop() {
   if (left.Count == 0) while (right.Count > 0) { var row = right.Pop().Row; left.Push((row, left.Count == 0 ? row : Union(left.Peek().Intersection, row))); }
   left.Pop();
  }
  // Empty rows are pushed beyond both image edges, so border rows still get a full window.
  for (int k = -ry; k < h + ry; k++) {
   ct.ThrowIfCancellationRequested();
   Push(k >= 0 && k < h ? rows[k] : Array.Empty<ResinSpan>());
   if (k >= ry) {
    result[k - ry] = left.Count == 0 ? right.Peek().Union : right.Count == 0 ? left.Peek().Intersection : Union(left.Peek().Intersection, right.Peek().Union);
    Pop();
   }
  }
  return new(w, h, result);
 }
 /// <summary>
 /// The previous layer's 3 × 3 neighbourhood: rows y − 1 to y + 1, each widened by one pixel. A
 /// null layer gives nothing.
 /// </summary>
 static ResinSpan[] Near(ResinRasterMask? previous, int y, int w) {
  if (previous is null) return [];
  var result = Array.Empty<ResinSpan>();
  for (int k = Math.Max(0, y - 1); k <= Math.Min(previous.Height - 1, y + 1); k++) result = Union(result, Expand(previous.Rows[k], 1, w));
  return result;
 }
 /// <summary>
 /// True when the box x ± rx, y ± ry fits inside the mask and no span touches it; a box crossing
 /// the border counts as blocked.
 /// </summary>
 static bool Clear(ResinRasterMask projection, int x, int y, int rx, int ry) {
  if (x - rx < 0 || y - ry < 0 || x + rx >= projection.Width || y + ry >= projection.Height) return false;
  for (int k = y - ry; k <= y + ry; k++) if (projection.Rows[k].Any(s => s.Start <= x + rx && s.End > x - rx)) return false;
  return true;
 }
 /// <summary>
 /// Fills an axis-aligned ellipse around a pixel, raising radii below half a pixel so the center is
 /// always set. Each row's half width is rx·√(1 − dy²); with rx = ry = 2 at (10,10), row 10 gets
 /// [8,13) and row 12 gets [10,11).
 /// </summary>
 static void Disk(ResinSpan[][] rows, int w, int x, int y, double rx, double ry) {
  rx = Math.Max(.5, rx); ry = Math.Max(.5, ry);
  for (int k = Math.Max(0, (int)Math.Ceiling(y - ry)); k <= Math.Min(rows.Length - 1, (int)Math.Floor(y + ry)); k++) {
   double dy = (k - y) / ry, reach = Math.Sqrt(Math.Max(0, 1 - dy * dy));
   int left = Math.Max(0, (int)Math.Ceiling(x - rx * reach)), right = Math.Min(w, (int)Math.Floor(x + rx * reach) + 1);
   if (right > left) rows[k] = Union(rows[k], [new(left, right)]);
  }
 }
 /// <summary>
 /// Counts the mask pixels inside the ellipse Disk would fill; zero means no contact.
 /// </summary>
 static long Contact(ResinRasterMask mask, int x, int y, double rx, double ry) {
  rx = Math.Max(.5, rx); ry = Math.Max(.5, ry); long result = 0;
  for (int k = Math.Max(0, (int)Math.Ceiling(y - ry)); k <= Math.Min(mask.Height - 1, (int)Math.Floor(y + ry)); k++) {
   double dy = (k - y) / ry, reach = Math.Sqrt(Math.Max(0, 1 - dy * dy));
   int left = Math.Max(0, (int)Math.Ceiling(x - rx * reach)), right = Math.Min(mask.Width, (int)Math.Floor(x + rx * reach) + 1);
   foreach (var s in mask.Rows[k]) result += Math.Max(0, Math.Min(right, s.End) - Math.Max(left, s.Start));
  }
  return result;
 }
 /// <summary>
 /// On each layer above the raft top, only pixels with no solid in the 3 × 3 neighbourhood one
 /// layer down are kept, i.e. new islands and overhangs. Their runs are split into grid cells of
 /// the support pitch. A column is proposed where its foot fits the image, its shaft box is clear
 /// of everything printed below, and its tip touches model pixels. The returned flag is true when a
 /// work limit stopped the search.
 /// </summary>
 private static (List<ResinSupportColumn>, bool budgetReached) FindSupports(ResinRasterMask[] solid, ResinRasterMask[] model, PrinterProfile p, ResinPrintSettings s, CancellationToken ct) {
  int w = solid[0].Width, h = solid[0].Height;
  int raftLayers = RaftLayers(s);
  double px = (double)w / p.Width, py = (double)h / p.Depth;
  double footDiameter = s.SupportDiameter * s.SupportFootPercent / 100;
  // Dense supports use 75 % of the spacing, but never less than the shaft diameter plus 0.2 mm.
  double pitch = s.DenseSupports ? Math.Max(s.SupportDiameter + .2, s.SupportSpacing * .75) : s.SupportSpacing;
  int cellsX = Math.Max(1, (int)Math.Round(pitch * px)), cellsY = Math.Max(1, (int)Math.Round(pitch * py));
  int rx = (int)Math.Ceiling((s.SupportDiameter * .5 + .2) * px), ry = (int)Math.Ceiling((s.SupportDiameter * .5 + .2) * py);
  int footRx = (int)Math.Ceiling(footDiameter * .5 * px), footRy = (int)Math.Ceiling(footDiameter * .5 * py);
  double tipRx = s.SupportTipDiameter * .5 * px, tipRy = s.SupportTipDiameter * .5 * py;
  // current accumulates the solid layers already scanned, so Clear rejects columns whose path to
  // the plate is blocked. occupied holds cells that already have a column.
  var current = Empty(w, h); var occupied = new HashSet<(int X, int Y)>(); var columns = new List<ResinSupportColumn>(); long work = 0; bool stop = false;
  for (int i = 0; i < solid.Length; i++) {
   ct.ThrowIfCancellationRequested();
   var candidates = new Dictionary<(int X, int Y), Candidate>();
   if (i > raftLayers) for (int y = 0; y < h; y++) {
    if ((y & 127) == 0) ct.ThrowIfCancellationRequested();
    foreach (var span in Subtract(solid[i].Rows[y], Near(solid[i - 1], y, w))) {
     for (int x = span.Start; x < span.End;) {
      int cell = x / cellsX, end = Math.Min(span.End, (cell + 1) * cellsX);
      // With optimisation, the cell center clamped into the run is tried; otherwise the run's
      // middle pixel.
      int center = s.OptimizeSupports ? Math.Clamp(cell * cellsX + cellsX / 2, x, end - 1) : x + (end - x - 1) / 2;
      var key = (cell, y / cellsY);
      // While optimising, a cell that already has a candidate on this layer is resampled only
      // every eighth of a cell height and on its middle row.
      if (occupied.Contains(key) || s.OptimizeSupports && candidates.ContainsKey(key) && y % Math.Max(1, cellsY / 8) != 0 && y % cellsY != cellsY / 2) { x = end; continue; }
      int complexity = columns.Count + candidates.Count + (candidates.ContainsKey(key) ? 0 : 1);
      // The limits are 500 000 evaluated runs, 3000 columns including pending candidates, and the
      // column-layer products used for manual placement. Reaching any of them stops the search.
      if (++work > 500_000 || complexity > 3000 || (long)complexity * solid.Length > 5_000_000 || (long)complexity * solid.Length * (2L * Math.Max(ry, footRy) + 1) > 35_000_000) { stop = true; break; }
      if (center >= footRx && center + footRx < w && y >= footRy && y + footRy < h && Clear(current, center, y, rx, ry)) {
       long contact = Contact(model[i], center, y, tipRx, tipRy);
       if (contact > 0) {
        var candidate = new ResinSupportColumn(center, y, i - 1, 0);
        if (!s.OptimizeSupports) { columns.Add(candidate); occupied.Add(key); }
        else {
         double dx = (center - (cell * cellsX + cellsX * .5)) / cellsX, dy = (y - (key.Item2 * cellsY + cellsY * .5)) / cellsY;
         var proposal = new Candidate(candidate, contact, dx * dx + dy * dy);
         // The kept candidate has the most tip contact, with ties going to the one nearer the cell
         // center. Candidates are committed only after the whole layer.
         if (!candidates.TryGetValue(key, out var best) || contact > best.Contact || contact == best.Contact && proposal.Distance < best.Distance) candidates[key] = proposal;
        }
       }
      }
      x = end;
     }
     if (stop) break;
    }
    if (stop) break;
   }
   foreach (var pair in candidates) { columns.Add(pair.Value.Column); occupied.Add(pair.Key); }
   if (stop) break;
   // current grows only after the layer is scanned, so Clear sees only layers below the one being
   // scanned.
   current = Combine(current, solid[i], ct);
  }
  return (columns, stop);
 }
 /// <summary>
 /// Draws each column as a tapered disk on every layer from the raft top to its Top, cloning a
 /// layer's rows only when a column reaches it.
 /// </summary>
 private static ResinRasterMask[] RasterizeSupports(ResinRasterMask[] output, IReadOnlyList<ResinSupportColumn> columns, PrinterProfile p, ResinPrintSettings s, CancellationToken ct) {
  int w = output[0].Width, h = output[0].Height, raftLayers = RaftLayers(s);
  double px = (double)w / p.Width, py = (double)h / p.Depth;
  output = (ResinRasterMask[])output.Clone();
  for (int i = raftLayers; i < output.Length; i++) {
   ct.ThrowIfCancellationRequested();
   ResinSpan[][]? rows = null;
   foreach (var c in columns.Where(c => i <= c.Top)) {
    rows ??= (ResinSpan[][])output[i].Rows.Clone();
    double diameter = ResinMaskPreparation.SupportDiameterAt(c, i, s);
    Disk(rows, w, c.X, c.Y, diameter * .5 * px, diameter * .5 * py);
   }
   if (rows is not null) output[i] = new(w, h, rows);
  }
  return output;
 }
 /// <summary>
 /// Narrows linearly from the shaft to the tip diameter over SupportTipLength below Top, and widens
 /// from the foot to the shaft within SupportFootHeight above the raft; the larger value wins. With
 /// tip 0.4, shaft 1.2 and a 2 mm tip length, 1 mm below Top gives 0.8. With a 150 % foot and a 1
 /// mm foot height, 0.5 mm above the raft gives 1.5.
 /// </summary>
 public static double SupportDiameterAt(ResinSupportColumn c, int k, ResinPrintSettings s) {
  double shaft = c.Diameter > 0 ? c.Diameter : s.SupportDiameter;
  double z = (c.Top - k) * s.Layer, h = (k - RaftLayers(s)) * s.Layer;
  double foot = shaft * s.SupportFootPercent / 100;
  var diameter = s.SupportTipDiameter + (shaft - s.SupportTipDiameter) * Math.Clamp(z / s.SupportTipLength, 0, 1);
  if (h < s.SupportFootHeight) diameter = Math.Max(diameter, shaft + (foot - shaft) * (1 - h / s.SupportFootHeight));
  return diameter;
 }
}
