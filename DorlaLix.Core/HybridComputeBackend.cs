/*
 * Computes face normals, brush hit tests, layer cross-sections and wall distance fields on a CUDA
 * or OpenCL accelerator through ILGPU, and falls back to CpuComputeBackend or the CPU slicing
 * helpers whenever the GPU is disabled, absent or throws. All GPU work runs under one lock, so the
 * accelerator, its kernels and the status strings are never touched by two calls at once.
 * Initialize runs once and keeps the first device that can compile the normals kernel; the other
 * kernels are compiled on first use and cached in fields. Name, BrushBackend, SliceBackend and
 * Diagnostic record which path produced the last result and the last error message. SliceAsync
 * slices on the thread pool and then runs the FDM passes in their fixed order through Passes.
 */
using ILGPU;
using ILGPU.Runtime;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace DorlaLix.Core;

/// <summary>
/// Owns an ILGPU context and accelerator that Dispose releases; every public entry checks the
/// disposed flag under gate.
/// </summary>
public sealed class HybridComputeBackend:IComputeBackend,IDisposable
{
/// <summary>
/// CPU implementation used for normals whenever TryGpu returns null.
/// </summary>
readonly CpuComputeBackend cpu=new();
/// <summary>
/// Guards accelerator, kernels, status strings and disposed, and is held for the whole GPU part of
/// each operation.
/// </summary>
readonly object gate=new();
/// <summary>
/// Both stay null until Initialize finds a working device; accelerator is set back to null after a
/// normals failure.
/// </summary>
Context? context;Accelerator? accelerator;
/// <summary>
/// Normals kernel compiled during Initialize; TryGpu treats null as no usable GPU.
/// </summary>
Action<Index1D,ArrayView<float>,ArrayView<int>,ArrayView<float>>? normalsKernel;
Action<Index1D,ArrayView<float>,ArrayView<float>,ArrayView<int>,float,ArrayView<float>,ArrayView<float>,float>? brushKernel;
Action<Index1D,ArrayView<float>,ArrayView<int>,ArrayView<int>,double,ArrayView<float>>? indexedSliceKernel;
Action<Index1D,ArrayView<float>,ArrayView<int>,ArrayView<int>,float,float,float,int,float,ArrayView<float>>? rowDistanceKernel;
/// <summary>
/// initialized is set before device probing, so probing never repeats; disposed makes later calls
/// throw ObjectDisposedException.
/// </summary>
bool initialized,disposed;
public string Name{get;private set;}="CPU · GPU noch nicht geprüft";
public string Diagnostic{get;private set;}="";
/// <summary>
/// When false, every operation takes the CPU path without touching the accelerator.
/// </summary>
public bool PreferGpu{get;set;}=true;
public string BrushBackend{get;private set;}="CPU";
public string SliceBackend{get;private set;}="CPU";
/// <summary>
/// Wall time of the last FaceNormalsAsync call, including any CPU fallback.
/// </summary>
public double LastMilliseconds{get;private set;}
public Task<Vector3[]> FaceNormalsAsync(Mesh mesh,CancellationToken ct)
{
    return RunAsync(mesh,ct);
}
/// <summary>
/// Runs the GPU attempt on a pool thread and falls back to the CPU backend only when TryGpu returns
/// null; a cancellation exception from TryGpu propagates instead of triggering the fallback.
/// </summary>
async Task<Vector3[]> RunAsync(Mesh mesh,CancellationToken ct)
{
    var sw=Stopwatch.StartNew();
    var gpu=await Task.Run(()=>TryGpu(mesh,ct),ct).ConfigureAwait(false);
    var result=gpu??await cpu.FaceNormalsAsync(mesh,ct).ConfigureAwait(false);
    LastMilliseconds=sw.Elapsed.TotalMilliseconds;
    return result;
}
/// <summary>
/// Tries CUDA devices before OpenCL ones, since OrderByDescending puts true first, and keeps the
/// first device whose accelerator and normals kernel both load. A device that throws is disposed
/// and its message is kept in Diagnostic.
/// </summary>
void Initialize()
{
    if(initialized)return;
    initialized=true;
    context=Context.CreateDefault();
    foreach(var device in context.Devices.Where(d=>d.AcceleratorType is AcceleratorType.Cuda or AcceleratorType.OpenCL).OrderByDescending(d=>d.AcceleratorType==AcceleratorType.Cuda))
    {
        Accelerator? candidate=null;
        try
        {
            candidate=device.CreateAccelerator(context);
            var loaded=candidate.LoadAutoGroupedStreamKernel<Index1D,ArrayView<float>,ArrayView<int>,ArrayView<float>>(NormalsKernel);
            accelerator=candidate;normalsKernel=loaded;
            return;
        }
        catch(Exception ex){Diagnostic=ex.Message;candidate?.Dispose();}
    }
    // Set only when no device threw, so an error message from the last attempted device is not
    // overwritten.
    if(string.IsNullOrEmpty(Diagnostic))Diagnostic="Kein kompatibles CUDA-/OpenCL-Gerät gefunden.";
}
/// <summary>
/// Returns GPU normals, or null to request the CPU path; cancellation is rethrown, and any other
/// failure disables the GPU for this instance.
/// </summary>
Vector3[]? TryGpu(Mesh mesh,CancellationToken ct)
{
    lock(gate)
    {
        if(disposed)throw new ObjectDisposedException(nameof(HybridComputeBackend));
        // Name is reset to the CPU name first, so it names the GPU only when this call finishes
        // there.
        ct.ThrowIfCancellationRequested();Name=cpu.Name;
        if(!PreferGpu||mesh.Faces.Length==0)return null;
        try
        {
            Initialize();
            if(accelerator==null||normalsKernel==null)return null;
            // Flattens vertices to xyz triples and faces to index triples, the layout
            // NormalsKernel reads. checked turns a length beyond int range into an exception,
            // which the catch below routes to the CPU.
            var vertices=new float[checked(mesh.Vertices.Length*3)];
            var faces=new int[checked(mesh.Faces.Length*3)];
            for(int i=0;i<mesh.Vertices.Length;i++){var p=mesh.Vertices[i];vertices[3*i]=p.X;vertices[3*i+1]=p.Y;vertices[3*i+2]=p.Z;}
            for(int i=0;i<mesh.Faces.Length;i++){var face=mesh.Faces[i];faces[3*i]=face.A;faces[3*i+1]=face.B;faces[3*i+2]=face.C;}
            ct.ThrowIfCancellationRequested();
            using var v=accelerator.Allocate1D(vertices);using var f=accelerator.Allocate1D(faces);
            // Three output floats per face, read back as raw[3*i..3*i+2].
            using var output=accelerator.Allocate1D<float>(faces.Length);
            // Launches one thread per face; Synchronize waits for completion before the results
            // are read back.
            normalsKernel(mesh.Faces.Length,v.View,f.View,output.View);accelerator.Synchronize();ct.ThrowIfCancellationRequested();
            var raw=output.GetAsArray1D();
            var normals=new Vector3[mesh.Faces.Length];
            for(int i=0;i<normals.Length;i++)
            {
                var n=new Vector3(raw[3*i],raw[3*i+1],raw[3*i+2]);
                // A non-finite component fails the whole call over to the CPU path rather than
                // returning partial data.
                if(!float.IsFinite(n.X)||!float.IsFinite(n.Y)||!float.IsFinite(n.Z))throw new InvalidOperationException("Ungültiges GPU-Ergebnis");
                normals[i]=n;
            }
            Name=$"GPU · {accelerator.Name} ({accelerator.AcceleratorType})";Diagnostic="";
            return normals;
        }
        catch(OperationCanceledException){throw;}
        catch(Exception ex)
        {
            // Drops the accelerator and the cached kernels so later calls use the CPU; Initialize
            // will not recreate them because initialized stays true.
            Diagnostic=ex.Message;normalsKernel=null;brushKernel=null;
            try{accelerator?.Dispose();}catch{}
            accelerator=null;
            return null;
        }
    }
}
/// <summary>
/// Marks the instance disposed under the lock, so no GPU call is in flight. The context is disposed
/// even if disposing the accelerator throws.
/// </summary>
public void Dispose()
{
    lock(gate)
    {
        if(disposed)return;
        disposed=true;
        try{accelerator?.Dispose();}finally{context?.Dispose();}
    }
}
/// <summary>
/// One thread per face computes the cross product (B-A)×(C-A) and normalizes it; a degenerate face
/// of zero length gets a zero normal instead of NaN. Example: A=(0,0,0), B=(1,0,0), C=(0,1,0) gives
/// (0,0,1).
/// </summary>
public static void NormalsKernel(Index1D index,ArrayView<float> v,ArrayView<int> f,ArrayView<float> output)
{
    var face=index.X*3;
    int i=f[face]*3,j=f[face+1]*3,k=f[face+2]*3;
    float ax=v[j]-v[i],ay=v[j+1]-v[i+1],az=v[j+2]-v[i+2];
    float bx=v[k]-v[i],by=v[k+1]-v[i+1],bz=v[k+2]-v[i+2];
    float nx=ay*bz-az*by,ny=az*bx-ax*bz,nz=ax*by-ay*bx;
    var length=MathF.Sqrt(nx*nx+ny*ny+nz*nz);
    if(length>0){nx/=length;ny/=length;nz/=length;}else{nx=0;ny=0;nz=0;}
    output[face]=nx;output[face+1]=ny;output[face+2]=nz;
}
/// <summary>
/// Marks faces whose center lies within radius of any stroke point, then writes slot into those
/// faces through FacePainting.ApplyHits.
/// </summary>
public Task<byte[]?> PaintStrokeAsync(Mesh mesh,byte[] colors,Vector3[] points,float radius,byte slot,Vector3[]? sampleNormals=null,float angle=180f,int[]? seedFaces=null)
=>Task.Run(()=>
{
    if(points.Length==0)return null;
    // colors must hold one entry per face, and slot must be 0..7.
    if(colors.Length!=mesh.Faces.Length||radius<=0f||slot>=8)throw new ArgumentException("Ungültiger Pinsel.");
    var centers=FacePainting.Centers(mesh);int[]? hits=null;
    // Without sample normals, zero vectors are uploaded so every kernel buffer exists; the kernel
    // never reads them because cos is then below -1.
    var faceNormals=sampleNormals==null?new Vector3[centers.Length]:FacePainting.Normals(mesh);
    // With normals, a face counts only when its normal is within angle degrees of the point's
    // normal. Example: 90 gives cos 0, so only faces facing the same half-space pass; 180 gives
    // -1, which accepts every direction.
    var sample=sampleNormals??new Vector3[points.Length];var cos=sampleNormals==null?-2f:MathF.Cos(Math.Clamp(angle,0f,180f)*MathF.PI/180f);
    lock(gate)
    {
        if(disposed)throw new ObjectDisposedException(nameof(HybridComputeBackend));
        // Set before the GPU attempt, so it names the GPU only if the upload and the kernel both
        // succeed.
        BrushBackend="CPU · parallel";
        if(PreferGpu)
        {
            try
            {
                Initialize();
                if(accelerator!=null)
                {
                    // A failure here clears only brushKernel and keeps the accelerator, unlike the
                    // normals path.
                    brushKernel??=accelerator.LoadAutoGroupedStreamKernel<Index1D,ArrayView<float>,ArrayView<float>,ArrayView<int>,float,ArrayView<float>,ArrayView<float>,float>(BrushKernel);
                    var ppoints=Pack(points);var cpoints=Pack(centers);
                    using var center=accelerator.Allocate1D(cpoints);using var point=accelerator.Allocate1D(ppoints);using var output=accelerator.Allocate1D<int>(centers.Length);
                    using var normals=accelerator.Allocate1D(Pack(faceNormals));using var samples=accelerator.Allocate1D(Pack(sample));
                    // The radius is passed squared so the kernel compares squared distances
                    // without a square root.
                    brushKernel(centers.Length,center.View,point.View,output.View,radius*radius,normals.View,samples.View,cos);
                    accelerator.Synchronize();hits=output.GetAsArray1D();BrushBackend="GPU · "+accelerator.Name;
                }
            }catch(Exception ex){brushKernel=null;Diagnostic=ex.Message;BrushBackend="CPU · Rückfall";}
        }
    }
    // Runs when the GPU was skipped, absent or threw; the lock is already released, so the CPU
    // test does not block other GPU users.
    hits??=FacePainting.StrokeHits(centers,points,radius,faceNormals,sample,cos);
    // Runs after both branches, so GPU and CPU hits get the same connectivity filter.
    if(seedFaces!=null)PaintTopology.For(mesh).KeepConnected(hits,seedFaces);
    return FacePainting.ApplyHits(colors,hits,slot);
});
static float[] Pack(Vector3[] values)
{var result=new float[checked(values.Length*3)];for(int i=0;i<values.Length;i++){result[i*3]=values[i].X;result[i*3+1]=values[i].Y;result[i*3+2]=values[i].Z;}return result;}
/// <summary>
/// One thread per face: hit becomes 1 at the first point within radius2 that also passes the normal
/// test, and the loop stops there.
/// </summary>
public static void BrushKernel(Index1D index,ArrayView<float> centers,ArrayView<float> points,ArrayView<int> hits,float radius2,ArrayView<float> normals,ArrayView<float> samples,float cos)
{
    int face=index.X*3,hit=0;
    for(int point=0;point<points.Length;point+=3)
    {
        float dx=centers[face]-points[point],dy=centers[face+1]-points[point+1],dz=centers[face+2]-points[point+2];
        if(dx*dx+dy*dy+dz*dz<=radius2&&(cos<-1f||normals[face]*samples[point]+normals[face+1]*samples[point+1]+normals[face+2]*samples[point+2]>=cos)){hit=1;break;}
    }
    hits[index.X]=hit;
}

/// <summary>
/// Slices the prepared model on the thread pool through BuildFdmSlice and runs the FDM passes on
/// the result. Cancellation ends in an OperationCanceledException.
/// </summary>
public Task<FdmJob?> SliceAsync(FdmModel model,PrintSettings requested,PrintSettings settings,uint[] palette,CancellationToken ct,FdmPurgeMatrix? planningMatrix,FdmTowerPlacement? towerGeometry,IProgress<string>? progress,IProgress<int>? nativeProgress,PrinterProfile profile,Action<FdmColorPlan>? colorPlan=null)
=>Task.Run(()=>
{
    var computed=BuildFdmSlice(model.Meshes,profile,settings,nativeProgress,ct);
    ct.ThrowIfCancellationRequested();
    return Passes(computed,model,requested,profile,planningMatrix,towerGeometry,null,palette,progress,ct,colorPlan);
},ct);
/// <summary>
/// The passes after slicing, in their fixed order; each one returns a new job. A single ACE slot
/// takes every path, several slots are mapped from the faces and put in order; wall compaction
/// needs one colour and no calibration. Vase mode spirals instead of routing and skips tower and
/// bridge checks, a calibration skips compaction and tower and gets its stages. A failed colour plan
/// blocks the job, a failed material estimate only adds a note.
/// </summary>
internal static FdmJob? Passes(FdmJob? computed,FdmModel model,PrintSettings? requested,PrinterProfile profile,FdmPurgeMatrix? matrix,FdmTowerPlacement? tower,FdmCalibrationRecipe? calibration,uint[]? palette,IProgress<string>? progress,CancellationToken ct,Action<FdmColorPlan>? colorPlan=null)
{
    if(computed is null)return null;
    var settings=computed.Settings;
    progress?.Report("Verbinde zusammenhängende Druckbahnen …");
    computed=FdmPathContinuity.Apply(computed,ct);
    computed=FdmSkinMinimum.Apply(computed,ct);
    if(FdmTowerPlanner.SingleAceSlot(settings,model.Colors.SelectMany(c=>c).Select(c=>(int)c)) is int slot)
    {
        progress?.Report("Ordne alle Bahnen dem gewählten ACE-Fach zu …");
        // Slot 6 is ACE 6/4+1 = 2, Fach 6%4+1 = 3.
        string colour=palette is not null&&slot<palette.Length?$" (#{palette[slot]&0xFFFFFF:X6})":"";
        computed=computed with{Layers=[..computed.Layers.Select(l=>l with{Paths=[..l.Paths.Select(p=>p with{Slot=slot})]})],
            Warnings=[..computed.Warnings,$"Einfarbiger ACE-Druck: ACE {slot/4+1}, Fach {slot%4+1}{colour}; keine Farbwechsel."]};
    }
    else if(settings.Feed=="ACE")
    {
        progress?.Report("Ordne Filamentfarben den Druckbahnen zu …");
        computed=FdmFilamentPreview.Apply(computed,model.Inputs,ct);
        progress?.Report("Optimiere Farbreihenfolge und ACE-Wechsel …");
        // The plan keeps the change counts from before and after ordering for the material summary.
        try{var plan=FdmColorOrder.Optimize(computed,matrix,ct);colorPlan?.Invoke(plan);computed=plan.Job;}
        catch(OperationCanceledException){throw;}
        catch(Exception e){computed=computed with{Complete=false,Warnings=[..computed.Warnings,"DRUCKSPERRE: ACE-Farbplanung fehlgeschlagen: "+e.Message]};}
    }
    if(calibration is null&&model.Colors.SelectMany(c=>c).Distinct().Take(2).Count()==1)
    {
        progress?.Report("Verdichte Maschinen-Wandpfade …");
        computed=FdmWallCompaction.Apply(computed,ct);
    }
    if(calibration is null)computed=FdmInfillCompaction.Apply(computed,ct);
    progress?.Report("Optimiere Fahrwege und Wandnähte …");
    if(settings.VaseMode)
    {
        progress?.Report("Berechne kontinuierliche Z-Spirale …");
        computed=FdmVasePlanner.Apply(computed,ct);
    }
    else computed=FdmRoutePlanner.Apply(computed,ct);
    if(tower is not null&&!settings.VaseMode&&calibration is null)
    {
        progress?.Report("Plane Reinigungsturm und Spülbahnen …");
        computed=FdmTowerPlanner.Apply(computed,tower,profile,matrix,ct);
    }
    if(calibration is not null&&computed.Layers.Length>0)computed=FdmCalibration.Apply(computed,calibration);
    if(!settings.VaseMode&&(calibration is null||calibration.Template!=""))
    {
        progress?.Report("Prüfe Brücken und Auflager …");
        computed=FdmBridgePlanner.Apply(computed,ct);
    }
    progress?.Report("Plane Bodenhaftung …");
    computed=FdmBedAdhesion.Apply(computed,profile,ct);
    computed=FdmCoolingPlanner.Apply(computed,ct);
    progress?.Report("Plane Drucktempo, Kurven und Beschleunigung …");
    computed=FdmSpeedPlanner.Apply(computed,ct);
    progress?.Report("Berechne Bewegungszeit und Rückzüge …");
    computed=FdmMotionStatistics.Apply(computed,ct);
    // RequestedSpeed keeps the user's wish; the note also names the effective limit.
    if(calibration is null&&requested is not null)
        computed=computed with{RequestedSpeed=requested.Speed,Warnings=[..computed.Warnings,$"Leistungsprofil: {settings.SpeedMode}; Wunsch {requested.Speed} mm/s, wirksames Tempolimit {settings.Speed} mm/s, Volumenstrom {settings.MaxVolumetricFlow} mm³/s, Beschleunigung {FdmSpeedPlanner.Acceleration(settings)} mm/s²."]};
    progress?.Report("Berechne Filamentbedarf …");
    // The estimate itself is the window's to keep; a path it cannot measure only adds a note.
    try{FdmMaterialEstimate.Calculate(computed,ct);}
    catch(OperationCanceledException){throw;}
    catch(Exception e){computed=computed with{Warnings=[..computed.Warnings,"Filamentbedarf nicht berechenbar: "+e.Message]};}
    return computed;
}
/// <summary>
/// Builds the FDM job through FdmSliceJob.Build, passing Intersect and Distances callbacks that use
/// the GPU while it works and fall back to the CPU per call. The lock is held for the whole build,
/// so other GPU operations wait until slicing finishes.
/// </summary>
public FdmJob BuildFdmSlice(Mesh[] meshes,PrinterProfile profile,PrintSettings settings,IProgress<int>? progress,CancellationToken ct)
{
    lock(gate)
    {
        if(disposed)throw new ObjectDisposedException(nameof(HybridComputeBackend));
        SliceBackend="CPU";
        // With the GPU disabled or cancellation already requested, Build gets no callbacks.
        if(!PreferGpu||ct.IsCancellationRequested)return FdmSliceJob.Build(meshes,profile,settings,progress,ct,null,null);
        bool usable=false;MemoryBuffer1D<float,Stride1D.Dense>? vb=null,db=null;MemoryBuffer1D<int,Stride1D.Dense>? fb=null;int faceCount=0;
        var layerFaces=new List<int>[0];double layerHeight=settings.Layer,maxZ=0;
        try
        {
            Initialize();
            if(accelerator==null)SliceBackend="CPU · kein GPU-Backend";
            if(accelerator!=null)
            {
                long vertexCount=meshes.Sum(m=>(long)m.Vertices.Length),faceTotal=meshes.Sum(m=>(long)m.Faces.Length);
                // Upload budget of 12 bytes per vertex and 32 per face, capped at 256 MiB.
                // Example: 1,000,000 vertices and 2,000,000 faces need 76,000,000 bytes and pass.
                if(faceTotal>0&&vertexCount*12+faceTotal*32<=256L*1024*1024)
                {
                    var vertices=new float[checked((int)vertexCount*3)];var faces=new int[checked((int)faceTotal*3)];int offset=0,written=0;
                    foreach(var mesh in meshes)
                    {
                        if(ct.IsCancellationRequested)return null!;
                        foreach(var p in mesh.Vertices){vertices[3*offset]=p.X;vertices[3*offset+1]=p.Y;vertices[3*offset+2]=p.Z;offset++;}
                        // bias is this mesh's first vertex in the merged array, so face indices
                        // stay valid after concatenation. Example: after a 100-vertex mesh, index
                        // 5 becomes 105.
                        int bias=offset-mesh.Vertices.Length;
                        foreach(var f in mesh.Faces){faces[3*written]=bias+f.A;faces[3*written+1]=bias+f.B;faces[3*written+2]=bias+f.C;written++;}
                    }
                    faceCount=written;
                    maxZ=meshes.Max(m=>m.Bounds().Max.Z);
                    // Rounds maxZ/layerHeight up, with 1e-6 absorbing float error: maxZ 10 at a
                    // 0.2 layer height gives 50 layers, not 51.
                    int layers=(int)Math.Ceiling(maxZ/layerHeight-1e-6);if(layers<=0||layers>100000)throw new InvalidOperationException("Ungültige Schichtzahl");
                    layerFaces=new List<int>[layers];for(int i=0;i<layers;i++)layerFaces[i]=new List<int>();
                    long entries=0;
                    for(int face=0;face<faceCount;face++)
                    {
                        if((face&1023)==0&&ct.IsCancellationRequested)return null!;
                        int z0=faces[face*3]*3+2,z1=faces[face*3+1]*3+2,z2=faces[face*3+2]*3+2;
                        double low=Math.Min(vertices[z0],Math.Min(vertices[z1],vertices[z2])),high=Math.Max(vertices[z0],Math.Max(vertices[z1],vertices[z2]));
                        // Candidate layers are widened by one on each side of the face's Z span;
                        // the exact test below decides membership.
                        int first=Math.Max(0,(int)Math.Floor(low/layerHeight)-1),last=Math.Min(layers-1,(int)Math.Floor(high/layerHeight)+1);
                        for(int index=first;index<=last;index++)
                        {
                            // The slicing height is the layer middle, clipped at maxZ. Example:
                            // layer 0.2, maxZ 10.1, index 50 gives localZ 10.0 and z 10.05. A face
                            // joins the layer when low<=z<high.
                            double localZ=index*layerHeight;double z=localZ+Math.Min(layerHeight,maxZ-localZ)*0.5;
                            if(low<=z&&high>z)
                            {
                                // Caps the face-layer index at 40 million entries; going past it
                                // throws, and slicing continues on the CPU.
                                if(++entries>40000000L)throw new InvalidOperationException("Schichtindex zu groß");
                                layerFaces[index].Add(face);
                            }
                        }
                    }
                    indexedSliceKernel??=accelerator.LoadAutoGroupedStreamKernel<Index1D,ArrayView<float>,ArrayView<int>,ArrayView<int>,double,ArrayView<float>>(SliceKernel);
                    // usable becomes true only after both buffers exist; they live until the
                    // finally block of this method.
                    vb=accelerator.Allocate1D(vertices);fb=accelerator.Allocate1D(faces);usable=true;
                }
                else SliceBackend="CPU · GPU-Speicherbudget";
            }
        }
        catch(Exception ex)
        {
            Diagnostic=ex.Message;SliceBackend="CPU · GPU-Rückfall";usable=false;
        }
        // Set once a distance field has come from the GPU, so later status strings mention it.
        bool gpuDistances=false;
        try
        {
            var distanceFallback=false;
            // Per-layer callback. The GPU handles only the exact mid-layer heights indexed above;
            // any other z, or an index outside the table, goes to LayerContours.Intersect.
            LayerSegment[]? Intersect(double z,CancellationToken token)
            {
                if(token.IsCancellationRequested)return null;
                if(usable)
                {
                    try
                    {
                        int index=(int)Math.Floor(z/layerHeight);
                        if(index<0||index>=layerFaces.Length)return LayerContours.Intersect(meshes,z,token);
                        double local=index*layerHeight,expected=local+Math.Min(layerHeight,maxZ-local)*0.5;
                        // Recomputes the same mid-layer height as the indexing loop; a difference
                        // over 1e-9 means no face list exists for this z.
                        if(Math.Abs(expected-z)>1e-9)return LayerContours.Intersect(meshes,z,token);
                        var list=layerFaces[index];if(list.Count==0)return Array.Empty<LayerSegment>();
                        // Five floats per candidate face: a found flag, then the segment's start
                        // and end xy, as SliceKernel writes them.
                        using var cb=accelerator!.Allocate1D(list.ToArray());using var output=accelerator.Allocate1D<float>(checked(list.Count*5));
                        indexedSliceKernel!(list.Count,vb!.View,fb!.View,cb.View,z,output.View);accelerator.Synchronize();
                        if(token.IsCancellationRequested)return null;
                        var raw=output.GetAsArray1D();
                        var segments=new List<LayerSegment>();
                        for(int i=0;i<list.Count;i++)
                        {
                            if((i&1023)==0&&token.IsCancellationRequested)return null;
                            int offset=i*5;if(raw[offset]==0)continue;
                            var start=new Vector2(raw[offset+1],raw[offset+2]);var end=new Vector2(raw[offset+3],raw[offset+4]);
                            if(!float.IsFinite(start.X)||!float.IsFinite(start.Y)||!float.IsFinite(end.X)||!float.IsFinite(end.Y))throw new InvalidOperationException("Ungültiges GPU-Schnittergebnis.");
                            // Zero-length segments are dropped.
                            if(start!=end)segments.Add(new LayerSegment(start,end));
                        }
                        SliceBackend=$"{accelerator.AcceleratorType} · Schichtschnitt{(gpuDistances?" + Wandabstände":"")} / CPU · Konturen und Bahnen{(distanceFallback?" · Abstände teilweise CPU":"")}";
                        return segments.ToArray();
                    }
                    catch(Exception ex)
                    {
                        // After one GPU failure usable stays false, so this layer, every later
                        // layer and Distances all use the CPU.
                        Diagnostic=ex.Message;usable=false;SliceBackend="CPU · GPU-Rückfall";
                    }
                }
                return LayerContours.Intersect(meshes,z,token);
            }
            // Callback for a signed distance field on an nx by ny grid starting at (x,y) with
            // spacing step; edges holds ax,ay,bx,by quadruples. A null result means no GPU field
            // for this call.
            float[]? Distances(float[] edges,float x,float y,float step,int nx,int ny,CancellationToken token)
            {
                if(token.IsCancellationRequested||!usable||distanceFallback)return null;
                try
                {
                    // Search radius is WallLoops+2 nozzle widths plus one step; samples farther
                    // from every edge report the radius. Example: 3 loops, nozzle 0.4, step 0.1
                    // gives 2.1.
                    var radius=(float)((settings.Effective().WallLoops+2)*settings.Nozzle+step);
                    var lists=new List<int>[ny];
                    for(int row=0;row<ny;row++)lists[row]=new List<int>();
                    // Buckets each edge into every row within radius of its y range. An edge
                    // spanning a row always lands in that row's bucket, which keeps the crossing
                    // count correct.
                    for(int edge=0;edge<edges.Length;edge+=4)
                    {
                        if(token.IsCancellationRequested)return null;
                        double from=(Math.Min(edges[edge+1],edges[edge+3])-radius-y)/step;
                        double to=(Math.Max(edges[edge+1],edges[edge+3])+radius-y)/step;
                        int first=Math.Max(0,(int)Math.Floor(from)),last=Math.Min(ny-1,(int)Math.Ceiling(to));
                        for(int row=first;row<=last;row++)lists[row].Add(edge);
                    }
                    // Row r's edges are indices[offsets[r]..offsets[r+1]); example counts 2,0,3
                    // give offsets 0,2,2,5.
                    int[] offsets=new int[ny+1];
                    for(int row=0;row<ny;row++)offsets[row+1]=checked(offsets[row]+lists[row].Count);
                    int[] indices=new int[offsets[ny]];
                    for(int row=0;row<ny;row++)lists[row].CopyTo(indices,offsets[row]);
                    if(indices.Length==0)return null;
                    rowDistanceKernel??=accelerator!.LoadAutoGroupedStreamKernel<Index1D,ArrayView<float>,ArrayView<int>,ArrayView<int>,float,float,float,int,float,ArrayView<float>>(RowDistanceKernel);
                    using var eb=accelerator!.Allocate1D(edges);using var ib=accelerator.Allocate1D(indices);using var ob=accelerator.Allocate1D(offsets);using var output=accelerator.Allocate1D<float>(checked(nx*ny));
                    rowDistanceKernel(nx*ny,eb.View,ib.View,ob.View,x,y,step,nx,radius,output.View);accelerator.Synchronize();
                    if(token.IsCancellationRequested)return null;
                    var result=output.GetAsArray1D();if(result.Any(v=>!float.IsFinite(v)))throw new InvalidOperationException("Ungültiges GPU-Abstandsfeld.");
                    gpuDistances=true;SliceBackend=$"{accelerator.AcceleratorType} · Schichtschnitt + Wandabstände / CPU · Konturen und Bahnen";
                    return result;
                }
                catch(Exception ex)
                {Diagnostic=ex.Message;distanceFallback=true;SliceBackend=$"{accelerator!.AcceleratorType} · Schichtschnitt / CPU · Wandabstände und Bahnen";return null;}
            }
            var job=FdmSliceJob.Build(meshes,profile,settings,progress,ct,Intersect,Distances);
            // A Build warning with this prefix switches the status to the CPU check-run label.
            if(job?.Warnings.Any(w=>w.StartsWith("Konturprüfung 0.23y: vollständiger CPU-Kontrolllauf",StringComparison.Ordinal))==true)SliceBackend="CPU · vollständiger Kontrolllauf";
            return job;
        }
        finally{db?.Dispose();fb?.Dispose();vb?.Dispose();}
    }
}
/// <summary>
/// One thread per grid sample, where row is sample/nx and column is sample%nx. best starts at
/// radius squared, which caps the result at radius. Each bucketed edge gives the squared distance
/// to the clamped projection on the segment and may toggle inside through an even-odd ray test
/// toward +x. The result is the distance, positive inside and negative outside.
/// </summary>
static void RowDistanceKernel(Index1D index,ArrayView<float> edges,ArrayView<int> indices,ArrayView<int> offsets,float x0,float y0,float step,int nx,float radius,ArrayView<float> dst)
{
    int sample=index.X;float x=x0+(sample%nx)*step,y=y0+(sample/nx)*step,best=radius*radius;bool inside=false;
    int row=sample/nx;
    for(var i=offsets[row];i<offsets[row+1];i++)
    {
        var a=indices[i];float ax=edges[a],ay=edges[a+1],bx=edges[a+2],by=edges[a+3];
        float vx=bx-ax,vy=by-ay,len=vx*vx+vy*vy;
        float t=len<=0f?0f:((x-ax)*vx+(y-ay)*vy)/len;
        t=t<0f?0f:(t>1f?1f:t);
        float dx=x-ax-t*vx,dy=y-ay-t*vy;
        float distance=dx*dx+dy*dy;
        if(distance<best)best=distance;
        // vy is divided by only when ay and by straddle y, so horizontal edges never reach the
        // division.
        if((ay>y)!=(by>y)&&x<ax+(y-ay)*vx/vy)inside=!inside;
    }
    dst[sample]=(inside?1f:-1f)*MathF.Sqrt(best);
}
/// <summary>
/// Intersects one candidate face with plane z: each edge with one end above z and one not gives a
/// point by linear interpolation in double precision, for example t=0.25 on an edge from z 0 to 2
/// at z 0.5. The flag is set only when exactly two edges cross. A face meeting the plane at one
/// vertex yields two equal points, which Intersect drops.
/// </summary>
static void SliceKernel(Index1D index,ArrayView<float> vertices,ArrayView<int> faces,ArrayView<int> candidates,double z,ArrayView<float> output)
{
    int face=candidates[index.X]*3,dst=index.X*5,found=0;
    float x0=0,y0=0,x1=0,y1=0;
    for(int e=0;e<3;e++)
    {
        int a=faces[face+e]*3,b=faces[face+(e+1)%3]*3;
        double az=vertices[a+2],bz=vertices[b+2];
        if(az>z!=bz>z)
        {
            double t=(z-az)/(bz-az);float x=(float)(vertices[a]+t*((double)vertices[b]-vertices[a])),y=(float)(vertices[a+1]+t*((double)vertices[b+1]-vertices[a+1]));
            if(found==0){x0=x;y0=y;}else{x1=x;y1=y;}found++;
        }
    }
    output[dst]=found==2?1:0;output[dst+1]=x0;output[dst+2]=y0;output[dst+3]=x1;output[dst+4]=y1;
}
}
