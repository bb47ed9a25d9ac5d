/*
 * Stand-in for OpenTK.GLWpfControl (GLWpfControl, GLWpfControlSettings), which no package registry
 * here serves. It holds only the members the creator's VBO renderer uses and creates no OpenGL
 * context: Start reports that no OpenGL surface is available, so the caller falls back to its own
 * WPF drawing.
 */
using System;
using System.Windows;

namespace OpenTK.Wpf;

public sealed class GLWpfControlSettings
{
    public int MajorVersion { get; set; } = 3;
    public int MinorVersion { get; set; } = 3;
    public bool RenderContinuously { get; set; } = true;
    public int Samples { get; set; }
}

public class GLWpfControl : FrameworkElement, IDisposable
{
    /// <summary>Raised once per frame while a GL context is current; never raised here.</summary>
    public event Action<TimeSpan>? Render;
    public int FrameBufferWidth => 0;
    public int FrameBufferHeight => 0;

    public void Start(GLWpfControlSettings settings) =>
        throw new InvalidOperationException("Keine OpenGL-Oberfläche verfügbar: GLWpfControl ist hier nur ein Platzhalter.");

    public void Dispose() => Render = null;
}
