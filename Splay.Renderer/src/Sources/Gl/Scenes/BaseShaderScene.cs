using System.Numerics;
using System.Threading.Channels;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using Splay.Renderer.Utils.Gl;

namespace Splay.Renderer.Sources.Gl.Scenes
{
    /// <summary>
    /// Base class for simple full-screen shader scenes
    /// Handles common VAO/VBO setup and rendering pipeline
    /// </summary>
    public abstract class BaseShaderScene : ISilkNetOpenGlScene, IGlContentSource
    {
        /// <summary>
        /// The vertex shader is shared by every scene; its output names must match the inputs each
        /// fragment shader declares.
        /// </summary>
        private const string StandardVertexShader = @"
#version 330 core
layout (location = 0) in vec4 VERTEXDATA;

uniform vec2 RENDERSIZE;
uniform vec2 ASPECT_RATIO;  // Pre-computed: (min(1, w/h), min(1, h/w))
out vec2 isf_FragNormCoord;
out vec2 isf_AspectCoord;   // Aspect-corrected, centered coordinates (-0.5 to 0.5 range, corrected for aspect)
out vec4 isf_Position;

void main()
{
    gl_Position = VERTEXDATA;
    isf_Position = gl_Position;
    isf_FragNormCoord = vec2((gl_Position.x+1.0)/2.0, (gl_Position.y+1.0)/2.0);
    // Pre-compute aspect-corrected centered coordinates in vertex shader (runs 4x vs millions in fragment)
    isf_AspectCoord = (isf_FragNormCoord - 0.5) * ASPECT_RATIO;
}";

        // Full-screen quad vertices (NDC)
        private static readonly float[] StandardQuadVertices =
        {
            -1.0f, -1.0f, 0.0f, // Bottom Left
             1.0f, -1.0f, 0.0f, // Bottom Right
            -1.0f,  1.0f, 0.0f, // Top Left
             1.0f,  1.0f, 0.0f  // Top Right
        };

        /// <summary>
        /// Two triangles sharing the diagonal 1–2 cover the full quad; DrawQuad draws exactly these
        /// six indices.
        /// </summary>
        private static readonly uint[] StandardQuadIndices =
        {
            0, 1, 2,
            1, 3, 2
        };

        protected IGLContext? _gl;
        protected BufferObject<float>? _vbo;
        protected VertexArrayObject<float, uint>? _vao;
        protected Shader? _shader;
        protected double _elapsedTime;

        // Cached aspect ratio, recomputed only when the render size changes
        private int _lastWidth;
        private int _lastHeight;
        /// <summary>
        /// Width and height start at zero, so the first SetBaseUniforms call always computes the
        /// ratio.
        /// </summary>
        private Vector2 _cachedAspectRatio;

        /// <summary>
        /// -1 marks a uniform the compiled program does not use; setting it is skipped.
        /// </summary>
        private int _aspectRatioLocation = -1;
        private int _renderSizeLocation = -1;

        protected abstract string FragmentShaderSource { get; }
        public abstract SceneType Scene { get; }
        public abstract IEnumerable<OpenGlSceneParameter> Parameters { get; }
        public abstract void Render(IGLContext gl, int width, int height);
        public required string Id { get; init; }
        public required string Name { get; init; }
        public SourceType Type => SourceType.Shader;
        public virtual double ElapsedTime
        {
            get => _elapsedTime;
            set => _elapsedTime = value;
        }
        
        // Channel for state changes
        private readonly Channel<IContentSource> _stateChangedChannel;
        /// <summary>
        /// Receives this scene on every Update and every UpdateWithPhase; readers see repeated
        /// entries, not a count.
        /// </summary>
        public ChannelReader<IContentSource> StateChanged => _stateChangedChannel.Reader;

        protected BaseShaderScene()
        {
            // Unbounded, so writes never fail while open; nothing is dropped if readers fall
            // behind. Continuations run asynchronously so the render thread never runs reader code
            // inline.
            _stateChangedChannel = Channel.CreateUnbounded<IContentSource>(new UnboundedChannelOptions
            {
                SingleWriter = true,
                SingleReader = false,
                AllowSynchronousContinuations = false
            });
        }

        public virtual void Initialize(IGLContext gl)
        {
            ArgumentNullException.ThrowIfNull(gl);
            _gl = gl;

            // Setup geometry
            _vbo = new BufferObject<float>(gl, StandardQuadVertices, BufferTargetARB.ArrayBuffer);
            // The index buffer is created inline and not kept in a field, so DeInitialize does not
            // dispose it here.
            _vao = new VertexArrayObject<float, uint>(gl, _vbo, 
                new BufferObject<uint>(gl, StandardQuadIndices, BufferTargetARB.ElementArrayBuffer));
            // Attribute 0 reads three floats per vertex with a stride of three, matching the
            // vertex array layout.
            _vao.VertexAttributePointer(0, 3, VertexAttribPointerType.Float, 3, 0);

            // Compile shaders
            _shader = new Shader(gl, StandardVertexShader, FragmentShaderSource);

            // Cache base uniform locations
            _aspectRatioLocation = _shader.GetUniformLocation("ASPECT_RATIO");
            // Base uniforms are looked up before derived ones so derived CacheUniformLocations can
            // rely on _shader being set.
            _renderSizeLocation = _shader.GetUniformLocation("RENDERSIZE");

            // Cache uniform locations for performance
            // Must be after shader compilation.
            CacheUniformLocations();

            // Allow derived classes to do additional initialization
            OnInitialized();
        }

