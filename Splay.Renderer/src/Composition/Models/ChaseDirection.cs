namespace Splay.Renderer.Composition.Models;

/// <summary>
/// Order in which chase steps visit LED points.
/// </summary>
public enum ChaseDirection
{
    Forward,   // Sequential forward
    Reverse,   // Sequential backward
    Bounce,    // Forward then back
    Center     // From center outward
}
