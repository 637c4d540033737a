namespace Splay.Renderer.Interfaces;

/// <summary>
/// Interface for content that supports seamless phase-based looping.
/// When present on an IContentSource, the source tree walker will call
/// SetPhase before rendering, replacing accumulated floating-point time
/// with a resettable 0→1 phase that prevents drift across loops.
/// </summary>
public interface IPhaseLoopable
{
    /// <summary>
    /// Sets the loop phase (0-1 over one loop cycle) and cycle count.
    /// Called by the tree walker before Render each frame when looping is active.
    /// </summary>
    /// <param name="phase">Current phase within the loop (0.0 to 1.0)</param>
    /// <param name="cyclesPerLoop">Number of full animation cycles per loop</param>
    void SetPhase(float phase, int cyclesPerLoop);
}
