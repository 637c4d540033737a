using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Intrinsics.Arm;
using Splay.Renderer.Models;

namespace Splay.Renderer.Utils;

/// <summary>
/// High-performance utilities for pixel format conversion using SIMD.
/// Provides stride calculations and optimized RGBA↔BGRA swizzling.
/// </summary>
public static class PixelFormatUtils
{
    /// <summary>
    /// Gets the number of bytes per pixel for the specified format.
    /// </summary>
    /// <param name="format">Pixel format to query.</param>
    /// <returns>Bytes per pixel (3 for RGB/BGR, 4 for RGBA/BGRA).</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetBytesPerPixel(PixelFormat format)
    {
        // RGBA and BGRA share a size, as do RGB and BGR, since only the channel order differs. Any
        // other enum value throws rather than guessing a size.
        return format switch
        {
            PixelFormat.RGBA => RendererConstants.BytesPerPixelRgba,
            PixelFormat.BGRA => RendererConstants.BytesPerPixelRgba,
            PixelFormat.RGB => RendererConstants.BytesPerPixelRgb,
            PixelFormat.BGR => RendererConstants.BytesPerPixelRgb,
            _ => throw new ArgumentException($"Unsupported pixel format: {format}", nameof(format))
        };
    }

    /// <summary>
    /// Calculates the stride (bytes per row) for a given width and pixel format.
    /// Optionally aligns stride to a specific byte boundary for SIMD efficiency.
    /// </summary>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="format">Pixel format.</param>
    /// <param name="alignment">Alignment boundary in bytes (default: 1, no alignment).</param>
    /// <returns>Stride in bytes (not pixels).</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetStride(int width, PixelFormat format, int alignment = 1)
    {
        int bytesPerPixel = GetBytesPerPixel(format);
        // The arithmetic is int, so callers keep width times bytes per pixel, and later times
        // height, within int range.
        int stride = width * bytesPerPixel;

        // Align to boundary if requested (useful for SIMD operations)
        if (alignment > 1)
        {
            // Rounds up to the next multiple of alignment, which need not be a power of two.
            // Example: width 5 RGB gives 15 bytes, and alignment 16 makes it 16. An alignment of 0
            // or less skips this block, so the modulo never divides by zero.
            int remainder = stride % alignment;
            if (remainder != 0)
            {
                stride += alignment - remainder;
            }
        }

        return stride;
    }

    /// <summary>
    /// Calculates the total buffer size for an image.
    /// </summary>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    /// <param name="format">Pixel format.</param>
    /// <param name="alignment">Stride alignment in bytes (default: 1, no alignment).</param>
    /// <returns>Total buffer size in bytes.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetBufferSize(int width, int height, PixelFormat format, int alignment = 1)
    {
        // Padding applies to every row, the last one included. Example: 10 RGBA pixels with
        // alignment 16 give a stride of 40 rounded to 48, so 3 rows need 144 bytes.
        return GetStride(width, format, alignment) * height;
    }

