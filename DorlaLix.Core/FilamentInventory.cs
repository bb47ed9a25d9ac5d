/*
 * Holds an immutable spool inventory together with its printer-slot assignments. Every change
 * returns a new inventory that is validated before it is returned. Loading from disk and saving to
 * disk run the same checks, so invalid data is rejected on the way in and on the way out.
 * The filament manager changes the file through the path forms and lists each slot's planned use
 * from ComputeUsage.
 */
namespace DorlaLix.Core;
using System.Text.Json;
public sealed record FilamentInventory(FilamentSpool[] Spools, FilamentMount[] Mounts) {
 public const int DirectSlot=8; public static FilamentInventory Empty=>new(Array.Empty<FilamentSpool>(),Array.Empty<FilamentMount>());
 public FilamentSpool? Find(Guid id)=>Spools.FirstOrDefault(s=>s.Id==id);
 public FilamentSpool? Mounted(string printer,int slot){var m=Mounts.FirstOrDefault(m=>m.PrinterKey==printer&&m.Slot==slot);return m is null?null:Find(m.SpoolId);}
 public bool IsMounted(Guid id)=>Mounts.Any(m=>m.SpoolId==id);
 /// <summary>
 /// Replaces any spool that has the same Id, or adds it if none does, so the spool ends up last in
 /// the array.
 /// </summary>
 public FilamentInventory Upsert(FilamentSpool spool){var next=this with{Spools=Spools.Where(s=>s.Id!=spool.Id).Append(spool).ToArray()};next.Validate();return next;}
 /// <summary>
 /// Remounting a spool to the slot it already occupies passes the check. Any other spool in the
 /// target slot is dropped, so mounting replaces rather than stacks.
 /// </summary>
 public FilamentInventory Mount(string printer,int slot,Guid id){if(Find(id)is null)throw new InvalidOperationException("Rolle nicht gefunden.");if(Mounts.Any(m=>m.SpoolId==id&&(m.PrinterKey!=printer||m.Slot!=slot)))throw new InvalidOperationException("Diese Rolle ist bereits an einem anderen Fach angemeldet. Bitte dort zuerst entnehmen.");var next=this with{Mounts=Mounts.Where(m=>m.PrinterKey!=printer||m.Slot!=slot).Append(new FilamentMount(printer,slot,id)).ToArray()};next.Validate();return next;}
 public FilamentInventory Unmount(string printer,int slot)=>this with{Mounts=Mounts.Where(m=>m.PrinterKey!=printer||m.Slot!=slot).ToArray()};
 /// <summary>
 /// With 250 g left, consuming 100 leaves 150, while 300, zero, NaN or infinity throws. The result
 /// goes through Upsert, so it is validated.
 /// </summary>
 public FilamentInventory Consume(Guid id,double grams){var spool=Find(id)?? throw new InvalidOperationException("Rolle nicht gefunden.");if(!double.IsFinite(grams)||grams<=0||grams>spool.RemainingGrams)throw new InvalidOperationException("Verbrauch muss positiv sein und darf die Restmenge nicht überschreiten. Bitte Restmenge ggf. korrigieren.");return Upsert(spool with{RemainingGrams=spool.RemainingGrams-grams});}
 public void Validate(){if(Spools is null||Mounts is null)throw new InvalidDataException("Ungültige Filamentdatei.");var seen=new HashSet<Guid>();foreach(var s in Spools){if(s is not{}||s.Id==Guid.Empty||!seen.Add(s.Id)||string.IsNullOrWhiteSpace(s.Name)||string.IsNullOrWhiteSpace(s.Material)||s.Color>0xFFFFFF||!double.IsFinite(s.NominalGrams)||s.NominalGrams<=0||s.NominalGrams>100000||!double.IsFinite(s.RemainingGrams)||s.RemainingGrams<0||s.RemainingGrams>s.NominalGrams||!double.IsFinite(s.Density)||s.Density<.1||s.Density>10)throw new InvalidDataException("Ungültige Rollendaten: Gewicht, Farbe, Material oder Dichte prüfen.");}
  // Slots run from 0 to DirectSlot inclusive. Each printer-slot pair holds one spool, and each
  // spool must exist and sit in at most one slot.
  var slots=new HashSet<(string,int)>();var mounted=new HashSet<Guid>();foreach(var m in Mounts){if(m is null||string.IsNullOrWhiteSpace(m.PrinterKey)||m.Slot is<0 or>DirectSlot||!seen.Contains(m.SpoolId)||!slots.Add((m.PrinterKey,m.Slot))||!mounted.Add(m.SpoolId))throw new InvalidDataException("Ungültige oder doppelte Rollenzuordnung.");}}
 public static FilamentInventory Load(string path){if(!File.Exists(path))return Empty;var inv=JsonSerializer.Deserialize<FilamentInventory>(File.ReadAllText(path))??throw new InvalidDataException("Filamentdatei ist leer.");inv.Validate();return inv;}
 /// <summary>
 /// Writes to a uniquely named temp file beside the target, then moves it over the target. The
 /// finally block deletes the temp only when the move did not happen.
 /// </summary>
 public void Save(string path){Validate();path=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(this,new JsonSerializerOptions{WriteIndented=true}));File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// The filament manager's steps: each loads the file, makes one change and saves it, so a
 /// rejected change leaves the file as it was. The saved inventory is returned.
 /// </summary>
 static FilamentInventory Change(string path,Func<FilamentInventory,FilamentInventory> change){var next=change(Load(path));next.Save(path);return next;}
 public static FilamentInventory InsertSpool(string path,string printer,uint slot,FilamentSpool spool)=>Change(path,i=>i.Upsert(spool).Mount(printer,(int)slot,spool.Id));
 public static FilamentInventory AssignSpool(string path,string printer,uint slot,Guid id)=>Change(path,i=>i.Mount(printer,(int)slot,id));
 public static FilamentInventory UpsertSpool(string path,FilamentSpool spool)=>Change(path,i=>i.Upsert(spool));
 public static FilamentInventory RemoveAssignment(string path,string printer,uint slot)=>Change(path,i=>i.Unmount(printer,(int)slot));
 public static FilamentInventory RecordConsumption(string path,Guid id,double grams)=>Change(path,i=>i.Consume(id,grams));
 /// <summary>
 /// One row per palette slot plus the direct spool. Volumes come from the slice estimate, the
 /// purge is charged to the slot changed to, and grams use the density of the spool mounted in
 /// that slot of this printer, or PLA (1.24 g/cm³) without one; without an estimate every row is 0 g.
 /// </summary>
 public FilamentUsage[] ComputeUsage(string printer,uint[] colors,FdmMaterialEstimate? estimate)=>Enumerable.Range(0,Math.Min(colors.Length,DirectSlot)).Append(DirectSlot).Select(slot=>{var d=Mounted(printer,slot)?.Density??1.24;var v=estimate is not null&&slot<estimate.Slots.Length?estimate.Slots[slot]:default;
   return new FilamentUsage((uint)slot,FilamentVolume.Grams(v.ModelMm3,d),FilamentVolume.Grams(v.InfillMm3,d),FilamentVolume.Grams(v.SupportMm3,d),FilamentVolume.Grams(v.TowerMm3,d),FilamentVolume.Grams(estimate?.Purge?.Volume(slot)??0,d),slot<DirectSlot?estimate?.Purge?.Changes[slot]??0:0);}).ToArray();
}

/// <summary>Planned use of one slot in grams; ColorChanges counts the changes to it.</summary>
public sealed record FilamentUsage(uint Slot,double ModelGrams,double InfillGrams,double SupportGrams,double TowerGrams,double PurgeGrams,int ColorChanges){public double TotalGrams=>ModelGrams+InfillGrams+SupportGrams+TowerGrams+PurgeGrams;}
