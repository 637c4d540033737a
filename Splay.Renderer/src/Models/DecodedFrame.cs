// DecodedFrame.cs — Wrapper around decoder output for the upload pipeline.

using System;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Models;

/// <summary>
/// Represents a decoded video frame in pixel format, ready for GPU upload.
/// </summary>
public sealed class DecodedFrame : IDisposable
{
    /// <summary>
    /// Raw pixel data.
    /// Consumers must NOT hold onto references beyond the upload window.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Raw pixel data (alias for Data).
    /// </summary>
    public byte[] Pixels => Data;

    /// <summary>Frame width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Frame height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Pixel format of the data buffer.</summary>
    public PixelFormat Format { get; set; } = PixelFormat.RGB;

    /// <summary>Capture or presentation timestamp in seconds.</summary>
    public double Timestamp { get; set; }

    /// <summary>
    /// Seek generation this frame was decoded during. Used to discard stale frames
    /// when a manual seek occurs.
    /// </summary>
    public int SeekGeneration { get; set; } = 0;

    /// <summary>Presentation time in seconds from stream start.</summary>
    public double PresentationTime { get; set; }

    /// <summary>Total byte count based on dimensions and format.</summary>
    public int TotalBytes => Format switch
    {
        PixelFormat.RGBA => Width * Height * RendererConstants.BytesPerPixelRgba,
        PixelFormat.BGRA => Width * Height * RendererConstants.BytesPerPixelRgba,
        PixelFormat.RGB => Width * Height * RendererConstants.BytesPerPixelRgb,
        PixelFormat.BGR => Width * Height * RendererConstants.BytesPerPixelRgb,
        _ => Width * Height * RendererConstants.BytesPerPixelRgba  // Default to RGBA
    };

    /// <summary>Create a DecodedFrame from a PixelFrame with presentation time.</summary>
    public static DecodedFrame FromPixelFrame(Abstractions.PixelFrame frame, double presentationTime = 0.0)
    {
        // Copy pixel data to byte[]
        var copiedData = frame.Pixels.ToArray();
        // Data is a fresh copy, so the source PixelFrame's buffer can be reused once this returns.
        // Timestamp and PresentationTime are set to the same value.
        return new DecodedFrame
        {
            Data = copiedData,
            Width = frame.Width,
            Height = frame.Height,
            Format = frame.Format,
            PresentationTime = presentationTime,
            Timestamp = presentationTime
        };
    }

    /// <summary>Create a DecodedFrame with stream generation tag for seek-aware filtering.</summary>
    public static DecodedFrame FromPixelFrame(Abstractions.PixelFrame frame, double presentationTime, int seekGeneration)
    {
        var df = FromPixelFrame(frame, presentationTime);
        // Frames whose SeekGeneration differs from the current seek are meant to be discarded by
        // the consumer.
        df.SeekGeneration = seekGeneration;
        return df;
    }

    /// <summary>
    /// Release the pixel data buffer.
    /// </summary>
    public void Dispose()
    {
        // Only drops the reference and does not return it to any pool. Pixels follows Data, so it
        // also becomes empty.
        Data = Array.Empty<byte>();
    }
}
