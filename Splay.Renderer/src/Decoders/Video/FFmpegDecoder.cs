/*
 * Opens a media file with FFmpeg, picks its best video stream and decodes frames on request into a
 * single RGBA buffer scaled down to fit within 1920x1080. Initialize builds the format and codec
 * contexts, tries a platform hardware device and fills VideoInfo. DecodeFrame then seeks when a
 * request is more than half a second from the last one, reads packets until the codec yields a
 * frame, and converts that frame through swscale, copying hardware frames into system memory
 * first. Every returned PixelFrame is a view over the shared _pixelBuffer, so the next decode
 * overwrites its pixels. FFmpegBinariesHelper points FFmpeg.AutoGen at the bundled native
 * libraries once per process.
 */
using FFmpeg.AutoGen;
using System.Buffers;
using Splay.Renderer.Models;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Decoders.Video;

public sealed unsafe partial class FFmpegDecoder : IVideoDecoder
{
    private unsafe AVFormatContext* _formatContext;
    private unsafe AVCodecContext* _codecContext;
    private unsafe AVFrame* _frame;
    /// <summary>
    /// Receives hardware frames copied into system memory, so swscale can read them.
    /// </summary>
    private unsafe AVFrame* _frameSw;
    private unsafe AVFrame* _frameRgba;
    private unsafe SwsContext* _swsContext;
    private unsafe AVPacket* _packet;
    /// <summary>
    /// Stays -1 until av_find_best_stream picks a stream.
    /// </summary>
    private int _videoStreamIndex = -1;
    /// <summary>
    /// Rented from the shared pool with width*height*4 bytes. A rented array may be longer than
    /// requested, so all lengths come from the output size and never from the array.
    /// </summary>
    private byte[]? _pixelBuffer;
    private int _outputWidth;
    private int _outputHeight;
    private readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Shared;
    private VideoInfo? _videoInfo;
    private bool _initialized;
    private volatile bool _disposed;
    private bool _useHardwareAccel;
    /// <summary>
    /// Starting at -1 makes the first DecodeFrame seek: a request for 0 differs from it by 1, which
    /// is more than 0.5.
    /// </summary>
    private double _lastDecodedTime = -1;
    /// <summary>
    /// Once set, the swscale context built from the first frame is reused for all later frames.
    /// </summary>
    private bool _swsContextInitialized;
    private readonly Lock _frameLock = new();
    private readonly ReaderWriterLockSlim _disposeLock = new();