    /// <summary>
    /// Converts RGBA pixels to BGRA in-place using hardware-accelerated SIMD operations.
    /// Falls back to scalar loop on platforms without SIMD support.
    /// </summary>
    /// <param name="pixels">Pixel buffer to convert (modified in-place).</param>
    /// <exception cref="ArgumentException">Thrown when buffer length is not a multiple of 4.</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void ConvertRgbaToBgra(Span<byte> pixels)
    {
        // Validate buffer alignment
        if (pixels.Length % RendererConstants.BytesPerPixelRgba != 0)
        {
            // The tail loop swaps bytes i and i+2 in steps of 4, so a partial pixel at the end
            // would be read and written past the buffer. Rejecting it here keeps every index in
            // range.
            throw new ArgumentException(
                "Pixel buffer length must be a multiple of 4 for RGBA/BGRA conversion",
                nameof(pixels));
        }

        // An empty span pins to a null pointer, but its length of 0 keeps every loop from touching
        // it.
        fixed (byte* ptr = &pixels.GetPinnableReference())
        {
            int i = 0;
            // Vector loops stop before a partial vector. The leftover, under 32 or 16 bytes, is
            // still whole pixels because both widths are multiples of 4, and it goes to the scalar
            // loop.
            int length = pixels.Length;

            // AVX2 vectorized swizzling (32 bytes = 8 pixels per iteration)
            if (Avx2.IsSupported)
            {
                // Shuffle mask to swap R and B channels: RGBA → BGRA
                // Original layout: [R][G][B][A][R][G][B][A]...
                // Target layout:   [B][G][R][A][B][G][R][A]...
                // Indices are relative to each 128-bit lane
                var shuffleMask = Vector256.Create(
                    (byte)2, 1, 0, 3,  // First 128-bit lane
                    6, 5, 4, 7,
                    10, 9, 8, 11,
                    14, 13, 12, 15,
                    2, 1, 0, 3,  // Second 128-bit lane
                    6, 5, 4, 7,
                    10, 9, 8, 11,
                    14, 13, 12, 15);

                // Process 32 bytes (8 pixels) per iteration
                for (; i <= length - 32; i += 32)
                {
                    // These loads and stores accept unaligned addresses, so the buffer needs no
                    // 32-byte alignment to convert correctly.
                    var pixelsVec = Avx.LoadVector256(ptr + i);
                    var result = Avx2.Shuffle(pixelsVec, shuffleMask);
                    Avx.Store(ptr + i, result);
                }
            }
            // ARM NEON vectorized swizzling (16 bytes = 4 pixels per iteration)
            else if (AdvSimd.Arm64.IsSupported)
            {
                // Shuffle mask to swap R and B channels: RGBA → BGRA
                var shuffleMask = Vector128.Create(
                    (byte)2, 1, 0, 3,     // First pixel
                    6, 5, 4, 7,     // Second pixel
                    10, 9, 8, 11,   // Third pixel
                    14, 13, 12, 15); // Fourth pixel

                // Process 16 bytes (4 pixels) per iteration
                for (; i <= length - 16; i += 16)
                {
                    var pixelsVec = AdvSimd.LoadVector128(ptr + i);
                    // Each output byte takes the input byte at its mask index, so within every
                    // pixel byte 0 receives byte 2 and byte 2 receives byte 0. This lookup is an
                    // Arm64 instruction, hence the AdvSimd.Arm64 check.
                    var result = AdvSimd.Arm64.VectorTableLookup(pixelsVec, shuffleMask);
                    AdvSimd.Store(ptr + i, result);
                }
            }

            // Scalar fallback for remaining pixels or platforms without SIMD
            for (; i < length; i += RendererConstants.BytesPerPixelRgba)
            {
                // Swap R and B channels (G and A stay in place)
                byte temp = ptr[i];
                ptr[i] = ptr[i + 2]; // Move B to first position
                ptr[i + 2] = temp;   // Move R to third position
            }
        }
    }

    /// <summary>
    /// Converts BGRA pixels to RGBA in-place using hardware-accelerated SIMD operations.
    /// This is the inverse of ConvertRgbaToBgra (same shuffle operation).
    /// </summary>
    /// <param name="pixels">Pixel buffer to convert (modified in-place).</param>
    /// <exception cref="ArgumentException">Thrown when buffer length is not a multiple of 4.</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ConvertBgraToRgba(Span<byte> pixels)
    {
        // BGRA → RGBA is the same operation as RGBA → BGRA (swap R and B)
        ConvertRgbaToBgra(pixels);
    }

    /// <summary>
    /// Converts RGB pixels to RGBA by adding an alpha channel (set to 255).
    /// </summary>
    /// <param name="sourceRgb">Source RGB buffer (3 bytes per pixel).</param>
    /// <param name="destinationRgba">Destination RGBA buffer (4 bytes per pixel).</param>
    /// <exception cref="ArgumentException">Thrown when buffer sizes are invalid.</exception>
    public static void ConvertRgbToRgba(ReadOnlySpan<byte> sourceRgb, Span<byte> destinationRgba)
    {
        // Only whole RGB pixels are accepted, and a trailing partial pixel throws instead of being
        // dropped.
        if (sourceRgb.Length % RendererConstants.BytesPerPixelRgb != 0)
        {
            throw new ArgumentException(
                "Source buffer length must be a multiple of 3 for RGB conversion",
                nameof(sourceRgb));
        }

        int pixelCount = sourceRgb.Length / RendererConstants.BytesPerPixelRgb;
        // A larger destination is allowed, and bytes past pixelCount * 4 keep their old values.
        // Example: 6 source bytes are 2 pixels and need 8 destination bytes.
        if (destinationRgba.Length < pixelCount * RendererConstants.BytesPerPixelRgba)
        {
            throw new ArgumentException(
                $"Destination buffer too small: need {pixelCount * RendererConstants.BytesPerPixelRgba} bytes, got {destinationRgba.Length}",
                nameof(destinationRgba));
        }

        int srcIdx = 0;
        int dstIdx = 0;

        for (int pixel = 0; pixel < pixelCount; pixel++)
        {
            // Copy RGB channels
            destinationRgba[dstIdx++] = sourceRgb[srcIdx++];  // R
            destinationRgba[dstIdx++] = sourceRgb[srcIdx++];  // G
            destinationRgba[dstIdx++] = sourceRgb[srcIdx++];  // B
            destinationRgba[dstIdx++] = 255;                  // A (fully opaque)
        }
    }

