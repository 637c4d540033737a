using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;

namespace Splay.Renderer.Decoders.Video.macOS;

/// <summary>
/// Video decoder for macOS using AVFoundation framework.
/// Provides native macOS video decoding with support for H.264, H.265/HEVC, and other AVFoundation-supported codecs.
/// Uses native BGRA output for direct texture upload without CPU conversion.
/// </summary>
public sealed class AvFoundationDecoder : IVideoDecoder
{
    private nint _decoderHandle = nint.Zero;
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    private byte[]? _pixelBuffer;
    private double _lastDecodedTime = -1;
    private VideoInfo? _videoInfo;
    private bool _initialized;
    private readonly ReaderWriterLockSlim _disposeLock = new();
    private volatile bool _disposed;

    // Native library functions (libSplayVideoDecoder.dylib)
    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint evd_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern void evd_get_info(nint handle, out int width, out int height, out double duration, out double fps);

    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern void evd_get_codec(nint handle, byte[] buffer, int bufferSize);

    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int evd_decode_frame(nint handle, double timeSeconds, byte[] buffer, int bufferSize);

    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern void evd_seek(nint handle, double timeSeconds);

    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern void evd_close(nint handle);

    [DllImport("libSplayVideoDecoder.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int evd_extract_thumbnail(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, 
        double timeSeconds, 
        byte[] buffer, 
        int bufferSize, 
        int maxWidth, 
        int maxHeight, 
        out int outWidth, 
        out int outHeight);

    /// <inheritdoc/>
    public void Initialize(string filePath)
    {
        // Each instance opens exactly one file for its whole lifetime.
        if (_initialized)
        {
            throw new InvalidOperationException("Decoder already initialized");
        }

        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentNullException(nameof(filePath), "File path cannot be null or empty");
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Video file not found: {filePath}", filePath);
        }

        try
        {
            _decoderHandle = evd_open(filePath);
            if (_decoderHandle == nint.Zero)
            {
                throw new InvalidOperationException($"Failed to open video: {filePath}. File may be corrupted or in an unsupported format.");
            }

            // Get video info
            evd_get_info(_decoderHandle, out int width, out int height, out double duration, out double fps);

            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException($"Invalid video dimensions: {width}x{height}");
            }
            if (duration < 0)
            {
                throw new InvalidOperationException($"Invalid video duration: {duration} seconds");
            }
            // Handle zero-duration or very short videos (static images as video, etc.)
            if (duration == 0)
            {
                Console.WriteLine("[AVFoundationDecoder] Warning: Video has zero duration, treating as single-frame video");
                // A 1 ms duration keeps later divisions and clamps positive and lets the file play
                // as a single frame.
                duration = 0.001; // 1ms minimum
            }
            if (fps <= 0)
            {
                Console.WriteLine($"[AVFoundationDecoder] Warning: Invalid frame rate ({fps}), defaulting to 30fps");
                // fps feeds the end-of-video clamp in DecodeFrame as 1/fps, so it must stay
                // positive.
                fps = 30.0; // Default to 30fps if not available
            }

            // Get codec name
            byte[] codecBuffer = new byte[64];
            evd_get_codec(_decoderHandle, codecBuffer, codecBuffer.Length);
            // The native side may fill all 64 bytes with no terminator; in that case the whole
            // buffer is taken as the codec name.
            int nullIndex = Array.IndexOf(codecBuffer, (byte)0);
            if (nullIndex < 0)
            {
                nullIndex = codecBuffer.Length;
            }
            string codec = Encoding.UTF8.GetString(codecBuffer, 0, nullIndex);

            // Calculate output dimensions (scale large videos to limit GPU memory)
            CalculateOutputDimensions(width, height, out _outputWidth, out _outputHeight);
            
            // Allocate buffer with output dimensions (BGRA = 4 bytes per pixel)
            int bufferSize = _outputWidth * _outputHeight * 4;
            // Rent can return a larger array than requested; bufferSize, not the array length, is
            // the valid frame length.
            _pixelBuffer = _bufferPool.Rent(bufferSize);
            
            // Report output dimensions in VideoInfo (matching the decoded frames)
            _videoInfo = new VideoInfo
            {
                Width = _outputWidth,
                Height = _outputHeight,
                DurationSeconds = duration,
                FramesPerSecond = fps,
                Codec = codec,
                PixelFormat = PixelFormat.BGRA
            };

            _initialized = true;
        }
        catch
        {
            // A failure here runs the full Dispose, so the rented buffer and native handle are
            // released. The instance is then permanently disposed, and a new decoder is needed for
            // a retry.
            Dispose();
            throw;
        }
    }

    // Scale limits for GPU texture size management
    private const int MaxOutputWidth = 1920;
    private const int MaxOutputHeight = 1080;
    private int _outputWidth;
    private int _outputHeight;

    /// <summary>
    /// Calculates output dimensions, scaling down videos that exceed maximum dimensions.
    /// Preserves aspect ratio and ensures even dimensions (required by some codecs).
    /// </summary>
    private static void CalculateOutputDimensions(int sourceWidth, int sourceHeight, out int outputWidth, out int outputHeight)
    {
        // Sources within 1920x1080 pass through unchanged, including odd sizes; evening only
        // applies when scaling.
        if (sourceWidth <= MaxOutputWidth && sourceHeight <= MaxOutputHeight)
        {
            outputWidth = sourceWidth;
            outputHeight = sourceHeight;
            return;
        }

        // Calculate scale factor to fit within max dimensions while preserving aspect ratio
        double scaleX = (double)MaxOutputWidth / sourceWidth;
        double scaleY = (double)MaxOutputHeight / sourceHeight;
        // The smaller factor keeps both sides inside the limits. For example, 4096x2160 gives
        // min(0.46875, 0.5) = 0.46875, so the output is 1920 by 1012.5, which truncates to 1012. A
        // 3840x2160 source gives exactly 1920x1080.
        double scale = Math.Min(scaleX, scaleY);

        // Apply scale and ensure even dimensions (some codecs require this)
        outputWidth = ((int)(sourceWidth * scale)) & ~1;  // Round down to even
        outputHeight = ((int)(sourceHeight * scale)) & ~1;

        // Ensure minimum dimensions
        outputWidth = Math.Max(outputWidth, 2);
        outputHeight = Math.Max(outputHeight, 2);
    }

    /// <inheritdoc/>
    public VideoInfo GetVideoInfo()
    {
        if (!_initialized || _videoInfo == null)
        {
            throw new InvalidOperationException("Decoder not initialized");
        }

        return _videoInfo;
    }

    /// <inheritdoc/>
    public PixelFrame DecodeFrame(double timeSeconds)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Decoder not initialized");
        }

        // Quick check before acquiring lock
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AvFoundationDecoder));
        }

        try
        {
            // Try to acquire read lock with timeout
            if (!_disposeLock.TryEnterReadLock(100))
            {
                // Timeout - decoder may be busy or being disposed
                return new PixelFrame
                {
                    Pixels = ReadOnlySpan<byte>.Empty,
                    Width = 0,
                    Height = 0,
                    Format = PixelFormat.BGRA
                };
            }
            
            try
            {
                // Double-check after acquiring lock
                if (_disposed || _decoderHandle == nint.Zero || _pixelBuffer == null)
                {
                    throw new ObjectDisposedException(nameof(AvFoundationDecoder));
                }

                // Clamp time to valid range to prevent decoder errors
                if (_videoInfo != null)
                {
                    // Leave a small buffer from the end to avoid EOF issues
                    double maxTime = Math.Max(0, _videoInfo.DurationSeconds - (1.0 / _videoInfo.FramesPerSecond));
                    timeSeconds = Math.Clamp(timeSeconds, 0, maxTime);
                }
                else
                {
                    timeSeconds = Math.Max(0, timeSeconds);
                }

                // Seek if we've jumped significantly
                if (Math.Abs(timeSeconds - _lastDecodedTime) > 0.5)
                {
                    SeekInternal(timeSeconds);
                }

                int bufferSize = _outputWidth * _outputHeight * 4;

                // The native call writes at most bufferSize bytes, which is the scaled output
                // size; the pooled array may be longer than that, so the frame span below is cut
                // to exactly bufferSize.
                int result = evd_decode_frame(_decoderHandle, timeSeconds, _pixelBuffer, bufferSize);
                if (result < 0)
                {
                    // Return empty frame on error
                    return new PixelFrame
                    {
                        Pixels = ReadOnlySpan<byte>.Empty,
                        Width = 0,
                        Height = 0,
                        Format = PixelFormat.BGRA
                    };
                }

                _lastDecodedTime = timeSeconds;

                // The returned span points into _pixelBuffer, which every decode reuses and
                // Dispose returns to the pool. A caller must copy or upload the pixels before the
                // next DecodeFrame or Dispose.
                return new PixelFrame
                {
                    Pixels = new ReadOnlySpan<byte>(_pixelBuffer, 0, bufferSize),
                    Width = _outputWidth,
                    Height = _outputHeight,
                    Format = PixelFormat.BGRA
                };
            }
            finally
            {
                // Safely exit read lock even if dispose is happening
                try
                {
                    // Dispose ends by disposing the lock itself, so exiting it can throw; the
                    // catches below keep that from escaping the finally.
                    _disposeLock.ExitReadLock();
                }
                catch (ObjectDisposedException)
                {
                    // Lock was disposed - normal during dispose
                }
                catch (SynchronizationLockException)
                {
                    // Lock not held - shouldn't happen but handle gracefully
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Expected during disposal
            return new PixelFrame
            {
                Pixels = ReadOnlySpan<byte>.Empty,
                Width = 0,
                Height = 0,
                Format = PixelFormat.BGRA
            };
        }
    }

    /// <inheritdoc/>
    public void Seek(double timeSeconds)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Decoder not initialized");
        }

        // The read lock keeps Dispose from closing the handle while the native seek runs.
        try
        {
            _disposeLock.EnterReadLock();
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        try
        {
            if (!_disposed)
                SeekInternal(timeSeconds);
        }
        finally
        {
            _disposeLock.ExitReadLock();
        }
    }

    private void SeekInternal(double timeSeconds)
    {
        if (_decoderHandle != nint.Zero)
        {
            evd_seek(_decoderHandle, timeSeconds);
            // The position is recorded after a seek so DecodeFrame's jump check measures from the
            // seek target.
            _lastDecodedTime = timeSeconds;
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Check if already disposed without acquiring lock
        if (_disposed)
        {
            return;
        }

        // Mark as disposed first to prevent new operations
        _disposed = true;
        _initialized = false;

        // Try to acquire write lock with retries - ensures no threads are using the decoder
        bool lockAcquired = false;
        try
        {
            // Try multiple times with shorter waits to avoid blocking too long
            for (int retry = 0; retry < 5 && !lockAcquired; retry++)
            {
                lockAcquired = _disposeLock.TryEnterWriteLock(500);
                if (!lockAcquired)
                {
                    // Give active operations time to complete
                    System.Threading.Thread.Sleep(50);
                }
            }
            
            // If still not acquired, wait for the lock without a timeout
            if (!lockAcquired)
            {
                // Force acquire - we've already marked as disposed so operations will fail gracefully
                _disposeLock.EnterWriteLock();
                lockAcquired = true;
            }
        }
        catch (ObjectDisposedException)
        {
            // Lock already disposed by another thread
        }
        catch (LockRecursionException)
        {
            // Lock is already held by this thread (shouldn't happen)
        }
        
        try
        {
            // Have to wrap return in try/catch because macOS native decoder library
            // can crash on shutdown due to timing issues with the native library
            try
            {
                if (_pixelBuffer != null)
                {
                    // The pixel buffer is returned before the native handle is closed, and it is
                    // cleared so decoded frames do not leak to the next renderer of the shared
                    // pool.
                    _bufferPool.Return(_pixelBuffer, clearArray: true);
                    _pixelBuffer = null;
                }
            }
            catch
            {
                // Ignore exceptions from pixel buffer return - may be in shutdown
            }
            
            try
            {
                if (_decoderHandle != nint.Zero)
                {
                    evd_close(_decoderHandle);
                    _decoderHandle = nint.Zero;
                }
            }
            catch
            {
                // Ignore exceptions from native library calls during immediate exit
            }
        }
        finally
        {
            // Only exit write lock if we successfully acquired it
            if (lockAcquired)
            {
                try
                {
                    _disposeLock.ExitWriteLock();
                }
                catch
                {
                    // Ignore exceptions during dispose
                }
            }
            
            // Dispose the lock itself
            try
            {
                // After this the lock cannot be entered again. This is why the instance cannot be
                // reinitialized after Dispose.
                _disposeLock.Dispose();
            }
            catch
            {
                // Ignore exceptions during dispose
            }
        }
    }

    /// <summary>
    /// Validates whether a video file can be decoded. Returns false if the codec is not supported.
    /// </summary>
    /// <param name="filePath">Path to validate.</param>
    /// <param name="errorMessage">Error message if validation fails.</param>
    /// <returns>True if the file can be decoded, false otherwise.</returns>
    public static bool TryValidate(string filePath, out string? errorMessage)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            errorMessage = "File path is empty";
            return false;
        }

        if (!File.Exists(filePath))
        {
            errorMessage = "File not found";
            return false;
        }

        nint handle = nint.Zero;
        try
        {
            // The handle is opened only to probe the file and is always closed in finally, on both
            // success and failure paths.
            handle = evd_open(filePath);
            if (handle == nint.Zero)
            {
                // A zero handle from the native open is reported as an unsupported codec, though
                // it covers any open failure.
                errorMessage = "Video codec not supported on macOS. Please use H.264 or H.265 encoded videos.";
                return false;
            }

            // Quick check that we can get basic info
            evd_get_info(handle, out int width, out int height, out double duration, out double fps);
            
            if (width <= 0 || height <= 0)
            {
                errorMessage = "Invalid video dimensions. The file may be corrupted.";
                return false;
            }

            errorMessage = null;
            return true;
        }
        catch (DllNotFoundException)
        {
            errorMessage = "Video decoder library not found";
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = $"Failed to validate video: {ex.Message}";
            return false;
        }
        finally
        {
            if (handle != nint.Zero)
            {
                try
                {
                    evd_close(handle);
                }
                catch
                {
                    // Ignore exceptions during cleanup
                }
            }
        }
    }

    /// <summary>
    /// Extracts a thumbnail from a video file at the specified time.
    /// Uses native AVAssetImageGenerator for fast, hardware-accelerated extraction.
    /// </summary>
    /// <param name="filePath">Path to the video file.</param>
    /// <param name="timeSeconds">Time in seconds to extract the frame from.</param>
    /// <param name="maxWidth">Maximum output width (default 480).</param>
    /// <param name="maxHeight">Maximum output height (default 270).</param>
    /// <returns>Tuple of (BGRA pixel data, width, height); data is null if extraction failed.</returns>
    public static (byte[]? data, int width, int height) ExtractThumbnail(string filePath, double timeSeconds, int maxWidth = 480, int maxHeight = 270)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return (null, 0, 0);
        }

        // Allocate buffer for max possible thumbnail size
        int bufferSize = maxWidth * maxHeight * 4; // BGRA = 4 bytes per pixel
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(bufferSize);

        try
        {
            int result = evd_extract_thumbnail(filePath, timeSeconds, buffer, bufferSize, 
                maxWidth, maxHeight, out int outWidth, out int outHeight);

            if (result <= 0 || outWidth <= 0 || outHeight <= 0)
            {
                return (null, 0, 0);
            }

            // Copy the extracted data to a new array (the buffer is returned to the pool)
            int dataSize = outWidth * outHeight * 4;
            byte[] thumbnailData = new byte[dataSize];
            
            // Native wrapper returns BGRA format, same as DecodeFrame
            Array.Copy(buffer, thumbnailData, dataSize);

            return (thumbnailData, outWidth, outHeight);
        }
        catch (DllNotFoundException)
        {
            Console.WriteLine("[AvFoundationDecoder] Thumbnail extraction failed: native library not found");
            return (null, 0, 0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AvFoundationDecoder] Thumbnail extraction failed: {ex.Message}");
            return (null, 0, 0);
        }
        finally
        {
            // The array is returned without clearing, so pooled memory can still hold thumbnail
            // pixels.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
