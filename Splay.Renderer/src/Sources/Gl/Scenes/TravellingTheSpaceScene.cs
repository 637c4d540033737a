/*
 * Draws points that wander inside grid cells, joined by lines and given glows, over layered grids
 * that zoom continuously. Render maps five 0–255 parameters to shader ranges each frame and sends
 * them through uniform locations cached in CacheUniformLocations. UpdateState advances _time at a
 * rate scaled by Speed, and Render uploads it as TIME. ElapsedTime reads or overwrites the same
 * value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Stateful travelling through space scene with time-based animation
/// </summary>
public sealed class TravellingTheSpaceScene : BaseShaderScene, IStatefulScene
{
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _scale;
    private readonly OpenGlSceneParameter _line;
    private readonly OpenGlSceneParameter _flash;
    private readonly OpenGlSceneParameter _colorCycle;

    /// <summary>
    /// Grows at 0.6 × speed per second of deltaTime, with no wraparound.
    /// </summary>
    private float _time;

    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _scaleLocation;
    private int _lineLocation;
    private int _flashLocation;
    private int _colorCycleLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Each layer splits the view into unit cells whose points swing by sin(hash × TIME) ×
    /// lineWidth around their cell positions. G sums lines between neighbouring points plus a
    /// 0.003/d² glow per point, pulsed by flash. Layers are spread over a zoom cycle driven by TIME
    /// × speed × 0.175 and faded at both ends by smoothsteps. The result is tinted by a sine colour
    /// that cycles with TIME × speed × colorCycle.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float scale;
uniform float lineWidth;
uniform float flash;
uniform float colorCycle;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

#define S(a, b, t) smoothstep(a, b, t)

// Fixed seed values for deterministic results
const float seed1 = 155.0;
const float seed2 = 649.0;

float N1(float n) {
    return fract(sin(n) * 43758.5453123);
}

float N11(float p) {
    float fl = floor(p);
    float fc = fract(p);
    return mix(N1(fl), N1(fl + 1.0), fc);
}

float N21(vec2 p) {
    return fract(sin(p.x * seed1 + p.y * seed2) * (seed2 + seed1));
}

vec2 N22(vec2 p) {
    return vec2(N21(p), N21(p + seed2));
}

float L(vec2 p, vec2 a, vec2 b) {
    vec2 pa = p - a, ba = b - a;
    float t = clamp(dot(pa, ba) / dot(ba, ba), 0.0, 1.0);
    float d = length(pa - ba * t);
    float m = S(0.02, 0.0, d);
    d = length(a - b);
    float f = S(1.0, 0.8, d);
    m *= f;
    m += m * S(0.05, 0.06, abs(d - 0.5)) * 2.0;
    return m;
}

vec2 GetPos(vec2 p, vec2 o, float rate) {
    p += o;
    vec2 n = N22(p) * TIME * rate;
    p = sin(n) * lineWidth;
    return o + p;
}

float G(vec2 uv, float rate) {
    vec2 id = floor(uv);
    uv = fract(uv) - 0.5;
    vec2 g = GetPos(id, vec2(0), rate);
    float m = 0.0;
    for(float y = -1.0; y <= 1.0; y++) {
        for(float x = -1.0; x <= 1.0; x++) {
            vec2 offs = vec2(x, y);
            vec2 p = GetPos(id, offs, rate);
            m += L(uv, g, p);
            vec2 a = p - uv;
            float f = 0.003 / dot(a, a);
            f *= pow(sin(N21(id + offs) * 6.2831 + (flash * TIME)) * 0.4 + 0.6, flash);
            m += f;
        }
    }
    m += L(uv, GetPos(id, vec2(-1, 0), rate), GetPos(id, vec2(0, -1), rate));
    m += L(uv, GetPos(id, vec2(0, -1), rate), GetPos(id, vec2(1, 0), rate));
    m += L(uv, GetPos(id, vec2(1, 0), rate), GetPos(id, vec2(0, 1), rate));
    m += L(uv, GetPos(id, vec2(0, 1), rate), GetPos(id, vec2(-1, 0), rate));
    return m;
}

void main()
{
    vec2 fragCoord = isf_FragNormCoord * RENDERSIZE;
    vec2 uv = (2.25 - scale) * (fragCoord - 0.5 * RENDERSIZE) / RENDERSIZE.y;

    float time = TIME * speed;
    float zoom = 0.175;
    float rate = 1.0;

    float m = 0.0;
    vec3 col;
    for(float i = 0.0; i < 1.0; i += 0.2) {
        float z = fract(i + time * zoom);
        float s = mix(10.0, 0.5, z);
        float f = S(0.0, 0.4, z) * S(1.0, 0.8, z);
        m += G(uv * s + (N11(i) * 100.0) * i, rate) * f;
    }
    col = 0.5 + sin(vec3(1.0, 0.5, 0.75) * time * colorCycle) * 0.5;
    col *= m;
    gl_FragColor = vec4(col, 1.0);
}
";

    /// <summary>
    /// Each parameter sets Value and DefaultValue to the same byte. The array order here is the
    /// order Parameters exposes.
    /// </summary>
    public TravellingTheSpaceScene()
    {
        _speed = new OpenGlSceneParameter
        {
            Name = "Speed",
            Value = 128,
            DefaultValue = 128
        };

        _scale = new OpenGlSceneParameter
        {
            Name = "Scale",
            Value = 108,
            DefaultValue = 108
        };

        _line = new OpenGlSceneParameter
        {
            Name = "Line",
            Value = 187,
            DefaultValue = 187
        };

        _flash = new OpenGlSceneParameter
        {
            Name = "Flash",
            Value = 184,
            DefaultValue = 184
        };

        _colorCycle = new OpenGlSceneParameter
        {
            Name = "ColorCycle",
            Value = 86,
            DefaultValue = 86
        };

        Parameters = new[] { _speed, _scale, _line, _flash, _colorCycle };
    }

    /// <summary>
    /// Setting this jumps the animation directly, since UpdateState only adds to the stored value.
    /// </summary>
    public override double ElapsedTime
    {
        get => _time;
        set => _time = (float)value;
    }

    public override SceneType Scene => SceneType.TravellingTheSpace;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        _timeLocation = _shader.GetUniformLocation("TIME");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation = _shader.GetUniformLocation("speed");
        _scaleLocation = _shader.GetUniformLocation("scale");
        // _lineLocation points at the shader's lineWidth uniform, not a uniform named line.
        _lineLocation = _shader.GetUniformLocation("lineWidth");
        _flashLocation = _shader.GetUniformLocation("flash");
        _colorCycleLocation = _shader.GetUniformLocation("colorCycle");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);
        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Speed: 0.1-2.0 range
        float speed = 0.1f + (_speed.Value / 255f) * 1.9f;
        _shader.SetUniform(_speedLocation, speed);

        // Scale: 0.25-2.0 range
        float scale = 0.25f + (_scale.Value / 255f) * 1.75f;
        // The shader zooms by 2.25 − scale, so a larger value shows fewer cells. 0.25 gives a
        // factor of 2.0, 2.0 gives 0.25, and the default 108 gives about 1.26.
        _shader.SetUniform(_scaleLocation, scale);

        // Line: 0-0.5 range
        float line = (_line.Value / 255f) * 0.5f;
        // Amplitude of each point's sine swing; 0 leaves every point on its grid position, and the
        // default 187 gives about 0.37.
        _shader.SetUniform(_lineLocation, line);

        // Flash: 0.5-10.0 range
        float flash = 0.5f + (_flash.Value / 255f) * 9.5f;
        // Serves as both the exponent on the pulse term and the multiplier on TIME inside its
        // sine. The default 184 gives about 7.35, and higher values make the glow pulses sharper
        // and faster.
        _shader.SetUniform(_flashLocation, flash);

        // ColorCycle: 0.05-3.0 range
        float colorCycle = 0.05f + (_colorCycle.Value / 255f) * 2.95f;
        // The default 86 gives about 1.05.
        _shader.SetUniform(_colorCycleLocation, colorCycle);

        DrawQuad(gl);
    }

    /// <summary>
    /// Example: deltaTime 1/60 s at default speed ≈ 1.054 adds 0.01 × 1.054 ≈ 0.0105. A zero
    /// deltaTime holds the animation, and a negative one rewinds it.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        // Update time based on speed
        float speed = 0.1f + (_speed.Value / 255f) * 1.9f;

        // Increment time for animation
        _time += (float)(deltaTime * 60.0) * 0.01f * speed;
    }
}
