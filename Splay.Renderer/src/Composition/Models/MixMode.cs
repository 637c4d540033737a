namespace Splay.Renderer.Composition.Models;

/// <summary>
/// How effect output combines with layer below.
/// </summary>
public enum MixMode
{
    /// <summary>
    /// Override is the first member, so it is the default value of an unset field.
    /// </summary>
    Override,   // Replace entirely (default)
    Additive,   // Layer on top (add values)
    HTP,        // Highest takes precedence per-channel
    Mask        // Use effect intensity as alpha mask
}
