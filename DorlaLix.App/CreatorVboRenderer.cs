/*
 * Shows an indexed triangle mesh through OpenGL 3.3 in a WPF surface. The mesh class creates its
 * GPU objects on the first draw, while the surface's context is current. It recomputes per-vertex
 * normals and re-uploads vertex data only when the mesh is marked changed. It draws shaded
 * triangles and can add blended edge lines on top. The renderer class starts the surface and draws
 * on each render event, using a camera callback for the view. It reports the driver name after the
 * first clean frame and stops drawing after the first exception, which it passes to the fault
 * callback.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using DorlaLix.Core;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Wpf;

namespace DorlaLix.App;

internal sealed class CreatorVboMesh
{
    /// <summary>
    /// Maps each compact vertex index to its index in the full position array; GPU buffers hold
    /// only these vertices.
    /// </summary>
    private readonly int[] visible;
    private readonly int[] triangles;
    private readonly int[] lines;
    /// <summary>
    /// Interleaved six floats per vertex: position xyz, then normal xyz, matching the 24-byte
    /// stride and 12-byte normal offset set in Initialize.
    /// </summary>
    private readonly float[] vertices;
    private readonly Vector3[] local;
    private readonly Vector3[] normal;
    private readonly bool dark;
    private Vector3[] positions;
    private int vao, vbo, triangleEbo, lineEbo, program;
    private int locEye, locForward, locRight, locUp, locScale, locDepth, locWire;
    /// <summary>
    /// dirty starts true so the first Draw always uploads vertex data.
    /// </summary>
    private bool initialized, dirty = true;

    public int UploadCount { get; private set; }
    public string RendererName { get; private set; } = "";

    public CreatorVboMesh(Vector3[] positions, int[] visible, Face[] faces,
        (int, int)[] edges, bool dark)
    {
        this.positions = positions;
        this.visible = visible;
        this.dark = dark;
        // Turns full-array indices into compact ones; with visible = [4, 7], remap[4] = 0 and
        // remap[7] = 1, and face and edge indices are rewritten through it.
        var remap = new int[positions.Length]; for (var a = 0; a < visible.Length; a++) remap[visible[a]] = a;
        triangles = faces.SelectMany(f => new[] { remap[f.A], remap[f.B], remap[f.C] }).ToArray();
        lines = edges.SelectMany(e => new[] { remap[e.Item1], remap[e.Item2] }).ToArray();
        local = new Vector3[visible.Length];
        normal = new Vector3[visible.Length];
        vertices = new float[visible.Length * 6];
    }

    /// <summary>
    /// Makes no GL calls, so it can run outside the GL context; the new array is read on the next
    /// Draw and must cover every index in visible.
    /// </summary>
    public void ChangeMesh(Vector3[] p) { positions = p; dirty = true; }

    /// <summary>
    /// Compiles one stage; on failure it deletes the shader and throws with the driver's info log.
    /// </summary>
    private static int Shader(ShaderType type, string source)
    {
        var s = GL.CreateShader(type);
        GL.ShaderSource(s, source); GL.CompileShader(s);
        GL.GetShader(s, ShaderParameter.CompileStatus, out var ok);
        if (ok == 0) { var log = GL.GetShaderInfoLog(s); GL.DeleteShader(s); throw new InvalidOperationException(log); }
        return s;
    }

    /// <summary>
    /// Needs a current GL context and runs once per lifetime, or again after Release.
    /// </summary>
    private void Initialize()
    {
        // The vertex stage projects into the camera basis with w = z. The depth pair from Draw
        // maps z = near to clip depth -1 and z = far to +1. For example, at z = near,
        // (near·(far+near) − 2·far·near)/(far−near) = −near, then divided by w = near.
        var vs = Shader(ShaderType.VertexShader, @"#version 330 core
layout(location=0) in vec3 position;
layout(location=1) in vec3 normal;
uniform vec3 eye, forward, right, up;
uniform vec2 scale, depth;
out vec3 n;
void main(){
 vec3 q=position-eye;
 float z=dot(q,forward);
 gl_Position=vec4(dot(q,right)*scale.x,dot(q,up)*scale.y,z*depth.x+depth.y,z);
 n=normal;
}");
        // Normals are flipped on back faces because culling is off. Brightness runs from 0.45 up
        // to 1.0, which is 0.45 + 0.41 + 0.14 when both lights align.
        var fs = Shader(ShaderType.FragmentShader, @"#version 330 core
in vec3 n;
uniform int wire;
out vec4 colour;
void main(){
 if(wire!=0){colour=vec4(0.10,0.16,0.20,0.72);return;}
 vec3 nn=normalize(n);
 if(!gl_FrontFacing)nn=-nn;
 float light=0.45+0.41*abs(dot(nn,normalize(vec3(-1.0,1.0,2.0))))+0.14*abs(dot(nn,normalize(vec3(1.0,-1.0,0.5))));
 colour=vec4(vec3(0.337,0.663,0.678)*light,1.0);
}");
        program = GL.CreateProgram(); GL.AttachShader(program, vs); GL.AttachShader(program, fs); GL.LinkProgram(program);
        // The shaders are already attached, so deleting them here only frees them when the program
        // goes.
        GL.DeleteShader(vs); GL.DeleteShader(fs);
        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var ok);
        if (ok == 0) throw new InvalidOperationException(GL.GetProgramInfoLog(program));
        locEye = GL.GetUniformLocation(program, "eye"); locForward = GL.GetUniformLocation(program, "forward");
        locRight = GL.GetUniformLocation(program, "right"); locUp = GL.GetUniformLocation(program, "up");
        locScale = GL.GetUniformLocation(program, "scale"); locDepth = GL.GetUniformLocation(program, "depth");
        locWire = GL.GetUniformLocation(program, "wire");
        vao = GL.GenVertexArray(); vbo = GL.GenBuffer(); triangleEbo = GL.GenBuffer(); lineEbo = GL.GenBuffer();
        GL.BindVertexArray(vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
        // Storage is allocated empty at its final size; Upload overwrites it with BufferSubData
        // because the vertex count never changes.
        GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
        GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 24, 0);
        GL.EnableVertexAttribArray(1); GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 24, 12);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, triangleEbo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, triangles.Length * sizeof(int), triangles, BufferUsageHint.StaticDraw);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, lineEbo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, lines.Length * sizeof(int), lines, BufferUsageHint.StaticDraw);
        // The name is only read here, so it stays empty until the first successful Initialize.
        GL.BindVertexArray(0); initialized = true; RendererName = GL.GetString(StringName.Renderer) ?? "OpenGL";
    }

    /// <summary>
    /// Builds smooth normals by summing raw face cross products. Their length is twice the triangle
    /// area, so larger triangles weigh more.
    /// </summary>
    private void Upload()
    {
        // Cleared first because the loop below adds to the previous upload's sums.
        Array.Clear(normal);
        for (var a = 0; a < visible.Length; a++) local[a] = positions[visible[a]];
        for (var t = 0; t < triangles.Length; t += 3)
        {
            var a = triangles[t]; var b = triangles[t + 1]; var c = triangles[t + 2];
            var v = Vector3.Cross(local[b] - local[a], local[c] - local[a]);
            normal[a] += v; normal[b] += v; normal[c] += v;
        }
        for (var a = 0; a < local.Length; a++)
        {
            var p = local[a]; var n = normal[a];
            // A vertex with no triangles, or whose face normals cancel, gets UnitZ instead of a
            // NaN from normalising a zero vector.
            n = n.LengthSquared() > 1e-20f ? Vector3.Normalize(n) : Vector3.UnitZ;
            var b = a * 6; vertices[b] = p.X; vertices[b + 1] = p.Y; vertices[b + 2] = p.Z;
            vertices[b + 3] = n.X; vertices[b + 4] = n.Y; vertices[b + 5] = n.Z;
        }
        GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
        GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, vertices.Length * sizeof(float), vertices);
        dirty = false; UploadCount++;
    }

    /// <summary>
    /// A zero-sized target returns before Initialize, so no GL objects are created for it.
    /// </summary>
    public void Draw(int w, int h, CreatorVboView c)
    {
        if (w <= 0 || h <= 0) return;
        if (!initialized) Initialize();
        if (dirty) Upload();
        GL.Viewport(0, 0, w, h);
        // Background is dark grey-blue or light grey according to the dark flag.
        GL.ClearColor(dark ? 0.176f : 0.882f, dark ? 0.2f : 0.906f, dark ? 0.243f : 0.929f, 1);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        GL.Enable(EnableCap.DepthTest); GL.DepthFunc(DepthFunction.Lequal); GL.DepthMask(true);
        GL.Disable(EnableCap.CullFace); GL.Disable(EnableCap.Blend);
        GL.UseProgram(program);
        GL.Uniform3(locEye, c.Eye.X, c.Eye.Y, c.Eye.Z); GL.Uniform3(locForward, c.Forward.X, c.Forward.Y, c.Forward.Z);
        GL.Uniform3(locRight, c.Right.X, c.Right.Y, c.Right.Z); GL.Uniform3(locUp, c.Up.X, c.Up.Y, c.Up.Z);
        GL.Uniform2(locScale, c.FocalX, c.FocalY);
        GL.Uniform2(locDepth, (c.Far + c.Near) / (c.Far - c.Near), -2 * c.Far * c.Near / (c.Far - c.Near));
        GL.BindVertexArray(vao);
        GL.Uniform1(locWire, 0);
        // Pushes filled triangles slightly back in depth so edge lines at the same depth still
        // pass the Lequal test and show.
        if (c.Wire) { GL.Enable(EnableCap.PolygonOffsetFill); GL.PolygonOffset(1, 1); }
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, triangleEbo);
        GL.DrawElements(PrimitiveType.Triangles, triangles.Length, DrawElementsType.UnsignedInt, 0);
        GL.Disable(EnableCap.PolygonOffsetFill);
        if (c.Wire)
        {
            GL.Uniform1(locWire, 1);
            GL.Enable(EnableCap.Blend); GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            // Lines test depth but do not write it, so overlapping translucent lines all blend.
            GL.DepthMask(false);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, lineEbo);
            GL.DrawElements(PrimitiveType.Lines, lines.Length, DrawElementsType.UnsignedInt, 0);
            GL.DepthMask(true); GL.Disable(EnableCap.Blend);
        }
        // Unbinds so later GL code in the shared context does not draw through this VAO or
        // program.
        GL.BindVertexArray(0); GL.UseProgram(0);
    }

    /// <summary>
    /// Needs the same context current; it resets the flags so a later Draw rebuilds everything and
    /// re-uploads.
    /// </summary>
    public void Release()
    {
        if (!initialized) return;
        GL.DeleteBuffer(vbo); GL.DeleteBuffer(triangleEbo); GL.DeleteBuffer(lineEbo);
        GL.DeleteVertexArray(vao); GL.DeleteProgram(program);
        initialized = false; dirty = true;
    }
}

internal sealed class CreatorVboRenderer : IDisposable
{
    private readonly CreatorVboMesh mesh;
    private readonly Func<CreatorVboView> camera;
    private readonly Action<string> ready;
    /// <summary>
    /// faulted stops all drawing after the first exception; announced limits the setup checks and
    /// the ready callback to the first good frame.
    /// </summary>
    private bool disposed, announced, faulted;

    public readonly SurfaceControl Surface = new();

    public CreatorVboRenderer(Vector3[] positions, int[] visible, Face[] faces,
        (int, int)[] edges, bool dark, Func<CreatorVboView> camera, Action<string> ready, Action<Exception> fault)
    {
        mesh = new CreatorVboMesh(positions, visible, faces, edges, dark);
        this.camera = camera; this.ready = ready; Surface.Fault = fault;
    }

    public void Start()
    {
        // Version 3.3 matches the shaders' #version 330. Without continuous rendering, frames come
        // only from InvalidateVisual, which Request triggers.
        Surface.Start(new GLWpfControlSettings { MajorVersion = 3, MinorVersion = 3,
            RenderContinuously = false, Samples = 0 });
        Surface.Render += Draw;
        Surface.InvalidateVisual();
    }

    public void ChangeMesh(Vector3[] p) { mesh.ChangeMesh(p); Request(); }
    public void Request() { if (!disposed) Surface.InvalidateVisual(); }

    private void Draw(TimeSpan _)
    {
        if (disposed || faulted) return;
        var w = Surface.FrameBufferWidth; var h = Surface.FrameBufferHeight;
        if (w <= 0 || h <= 0) return;
        try
        {
            // Checked only until the first clean frame, to catch a surface that could not create a
            // usable framebuffer.
            if (!announced && GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
                throw new InvalidOperationException("OpenGL/WPF framebuffer incomplete.");
            mesh.Draw(w, h, camera());
            if (!announced)
            {
                // Only the first frame's accumulated GL error is checked; any error counts as a
                // fault.
                var error = GL.GetError();
                if (error != ErrorCode.NoError) throw new InvalidOperationException("OpenGL: " + error);
                announced = true;
                ready(mesh.RendererName);
            }
        }
        catch (Exception e) { faulted = true; Surface.Fault?.Invoke(e); }
    }

    /// <summary>
    /// Detaches the handler and clears Fault before disposing the surface, so nothing is drawn or
    /// reported during or after disposal.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Surface.Render -= Draw;
        Surface.Fault = null;
        Surface.Dispose();
    }

    /// <summary>
    /// Catches exceptions from the base rendering, reports the first one and skips all later
    /// renders.
    /// </summary>
    internal sealed class SurfaceControl : GLWpfControl
    {
        public Action<Exception>? Fault;
        private bool failed;
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            if (failed) return;
            try { base.OnRender(dc); }
            catch (Exception e) { failed = true; Fault?.Invoke(e); }
        }
    }
}
