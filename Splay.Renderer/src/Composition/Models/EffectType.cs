namespace Splay.Renderer.Composition.Models;

/// <summary>
/// The numeric value picks the effect, so appending is the only change that keeps existing values.
/// </summary>
public enum EffectType
{
    Wash,       // Full-frame color/intensity
    Chase,      // Sequential LED points
    Spot,       // Radial zone at position
    Sparkle,    // Random particles
    Strobe,     // Rhythmic on/off
    Shader      // Fragment shader source + uniforms
}
