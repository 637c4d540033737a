using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Models;

namespace Splay.Renderer.Outputs;

/// <summary>
/// Output target that samples rendered frames at LED positions for data distribution.
/// </summary>
/// <remarks>
/// Supports both an OpenGL FBO path and a CPU pixel frame path.
/// Uses PBO double-buffering for async GPU→CPU readback to minimize pipeline stalls.
/// LED sampling buffer is 320x180 (not full resolution) to save memory.
/// </remarks>
public sealed class LedMappingOutput : IOutputTarget, ILedPointProvider, IDisposable
{
    /// <summary>
    /// Shared pool: a rented array may be longer than requested, so every read is sliced to
    /// bufferSize.
    /// </summary>
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    private const int RgbaSize = 4; // RGBA bytes per pixel

    /// <summary>
    /// Smaller sampling resolution — LEDs are sparse points, full 4K readback is wasteful.
    /// Sampling at 320x180 keeps pixel readback to ~230K bytes per frame.
    /// </summary>
    private const int SamplingWidth = 320;
    /// <summary>
    /// 320 × 180 × 4 = 230,400 bytes per readback.
    /// </summary>
    private const int SamplingHeight = 180;

    /// <summary>
    /// Captured on the first ConsumeGlFbo call. Dispose deletes the GL objects only if this was
    /// set.
    /// </summary>
    private IGLContext? _gl;

    /// <summary>
    /// Pooled buffer for OpenGL FBO readback (RGBA 320x180).
    /// </summary>
    private byte[]? _glPixelBuffer;

    /// <summary>
    /// Small FBO just for LED sampling — blits full frame down before reading pixels.
    /// Doing blit + read on the small 320x180 buffer is faster than 4K readback.
    /// </summary>
    private uint _samplingFbo;

    private uint _samplingTexture;

    /// <summary>
    /// PBO double-buffers for async GPU→CPU readback of sampling buffer.
    /// </summary>
    private uint _pboA;
    private uint _pboB;
    private int _pboIndex;
    private bool _pbosInitialized;

    /// <summary>
    /// LED point positions to sample against.
    /// </summary>
    private LedPoint[] _ledPoints = Array.Empty<LedPoint>();
    private readonly object _ledPointsLock = new();

    /// <summary>
    /// Tracks LED points that were sampled in the previous frame to enable transition zeroing.
    /// </summary>
    private readonly HashSet<LedPoint> _previouslySampledLeds = new();

    /// <summary>
    /// Tracks LED points sampled during the current frame (reused to avoid allocation).
    /// </summary>
    private readonly HashSet<LedPoint> _sampledThisFrame = new(256);

    /// <summary>
    /// Counters for debugging.
    /// </summary>
    private long _consumeFrameCount = 0;
    private long _ledsSetToBlack = 0;
    private long _ledsSetToColor = 0;

    /// <inheritdoc />
    public required string Id { get; init; }

    /// <inheritdoc />
    public bool IsActive { get; set; } = true;

    /// <inheritdoc />
    public OutputType Type => OutputType.LedMapping;

    /// <inheritdoc />
    public bool IsVisible => false; // LED mapping doesn't show a visible window

    /// <inheritdoc />
    public int Priority => 100;

    /// <summary>
    /// Requested sampling width — smaller buffer for efficiency.
    /// </summary>
    public int RequestedWidth => SamplingWidth;

    /// <summary>
    /// Requested sampling height — smaller buffer for efficiency.
    /// </summary>
    public int RequestedHeight => SamplingHeight;

    /// <inheritdoc />
    public void Initialize()
    {
        // Nothing to initialize — output is passive (pixels are provided)
    }

    /// <summary>
    /// Sets up the sampling FBO and PBOs.
    /// </summary>
    private unsafe void InitializeSamplingFbo(IGLContext gl)
    {
        // Created lazily from ConsumeGlFbo, where a GL context is supplied, rather than in
        // Initialize.
        _samplingFbo = gl.GenFramebuffer();
        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.Framebuffer, _samplingFbo);

