/*
 * Draws a linear gradient that repeats through eight user-defined colors, rotated by a direction,
 * scaled by a zoom and shifted by an animation offset. The offset changes only through SetPhase or
 * the ElapsedTime setter, because UpdateState does nothing. CacheUniformLocations has to run once
 * the shader exists, and Render then uploads the eight colors by uniform name plus the control
 * values through the cached locations. The GradientSmooth parameter moves the look from hard color
 * bands to smooth blends.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;
using System.Numerics;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class RainbowLinearScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    // 8 RGB color parameters for gradient (0-255 range)
    private readonly OpenGlSceneParameter _color1R;
    private readonly OpenGlSceneParameter _color1G;
    private readonly OpenGlSceneParameter _color1B;

    private readonly OpenGlSceneParameter _color2R;
    private readonly OpenGlSceneParameter _color2G;
    private readonly OpenGlSceneParameter _color2B;

    private readonly OpenGlSceneParameter _color3R;
    private readonly OpenGlSceneParameter _color3G;
    private readonly OpenGlSceneParameter _color3B;

    private readonly OpenGlSceneParameter _color4R;
    private readonly OpenGlSceneParameter _color4G;
    private readonly OpenGlSceneParameter _color4B;

    private readonly OpenGlSceneParameter _color5R;
    private readonly OpenGlSceneParameter _color5G;
    private readonly OpenGlSceneParameter _color5B;

    private readonly OpenGlSceneParameter _color6R;
    private readonly OpenGlSceneParameter _color6G;
    private readonly OpenGlSceneParameter _color6B;

    private readonly OpenGlSceneParameter _color7R;
    private readonly OpenGlSceneParameter _color7G;
    private readonly OpenGlSceneParameter _color7B;

    private readonly OpenGlSceneParameter _color8R;
    private readonly OpenGlSceneParameter _color8G;
    private readonly OpenGlSceneParameter _color8B;

    // Controls
    private readonly OpenGlSceneParameter _direction;
    private readonly OpenGlSceneParameter _gradientSmooth;
    private readonly OpenGlSceneParameter _zoom;

    /// <summary>
    /// Shift added to the gradient position before the shader's fract. SetPhase keeps it in [0, 1),
    /// while the ElapsedTime setter accepts any value and the shader wraps it.
    /// </summary>
    private float _offset;
    private int _rendersizeLocation;
    private int _directionLocation;
    private int _offsetLocation;
    private int _gradientSmoothLocation;
    private int _zoomLocation;

    public RainbowLinearScene()
    {
        // Initialize 8 colors with RGB parameters (defaults: sunset/fire gradient)
        _color1R = new OpenGlSceneParameter { Name = "Color1Red", Value = 255, DefaultValue = 255 };
        _color1G = new OpenGlSceneParameter { Name = "Color1Green", Value = 0, DefaultValue = 0 };
        _color1B = new OpenGlSceneParameter { Name = "Color1Blue", Value = 0, DefaultValue = 0 };

        _color2R = new OpenGlSceneParameter { Name = "Color2Red", Value = 255, DefaultValue = 255 };
        _color2G = new OpenGlSceneParameter { Name = "Color2Green", Value = 127, DefaultValue = 127 };
        _color2B = new OpenGlSceneParameter { Name = "Color2Blue", Value = 0, DefaultValue = 0 };

        _color3R = new OpenGlSceneParameter { Name = "Color3Red", Value = 255, DefaultValue = 255 };
        _color3G = new OpenGlSceneParameter { Name = "Color3Green", Value = 255, DefaultValue = 255 };
        _color3B = new OpenGlSceneParameter { Name = "Color3Blue", Value = 0, DefaultValue = 0 };

        _color4R = new OpenGlSceneParameter { Name = "Color4Red", Value = 0, DefaultValue = 0 };
        _color4G = new OpenGlSceneParameter { Name = "Color4Green", Value = 255, DefaultValue = 255 };
        _color4B = new OpenGlSceneParameter { Name = "Color4Blue", Value = 0, DefaultValue = 0 };

        _color5R = new OpenGlSceneParameter { Name = "Color5Red", Value = 0, DefaultValue = 0 };
        _color5G = new OpenGlSceneParameter { Name = "Color5Green", Value = 255, DefaultValue = 255 };
        _color5B = new OpenGlSceneParameter { Name = "Color5Blue", Value = 255, DefaultValue = 255 };

        _color6R = new OpenGlSceneParameter { Name = "Color6Red", Value = 0, DefaultValue = 0 };
        _color6G = new OpenGlSceneParameter { Name = "Color6Green", Value = 0, DefaultValue = 0 };
        _color6B = new OpenGlSceneParameter { Name = "Color6Blue", Value = 255, DefaultValue = 255 };

        _color7R = new OpenGlSceneParameter { Name = "Color7Red", Value = 127, DefaultValue = 127 };
        _color7G = new OpenGlSceneParameter { Name = "Color7Green", Value = 0, DefaultValue = 0 };
        _color7B = new OpenGlSceneParameter { Name = "Color7Blue", Value = 255, DefaultValue = 255 };

        _color8R = new OpenGlSceneParameter { Name = "Color8Red", Value = 255, DefaultValue = 255 };
        _color8G = new OpenGlSceneParameter { Name = "Color8Green", Value = 0, DefaultValue = 0 };
        _color8B = new OpenGlSceneParameter { Name = "Color8Blue", Value = 255, DefaultValue = 255 };

        // Controls
        _direction = new OpenGlSceneParameter { Name = "Direction", Value = 0, DefaultValue = 0 };
        // The default of 255 becomes 1.0 in Render, which selects the fully smooth branch of the
        // shader.
        _gradientSmooth = new OpenGlSceneParameter("GradientSmooth", 255, ["Hard", "Smooth"]);
        // The default of 64 maps to a zoom of 0.5 + 0.251 × 2.5 ≈ 1.13.
        _zoom = new OpenGlSceneParameter { Name = "Zoom", Value = 64, DefaultValue = 64 };

        Parameters = [
            _color1R, _color1G, _color1B,
            _color2R, _color2G, _color2B,
            _color3R, _color3G, _color3B,
            _color4R, _color4G, _color4B,
            _color5R, _color5G, _color5B,
            _color6R, _color6G, _color6B,
            _color7R, _color7G, _color7B,
            _color8R, _color8G, _color8B,
            _direction,
            _gradientSmooth,
            _zoom
        ];
    }

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// Reads and writes the gradient offset, not a time in seconds.
    /// </summary>
    public override double ElapsedTime
    {
        get => _offset;
        set => _offset = (float)value;
    }

    public override SceneType Scene => SceneType.RainbowLinear;

    /// <summary>
    /// At zoom 1, uv.x along the longer axis covers -0.5..0.5, so gradientPos spans 0.25..0.75 and
    /// only half the palette is visible. Larger zoom values show more colors, and fract repeats
    /// them. getColorSmooth wraps index 7 to 0, so the last color blends back into the first; for
    /// example, t = 0.9 gives 7.2, which blends colors[7] to colors[0] by smoothstep(0.2) ≈ 0.104.
    /// Above 0.5, gradientSmooth is fully smooth, and below that it mixes hard and smooth by
    /// gradientSmooth × 2.
    /// </summary>
    protected override string FragmentShaderSource => @"
#version 330 core

uniform vec4 colors[8];
uniform float direction;
uniform float offset;
uniform float gradientSmooth;
uniform float zoom;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
uniform vec2 RENDERSIZE;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;

// 2D rotation matrix
mat2 rotate2D(float angle) {
    float s = sin(angle);
    float c = cos(angle);
    return mat2(c, -s, s, c);
}

// Smoothstep-based color interpolation for smooth gradients
vec4 getColorSmooth(float t) {
    // Normalize t to 0-8 range (8 colors)
    float colorIndex = mod(t * 8.0, 8.0);

    // Find which two colors to blend between
    int index1 = int(floor(colorIndex));
    int index2 = int(mod(float(index1 + 1), 8.0));

    // Get blend factor
    float blend = fract(colorIndex);

    // Apply smoothness to blend factor
    blend = smoothstep(0.0, 1.0, blend);

    return mix(colors[index1], colors[index2], blend);
}

// Hard-edged color selection for distinct bands
vec4 getColorHard(float t) {
    // Normalize t to 0-8 range
    float colorIndex = mod(t * 8.0, 8.0);
    int index = int(floor(colorIndex));
    return colors[index];
}

void main() {
    // Center coordinates
    vec2 uv = isf_FragNormCoord - 0.5;

    // Apply aspect ratio correction
    if(RENDERSIZE.x < RENDERSIZE.y) {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    } else {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    // Apply zoom
    uv *= zoom;

    // Rotate based on direction
    uv = rotate2D(direction) * uv;

    // Use X coordinate for linear gradient (after rotation, this creates directional gradient)
    float gradientPos = (uv.x + 1.0) * 0.5; // Map -1..1 to 0..1

    // Apply animation offset
    gradientPos = fract(gradientPos + offset);

    // Get color based on gradient smoothness
    vec4 finalColor;
    if (gradientSmooth > 0.5) {
        // Smooth gradient
        finalColor = getColorSmooth(gradientPos);
    } else {
        // Hard edges (interpolate between hard and smooth based on gradientSmooth)
        vec4 smoothColor = getColorSmooth(gradientPos);
        vec4 hardColor = getColorHard(gradientPos);
        float mixFactor = gradientSmooth * 2.0; // Map 0-0.5 to 0-1
        finalColor = mix(hardColor, smoothColor, mixFactor);
    }

    gl_FragColor = finalColor;
}
";

    /// <summary>
    /// The colors array is not cached here, because Render looks up each element by name every
    /// frame.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _directionLocation = _shader.GetUniformLocation("direction");
        _offsetLocation = _shader.GetUniformLocation("offset");
        _gradientSmoothLocation = _shader.GetUniformLocation("gradientSmooth");
        _zoomLocation = _shader.GetUniformLocation("zoom");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        BeginRender();

        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Set 8 colors
        for (int i = 0; i < 8; i++)
        {
            // Each index picks its own R/G/B parameter trio, scaled from 0–255 down to 0–1.
            float r, g, b;
            switch (i)
            {
                case 0: r = _color1R.Value / 255.0f; g = _color1G.Value / 255.0f; b = _color1B.Value / 255.0f; break;
                case 1: r = _color2R.Value / 255.0f; g = _color2G.Value / 255.0f; b = _color2B.Value / 255.0f; break;
                case 2: r = _color3R.Value / 255.0f; g = _color3G.Value / 255.0f; b = _color3B.Value / 255.0f; break;
                case 3: r = _color4R.Value / 255.0f; g = _color4G.Value / 255.0f; b = _color4B.Value / 255.0f; break;
                case 4: r = _color5R.Value / 255.0f; g = _color5G.Value / 255.0f; b = _color5B.Value / 255.0f; break;
                case 5: r = _color6R.Value / 255.0f; g = _color6G.Value / 255.0f; b = _color6B.Value / 255.0f; break;
                case 6: r = _color7R.Value / 255.0f; g = _color7G.Value / 255.0f; b = _color7B.Value / 255.0f; break;
                case 7: r = _color8R.Value / 255.0f; g = _color8G.Value / 255.0f; b = _color8B.Value / 255.0f; break;
                // The loop keeps i within 0..7, so this branch is never taken. It only gives r, g
                // and b a definite value for the compiler.
                default: r = g = b = 1.0f; break;
            }

            // Alpha is always 1, so mixing between palette entries in the shader leaves the output
            // opaque.
            _shader.SetUniform($"colors[{i}]", new Vector4(r, g, b, 1.0f));
        }

        // Direction (0-1 mapped to 0-2π radians)
        float directionValue = _direction.Value / 255.0f * 6.28318f;
        _shader.SetUniform(_directionLocation, directionValue);

        // Animation offset
        _shader.SetUniform(_offsetLocation, _offset);

        // Gradient smooth (0 = Hard, 1 = Smooth)
        float smoothValue = _gradientSmooth.Value / 255.0f;
        _shader.SetUniform(_gradientSmoothLocation, smoothValue);

        // Zoom (0-1 range, map to 0.5-3.0 zoom scale)
        float zoomValue = 0.5f + (_zoom.Value / 255.0f * 2.5f);
        _shader.SetUniform(_zoomLocation, zoomValue);

        DrawQuad(gl);
    }

    /// <summary>
    /// Because _offset is left unchanged here, the gradient only moves when SetPhase or ElapsedTime
    /// sets it.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        // Don't auto-advance - phase is controlled externally
    }

    // ──────────────────────────────────
    // IPhaseLoopable Implementation
    // ──────────────────────────────────
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // Gradient completes 'cyclesPerLoop' gradient cycles per loop
        _offset = (phase * cyclesPerLoop) % 1.0f;
    }
}
