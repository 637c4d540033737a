// OpenGlSceneParameter — Parameter definition for OpenGL fragment shader uniforms.

namespace Splay.Renderer.Models
{
    /// <summary>
    /// Represents a single parameter for an OpenGL fragment shader (uniform).
    /// </summary>
    public class OpenGlSceneParameter
    {
        /// <summary>Parameter name matching the uniform name in the shader.</summary>
        public string Name { get; init; } = "";

        /// <summary>Default value for this parameter.</summary>
        public byte DefaultValue { get; init; }

        /// <summary>Current value (editable at runtime via UI).</summary>
        public byte Value { get; set; }

        /// <summary>Minimum allowed value.</summary>
        public byte MinValue { get; init; } = 0;

        /// <summary>Maximum allowed value.</summary>
        public byte MaxValue { get; init; } = 255;

        /// <summary>Human-readable description for the UI tooltip.</summary>
        public string? Description { get; init; } = null;

        /// <summary>Optional list of named options (e.g., shader modes).</summary>
        public string[]? Options { get; init; } = null;

        /// <summary>Creates a parameter with numeric value range.</summary>
        public OpenGlSceneParameter(string name, byte defaultValue)
        {
            // Value starts equal to the default. No constructor or setter clamps Value to
            // MinValue..MaxValue.
            Name = name;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>Creates a parameter with a default of zero.</summary>
        public OpenGlSceneParameter(string name) : this(name, 0) { }

        /// <summary>Creates a parameter with description for tooltip.</summary>
        public OpenGlSceneParameter(string name, byte defaultValue, string description)
        {
            Name = name;
            DefaultValue = defaultValue;
            Value = defaultValue;
            // With this constructor Options stays null, so the parameter is shown as a plain
            // numeric value.
            Description = description;
        }

        /// <summary>Creates a parameter with named options (e.g., mode selection).</summary>
        public OpenGlSceneParameter(string name, byte defaultValue, params string[] options)
        {
            // With JSON the no-arg constructor runs and each property is set separately, so Value
            // stays 0 unless the JSON supplies it, even when DefaultValue is set.
            Name = name;
            DefaultValue = defaultValue;
            Value = defaultValue;
            Options = options;
        }

        /// <summary>No-arg constructor for JSON deserialization.</summary>
        public OpenGlSceneParameter() { }
    }
}