    // 1080p max - enforced for all formats
    private const int MaxOutputWidth = 1920;
    private const int MaxOutputHeight = 1080;
    /// <summary>
    /// Runs under the shared lifecycle lock, so opening contexts is serialised across decoder
    /// instances. Hardware setup sits after the codec parameters are copied and before
    /// avcodec_open2, because hw_device_ctx must be set before the codec is opened. On any failure
    /// the method disposes partial state and rethrows.
    /// </summary>
    public unsafe void Initialize(string filePath)
    {
        if (_initialized)
        {
            throw new InvalidOperationException("Decoder already initialized");
        }
        try
        {
            lock (FFmpegBinariesHelper.DecoderLifecycleLock)
            {
                // The native bindings have to be loaded before the first ffmpeg call below.
                FFmpegBinariesHelper.RegisterFFmpegBinaries();
                AVFormatContext* formatCtx = null;
                // The context is allocated into a local and stored in the field only after the
                // open succeeds.
                int ret = ffmpeg.avformat_open_input(&formatCtx, filePath, null, null);
                if (ret != 0)
                {
                    throw new InvalidOperationException($"Failed to open video: {GetFFmpegError(ret)}");
                }
                _formatContext = formatCtx;
                ret = ffmpeg.avformat_find_stream_info(_formatContext, null);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"Failed to find stream info: {GetFFmpegError(ret)}");
                }
                AVCodec* codec = null;
                // The decoder chosen for the stream is returned through &codec and then used to
                // allocate and open the codec context.
                _videoStreamIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
                if (_videoStreamIndex < 0)
                {
                    throw new InvalidOperationException("No video stream found");
                }
                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                if (_codecContext == null)
                {
                    throw new InvalidOperationException("Failed to allocate codec context");
                }
                AVStream* videoStream = _formatContext->streams[_videoStreamIndex];
                ret = ffmpeg.avcodec_parameters_to_context(_codecContext, videoStream->codecpar);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"Failed to copy codec params: {GetFFmpegError(ret)}");
                }
                ConfigureHardwareAcceleration();
                ret = ffmpeg.avcodec_open2(_codecContext, codec, null);
                if (ret < 0)
                {
                    throw new InvalidOperationException($"Failed to open codec: {GetFFmpegError(ret)}");
                }
                _frame = ffmpeg.av_frame_alloc();
                _frameSw = ffmpeg.av_frame_alloc();
                _frameRgba = ffmpeg.av_frame_alloc();
                _packet = ffmpeg.av_packet_alloc();
                if (_frame == null || _frameSw == null || _frameRgba == null || _packet == null)
                {
                    throw new InvalidOperationException("Failed to allocate frame/packet structures");
                }
                int sourceWidth = _codecContext->width;
                int sourceHeight = _codecContext->height;
                // Example: a 3840x2160 source becomes 1920x1080.
                CalculateOutputDimensions(sourceWidth, sourceHeight, out _outputWidth, out _outputHeight);
                // Uses 4 bytes per RGBA pixel, so 1920x1080 needs 8,294,400 bytes.
                int bufferSize = _outputWidth * _outputHeight * 4;
                _pixelBuffer = _bufferPool.Rent(bufferSize);
                AVRational timeBase = videoStream->time_base;
                // Frame rate as a rational, for example 30000/1001, which av_q2d turns into about
                // 29.97.
                AVRational frameRate = videoStream->r_frame_rate;
                _videoInfo = new VideoInfo
                {
                    Width = _outputWidth,
                    Height = _outputHeight,
                    // A stream that reports no duration (AV_NOPTS_VALUE) gives 0, not a negative length.
                    DurationSeconds = Math.Max(0, videoStream->duration * ffmpeg.av_q2d(timeBase)),
                    FramesPerSecond = ffmpeg.av_q2d(frameRate),
                    Codec = ffmpeg.avcodec_get_name(_codecContext->codec_id) ?? "unknown",
                    PixelFormat = PixelFormat.RGBA
                };
                _initialized = true;
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Picks a device type by OS: d3d11va and then dxva2 on Windows, videotoolbox on macOS, and
    /// vaapi and then vdpau on Linux. If no type is found, creation fails or anything throws,
    /// hw_device_ctx stays unset and the codec decodes in software.
    /// </summary>
    private unsafe void ConfigureHardwareAcceleration()
    {
        try
        {
            AVHWDeviceType deviceType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
            if (PlatformDetection.IsWindows)
            {
                deviceType = ffmpeg.av_hwdevice_find_type_by_name("d3d11va");
                if (deviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                {
                    deviceType = ffmpeg.av_hwdevice_find_type_by_name("dxva2");
                }
            }
            else if (PlatformDetection.IsMacOS)
            {
                deviceType = ffmpeg.av_hwdevice_find_type_by_name("videotoolbox");
            }
            else if (PlatformDetection.IsLinux)
            {
                deviceType = ffmpeg.av_hwdevice_find_type_by_name("vaapi");
                if (deviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                {
                    deviceType = ffmpeg.av_hwdevice_find_type_by_name("vdpau");
                }
            }
            if (deviceType != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            {
                AVBufferRef* hwCtx = null;
                int ret = ffmpeg.av_hwdevice_ctx_create(&hwCtx, deviceType, null, null, 0);
                if (ret >= 0 && hwCtx != null)
                {
                    // The codec context takes over the reference that av_hwdevice_ctx_create made.
                    _codecContext->hw_device_ctx = hwCtx;
                    _useHardwareAccel = true;
                }
                else
                {
                    _useHardwareAccel = false;
                }
            }
        }
        catch (Exception)
        {
            _useHardwareAccel = false;
        }
    }
    /// <summary>
    /// Sources within 1920x1080 pass through unchanged. Larger ones are scaled by the smaller of
    /// the two ratios, keeping the aspect ratio, and each side is rounded down to an even number of
    /// at least 2. Example: 2560x1600 gives ratios of 0.75 and 0.675, so 0.675 applies and the
    /// result is 1728x1080.
    /// </summary>
    private static void CalculateOutputDimensions(int sourceWidth, int sourceHeight, out int outputWidth, out int outputHeight)
    {
        if (sourceWidth <= MaxOutputWidth && sourceHeight <= MaxOutputHeight)
        {
            outputWidth = sourceWidth;
            outputHeight = sourceHeight;
            return;
        }
        double scaleW = (double)MaxOutputWidth / sourceWidth;
        double scaleH = (double)MaxOutputHeight / sourceHeight;
        double scale = Math.Min(scaleW, scaleH);
        outputWidth = (int)(sourceWidth * scale) & ~1;
        outputHeight = (int)(sourceHeight * scale) & ~1;
        outputWidth = Math.Max(outputWidth, 2);
        outputHeight = Math.Max(outputHeight, 2);
    }
    public VideoInfo GetVideoInfo()
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Decoder not initialized");
        }
        // Throws before Initialize; afterwards it returns the info built there.
        return _videoInfo!;
    }
    /// <summary>
    /// Clamps the request to the range from 0 to the duration and seeks when it is more than 0.5 s
    /// from the last decoded time. It then reads packets, skipping other streams, until the codec
    /// outputs a frame, which it converts to RGBA. Sequential calls each get the next frame the
    /// codec outputs. If no frame comes out, for example at end of stream, the buffer keeps its
    /// previous pixels and is still returned at full size.
    /// </summary>
    public unsafe Abstractions.PixelFrame DecodeFrame(double timeSeconds)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Decoder not initialized");
        }
        if (_disposed)
        {
            // An empty zero-size frame is the signal callers get in place of an exception once the
            // decoder is disposed.
            return new Abstractions.PixelFrame
            {
                Pixels = default,
                Width = 0,
                Height = 0,
                Format = PixelFormat.RGBA
            };
        }
        // Use read lock to protect against concurrent Dispose
        // Use TryEnterReadLock to avoid blocking render thread during cleanup
        bool lockTaken = false;
        try
        {
            lockTaken = _disposeLock.TryEnterReadLock(100); // 100ms timeout
        }
        catch (ObjectDisposedException)
        {
            // If lock is disposed, return empty frame
            return new Abstractions.PixelFrame
            {
                Pixels = default,
                Width = 0,
                Height = 0,
                Format = PixelFormat.RGBA
            };
        }
        if (!lockTaken)
        {
            // If lock not available, return empty frame to avoid blocking render thread
            return new Abstractions.PixelFrame
            {
                Pixels = default,
                Width = 0,
                Height = 0,
                Format = PixelFormat.RGBA
            };
        }
        try
        {
            if (_disposed)
            {
                return new Abstractions.PixelFrame
                {
                    Pixels = default,
                    Width = 0,
                    Height = 0,
                    Format = PixelFormat.RGBA
                };
            }
            // Seek if not sequential
            timeSeconds = Math.Clamp(timeSeconds, 0, _videoInfo!.DurationSeconds);
            // Example: after a decode at 1.00, a request for 1.04 reads on without seeking, while
            // a request for 3.00 differs by 2.00 and seeks first.
            if (Math.Abs(timeSeconds - _lastDecodedTime) > 0.5)
            {
                SeekInternal(timeSeconds);
            }
            // Decode frames until we get one at or after requested time
            bool frameDecoded = false;
            while (!frameDecoded)
            {
                if (_disposed)
                {
                    break;
                }
                // av_read_frame: (AVFormatContext* s, AVPacket* pkt) -> int
                int ret = ffmpeg.av_read_frame(_formatContext, _packet);
                if (ret < 0)
                {
                    // End of stream
                    break;
                }
                // Packets from audio or any other stream are released and skipped.
                if (_packet->stream_index != _videoStreamIndex)
                {
                    ffmpeg.av_packet_unref(_packet);
                    continue;
                }
                if (_disposed)
                {
                    ffmpeg.av_packet_unref(_packet);
                    break;
                }
                // avcodec_send_packet: (AVCodecContext* avctx, AVPacket* avpkt) -> int
                ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                // EAGAIN means a decoded frame waits to be received first: the packet is kept and
                // sent again after the receive below. Any other rejected packet is skipped.
                bool decoderFull = ret == ffmpeg.AVERROR(ffmpeg.EAGAIN);
                if (!decoderFull)
                    ffmpeg.av_packet_unref(_packet);
                if (ret < 0 && !decoderFull)
                {
                    // Error sending packet, try next
                    continue;
                }
                if (_disposed)
                {
                    break;
                }
                // avcodec_receive_frame: (AVCodecContext* avctx, AVFrame* frame) -> int
                ret = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
                // Once a frame has been taken out, the held packet is sent again and then
                // released.
                if (decoderFull)
                {
                    ffmpeg.avcodec_send_packet(_codecContext, _packet);
                    ffmpeg.av_packet_unref(_packet);
                }
                if (ret == 0)
                {
                    if (_disposed)
                    {
                        ffmpeg.av_frame_unref(_frame);
                        break;
                    }
                    // Convert to RGBA
                    ConvertFrameToRgba();
                    ffmpeg.av_frame_unref(_frame);
                    // The requested time is stored, not the frame's timestamp, and the next call's
                    // 0.5 s seek test compares against it.
                    _lastDecodedTime = timeSeconds;
                    frameDecoded = true;
                }
                else if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN) && ret < 0)
                {
                    // Error other than needing more data
                    break;
                }
            }
            // Return pixel frame
            if (_disposed || _codecContext == null || _pixelBuffer == null)
            {
                return new Abstractions.PixelFrame { Pixels = ReadOnlySpan<byte>.Empty, Width = 0, Height = 0, Format = PixelFormat.RGBA };
            }
            // The span covers only width*height*4 bytes, because the rented array can be longer.
            int pixelsLength = _outputWidth * _outputHeight * 4;
            return new Abstractions.PixelFrame
            {
                Pixels = new ReadOnlySpan<byte>(_pixelBuffer, 0, pixelsLength),
                Width = _outputWidth,
                Height = _outputHeight,
                Format = PixelFormat.RGBA
            };
        }
        finally
        {
            if (lockTaken)
            {
                try
                {
                    _disposeLock.ExitReadLock();
                }
                catch (ObjectDisposedException)
                {
                    // Lock was already disposed, ignore
                }
                catch (SynchronizationLockException)
                {
                    // Lock was not held by this thread, ignore
                }
            }
        }
    }
    /// <summary>
    /// Copies a hardware frame into _frameSw when needed, then scales the source into _pixelBuffer
    /// as RGBA at the output size. If the transfer, the context creation or the frame data check
    /// fails, it returns early and the buffer keeps its previous contents.
    /// </summary>
    private unsafe void ConvertFrameToRgba()
    {
        if (_disposed)
        {
            return;
        }
        if (_pixelBuffer == null)
        {
            throw new InvalidOperationException("Pixel buffer not allocated");
        }
        // Conversion runs under _frameLock, and _disposed is checked again once the lock is held.
        using var frameScope = _frameLock.EnterScope();
        if (_disposed)
        {
            return;
        }
        AVFrame* srcFrame = _frame;
        // Check if frame uses hardware format
        bool isHwFrame = _frame->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11 ||
                        _frame->format == (int)AVPixelFormat.AV_PIX_FMT_DXVA2_VLD ||
                        _frame->format == (int)AVPixelFormat.AV_PIX_FMT_VIDEOTOOLBOX ||
                        _frame->format == (int)AVPixelFormat.AV_PIX_FMT_VAAPI ||
                        _frame->format == (int)AVPixelFormat.AV_PIX_FMT_VDPAU ||
                        _frame->format == (int)AVPixelFormat.AV_PIX_FMT_CUDA ||
                        _frame->format == (int)AVPixelFormat.AV_PIX_FMT_QSV;
        if (isHwFrame)
        {
            // Transfer from hardware to software
            // av_hwframe_transfer_data: (AVFrame* dst, AVFrame* src, int flags) -> int
            int transferResult = ffmpeg.av_hwframe_transfer_data(_frameSw, _frame, 0);
            if (transferResult < 0)
            {
                // Transfer failed
                return;
            }
            srcFrame = _frameSw;
        }
        // Setup swscontext to convert to RGBA at target size
        // sws_getContext: (int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat, int flags, SwsFilter* srcFilter, SwsFilter* dstFilter, double* param) -> SwsContext*
        if (!_swsContextInitialized || _swsContext == null)
        {
            // Get pixel format from frame
            AVPixelFormat frameFormat = (AVPixelFormat)srcFrame->format;
            _swsContext = ffmpeg.sws_getContext(
                srcFrame->width,
                srcFrame->height,
                frameFormat,
                _outputWidth,
                _outputHeight,
                AVPixelFormat.AV_PIX_FMT_RGBA,
                ffmpeg.SWS_FAST_BILINEAR,
                null,
                null,
                null
            );
            if (_swsContext == null)
            {
                if (isHwFrame)
                {
                    ffmpeg.av_frame_unref(_frameSw);
                }
                return;
            }
            _swsContextInitialized = true;
        }
        // Validate frame data before conversion
        if (srcFrame->data[0] == null)
        {
            if (isHwFrame)
            {
                ffmpeg.av_frame_unref(_frameSw);
            }
            return;
        }
        // Pinning the managed buffer lets swscale write through a raw pointer. Only plane 0 is
        // used because RGBA is a single packed plane.
        fixed (byte* destPtr = _pixelBuffer)
        {
            byte*[] dstData = { destPtr, null, null, null };
            // Destination stride is 4 bytes per pixel, so a 1728-pixel row is 6912 bytes.
            int[] dstLinesize = { _outputWidth * 4, 0, 0, 0 };
            // sws_scale: (SwsContext* c, byte** srcSlice, int srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride) -> int
            ffmpeg.sws_scale(
                _swsContext,
                srcFrame->data,
                srcFrame->linesize,
                0,
                srcFrame->height,
                dstData,
                dstLinesize
            );
        }
        if (isHwFrame)
        {
            // Releasing _frameSw after a successful transfer leaves it empty for the next one, and
            // each early return after a transfer does the same.
            ffmpeg.av_frame_unref(_frameSw);
        }
    }
    public void Seek(double timeSeconds)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Decoder not initialized");
        }
        SeekInternal(timeSeconds);
    }
    /// <summary>
    /// Converts seconds into stream time_base units, so 2.5 s with a time base of 1/90000 becomes
    /// 225000. It then seeks backward to a point at or before that time, which means the next frame
    /// can be earlier than requested. On success the codec is flushed so that no frame buffered
    /// from before the seek comes out next; on failure nothing changes.
    /// </summary>
    private unsafe void SeekInternal(double timeSeconds)
    {
        AVStream* stream = _formatContext->streams[_videoStreamIndex];
        long timestamp = (long)(timeSeconds / ffmpeg.av_q2d(stream->time_base));
        // av_seek_frame: (AVFormatContext* s, int stream_index, int64_t timestamp, int flags) -> int
        int ret = ffmpeg.av_seek_frame(_formatContext, _videoStreamIndex, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
        if (ret >= 0)
        {
            // avcodec_flush_buffers: (AVCodecContext* avctx) -> void
            ffmpeg.avcodec_flush_buffers(_codecContext);
            _lastDecodedTime = timeSeconds;
        }
    }
    /// <summary>
    /// Fills a 1024-byte stack buffer with av_strerror text and reads it back as a null-terminated
    /// ANSI string.
    /// </summary>
    private static unsafe string GetFFmpegError(int errorCode)
    {
        byte* buffer = stackalloc byte[1024];
        // av_strerror: (int errnum, byte* errbuf, size_t errbuf_size) -> int
        ffmpeg.av_strerror(errorCode, buffer, 1024);
        return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"Error code: {errorCode}";
    }
}
/// <summary>
/// Loads the FFmpeg native libraries and holds the lock that decoder instances share while they
/// open.
/// </summary>
internal static class FFmpegBinariesHelper
{
    /// <summary>
    /// Volatile, so the lock-free first check sees a registration another thread completed.
    /// </summary>
    private static volatile bool _registered;
    private static readonly Lock _initLock = new();
    /// <summary>
    /// Shared by every FFmpegDecoder; Initialize holds it while opening contexts.
    /// </summary>
    internal static readonly object DecoderLifecycleLock = new();
    /// <summary>
    /// Double-checked under _initLock. It sets ffmpeg.RootPath to
    /// runtimes/&lt;identifier&gt;/native under the application base directory and binds the native
    /// functions. On Apple silicon macOS the folder is runtimes/osx-arm64/native.
    /// </summary>
    public static void RegisterFFmpegBinaries()
    {
        if (_registered)
        {
            return;
        }
        using var _ = _initLock.EnterScope();
        // Double check to ensure another thread didn't initialize while waiting
        if (_registered)
        {
            return;
        }
        string runtimeIdentifier = GetRuntimeIdentifier();
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string ffmpegPath = Path.Combine(baseDirectory, "runtimes", runtimeIdentifier, "native");
        ffmpeg.RootPath = ffmpegPath;
        FFmpeg.AutoGen.DynamicallyLoadedBindings.Initialize();
        _registered = true;
    }
    private static string GetRuntimeIdentifier()
    {
        // Only macOS checks the process architecture; Windows maps to win-x64 and every other OS
        // to linux-x64.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            return "win-x64";
        }
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
            return arch == System.Runtime.InteropServices.Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        }
        return "linux-x64";
    }
}
