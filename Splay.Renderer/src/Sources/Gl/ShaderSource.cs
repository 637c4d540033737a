using Microsoft.Extensions.Logging;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl;

/// <summary>
/// Content source that renders GLSL fragment shaders
/// Supports standard uniforms: TIME, RENDERSIZE, and custom float/vec2/vec3/vec4/int uniforms
/// </summary>
public sealed class ShaderSource : IGlContentSource
{
    private readonly ILogger<ShaderSource> _logger;
    private readonly Channel<IContentSource> _stateChangedChannel = Channel.CreateUnbounded<IContentSource>();

    private double _animationTime;
    private uint _shaderProgram;
    /// <summary>
    /// Both handles are 0 until Initialize runs and are reset to 0 in DeInitialize, which uses 0 to
    /// mean "nothing to delete".
    /// </summary>
    private uint _vao; // Vertex array object for fullscreen quad
    private uint _vbo; // Vertex buffer object
    private IGLContext? _gl;
    private bool _isInitialized;
    
    // Cached uniform locations (set in CacheUniformLocations during Initialize)
    private int _timeUniformLocation = -1;
    private int _renderSizeUniformLocation = -1;
    /// <summary>
    /// Holds -1 for names the linked program does not expose, so missing uniforms are looked up
    /// only once and then skipped.
    /// </summary>
    private readonly Dictionary<string, int> _uniformLocationCache = new(); // Cache for custom uniforms

    /// <summary>
    /// Custom uniform values (overridden from defaults)
    /// Supports: float, Vector2, Vector3, Vector4, int
    /// </summary>
    public Dictionary<string, object> Uniforms { get; } = new();

    public ShaderSource(ILogger<ShaderSource>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ShaderSource>.Instance;
    }

    public required string Id { get; init; }
    public required string Name { get; init; }
    public SourceType Type => SourceType.Shader;
    public PipelineType PipelineType => PipelineType.OpenGl;
    public ChannelReader<IContentSource> StateChanged => _stateChangedChannel.Reader;

    /// <summary>
    /// Vertex shader GLSL source code
    /// </summary>
    public required string VertexShaderCode { get; init; }

    /// <summary>
    /// Fragment shader GLSL source code
    /// </summary>
    public required string FragmentShaderCode { get; init; }

    /// <summary>
    /// Compiles and links the GLSL shader program
    /// Must be called on GL thread
    /// </summary>
    public void Initialize(IGLContext gl)
    {
        ArgumentNullException.ThrowIfNull(gl);
        // A second call is ignored, so shaders are not recompiled; changing the GLSL requires
        // DeInitialize first.
        if (_isInitialized)
            return;

        _gl = gl;
        // Compilation comes before caching because uniform locations are only valid for a linked
        // program; if it throws, _isInitialized stays false.
        _shaderProgram = CompileShaderProgram(gl, VertexShaderCode, FragmentShaderCode);
        // Only keys present in Uniforms at this moment are cached here; keys added later are
        // resolved lazily in SetUniformCached.
        CacheUniformLocations(gl);
        CreateFullscreenQuad(gl);
        _isInitialized = true;
    }

    /// <summary>
    /// Cache uniform locations after shader compilation
    /// </summary>
    private void CacheUniformLocations(IGLContext gl)
    {
        _timeUniformLocation = gl.GetUniformLocation(_shaderProgram, "TIME");
        _renderSizeUniformLocation = gl.GetUniformLocation(_shaderProgram, "RENDERSIZE");

        // Cache custom uniform locations
        _uniformLocationCache.Clear();
        foreach (var key in Uniforms.Keys)
        {
            _uniformLocationCache[key] = gl.GetUniformLocation(_shaderProgram, key);
        }
    }

    /// <summary>
    /// Updates animation time
    /// </summary>
    public void Update(double deltaTime)
    {
        _animationTime += deltaTime;
        // Every frame queues a notification, since the shader output changes whenever time
        // advances.
        _stateChangedChannel.Writer.TryWrite(this);
    }

    /// <summary>
    /// Renders the shader into the provided framebuffer object
    /// Must be called on GL thread with valid FBO bound
    /// </summary>
    /// <param name="gl">GL context instance</param>
    /// <param name="fboHandle">Framebuffer object to render into</param>
    /// <param name="width">Framebuffer width</param>
    /// <param name="height">Framebuffer height</param>
    public void RenderToFbo(IGLContext gl, uint fboHandle, int width, int height)
    {
        if (!_isInitialized)
            throw new InvalidOperationException("ShaderSource must be initialized before rendering");

        // Bind target FBO
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, fboHandle);
        // The viewport must match the target size or the quad covers only part of the FBO; width
        // and height are cast to uint, so negatives wrap.
        gl.Viewport(0, 0, (uint)width, (uint)height);

