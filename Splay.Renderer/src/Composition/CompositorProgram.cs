/*
 * Blends one layer texture over a base texture into a target framebuffer by drawing a full-screen
 * quad through a fragment shader that picks one of four mix formulas. Initialize compiles the
 * shader, looks up its uniform locations and builds a vertex array holding the quad. Composite
 * needs that first and throws when the shader is missing. Each Composite call binds the base on
 * unit 0 and the layer on unit 1, sets mode and opacity, then draws. Dispose frees the shader,
 * buffer and vertex array and clears every reference, so Initialize can run again.
 */
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;
using Splay.Renderer.Utils.Gl;

namespace Splay.Renderer.Composition;

/// <summary>
/// Mixed-mode compositor shader for compositing effect layers.
/// Supports Override (alpha-over), Additive, HTP, and Mask blend modes.
/// </summary>
public sealed class CompositorProgram : IDisposable
{
    private Shader? _shader;
    private BufferObject<float>? _vbo;
    /// <summary>
    /// Zero means no vertex array exists, which Dispose checks before deleting.
    /// </summary>
    private uint _vao;
    private IGLContext? _gl;

    // Uniform locations
    private int _uBase, _uLayer, _uMixMode, _uOpacity;

    /// <summary>
    /// Maps clip-space corners to texture coordinates, e.g. aPos (-1,-1) gives vUV (0,0) and (1,1)
    /// gives (1,1), so the quad samples the whole texture.
    /// </summary>
    private const string VertexSource = """
        #version 330 core
        layout (location = 0) in vec2 aPos;
        out vec2 vUV;
        void main() {
            vUV = aPos * 0.5 + 0.5;
            gl_Position = vec4(aPos, 0.0, 1.0);
        }
        """;

    /// <summary>
    /// uMixMode receives the integer cast of MixMode; values 0, 1 and 2 pick their branches and any
    /// other value takes the mask branch. In override with layer alpha 1 and opacity 0.5, a is 0.5,
    /// so half of the base remains under half of the layer colour.
    /// </summary>
    private const string FragmentSource = """
        #version 330 core
        in vec2 vUV;
        out vec4 fragColor;
        uniform sampler2D uBase;
        uniform sampler2D uLayer;
        uniform int uMixMode;    // 0=Override, 1=Additive, 2=HTP, 3=Mask
        uniform float uOpacity;

        void main() {
            vec4 base_ = texture(uBase, vUV);
            vec4 layer = texture(uLayer, vUV);

            vec4 result;
            if (uMixMode == 0) {
                // Override (alpha-over; effects write premultiplied colour)
                float a = layer.a * uOpacity;
                result = base_ * (1.0 - a) + vec4(layer.rgb * uOpacity, a);
            } else if (uMixMode == 1) {
                // Additive
                result = min(base_ + layer * uOpacity, vec4(1.0));
            } else if (uMixMode == 2) {
                // HTP (highest takes precedence)
                vec4 scaled = layer * uOpacity;
                result = max(base_, scaled);
            } else {
                // Mask (multiply) — only attenuate where mask has content
                float maskStrength = layer.a * uOpacity;
                result = base_ * mix(vec4(1.0), layer, maskStrength);
            }
            fragColor = result;
        }
        """;

    /// <summary>
    /// Four corners ordered for a triangle strip, giving two triangles that cover the viewport.
    /// </summary>
    private static readonly float[] QuadVertices =
    [
        // x, y
        -1f, -1f,
         1f, -1f,
        -1f,  1f,
         1f,  1f
    ];

    public unsafe void Initialize(IGLContext gl)
    {
        _gl = gl;

        _shader = new Shader(gl, VertexSource, FragmentSource);
        _uBase = _shader.GetUniformLocation("uBase");
        _uLayer = _shader.GetUniformLocation("uLayer");
        _uMixMode = _shader.GetUniformLocation("uMixMode");
        _uOpacity = _shader.GetUniformLocation("uOpacity");

        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);

        _vbo = new BufferObject<float>(gl, QuadVertices, BufferTargetARB.ArrayBuffer);
        _vbo.Bind();
        // Attribute 0 reads two floats per vertex with an 8-byte stride from the bound buffer,
        // matching aPos.
        gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(0);

        // Unbinding keeps later vertex state changes out of this array.
        gl.BindVertexArray(0);
    }

    /// <summary>
    /// Composite layer texture onto base texture, writing result to target FBO.
    /// </summary>
    public void Composite(IGLContext gl, uint baseTex, uint layerTex, uint targetFbo,
        int width, int height, MixMode mixMode, float opacity)
    {
        ArgumentNullException.ThrowIfNull(_shader);

        gl.BindFramebuffer(FramebufferTarget.Framebuffer, targetFbo);
        gl.Viewport(0, 0, (uint)width, (uint)height);

        // The shader computes the mix itself, so fixed-function blending would combine the result
        // again with the target contents.
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.DepthTest);

        _shader.Use();

        // Bind base and layer on separate texture units (0 and 1).
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, baseTex);
        // Sampler uniforms take texture unit indices, not texture handles.
        _shader.SetUniform(_uBase, 0);

        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, layerTex);
        _shader.SetUniform(_uLayer, 1);

        _shader.SetUniform(_uMixMode, (int)mixMode);
        _shader.SetUniform(_uOpacity, opacity);

        gl.BindVertexArray(_vao);
        gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        gl.BindVertexArray(0);
    }

    public void Dispose()
    {
        _shader?.Dispose();
        _vbo?.Dispose();
        // A null context means Initialize never ran, so there is no array to delete.
        if (_gl is not null && _vao != 0)
        {
            _gl.DeleteVertexArray(_vao);
            _vao = 0;
        }
        _shader = null;
        _vbo = null;
        _gl = null;
    }
}
