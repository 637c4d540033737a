/*
 * Settable description of a video's output size, duration, frame rate, codec name and pixel
 * format, filled by decoders.
 */
namespace Splay.Renderer.Models;

public class VideoInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }
    public double FramesPerSecond { get; set; }
    public string Codec { get; set; } = "unknown";
    public PixelFormat PixelFormat { get; set; }
}
