using Splay.Renderer.Models;

namespace Splay.Renderer.Interfaces;

/// <summary>
/// Interface for scenes
/// </summary>
public interface IOpenGlScene
{
    /// <summary>
    /// Gets available named parameters that client may control.
    /// </summary>
    IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// Gets the scene that this OpenGL scene implements.
    /// </summary>
    SceneType Scene { get; }

    /// <summary>
    /// Sets scene variables to control parameters.
    /// </summary>
    /// <param name="parameterValues"></param>
    void ApplyParameters(IReadOnlyDictionary<string, byte> parameterValues);
}
