/*
 * Derives a per-layer flow cap for a flow-rate test print, turns it into a speed cap, checks the
 * job against the test recipe and estimates the peak flow a stage reaches. Limit supplies the flow
 * value, SpeedLimit divides it by the extrusion cross-section, and PlannedFlow combines both with
 * the speed planner. Validate returns a message, or null when the job passes.
 */
namespace DorlaLix.Core;

/// <summary>Fortlaufender Volumenstromtest als Slicer-Machine-Limit, nicht als globaler Feed.</summary>
public static class FdmFlowCalibration
{
    /// <summary>
    /// The first layer, adhesion paths, jobs with no flow recipe and layers with a negative stage
    /// keep the machine flow limit. Otherwise the cap is Start+Step*stage, computed in long so the
    /// product cannot overflow int; for example, Start 5, Step 2 and stage 3 give 11. A result
    /// below 2, above 60 or above End falls back to the global limit.
    /// </summary>
    public static double Limit(FdmJob job,int layer,FdmPathKind kind)
    {
        double global=FdmMachineWriter.FlowLimit(job.Settings);
        var recipe=job.Calibration;
        if(layer==0||kind==FdmPathKind.Adhesion||recipe is null||!recipe.IsFlow)return global;
        int stage=job.Layers[layer].CalibrationStage;
        if(stage<0)return global;
        long value=recipe.Start+(long)recipe.Step*stage;
        if(value<2||value>60||value>recipe.End)return global;
        return value;
    }

    public static double SpeedLimit(FdmJob job,int layer,FdmPathKind kind)
    {
        var s=job.Settings;var l=job.Layers[layer];
        // With a flow of 11, a height of 0.2, a nozzle of 0.4 and a FlowPercent of 100, the cap is
        // 11/0.08 = 137.5.
        return Limit(job,layer,kind)/(l.Height*s.Nozzle*s.FlowPercent/100.0);
    }

    public static string? Validate(FdmJob job)
    {
        var recipe=job.Calibration;
        if(recipe is null||!recipe.IsFlow)return null;
        try
        {
            // Called first so that a recipe whose values cannot be built throws, and the catch
            // reports that as the message.
            recipe.Values();
            if(job.Settings.Layer!=recipe.Layer||job.Settings.VaseMode||job.Settings.WallLoops!=(recipe.IsQuick?1:2)||job.Settings.Supports!="Aus"||job.Settings.Tower!="Aus"||job.Settings.InfillEnabled)return "Volumenstromtest: Testprofil ungültig.";
            if(recipe.IsQuick&&(job.Settings.BottomSolidLayers!=0||job.Settings.TopSolidLayers!=0||job.Settings.FillGaps||job.Layers.Length!=recipe.Values().Length*recipe.LayersPerStage))return "Volumenstrom-Schnelltest: ungültige Schichtstruktur.";
            // Allows a 0.002 difference between the top layer and the recipe height.
            if(job.Layers.Length==0||Math.Abs(job.Layers[^1].Z-recipe.Height)>.002)return "Volumenstromtest: unvollständige Testhöhe.";
            foreach(var layer in job.Layers)
            {
                // Jede geslicte Verfahrbewegung liegt in genau einer Testhöhe. Die
                // Mitte identifiziert diese Stufe auch beim Übergang zwischen Schichten.
                if(layer.CalibrationStage!=recipe.StageAt(layer.Z-layer.Height*.5)||layer.CalibrationSpeed!=0)
                    return "Volumenstromtest: ungültige Stufenzuordnung.";
            }
            return null;
        }
        catch(Exception ex){return ex.Message;}
    }

    /// <summary>
    /// Only wall segments of the given stage count, and layer 0 is skipped. A segment counts only
    /// when it can reach the capped feed, meaning its length is at least limit²/acceleration + 10.
    /// For example, a limit of 100 and an acceleration of 5000 need 12.
    /// </summary>
    public static double PlannedFlow(FdmJob job,int stage)
    {
        double flow=0;
        for(int l=1;l<job.Layers.Length;l++)
        {
            if(job.Layers[l].CalibrationStage!=stage)continue;
            foreach(var p in job.Layers[l].Paths.Where(p=>p.Kind is FdmPathKind.Outer or FdmPathKind.Inner))
            for(int i=1;i<p.Points.Length;i++)
            {
                double limit=Math.Min(FdmSpeedPlanner.Feed(p,i-1,l+1,job.Layers[l].Height,job.Settings),SpeedLimit(job,l,p.Kind));
                bool accelerated=System.Numerics.Vector2.Distance(p.Points[i-1],p.Points[i])>=limit*limit/FdmSpeedPlanner.Acceleration(job.Settings)+10;
                if(accelerated)flow=Math.Max(flow,FdmSliceJob.VolumetricFlow(limit,job.Layers[l].Height,job.Settings));
            }
        }
        return flow;
    }
    /// <summary>
    /// Keeps 90 percent of the verified stage, rounded down, and never less than 1; for example, 23
    /// gives 20.
    /// </summary>
    public static int RecommendedLimit(int verifiedStage)=>Math.Max(1,(int)Math.Floor(verifiedStage*.9));
}
