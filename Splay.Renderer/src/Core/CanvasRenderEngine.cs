using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using Splay.Renderer.Sources.Gl.Scenes;

namespace Splay.Renderer.Core;

/// <summary>
/// Core rendering engine that manages a dynamic list of canvases.
/// Each canvas has its own FBO, source, and outputs - all shared across one GL context.
/// </summary>
public sealed class CanvasRenderEngine : IDisposable
{
    private const int DefaultTargetFps = 60;

    private readonly object _initLock = new();
    private readonly ILogger<CanvasRenderEngine> _logger;

    // Canvas management
    private readonly List<CanvasRenderState> _canvases = new();
    private readonly Lock _canvasLock = new();

    // Cached canvas snapshot - avoids ToArray() on every frame (major GC pressure reduction)
    private CanvasRenderState[] _cachedCanvasSnapshot = Array.Empty<CanvasRenderState>();
    /// <summary>
    /// Read outside the lock in GetCanvasSnapshot. It is only cleared after a fresh copy has been
    /// stored.
    /// </summary>
    private volatile bool _canvasSnapshotDirty = true;

    // Render thread
    private readonly ConcurrentQueue<Action> _pendingCommands = new();

    // Window & GL context
    private IWindow? _window;
    private GL? _silkGl;
    private IGLContext? _glContext;
    private bool _isInitialized;
    private int _targetFps = DefaultTargetFps;

    // Render loop state
    private Thread? _renderThread;
    private CancellationTokenSource? _cts;
    private long _frameCount;

    // Track initialized sources (avoid re-initializing)
    private readonly HashSet<IContentSource> _initializedSources = new();

    // Per-frame callback (called before rendering, useful for updating LED sources)
    private Action? _onFrameCallback;
    private readonly LedMergeEngine _mergeEngine;

    // Reusable collections to reduce per-frame GC pressure
    private readonly HashSet<LedPoint> _ledPointsWorkingSet = new(1024);
    private LedPoint[] _cachedLedPoints = Array.Empty<LedPoint>();
    private int _cachedLedPointsVersion = -1;

    public CanvasRenderEngine(
        ILogger<CanvasRenderEngine>? logger = null)
    {
        _logger = logger ?? NullLogger<CanvasRenderEngine>.Instance;
        _mergeEngine = new LedMergeEngine();
    }

    public LedMergeEngine MergeEngine => _mergeEngine;

    public bool IsRunning => _renderThread?.IsAlive == true;

    /// <summary>
    /// Queue an action to be executed on the render thread (GL context).
    /// </summary>
    public void QueueOnRenderThread(Action action)
    {
        _pendingCommands.Enqueue(action);
    }

    public Action? OnFrameCallback
    {
        set => _onFrameCallback = value;
    }

    public int CanvasCount
    {
        get { using (_canvasLock.EnterScope()) return _canvases.Count; }
    }

