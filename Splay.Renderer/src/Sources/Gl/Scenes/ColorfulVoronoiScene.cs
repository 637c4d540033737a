/*
 * Draws an animated, self-repeating glow pattern colored from a cosine palette, using one fragment
 * shader on a full quad. UpdateState advances a clock in proportion to the Speed parameter. Render
 * uploads that clock, the output size and the rescaled parameters to uniform locations cached by
 * CacheUniformLocations, then draws. ElapsedTime reads or replaces the clock.
 */
using Splay.Renderer.Models;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Abstractions;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Colorful Voronoi scene - iterative fractal pattern with palette coloring and tan distortion.
/// </summary>
public sealed class ColorfulVoronoiScene : BaseShaderScene, IStatefulScene
{
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _thickness;
    private readonly OpenGlSceneParameter _innerGradient;
    private readonly OpenGlSceneParameter _outerGradient;
    /// <summary>
    /// Animation clock advanced by UpdateState; the shader scales it again by speed × 0.4 before
    /// using it.
    /// </summary>
    private float _time;
    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _thicknessLocation;
    private int _innerGradientLocation;
    private int _outerGradientLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Coordinates are centered so the shorter side spans −1 to 1. Four passes each fold uv into a
    /// repeating cell with fract(uv × 1.5) − 0.5 and damp its distance by exp of the distance from
    /// the center. Each pass then passes that distance through tan and turns it into a glow
    /// (0.01/|d|)^1.2. Pixels whose clamped glow exceeds 1 − thickness get full palette color, and
    /// bands just below get partial color: outerGradient sets the band where tan's result is
    /// non-negative, innerGradient where it is negative.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                                    #version 330 core

                                                    uniform float TIME;
                                                    uniform float speed;
                                                    uniform float thickness;
                                                    uniform float innerGradient;
                                                    uniform float outerGradient;
                                                    uniform vec2 RENDERSIZE;

                                                    in vec4 isf_Position;
                                                    in vec2 isf_FragNormCoord;
                                                    #define gl_FragColor isf_FragColor
                                                    out vec4 gl_FragColor;

                                                    // https://iquilezles.org/articles/palettes/
                                                    vec3 palette(float t)
                                                    {
                                                        vec3 a = vec3(0.5, 0.5, 0.5);
                                                        vec3 b = vec3(0.5, 0.5, 0.5);
                                                        vec3 c = vec3(1.0, 1.0, 1.0);
                                                        vec3 d = vec3(0.263, 0.416, 0.557);
                                                        return a + b * cos(6.28318 * (c * t + d));
                                                    }

                                                    void main()
                                                    {
                                                        float time = TIME * speed * 0.4;

                                                        vec2 fragCoord = isf_FragNormCoord * RENDERSIZE;
                                                        vec2 uv = (fragCoord * 2.0 - RENDERSIZE.xy) / min(RENDERSIZE.x, RENDERSIZE.y);
                                                        vec2 uv0 = uv;
                                                        vec3 finalColor = vec3(0.0);

                                                        for (int i = 0; i < 4; ++i)
                                                        {
                                                            uv = fract(uv * 1.5) - 0.5;

                                                            float d = length(uv) * exp(-length(uv0));

                                                            vec3 col = palette(length(uv0) + float(i) * 0.4 + time);

                                                            d = tan(d * 8.0 + time) / 8.0;
                                                            float s = d;
                                                            d = abs(d);
                                                            d = pow(0.01 / d, 1.2);

                                                            float p = clamp(d * (thickness + outerGradient + innerGradient), 0.0, 1.0);
                                                            float lw = 1.0 - thickness;

                                                            if (p > lw)
                                                                finalColor += col;

                                                            if (s >= 0.0 && p >= lw - outerGradient && p <= lw)
                                                                finalColor += col * p * 0.9;

                                                            if (s < 0.0 && p >= lw - innerGradient && p <= lw)
                                                                finalColor += col * p * 0.9;
                                                        }

                                                        gl_FragColor = vec4(finalColor, 1.0);
                                                    }

                                                    """;
    public ColorfulVoronoiScene()
    {
        _speed = new OpenGlSceneParameter { Name = "Speed", Value = 64, DefaultValue = 64 };
        _thickness = new OpenGlSceneParameter { Name = "Thickness", Value = 20, DefaultValue = 20 };
        _innerGradient = new OpenGlSceneParameter { Name = "InnerGradient", Value = 20, DefaultValue = 20 };
        _outerGradient = new OpenGlSceneParameter { Name = "OuterGradient", Value = 20, DefaultValue = 20 };

        // The array holds the same objects as the fields, so edits through Parameters reach Render
        // and UpdateState.
        Parameters = new[] { _speed, _thickness, _innerGradient, _outerGradient };
    }

    public override SceneType Scene => SceneType.ColorfulVoronoi;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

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
        _thicknessLocation = _shader.GetUniformLocation("thickness");
        _innerGradientLocation = _shader.GetUniformLocation("innerGradient");
        _outerGradientLocation = _shader.GetUniformLocation("outerGradient");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        _shader.SetUniform(_rendersizeLocation, new System.Numerics.Vector2(width, height));
        // Speed is sent relative to 64, giving 1.0 at the default.
        _shader.SetUniform(_speedLocation, _speed.Value / 64.0f);
        // Thickness and both gradients are divided by 100 rather than 255, so the default 20 gives
        // 0.2 each. The threshold is then 1 − 0.2 = 0.8, the partial bands span glow 0.6 to 0.8,
        // and the glow is multiplied by 0.2 + 0.2 + 0.2 = 0.6 before clamping.
        _shader.SetUniform(_thicknessLocation, _thickness.Value / 100.0f);
        _shader.SetUniform(_innerGradientLocation, _innerGradient.Value / 100.0f);
        _shader.SetUniform(_outerGradientLocation, _outerGradient.Value / 100.0f);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        float speedMultiplier = _speed.Value / 1000.0f;
        // At 60 frames per second, deltaTime × 60 is 1, so each frame adds speed/1000, 0.064 at
        // the default, about 3.84 per second. With the shader's speed × 0.4 factor, the pattern
        // phase moves about 1.54 per second. Speed enters both places, so doubling it quadruples
        // the rate, and 0 freezes it.
        _time += (float)(deltaTime * 60.0) * speedMultiplier;
    }
}
