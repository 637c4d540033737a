using Silk.NET.OpenGL;
using Splay.Renderer.Models;

namespace Splay.Renderer.Abstractions;

/// <summary>
/// Interface for output targets (preview, LED mapping)
/// Defines the contract for rendering display output in a multi-output architecture.
/// IOutputTarget instances render automatically and signal GPU syncs to the OutputPipeline.
/// </summary>
public interface IOutputTarget : IDisposable
{
    string Id { get; }
    OutputType Type { get; }
    bool IsActive { get; }
    bool IsVisible { get; }
    /// <summary>
    /// Used to order outputs. The direction of the ordering is set by the pipeline that reads it.
    /// </summary>
    int Priority { get; }
    /// <summary>
    /// The size this output asks to be rendered at. Outputs with the same size can share one
    /// render.
    /// </summary>
    int RequestedWidth { get; }
    int RequestedHeight { get; }

    void Initialize();

    /// <summary>
    /// Called by OutputPipeline's render loop when signaling a GPU sync.
    /// The output renders its own inbound content, reads back pixels,
    /// signals its outbound channel, blits to its own screen FBO,
    /// and finally calls EndFrame() to make the PBO visible for the
    /// external consumer.
    /// </summary>
    void ConsumeGlFbo(IGLContext gl, uint fboHandle, int width, int height);

    /// <summary>
    /// Called by OutputPipeline when a pixel pipeline resolution group is asking for pixel data.
    /// The output renders its own inbound pixel source and signals its outbound channel with
    /// the result. Re-signals cached pixel data if render is redundant.
    /// </summary>
    void ConsumePixels(PixelFrame frame);
}
