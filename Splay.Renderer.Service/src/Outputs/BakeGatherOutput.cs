using System.Threading.Channels;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Core;
using Splay.Renderer.Models;
using Splay.Renderer.Utils;
using Gl = Silk.NET.OpenGL;

namespace Splay.Renderer.Service;

/// <summary>
/// Gathers the canvas colour at every LED point while the canvas bakes: each rendered frame yields
/// one RGB24 item on <see cref="BakeReader"/>, three bytes per point in the points' order. The
/// gather runs on the GPU: one point is drawn per LED into a small target, its colour fetched from
/// the canvas texture, and only that target is read back.
/// </summary>
public sealed class BakeGatherOutput(string id, int width, int height) : IOutputTarget
{
    /// <summary>Gather target rows are at most this wide.</summary>
    private const int MaxGatherWidth = 1024;

    private const string VertexSource = """
        #version 330 core
        layout (location = 0) in vec2 aPoint; // LED position, normalized, Y from the top
        uniform sampler2D uCanvas;
        uniform vec2 uGatherSize;
        flat out vec3 vColor;
        void main() {
            ivec2 size = textureSize(uCanvas, 0);
            ivec2 fromTop = clamp(ivec2(aPoint * vec2(size)), ivec2(0), size - 1);
            vColor = texelFetch(uCanvas, ivec2(fromTop.x, size.y - 1 - fromTop.y), 0).rgb;
            int columns = int(uGatherSize.x);
            vec2 slot = vec2(gl_VertexID % columns, gl_VertexID / columns);
            gl_Position = vec4((slot + 0.5) / uGatherSize * 2.0 - 1.0, 0.0, 1.0);
        }
        """;

    private const string FragmentSource = """
        #version 330 core
        flat in vec3 vColor;
        out vec4 fragColor;
        void main() { fragColor = vec4(vColor, 1.0); }
        """;

    private readonly Channel<byte[]> _frames = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

    private List<LedPoint> _points = [];
    private CanvasRenderState? _canvas;
    private volatile bool _baking;

    private IGLContext? _gl;
    private Shader? _shader;
    private uint _vao, _vbo, _fbo, _texture;
    private int _gatherWidth, _gatherHeight;
    private int _canvasLocation, _gatherSizeLocation;
    private byte[] _rgba = [];

    public string Id { get; } = id;
    public OutputType Type => OutputType.LedMapping;
    public bool IsActive => true;
    public bool IsVisible => false;
    public int Priority => 0;
    public int RequestedWidth { get; } = width;
    public int RequestedHeight { get; } = height;

    /// <summary>One RGB24 frame of the LED colours per baked frame; completed by EndBake.</summary>
    public ChannelReader<byte[]> BakeReader => _frames.Reader;

    public void SetLedPoints(List<LedPoint> points) => _points = points;

    public void SetCanvasState(CanvasRenderState canvas) => _canvas = canvas;

    /// <summary>
    /// Lays out the gather target for the points; the GL objects themselves are made on the
    /// render thread with the first gathered frame.
    /// </summary>
    public void Initialize()
    {
        _gatherWidth = Math.Clamp(_points.Count, 1, MaxGatherWidth);
        _gatherHeight = Math.Max(1, (_points.Count + _gatherWidth - 1) / _gatherWidth);
        _rgba = new byte[_gatherWidth * _gatherHeight * 4];
    }

    public void BeginBake() => _baking = true;

    public void EndBake()
    {
        _baking = false;
        _frames.Writer.TryComplete();
    }

    private bool Gathering => _baking && _canvas is { IsBaking: true } && _points.Count > 0;