        _samplingTexture = gl.GenTexture();
        gl.BindTexture(Silk.NET.OpenGL.TextureTarget.Texture2D, _samplingTexture);
        // A null data pointer allocates storage for the texture without uploading anything.
        gl.TexImage2D(Silk.NET.OpenGL.TextureTarget.Texture2D, 0,
            (int)Silk.NET.OpenGL.InternalFormat.Rgba8, SamplingWidth,
            SamplingHeight, 0, Silk.NET.OpenGL.PixelFormat.Rgba,
            Silk.NET.OpenGL.PixelType.UnsignedByte, null);
        gl.TexParameter(Silk.NET.OpenGL.TextureTarget.Texture2D,
            Silk.NET.OpenGL.TextureParameterName.TextureMinFilter,
            (int)Silk.NET.OpenGL.TextureMinFilter.Linear);
        gl.TexParameter(Silk.NET.OpenGL.TextureTarget.Texture2D,
            Silk.NET.OpenGL.TextureParameterName.TextureMagFilter,
            (int)Silk.NET.OpenGL.TextureMinFilter.Linear);

        gl.FramebufferTexture2D(Silk.NET.OpenGL.FramebufferTarget.Framebuffer,
            Silk.NET.OpenGL.FramebufferAttachment.ColorAttachment0,
            Silk.NET.OpenGL.TextureTarget.Texture2D, _samplingTexture, 0);

        var status = gl.CheckFramebufferStatus(Silk.NET.OpenGL.FramebufferTarget.Framebuffer);
        if (status != Silk.NET.OpenGL.GLEnum.FramebufferComplete)
        {
            throw new InvalidOperationException($"Sampling FBO is incomplete: {status}");
        }

