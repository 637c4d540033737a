using Splay.Renderer.Models;

namespace Splay.Renderer.Utils.Gl;

public static class OpenGlUtils
{
    /// <summary>
    /// Steps a pulsing gradient once: the widths grow by the pulse frequency (in hundredths) in
    /// the current direction, up to the width parameters, and the direction turns at either end.
    /// </summary>
    public static GradientParameters UpdateGradientWidth(GradientParameters current, OpenGlSceneParameter pulseFrequency,
        OpenGlSceneParameter leftGradientWidth, OpenGlSceneParameter rightGradientWidth)
    {
        var maxLeft = leftGradientWidth.Value / 100.0f;
        var maxRight = rightGradientWidth.Value / 100.0f;
        var step = (current.Direction == GradientDirection.Forward ? 1 : -1) * pulseFrequency.Value / 100.0f;
        var left = Math.Clamp(current.LeftGradientWidth + step, 0, maxLeft);
        var right = Math.Clamp(current.RightGradientWidth + step, 0, maxRight);

        var direction = current.Direction;
        if (direction == GradientDirection.Forward && left >= maxLeft && right >= maxRight)
            direction = GradientDirection.Backward;
        else if (direction == GradientDirection.Backward && left <= 0 && right <= 0)
            direction = GradientDirection.Forward;

        return new GradientParameters(direction, left, right);
    }
}