        /// <summary>
        /// Release OpenGL resources to prevent memory leaks when scenes are disposed
        /// </summary>
        public virtual void DeInitialize(IGLContext gl)
        {
            // Every field is nulled after disposal, so calling this twice is harmless and Render
            // afterwards throws on the null checks.
            _vbo?.Dispose();
            _vao?.Dispose();
            _shader?.Dispose();

            _vbo = null;
            _vao = null;
            _shader = null;
            _gl = null;
        }

        /// <summary>
        /// Override to cache shader uniform locations for performance.
        /// Called after shader compilation and before OnInitialized.
        /// </summary>
        protected virtual void CacheUniformLocations()
        {
            // Derived classes override this to cache uniforms
        }

        /// <summary>
        /// Override to perform additional initialization after shader compilation
        /// Called after uniform locations are cached
        /// </summary>
        protected virtual void OnInitialized()
        {
            // Derived classes can override this
        }

        public virtual void Update(double deltaTime)
        {
            // Base time always advances by real seconds, independent of any speed parameter a
            // scene applies in UpdateState.
            _elapsedTime += deltaTime;
            
            // Scenes with time-varying animations implement IStatefulScene to update their state
            (this as IStatefulScene)?.UpdateState(deltaTime);
            
            // Signal that this scene's rendered content has changed
            _stateChangedChannel.Writer.TryWrite(this);
        }

        public void RenderToFbo(IGLContext gl, uint fboHandle, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(gl);

            // Binding the framebuffer and viewport here means Render itself never changes the
            // target.
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, fboHandle);
            gl.Viewport(0, 0, (uint)width, (uint)height);
            Render(gl, width, height);
        }

        protected void BeginRender()
        {
            ArgumentNullException.ThrowIfNull(_shader);
            ArgumentNullException.ThrowIfNull(_vao);

            _shader.Use();
            _vao.Bind();
        }

        protected void SetBaseUniforms(int width, int height)
        {
            ArgumentNullException.ThrowIfNull(_shader);

            // Set RENDERSIZE if shader uses it
            if (_renderSizeLocation >= 0)
            {
                _shader.SetUniform(_renderSizeLocation, new Vector2(width, height));
            }

            // Recompute aspect ratio only when the size changes
            if (width != _lastWidth || height != _lastHeight)
            {
                _lastWidth = width;
                _lastHeight = height;
                // The longer side maps to 1; for 1920x1080 the ratio is (1, 0.5625).
                if (width >= height)
                {
                    _cachedAspectRatio = new Vector2(1f, (float)height / width);
                }
                else
                {
                    _cachedAspectRatio = new Vector2((float)width / height, 1f);
                }
            }

            if (_aspectRatioLocation >= 0)
            {
                _shader.SetUniform(_aspectRatioLocation, _cachedAspectRatio);
            }
        }

        protected unsafe void DrawQuad(IGLContext gl)
        {
            ArgumentNullException.ThrowIfNull(gl);

            gl.DrawElements(PrimitiveType.Triangles, (uint)StandardQuadIndices.Length,
                DrawElementsType.UnsignedInt, (void*)0);
        }

        public virtual void ApplyParameters(IReadOnlyDictionary<string, byte> parameterValues)
        {
            // An empty dictionary leaves every parameter unchanged; names not found are skipped,
            // so a partial update only touches matching parameters.
            if (parameterValues.Count == 0) return;

            foreach (var param in Parameters)
            {
                if (parameterValues.TryGetValue(param.Name, out var value))
                {
                    param.Value = value;
                }
            }
        }

        /// <summary>
        /// Updates the scene with phase-based animation values for seamless looping
        /// </summary>
        /// <param name="phase">Current animation phase (0.0 to 1.0)</param>
        /// <param name="cyclesPerLoop">Number of complete cycles within the loop</param>
        public void UpdateWithPhase(float phase, int cyclesPerLoop)
        {
            // Check if this scene supports phase-based animation
            if (this is IPhaseLoopable phaseLoopable)
            {
                // Set the phase and cycles on the phase-loopable scene
                phaseLoopable.SetPhase(phase, cyclesPerLoop);
            }

            // Signal that this scene's rendered content has changed
            _stateChangedChannel.Writer.TryWrite(this);
        }

        /// <summary>
        /// Only completes the channel; GL resources are released by DeInitialize, which needs a
        /// context.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Complete throws if already completed, so a second Dispose is caught rather than
                // propagated.
                _stateChangedChannel.Writer.Complete();
            }
            catch (ChannelClosedException)
            {
                // Channel may already be closed (e.g., disposed multiple times).
            }

            GC.SuppressFinalize(this);
        }
    }
}
