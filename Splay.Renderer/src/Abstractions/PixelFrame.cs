using System.Runtime.CompilerServices;
using Splay.Renderer.Models;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Abstractions;

/// <summary>
/// Represents a single frame of pixel data decoded from video or image content.
/// </summary>
public readonly ref struct PixelFrame
{
    /// <summary>
    /// Gets the raw pixel data as a ReadOnlySpan&lt;byte&gt; for zero-copy operations.
    /// The layout depends on the Format property.
    /// </summary>
    public ReadOnlySpan<byte> Pixels { get; init; }

    /// <summary>
    /// Gets the width of the pixel data in pixels.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// Gets the height of the pixel data in pixels.
    /// </summary>
    public int Height { get; init; }

    /// <summary>
    /// Gets the pixel format of the data.
    /// </summary>
    public PixelFormat Format { get; init; }

    /// <summary>
    /// Gets a pixel at the specified coordinates.
    /// Returns the pixel value in RGBA format based on the source Format.
    /// </summary>
    /// <param name="x">X coordinate (0 to Width-1)</param>
    /// <param name="y">Y coordinate (0 to Height-1)</param>
    /// <returns>Pixel value as a tuple (R, G, B, A)</returns>
    /// <exception cref="ArgumentOutOfRangeException">Coordinates are out of bounds</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public (byte R, byte G, byte B, byte A) GetPixel(int x, int y)
    {
        // The bounds check comes first, so a bad coordinate reports the frame size and is not
        // thrown as a span index error.
        if (x < 0 || x >= Width || y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(
                nameof(x),
                $"Coordinates ({x}, {y}) are outside frame bounds (0, 0) to ({Width - 1}, {Height - 1})"
            );
        }

        // An unknown format throws here, before any byte is read.
        var bytesPerPixel = Format switch
        {
            PixelFormat.RGBA => RendererConstants.BytesPerPixelRgba,
            PixelFormat.BGRA => RendererConstants.BytesPerPixelRgba,
            PixelFormat.RGB => RendererConstants.BytesPerPixelRgb,
            PixelFormat.BGR => RendererConstants.BytesPerPixelRgb,
            _ => throw new InvalidOperationException($"Unsupported pixel format: {Format}")
        };

        // Rows are packed with no padding. Example: Width 10, x 3, y 2 in RGBA gives (2*10+3)*4 =
        // 92.
        var offset = (y * Width + x) * bytesPerPixel;

        // BGR layouts swap bytes 0 and 2. Three-byte formats report an opaque alpha of 255.
        return Format switch
        {
            PixelFormat.RGBA => (Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], Pixels[offset + 3]),
            PixelFormat.BGRA => (Pixels[offset + 2], Pixels[offset + 1], Pixels[offset], Pixels[offset + 3]),
            PixelFormat.RGB => (Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], 255),
            PixelFormat.BGR => (Pixels[offset + 2], Pixels[offset + 1], Pixels[offset], 255),
            _ => throw new InvalidOperationException($"Unsupported pixel format: {Format}")
        };
    }

    /// <summary>
    /// Gets the total number of bytes in the pixel data.
    /// </summary>
    public int TotalBytes
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            var bytesPerPixel = Format switch
            {
                PixelFormat.RGBA => RendererConstants.BytesPerPixelRgba,
                PixelFormat.BGRA => RendererConstants.BytesPerPixelRgba,
                PixelFormat.RGB => RendererConstants.BytesPerPixelRgb,
                PixelFormat.BGR => RendererConstants.BytesPerPixelRgb,
                _ => throw new InvalidOperationException($"Unsupported pixel format: {Format}")
            };
            // Example: 1920x1080 RGB gives 6,220,800 bytes.
            return Width * Height * bytesPerPixel;
        }
    }

    /// <summary>
    /// Validates that the pixel data length matches the expected size for the given format.
    /// </summary>
    /// <returns>True if the data size matches the format</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsValid()
    {
        // Checks the length only, not the contents. A frame that fails this can still throw from
        // GetPixel at high coordinates.
        return Pixels.Length == TotalBytes;
    }
}
