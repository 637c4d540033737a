namespace Splay.Renderer.Composition.Models;

/// <summary>
/// Default easing curve applied to every step transition.
/// </summary>
public enum EasingType
{
    /// <summary>
    /// Step snaps straight to the target with no in-between values.
    /// </summary>
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
    Step        // No interpolation (instant snap)
}
