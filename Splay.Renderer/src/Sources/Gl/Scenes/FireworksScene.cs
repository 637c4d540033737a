/*
 * Draws looping firework bursts. Each burst slot restarts once per unit of shader time, at a
 * position and colour hashed from its cycle number. Each burst sums inverse-square glows from
 * particles that fly outward and sink. Render maps six 0–255 parameters to the float ranges the
 * shader uses and uploads them with the clock and viewport size before drawing the quad.
 * UpdateState advances the private clock that ElapsedTime exposes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Fireworks scene - exploding particles with sparkle effects.
/// </summary>
public sealed class FireworksScene : BaseShaderScene, IStatefulScene
{
    private readonly OpenGlSceneParameter _speed, _complexity, _intensity, _particleCount, _colorMode, _backgroundDarkness;
    private float _time;

    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _complexityLocation;
    private int _intensityLocation;
    private int _particleCountLocation;
    private int _colorModeLocation;
    private int _backgroundDarknessLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;
    public override SceneType Scene => SceneType.Fireworks;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// In main, the x coordinate is centred and scaled by the aspect ratio, while y runs from 0 to
    /// 1 up the screen. Slot i uses et = TIME·speed·0.5 + i·1234.45235. The integer part of et
    /// seeds the burst's position and colour, and the fraction is its age from 0 to 1, so at speed
    /// 1 each slot relaunches elsewhere every 2 time units. Particles ease toward a hashed end
    /// point that drops with age² and shrink as they go. Rainbow mode rotates colours around their
    /// average, and the final colour is scaled by (intensity/5.5)³.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float complexity;
uniform float intensity;
uniform float particleCount;
uniform float colorMode;
uniform float backgroundDarkness;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

#define PI 3.141592653589793238
#define TWOPI 6.283185307179586
#define S(x,y,z) smoothstep(x,y,z)
#define B(x,y,z,w) S(x-z, x+z, w)*S(y+z, y-z, w)
#define saturate(x) clamp(x,0.,1.)

// Noise functions by Alex Morgan
#define MOD3 vec3(.1031,.11369,.13787)
vec3 hash31(float p) {
   vec3 p3 = fract(vec3(p) * MOD3);
   p3 += dot(p3, p3.yzx + 19.19);
   return fract(vec3((p3.x + p3.y)*p3.z, (p3.x+p3.z)*p3.y, (p3.y+p3.z)*p3.x));
}
float hash12(vec2 p){
    vec3 p3  = fract(vec3(p.xyx) * MOD3);
    p3 += dot(p3, p3.yzx + 19.19);
    return fract((p3.x + p3.y) * p3.z);
}

float circ(vec2 uv, vec2 pos, float size) {
    uv -= pos;
    size *= size;
    return S(size*1.1, size, dot(uv, uv));
}

float light(vec2 uv, vec2 pos, float size) {
    uv -= pos;
    size *= size;
    return size/dot(uv, uv);
}

vec3 explosion(vec2 uv, vec2 p, float seed, float t) {
    vec3 col = vec3(0.);

    vec3 en = hash31(seed);
    vec3 baseCol = en;

    for(float i=0.; i<particleCount; i++) {
        vec3 n = hash31(i)-.5;

        vec2 startP = p-vec2(0., t*t*.1);
        vec2 endP = startP+normalize(n.xy)*n.z;

        float pt = 1.-pow(t-1., 2.);
        vec2 pos = mix(p, endP, pt);
        float size = mix(.015, .005, S(0., .1, pt));
        size *= S(1., .1, pt);

        float sparkle = (sin((pt+n.z)*100.)*.5+.5);
        sparkle = pow(sparkle, pow(en.x, 3.)*50.)*mix(0.01, .01, en.y*n.y);

        size += sparkle*B(.6, 1., .1, t);
        size += sparkle*B(en.x, en.y, en.z, t);

        col += baseCol*light(uv, pos, size);
    }

    return col;
}

vec3 Rainbow(vec3 c, float t) {
    float avg = (c.r+c.g+c.b)/3.;
    c = avg + (c-avg)*sin(vec3(0., .333, .666)+t);
    return c;
}

void main()
{
    vec2 uv = gl_FragCoord.xy / RENDERSIZE.xy;
    uv.x -= .5;
    uv.x *= RENDERSIZE.x/RENDERSIZE.y;

    float n = hash12(uv+10.);
    float t = TIME * speed * 0.5;

    vec3 c = vec3(0.);

    for(float i=0.; i<complexity; i++) {
        float et = t+i*1234.45235;
        float id = floor(et);
        et -= id;

        vec2 p = hash31(id).xy;
        p.x -= .5;
        p.x *= 1.6;
        c += explosion(uv, p, id, et);
    }

    // Apply rainbow effect if enabled
    if(colorMode > 0.5) {
        c = Rainbow(c, TIME * speed);
    }

    // Apply background darkness to reduce glow wash-out
    // Higher values darken the background while keeping bright areas bright
    c = pow(c, vec3(1.0 + backgroundDarkness * 3.0));

    gl_FragColor = vec4(c * pow(intensity / 5.5, 3.0), 1.);
}";

    public FireworksScene()
    {
        _speed = new OpenGlSceneParameter { Name = "Speed", Value = 64, DefaultValue = 64 };
        _complexity = new OpenGlSceneParameter { Name = "Complexity", Value = 70, DefaultValue = 70 };
        _intensity = new OpenGlSceneParameter { Name = "Intensity", Value = 128, DefaultValue = 128 };
        _particleCount = new OpenGlSceneParameter { Name = "ParticleCount", Value = 115, DefaultValue = 115 };
        _colorMode = new OpenGlSceneParameter { Name = "ColorMode", Value = 0, DefaultValue = 0 };
        _backgroundDarkness = new OpenGlSceneParameter { Name = "BackgroundDarkness", Value = 0, DefaultValue = 0 };

        Parameters = [_speed, _complexity, _intensity, _particleCount, _colorMode, _backgroundDarkness];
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
        _intensityLocation = _shader.GetUniformLocation("intensity");
        _particleCountLocation = _shader.GetUniformLocation("particleCount");
        _colorModeLocation = _shader.GetUniformLocation("colorMode");
        _backgroundDarknessLocation = _shader.GetUniformLocation("backgroundDarkness");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        float speedValue = _speed.Value / 64.0f;
        _shader.SetUniform(_speedLocation, speedValue);

        // Maps 0–255 to 1–10 burst slots, and the shader loops while i is below this value. The
        // default 70 (≈3.47) therefore draws four bursts, raw 0 draws one and 255 draws ten.
        float complexityValue = 1.0f + (_complexity.Value / 255.0f) * (10.0f - 1.0f);
        _shader.SetUniform(_complexityLocation, complexityValue);

        // Maps to 1–10. The shader cubes intensity/5.5, so the default 128 (≈5.52) gives a gain
        // near 1.01, while 255 gives about 6.0 and raw 0 gives about 0.006.
        float intensityValue = 1.0f + (_intensity.Value / 255.0f) * (10.0f - 1.0f);
        _shader.SetUniform(_intensityLocation, intensityValue);

        // Maps to 10–40 particles per burst, counted the same way as the slots. The default 115
        // (≈23.53) draws 24 particles, raw 0 draws 10 and 255 draws 40.
        float particleCountValue = 10.0f + (_particleCount.Value / 255.0f) * (40.0f - 10.0f);
        _shader.SetUniform(_particleCountLocation, particleCountValue);

        // The shader switches to rainbow colours when this value exceeds 0.5, which happens for
        // raw values of 128 and above.
        float colorModeValue = _colorMode.Value / 255.0f;
        _shader.SetUniform(_colorModeLocation, colorModeValue);

        // A value of 0 keeps the colours as they are. At 1, the shader raises colours to the
        // fourth power, so 0.5 falls to about 0.06 while 1.0 stays at 1.0.
        float bgDarknessValue = _backgroundDarkness.Value / 255.0f;
        _shader.SetUniform(_backgroundDarknessLocation, bgDarknessValue);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        float speedValue = _speed.Value / 64.0f;
        // Advances the clock by about 0.96 per second at speed 1. The shader then scales TIME by
        // speed and by 0.5.
        _time += (float)(deltaTime * 60.0) * 0.016f * speedValue;
    }
}
