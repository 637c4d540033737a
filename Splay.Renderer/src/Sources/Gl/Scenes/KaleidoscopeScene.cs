/*
 * Renders a mirrored field of glowing points. Each pixel's coordinate is folded four times across
 * slowly rotating axes and then lit by a number of hashed, orbiting lights, plus ring bands spaced
 * by the distance to the nearest light. Render converts three 0–255 parameters to shader floats
 * and uploads them with the clock and viewport size. UpdateState advances the private clock that
 * ElapsedTime exposes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Kaleidoscope scene - kaleidoscopic light patterns with mirror effects.
/// </summary>
public sealed class KaleidoscopeScene : BaseShaderScene, IStatefulScene
{
    private readonly OpenGlSceneParameter _complexity, _force, _speed;
    private float _time;

    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _complexityLocation;
    private int _forceLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;
    public override SceneType Scene => SceneType.Kaleidoscope;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// The mir function rotates uv, reflects it onto non-negative y and rotates it again, and four
    /// calls with angles turning at different rates give the shifting symmetry. Each light's place
    /// comes from hashing its index, and it orbits with st = TIME·speed·0.12. Its glow is
    /// 0.0015·power divided by its distance. The variable d keeps the nearest distance for the
    /// final ring term, which is nonzero only where length(uv) is below about 0.67.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float complexity;
uniform float force;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

#define pi 3.141592

vec2 r2(vec2 uv) {
    return fract(sin(uv*vec2(1236.512,2975.233)+uv.yx*vec2(4327.135,6439.123)+vec2(1234.93,1347.367))*vec2(4213.523744,974.93242));
}

vec2 r2(int i) {
    return fract(sin(float(i)*vec2(1236.512,2975.233)+vec2(1234.93,1347.367))*vec2(4213.523744,974.93242));
}

mat2 rot(float a) {
    float ca=cos(a);
    float sa=sin(a);
    return mat2(ca,sa,-sa,ca);
}

vec2 mir(vec2 uv, float a) {
    mat2 ra=rot(a);
    uv *= ra;
    uv.y=abs(uv.y);
    uv *= ra;
    return uv;
}

void main()
{
    float time = TIME * speed * 0.6;

    vec2 uv = (isf_FragNormCoord - 0.5);
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        uv.x *= RENDERSIZE.x/RENDERSIZE.y;
    }
    else
    {
        uv.y *= RENDERSIZE.y/RENDERSIZE.x;
    }
    uv *= 0.5;

    float mt=time*0.1;

    // Kaleidoscope mirror effect
    uv = mir(uv, mt*0.2);
    uv = mir(uv, -mt*0.4);
    uv = mir(uv, mt*0.6);
    uv = mir(uv, -mt*0.9);

    float ht=time*0.2;
    uv += abs(vec2(sin(ht),cos(ht)))*(sin(time*0.3)*0.5+0.5)*0.3;

    vec3 tcol=mix(vec3(0.8,0.2,0.2),vec3(0.2,0.8,0.9),sin(1234.12134+time*vec3(0.5,1.3,2.8)));
    float pt=time*0.1;
    float pulse = abs(fract(pt*floor(abs(fract(pt*4.0)*4.0-0.5)*2.0))-0.5)*2.0;

    float st=time*0.2;

    float LIGHTCOUNT = complexity * 20.;
    float power = pow(force/5., 3.);

    float d=10000.0;
    vec3 col = vec3(0);

    for(int i=0; i<int(LIGHTCOUNT); ++i) {
        vec2 rr=r2(i*10);
        float a=rr.x*pi*2.0 + st + sin(st*0.6+rr.y)*1.3 + sin(st*0.2+rr.y)*0.9;
        vec2 p = uv+(r2(i)-0.5)*0.5 + vec2(cos(a),sin(a))*0.2;
        float lp=length(p);
        d=min(d,lp-0.01);

        vec3 lcol=mix(vec3(0.8,0.2,0.2),vec3(0.2,0.8,0.9),sin(rr.y*100.0*vec3(0.5,1.3,2.8)));
        lcol = mix(lcol,tcol,pulse);
        float bd = 0.0015/lp*power;
        col += lcol*bd;
    }

    float gt=time*0.2;
    vec3 lcol=mix(vec3(0.8,0.2,0.2),vec3(0.2,0.8,0.9),sin(time*vec3(0.5,1.3,2.8)));
    col += abs(fract(gt*floor(abs(fract(gt*4.0)*4.0)-0.5)*2.0)-0.5)*2.0*lcol*pow(abs(fract(d*30.0-time*1.0)-0.5)*2.0,8.0)*max(0.0,0.6 / length(uv)-0.9);

    gl_FragColor = vec4(col,1.0);
}";

    public KaleidoscopeScene()
    {
        _complexity = new OpenGlSceneParameter { Name = "LightCount", Value = 50, DefaultValue = 50 };
        _force = new OpenGlSceneParameter { Name = "Intensity", Value = 85, DefaultValue = 85 };
        _speed = new OpenGlSceneParameter { Name = "Speed", Value = 64, DefaultValue = 64 };

        Parameters = [_complexity, _force, _speed];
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

        // Maps 0–255 to 0–1. The shader multiplies this by 20 and truncates, so the default 50
        // (≈3.92) draws three lights, 255 draws twenty and raw values below 13 draw none.
        float complexityValue = _complexity.Value / 255.0f;
        _shader.SetUniform(_complexityLocation, complexityValue);

        // Maps to 1–10. The shader cubes force/5, so the default 85 maps to 4.0 and a gain of
        // 0.512, while 255 gives a gain of 8.
        float forceValue = 1.0f + (_force.Value / 255.0f) * 9.0f;
        _shader.SetUniform(_forceLocation, forceValue);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        float speedValue = _speed.Value / 64.0f;
        // Adds deltaTime·60·0.016·speed, about 0.96 per second at the default speed of 1. The
        // shader multiplies TIME by speed and by 0.6.
        _time += (float)(deltaTime * 60.0) * 0.016f * speedValue;
    }
}