        // Unbound so later drawing does not land in the sampling target.
        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.Framebuffer, 0);

        // Initialize PBOs for async GPU→CPU readback
        var bufferSize = SamplingWidth * SamplingHeight * RgbaSize;
        InitializePbos(gl, bufferSize);
    }

    /// <summary>
    /// Initializes PBO double-buffers for async GPU→CPU readback.
    /// </summary>
    private unsafe void InitializePbos(IGLContext gl, int bufferSize)
    {
        // Locals are used because the address of a class field cannot be taken without pinning.
        uint pboA = 0, pboB = 0;
        gl.GenBuffers(1, &pboA);
        gl.GenBuffers(1, &pboB);

        _pboA = pboA;
        _pboB = pboB;

        gl.BindBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer, _pboA);
        // StreamRead marks the buffer as written by the GPU and read once by the CPU per frame.
        gl.BufferData(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer,
            (nuint)bufferSize, null, Silk.NET.OpenGL.BufferUsageARB.StreamRead);

        gl.BindBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer, _pboB);
        gl.BufferData(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer,
            (nuint)bufferSize, null, Silk.NET.OpenGL.BufferUsageARB.StreamRead);

        // Left unbound because, while a pack buffer is bound, ReadPixels treats its pointer as an
        // offset into that buffer, which would break the synchronous path.
        gl.BindBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer, 0);

        _pboIndex = 0;
        _pbosInitialized = true;
    }

    /// <inheritdoc />
    public unsafe void ConsumeGlFbo(IGLContext gl, uint fboHandle, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);

        _consumeFrameCount++;

        // Debug counters reset every 2 seconds
        LogDebugPeriodically();

        // Only the first context is kept; Dispose deletes objects through it.
        if (_gl == null)
            _gl = gl;

        // GL never hands out 0 as a generated name, so 0 means the sampling FBO has not been
        // created yet.
        if (_samplingFbo == 0u)
        {
            InitializeSamplingFbo(gl);
        }

        // Snapshot the LED points reference so resizes don't alter it mid-frame
        LedPoint[] activePoints;
        // The lock only guards reading the reference; sampling then works on the snapshot without
        // holding it.
        lock (_ledPointsLock)
        {
            activePoints = _ledPoints;
        }

        // With no points this returns before any readback, and, unlike the CPU path, it leaves the
        // tracking set untouched.
        if (activePoints.Length == 0)
        {
            return;
        }

        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.ReadFramebuffer, fboHandle);
        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.DrawFramebuffer, _samplingFbo);

        // The whole source frame is scaled into 320x180 with linear filtering. Aspect ratio is not
        // kept, but normalized LED coordinates still map correctly.
        gl.BlitFramebuffer(0, 0, width, height, 0, 0, SamplingWidth, SamplingHeight,
            Silk.NET.OpenGL.ClearBufferMask.ColorBufferBit, Silk.NET.OpenGL.BlitFramebufferFilter.Linear);

        // ReadPixels reads from the bound read framebuffer, so the read target is switched to the
        // downscaled image.
        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.ReadFramebuffer, _samplingFbo);

        int bufferSize = SamplingWidth * SamplingHeight * RgbaSize;
        // A new array is rented only when there is none or it is too small.
        if (_glPixelBuffer == null || _glPixelBuffer.Length < bufferSize)
        {
            if (_glPixelBuffer != null)
                _bufferPool.Return(_glPixelBuffer);
            _glPixelBuffer = _bufferPool.Rent(bufferSize);
        }

        if (_pbosInitialized)
        {
            // PBO async readback: read into one buffer, map/read from the other
            int mapIndex = _pboIndex; // This frame's mapped buffer
            // The indices alternate between 0 and 1, so the two buffers swap roles on every call.
            int readIndex = (_pboIndex + 1) % 2; // This frame's readback target

            uint bufferToRead = (mapIndex == 0) ? _pboA : _pboB;
            uint bufferToMap = (readIndex == 0) ? _pboA : _pboB;

            // Start async read into the other buffer (PBO is bound to PIXEL_PACK_BUFFER)
            gl.BindBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer, bufferToMap);
            // With a pack buffer bound, the null pointer means offset 0 into it, and the call can
            // return before the transfer finishes.
            gl.ReadPixels(0, 0, SamplingWidth, SamplingHeight,
                Silk.NET.OpenGL.PixelFormat.Rgba, Silk.NET.OpenGL.PixelType.UnsignedByte, null);

            // Map + read from previous buffer (async, data already moved by GPU)
            gl.BindBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer, bufferToRead);
            // This maps the buffer filled on the previous call, so sampled colours lag the
            // rendered frame by one call.
            void* mappedPtr = gl.MapBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer,
                Silk.NET.OpenGL.BufferAccessARB.ReadOnly);

            // If mapping fails, no sampling happens on this call, but the buffers still swap
            // below.
            if ((IntPtr)mappedPtr != IntPtr.Zero)
            {
                var srcSpan = new Span<byte>(mappedPtr, bufferSize);
                fixed (byte* dstPtr = _glPixelBuffer)
                {
                    srcSpan.CopyTo(new Span<byte>(dstPtr, bufferSize));
                }
                // The buffer must be unmapped before a later ReadPixels can write into it.
                gl.UnmapBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer);

                // FBO has row 0 at bottom (GL convention), so isGlCoordinates=true
                SampleLedPointsFromBuffer(
                    _glPixelBuffer.AsSpan(0, bufferSize),
                    SamplingWidth, SamplingHeight, isGlCoordinates: true);
            }

            gl.BindBuffer(Silk.NET.OpenGL.BufferTargetARB.PixelPackBuffer, 0);
            _pboIndex = readIndex; // Next frame maps the buffer filled this frame (swapping)
        }
        else
        {
            // Fallback: synchronous readback
            fixed (byte* ptr = _glPixelBuffer)
            {
                // The synchronous path: ReadPixels writes straight into the pinned managed array
                // and waits for the GPU.
                gl.ReadPixels(0, 0, SamplingWidth, SamplingHeight,
                    Silk.NET.OpenGL.PixelFormat.Rgba, Silk.NET.OpenGL.PixelType.UnsignedByte, ptr);
            }
            // FBO has row 0 at bottom (GL convention), so isGlCoordinates=true
            SampleLedPointsFromBuffer(
                _glPixelBuffer.AsSpan(0, bufferSize),
                SamplingWidth, SamplingHeight, isGlCoordinates: true);
        }

        // Unbound so the caller's later drawing does not land in the sampling target.
        gl.BindFramebuffer(Silk.NET.OpenGL.FramebufferTarget.Framebuffer, 0);
    }

    /// <inheritdoc />
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void ConsumePixels(PixelFrame frame)
    {
        // Snapshot the LED points reference so resizes don't alter it mid-frame
        LedPoint[] activePoints;
        lock (_ledPointsLock)
        {
            activePoints = _ledPoints;
        }

        if (activePoints.Length == 0)
        {
            // Forget previously sampled LEDs since no points are tracked
            ZeroOutPreviouslySampledLeds();
            return;
        }

        // Sample pixel values at LED positions
        int width = frame.Width;
        int height = frame.Height;
        int maxX = width - 1;
        int maxY = height - 1;

        // Reuse HashSet instead of allocating new one per frame
        _sampledThisFrame.Clear();

        // Example: X = 0.5 at width 1920 gives column 960. X = 1.0 gives 1920, which the clamp
        // turns into 1919.
        foreach (var led in activePoints)
        {
            // Convert normalized coordinates to pixel indices
            int px = (int)(led.X * width);
            int py = (int)(led.Y * height);
            px = Math.Clamp(px, 0, maxX);
            py = Math.Clamp(py, 0, maxY);

            // Sample pixel from frame
            var (r, g, b, _) = frame.GetPixel(px, py);
            led.SampledR = r;
            led.SampledG = g;
            led.SampledB = b;

            // Only LEDs actually sampled on this call are added; ZeroOutTransitionedLeds uses this
            // set.
            _sampledThisFrame.Add(led);
        }

        // Zero out LEDs that were in _previouslySampledLeds but not in current sample set
        ZeroOutTransitionedLeds(_sampledThisFrame);
    }

    /// <summary>
    /// Samples LED points from RGBA pixel buffer.
    /// </summary>
    /// <param name="pixels">RGBA pixel data (4 bytes per pixel).</param>
    /// <param name="width">Frame width (pixels per row).</param>
    /// <param name="height">Frame height (rows).</param>
    /// <param name="isGlCoordinates">True if pixels are in GL coordinate system (row 0 at bottom). If false, pixels are in standard image coordinates (row 0 at top).</param>
    /// <remarks>
    /// GL textures have row 0 at the BOTTOM. ReadPixels reads the framebuffer
    /// directly without any Y-flip. Therefore pixels[0..width] = bottom row of the image, and
    /// the last row = top row.
    /// </remarks>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void SampleLedPointsFromBuffer(ReadOnlySpan<byte> pixels, int width, int height, bool isGlCoordinates)
    {
        // Snapshot the LED points reference so resizes don't alter it mid-frame
        LedPoint[] activePoints;
        lock (_ledPointsLock)
        {
            activePoints = _ledPoints;
        }

        if (activePoints.Length == 0)
        {
            ZeroOutPreviouslySampledLeds();
            return;
        }

        int maxX = width - 1;
        int maxY = height - 1;

        // Reuse HashSet instead of allocating new one per frame
        _sampledThisFrame.Clear();

        foreach (var led in activePoints)
        {
            double normX = led.X;
            double normY = led.Y;  // Normalized coordinates use standard convention: Y=0 at top

            // If pixels are in GL coordinates (row 0 at bottom), flip Y to convert to standard convention
            if (isGlCoordinates)
            {
                // Example: Y = 0.25 (upper quarter) becomes 0.75, i.e. row 135 of 180 counted from
                // the bottom.
                normY = 1.0 - normY;
            }

            int px = (int)(normX * width);
            int py = (int)(normY * height);
            px = Math.Clamp(px, 0, maxX);
            py = Math.Clamp(py, 0, maxY);

            // RGBA format, 4 bytes per pixel
            int bufferIndex = (py * width + px) * 4;

            // Guards against a buffer shorter than width × height × 4. LEDs skipped here are not
            // added to the set, so they go black if they were sampled last time.
            if (bufferIndex + 4 <= pixels.Length)
            {
                led.SampledR = pixels[bufferIndex];
                led.SampledG = pixels[bufferIndex + 1];
                led.SampledB = pixels[bufferIndex + 2];

                _sampledThisFrame.Add(led);
            }
        }

        // Zero out LEDs that were in _previouslySampledLeds but not in current sample set
        ZeroOutTransitionedLeds(_sampledThisFrame);
    }

    /// <summary>
    /// Only forgets the tracking set; colours already written to the LEDs stay as they are.
    /// </summary>
    private void ZeroOutPreviouslySampledLeds()
    {
        // No active points — stop tracking the previously sampled ones
        _previouslySampledLeds.Clear();
    }

    /// <summary>
    /// LedPoint does not override equality, so both sets compare by reference. An LED replaced by a
    /// new object with the same Id counts as a different LED.
    /// </summary>
    private void ZeroOutTransitionedLeds(HashSet<LedPoint> sampledThisFrame)
    {
        // Zero out LEDs that were in _previouslySampledLeds but not in current sample set,
        // so LEDs that are no longer sampled go black instead of keeping stale colors.
        foreach (var led in _previouslySampledLeds)
        {
            if (!sampledThisFrame.Contains(led))
            {
                // LED no longer has a sample — set to black (DMX 0,0,0 = "empty")
                led.SampledR = 0;
                led.SampledG = 0;
                led.SampledB = 0;
            }
        }

        // Update previouslySampledLeds for next frame
        _previouslySampledLeds.Clear();
        // Copied in rather than swapping sets, because _sampledThisFrame is cleared and reused on
        // the next call.
        foreach (var led in sampledThisFrame)
        {
            _previouslySampledLeds.Add(led);
        }
    }

    /// <summary>
    /// Updates the snapshot of LED point positions to sample against.
    /// </summary>
    /// <param name="points">New LED point array. Takes effect on the next frame.</param>
    public void UpdateLedPoints(LedPoint[] points)
    {
        ArgumentNullException.ThrowIfNull(points);

        lock (_ledPointsLock)
        {
            // Replaces the reference only; a frame already sampling keeps its old snapshot until
            // it finishes.
            _ledPoints = points;
        }
    }

    /// <summary>
    /// Gets the count of LED points currently being tracked.
    /// </summary>
    public int TrackedPointCount
    {
        get
        {
            lock (_ledPointsLock)
            {
                return _ledPoints.Length;
            }
        }
    }

    /// <inheritdoc />
    int ILedPointProvider.LedPointCount => TrackedPointCount;

    /// <summary>
    /// Gets a snapshot of the current tracked LED points.
    /// </summary>
    /// <returns>A copy of the current LED point array with sampled color values.</returns>
    public LedPoint[] GetLedPoints()
    {
        lock (_ledPointsLock)
        {
            // Copies the array, not the LedPoint objects, so the sampled values in the copy keep
            // changing as frames arrive.
            return _ledPoints.ToArray();
        }
    }

    /// <summary>
    /// Gets direct reference to LED points (for high-frequency readers).
    /// WARNING: The returned array object may be replaced on the next UpdateLedPoints() call.
    /// Callers should only read from the array, never modify it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public LedPoint[] GetLedPointsDirect()
    {
        // Return the array field directly — no lock needed since we're reading a stable snapshot.
        // UpdateLedPoints() replaces the field with a new array (never modifies existing), so the
        // caller holds a valid immutable reference for as long as they read it.
        return _ledPoints;
    }

    /// <summary>
    /// Resets the debug counters periodically.
    /// </summary>
    private void LogDebugPeriodically()
    {
        // Resets the counters at most once every 2 seconds. The first call always resets, because
        // _lastDebugLog starts at MinValue.
        var now = DateTime.UtcNow;
        if ((now - _lastDebugLog).TotalSeconds < 2)
            return;

        _lastDebugLog = now;
        _ledsSetToBlack = 0;
        _ledsSetToColor = 0;
    }

    /// <summary>
    /// Timestamp of last debug counter reset — used for throttling.
    /// </summary>
    private DateTime _lastDebugLog = DateTime.MinValue;

    /// <summary>
    /// Disposes the sampling FBO, PBOs, and pooled buffers.
    /// </summary>
    public unsafe void Dispose()
    {
        // Return pooled buffer
        if (_glPixelBuffer != null)
        {
            // The pooled array is returned first, since that needs no GL context.
            _bufferPool.Return(_glPixelBuffer);
            _glPixelBuffer = null;
        }

        if (_gl != null)
        {
            if (_samplingTexture != 0)
            {
                _gl.DeleteTexture(_samplingTexture);
                _samplingTexture = 0;
            }
            if (_samplingFbo != 0)
            {
                _gl.DeleteFramebuffer(_samplingFbo);
                _samplingFbo = 0;
            }
            if (_pboA != 0)
            {
                // Copied to a local because DeleteBuffers needs an address and a class field
                // cannot be addressed without pinning.
                uint del = _pboA;
                _gl.DeleteBuffers(1, &del);
                _pboA = 0;
            }
            if (_pboB != 0)
            {
                uint del = _pboB;
                _gl.DeleteBuffers(1, &del);
                _pboB = 0;
            }
            _pbosInitialized = false;
        }
    }
}
