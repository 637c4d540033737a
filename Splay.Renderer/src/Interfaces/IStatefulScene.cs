namespace Splay.Renderer.Interfaces;

/// <summary>
/// Interface for scenes that maintain internal state and require periodic updates.
/// State updates (particles, physics) happen before rendering.
/// </summary>
public interface IStatefulScene
{
    /// <summary>
    /// Updates the scene's internal state.
    /// This is called before Render() each frame.
    /// </summary>
    /// <param name="deltaTime">Time elapsed since the last update in seconds</param>
    void UpdateState(double deltaTime);
}
