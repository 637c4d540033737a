using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;
using Splay.Renderer.Utils.Gl;

namespace Splay.Renderer.Composition.Effects;

/// <summary>
/// Base class for all composition GPU effects. Each effect owns a
/// <see cref="Shader"/> and renders itself into a framebuffer
/// via fullscreen quad.
/// </summary>
public abstract class Effect : IDisposable
{
    protected Shader _shader = null!;
    private static readonly float[] QuadVertices = new[]
    {
        -1f, -1f,
         1f, -1f,
        -1f,  1f,
         1f,  1f
    };

    /// <summary>
    /// The fragment shader source code. Subclasses must provide this.
    /// </summary>
    protected abstract string FragmentShaderSource { get; }

    /// <summary>
    /// Initialize the GL context, compile shader, prepare VBO.
    /// Must be called after the GL context is ready.
    /// </summary>
    public virtual unsafe void Initialize(IGLContext gl)
    {
        _gl = gl;
        _shader = new Shader(gl, StandardVertexShader, FragmentShaderSource);

        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);

        // The VBO is bound while the VAO is bound, so the VAO records the attribute setup. The
        // four corners are drawn as a triangle strip that covers clip space.
        _vbo = new BufferObject<float>(gl, QuadVertices, BufferTargetARB.ArrayBuffer);
        _vbo.Bind();
        // Attribute 0 matches aPos in StandardVertexShader. Each vertex is two floats with no
        // padding, so the stride is 8 bytes.
        gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(0);

        gl.BindVertexArray(0);

        // Uniform locations are cached here because a linked shader now exists; looking them up
        // before this point would fail.
        CacheUniformLocations();
        for (var i = 0; i < Palette.Length; i++)
            _uPalette[i] = _shader.GetUniformLocation($"uPalette[{i}]");
    }

    /// <summary>
    /// Cache uniform locations from the compiled shader.
    /// Called after Initialize. Subclasses override to cache their specific uniforms.
    /// </summary>
    protected virtual void CacheUniformLocations() { }

    /// <summary>
    /// Render this effect into the given FBO.
    /// </summary>
    /// <param name="gl">The GL context.</param>
    /// <param name="width">FBO width in pixels.</param>
    /// <param name="height">FBO height in pixels.</param>
    /// <param name="definition">The effect definition with evaluated properties.</param>
    /// <param name="time">Current time in seconds.</param>
    /// <param name="duration">Total duration in seconds.</param>
    /// <param name="loop">Whether the effect loops.</param>
    public void RenderToFbo(IGLContext gl, uint fboHandle, int width, int height, EffectDefinition definition,
        float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, fboHandle);
        gl.Viewport(0, 0, (uint)width, (uint)height);
        gl.ClearColor(0f, 0f, 0f, 0f);
        // Clearing to transparent black makes untouched pixels composite as nothing. The chase
        // shader writes premultiplied color (col * alpha).
        gl.Clear((uint)ClearBufferMask.ColorBufferBit);
        // Blending is turned off so the pass overwrites the buffer instead of mixing with the
        // cleared contents. The effect's alpha is kept for the compositor to use later.
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.DepthTest);

        Render(gl, width, height, definition, time, duration, loop, phase, cyclesPerLoop);
    }

    /// <summary>
    /// Perform the actual rendering. Subclasses must implement this.
    /// </summary>
    protected abstract void Render(IGLContext gl, int width, int height, EffectDefinition definition,
        float time, float duration, bool loop, float phase, int cyclesPerLoop);

    /// <summary>
    /// Update the effect's internal state (called once per frame before rendering).
    /// </summary>
    public virtual void UpdateState(double deltaTime) { }

    // --- Generic property accessor ---

    /// <summary>
    /// Get a property value evaluated at the given time, with a backward-compatible default.
    /// </summary>
    protected static float Eval(EffectDefinition def, string propName, float time, float duration, bool loop, float defaultValue = 0f) =>
        def.Properties.TryGetValue(propName, out var pv) ? KeyframeEvaluator.Evaluate(pv, time, duration, loop) : defaultValue;

    // --- Standard rendering helpers ---

    /// <summary>
    /// Bind shader and VAO. Call at the start of each Render().
    /// </summary>
    protected void BeginRender()
    {
        // This throws if Initialize was never run or Dispose has already cleared the shader.
        ArgumentNullException.ThrowIfNull(_shader);
        _shader.Use();
        _gl.BindVertexArray(_vao);
    }

    /// <summary>
    /// Set the four colours that the palette colour mode (Cycle) blends through. Call between
    /// BeginRender() and DrawQuad() in effects whose shader has uPalette.
    /// </summary>
    protected void SetPalette()
    {
        for (var i = 0; i < Palette.Length; i++)
            _shader.SetUniform(_uPalette[i], Palette[i]);
    }

    /// <summary>
    /// Draw the fullscreen quad. Call at the end of Render().
    /// </summary>
    protected void DrawQuad()
    {
        // Four strip vertices give two triangles covering the full viewport.
        _gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
    }

    public virtual void Dispose()
    {
        _shader?.Dispose();
        _vbo?.Dispose();
        // The VAO is deleted only if one was created and a context is still held. Zeroing it
        // afterwards makes a repeated Dispose harmless.
        if (_gl != null && _vao != 0)
        {
            _gl.DeleteVertexArray(_vao);
            _vao = 0;
        }
        _shader = null!;
        _vbo = null;
        _gl = null!;
    }

    /// <summary>
    /// Standard fullscreen quad vertex shader mapping [-1,1] to [0,1] UVs.
    /// </summary>
    protected const string StandardVertexShader = @"#version 330 core
layout (location = 0) in vec2 aPos;
out vec2 vUV;
void main() {
    vUV = aPos * 0.5 + 0.5;
    gl_Position = vec4(aPos, 0.0, 1.0);
}";

    /// <summary>The palette of the Cycle colour mode: red, green, blue, white.</summary>
    private static readonly Vector4[] Palette = [new(1, 0, 0, 1), new(0, 1, 0, 1), new(0, 0, 1, 1), new(1, 1, 1, 1)];

    private readonly int[] _uPalette = new int[Palette.Length];
    private BufferObject<float>? _vbo;
    private uint _vao;
    protected IGLContext _gl = null!;
}
