using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Interfaces;

/// <summary>
/// Interface for OpenGL scenes based on Silk.Net.
/// These scenes are compatible with OpenGL 3.3 renderers and have access to the underlying GPU context.
/// </summary>
public interface ISilkNetOpenGlScene : IOpenGlScene
{
    /// <summary>
    /// Initializes the scene with GL context.
    /// Call this after the GL context has been established.
    /// </summary>
    /// <param name="gl">The IGLContext instance</param>
    void Initialize(IGLContext gl);

    /// <summary>
    /// Cleans up scene resources.
    /// Call this before the GL context is destroyed.
    /// </summary>
    /// <param name="gl">The IGLContext instance</param>
    void DeInitialize(IGLContext gl);

    /// <summary>
    /// Renders the scene to the current framebuffer target.
    /// The OutputPipeline will create a dedicated FBO for each rendering.
    /// </summary>
    /// <param name="gl">The IGLContext instance</param>
    /// <param name="width">Rendering width</param>
    /// <param name="height">Rendering height</param>
    void Render(IGLContext gl, int width, int height);
}
