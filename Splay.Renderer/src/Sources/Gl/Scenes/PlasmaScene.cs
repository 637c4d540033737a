using System.Numerics;

using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Shader-based plasma visualization scene with animated flowing patterns.
/// Demonstrates OpenGL shader usage with time-based animations and coordinate transformations.
/// </summary>
public sealed class PlasmaScene : BaseShaderScene, IStatefulScene
{
    /// <summary>
    /// Animation time in seconds, accumulated over frame updates.
    /// </summary>
    private float _time;

    /// <summary>
    /// Shader source code for the plasma effect.
    /// Creates flowing, organic patterns using trigonometric functions.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float zoom;
uniform float complexity;
uniform float specular;
uniform vec3 plasmaColor;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

void main()
{
    float time = TIME * 0.45;

    vec2 uv = (isf_FragNormCoord - 0.5) * 2.0;
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    vec2 c = uv * zoom + time * 0.3;

    float k = 0.1 + cos(c.y + sin(0.148 - time)) + 2.4 + time;
    float w = 0.9 + sin(c.x + cos(0.628 + time)) - 0.7 + time;
    float d = length(c);
    float s = complexity * cos(d + w) * sin(k + w);

    // Generate white plasma pattern first
    vec3 pattern = 0.5 + 0.5 * cos(s + vec3(0.5));

    // Apply custom plasma color tint
    vec4 col = vec4(pattern * plasmaColor, 1.0);

    // Apply specular highlights if enabled (white highlights)
    if(specular > 0.5)
    {
        float dx = length(dFdx(col));
        float dy = length(dFdy(col));
        vec3 normal = normalize(vec3(dx, dy, 0.5 / RENDERSIZE.y));
        float spec = pow(max(normal.z, 0.0), 2.0);

        // Add white specular highlights
        col.rgb += vec3(spec * 0.3);
    }

    gl_FragColor = col;
}";

    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _zoom;
    private readonly OpenGlSceneParameter _complexity;
    private readonly OpenGlSceneParameter _specular;
    private readonly OpenGlSceneParameter _colorR;
    private readonly OpenGlSceneParameter _colorG;
    private readonly OpenGlSceneParameter _colorB;

    //! cache uniforms
    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _zoomLocation;
    private int _complexityLocation;
    private int _specularLocation;
    private int _plasmaColorLocation;

    /// <summary>
    /// Initializes a new instance of the <see cref="PlasmaScene"/> class.
    /// </summary>
    public PlasmaScene()
    {
        _speed = new()
        {
            Name  = "Speed",
            Value = 64,
            DefaultValue = 64
        };

        _zoom = new()
        {
            Name  = "Zoom",
            Value = 102,
            DefaultValue = 102
        };

        _complexity = new()
        {
            Name  = "Complexity",
            Value = 178,
            DefaultValue = 178
        };

        // This is a two-option selector. The shader compares the mapped value against 0.5, so
        // values from 128 upward turn specular on.
        _specular = new("Specular", 255, "Off", "On");

        _colorR = new()
        {
            Name  = "ColorRed",
            Value = 255,
            DefaultValue = 255
        };

        _colorG = new()
        {
            Name  = "ColorGreen",
            Value = 255,
            DefaultValue = 255
        };

        _colorB = new()
        {
            Name  = "ColorBlue",
            Value = 255,
            DefaultValue = 255
        };

        Parameters =
        [
            _speed,
            _zoom,
            _complexity,
            _specular,
            _colorR,
            _colorG,
            _colorB
        ];
    }

    /// <inheritdoc/>
    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <inheritdoc/>
    public override SceneType Scene => SceneType.Plasma;

    /// <inheritdoc/>
    public override IEnumerable<OpenGlSceneParameter>? Parameters {get;}


    /// <inheritdoc/>
    public override double ElapsedTime
    {
        get => _time;
        // The value is narrowed to float, which loses precision on long runs.
        set => _time = (float)value;
    }

    /// <inheritdoc/>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        _timeLocation          = _shader.GetUniformLocation("TIME");
        _rendersizeLocation    = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation         = _shader.GetUniformLocation("speed");
        _zoomLocation          = _shader.GetUniformLocation("zoom");
        _complexityLocation    = _shader.GetUniformLocation("complexity");
        _specularLocation      = _shader.GetUniformLocation("specular");
        _plasmaColorLocation   = _shader.GetUniformLocation("plasmaColor");
    }

    /// <inheritdoc/>
    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // The default 64 maps to 1.0. UpdateState uses the same divisor and applies it to TIME,
        // so the shader's time does not multiply by it again.
        var normalizedSpeed = _speed.Value / 64.0f;  // Normalize from [0, 255] to [0, 3.98]
        _shader.SetUniform(_speedLocation, normalizedSpeed);

        // Zoom: maps 0-255 to 1-10 (controls wave frequency)
        var normalizedZoom = 1.0f + _zoom.Value / 255.0f * 9.0f;
        _shader.SetUniform(_zoomLocation, normalizedZoom);

        // Complexity: maps 0-255 to 1-15
        var normalizedComplexity = 1.0f + _complexity.Value / 255.0f * 14.0f;
        _shader.SetUniform(_complexityLocation, normalizedComplexity);

        // Specular: map from [0, 255] to [0, 1]
        var normalizedSpecular = _specular.Value / 255.0f;
        _shader.SetUniform(_specularLocation, normalizedSpecular);

        // Plasma color: map from [0, 255] per channel to [0, 1]
        var colorR = _colorR.Value / 255.0f;
        var colorG = _colorG.Value / 255.0f;
        var colorB = _colorB.Value / 255.0f;
        var plasmaColor = new Vector3(colorR, colorG, colorB);
        _shader.SetUniform(_plasmaColorLocation, plasmaColor);

        DrawQuad(gl);
    }

    /// <inheritdoc/>
    public void UpdateState(double deltaTime)
    {
        // Increment animation time by delta, scaled by speed parameter
        // This accumulates the elapsed time that will be used in the shader
        // Update time to simulate at 60fps, matching real-time performance
        var normalizedSpeed = _speed.Value / 64.0f;
        // The constants multiply to 0.6, so time advances 0.6 × speed per second at any frame
        // rate. That is slower than the 0.96 used by the particles scene.
        _time += (float)(deltaTime * 60.0) * 0.01f * normalizedSpeed;
    }
}
