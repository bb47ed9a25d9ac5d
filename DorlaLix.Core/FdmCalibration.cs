/*
 * Turns a calibration recipe into a tower mesh, test print settings and stage-tagged layers.
 * BuildMesh uses prebuilt models or extrudes an outline into a closed solid by ear clipping, and
 * Matches rebuilds that mesh to recognise a moved copy. Apply maps each sliced layer to a stage,
 * records its speed or nozzle target and appends a summary warning. Slice slices a tower on its own
 * and runs the FDM passes with the recipe.
 */
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>Geometriegetreuer FDM-Kalibrierungsturm als herkömmliches Tri/Poly-Netz. Speed leitet die Kerngeschwindigkeit je Stufe ab; Temperatur ändert nur den geplanten Hotendsollwert.</summary>
public static class FdmCalibration {
    /// <summary>
    /// Outlines run counterclockwise, which the convexity test in BuildMesh needs; any other kind
    /// gets the last outline.
    /// </summary>
    private static Vector2[] Shape(string kind) => kind switch {
        "Geschwindigkeit" => [new(3,0),new(107,0),new(110,3),new(110,14),new(105,14),new(105,21),new(110,21),new(110,32),new(107,35),new(3,35),new(0,32),new(0,3)],
        "Qualität" => [new(0,0),new(28,0),new(28,4),new(34,4),new(34,14),new(28,14),new(28,20),new(16,20),new(12,16),new(8,20),new(0,20)],
        _ => [new(0,0),new(35,0),new(35,5),new(30,5),new(30,15),new(35,15),new(35,20),new(0,20)]
    };

