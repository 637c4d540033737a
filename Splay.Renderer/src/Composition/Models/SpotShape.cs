namespace Splay.Renderer.Composition.Models;

public enum SpotShape
{
    /// <summary>
    /// Cast from the shape value. 1 is Bar, which the spot shader tests for.
    /// </summary>
    Round,  // Circular spotlight
    Bar     // Horizontal bar spotlight
}
