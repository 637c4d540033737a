namespace Splay.Renderer.Models;

/// <summary>
/// How multiple output groups combine pixels at the same LED point.
/// </summary>
public enum LedBlendMode
{
    /// <summary>Higher intensity takes precedence (default).</summary>
    HTP,
    /// <summary>Last output wins.</summary>
    LTP,
    /// <summary>Average of all sources.</summary>
    Average,
    /// <summary>Additive (saturates at white).</summary>
    Additive
}
