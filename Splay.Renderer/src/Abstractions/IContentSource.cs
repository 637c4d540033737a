using System.Threading.Channels;
using Splay.Renderer.Models;

namespace Splay.Renderer.Abstractions;

/// <summary>
/// Interface for content sources (scenes, shaders, videos, images)
/// Defines the contract for rendering/animation logic in the content pipeline.
/// </summary>
public interface IContentSource : IDisposable
{
    /// <summary>
    /// Gets the unique identifier for this content source.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Gets the name of this content source.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the source type (LedMapping or Preview).
    /// Controls where this source can be assigned in the UI.
    /// </summary>
    SourceType Type { get; }

    /// <summary>
    /// Gets the pipeline type this source provides.
    /// OpenGl sources render to FBO, Pixel sources provide raw pixel data.
    /// </summary>
    PipelineType PipelineType { get; }

    /// <summary>
    /// Updates the source's internal state (animation, etc.)
    /// Called every frame before rendering.
    /// </summary>
    /// <param name="deltaTime">Time elapsed since last frame in seconds</param>
    void Update(double deltaTime);

    /// <summary>
    /// Channel reader for signaling content parameter changes to resolution groups.
    /// </summary>
    ChannelReader<IContentSource> StateChanged { get; }
}
