using Splay.Renderer.Models;

namespace Splay.Renderer.Abstractions;

/// <summary>
/// Interface for objects that provide LED positions from a given source
/// LED points are positioned in UV space (0-1 for both X and Y) which allows
/// for precise placement that can apply to any display surface.
/// </summary>
public interface ILedPointProvider
{
    /// <summary>
    /// Gets the LED points for this output.
    /// Each point has UV coordinates (0-1) for both X and Y.
    /// </summary>
    /// <returns>Array of LED points</returns>
    LedPoint[] GetLedPoints();

    /// <summary>
    /// Gets the number of LED points in this output.
    /// </summary>
    int LedPointCount { get; }
}
