/*
 * Reads which filament slots a sliced job prints with and checks them against the project's
 * eight-color palette. ProjectSlots is the gate: it validates the palette and colors, rejects
 * paths on unassigned slots, and requires each object to print one of its colors, returning the
 * job's slots. NormalizePackageProject then renumbers the palette and object colors into the order
 * of those slots. Colors that never print are folded into the nearest printed one.
 */
namespace DorlaLix.Core;
/// <summary>Slot helpers and validation for 8-slot ACE jobs.</summary>
public static class FdmAceTools
{
    /// <summary>
    /// Slots appear in first-seen order across layers and paths, support and tower paths included.
    /// </summary>
    public static int[] Slots(FdmJob job) => [.. job.Layers.SelectMany(l => l.Paths).Select(p => p.Slot).Distinct()];
    /// <summary>
    /// Path kinds that carry the model itself. Towers, supports and adhesion are not model paths.
    /// </summary>
    public static bool ModelPath(FdmPathKind kind) => kind is not (FdmPathKind.Support or FdmPathKind.Tower or FdmPathKind.TowerPurge or FdmPathKind.Adhesion);
    public static int[] ModelSlots(FdmJob job) => [.. job.Layers.SelectMany(l => l.Paths).Where(p => ModelPath(p.Kind)).Select(p => p.Slot).Distinct()];
    /// <summary>
    /// Lists project colors that no model path prints, in ascending order; e.g. colors {0,3,5} with
    /// model slots {0,5} give [3]. Jobs without ACE feed always return empty.
    /// </summary>
    public static int[] MissingModelSlots(FdmJob job, WorkspaceProject project) => job.Settings.Feed != "ACE" ? [] : [.. project.Objects.SelectMany(o => o.Colors).Distinct().Select(s => (int)s).Except(ModelSlots(job)).OrderBy(s => s)];
    /// <summary>
    /// Slots count four per unit, so slot 5 gives "ACE 2 / Fach 2".
    /// </summary>
    public static string DescribeSlot(WorkspaceProject project, int slot) => $"ACE {slot / 4 + 1} / Fach {slot % 4 + 1} (#{project.Palette[slot]:X6})";
    public static int[] ProjectSlots(FdmJob job, WorkspaceProject project)
    {
        int[] model = [.. project.Objects.SelectMany(o => o.Colors).Distinct().Select(s => (int)s)];
        if (project.Palette.Length != 8 || model.Length == 0 || model.Any(s => s < 0 || s >= 8)) throw new InvalidOperationException("Ungültige Projektfarben.");
        // Without ACE the single project color is returned directly, and the job's paths are not
        // inspected.
        if (job.Settings.Feed != "ACE") { if (model.Length != 1) throw new InvalidOperationException("Mehrfarbdruck benötigt ACE."); return model; }
        int[] slots = Slots(job);
        if (slots.Length == 0 || slots.Any(s => s is < 0 or >= 8)) throw new InvalidOperationException("ACE: mindestens eine Druckbahn hat kein gültiges Fach. Bitte neu slicen.");
        // A path counts as unassigned when its slot is not a project color, unless it is a support
        // path on the configured support slot.
        int[] unassigned = [.. job.Layers.SelectMany(l => l.Paths).Where(p => !model.Contains(p.Slot) && (p.Kind != FdmPathKind.Support || p.Slot != job.Settings.SupportSlot)).Select(p => p.Slot).Distinct()];
        if (unassigned.Length != 0) throw new InvalidOperationException("ACE: Druckbahnen verwenden nicht zugeordnete Projektfächer: " + string.Join(", ", unassigned.Select(s => DescribeSlot(project, s))) + ". Bitte neu slicen.");
        int[] printed = ModelSlots(job);
        if (printed.Length == 0) throw new InvalidOperationException("ACE: keine Modellbahnen vorhanden.");
        // Every project object must print at least one of its colors in a model path.
        foreach (var o in project.Objects)
            if (!o.Colors.Any(s => printed.Contains(s))) throw new InvalidOperationException("ACE: Objekt „" + o.Name + "“ hat keine seiner Farben in den Modellbahnen. Bitte Geometrie und Slice-Vorschau prüfen.");
        // The job's slots are returned, not the project colors, so a separate support slot is
        // included.
        return slots;
    }
    // Maps the project's colors to the package's slot order 0..7; colors without a printed slot go to the nearest printed color.
    public static WorkspaceProject NormalizePackageProject(FdmJob job, WorkspaceProject project, int[] slots)
    {
        var d = (uint[])project.Palette.Clone();
        // Entry p of the new palette takes the color of slots[p]; entries past slots.Length keep
        // the old palette.
        for (int p = 0; p < slots.Length; p++) d[p] = project.Palette[slots[p]];
        int[] printed = job.Settings.Feed == "ACE" ? ModelSlots(job) : slots;
        // Squared RGB distance of 0xRRGGBB values; e.g. 0xFF0000 against 0xFE0102 gives 1+1+4 = 6.
        static int Dist(uint a,uint b){int dr=(int)(a>>16)-(int)(b>>16),dg=(int)(a>>8&255)-(int)(b>>8&255),db=(int)(a&255)-(int)(b&255);return dr*dr+dg*dg+db*db;}
        var objs = project.Objects.Select(o =>
        {
            // The allowed targets are the object's own colors that are both printed in model paths
            // and present in slots.
            int[] allowed = [.. o.Colors.Distinct().Select(c => (int)c).Where(s => printed.Contains(s) && slots.Contains(s))];
            if (allowed.Length == 0) throw new InvalidOperationException("ACE: kein gültiges Modellfach für „" + o.Name + "“.");
            byte[] map = new byte[8];
            foreach (int src in o.Colors.Select(c => (int)c).Distinct())
            {
                // A color that doesn't print goes to the allowed color with the smallest Dist,
                // with ties going to the lower slot. It is then stored as that slot's position in
                // slots.
                int target = allowed.Contains(src) ? src : allowed.OrderBy(s => Dist(project.Palette[src], project.Palette[s])).ThenBy(s => s).First();
                map[src] = (byte)Array.IndexOf(slots, target);
            }
            return o with { Colors = [.. o.Colors.Select(c => map[c])] };
        }).ToArray();
        return project with { Palette = d, Objects = objs, Process = job.Settings };
    }
}
