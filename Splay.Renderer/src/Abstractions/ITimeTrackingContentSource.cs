namespace Splay.Renderer.Abstractions;

/// <summary>
/// Tracks elapsed time for a content source.
/// Set by EffectRunner during the render tree walk.
/// </summary>
public interface ITimeTrackingContentSource
{
    /// <summary>
    /// Written by the tree walk before rendering. Sources read it and do not own it.
    /// </summary>
    double ElapsedTime { get; set; }
}
