namespace Splay.Renderer.Models;

/// <summary>
/// Pipeline type for content sources and outputs.
/// Determines whether content uses OpenGL shaders or pixel decoding.
/// </summary>
public enum PipelineType
{
    /// <summary>
    /// OpenGL pipeline - hardware-accelerated rendering with shaders/scenes.
    /// </summary>
    OpenGl,

    /// <summary>
    /// Pixel pipeline - CPU-decoded pixel data (videos, images).
    /// </summary>
    Pixel
}
