/*
 * Draws an animated starfield with one full-screen fragment shader. Layered grids of hashed stars
 * scroll and slowly rotate, streak vertically, and gain a faint nebula glow, plus radial warp
 * lines when fast. Render reads four parameter objects each frame, maps them to shader ranges and
 * writes them as uniforms together with the clock. The clock moves only when UpdateState is
 * called, and CacheUniformLocations must run before Render so the uniform handles are set.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Stateful starfield warp scene with time-based animation
/// </summary>
public sealed class StarfieldWarpScene : BaseShaderScene, IStatefulScene
{
    /// <summary>
    /// These same instances are returned by Parameters, so a Value changed by a caller is picked up
    /// at the next Render or UpdateState.
    /// </summary>
    private readonly OpenGlSceneParameter _speed;
    private readonly OpenGlSceneParameter _density;
    private readonly OpenGlSceneParameter _trailLength;
    private readonly OpenGlSceneParameter _brightness;

    /// <summary>
    /// Accumulated scene time, already scaled by speed in UpdateState; the shader uses speed only
    /// for the warp lines' brightness.
    /// </summary>
    private float _time;

    /// <summary>
    /// Uniform handles filled by CacheUniformLocations; they stay 0 until it runs, and Render
    /// relies on them being set.
    /// </summary>
    private int _timeLocation;
    private int _rendersizeLocation;
    private int _speedLocation;
    private int _densityLocation;
    private int _trailLengthLocation;
    private int _brightnessLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// For each layer the shader checks the fragment's grid cell and its eight neighbours, so a
    /// glow that crosses a cell edge is not cut off. A cell holds a star only when its hash exceeds
    /// 0.6. Horizontal distance is weighted by 3 + 5×trail, so each star is that many times longer
    /// vertically: with the default trail of 0.502 on the front layer, the ratio is about 5.5.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float density;
uniform float trailLength;
uniform float brightness;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

// Hash functions for pseudo-random star placement
float hash(vec2 p)
{
    p = fract(p * vec2(443.8975, 397.2973));
    p += dot(p, p.yx + 19.19);
    return fract(p.x * p.y);
}

vec2 hash2(vec2 p)
{
    return vec2(hash(p), hash(p + vec2(127.1, 311.7)));
}

void main()
{
    vec2 uv = isf_FragNormCoord - 0.5;

    // Aspect correction
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    float t = TIME;
    vec3 color = vec3(0.0);

    // Multiple star layers for depth
    float numLayers = density * 5.0;

    for(float layer = 0.0; layer < 8.0; layer++)
    {
        if(layer >= numLayers) break;

        // Layer depth (closer layers move faster)
        float depth = 1.0 - layer / numLayers;
        float layerSpeed = depth * depth;

        // Scale UV for this layer (parallax effect)
        float scale = mix(0.5, 30.0, depth);
        vec2 layerUV = uv * scale;

        // Scroll with time (warp zoom effect)
        layerUV += vec2(0.0, t * layerSpeed * 2.0);

        // Add subtle rotation to warp effect
        float angle = t * 0.1 * layerSpeed;
        float ca = cos(angle);
        float sa = sin(angle);
        layerUV = vec2(ca * layerUV.x - sa * layerUV.y, sa * layerUV.x + ca * layerUV.y);

        // Grid-based star placement
        vec2 gridId = floor(layerUV);
        vec2 gridUV = fract(layerUV) - 0.5;

        // Check neighboring cells for stars
        for(float x = -1.0; x <= 1.0; x++)
        {
            for(float y = -1.0; y <= 1.0; y++)
            {
                vec2 neighbor = vec2(x, y);
                vec2 cellId = gridId + neighbor;

                // Random star position within cell
                vec2 starPos = hash2(cellId + layer * 100.0) - 0.5;
                vec2 diff = neighbor + starPos - gridUV;

                float dist = length(diff);

                // Star brightness with twinkle
                float starBright = hash(cellId + vec2(layer * 50.0, 0.0));

                // Only render some cells as stars (density control)
                if(starBright > 0.6)
                {
                    starBright = (starBright - 0.6) * 2.5;

                    // Trail effect: elongate star along movement direction
                    vec2 trailDir = vec2(0.0, 1.0); // Movement is vertical
                    float trailDist = abs(dot(diff, trailDir));
                    float perpDist = length(diff - trailDir * dot(diff, trailDir));

                    float trail = trailLength * layerSpeed;
                    float starShape = perpDist * (3.0 + trail * 5.0) + trailDist;

                    // Point star with glow
                    float star = 0.015 / (starShape + 0.001);
                    star = clamp(star, 0.0, 1.0);

                    // Twinkle effect
                    float twinkle = sin(t * 3.0 + starBright * 100.0) * 0.3 + 0.7;

                    // Color varies slightly per star (mostly white with slight tint)
                    float hueVar = hash(cellId + vec2(0.0, layer * 30.0));
                    vec3 starColor;
                    if(hueVar < 0.2)
                        starColor = vec3(0.8, 0.9, 1.0); // Blue-white
                    else if(hueVar < 0.4)
                        starColor = vec3(1.0, 0.95, 0.8); // Warm white
                    else if(hueVar < 0.5)
                        starColor = vec3(1.0, 0.7, 0.5); // Orange
                    else
                        starColor = vec3(1.0); // Pure white

                    color += starColor * star * starBright * twinkle * brightness * depth;
                }
            }
        }
    }

    // Subtle blue nebula background glow
    float nebula = exp(-length(uv) * 3.0) * 0.08 * brightness;
    color += vec3(0.1, 0.15, 0.3) * nebula;

    // Radial warp lines at high speed
    if(speed > 0.5)
    {
        float radialAngle = atan(uv.y, uv.x);
        float radialDist = length(uv);
        float warpLine = sin(radialAngle * 80.0 + t * 2.0) * 0.5 + 0.5;
        warpLine = pow(warpLine, 20.0);
        float warpFade = smoothstep(0.0, 0.3, radialDist) * exp(-radialDist * 4.0);
        color += vec3(0.3, 0.4, 0.6) * warpLine * warpFade * speed * 0.1 * brightness;
    }

    gl_FragColor = vec4(clamp(color, 0.0, 1.0), 1.0);
}";

    public StarfieldWarpScene()
    {
        // Value and DefaultValue start equal, so a reset returns to the starting look.
        _speed = new OpenGlSceneParameter
        {
            Name = "Speed",
            Value = 64,
            DefaultValue = 64
        };

        _density = new OpenGlSceneParameter
        {
            Name = "Density",
            Value = 150,
            DefaultValue = 150
        };

        _trailLength = new OpenGlSceneParameter
        {
            Name = "TrailLength",
            Value = 128,
            DefaultValue = 128
        };

        _brightness = new OpenGlSceneParameter
        {
            Name = "Brightness",
            Value = 200,
            DefaultValue = 200
        };

        Parameters = new[] { _speed, _density, _trailLength, _brightness };
    }

    public override double ElapsedTime
    {
        // This returns the speed-scaled clock, not wall time; the setter stores it as float, which
        // lets a caller restore or rewind the animation directly.
        get => _time;
        set => _time = (float)value;
    }

    public override SceneType Scene => SceneType.StarfieldWarp;
    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        // These names match the uniforms declared in the fragment source; renaming one side alone
        // would leave that handle unmatched.
        _timeLocation = _shader.GetUniformLocation("TIME");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _speedLocation = _shader.GetUniformLocation("speed");
        _densityLocation = _shader.GetUniformLocation("density");
        _trailLengthLocation = _shader.GetUniformLocation("trailLength");
        _brightnessLocation = _shader.GetUniformLocation("brightness");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);
        // Uniforms are written after BeginRender and before DrawQuad, so the quad is drawn with
        // this frame's values.
        BeginRender();

        _shader.SetUniform(_timeLocation, _time);
        // RENDERSIZE drives the shader's aspect correction: at 1920×1080, uv.y is scaled by 0.5625
        // so the star cells stay square on screen.
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Speed: 0-4 range (64 = 1.0)
        float speed = _speed.Value / 64f;
        // The shader adds its 80 radial warp lines only above 0.5, which means a Value over 32;
        // the default of 64 gives 1.0, so the lines show.
        _shader.SetUniform(_speedLocation, speed);

        // Density: 0.2-1.0 range
        float density = 0.2f + (_density.Value / 255f) * 0.8f;
        // The default of 150 gives 0.2 + 0.588×0.8 ≈ 0.67, which the shader turns into 3.35
        // layers. Layers 0 to 3 are drawn, at depths of about 1.0, 0.70, 0.40 and 0.10.
        _shader.SetUniform(_densityLocation, density);

        // TrailLength: 0-1 range
        float trail = _trailLength.Value / 255f;
        // The default of 128 gives about 0.50. The shader multiplies it by each layer's depth
        // squared, so far layers streak less.
        _shader.SetUniform(_trailLengthLocation, trail);

        // Brightness: 0.2-2.0 range
        float brightness = 0.2f + (_brightness.Value / 255f) * 1.8f;
        // The default of 200 gives 0.2 + 0.784×1.8 ≈ 1.61. It scales stars, nebula and warp lines
        // alike, and the shader clamps the final colour to 1.
        _shader.SetUniform(_brightnessLocation, brightness);

        DrawQuad(gl);
    }

    /// <summary>
    /// The clock advances at 0.01 × speed per 1/60 s. At speed 64 that is 0.6 per second, and at
    /// speed 0 time stops.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        // Update time based on speed
        float speed = _speed.Value / 64f;

        // Increment time for animation
        _time += (float)(deltaTime * 60.0) * 0.01f * speed;
    }
}
