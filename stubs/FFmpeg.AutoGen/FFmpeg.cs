// Stand-in for the FFmpeg.AutoGen binding. The binding served here (7.1.1) needs FFmpeg 7.1
// libraries, and Debian serves FFmpeg 5.1 (libavformat59, libavcodec59, libavutil57, libswscale6),
// whose structs are laid out differently. This holds only what FFmpegDecoder calls, with the
// struct fields it reads at FFmpeg 5.1's offsets (LP64: x86-64 and arm64 alike, read from
// Debian's headers with offsetof) and 5.1's enum values, and calls the real libraries.

#pragma warning disable CS0649, CS8981, IDE1006 // Fields are written by native code; names follow FFmpeg's.

using System.Runtime.InteropServices;
using System.Text;

namespace FFmpeg.AutoGen;

/// <summary>
/// These structs have no fields here, unlike the binding's, so they serve only as opaque pointer
/// targets.
/// </summary>
public struct AVCodec;
public struct AVCodecParameters;
public struct AVInputFormat;
public struct AVDictionary;
public struct AVBufferRef;
public struct SwsContext;
public struct SwsFilter;

public struct AVRational
{
    public int num;
    public int den;
}

/// <summary>
/// Only the listed member is defined, unlike the binding's full enums; other values from a native
/// call still pass through as their integers.
/// </summary>
public enum AVMediaType
{
    AVMEDIA_TYPE_VIDEO = 0,
}

/// <summary>Integer ids; FFmpegDecoder only hands them back to avcodec_get_name.</summary>
public enum AVCodecID
{
    AV_CODEC_ID_NONE = 0,
}

public enum AVHWDeviceType
{
    AV_HWDEVICE_TYPE_NONE = 0,
}

public enum AVPixelFormat
{
    AV_PIX_FMT_RGBA = 26,
    AV_PIX_FMT_VAAPI = 44,
    AV_PIX_FMT_VDPAU = 98,
    AV_PIX_FMT_DXVA2_VLD = 51,
    AV_PIX_FMT_QSV = 114,
    AV_PIX_FMT_CUDA = 117,
    AV_PIX_FMT_VIDEOTOOLBOX = 158,
    AV_PIX_FMT_D3D11 = 172,
}

public unsafe struct byte_ptrArray8
{
    /// <summary>
    /// Pointers are held as 64-bit integers and the index is not range-checked, unlike the binding,
    /// which throws for an index past the eighth slot.
    /// </summary>
    private fixed ulong _pointers[8];

    public byte* this[int index]
    {
        get => (byte*)_pointers[index];
        set => _pointers[index] = (ulong)value;
    }

    public static implicit operator byte*[](byte_ptrArray8 array)
    {
        var result = new byte*[8];
        for (var i = 0; i < 8; i++)
            result[i] = array[i];
        return result;
    }
}

public unsafe struct int_array8
{
    /// <summary>
    /// The index is not range-checked here either, unlike the binding.
    /// </summary>
    private fixed int _values[8];

    public int this[int index]
    {
        get => _values[index];
        set => _values[index] = value;
    }

    public static implicit operator int[](int_array8 array)
    {
        var result = new int[8];
        for (var i = 0; i < 8; i++)
            result[i] = array[i];
        return result;
    }
}

