namespace Splay.Renderer.Composition.Models;

/// <summary>
/// The shaders test the numeric values 0, 1 and 3. Reordering members changes which branch runs.
/// </summary>
public enum ColorMode
{
    Solid,      // Single color throughout
    Rainbow,    // HSL hue cycle
    Gradient,   // Color to color
    Cycle,      // Palette-based
    Random      // Random per step/particle
}
