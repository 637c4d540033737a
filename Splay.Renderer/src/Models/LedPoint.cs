// LedPoint — Represents a single LED position.

namespace Splay.Renderer.Models;

/// <summary>
/// Represents a single LED position.
/// </summary>
public class LedPoint
{
    /// <summary>LED ID.</summary>
    public int Id { get; set; }

    /// <summary>Normalized X coordinate (0.0 to 1.0).</summary>
    public double X { get; set; }

    /// <summary>Normalized Y coordinate (0.0 to 1.0).</summary>
    public double Y { get; set; }

    /// <summary>Universe this LED belongs to.</summary>
    public int Universe { get; set; }

    /// <summary>Starting channel address within the universe.</summary>
    public int Address { get; set; }

    /// <summary>Number of channels per pixel (3 for RGB, 4 for RGBA).</summary>
    public int ChannelsPerPixel { get; set; } = 3;

    /// <summary>Color byte order ("RGB", "BGR", "RGBA", etc.).</summary>
    public string PixelOrder { get; set; } = "RGB";

    /// <summary>
    /// Merge mode for overlapping LED domains — determines how colors are blended when multiple
    /// LED points have the same or similar addresses/universes.
    /// </summary>
    public LedBlendMode MergeMode { get; set; }

    /// <summary>Sampled red channel value (0-255) from rendered frame.</summary>
    public byte SampledR { get; set; }

    /// <summary>Sampled green channel value (0-255) from rendered frame.</summary>
    public byte SampledG { get; set; }

    /// <summary>Sampled blue channel value (0-255) from rendered frame.</summary>
    public byte SampledB { get; set; }
}
