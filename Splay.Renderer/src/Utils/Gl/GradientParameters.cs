namespace Splay.Renderer.Utils.Gl;

/// <summary>
/// Gradient widths either side of a line, and the way the gradient is moving.
/// </summary>
public readonly record struct GradientParameters(GradientDirection Direction, float LeftGradientWidth, float RightGradientWidth);
