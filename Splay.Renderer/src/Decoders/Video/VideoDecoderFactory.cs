/*
 * Picks AVFoundation on macOS and FFmpeg on every other platform, and GetDecoderName reports that
 * same choice as a display string.
 */
using Splay.Renderer.Decoders.Video.macOS;
using Splay.Renderer.Utils;

namespace Splay.Renderer.Decoders.Video;

public static class VideoDecoderFactory
{
    public static IVideoDecoder Create()
    {
        if (PlatformDetection.IsMacOS)
        {
            return new AvFoundationDecoder();
        }
        return new FFmpegDecoder();
    }
    public static string GetDecoderName()
    {
        return PlatformDetection.IsMacOS ? "AVFoundation" : "FFmpeg";
    }
}
