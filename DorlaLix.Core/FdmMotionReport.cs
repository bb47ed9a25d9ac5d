/*
 * Adds up the estimated print time layer by layer, in nozzle order. For each path it counts
 * extrusion time per segment, the travel hop from the previous path's end point, Z lifts,
 * retractions and slot changes. Extra time from acceleration limits is kept apart from the base
 * times and is not part of TotalSeconds. Apply returns the job with the report, the total seconds
 * and the filament length attached, plus summary warnings that include the calibration totals.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Expliziter XY-Bewegungsplan physisch gedruckter Pfade. Travel-Schichten enthalten ihre geordneten Precomputed-Moves; sie bleiben nicht nur ein Zeitwert.</summary>
public sealed record FdmMotionReport(FdmLayerMotion[] Layers, FdmFeatureMotion[] Features, double ExtrusionSeconds, double TravelSeconds, double RetractSeconds, double ZSeconds, double TravelMm, long Retracts, long Changes){
 /// <summary>
 /// Only the four base components are summed; per-layer KinematicExtraSeconds and skin allowances
 /// are not included.
 /// </summary>
 public double TotalSeconds=>ExtrusionSeconds+TravelSeconds+RetractSeconds+ZSeconds;
 public long TravelCount=>Layers.Sum(l=>(long)l.Travels.Length);
 public double KinematicExtraSeconds=>Layers.Sum(l=>l.KinematicExtraSeconds);
}
/// <summary>Schätzt Druckzeit sowie Strecke/Zeit je Bahntyp anhand des nozzle-geordneten Plans, ohne Aufheizung, Reinigung und ACE-Ladepause.</summary>
public static class FdmMotionStatistics{
 /// <summary>Beschleunigungsprofil (Dreieck/Trapez) bei mm/s².</summary>
 public static double MoveSeconds(double mm,double speed,double acceleration){if(mm<=0)return 0;double full=speed*speed/acceleration;return mm<=full?2*Math.Sqrt(mm/acceleration):2*speed/acceleration+(mm-full)/speed;}
 public static FdmJob Apply(FdmJob job,CancellationToken ct=default){
  var settings=job.Settings;var ace=settings.Feed=="ACE";
  // All per-kind arrays are indexed by the FdmPathKind value, so this assumes the enum values run
  // from 0 up without gaps.
  var layers=new FdmLayerMotion[job.Layers.Length];var kinds=Enum.GetValues<FdmPathKind>().Length;var length=new double[kinds];var volumes=new double[kinds];var time=new double[kinds];var counts=new long[kinds];var shortPaths=new long[kinds];
  double total=0,travelTi=0,retractTi=0,zTi=0,dist=0;
  // last, lastSlot and lastLayer carry over across layers, so the first path of a layer gets a
  // travel from the previous layer's last end point. k is shared with the local functions, which
  // read the current layer's acceleration through it.
  long retracts=0,changes=0;Vector2? last=null;int lastSlot=-1,lastLayer=-1;double zState=0;int k=0;
  // The base Z time is linear at 10 mm/s, and the acceleration profile adds only the surplus. For
  // d=2 and acceleration 3000: full=100/3000≈0.033 mm, so the profile takes
  // 20/3000+(2−0.033)/10≈0.2033 s against 0.2 s base, which gives 0.0033 s extra.
  void Z(double d,ref double z,ref double extra){if(d<=0)return;double seconds=d/10;z+=seconds;extra+=Math.Max(0,MoveSeconds(d,10,Math.Min(3000d,FdmSpeedPlanner.PrintAcceleration(settings,k)))-seconds);}
  // The base time covers retract plus unretract, 2·d/speed, and the accelerated estimate is
  // doubled to match. It also increments the job-wide retract counter.
  void Retract(ref double retract,ref double extra){retracts++;double d=settings.RetractLengthTenths/10d,seconds=2*d/settings.RetractSpeed;retract+=seconds;extra+=Math.Max(0,2*MoveSeconds(d,settings.RetractSpeed,Math.Min(10000d,FdmSpeedPlanner.PrintAcceleration(settings,k)))-seconds);}
  for(k=0;k<job.Layers.Length;k++){
   ct.ThrowIfCancellationRequested();var layer=job.Layers[k];var travels=new List<FdmTravel>();long motionCommands=1,layerRetracts=0;
   double sum=0,layerTravel=0,retract=0,z=0,layerExtra=0,skinExtra=0;
   bool kobraSkin=k>0&&FdmKobraTimeCalibration.Eligible(job);
   // Layers whose paths carry per-point Z get no separate layer Z move, because their dz is
   // already part of the segment lengths.
   if(!layer.Paths.Any(p=>p.PointZ!=null))Z(Math.Abs(layer.Z-zState),ref z,ref layerExtra);
   zState=layer.Z;
   foreach(var path in layer.Paths){
    ct.ThrowIfCancellationRequested();if(path.Points.Length<2)continue;double length2d=0,seconds=0,planned=0;
    for(int i=1;i<path.Points.Length;i++){
     if((i&4095)==0)ct.ThrowIfCancellationRequested();
     // The segment length includes dz when PointZ exists, but length2d (used for volume and the
     // short-path test) stays XY only. Zero-length segments add no commands.
     double xy=Vector2.Distance(path.Points[i-1],path.Points[i]);var z0=path.PointZ;double dz=z0==null?0:z0[i]-z0[i-1];double d=Math.Sqrt(xy*xy+dz*dz);if(d<=0)continue;motionCommands++;length2d+=xy;planned+=d;
     seconds+=FdmSpeedPlanner.Duration(path,i-1,d,k+1,layer.Height,settings);
     if(kobraSkin&&FdmSkinMinimum.IsSkin(path.Kind)&&path.SegmentSpeeds is {} speeds&&i-1<speeds.Length)skinExtra+=FdmKobraTimeCalibration.SkinAllowance(d,FdmMachineWriter.CommandSpeed(job,k,path,i-1));
    }
    if(length2d>0){
     // Only the positive difference between the kinematic path time and the planned time counts as
     // extra.
     if(!settings.VaseMode)layerExtra+=Math.Max(0,FdmKinematicTiming.PathSeconds(job,k,path,ct)-seconds);
     // A change is counted only for that Feed value, when both slots lie in 0..7 and differ. A
     // first path or one with an out-of-range slot never counts as a change.
     bool multiChange=ace&&lastSlot>=0&&lastSlot<8&&path.Slot>=0&&path.Slot<8&&lastSlot!=path.Slot;
     // A slot change adds two 2 mm Z moves and a retraction if retraction is enabled. It also
     // suppresses the normal hop and ordered retraction below.
     if(multiChange){changes++;Z(2,ref z,ref layerExtra);Z(2,ref z,ref layerExtra);if(settings.RetractLengthTenths>0)Retract(ref retract,ref layerExtra);}
     if(last is Vector2 previous){
      double hop=Vector2.Distance(previous,path.Points[0]);
      if(hop>1e-6){
       // A retraction is planned only for a non-change travel at least RetractMinTravel long with
       // retraction enabled. On the multi-slot machine the slot must also be unchanged and valid.
       bool ordered=(!ace||lastSlot>=0&&lastSlot<8&&path.Slot==lastSlot)&&!multiChange&&settings.RetractLengthTenths>0&&hop>=settings.RetractMinTravel;
       // The command count adds 1 for the travel, 2 for retract/unretract and 2 more on the first
       // layer when there is no change.
       travels.Add(new(previous,path.Points[0],ordered,multiChange,lastLayer!=k));motionCommands+=1+(ordered?2:0)+(k==0&&!multiChange?2:0);
       if(!multiChange){double lift=FdmMachineWriter.TravelHopForLayer(k);Z(lift,ref z,ref layerExtra);Z(lift,ref z,ref layerExtra);} // vor/nach G0.
       // Slot-change travels use the plain travel acceleration. Other travels use the per-layer,
       // per-path variant.
       dist+=hop;layerTravel+=MoveSeconds(hop,settings.TravelSpeed,multiChange?FdmSpeedPlanner.TravelAcceleration(settings):FdmSpeedPlanner.TravelAcceleration(settings,k,path,hop,ordered));if(ordered){Retract(ref retract,ref layerExtra);layerRetracts++;}
      }
     }
     last=path.Points[^1];lastSlot=path.Slot;lastLayer=k;
      // volume = XY length × layer height × width × flow%. For example, 100 mm × 0.2 × 0.45 × 100%
      // = 9 mm³.
      int kind=(int)path.Kind;counts[kind]++;if(length2d<=settings.Nozzle)shortPaths[kind]++;length[kind]+=planned;time[kind]+=seconds;sum+=seconds;volumes[kind]+=length2d*layer.Height*path.EffectiveWidth(settings)*settings.FlowPercent/100.0; // kumulierte Durchflussstrecke × Geometrie = kumulierter Werkstoff
    }
   }
   // The last constructor value is the cumulative end time of this layer across all four
   // components.
   total+=sum;travelTi+=layerTravel;retractTi+=retract;zTi+=z;layers[k]=new(travels.ToArray(),sum,layerTravel,retract,z,total+travelTi+retractTi+zTi){MotionCommands=motionCommands,KinematicExtraSeconds=layerExtra,KobraSkinExtraSeconds=skinExtra,RegularRetracts=layerRetracts};
  }
  var features=Enum.GetValues<FdmPathKind>().Select(kind=>new FdmFeatureMotion(kind,counts[(int)kind],length[(int)kind],volumes[(int)kind],time[(int)kind])).ToArray();
  var motion=new FdmMotionReport(layers,features,total,travelTi,retractTi,zTi,dist,retracts,changes);
  // The calibration totals are computed only for the warning text; MotionSeconds stays the
  // uncalibrated TotalSeconds.
  var kobra=FdmKobraTimeCalibration.Totals(job with{MotionReport=motion});
  // The filament length divides the volume by the 1.75 mm filament cross-section, ≈2.405 mm². For
  // example, 1000 mm³ gives about 415.8 mm.
  return job with{MotionReport=motion,MotionSeconds=motion.TotalSeconds,FilamentMm=volumes.Sum()/(Math.PI*(1.75*1.75/4)),Warnings=job.Warnings.Append($"Bewegungsmodell: {dist/1000:F3} m XY, {motion.TravelCount:N0} Fahrten, {motion.Retracts:N0} vorgeschlagene Rückzüge, {motion.Changes:N0} erkennbare Wechsel; {motion.TotalSeconds/60:F1} min inklusive Turmbahnen, Bodenhaftung und Rückzugsschätzung. Ohne Aufheizen, Start/Ende, ACE-Wechsel- und externe Spülzeit. Direkte XY-Wege, keine Kollisionsprüfung.").Append($"Kobra-ETA: {kobra.Extra:F1} s Richtungswechsel/Z/Rückzug und {kobra.Command:F1} s empirischer Komplexitätsanteil im begrenzten Kleinmodellbereich. Ohne passende Messdaten gilt das vorhandene Bewegungsmodell ohne diese Zuschläge.").Append($"Kobra-ETA Messkalibrierung: +{kobra.Skin:F1} s Deck-/Boden-Ausführung, +{kobra.Retract:F1} s normale Rückzüge. Begrenzt auf ähnliche kurze Standard-Jobs (Referenz PLA 0,4/0,2 mm); keine Geschwindigkeitsänderung.").Append("Kurze Einzelbahnen (≤ Düsendurchmesser): "+string.Join(" · ",Enum.GetValues<FdmPathKind>().Select(kind=>$"{kind} {shortPaths[(int)kind]:N0}"))).ToArray()};
 }
}
