/*
 * Draws an animated glow of dots circling a centre point by feeding nine control values to a
 * fragment shader that is run over a full-screen quad. UpdateState advances the _time clock by
 * frame time scaled by Speed. Render sends that clock and the other values to the shader. It
 * rescales each value from the 0–255 range implied by its division by 255, and writes to uniform
 * locations that CacheUniformLocations must already have stored. ElapsedTime lets callers read or
 * overwrite the clock. In the shader, dot i circles at a radius that shrinks as i grows, and each
 * pixel adds up every dot's glow, which falls off with distance to the power 1.5.
 */
using System.Numerics;

using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Shader-based particle system visualization scene with orbiting dots and color cycling.
/// Creates a party-like particle effect with configurable speed, density, and movement patterns.
/// </summary>
public sealed class ParticlesPartyScene : BaseShaderScene, IStatefulScene
{
    /// <summary>
    /// Shader source code for the particles party effect.
    /// Renders orbiting particles with color cycling and fade effects.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float particleCount;
uniform float intensity;
uniform float radius;
uniform float colorShift;
uniform float centerX;
uniform float centerY;
uniform float flashFrequency;
uniform float backgroundDarkness;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const vec3 colorsep = vec3(0, 2.09, 4.18);
const float PI = 3.1415926535897932384626433832795;
const float PI2 = 2.0 * PI;

void main()
{
    float tm = (TIME + 20.0) * 0.005;

    vec2 p = (isf_FragNormCoord - 0.5) * 1.5;
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    // Apply center offset
    p.x -= centerX;
    p.y -= centerY;

    vec3 gradient = vec3(0.0);
    float dots = particleCount;

    for (float i = 1.0; i <= dots; i++)
    {
        float i2pi = i * PI2;
        float ang = mod(tm * i2pi * 0.2 * flashFrequency, PI2);
        float ang2 = mod(tm * i2pi * 1.5, PI2);
        float amp = radius * (1.0 - (i - 1.0) / dots);
        float cang = i2pi / dots + colorShift;

        float power = pow(intensity / 5.5, 3.0);
        float fade = 0.5 + power * 0.1 * tan(ang);

        vec2 star_pos = vec2(cos(ang2) * amp, -sin(ang2) * amp);
        gradient += ((cos(cang + colorsep) + 1.0) / 2.0) * ((fade / 384.0) / pow(length(star_pos - p), 1.5)) * fade;
    }

    // Apply background darkness to reduce glow wash-out
    // Higher values darken the background while keeping bright areas bright
    gradient = pow(gradient, vec3(1.0 + backgroundDarkness * 3.0));

    gl_FragColor = vec4(gradient, 1.0);
}";

    /// <summary>
    /// Raw control values that Render rescales on every frame, so a change to Value shows on the
    /// next Render without rebuilding the shader.
    /// </summary>
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _particleCount;
    private readonly OpenGlSceneParameter _intensity;
    private readonly OpenGlSceneParameter _radius;
    private readonly OpenGlSceneParameter _colorShift;
    private readonly OpenGlSceneParameter _centerX;
    private readonly OpenGlSceneParameter _centerY;
    private readonly OpenGlSceneParameter _flashFrequency;
    private readonly OpenGlSceneParameter _backgroundDarkness;

    /// <summary>
    /// Particle animation time accumulator.
    /// </summary>
    private float _time;

    //! cache uniforms
    private int _timeLocation;
    /// <summary>
    /// Render only reads these, so they are meaningful only after CacheUniformLocations has run for
    /// the current shader.
    /// </summary>
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _particleCountLocation;
    private int _intensityLocation;
    private int _radiusLocation;
    private int _colorShiftLocation;
    private int _centerXLocation;
    private int _centerYLocation;
    private int _flashFrequencyLocation;
    private int _backgroundDarknessLocation;

    /// <summary>
    /// Initializes a new instance of the <see cref="ParticlesPartyScene"/> class.
    /// </summary>
    public ParticlesPartyScene()
    {
        // Default 64 normalises to exactly 1.0 (64 / 64) in both Render and UpdateState.
        _speed = new()
        {
            Name         = "Speed",
            Value        = 64,
            DefaultValue = 64,
        };

        // Default 64 gives 10 + 64 / 255 × 190 ≈ 57.7. The shader loop runs while i <= that value,
        // so 57 dots are drawn.
        _particleCount = new()
        {
            Name         = "ParticleCount",
            Value        = 64,
            DefaultValue = 64,
        };

        // Default 140 gives 1 + 140 / 255 × 9 ≈ 5.94. The shader cubes 5.94 / 5.5, giving about
        // 1.26, and uses it only to scale the tan-based fade term.
        _intensity = new()
        {
            Name         = "Intensity",
            Value        = 140,
            DefaultValue = 140,
        };

        // Default 128 gives about 0.853, the orbit radius of the first dot. Dot i orbits at radius
        // × (1 − (i − 1) / count).
        _radius = new()
        {
            Name         = "Radius",
            Value        = 128,
            DefaultValue = 128,
        };

        _colorShift = new()
        {
            Name         = "ColorShift",
            Value        = 0,
            DefaultValue = 0,
        };

        // CenterX and CenterY defaults of 128 both map to an offset of exactly 0, which keeps the
        // orbits centred.
        _centerX = new()
        {
            Name         = "CenterX",
            Value        = 128,
            DefaultValue = 128,
        };

        _centerY = new()
        {
            Name         = "CenterY",
            Value        = 128,
            DefaultValue = 128,
        };

        // At 0 the shader's flash angle is always 0, and tan(0) is 0, so fade stays at 0.5 and the
        // dots do not flicker.
        _flashFrequency = new()
        {
            Name         = "FlashFrequency",
            Value        = 0,
            DefaultValue = 0,
        };

        // At 0 the shader's exponent is 1 + 0 × 3 = 1, which leaves the summed glow unchanged.
        _backgroundDarkness = new()
        {
            Name         = "BackgroundDarkness",
            Value        = 0,
            DefaultValue = 0,
        };

        // Exposes the parameters in this fixed order through the getter-only Parameters property.
        Parameters =
        [
            _speed,
            _particleCount,
            _intensity,
            _radius,
            _colorShift,
            _centerX,
            _centerY,
            _flashFrequency,
            _backgroundDarkness,
        ];
    }

