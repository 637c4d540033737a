/*
 * Draws vertical light streaks bent by layered sine turbulence, with three colour schemes and a
 * control that darkens dim background pixels. The constructor builds five 0–255 parameters. Render
 * maps each raw value to the float range the shader expects and uploads it, together with the
 * clock and the viewport size, before drawing the quad. UpdateState advances the private float
 * clock that ElapsedTime exposes, so the pattern only moves when the caller ticks it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Energy Ripples scene - implements energy ripple accumulation patterns.
/// Creates radiating waves with clean silhouettes against black backgrounds.
/// </summary>
public sealed class EnergyRipplesScene : BaseShaderScene, IStatefulScene
{
    private readonly OpenGlSceneParameter _complexity;
    private readonly OpenGlSceneParameter _force;
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _colorMode;
    private readonly OpenGlSceneParameter _backgroundDarkness;

    private float _time;
    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _complexityLocation;
    private int _forceLocation;
    private int _colorModeLocation;
    private int _backgroundDarknessLocation;

    public EnergyRipplesScene()
    {
        _complexity = new OpenGlSceneParameter("RippleCount", 64);
        _force = new OpenGlSceneParameter("Intensity", 128);
        _speed = new OpenGlSceneParameter("Speed", 64);
        // The shader picks a scheme by comparing raw value / 255 with thresholds: raw 0–84 gives
        // Electric, 85–168 gives Rainbow and 169–255 gives Fire.
        _colorMode = new OpenGlSceneParameter("ColorMode", 0, "Electric", "Rainbow", "Fire");
        _backgroundDarkness = new OpenGlSceneParameter("BackgroundDarkness");

        Parameters = [_complexity, _force, _speed, _colorMode, _backgroundDarkness];
    }

    /// <summary>
    /// The setter narrows the double to float, so a caller can read the animation phase and later
    /// restore it.
    /// </summary>
    public override double ElapsedTime { get => _time; set => _time = (float)value; }
    public override SceneType Scene => SceneType.EnergyRipples;
    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// Pixels span -1..1 on the longer axis, and the shorter axis is scaled to keep the aspect
    /// ratio. For i from 1 to maxBolts-1, a streak lies where uv.x plus a per-streak offset plus
    /// turbulence is near zero. Its brightness is adjustedForce divided by that distance times
    /// 50·i, with the divisor floored at 0.02 and the result capped at 3. With the defaults,
    /// complexity ≈ 1.63 gives maxBolts 3 and so two streaks, and force ≈ 5.52 gives adjustedForce
    /// ≈ 1.01.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float complexity;
uniform float force;
uniform float colorMode;
uniform float backgroundDarkness;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;

// Smooth sine-based turbulence for energy ripple distortion
float sineTurbulence(vec2 p)
{
    float v = 0.0;
    v += sin(p.x * 3.0 + p.y * 2.1) * 0.35;
    v += sin(p.x * 6.0 - p.y * 4.3) * 0.25;
    v += sin(p.x * 12.0 + p.y * 8.7) * 0.125;
    v += sin(p.x * 24.0 - p.y * 16.5) * 0.0625;
    return v;
}

void main()
{
    vec2 uv = (isf_FragNormCoord * 2.0 - 1.0);
    if(RENDERSIZE.x < RENDERSIZE.y) {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    } else {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    float m = 0.0;
    float adjustedForce = pow(force / 5.5, 2.0);
    int maxBolts = min(int(2.0 * complexity), 10);
    float t = TIME * speed;

    // Accumulate per-ripple colors for Electric mode color variation
    vec3 finalColor = vec3(0.0);

    for(int i = 1; i < maxBolts; i++) {
        float fi = float(i);

        // Energy ripple effect: divide by perturbed coordinate
        vec2 turbulentUV = uv + t * 1.4 / fi;
        float turbulence = sineTurbulence(turbulentUV);

        // Add offset per ripple
        float xOffset = (fi - float(maxBolts) * 0.5) * 0.06;

        // Energy ripple intensity formula
        float denominator = (uv.x + xOffset + turbulence) * (fi * 50.0);
        denominator = max(abs(denominator), 0.02);  // Prevent extreme values

        float intensity = adjustedForce / denominator;
        intensity = min(intensity, 3.0);  // Cap brightness

        // Color modes: Electric, Rainbow, Fire
        vec3 col;
        if(colorMode < 0.33) {
            // Electric mode - mix of blue, cyan, and purple ripples
            float colorVar = mod(fi, 3.0);
            if(colorVar < 1.0) {
                col = vec3(0.2, 0.4, 1.0);  // Deep blue
            } else if(colorVar < 2.0) {
                col = vec3(0.3, 0.7, 1.0);  // Cyan
            } else {
                col = vec3(0.7, 0.3, 1.0);  // Purple-magenta
            }
        } else if(colorMode < 0.66) {
            // Rainbow mode - time-animated cycling colors
            col = 0.5 + sin(vec3(1.0, 0.5, 0.75) * TIME * speed) * 0.5;
        } else {
            // Fire mode - orange/red/yellow energy
            col = vec3(1.0, 0.5 + sin(TIME * speed * 0.5) * 0.3, 0.2);
        }

        finalColor += intensity * col;
    }

    // Add ambient background glow (average color based on mode)
    // Reduce ambient based on background darkness to cut the glow wash-out
    vec3 ambientColor;
    if(colorMode < 0.33) {
        ambientColor = vec3(0.3, 0.5, 1.0);  // Electric blue ambient
    } else if(colorMode < 0.66) {
        ambientColor = 0.5 + sin(vec3(1.0, 0.5, 0.75) * TIME * speed) * 0.5;
    } else {
        ambientColor = vec3(1.0, 0.5, 0.2);  // Fire ambient
    }
    float ambientReduction = 1.0 - backgroundDarkness * 0.9;
    vec3 ambient = ambientColor * 0.1 * ambientReduction;

    finalColor += ambient;

    // Apply background darkness with luminance-preserving threshold
    // This cuts the dim background while keeping the bright ripple lines intact
    float luminance = dot(finalColor, vec3(0.299, 0.587, 0.114));
    float threshold = backgroundDarkness * 0.25;
    float preserve = smoothstep(threshold * 0.3, threshold + 0.4, luminance);
    finalColor *= mix(1.0, preserve, backgroundDarkness);

    gl_FragColor = vec4(finalColor, 1.0);
}";
    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Each name must match a uniform declared in the fragment source. The null check throws if no
    /// shader has been created yet.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);
        _timeLocation = _shader.GetUniformLocation("TIME");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation = _shader.GetUniformLocation("speed");
        _complexityLocation = _shader.GetUniformLocation("complexity");
        _forceLocation = _shader.GetUniformLocation("force");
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

        // A raw value of 64 maps to 1.0, so the default runs at unit speed and 128 doubles it. A
        // value of 0 freezes both the clock and every TIME·speed term.
        float speedValue = _speed.Value / 64f;
        _shader.SetUniform(_speedLocation, speedValue);

        // Maps 0–255 to 0.5–5.0. The shader doubles this value, truncates it and caps it at 10,
        // then draws one streak fewer than the result. So raw 0 draws no streaks, and only raw 255
        // reaches the cap, drawing nine.
        float complexityValue = 0.5f + (_complexity.Value / 255f) * 4.5f;
        _shader.SetUniform(_complexityLocation, complexityValue);

        // Maps 0–255 to 1–10. The shader squares force/5.5, so the default 128 (≈5.52) gives a
        // gain of about 1.0 and 255 gives about 3.3.
        float forceValue = 1.0f + (_force.Value / 255f) * 9.0f;
        _shader.SetUniform(_forceLocation, forceValue);

        float colorModeValue = _colorMode.Value / 255f;
        _shader.SetUniform(_colorModeLocation, colorModeValue);

        // A value of 0 leaves the image unchanged. At 1, the ambient tint drops to a tenth, and
        // each pixel is scaled by a smoothstep of its luminance from 0.075 to 0.65, so anything
        // dimmer than 0.075 turns black.
        float bgDarknessValue = _backgroundDarkness.Value / 255f;
        _shader.SetUniform(_backgroundDarknessLocation, bgDarknessValue);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        float speedValue = _speed.Value / 64f;
        // Adds deltaTime·60·0.016·speed, which is 0.016 per 1/60 s frame at speed 1, or about 0.96
        // per second. The shader multiplies TIME by speed again.
        _time += (float)(deltaTime * 60.0) * 0.016f * speedValue;
    }
}