    /// <summary>
    /// Twice the signed area of triangle abc, positive when c lies left of a→b; e.g.
    /// (0,0),(165,0),(165,12) gives 165·12 = 1980.
    /// </summary>
    private static double Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X-a.X)*(double)(c.Y-a.Y)-(b.Y-a.Y)*(double)(c.X-a.X);

    public static Mesh BuildMesh(FdmCalibrationRecipe recipe) {
        recipe.Values();
        if (recipe.IsOpen && !recipe.IsQuick) return CalibrationModels.SpeedTower(recipe);
        if (recipe.Template != "" && !recipe.IsQuick) return CalibrationModels.Load("Temp-"+recipe.Template);
        var poly = recipe.IsQuick ? new Vector2[]{new(0,0),new(165,0),new(165,12),new(0,12)} : Shape(recipe.Kind);
        // Stepping one float down keeps the top from exceeding the requested height when the cast
        // rounds up.
        float height = (float)recipe.Height; if (height>recipe.Height) height=MathF.BitDecrement(height);
        // The bottom ring takes indices 0..n-1 at z=0, the top ring n..2n-1.
        int n=poly.Length; var vertices = poly.Select(p=>new Vector3(p,0)).Concat(poly.Select(p=>new Vector3(p,height))).ToArray();
        var faces=new List<Face>(); var rem=Enumerable.Range(0,n).ToList();
        while(rem.Count>3){bool cut=false;
            for(int i=0;i<rem.Count;i++){int ip=rem[(i+rem.Count-1)%rem.Count],ic=rem[i],inx=rem[(i+1)%rem.Count];
                // Reflex or collinear corners cannot be ears.
                if(Cross(poly[ip],poly[ic],poly[inx])<=0)continue;
                // An ear is rejected if any other remaining vertex lies inside or on its triangle.
                if(rem.Any(j=>j!=ip&&j!=ic&&j!=inx&&Cross(poly[ip],poly[ic],poly[j])>=-1e-6&&Cross(poly[ic],poly[inx],poly[j])>=-1e-6&&Cross(poly[inx],poly[ip],poly[j])>=-1e-6))continue;
                // The bottom face is wound reversed so it faces down, and the scan restarts after
                // each cut.
                faces.Add(new(inx,ic,ip));faces.Add(new(ip+n,ic+n,inx+n));rem.RemoveAt(i);cut=true;break;}
            if(!cut)throw new InvalidOperationException("Kalibrierturm: Kontur nicht triangulierbar.");}
        faces.Add(new(rem[2],rem[1],rem[0]));faces.Add(new(rem[0]+n,rem[1]+n,rem[2]+n));
        // Two triangles per edge close the sides; a rectangle yields 4 cap faces and 8 side faces.
        for(int i=0;i<n;i++){int j=(i+1)%n;faces.Add(new(i,j,j+n));faces.Add(new(i,j+n,i+n));}
        return new(vertices,[.. faces]);
    }

    /// <summary>
    /// Face lists must match exactly, while the vertices may share one shift taken from the first
    /// vertex, so XY placement is free but Z may move at most 0.002.
    /// </summary>
    public static bool Matches(Mesh mesh, FdmCalibrationRecipe r) { var e=BuildMesh(r); if(mesh.Vertices.Length!=e.Vertices.Length || !mesh.Faces.SequenceEqual(e.Faces)) return false; var delta=mesh.Vertices[0]-e.Vertices[0]; return !(Math.Abs(delta.Z)>.002) && mesh.Vertices.Zip(e.Vertices).All(p=>Vector3.Distance(p.First,p.Second+delta)<.003f); }

    /// <summary>
    /// Speed becomes 600 for flow, stays for temperature, or else takes the largest stage value
    /// with a floor of 50; quick tests get one wall, a 2 mm brim and no solid layers.
    /// </summary>
    public static PrintSettings Settings(PrintSettings s,FdmCalibrationRecipe r)=>s with{FastAcceleration=4000,FastCornerPercent=40,Speed=r.IsFlow?600:r.Kind=="Temperatur"?s.Speed:Math.Max(50,r.Values().Max()),SpeedMode=r.IsFlow||r.Kind=="Geschwindigkeit"?"Hochgeschwindigkeit":s.SpeedMode,FirstLayerSlow=r.IsQuick||r.IsFlow||s.FirstLayerSlow,InitialLayerSpeed=r.IsQuick||r.IsFlow?20:s.InitialLayerSpeed,Layer=r.Layer,Supports="Aus",SupportSlot=-1,Tower="Aus",NozzleTemp=r.Kind=="Temperatur"?r.Start:s.NozzleTemp,VaseMode=false,HollowMode=false,Infill=0,InfillEnabled=false,WallLoops=r.IsQuick?1:2,BottomSolidLayers=r.IsQuick?0:r.Template==""||r.IsFlow?2:1,TopSolidLayers=r.IsQuick||r.Template==""||r.IsFlow?0:1,FillGaps=!r.IsQuick&&r.Template!=""&&!r.IsFlow,AvoidBridges=false,AdhesionMode=r.IsQuick?"Brim":s.AdhesionMode,BrimWidth=r.IsQuick?2:s.BrimWidth,BrimGap=r.IsQuick?0:s.BrimGap,BrimLayers=r.IsQuick?1:s.BrimLayers};

    public static FdmJob Apply(FdmJob job,FdmCalibrationRecipe r) {
        var values=r.Values(); if((r.Template==""||r.IsQuick)&&job.Layers.Length!=values.Length*r.LayersPerStage) throw new InvalidOperationException("Kalibrierturm: Schichtzahl stimmt nicht mit Stufenplan überein.");
        // Plain and quick towers use stage i / LayersPerStage, so layer 23 with 10 per stage is
        // stage 2; templates look up the stage at mid-layer height.
        var layers=job.Layers.Select((l,i)=>{int st=r.Template==""||r.IsQuick? i/r.LayersPerStage:r.StageAt(l.Z-l.Height*0.5); return l with{CalibrationStage=st,CalibrationSpeed=r.Kind=="Temperatur"||r.IsFlow?0:values[st],PlannedNozzleTemp=r.Kind=="Temperatur"?values[st]:job.Settings.NozzleTemp};}).ToArray();
        if(r.Template=="Long") layers=FdmCalibrationPaths.CombineStraightWalls(layers);
        return job with{Layers=layers,Calibration=r,Warnings=[.. job.Warnings,$"Kalibrierung {r.Kind}: {string.Join(" / ",values)} {r.Unit}, {r.StageHeight:F2} mm je Stufe. {(r.IsFlow?"Nur für diesen Test: stufenweise Volumenstromgrenze (Normalprofil unverändert)." : "Volumenstromlimit bleibt wirksam.")} Erste Schicht und Beschleunigung bleiben wirksam. Sollwerte, Messung am Druckstück erforderlich; Maschinenexport separat geprüft."]};
    }

    /// <summary>
    /// Slices a tower by itself with its test settings (from the given or the default profile
    /// settings) on the built-in machine profile unless another is given; a quick test builds its
    /// loops directly. The passes then run with the recipe; an ACE feed prints the tower in slot 0.
    /// </summary>
    public static FdmJob Slice(Mesh mesh,FdmCalibrationRecipe r,PrintSettings? settings=null,PrinterProfile? profile=null,CancellationToken ct=default){
        profile??=Profiles.Defaults[0];
        // Like the window's effective settings, both speeds stay within the printer's maximum.
        var s=Settings(settings??new PrintSettings(),r).Effective();
        s=s with{Speed=Math.Min(s.Speed,profile.MaxSpeed),TravelSpeed=Math.Min(s.TravelSpeed,profile.MaxSpeed)};
        var job=r.IsQuick?FdmQuickCalibration.Build(mesh,profile,s,r,null,ct):FdmSliceJob.Build([mesh],profile,s,null,ct);
        ct.ThrowIfCancellationRequested();
        return HybridComputeBackend.Passes(job,new FdmModel([mesh],[new byte[mesh.Faces.Length]]),null,profile,null,null,r,null,null,ct) ?? throw new InvalidOperationException("Kalibrierturm: keine Schichten berechnet.");
    }
}
