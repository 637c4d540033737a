using System.Collections.Generic;

namespace Splay.Renderer.Composition.Models
{
    /// <summary>
    /// One layer of a composition: the effect, how it mixes onto the layers below, and its
    /// keyframable properties by name.
    /// </summary>
    public sealed record class EffectDefinition
    {
        public EffectType Type { get; init; }
        public bool Visible { get; init; } = true;
        public MixMode Mix { get; init; }
        public float Opacity { get; init; } = 1f;
        public ColorMode ColorMode { get; init; }
        /// <summary>
        /// The hosted scene's type name, read by Shader layers only.
        /// </summary>
        public string? SceneType { get; init; }
        public Dictionary<string, PropertyValue> Properties { get; init; } = [];
    }
}
