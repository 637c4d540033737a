using System.Threading.Channels;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Effects;
using Splay.Renderer.Composition.Models;
using Splay.Renderer.Models;

namespace Splay.Renderer.Composition;

/// <summary>
/// Multi-effect layer stack content source. Renders N effects over a black base, composited bottom→top.
/// Supports real-time editing via ApplyDefinition, seek preview, and smooth transitions.
/// </summary>
public sealed class CompositionSource : IGlContentSource, ITimeTrackingContentSource
{
    private readonly List<Effect> _effects = [];
    private readonly List<EffectDefinition> _effectDefs = [];  // cached defs matching _effects
    private readonly Channel<IContentSource> _stateChangedChannel;

    private IGLContext? _gl;
    private FboPool? _fboPool;
    private CompositorProgram? _compositor;
    private CompositionDefinition _definition = new();

    // Timing
    private double _elapsedTime;
    private bool _playing = true;

    // Definition update
    private volatile bool _definitionDirty;

    public CompositionSource()
    {
        _stateChangedChannel = Channel.CreateUnbounded<IContentSource>(new UnboundedChannelOptions
        {
            SingleWriter = true,
            SingleReader = false,
            AllowSynchronousContinuations = false
        });
    }

    public required string Id { get; init; }
    public required string Name { get; init; }
    public SourceType Type => SourceType.Composition;
    public PipelineType PipelineType => PipelineType.OpenGl;
    public ChannelReader<IContentSource> StateChanged => _stateChangedChannel.Reader;

    /// <summary>Current playback time in seconds (exposed for timing bridge).</summary>
    public double ElapsedTime { get => _elapsedTime; set => _elapsedTime = value; }

    /// <summary>Current composition definition being played.</summary>
    public CompositionDefinition Definition => _definition;

    // Phase-bake control: when IsPhaseBake=true, render at fixed BakePhase each frame
    // instead of advancing by wall-time delta.
    public bool IsPhaseBake { get; set; }
    public float BakePhase { get; set; }

    /// <summary>Whether playback time advances on Update.</summary>
    public bool Playing { get => _playing; set => _playing = value; }

    // ════════════════════════════════════════════════════════
    // ══ DEFINITION UPDATE ══════════════════════════════════
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Queue a definition update. Effects are reconciled on the render thread.
    /// Existing effects whose type matches are reused (preserving noise state for smoothness).
    /// </summary>
    public void ApplyDefinition(CompositionDefinition definition)
    {
        _definition = definition;
        _definitionDirty = true;
    }

    /// <summary>Seek to a specific time in seconds.</summary>
    public void Seek(double time)
    {
        _elapsedTime = Math.Max(0, Math.Min(time, _definition.Duration));
    }

    // ════════════════════════════════════════════════════════
    // ══ LIFECYCLE ══════════════════════════════════════════
    // ════════════════════════════════════════════════════════

    public void Initialize(IGLContext gl)
    {
        _gl = gl;
        _fboPool = new FboPool();
        _compositor = new CompositorProgram();
        _compositor.Initialize(gl);
    }

    public void DeInitialize(IGLContext gl)
    {
        DisposeEffects(gl);
        _compositor?.Dispose();
        _fboPool?.Dispose();
        _compositor = null;
        _fboPool = null;
        _gl = null;
        // The effects are gone, so the next RenderToFbo after Initialize builds them again.
        _definitionDirty = true;
    }

    public void Update(double deltaTime)
    {
        if (_playing)
        {
            _elapsedTime += deltaTime;
            var duration = _definition.Duration;
            if (_elapsedTime >= duration)
            {
                if (_definition.Loop)
                    _elapsedTime = duration > 0 ? _elapsedTime % duration : 0;
                else
                {
                    _elapsedTime = duration;
                    _playing = false;
                }
            }
        }

        for (var i = 0; i < _effects.Count; i++)
        {
            if (i < _effectDefs.Count && _effectDefs[i].Visible && _playing)
                _effects[i].UpdateState(deltaTime);
        }

        _stateChangedChannel.Writer.TryWrite(this);
    }

