/*
 * Hosts a BaseShaderScene built by the static SceneFactory instead of compiling a shader of its
 * own. The scene is created lazily on the first Render and replaced whenever the definition's
 * SceneType changes. Each Render turns keyframed properties into 0–255 byte parameters, sets
 * elapsed time and phase, then lets the scene draw itself. UpdateState forwards frame updates to
 * the scene, and Dispose deinitializes the scene before the base cleanup. If SceneFactory is unset
 * or returns null, Render draws nothing.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Composition.Models;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Sources.Gl.Scenes;

namespace Splay.Renderer.Composition.Effects;

/// <summary>
/// Bridge effect that hosts an existing <see cref="BaseShaderScene"/> within
/// a composition layer. Provides keyframe-driven parameter pushing only —
/// no position, scale, rotation, or fade (those belong to the containing Layer).
/// </summary>
public sealed class ShaderEffect : Effect
{
    private BaseShaderScene? _wrappedScene;
    private string? _currentSceneType;

    /// <summary>
    /// Factory delegate for creating scenes by type name and id. Configured at app startup.
    /// </summary>
    public static Func<string, string, BaseShaderScene?>? SceneFactory { get; set; }

    /// <summary>
    /// The Initialize override never passes this empty source to a compiler, and this class does
    /// not use the base quad helpers.
    /// </summary>
    protected override string FragmentShaderSource => "";

    /// <summary>
    /// Only the context is stored: no shader or vertex array is created, so base Dispose finds a
    /// null shader and a zero VAO.
    /// </summary>
    public override void Initialize(IGLContext gl)
    {
        _gl = gl;
    }

    /// <summary>
    /// The old scene is torn down before the checks below. An empty type or a missing factory
    /// therefore leaves no scene at all.
    /// </summary>
    private void EnsureScene(IGLContext gl, EffectDefinition definition)
    {
        var sceneType = definition.SceneType;
        if (sceneType == _currentSceneType && _wrappedScene != null)
            return;

        if (_wrappedScene != null)
        {
            _wrappedScene.DeInitialize(gl);
            _wrappedScene.Dispose();
            _wrappedScene = null;
        }

        if (string.IsNullOrEmpty(sceneType))
            return;

        if (SceneFactory == null)
            return;

        // The scene id is "comp-" followed by the type name.
        _wrappedScene = SceneFactory(sceneType, $"comp-{sceneType}");

        // _currentSceneType changes only on success, so a factory that returns null is called
        // again on every frame.
        if (_wrappedScene != null)
        {
            _wrappedScene.Initialize(gl);
            _currentSceneType = sceneType;
        }
    }

    public override void UpdateState(double deltaTime)
    {
        _wrappedScene?.Update(deltaTime);
    }

    protected override void Render(IGLContext gl, int width, int height, EffectDefinition definition,
        float time, float duration, bool loop, float phase, int cyclesPerLoop)
    {
        EnsureScene(gl, definition);
        if (_wrappedScene == null) return;

        // For scenes implementing IPhaseLoopable, "speed" is left out of the parameters and motion
        // comes from UpdateWithPhase.
        bool speedManagedByComposition = _wrappedScene is IPhaseLoopable;
        var parameters = new Dictionary<string, byte>();
        foreach (var kvp in definition.Properties)
        {
            if (kvp.Key is "intensity" or "red" or "green" or "blue" or "colorSpeed"
                || kvp.Key == "speed" && speedManagedByComposition) continue;
            // Property values are scaled to bytes: 0.5 gives 127.5, which truncates to 127. A
            // value of 1.2 clamps to 255 and negatives clamp to 0.
            var value = (byte)Math.Clamp(KeyframeEvaluator.Evaluate(kvp.Value, time, duration, loop) * 255f, 0f, 255f);
            parameters[kvp.Key] = value;
        }
        _wrappedScene.ApplyParameters(parameters);
        // Time and phase are set before Render so the scene draws the current frame's state.
        _wrappedScene.ElapsedTime = time;
        _wrappedScene.UpdateWithPhase(phase, cyclesPerLoop);
        _wrappedScene.Render(gl, width, height);
    }

    /// <summary>
    /// The scene is released only if Initialize has supplied _gl, since DeInitialize needs the
    /// context.
    /// </summary>
    public override void Dispose()
    {
        if (_gl != null && _wrappedScene != null)
        {
            _wrappedScene.DeInitialize(_gl);
            _wrappedScene.Dispose();
            _wrappedScene = null;
        }
        base.Dispose();
    }
}
