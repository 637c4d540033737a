/*
 * Byte counts per pixel for the RGBA and RGB layouts.
 */
namespace Splay.Renderer.Utils;

public static class RendererConstants
{
    public const int BytesPerPixelRgba = 4;
    public const int BytesPerPixelRgb = 3;
}
