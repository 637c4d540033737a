namespace Splay.Renderer.Models;

/// <summary>
/// Supported pixel formats for pixel content sources
/// </summary>
public enum PixelFormat
{
    /// <summary>Red, Green, Blue, Alpha (32-bit per pixel)</summary>
    RGBA,

    /// <summary>Blue, Green, Red, Alpha (32-bit per pixel)</summary>
    BGRA,

    /// <summary>Red, Green, Blue (24-bit per pixel)</summary>
    RGB,

    /// <summary>Blue, Green, Red (24-bit per pixel)</summary>
    BGR
}
