using System.Collections.Generic;

namespace Splay.Renderer.Composition.Models
{
    /// <summary>
    /// A property's static value, and its keyframes in time order; keyframes, when present, take
    /// precedence over the static value.
    /// </summary>
    public sealed record class PropertyValue
    {
        public float Value { get; init; }
        public List<Keyframe> Keyframes { get; init; } = [];
    }

    /// <summary>
    /// A value at a time in seconds; Easing shapes the way to the next keyframe.
    /// </summary>
    public sealed record class Keyframe
    {
        public float Time { get; init; }
        public float Value { get; init; }
        public EasingType Easing { get; init; }
    }
}