    /// <inheritdoc/>
    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <inheritdoc/>
    public override SceneType Scene => SceneType.ParticlesParty;

    /// <inheritdoc/>
    public override IEnumerable<OpenGlSceneParameter>? Parameters {get;}

    /// <inheritdoc/>
    public override double ElapsedTime
    {
        get => _time;
        // Narrowed to float because the clock is sent to the shader as a float TIME uniform.
        set => _time = (float)value;
    }

    /// <inheritdoc/>
    protected override void CacheUniformLocations()
    {
        // Every lookup below goes through the shader, so it must exist before this runs.
        ArgumentNullException.ThrowIfNull(_shader);

        // The strings must match the uniform names declared in the shader source exactly, or the
        // lookup finds no uniform.
        _timeLocation               = _shader.GetUniformLocation("TIME");
        _rendersizeLocation         = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation              = _shader.GetUniformLocation("speed");
        _particleCountLocation      = _shader.GetUniformLocation("particleCount");
        _intensityLocation          = _shader.GetUniformLocation("intensity");
        _radiusLocation             = _shader.GetUniformLocation("radius");
        _colorShiftLocation         = _shader.GetUniformLocation("colorShift");
        _centerXLocation            = _shader.GetUniformLocation("centerX");
        _centerYLocation            = _shader.GetUniformLocation("centerY");
        _flashFrequencyLocation     = _shader.GetUniformLocation("flashFrequency");
        _backgroundDarknessLocation = _shader.GetUniformLocation("backgroundDarkness");
    }

    /// <inheritdoc/>
    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        // The shader uses the size only for aspect correction. It scales the shorter axis by
        // height / width or width / height so that orbits stay round.
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // The same divisor is used in UpdateState, which applies speed to the accumulated time;
        // the shader's time does not multiply by it again.
        var normalizedSpeed = _speed.Value / 64.0f;
        _shader.SetUniform(_speedLocation, normalizedSpeed);

        // Map particle count from 10 to 200
        var particleCount = 10.0f + _particleCount.Value / 255.0f * 190.0f;
        _shader.SetUniform(_particleCountLocation, particleCount);

        // Map intensity from 1 to 10
        var normalizedIntensity = 1.0f + _intensity.Value / 255.0f * 9.0f;
        _shader.SetUniform(_intensityLocation, normalizedIntensity);

        // Radius normalized from 0.2 to 1.5
        var normalizedRadius = 0.2f + _radius.Value / 255.0f * 1.3f;
        _shader.SetUniform(_radiusLocation, normalizedRadius);

        // Color shift in radians: 0 to 2π
        var normalizedColorShift = _colorShift.Value / 255.0f * 6.28318f;
        _shader.SetUniform(_colorShiftLocation, normalizedColorShift);

        // Center position: map from [0, 255] to [-0.75, 0.75] for horizontal, [-0.4, 0.4] for vertical
        var normalizedCenterX = (_centerX.Value - 128.0f) / 128.0f * 0.75f;
        // For example, CenterX 0 gives −0.75 and 255 gives 127 / 128 × 0.75 ≈ 0.744. The shader
        // subtracts these offsets from each pixel position, which moves the orbit centre by that
        // amount.
        var normalizedCenterY = (_centerY.Value - 128.0f) / 128.0f * 0.4f;
        _shader.SetUniform(_centerXLocation, normalizedCenterX);
        _shader.SetUniform(_centerYLocation, normalizedCenterY);

        // Flash frequency: map from 0 to 2
        var normalizedFlashFrequency = _flashFrequency.Value / 255.0f * 2.0f;
        // This scales how fast the tan-based fade angle turns. At 2.0 that angle advances 0.4 × 2π
        // × i per unit of shader time for dot i.
        _shader.SetUniform(_flashFrequencyLocation, normalizedFlashFrequency);

        // Background darkness: map from 0 to 1 for filter strength
        var normalizedBackgroundDarkness = _backgroundDarkness.Value / 255.0f;
        // A value of 255 gives 1.0, which becomes an exponent of 4 in the shader. For example, a
        // glow of 0.5 drops to about 0.06 while a glow of 1.0 stays at 1.0.
        _shader.SetUniform(_backgroundDarknessLocation, normalizedBackgroundDarkness);

        DrawQuad(gl);
    }

    /// <inheritdoc/>
    public void UpdateState(double deltaTime)
    {
        // The same normalisation as Render; speed scales only this time step, so a change of speed
        // changes the pace without moving the particles.
        var normalizedSpeed = _speed.Value / 64.0f;
        // At 60 fps deltaTime is about 1/60, so each frame adds about 0.016 × speed. One second at
        // the default speed adds about 0.96, and the shader then works with (TIME + 20) × 0.005.
        _time += (float)(deltaTime * 60.0) * 0.016f * normalizedSpeed;
    }
}
