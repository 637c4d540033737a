/*
 * Renders an animated pattern of bright cells laid out in polar coordinates, with time scrolling
 * the angle and oscillating the radius. A fragment shader measures each pixel's distance to the
 * nearest cell center and makes brightness inversely proportional to its square, then tints it
 * with one of three color modes. UpdateState accumulates _time scaled by the speed parameter, and
 * Render converts the 0–255 parameters to shader ranges before drawing a full-screen quad. A named
 * variation, if given, overwrites the defaults once Parameters is built.
 */
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class RadialParticlesScene : BaseShaderScene, IStatefulScene
{
    /// <summary>
    /// uv is centered and multiplied by 4, and then the shorter axis is scaled by the aspect ratio,
    /// so the longer axis spans -2..2. The fract of each polar component minus 0.5 is the offset
    /// from a cell center, and dot(ar, ar) shrinks toward zero at those centers, which makes the
    /// bright spots. p = floor(radius term)/5 shades the rings, and in the gradient mode a p above
    /// 1 extrapolates beyond the two listed colors. The intensity multiplies the alpha as well as
    /// the RGB.
    /// </summary>
    private const string _fragmentShaderSource = /*glsl*/"""

        #version 330 core

        uniform float TIME;
        uniform float speed;
        uniform float complexity;
        uniform float force;
        uniform float smoothing;
        uniform float colorMode;
        uniform vec3 customColor;
        uniform vec2 RENDERSIZE;

        in vec4 isf_Position;
        in vec2 isf_FragNormCoord;
        #define gl_FragColor isf_FragColor
        out vec4 gl_FragColor;

        void main()
        {
            float t = TIME * speed * 0.5;

            vec2 uv = (isf_FragNormCoord - 0.5) * 4.0;
            if(RENDERSIZE.x < RENDERSIZE.y)
            {
                uv.x *= RENDERSIZE.x / RENDERSIZE.y;
            }
            else
            {
                uv.y *= RENDERSIZE.y / RENDERSIZE.x;
            }

            vec2 ar = vec2(
                atan(uv.x, uv.y) * 3.18 * 0.2 * complexity + t * 2.0,
                length(uv) * 3.0 + sin(t * 0.5) * 10.0
            );

            float p = floor(ar.y) / 5.0;

            // Calculate both sharp and smooth (metallic) modes
            vec2 arFract = fract(ar);
            vec2 arSharp = abs(arFract - 0.5);
            vec2 arSmooth = abs(smoothstep(0.0, 0.02, arFract) * smoothstep(1.0, 0.98, arFract) * (arFract - 0.5) * 2.0);

            // Mix between sharp and smooth based on smoothing parameter
            ar = mix(arSharp, arSmooth, smoothing);

            float power = pow(force / 5.5, 3.0);
            float intensity = power * 0.4 / dot(ar, ar) * 0.1;

            vec4 color;

            // Color Mode: 0-85 = Default, 86-170 = Rainbow, 171-255 = Custom RGB
            if(colorMode < 0.34)
            {
                // Default: Orange to Purple gradient
                color = mix(
                    vec4(1.0, 0.3, 0.0, 1.0),  // Orange
                    vec4(0.3, 0.2, 0.5, 1.0),  // Purple
                    vec4(p)
                ) * intensity;
            }
            else if(colorMode < 0.67)
            {
                // Rainbow mode: time-animated cycling colors
                vec3 rainbowColor = 0.5 + 0.5 * cos(TIME * speed + p * 6.28 + vec3(0.0, 2.09, 4.19));
                color = vec4(rainbowColor, 1.0) * intensity;
            }
            else
            {
                // Custom RGB mode
                color = vec4(customColor, 1.0) * intensity;
            }

            gl_FragColor = color;
        }
        """;

    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _complexity;
    private readonly OpenGlSceneParameter _force;
    private readonly OpenGlSceneParameter _smoothing;
    private readonly OpenGlSceneParameter _colorMode;
    private readonly OpenGlSceneParameter _colorR;
    private readonly OpenGlSceneParameter _colorG;
    private readonly OpenGlSceneParameter _colorB;

    /// <summary>
    /// Accumulated animation time that feeds the TIME uniform. UpdateState advances it by deltaTime
    /// scaled by speed, so it is not wall-clock seconds.
    /// </summary>
    private float _time = 0f;

    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _complexityLocation;
    private int _forceLocation;
    private int _smoothingLocation;
    private int _colorModeLocation;
    private int _customColorLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    public override SceneType Scene => SceneType.RadialParticles;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    public RadialParticlesScene(string? variationName = null)
    {
        // Render and UpdateState both divide by 64, so 64 means a speed of 1.0 and 255 means about
        // 3.98.
        _speed = new OpenGlSceneParameter("Speed", 64); // Maps to 1.0 speed
        _complexity = new OpenGlSceneParameter("Complexity", 128);
        _force = new OpenGlSceneParameter("Intensity", 140); // Force intensity
        _smoothing = new OpenGlSceneParameter("Smoothing", 0); // Sharp default
        _colorMode = new OpenGlSceneParameter("ColorMode", 0, new[] { "Gradient", "Rainbow", "Custom" });
        _colorR = new OpenGlSceneParameter("ColorRed", 255);
        _colorG = new OpenGlSceneParameter("ColorGreen", 255);
        _colorB = new OpenGlSceneParameter("ColorBlue", 255);

        Parameters = [
            _speed,
            _complexity,
            _force,
            _smoothing,
            _colorMode,
            _colorR,
            _colorG,
            _colorB
        ];

        // Apply variation if specified
        if (variationName != null)
        {
            // Runs after Parameters is assigned, so the variation can overwrite any of the
            // defaults set above.
            SceneVariationManager.ApplyVariation(SceneType.RadialParticles, variationName, Parameters);
        }
    }

    public override double ElapsedTime
    {
        get => _time;
        set => _time = (float)value;
    }

    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);
        _timeLocation = _shader.GetUniformLocation("TIME");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation = _shader.GetUniformLocation("speed");
        _complexityLocation = _shader.GetUniformLocation("complexity");
        _forceLocation = _shader.GetUniformLocation("force");
        _smoothingLocation = _shader.GetUniformLocation("smoothing");
        _colorModeLocation = _shader.GetUniformLocation("colorMode");
        _customColorLocation = _shader.GetUniformLocation("customColor");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);
        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Map parameters to shader ranges
        float speedValue = _speed.Value / 64f; // 0-4 range
        _shader.SetUniform(_speedLocation, speedValue);

        float complexityValue = _complexity.Value / 255f; // 0-1 range
        _shader.SetUniform(_complexityLocation, complexityValue);

        // The default of 140 maps to 1 + 0.549 × 9 ≈ 5.94. The shader cubes force/5.5, giving
        // about 1.26. At 255 the value is 10, which gives about 6.0, so brightness grows steeply
        // toward the top of the range.
        float forceValue = 1.0f + (_force.Value / 255f * 9.0f); // 1-10 range
        _shader.SetUniform(_forceLocation, forceValue);

        float smoothingValue = _smoothing.Value / 255f; // 0-1 range
        _shader.SetUniform(_smoothingLocation, smoothingValue);

        // The shader switches at 0.34 and 0.67. That means raw 0–86 picks the gradient mode,
        // 87–170 picks rainbow, and 171–255 picks custom RGB. For example, the default 0 gives
        // gradient and 128 (≈0.502) gives rainbow.
        float colorModeValue = _colorMode.Value / 255f; // 0-1 range
        _shader.SetUniform(_colorModeLocation, colorModeValue);

        Vector3 customColorValue = new Vector3(_colorR.Value / 255f, _colorG.Value / 255f, _colorB.Value / 255f);
        _shader.SetUniform(_customColorLocation, customColorValue);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        // Advance TIME based on speed parameter
        float speedValue = _speed.Value / 64f; // 0-4 range
        // deltaTime × 60 × 0.016 equals deltaTime × 0.96, so at speed 1 TIME advances 0.96 per
        // second. The shader multiplies TIME by speed again, so the visible motion scales with the
        // square of speed. Changing speed also rescales all the time already accumulated, which
        // shifts the pattern at once.
        _time += (float)(deltaTime * 60.0) * 0.016f * speedValue;
    }
}