    /// <summary>
    /// Initializes the headless GL context and FBO.
    /// Must be called before adding canvases.
    /// </summary>
    public void Initialize()
    {
        lock (_initLock)
        {
            // Repeated calls return here without creating a second window or context.
            if (_isInitialized)
                return;

            // On macOS, disable menu bar creation before GLFW init
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                try
                {
                    glfwInitHint(0x51002, 0); // GLFW_COCOA_MENUBAR = false
                    Console.WriteLine("Set GLFW_COCOA_MENUBAR=false before glfwInit");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Warning: glfwInitHint failed: {ex.Message}");
                }
            }

            // The 1x1 hidden window exists only to own a GL context. VSync is off because frame
            // pacing comes from the sleep in the render loop.
            var options = WindowOptions.Default with
            {
                Size = new Silk.NET.Maths.Vector2D<int>(1, 1),
                IsVisible = false,
                VSync = false,
                // macOS requires OpenGL 4.1 Core; Windows/Linux use 3.3
                API = new GraphicsAPI(
                    ContextAPI.OpenGL,
                    ContextProfile.Core,
                    ContextFlags.ForwardCompatible,
                    RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                        ? new APIVersion(4, 1)
                        : new APIVersion(3, 3)),
            };

            _window = Window.Create(options);
            _window.Initialize();

            _silkGl = GL.GetApi(_window);
            _glContext = new GLContext(_silkGl);

            _window.GLContext?.Clear();

            _isInitialized = true;
        }
    }

    /// <summary>
    /// Adds a canvas to the render engine. Creates dedicated FBO for the canvas.
    /// </summary>
    public Task<CanvasRenderState> AddCanvasAsync(string id, string name, RenderConfiguration config)
    {
        var tcs = new TaskCompletionSource<CanvasRenderState>();

        // All GL work goes through this queue because the context is only current on the render
        // thread. The returned task completes only once the loop drains the queue, so it stays
        // pending until Start has run.
        _pendingCommands.Enqueue(() =>
        {
            try
            {
                var canvas = new CanvasRenderState
                {
                    Id = id,
                    Name = name,
                    Configuration = config,
                };

                CreateCanvasFbo(canvas);

                // The FBO is built before the canvas is listed, so the next snapshot never holds a
                // canvas without a framebuffer.
                using (_canvasLock.EnterScope())
                {
                    _canvases.Add(canvas);
                    _canvasSnapshotDirty = true; // Invalidate cache
                }

                _logger.LogInformation("CanvasRenderEngine: Added canvas '{CanvasName}' with FBO {Fbo}", name, canvas.Fbo);
                tcs.SetResult(canvas);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CanvasRenderEngine: Failed to add canvas '{CanvasName}'", name);
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Removes a canvas from the render engine. Destroys the canvas's FBO.
    /// </summary>
    public Task RemoveCanvasAsync(CanvasRenderState canvas)
    {
        var tcs = new TaskCompletionSource();

        _pendingCommands.Enqueue(() =>
        {
            try
            {
                bool removed;
                using (_canvasLock.EnterScope())
                {
                    removed = _canvases.Remove(canvas);
                    if (removed) _canvasSnapshotDirty = true;
                }

                // The FBO is destroyed only if the canvas was actually in the list.
                if (removed)
                    DestroyCanvasFbo(canvas);

                _logger.LogInformation("CanvasRenderEngine: Removed canvas '{CanvasName}'", canvas.Name);
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CanvasRenderEngine: Failed to remove canvas '{CanvasName}'", canvas.Name);
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Resizes a canvas by recreating its FBO with new dimensions.
    /// </summary>
    public Task ResizeCanvasAsync(CanvasRenderState canvas, RenderConfiguration newConfig)
    {
        var tcs = new TaskCompletionSource();

        _pendingCommands.Enqueue(() =>
        {
            try
            {
                // When the size is unchanged, no GL work is needed. The new configuration is still
                // applied in queue order, so a resize queued before it cannot overtake it.
                if (canvas.Configuration.Width == newConfig.Width &&
                    canvas.Configuration.Height == newConfig.Height)
                {
                    canvas.Configuration = newConfig;
                    tcs.SetResult();
                    return;
                }

                // The old handles are freed before the configuration changes, and CreateCanvasFbo
                // then reads the new width and height. If creation throws, the canvas is left with
                // zero handles.
                DestroyCanvasFbo(canvas);
                canvas.Configuration = newConfig;
                CreateCanvasFbo(canvas);

                _logger.LogInformation("CanvasRenderEngine: Resized canvas '{CanvasName}' to {Width}x{Height}",
                    canvas.Name, newConfig.Width, newConfig.Height);
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CanvasRenderEngine: Failed to resize canvas '{CanvasName}'", canvas.Name);
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Replaces the source of a canvas.
    /// Disposes the old source and queues the new one for GL resource initialization
    /// on the render thread. The old source is disposed on the render thread to
    /// avoid GL state conflicts.
    /// </summary>
    public Task QueueSourceChangeAsync(CanvasRenderState canvas, IContentSource newSource)
    {
        var tcs = new TaskCompletionSource();

        _pendingCommands.Enqueue(() =>
        {
            try
            {
                // The old source is always dropped from the initialized set, even when it is the
                // same instance as the new one. A reassigned source is therefore initialized again
                // on the next frame, while only a different instance is disposed.
                var oldSource = canvas.Source;

                // Swap source first so render thread picks up new source
                canvas.Source = newSource;

                // Remove old source from initialized set
                if (oldSource is not null)
                    _initializedSources.Remove(oldSource);

                // Dispose old source on the render thread (GL resources need context)
                if (oldSource is not null && oldSource != newSource)
                {
                    try
                    {
                        oldSource.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "CanvasRenderEngine: Error disposing old source");
                    }
                }

                _logger.LogDebug("CanvasRenderEngine: Source changed for canvas '{CanvasName}' to {SourceType}",
                    canvas.Name, newSource?.GetType().Name ?? "null");
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CanvasRenderEngine: Failed to change source for canvas '{CanvasName}'", canvas.Name);
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Sets the target FPS for the render loop.
    /// </summary>
    public void SetTargetFps(int fps)
    {
        // The loop reads the rate every frame, so a change takes effect on the next sleep
        // calculation.
        if (fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps), "FPS must be greater than zero.");
        _targetFps = fps;
    }

    /// <summary>
    /// Starts the render loop on a dedicated thread.
    /// </summary>
    public void Start()
    {
        if (!_isInitialized)
            throw new InvalidOperationException("CanvasRenderEngine must be initialized before starting. Call Initialize() first.");

        // Start does nothing while a thread reference is held. Stop clears it, so the engine can
        // be started again.
        if (_renderThread is not null)
            return;

        _cts = new CancellationTokenSource();

        _renderThread = new Thread(RenderLoop)
        {
            Name = "CanvasRenderEngine-RenderLoop",
            Priority = ThreadPriority.AboveNormal,
            IsBackground = true,
        };

        _renderThread.Start();

        _logger.LogInformation("CanvasRenderEngine: Render thread started at {Fps} FPS", _targetFps);
    }

    /// <summary>
    /// Stops the render loop and waits for thread exit.
    /// </summary>
    public void Stop()
    {
        if (_renderThread is null)
            return;

        _cts?.Cancel();
        // The join waits at most five seconds. The reference is cleared even if the thread has not
        // exited yet.
        _renderThread?.Join(TimeSpan.FromSeconds(5));
        _renderThread = null;

        _logger.LogInformation("CanvasRenderEngine: Stopped render thread");
    }

    // --- Render thread ---

    private void RenderLoop()
    {
        // Make GL context current on this thread (takes IView, not window manager interface)
        try
        {
            // The context is made current here, on the thread that owns it from now on. If this
            // fails, the thread returns and IsRunning becomes false.
            _window!.MakeCurrent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CanvasRenderEngine: Failed to make GL context current");
            return;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        _frameCount = 0;
        var lastFrameTime = DateTime.UtcNow;

        try
        {
            while (!_cts!.Token.IsCancellationRequested)
            {
                var frameStart = stopwatch.Elapsed;
                _frameCount++;

                // Calculate delta time for this frame
                var now = DateTime.UtcNow;
                // lastFrameTime is set just before the loop, so the first delta is close to zero.
                // Later deltas are measured in wall-clock time, not clamped to the target frame
                // time.
                var deltaSeconds = (now - lastFrameTime).TotalSeconds;
                lastFrameTime = now;

                // Process pending commands
                while (_pendingCommands.TryDequeue(out var action))
                {
                    try { action(); }
                    catch (Exception ex) { _logger.LogError(ex, "CanvasRenderEngine: Error processing pending command"); }
                }

                // Get snapshot of canvases (cached to reduce GC pressure)
                var canvasSnapshot = GetCanvasSnapshot();

                // Reset LED point contributions (merge mode)
                ResetAllLedPointContributions(canvasSnapshot);

                // Per-frame callback (before rendering - LED sources update their LED frames)
                try { _onFrameCallback?.Invoke(); }
                catch (Exception ex) { _logger.LogError(ex, "CanvasRenderEngine: Error in per-frame callback"); }

                // Update and render all canvases
                foreach (var canvas in canvasSnapshot)
                {
                    // Check for resolution optimization request
                    if (canvas.ResolutionOptimizationRequested)
                    {
                        // The flag is cleared before the resize runs, so one request resizes only
                        // once.
                        canvas.ResolutionOptimizationRequested = false;
                        try { OptimizeCanvasResolution(canvas); }
                        catch (Exception ex) { _logger.LogError(ex, "CanvasRenderEngine: Failed to optimize resolution of canvas '{CanvasName}'", canvas.Name); }
                    }

                    // Handle playback state changes and looping
                    canvas.UpdatePlaybackState();

                    // Update source (if any) - skip when not playing
                    var source = canvas.Source;
                    if (source is not null)
                    {
                        // Initialize source if needed
                        if (!_initializedSources.Contains(source))
                        {
                            try
                            {
                                InitializeSource(source, canvas);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "CanvasRenderEngine: Error initializing source for canvas '{CanvasName}'", canvas.Name);
                                // The canvas is skipped for this frame. A source that failed to
                                // initialize stays out of the set and is tried again next frame.
                                continue;
                            }
                        }

                        // Only update when playing or baking
                        try
                        {
                            if (canvas.IsBaking)
                            {
                                // Phase-driven loop baking applies only to shader scenes that are
                                // also IPhaseLoopable. Other sources advance by a fixed step, for
                                // example 1.0 / 30 = 0.0333 s per baked frame at 30 bake fps.
                                if (canvas.IsLoopBake && source is BaseShaderScene shaderScene && source is IPhaseLoopable)
                                {
                                    // Loop bake: shader scenes are driven by the bake phase
                                    shaderScene.UpdateWithPhase(canvas.BakePhase, canvas.BakeCyclesPerLoop);
                                }
                                else if (canvas.IsLoopBake && source is CompositionSource composition)
                                {
                                    // The composition gets the phase by assignment and still
                                    // advances by the fixed bake step.
                                    composition.IsPhaseBake = true;
                                    composition.BakePhase = canvas.BakePhase;
                                    source.Update(1.0 / canvas.BakeFps);
                                }
                                else
                                {
                                    source.Update(1.0 / canvas.BakeFps);
                                }
                            }
                            else if (canvas.IsPlaying)
                            {
                                // Paused canvases are not updated but are still rendered, so
                                // outputs keep getting the last frame.
                                source.Update(deltaSeconds);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "CanvasRenderEngine: Error updating source for canvas '{CanvasName}'", canvas.Name);
                        }

                        // Render to FBO
                        try
                        {
                            // The bake frame is advanced before rendering, once per loop pass for
                            // each baking canvas.
                            if (canvas.IsBaking)
                                canvas.AdvanceBakeFrame();

                            RenderCanvas(canvas);
                            ContributeLedPoints(canvas);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "CanvasRenderEngine: Error rendering canvas '{CanvasName}'", canvas.Name);
                        }
                    }
                }

                // Commit merged LED colors for all points after all canvases rendered
                CommitAllLedPointMergedColors();

                // Adaptive sleep: when baking, render as fast as possible.
                bool hasBakingCanvas = false;
                foreach (var c in canvasSnapshot)
                {
                    if (c.IsBaking) { hasBakingCanvas = true; break; }
                }

                if (!hasBakingCanvas)
                {
                    var frameElapsed = stopwatch.Elapsed - frameStart;
                    // At 60 fps the budget is 1/60 = 16.67 ms. After a 5 ms frame the loop sleeps
                    // 11.67 ms. An overrun leads to no sleep, and lost time is not made up.
                    var sleepTime = TimeSpan.FromSeconds(1.0 / _targetFps) - frameElapsed;
                    if (sleepTime > TimeSpan.Zero)
                        Thread.Sleep(sleepTime);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "CanvasRenderEngine: Render loop crashed unexpectedly");
        }

        // Released so that Dispose can make the context current on its own thread.
        _window.GLContext?.Clear();
    }

    private void RenderCanvas(CanvasRenderState canvas)
    {
        var gl = _glContext!;
        var source = canvas.Source;
        var outputs = canvas.GetOutputsSnapshot();

        // Pixel source path
        if (source is IPixelContentSource pixelSource)
        {
            var frame = pixelSource.GetCurrentFrame();
            foreach (var output in outputs)
            {
                if (output.IsActive)
                {
                    try { output.ConsumePixels(frame); }
                    catch (Exception ex) { _logger.LogError(ex, "CanvasRenderEngine: Error in output '{OutputId}' for canvas '{CanvasName}'", output.Id, canvas.Name); }
                }
            }
            return;
        }

        // GL source path
        try
        {
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, canvas.Fbo);
            gl.Viewport(0, 0, (uint)canvas.Configuration.Width, (uint)canvas.Configuration.Height);

            // Clear FBO to black every frame
            gl.ClearColor(0f, 0f, 0f, 1f);
            // The depth buffer is cleared too, so scenes that depth-test start from an empty
            // buffer each frame.
            gl.Clear((uint)ClearBufferMask.ColorBufferBit | (uint)ClearBufferMask.DepthBufferBit);

            if (source is IGlContentSource glSource)
            {
                // Check if we need to initialize
                if (!_initializedSources.Contains(source))
                {
                    glSource.Initialize(_glContext!);
                    _initializedSources.Add(source);
                }

                glSource.RenderToFbo(gl, canvas.Fbo, canvas.Configuration.Width, canvas.Configuration.Height);
            }

            gl.Flush();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CanvasRenderEngine: GL error rendering canvas '{CanvasName}'", canvas.Name);
            // When not baking, the error is logged and the outputs below still get the FBO. When
            // baking, the rethrow skips the outputs, and the loop's catch logs it.
            if (canvas.IsBaking) throw; // Abort bake on GL error
        }

        // Notify GL-capable outputs with the canvas FBO (no readback)
        foreach (var output in outputs)
        {
            if (output.IsActive)
            {
                try { output.ConsumeGlFbo(gl, canvas.Fbo, canvas.Configuration.Width, canvas.Configuration.Height); }
                catch (Exception ex) { _logger.LogError(ex, "CanvasRenderEngine: Error in output '{OutputId}' for canvas '{CanvasName}'", output.Id, canvas.Name); }
            }
        }
    }

    /// <summary>
    /// Each active LED point provider's points contribute the colours they sampled from this
    /// canvas's frame to the merge.
    /// </summary>
    private void ContributeLedPoints(CanvasRenderState canvas)
    {
        foreach (var output in canvas.GetOutputsSnapshot())
        {
            if (output is ILedPointProvider provider && output.IsActive)
            {
                foreach (var point in provider.GetLedPoints())
                    _mergeEngine.Contribute(point, point.SampledR, point.SampledG, point.SampledB);
            }
        }
    }

    private void InitializeSource(IContentSource source, CanvasRenderState canvas)
    {
        try
        {
            if (source is IGlContentSource glSource)
            {
                glSource.Initialize(_glContext!);
                _initializedSources.Add(source);
                _logger.LogDebug("CanvasRenderEngine: Initialized GL source for canvas '{CanvasName}'", canvas.Name);
            }
            else if (source is IPixelContentSource pixelSource)
            {
                pixelSource.Initialize();
                _initializedSources.Add(source);
                _logger.LogDebug("CanvasRenderEngine: Initialized pixel source for canvas '{CanvasName}'", canvas.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CanvasRenderEngine: Failed to initialize source for canvas '{CanvasName}'", canvas.Name);
            throw; // the render loop skips the canvas for this frame
        }
    }

    /// <summary>
    /// Optimizes the canvas resolution to match the source's intrinsic size.
    /// </summary>
    private void OptimizeCanvasResolution(CanvasRenderState canvas)
    {
        // A null result leaves the current FBO and configuration untouched.
        var optimal = canvas.CalculateOptimalResolution();
        if (optimal is null)
            return;

        var (newWidth, newHeight) = optimal.Value;
        _logger.LogInformation("CanvasRenderEngine: Optimizing canvas '{CanvasName}' resolution {OldWidth}x{OldHeight} -> {NewWidth}x{NewHeight}",
            canvas.Name, canvas.Configuration.Width, canvas.Configuration.Height, newWidth, newHeight);

        // Recreate FBO with new size
        DestroyCanvasFbo(canvas);
        // The with-copy keeps every other configuration field and changes only the size.
        canvas.Configuration = canvas.Configuration with { Width = newWidth, Height = newHeight };
        CreateCanvasFbo(canvas);
    }

    // --- FBO management ---

    private unsafe void CreateCanvasFbo(CanvasRenderState canvas)
    {
        var gl = _glContext!;
        uint width = (uint)canvas.Configuration.Width;
        uint height = (uint)canvas.Configuration.Height;

        // Create FBO
        canvas.Fbo = gl.GenFramebuffer();
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, canvas.Fbo);

        // Color texture (output) — use GL_RGBA8 (0x8058) with nullptr data (0x0)

        canvas.ColorTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, canvas.ColorTexture);
        // The null data pointer allocates storage without uploading pixels. The contents are
        // undefined until the first clear.
        gl.TexImage2D(
            TextureTarget.Texture2D,
            level: 0,
            (int)InternalFormat.Rgba8,
            width,
            height,
            border: 0,
            Silk.NET.OpenGL.PixelFormat.Rgba,
            PixelType.UnsignedByte,
            null);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);

        gl.FramebufferTexture2D(
            FramebufferTarget.Framebuffer,
            FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D,
            canvas.ColorTexture,
            level: 0);

        // Depth renderbuffer — use GL_DEPTH_COMPONENT24 (0x81A6)
        canvas.DepthRenderbuffer = gl.GenRenderbuffer();
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, canvas.DepthRenderbuffer);
        gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, width, height);

        gl.FramebufferRenderbuffer(
            FramebufferTarget.Framebuffer,
            FramebufferAttachment.DepthAttachment,
            RenderbufferTarget.Renderbuffer,
            canvas.DepthRenderbuffer);

        // Verify FBO completeness
        var status = gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // When the framebuffer is incomplete, this throws with the FBO still bound. The handles
        // stay on the canvas, so DestroyCanvasFbo can still free them.
        if (status != GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"Canvas FBO incomplete: {status}");
        }

        // Binding 0 unbinds the framebuffer, so later GL calls do not draw into this canvas by
        // accident.
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    private void DestroyCanvasFbo(CanvasRenderState canvas)
    {
        if (_glContext is null) return;

        // A zero handle means nothing is allocated. Each handle is zeroed after deletion, so
        // calling this twice is harmless.
        if (canvas.Fbo != 0)
        {
            _glContext.DeleteFramebuffer(canvas.Fbo);
            canvas.Fbo = 0;
        }

        if (canvas.ColorTexture != 0)
        {
            _glContext.DeleteTexture(canvas.ColorTexture);
            canvas.ColorTexture = 0;
        }

        if (canvas.DepthRenderbuffer != 0)
        {
            _glContext.DeleteRenderbuffer(canvas.DepthRenderbuffer);
            canvas.DepthRenderbuffer = 0;
        }
    }

    public void Dispose()
    {
        // The render loop is stopped first, so it no longer iterates the canvases and sources torn
        // down below.
        Stop();

        // The GL deletions below need the context current on this thread.
        try { _window?.MakeCurrent(); }
        catch (Exception ex) { _logger.LogWarning(ex, "CanvasRenderEngine: Failed to make GL context current for dispose"); }

        // Deinitialize all sources
        foreach (var source in _initializedSources)
        {
            // Only GL sources are deinitialized here. Pixel sources in the set are just cleared.
            if (source is IGlContentSource glSource && _glContext is not null)
            {
                try { glSource.DeInitialize(_glContext); }
                catch (Exception ex) { _logger.LogWarning(ex, "CanvasRenderEngine: Failed to deinitialize source {SourceType}", source.GetType().Name); }
            }
        }
        _initializedSources.Clear();

        // Destroy all canvas FBOs
        using (_canvasLock.EnterScope())
        {
            foreach (var canvas in _canvases)
            {
                DestroyCanvasFbo(canvas);
            }
            _canvases.Clear();
        }

        _window?.Dispose();
        _cts?.Dispose();

        _logger.LogInformation("CanvasRenderEngine: Disposed");
    }

    // --- Cached canvas snapshot (reduces ToArray() GC pressure per frame) ---

    private CanvasRenderState[] GetCanvasSnapshot()
    {
        if (_canvasSnapshotDirty)
        {
            using (_canvasLock.EnterScope())
            {
                if (_canvasSnapshotDirty)
                {
                    // Double-checked under the lock. Only the render thread reads the array, and
                    // it does so without the lock. Add and remove mark the cache dirty under the
                    // lock, so a rebuild never copies a list that is half-changed.
                    _cachedCanvasSnapshot = _canvases.ToArray();
                    _canvasSnapshotDirty = false;
                }
            }
        }
        return _cachedCanvasSnapshot;
    }

    // --- LED point helpers ---

    private void ResetAllLedPointContributions(CanvasRenderState[] canvasSnapshot)
    {
        var allLedPoints = GetAllUniqueLedPoints(canvasSnapshot);
        _mergeEngine.RebuildIfNeeded(allLedPoints);
        _mergeEngine.BatchReset();
    }

    private void CommitAllLedPointMergedColors()
    {
        _mergeEngine.BatchCommit();
    }

    /// <summary>
    /// Collects all unique LED points across all canvas outputs for batched processing.
    /// Uses reusable working set and cached array to reduce GC pressure.
    /// </summary>
    private LedPoint[] GetAllUniqueLedPoints(CanvasRenderState[] canvasSnapshot)
    {
        // The set collapses points shared by several outputs or canvases, using LedPoint equality.
        _ledPointsWorkingSet.Clear();

        foreach (var canvas in canvasSnapshot)
        {
            var outputs = canvas.GetOutputsSnapshot();
            foreach (var output in outputs)
            {
                if (output is ILedPointProvider provider)
                {
                    var points = provider.GetLedPoints();
                    var count = provider.LedPointCount;
                    // LedPointCount bounds the loop rather than the array length, so the
                    // provider's array may hold more slots than are in use.
                    for (int i = 0; i < count; i++)
                    {
                        _ledPointsWorkingSet.Add(points[i]);
                    }
                }
            }
        }

        // A changed set of points gets a new array, so the merge engine's reference check rebuilds
        // its layout; an unchanged set keeps the cached one.
        if (!_ledPointsWorkingSet.SetEquals(_cachedLedPoints))
        {
            _cachedLedPoints = new LedPoint[_ledPointsWorkingSet.Count];
            _ledPointsWorkingSet.CopyTo(_cachedLedPoints);
        }

        return _cachedLedPoints;
    }

    [DllImport("glfw3", EntryPoint = "glfwInitHint", CallingConvention = CallingConvention.Cdecl)]
    private static extern void glfwInitHint_glfw3(int hint, int value);
    [DllImport("libglfw.3", EntryPoint = "glfwInitHint", CallingConvention = CallingConvention.Cdecl)]
    private static extern void glfwInitHint_libglfw(int hint, int value);

    private static void glfwInitHint(int hint, int value)
    {
        // This first tries the "glfw3" library name and falls back to "libglfw.3" only if that
        // library cannot be found.
        try { glfwInitHint_glfw3(hint, value); }
        catch (DllNotFoundException) { glfwInitHint_libglfw(hint, value); }
    }
}
