using Silk.NET.OpenGL;

namespace Splay.Renderer.Abstractions;

/// <summary>
/// Interface for OpenGL-based content sources (shaders, scenes, etc.)
/// OpenGL content sources render to an FBO provided by the OutputPipeline.
/// </summary>
public interface IGlContentSource : IContentSource
{
    /// <summary>
    /// Initializes the content source with OpenGL context.
    /// </summary>
    /// <param name="gl">The IGLContext instance</param>
    void Initialize(IGLContext gl);

    /// <summary>
    /// Cleans up OpenGL resources.
    /// </summary>
    /// <param name="gl">The IGLContext instance</param>
    void DeInitialize(IGLContext gl);

    /// <summary>
    /// Renders the content to the provided FBO at the specified dimensions.
    /// This is the main rendering method - called once per target resolution group.
    /// </summary>
    /// <param name="gl">The IGLContext instance</param>
    /// <param name="fboHandle">The FBO handle to render to</param>
    /// <param name="width">FBO width</param>
    /// <param name="height">FBO height</param>
    void RenderToFbo(IGLContext gl, uint fboHandle, int width, int height);

    /// <summary>
    /// Default implementation. Implementers get OpenGl without declaring it.
    /// </summary>
    Models.PipelineType IContentSource.PipelineType => Models.PipelineType.OpenGl;
}