    /// <summary>
    /// Converts RGBA pixels to RGB by dropping the alpha channel.
    /// </summary>
    /// <param name="sourceRgba">Source RGBA buffer (4 bytes per pixel).</param>
    /// <param name="destinationRgb">Destination RGB buffer (3 bytes per pixel).</param>
    /// <exception cref="ArgumentException">Thrown when buffer sizes are invalid.</exception>
    public static void ConvertRgbaToRgb(ReadOnlySpan<byte> sourceRgba, Span<byte> destinationRgb)
    {
        if (sourceRgba.Length % RendererConstants.BytesPerPixelRgba != 0)
        {
            throw new ArgumentException(
                "Source buffer length must be a multiple of 4 for RGBA conversion",
                nameof(sourceRgba));
        }

        int pixelCount = sourceRgba.Length / RendererConstants.BytesPerPixelRgba;
        // Same rule in reverse: 8 source bytes are 2 pixels and need 6 destination bytes, and any
        // extra destination bytes are untouched.
        if (destinationRgb.Length < pixelCount * RendererConstants.BytesPerPixelRgb)
        {
            throw new ArgumentException(
                $"Destination buffer too small: need {pixelCount * RendererConstants.BytesPerPixelRgb} bytes, got {destinationRgb.Length}",
                nameof(destinationRgb));
        }

        int srcIdx = 0;
        int dstIdx = 0;

        for (int pixel = 0; pixel < pixelCount; pixel++)
        {
            // Copy RGB channels, skip alpha
            destinationRgb[dstIdx++] = sourceRgba[srcIdx++]; // R
            destinationRgb[dstIdx++] = sourceRgba[srcIdx++]; // G
            destinationRgb[dstIdx++] = sourceRgba[srcIdx++]; // B
            srcIdx++; // Skip A (alpha)
        }
    }

    /// <summary>
    /// Detects the likely pixel format from bytes per pixel.
    /// This is a heuristic and may not be 100% accurate.
    /// </summary>
    /// <param name="bytesPerPixel">Bytes per pixel (3 or 4).</param>
    /// <param name="preferRgba">For 4-byte formats, prefer RGBA (true) or BGRA (false) (default: true).</param>
    /// <returns>Detected pixel format.</returns>
    /// <exception cref="ArgumentException">Thrown when bytes per pixel is not 3 or 4.</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PixelFormat DetectFormat(int bytesPerPixel, bool preferRgba = true)
    {
        // 3 bytes never yields BGR, so callers holding BGR data must pass that format themselves.
        // For 4 bytes the choice comes only from preferRgba, not from the data.
        return bytesPerPixel switch
        {
            3 => PixelFormat.RGB, // 3-byte always RGB (ambiguous with BGR)
            4 => preferRgba ? PixelFormat.RGBA : PixelFormat.BGRA,
            _ => throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}", nameof(bytesPerPixel))
        };
    }

    /// <summary>
    /// Checks if the pixel format has an alpha channel.
    /// </summary>
    /// <param name="format">Pixel format to check.</param>
    /// <returns>True if format has alpha channel, false otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAlpha(PixelFormat format)
    {
        // Unknown enum values throw rather than reporting false.
        return format switch
        {
            PixelFormat.RGBA or PixelFormat.BGRA => true,
            PixelFormat.RGB or PixelFormat.BGR => false,
            _ => throw new ArgumentException($"Unsupported pixel format: {format}", nameof(format))
        };
    }

    /// <summary>
    /// Gets the optimal OpenGL format enum for a given pixel format.
    /// </summary>
    /// <param name="format">Pixel format.</param>
    /// <returns>OpenGL format enum value (GL_RGBA, GL_BGRA, GL_RGB, or GL_BGR).</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint GetOpenGLFormat(PixelFormat format)
    {
        // Each case returns the numeric OpenGL enum named beside it. A new PixelFormat member
        // needs a matching case here, or the default throws.
        return format switch
        {
            PixelFormat.RGBA => 0x1908,  // GL_RGBA
            PixelFormat.BGRA => 0x80E1,  // GL_BGRA
            PixelFormat.RGB => 0x1907,   // GL_RGB
            PixelFormat.BGR => 0x80E0,   // GL_BGR
            _ => throw new ArgumentException($"Unsupported pixel format: {format}", nameof(format))
        };
    }
}
