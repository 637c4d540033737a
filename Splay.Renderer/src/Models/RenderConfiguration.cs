namespace Splay.Renderer.Models;

/// <summary>
/// All settings required to start a render.  All fields have sensible
/// defaults so callers may only need to set <see cref="Width"/> and
/// <see cref="Height"/>.
/// </summary>
public sealed record RenderConfiguration
{
    /// <summary>
    /// Allowed dimensions span 320x180 to 3840x2160, both 16:9.
    /// </summary>
    public const int MinWidth = 320;
    public const int MinHeight = 180;
    public const int MaxWidth = 3840;
    public const int MaxHeight = 2160;
    
    /// <summary>
    /// Unset dimensions default to the minimum, 320x180.
    /// </summary>
    public int Width { get; init; } = MinWidth;
    public int Height { get; init; } = MinHeight;
    public int Fps { get; init; } = 30;
}