        // Clear to black
        gl.ClearColor(0f, 0f, 0f, 1f);
        // Only the colour buffer is cleared; depth and stencil are not.
        gl.Clear((uint)ClearBufferMask.ColorBufferBit);

        // Use shader program
        gl.UseProgram(_shaderProgram);

        // Set standard uniforms using cached locations
        if (_timeUniformLocation >= 0)
            gl.Uniform1(_timeUniformLocation, (float)_animationTime);

        // RENDERSIZE receives the FBO dimensions each frame, so shaders adapt to resizing without
        // being reinitialized.
        if (_renderSizeUniformLocation >= 0)
            gl.Uniform2(_renderSizeUniformLocation, new Vector2(width, height));

        // Set custom uniforms using cached locations
        foreach (var (name, value) in Uniforms)
        {
            // Custom uniforms are applied after UseProgram because glUniform writes to the
            // currently bound program.
            SetUniformCached(gl, name, value);
        }

        // Draw fullscreen quad
        gl.BindVertexArray(_vao);
        // Six vertices equal two triangles built in CreateFullscreenQuad; changing the vertex
        // array requires changing this count.
        gl.DrawArrays(PrimitiveType.Triangles, 0, 6);
        gl.BindVertexArray(0);
    }

    /// <summary>
    /// Compiles vertex and fragment shaders and links into a program
    /// </summary>
    private uint CompileShaderProgram(IGLContext gl, string vertexSource, string fragmentSource)
    {
        // Compile vertex shader
        var vertexShader = gl.CreateShader(ShaderType.VertexShader);
        gl.ShaderSource(vertexShader, vertexSource);
        gl.CompileShader(vertexShader);
        
        gl.GetShader(vertexShader, ShaderParameterName.CompileStatus, out var vertexStatus);
        if (vertexStatus != (int)GLEnum.True)
        {
            var infoLog = gl.GetShaderInfoLog(vertexShader);
            gl.DeleteShader(vertexShader);
            throw new InvalidOperationException($"Vertex shader compilation failed: {infoLog}");
        }

        // Compile fragment shader
        var fragmentShader = gl.CreateShader(ShaderType.FragmentShader);
        gl.ShaderSource(fragmentShader, fragmentSource);
        gl.CompileShader(fragmentShader);
        
        gl.GetShader(fragmentShader, ShaderParameterName.CompileStatus, out var fragmentStatus);
        if (fragmentStatus != (int)GLEnum.True)
        {
            var infoLog = gl.GetShaderInfoLog(fragmentShader);
            // The already compiled vertex shader is deleted too, so a failed fragment compile
            // leaves no shader objects behind.
            gl.DeleteShader(vertexShader);
            gl.DeleteShader(fragmentShader);
            throw new InvalidOperationException($"Fragment shader compilation failed: {infoLog}");
        }

        // Link program
        var program = gl.CreateProgram();
        gl.AttachShader(program, vertexShader);
        gl.AttachShader(program, fragmentShader);
        gl.LinkProgram(program);

        gl.GetProgram(program, GLEnum.LinkStatus, out var linkStatus);
        if (linkStatus != (int)GLEnum.True)
        {
            var infoLog = gl.GetProgramInfoLog(program);
            // Both shaders and the program are deleted before throwing, so a link failure leaves
            // no GPU objects behind.
            gl.DeleteShader(vertexShader);
            gl.DeleteShader(fragmentShader);
            gl.DeleteProgram(program);
            throw new InvalidOperationException($"Shader program linking failed: {infoLog}");
        }

        // Cleanup shaders (no longer needed after linking)
        gl.DetachShader(program, vertexShader);
        gl.DetachShader(program, fragmentShader);
        gl.DeleteShader(vertexShader);
        gl.DeleteShader(fragmentShader);

        return program;
    }

    /// <summary>
    /// Creates a fullscreen quad for rendering
    /// Vertices are in NDC (Normalized Device Coordinates) from -1 to 1
    /// </summary>
    private unsafe void CreateFullscreenQuad(IGLContext gl)
    {
        // Fullscreen quad: two triangles covering NDC [-1, 1] x [-1, 1]
        float[] vertices = {
            // Position (x, y), UV (u, v)
            -1f, -1f,  0f, 0f,  // Bottom-left
             1f, -1f,  1f, 0f,  // Bottom-right
             1f,  1f,  1f, 1f,  // Top-right
            
            -1f, -1f,  0f, 0f,  // Bottom-left
             1f,  1f,  1f, 1f,  // Top-right
            -1f,  1f,  0f, 1f,  // Top-left
        };

        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);

        _vbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        
        fixed (float* v = vertices)
        {
            gl.BufferData(BufferTargetARB.ArrayBuffer, 
                         (nuint)(vertices.Length * sizeof(float)), 
                         v, 
                         BufferUsageARB.StaticDraw);
        }

        // Position attribute (location = 0)
        // The stride is 16 bytes (four floats per vertex); position takes the first two floats at
        // offset 0.
        gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(0);

        // UV attribute (location = 1)
        gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (void*)(2 * sizeof(float)));
        gl.EnableVertexAttribArray(1);

        // Unbinding the VAO keeps later buffer or attribute calls from modifying this quad's
        // state.
        gl.BindVertexArray(0);
    }

    /// <summary>
    /// Sets a uniform value using cached location
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetUniformCached(IGLContext gl, string name, object value)
    {
        // A cache miss also records -1, so an unknown name triggers at most one GL query per
        // initialization.
        if (!_uniformLocationCache.TryGetValue(name, out var location))
        {
            location = gl.GetUniformLocation(_shaderProgram, name);
            _uniformLocationCache[name] = location;
        }

        // -1 means the linked program has no active uniform of that name, usually because the
        // compiler removed it as unused; setting it would be pointless.
        if (location == -1)
            return;

        SetUniformValue(gl, location, value);
    }

    /// <summary>
    /// Sets a uniform value
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SetUniformValue(IGLContext gl, int location, object value)
    {
        // Values are matched by their boxed runtime type, so a double such as 1.0 does not match
        // float and throws; callers must store 1.0f.
        switch (value)
        {
            case float f:
                gl.Uniform1(location, f);
                break;
            case Vector2 v2:
                gl.Uniform2(location, v2);
                break;
            case Vector3 v3:
                gl.Uniform3(location, v3);
                break;
            case Vector4 v4:
                gl.Uniform4(location, v4);
                break;
            case int i:
                gl.Uniform1(location, i);
                break;
            default:
                throw new NotSupportedException($"Uniform type {value.GetType().Name} not supported");
        }
    }

    /// <summary>
    /// Deinitializes the shader source, freeing all GPU resources
    /// Must be called on the GL thread
    /// </summary>
    /// <param name="gl">GL context to use for cleanup (can be null if context already destroyed)</param>
    public void DeInitialize(IGLContext? gl)
    {
        if (!_isInitialized)
            return;

        // Deletion failures are logged, not rethrown, so teardown continues and the finally block
        // always clears state.
        try
        {
            if (gl != null)
            {
                // Delete shader program if it exists
                if (_shaderProgram != 0)
                {
                    gl.DeleteProgram(_shaderProgram);
                }

                // Delete vertex array object if it exists
                if (_vao != 0)
                {
                    gl.DeleteVertexArray(_vao);
                }

                // Delete vertex buffer object if it exists
                if (_vbo != 0)
                {
                    gl.DeleteBuffer(_vbo);
                }
            }
            else
            {
                // Log if DeInitialize called without a valid context
                _logger.LogWarning("DeInitialize called with null GL context for ShaderSource {ShaderName}. GPU resources may not be properly cleaned up", Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during ShaderSource DeInitialize for {ShaderName}", Name);
        }
        finally
        {
            // Handles and caches are reset even when gl was null or deletion failed, leaving the
            // object ready for a fresh Initialize.
            _shaderProgram = 0;
            _vao = 0;
            _vbo = 0;
            _isInitialized = false;
            _gl = null;
            // Reset cached uniform locations
            _timeUniformLocation = -1;
            _renderSizeUniformLocation = -1;
            _uniformLocationCache.Clear();
        }
    }

    public void Dispose()
    {
        if (_isInitialized)
        {
            // No GL context is available here, so GPU objects cannot be deleted; the flag is only
            // cleared so the warning appears once.
            _logger.LogWarning("ShaderSource {ShaderName} disposed without DeInitialize being called. This may leak GPU resources", Name);
            _isInitialized = false;
        }

        try
        {
            // Completing an already completed writer throws ChannelClosedException, so repeated
            // Dispose calls are tolerated.
            _stateChangedChannel.Writer.Complete();
        }
        catch (ChannelClosedException)
        {
        }
    }
}
