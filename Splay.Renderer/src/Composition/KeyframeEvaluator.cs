using Splay.Renderer.Composition.Models;

namespace Splay.Renderer.Composition;

/// <summary>
/// Evaluates keyframed PropertyValues at arbitrary timestamps.
/// Supports looping: time wraps around the duration.
/// </summary>
public static class KeyframeEvaluator
{
    /// <summary>
    /// Evaluate a PropertyValue at the given time. Interpolates between keyframes
    /// using per-keyframe easing. If no keyframes, returns the static Value.
    /// </summary>
    public static float Evaluate(PropertyValue property, float time, float duration, bool loop)
    {
        // Keyframes must be sorted by ascending Time; the first and last checks and the bracket
        // search rely on it.
        var keyframes = property.Keyframes;
        if (keyframes.Count == 0)
            return property.Value;

        // Wrap time if looping
        if (loop && duration > 0f)
            time %= duration;

        // Before first keyframe
        if (time <= keyframes[0].Time)
            return keyframes[0].Value;

        // After last keyframe
        if (time >= keyframes[^1].Time)
            return keyframes[^1].Value;

        // Find bracketing keyframes
        for (var i = 0; i < keyframes.Count - 1; i++)
        {
            var kf0 = keyframes[i];
            var kf1 = keyframes[i + 1];

            if (time >= kf0.Time && time <= kf1.Time)
            {
                var segmentDuration = kf1.Time - kf0.Time;
                // Duplicate keyframe times make a zero-length segment; returning kf0 avoids
                // dividing by zero.
                if (segmentDuration <= 0f)
                    return kf0.Value;

                // With keyframes at 1s and 3s, time 2s gives localT 0.5; EaseIn turns that into
                // 0.25, so values 10 to 20 yield 12.5.
                var localT = (time - kf0.Time) / segmentDuration;
                var eased = ApplyEasing(localT, kf0.Easing);
                return kf0.Value + (kf1.Value - kf0.Value) * eased;
            }
        }

        // Fallback to the static value
        return property.Value;
    }

    /// <summary>Apply an easing function to a normalized time value [0-1].</summary>
    public static float ApplyEasing(float t, EasingType easing) => easing switch
    {
        EasingType.Linear => t,
        EasingType.EaseIn => t * t,
        EasingType.EaseOut => t * (2f - t),
        EasingType.EaseInOut => t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t,
        EasingType.Step => t < 1f ? 0f : 1f,
        _ => t,
    };
}
