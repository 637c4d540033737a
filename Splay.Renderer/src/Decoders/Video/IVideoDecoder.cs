using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;

namespace Splay.Renderer.Decoders.Video;

/// <summary>
/// Interface for video decoding implementations.
/// Provides frame decoding and video metadata access.
/// </summary>
public interface IVideoDecoder : IDisposable
{
    /// <summary>
    /// Initializes the decoder with the specified video file.
    /// </summary>
    /// <param name="filePath">Absolute path to the video file</param>
    void Initialize(string filePath);

    /// <summary>
    /// Gets metadata about the loaded video file.
    /// </summary>
    /// <returns>Video information including duration, resolution, frame rate, and format</returns>
    VideoInfo GetVideoInfo();

    /// <summary>
    /// Decodes a frame at the specified time in seconds.
    /// </summary>
    /// <param name="timeSeconds">Current time in seconds</param>
    /// <returns>PixelFrame containing decoded pixel data</returns>
    PixelFrame DecodeFrame(double timeSeconds);

    /// <summary>
    /// Seeks to the specified position in the video.
    /// </summary>
    /// <param name="timeSeconds">Target time in seconds</param>
    void Seek(double timeSeconds);
}
