namespace Splay.Renderer.Abstractions;

/// <summary>
/// Interface for pixel-based content sources (videos, images)
/// Pixel content sources provide raw pixel data that the OutputPipeline processes.
/// </summary>
public interface IPixelContentSource : IContentSource
{
    /// <summary>
    /// Initializes the content source for pixel decoding.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Gets the current pixel frame data.
    /// </summary>
    /// <returns>A pixel frame containing the raw pixel data</returns>
    PixelFrame GetCurrentFrame();

    /// <summary>
    /// Default implementation marks every pixel source as Pixel.
    /// </summary>
    Models.PipelineType IContentSource.PipelineType => Models.PipelineType.Pixel;
}
