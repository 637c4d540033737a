using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Splay.Renderer.Composition.Models
{
    /// <summary>
    /// Root composition document that describes a timeline and composition layer stack.
    /// </summary>
    public sealed record class CompositionDefinition
    {
        /// <summary>
        /// Length of one timeline run, in seconds.
        /// </summary>
        public double Duration { get; init; } = 10.0;
        public bool Loop { get; init; } = true;
        public int CyclesPerLoop { get; init; } = 1;
        /// <summary>
        /// Starts empty, so a document that leaves out effects still yields an empty list.
        /// </summary>
        public List<EffectDefinition> Effects { get; init; } = [];
    }
}
