/*
 * Draws a grid of square cells whose hues drift over time, using one fragment shader on a full
 * quad. UpdateState advances an internal clock at a rate set by the Speed parameter. Render
 * rescales the four raw parameters, uploads them with the clock to uniform locations cached by
 * CacheUniformLocations, and draws. ElapsedTime reads or replaces the clock directly.
 */
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Color Grid scene - a grid of squares with HSV-cycling colors
/// </summary>
public sealed class ColorGridScene : BaseShaderScene, IStatefulScene
{
    private readonly OpenGlSceneParameter _gridSize;
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _saturation;
    private readonly OpenGlSceneParameter _brightness;
    /// <summary>
    /// Clock in shader time units, not seconds; UpdateState scales its growth by speed, and
    /// ElapsedTime can overwrite it.
    /// </summary>
    private float _time;
    private int _timeLocation;
    private int _rendersizeLocation;
    private int _gridSizeLocation;
    private int _speedLocation;
    private int _saturationLocation;
    private int _brightnessLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Cells are squares of side 1/(gridSize × 20) in aspect-corrected units. Each cell's hue comes
    /// from its diagonal index plus time, shifted by a sine wave along the other diagonal. Its
    /// value pulses between 60% and 100% of brightness, and a 5% margin on each side of a cell is
    /// forced to black.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                                    #version 330 core

                                                    uniform float TIME;
                                                    uniform float gridSize;
                                                    uniform float speed;
                                                    uniform float saturation;
                                                    uniform float brightness;
                                                    uniform vec2 RENDERSIZE;

                                                    in vec4 isf_Position;
                                                    in vec2 isf_FragNormCoord;
                                                    #define gl_FragColor isf_FragColor
                                                    out vec4 gl_FragColor;

                                                    vec3 hsv2rgb(vec3 c)
                                                    {
                                                        vec4 K = vec4(1.0, 2.0/3.0, 1.0/3.0, 3.0);
                                                        vec3 p = abs(fract(c.xxx + K.xyz) * 6.0 - K.www);
                                                        return c.z * mix(K.xxx, clamp(p - K.xxx, 0.0, 1.0), c.y);
                                                    }

                                                    void main()
                                                    {
                                                        vec2 uv = isf_FragNormCoord;

                                                        // Aspect correction
                                                        if(RENDERSIZE.x < RENDERSIZE.y)
                                                        {
                                                            uv.x *= RENDERSIZE.x / RENDERSIZE.y;
                                                        }
                                                        else
                                                        {
                                                            uv.y *= RENDERSIZE.y / RENDERSIZE.x;
                                                        }

                                                        // Create grid cells
                                                        float cells = gridSize * 20.0;
                                                        vec2 gridUV = floor(uv * cells);

                                                        // Compute hue based on grid position and time
                                                        float hue = fract((gridUV.x + gridUV.y) * 0.1 + TIME * speed * 0.3);

                                                        // Add diagonal wave pattern for visual interest
                                                        float wave = sin((gridUV.x - gridUV.y) * 0.5 + TIME * speed * 2.0) * 0.5 + 0.5;
                                                        hue = fract(hue + wave * 0.3);

                                                        // Secondary pulsing based on cell position
                                                        float pulse = sin(TIME * speed * 1.5 + (gridUV.x * 0.7 + gridUV.y * 1.3) * 0.4) * 0.5 + 0.5;
                                                        float val = brightness * (0.6 + 0.4 * pulse);

                                                        // Create cell borders
                                                        vec2 cellUV = fract(uv * cells);
                                                        float border = step(0.05, cellUV.x) * step(0.05, cellUV.y)
                                                                     * step(0.05, 1.0 - cellUV.x) * step(0.05, 1.0 - cellUV.y);

                                                        vec3 color = hsv2rgb(vec3(hue, saturation, val)) * border;

                                                        gl_FragColor = vec4(color, 1.0);
                                                    }
                                                    """;

    public ColorGridScene()
    {
        _gridSize = new OpenGlSceneParameter { Name = "GridSize", Value = 128, DefaultValue = 128 };
        _speed = new OpenGlSceneParameter { Name = "Speed", Value = 64, DefaultValue = 64 };
        _saturation = new OpenGlSceneParameter { Name = "Saturation", Value = 230, DefaultValue = 230 };
        _brightness = new OpenGlSceneParameter { Name = "Brightness", Value = 200, DefaultValue = 200 };

        // These are the same objects held in the fields, so edits made through Parameters reach
        // Render and UpdateState.
        Parameters = new[] { _gridSize, _speed, _saturation, _brightness };
    }

    public override SceneType Scene => SceneType.ColorGrid;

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
        _gridSizeLocation = _shader.GetUniformLocation("gridSize");
        _speedLocation = _shader.GetUniformLocation("speed");
        _saturationLocation = _shader.GetUniformLocation("saturation");
        _brightnessLocation = _shader.GetUniformLocation("brightness");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        _shader.SetUniform(_rendersizeLocation, new System.Numerics.Vector2(width, height));

        // The default 128 gives 0.1 + 0.502 × 0.9 ≈ 0.552, about 11 cells per unit; the full range
        // runs from 2 cells at 0 to 20 at 255.
        float normalizedGridSize = 0.1f + (_gridSize.Value / 255f) * 0.9f;
        _shader.SetUniform(_gridSizeLocation, normalizedGridSize);

        // Speed is relative to 64: the default gives 1.0, 0 freezes the shader's motion terms, and
        // 128 gives 2.0.
        float normalizedSpeed = _speed.Value / 64.0f;
        _shader.SetUniform(_speedLocation, normalizedSpeed);

        // The default 230 maps to about 0.90 saturation, and the default brightness of 200 maps to
        // about 0.78 peak value.
        float normalizedSaturation = _saturation.Value / 255f;
        _shader.SetUniform(_saturationLocation, normalizedSaturation);

        float normalizedBrightness = _brightness.Value / 255f;
        _shader.SetUniform(_brightnessLocation, normalizedBrightness);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        float normalizedSpeed = _speed.Value / 64.0f;
        // At 60 frames per second, deltaTime × 60 is 1, so each frame adds 0.01 × speed, about 0.6
        // per second at the default. The shader multiplies TIME by speed again, so doubling Speed
        // makes the hue drift four times as fast.
        _time += (float)(deltaTime * 60.0) * 0.01f * normalizedSpeed;
    }
}