    public unsafe void ConsumeGlFbo(IGLContext gl, uint fboHandle, int width, int height)
    {
        if (!Gathering)
            return;
        if (_shader is null)
            CreateGatherTarget(gl);

        gl.BindFramebuffer(Gl.FramebufferTarget.Framebuffer, _fbo);
        gl.Viewport(0, 0, (uint)_gatherWidth, (uint)_gatherHeight);
        gl.Disable(Gl.EnableCap.Blend);
        gl.Disable(Gl.EnableCap.DepthTest);
        _shader!.Use();
        gl.ActiveTexture(Gl.TextureUnit.Texture0);
        gl.BindTexture(Gl.TextureTarget.Texture2D, _canvas!.ColorTexture);
        _shader.SetUniform(_canvasLocation, 0);
        _shader.SetUniform(_gatherSizeLocation, new System.Numerics.Vector2(_gatherWidth, _gatherHeight));
        gl.BindVertexArray(_vao);
        gl.DrawArrays(Gl.PrimitiveType.Points, 0, (uint)_points.Count);
        gl.BindVertexArray(0);

        gl.BindFramebuffer(Gl.FramebufferTarget.ReadFramebuffer, _fbo);
        fixed (byte* p = _rgba)
            gl.ReadPixels(0, 0, (uint)_gatherWidth, (uint)_gatherHeight, Gl.PixelFormat.Rgba, Gl.PixelType.UnsignedByte, p);

        var rgb = new byte[_points.Count * 3];
        CopyRgb24To(rgb);
        _frames.Writer.TryWrite(rgb);
    }

    /// <summary>For pixel sources: the frame is sampled on the CPU, rows top first.</summary>
    public void ConsumePixels(PixelFrame frame)
    {
        if (!Gathering || frame.Width == 0 || frame.Height == 0)
            return;

        var rgb = new byte[_points.Count * 3];
        for (var i = 0; i < _points.Count; i++)
        {
            var x = Math.Clamp((int)(_points[i].X * frame.Width), 0, frame.Width - 1);
            var y = Math.Clamp((int)(_points[i].Y * frame.Height), 0, frame.Height - 1);
            (rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2], _) = frame.GetPixel(x, y);
        }
        _frames.Writer.TryWrite(rgb);
    }

    /// <summary>The gathered colours of the last frame, RGB24 in the points' order.</summary>
    private void CopyRgb24To(byte[] destination) =>
        PixelFormatUtils.ConvertRgbaToRgb(_rgba.AsSpan(0, _points.Count * 4), destination);

    private unsafe void CreateGatherTarget(IGLContext gl)
    {
        _gl = gl;
        _shader = new Shader(gl, VertexSource, FragmentSource);
        _canvasLocation = _shader.GetUniformLocation("uCanvas");
        _gatherSizeLocation = _shader.GetUniformLocation("uGatherSize");

        var positions = _points.SelectMany(p => new[] { (float)p.X, (float)p.Y }).ToArray();
        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);
        _vbo = gl.GenBuffer();
        gl.BindBuffer(Gl.BufferTargetARB.ArrayBuffer, _vbo);
        fixed (float* data = positions)
            gl.BufferData(Gl.BufferTargetARB.ArrayBuffer, (nuint)(positions.Length * sizeof(float)), data, Gl.BufferUsageARB.StaticDraw);
        gl.VertexAttribPointer(0, 2, Gl.VertexAttribPointerType.Float, false, 2 * sizeof(float), null);
        gl.EnableVertexAttribArray(0);
        gl.BindVertexArray(0);

        _fbo = gl.GenFramebuffer();
        gl.BindFramebuffer(Gl.FramebufferTarget.Framebuffer, _fbo);
        _texture = gl.GenTexture();
        gl.BindTexture(Gl.TextureTarget.Texture2D, _texture);
        gl.TexImage2D(Gl.TextureTarget.Texture2D, 0, (int)Gl.InternalFormat.Rgba8, (uint)_gatherWidth, (uint)_gatherHeight, 0,
            Gl.PixelFormat.Rgba, Gl.PixelType.UnsignedByte, null);
        gl.FramebufferTexture2D(Gl.FramebufferTarget.Framebuffer, Gl.FramebufferAttachment.ColorAttachment0,
            Gl.TextureTarget.Texture2D, _texture, 0);
        if (gl.CheckFramebufferStatus(Gl.FramebufferTarget.Framebuffer) != Gl.GLEnum.FramebufferComplete)
            throw new InvalidOperationException("Bake gather FBO incomplete");
    }

    /// <summary>Frees the gather target; runs on the render thread.</summary>
    public void Dispose()
    {
        _frames.Writer.TryComplete();
        if (_gl is null)
            return;
        _shader?.Dispose();
        _gl.DeleteVertexArray(_vao);
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteFramebuffer(_fbo);
        _gl.DeleteTexture(_texture);
        _shader = null;
        _gl = null;
    }
}