/// <summary>
/// Only these fields exist, at explicit offsets, so the struct is far smaller than FFmpeg's; unlike
/// the binding's full-layout structs, it is usable only when read through a pointer the libraries
/// hand out, never when allocated, copied or sized in managed code.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct AVFormatContext
{
    [FieldOffset(44)] public uint nb_streams;
    [FieldOffset(48)] public AVStream** streams;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct AVStream
{
    [FieldOffset(16)] public AVRational time_base;
    [FieldOffset(32)] public long duration;
    [FieldOffset(200)] public AVRational r_frame_rate;
    [FieldOffset(208)] public AVCodecParameters* codecpar;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct AVCodecContext
{
    [FieldOffset(24)] public AVCodecID codec_id;
    [FieldOffset(116)] public int width;
    [FieldOffset(120)] public int height;
    [FieldOffset(872)] public AVBufferRef* hw_device_ctx;
}

[StructLayout(LayoutKind.Explicit)]
public struct AVFrame
{
    [FieldOffset(0)] public byte_ptrArray8 data;
    [FieldOffset(64)] public int_array8 linesize;
    [FieldOffset(104)] public int width;
    [FieldOffset(108)] public int height;
    [FieldOffset(116)] public int format;
}

[StructLayout(LayoutKind.Explicit)]
public struct AVPacket
{
    [FieldOffset(36)] public int stream_index;
}

/// <summary>Loads the FFmpeg libraries and binds the functions that <see cref="ffmpeg"/> calls.</summary>
public static unsafe class DynamicallyLoadedBindings
{
    /// <summary>
    /// Only these Linux library names are loaded and every export is resolved at once, so a missing
    /// library or symbol throws here; the binding picks names per platform and looks each function
    /// up on its first call.
    /// </summary>
    public static void Initialize()
    {
        var avutil = Load("libavutil.so.57");
        var avcodec = Load("libavcodec.so.59");
        var avformat = Load("libavformat.so.59");
        var swscale = Load("libswscale.so.6");

        ffmpeg._av_frame_alloc = (delegate* unmanaged<AVFrame*>)Export(avutil, "av_frame_alloc");
        ffmpeg._av_frame_free = (delegate* unmanaged<AVFrame**, void>)Export(avutil, "av_frame_free");
        ffmpeg._av_frame_unref = (delegate* unmanaged<AVFrame*, void>)Export(avutil, "av_frame_unref");
        ffmpeg._av_strerror = (delegate* unmanaged<int, byte*, nuint, int>)Export(avutil, "av_strerror");
        ffmpeg._av_hwdevice_find_type_by_name = (delegate* unmanaged<byte*, AVHWDeviceType>)Export(avutil, "av_hwdevice_find_type_by_name");
        ffmpeg._av_hwdevice_ctx_create = (delegate* unmanaged<AVBufferRef**, AVHWDeviceType, byte*, AVDictionary*, int, int>)Export(avutil, "av_hwdevice_ctx_create");
        ffmpeg._av_hwframe_transfer_data = (delegate* unmanaged<AVFrame*, AVFrame*, int, int>)Export(avutil, "av_hwframe_transfer_data");

        ffmpeg._avcodec_alloc_context3 = (delegate* unmanaged<AVCodec*, AVCodecContext*>)Export(avcodec, "avcodec_alloc_context3");
        ffmpeg._avcodec_free_context = (delegate* unmanaged<AVCodecContext**, void>)Export(avcodec, "avcodec_free_context");
        ffmpeg._avcodec_parameters_to_context = (delegate* unmanaged<AVCodecContext*, AVCodecParameters*, int>)Export(avcodec, "avcodec_parameters_to_context");
        ffmpeg._avcodec_open2 = (delegate* unmanaged<AVCodecContext*, AVCodec*, AVDictionary**, int>)Export(avcodec, "avcodec_open2");
        ffmpeg._avcodec_get_name = (delegate* unmanaged<AVCodecID, byte*>)Export(avcodec, "avcodec_get_name");
        ffmpeg._avcodec_send_packet = (delegate* unmanaged<AVCodecContext*, AVPacket*, int>)Export(avcodec, "avcodec_send_packet");
        ffmpeg._avcodec_receive_frame = (delegate* unmanaged<AVCodecContext*, AVFrame*, int>)Export(avcodec, "avcodec_receive_frame");
        ffmpeg._avcodec_flush_buffers = (delegate* unmanaged<AVCodecContext*, void>)Export(avcodec, "avcodec_flush_buffers");
        ffmpeg._av_packet_alloc = (delegate* unmanaged<AVPacket*>)Export(avcodec, "av_packet_alloc");
        ffmpeg._av_packet_free = (delegate* unmanaged<AVPacket**, void>)Export(avcodec, "av_packet_free");
        ffmpeg._av_packet_unref = (delegate* unmanaged<AVPacket*, void>)Export(avcodec, "av_packet_unref");

        ffmpeg._avformat_open_input = (delegate* unmanaged<AVFormatContext**, byte*, AVInputFormat*, AVDictionary**, int>)Export(avformat, "avformat_open_input");
        ffmpeg._avformat_find_stream_info = (delegate* unmanaged<AVFormatContext*, AVDictionary**, int>)Export(avformat, "avformat_find_stream_info");
        ffmpeg._av_find_best_stream = (delegate* unmanaged<AVFormatContext*, AVMediaType, int, int, AVCodec**, int, int>)Export(avformat, "av_find_best_stream");
        ffmpeg._av_read_frame = (delegate* unmanaged<AVFormatContext*, AVPacket*, int>)Export(avformat, "av_read_frame");
        ffmpeg._av_seek_frame = (delegate* unmanaged<AVFormatContext*, int, long, int, int>)Export(avformat, "av_seek_frame");
        ffmpeg._avformat_close_input = (delegate* unmanaged<AVFormatContext**, void>)Export(avformat, "avformat_close_input");

        ffmpeg._sws_getContext = (delegate* unmanaged<int, int, AVPixelFormat, int, int, AVPixelFormat, int, SwsFilter*, SwsFilter*, double*, SwsContext*>)Export(swscale, "sws_getContext");
        ffmpeg._sws_scale = (delegate* unmanaged<SwsContext*, byte**, int*, int, int, byte**, int*, int>)Export(swscale, "sws_scale");
        ffmpeg._sws_freeContext = (delegate* unmanaged<SwsContext*, void>)Export(swscale, "sws_freeContext");
    }

    /// <summary>The library from ffmpeg.RootPath where it is there, else the system's.</summary>
    private static nint Load(string name)
    {
        var local = string.IsNullOrEmpty(ffmpeg.RootPath) ? null : Path.Combine(ffmpeg.RootPath, name);
        return NativeLibrary.Load(local != null && File.Exists(local) ? local : name);
    }

    private static void* Export(nint library, string name) => (void*)NativeLibrary.GetExport(library, name);
}

public static unsafe class ffmpeg
{
    public const int EAGAIN = 11;
    public const int AVSEEK_FLAG_BACKWARD = 1;
    public const int SWS_FAST_BILINEAR = 1;

    /// <summary>Folder searched first for the FFmpeg libraries.</summary>
    public static string RootPath { get; set; } = "";

    internal static delegate* unmanaged<AVFrame*> _av_frame_alloc;
    internal static delegate* unmanaged<AVFrame**, void> _av_frame_free;
    internal static delegate* unmanaged<AVFrame*, void> _av_frame_unref;
    internal static delegate* unmanaged<int, byte*, nuint, int> _av_strerror;
    internal static delegate* unmanaged<byte*, AVHWDeviceType> _av_hwdevice_find_type_by_name;
    internal static delegate* unmanaged<AVBufferRef**, AVHWDeviceType, byte*, AVDictionary*, int, int> _av_hwdevice_ctx_create;
    internal static delegate* unmanaged<AVFrame*, AVFrame*, int, int> _av_hwframe_transfer_data;
    internal static delegate* unmanaged<AVCodec*, AVCodecContext*> _avcodec_alloc_context3;
    internal static delegate* unmanaged<AVCodecContext**, void> _avcodec_free_context;
    internal static delegate* unmanaged<AVCodecContext*, AVCodecParameters*, int> _avcodec_parameters_to_context;
    internal static delegate* unmanaged<AVCodecContext*, AVCodec*, AVDictionary**, int> _avcodec_open2;
    internal static delegate* unmanaged<AVCodecID, byte*> _avcodec_get_name;
    internal static delegate* unmanaged<AVCodecContext*, AVPacket*, int> _avcodec_send_packet;
    internal static delegate* unmanaged<AVCodecContext*, AVFrame*, int> _avcodec_receive_frame;
    internal static delegate* unmanaged<AVCodecContext*, void> _avcodec_flush_buffers;
    internal static delegate* unmanaged<AVPacket*> _av_packet_alloc;
    internal static delegate* unmanaged<AVPacket**, void> _av_packet_free;
    internal static delegate* unmanaged<AVPacket*, void> _av_packet_unref;
    internal static delegate* unmanaged<AVFormatContext**, byte*, AVInputFormat*, AVDictionary**, int> _avformat_open_input;
    internal static delegate* unmanaged<AVFormatContext*, AVDictionary**, int> _avformat_find_stream_info;
    internal static delegate* unmanaged<AVFormatContext*, AVMediaType, int, int, AVCodec**, int, int> _av_find_best_stream;
    internal static delegate* unmanaged<AVFormatContext*, AVPacket*, int> _av_read_frame;
    internal static delegate* unmanaged<AVFormatContext*, int, long, int, int> _av_seek_frame;
    internal static delegate* unmanaged<AVFormatContext**, void> _avformat_close_input;
    internal static delegate* unmanaged<int, int, AVPixelFormat, int, int, AVPixelFormat, int, SwsFilter*, SwsFilter*, double*, SwsContext*> _sws_getContext;
    internal static delegate* unmanaged<SwsContext*, byte**, int*, int, int, byte**, int*, int> _sws_scale;
    internal static delegate* unmanaged<SwsContext*, void> _sws_freeContext;

    /// <summary>FFmpeg's AVERROR macro: POSIX error numbers are negated.</summary>
    public static int AVERROR(int errorNumber) => -errorNumber;

    public static double av_q2d(AVRational a) => a.num / (double)a.den;

    public static AVFrame* av_frame_alloc() => _av_frame_alloc();
    public static void av_frame_free(AVFrame** frame) => _av_frame_free(frame);
    public static void av_frame_unref(AVFrame* frame) => _av_frame_unref(frame);
    public static int av_strerror(int errnum, byte* errbuf, ulong errbuf_size) => _av_strerror(errnum, errbuf, (nuint)errbuf_size);

    public static AVHWDeviceType av_hwdevice_find_type_by_name(string name)
    {
        fixed (byte* n = Utf8(name))
            return _av_hwdevice_find_type_by_name(n);
    }

    public static int av_hwdevice_ctx_create(AVBufferRef** device_ctx, AVHWDeviceType type, string? device, AVDictionary* opts, int flags)
    {
        fixed (byte* d = device == null ? null : Utf8(device))
            return _av_hwdevice_ctx_create(device_ctx, type, d, opts, flags);
    }

    public static int av_hwframe_transfer_data(AVFrame* dst, AVFrame* src, int flags) => _av_hwframe_transfer_data(dst, src, flags);

    public static AVCodecContext* avcodec_alloc_context3(AVCodec* codec) => _avcodec_alloc_context3(codec);
    public static void avcodec_free_context(AVCodecContext** avctx) => _avcodec_free_context(avctx);
    public static int avcodec_parameters_to_context(AVCodecContext* codec, AVCodecParameters* par) => _avcodec_parameters_to_context(codec, par);
    public static int avcodec_open2(AVCodecContext* avctx, AVCodec* codec, AVDictionary** options) => _avcodec_open2(avctx, codec, options);
    public static string? avcodec_get_name(AVCodecID id) => Marshal.PtrToStringUTF8((nint)_avcodec_get_name(id));
    public static int avcodec_send_packet(AVCodecContext* avctx, AVPacket* avpkt) => _avcodec_send_packet(avctx, avpkt);
    public static int avcodec_receive_frame(AVCodecContext* avctx, AVFrame* frame) => _avcodec_receive_frame(avctx, frame);
    public static void avcodec_flush_buffers(AVCodecContext* avctx) => _avcodec_flush_buffers(avctx);
    public static AVPacket* av_packet_alloc() => _av_packet_alloc();
    public static void av_packet_free(AVPacket** pkt) => _av_packet_free(pkt);
    public static void av_packet_unref(AVPacket* pkt) => _av_packet_unref(pkt);

    public static int avformat_open_input(AVFormatContext** ps, string url, AVInputFormat* fmt, AVDictionary** options)
    {
        fixed (byte* u = Utf8(url))
            return _avformat_open_input(ps, u, fmt, options);
    }

    public static int avformat_find_stream_info(AVFormatContext* ic, AVDictionary** options) => _avformat_find_stream_info(ic, options);

    public static int av_find_best_stream(AVFormatContext* ic, AVMediaType type, int wanted_stream_nb, int related_stream, AVCodec** decoder_ret, int flags) =>
        _av_find_best_stream(ic, type, wanted_stream_nb, related_stream, decoder_ret, flags);

    public static int av_read_frame(AVFormatContext* s, AVPacket* pkt) => _av_read_frame(s, pkt);
    public static int av_seek_frame(AVFormatContext* s, int stream_index, long timestamp, int flags) => _av_seek_frame(s, stream_index, timestamp, flags);
    public static void avformat_close_input(AVFormatContext** s) => _avformat_close_input(s);

    public static SwsContext* sws_getContext(int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat,
        int flags, SwsFilter* srcFilter, SwsFilter* dstFilter, double* param) =>
        _sws_getContext(srcW, srcH, srcFormat, dstW, dstH, dstFormat, flags, srcFilter, dstFilter, param);

    public static int sws_scale(SwsContext* c, byte*[] srcSlice, int[] srcStride, int srcSliceY, int srcSliceH, byte*[] dst, int[] dstStride)
    {
        fixed (byte** src = srcSlice)
        fixed (int* srcLines = srcStride)
        fixed (byte** dstPlanes = dst)
        fixed (int* dstLines = dstStride)
            return _sws_scale(c, src, srcLines, srcSliceY, srcSliceH, dstPlanes, dstLines);
    }

    public static void sws_freeContext(SwsContext* swsContext) => _sws_freeContext(swsContext);

    private static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value + '\0');
}