    public void RenderToFbo(IGLContext gl, uint fboHandle, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(_fboPool);
        ArgumentNullException.ThrowIfNull(_compositor);

        // Rebuild effects if definition changed
        if (_definitionDirty)
        {
            _definitionDirty = false;
            RebuildEffects(gl);
        }

        _fboPool.Resize(gl, width, height);

        var duration = (float)_definition.Duration;
        var loop = _definition.Loop;
        var cycles = Math.Max(1, _definition.CyclesPerLoop);
        float time, phase;
        if (IsPhaseBake)
        {
            phase = BakePhase;
            time = phase * duration;
        }
        else
        {
            time = (float)_elapsedTime;
            phase = duration > 0 ? time / duration : 0f;
        }

        // Collect visible effects with their definitions
        var visibleEffects = new List<(Effect effect, EffectDefinition def)>();
        for (var i = 0; i < _effects.Count && i < _effectDefs.Count; i++)
        {
            if (_effectDefs[i].Visible)
                visibleEffects.Add((_effects[i], _effectDefs[i]));
        }

        if (visibleEffects.Count == 0)
        {
            // No visible effects — output black
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, fboHandle);
            gl.Viewport(0, 0, (uint)width, (uint)height);
            gl.ClearColor(0f, 0f, 0f, 1f);
            gl.Clear((uint)ClearBufferMask.ColorBufferBit);
            return;
        }

        // State setup for compositing
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.DepthTest);
        gl.Disable(EnableCap.ScissorTest);

        // The base starts as black in FBO A
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _fboPool.FboA);
        gl.Viewport(0, 0, (uint)width, (uint)height);
        gl.ClearColor(0f, 0f, 0f, 1f);
        gl.Clear((uint)ClearBufferMask.ColorBufferBit);

        // Track result location
        var resultFbo = _fboPool.FboA;
        var resultTex = _fboPool.TexA;

        // Composite every effect, the bottom one too, with its mix and opacity (ping-pong)
        for (var i = 0; i < visibleEffects.Count; i++)
        {
            var (effect, def) = visibleEffects[i];

            // Render layer to shared layer FBO
            effect.RenderToFbo(gl, _fboPool.FboLayer, width, height, def, time, duration, loop, phase, cycles);

            // Composite onto the other ping-pong FBO.
            // Bind base (current composite) and layer (new effect) as distinct
            // texture units — the compositor samples both in the same draw call.
            var targetFbo = resultFbo == _fboPool.FboA ? _fboPool.FboB : _fboPool.FboA;
            var targetTex = resultFbo == _fboPool.FboA ? _fboPool.TexB : _fboPool.TexA;

            _compositor.Composite(gl, resultTex, _fboPool.TexLayer, targetFbo, width, height,
                def.Mix, def.Opacity);

            resultFbo = targetFbo;
            resultTex = targetTex;
        }

        // Blit result to target FBO
        gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, resultFbo);
        gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, fboHandle);
        gl.BlitFramebuffer(0, 0, width, height, 0, 0, width, height,
            ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
    }

    // ════════════════════════════════════════════════════════
    // ══ EFFECT MANAGEMENT ══════════════════════════════════
    // ════════════════════════════════════════════════════════

    /// <summary>
    /// Rebuild effect instances to match the current definition.
    /// Preserves existing effect instances where type matches (keeps noise state for smooth transitions).
    /// </summary>
    private void RebuildEffects(IGLContext gl)
    {
        var newDefs = _definition.Effects;
        var newEffects = new List<Effect>(newDefs.Count);

        // Track which old effects are reused
        var reused = new HashSet<int>();

        for (var i = 0; i < newDefs.Count; i++)
        {
            Effect? match = null;

            // Try to reuse an existing effect of the same type
            if (i < _effects.Count && !reused.Contains(i) &&
                i < _effectDefs.Count && _effectDefs[i].Type == newDefs[i].Type)
            {
                match = _effects[i];
                reused.Add(i);
            }

            if (match is not null)
            {
                newEffects.Add(match);
            }
            else
            {
                var effect = CreateEffect(newDefs[i].Type);
                effect.Initialize(gl);
                newEffects.Add(effect);
            }
        }

        // Dispose effects that were not reused
        for (var i = 0; i < _effects.Count; i++)
        {
            if (!reused.Contains(i))
                _effects[i].Dispose();
        }

        _effects.Clear();
        _effects.AddRange(newEffects);

        _effectDefs.Clear();
        _effectDefs.AddRange(newDefs);
    }

    private static Effect CreateEffect(EffectType type) => type switch
    {
        EffectType.Wash => new WashEffect(),
        EffectType.Chase => new ChaseEffect(),
        EffectType.Spot => new SpotEffect(),
        EffectType.Sparkle => new SparkleEffect(),
        EffectType.Strobe => new StrobeEffect(),
        EffectType.Shader => new ShaderEffect(),
        _ => new WashEffect(),
    };

    private void DisposeEffects(IGLContext gl)
    {
        foreach (var effect in _effects)
            effect.Dispose();
        _effects.Clear();
    }

    public void Dispose()
    {
        if (_gl is not null)
            DeInitialize(_gl);
        try { _stateChangedChannel.Writer.Complete(); } catch (ChannelClosedException) { }
        GC.SuppressFinalize(this);
    }
}
