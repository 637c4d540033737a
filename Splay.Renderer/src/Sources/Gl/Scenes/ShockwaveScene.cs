/*
 * Renders a looping shockwave effect by filling a full-screen quad with a GLSL fragment shader
 * whose uniforms come from nine adjustable scene parameters. UpdateState advances a private time
 * counter scaled by the Speed parameter. Render sends that time and every parameter to the shader,
 * each rescaled from its raw value into the range the shader expects, and then draws. Render
 * writes to uniform locations that CacheUniformLocations fills in, so that step must run on a
 * non-null shader first. ElapsedTime reads or replaces the same time counter, so a caller can
 * reposition the animation.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class ShockwaveScene : BaseShaderScene, IStatefulScene
{
    /// <summary>
    /// Each pixel sums int(waveFrequency*5)+2 expanding rings, capped at 10 by the loop guard. Each
    /// ring runs on a 3-unit loop, starting 1.5 units after the previous one, and spreads from
    /// max(1, int(waveFrequency*2)) hash-placed epicenters, capped at 4. Noise distorts the rings
    /// and colorMode picks the palette. With the default WaveFrequency of 80, waveFrequency is
    /// about 0.314, which gives int(1.57)+2 = 3 rings and max(1, int(0.63)) = 1 epicenter.
    /// </summary>
    private const string ShockwaveFragmentShader = @"
#version 330 core

uniform float TIME;
uniform float speed;
uniform float waveFrequency;
uniform float waveThickness;
uniform float intensity;
uniform float colorMode;
uniform vec3 customColor;
uniform float backgroundDarkness;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float PI = 3.14159265359;

// Hash function for pseudo-random epicenters
float hash(float n)
{
    return fract(sin(n) * 43758.5453123);
}

vec2 hashVec2(float n)
{
    return vec2(hash(n), hash(n + 1.0));
}

// Simple noise function for texture
float noise(vec2 p)
{
    vec2 i = floor(p);
    vec2 f = fract(p);
    f = f * f * (3.0 - 2.0 * f);

    float a = hash(i.x + i.y * 57.0);
    float b = hash(i.x + 1.0 + i.y * 57.0);
    float c = hash(i.x + (i.y + 1.0) * 57.0);
    float d = hash(i.x + 1.0 + (i.y + 1.0) * 57.0);

    return mix(mix(a, b, f.x), mix(c, d, f.x), f.y);
}

// Turbulent noise for explosion detail
float turbulence(vec2 p, float time)
{
    float value = 0.0;
    float amplitude = 1.0;
    float frequency = 1.0;

    for (int i = 0; i < 3; i++)
    {
        value += amplitude * noise(p * frequency + time * 0.5);
        amplitude *= 0.5;
        frequency *= 2.0;
    }

    return value;
}

// Smooth shockwave function
float shockwave(float dist, float wavePos, float thickness, float sharpness)
{
    // Leading edge - sharp
    float leading = smoothstep(wavePos + thickness, wavePos, dist);

    // Trailing glow - softer
    float trailing = smoothstep(wavePos - thickness * 3.0, wavePos + thickness, dist);

    // Combine for sharp leading edge with trailing glow
    float wave = leading * trailing;

    // Add extra brightness at the leading edge
    float edge = exp(-abs(dist - wavePos) / (thickness * 0.3)) * 0.5;

    return wave + edge;
}

void main()
{
    float time = TIME * speed * 0.5;

    vec2 p = (isf_FragNormCoord - 0.5) * 2.0;

    // Maintain aspect ratio
    if (RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    vec3 finalColor = vec3(0.0);
    vec3 background = vec3(0.0);

    // Number of waves based on frequency
    int numWaves = int(waveFrequency * 5.0) + 2;

    for (int i = 0; i < numWaves && i < 10; i++)
    {
        float fi = float(i);

        // Offset time for each wave so they spawn at different times
        float waveTime = time + fi * 1.5;

        // Create a looping wave position (0 to 3, then reset)
        float wavePhase = fract(waveTime / 3.0);
        float wavePos = wavePhase * 3.0;

        // Fade out as wave expands
        float waveFade = 1.0 - wavePhase;
        waveFade = pow(waveFade, 0.7); // Softer falloff

        // Multiple epicenters for more complex patterns
        int epicenters = max(1, int(waveFrequency * 2.0));

        for (int j = 0; j < epicenters && j < 4; j++)
        {
            // Use hash to create consistent but varied epicenter positions
            vec2 epicenter = (hashVec2(fi * 10.0 + float(j)) - 0.5) * 1.5;

            // Distance from this epicenter
            float dist = length(p - epicenter);

            // Add turbulent displacement to create irregular wavefront
            vec2 noiseCoord = (p - epicenter) * 3.0;
            float turbulentOffset = turbulence(noiseCoord, waveTime) * 0.15;
            float disturbedDist = dist + turbulentOffset;

            // Calculate shockwave at this distance
            float wave = shockwave(disturbedDist, wavePos, waveThickness, 0.5);

            // Add detail to the wavefront itself with noise
            float waveDetail = turbulence((p - epicenter) * 8.0, waveTime * 2.0);
            wave *= (0.7 + waveDetail * 0.6); // Modulate wave intensity

            // Determine color based on mode
            vec3 baseColor;
            vec3 shiftedColor;

            if (colorMode < 0.25) {
                // Frost/Ice mode - cool blues and whites with icy shimmer
                float iceShimmer = hash(fi * 7.0 + float(j));
                baseColor = mix(vec3(0.7, 0.9, 1.0), vec3(0.9, 0.95, 1.0), iceShimmer);
                baseColor = mix(baseColor, vec3(0.4, 0.7, 0.95), wavePhase * 0.5);
                shiftedColor = baseColor;
            } else if (colorMode < 0.5) {
                // Fire mode - hot oranges, reds, yellows
                float heatLevel = 1.0 - wavePhase * 0.7;
                baseColor = mix(vec3(1.0, 0.3, 0.0), vec3(1.0, 0.9, 0.2), hash(fi * 5.0 + float(j)));
                shiftedColor = mix(vec3(0.8, 0.1, 0.0), baseColor, heatLevel);
            } else if (colorMode < 0.75) {
                // Rainbow mode - cycling through spectrum
                float rainbowPhase = fract(waveTime * 0.15 + fi * 0.2 + float(j) * 0.3);
                shiftedColor = 0.5 + 0.5 * cos(rainbowPhase * 6.28318 + vec3(0.0, 2.1, 4.2));
            } else {
                // Custom RGB mode
                float hueShift = hash(fi * 7.0 + float(j)) * 2.0 - 1.0;
                shiftedColor = customColor + vec3(hueShift * 0.2, hueShift * 0.15, -hueShift * 0.1);
                shiftedColor = clamp(shiftedColor, 0.0, 1.0);
            }

            // Accumulate this wave's contribution with sharper contrast
            finalColor += wave * shiftedColor * waveFade * 1.3;

            // Add background effects
            // 1. Debris/particle field expanding with wave - using noise for texture
            float debrisField = turbulence((p - epicenter) * 5.0 + wavePos * 2.0, waveTime);
            float debrisMask = exp(-abs(dist - wavePos * 0.8) * 1.5) * waveFade;
            background += debrisField * debrisMask * shiftedColor * 0.12;

            // 2. Bright core explosion with flickering
            float coreFlicker = 0.8 + 0.4 * sin(waveTime * 20.0 + fi * 3.0);
            float coreFade = 1.0 - smoothstep(0.0, 0.4, wavePhase);
            float core = exp(-dist * 8.0) * coreFade * coreFlicker * 0.8;
            background += core * shiftedColor * 1.5;

            // 3. Hot expanding ring behind the shockwave
            float hotRing = exp(-abs(dist - wavePos * 0.5) * 3.0) * waveFade * 0.15;
            background += hotRing * shiftedColor * 1.2;
        }
    }

    // Combine foreground waves with background
    finalColor += background;

    // Apply intensity
    finalColor *= intensity;

    // Keep deep blacks for high contrast
    finalColor = max(finalColor, vec3(0.0));

    // Apply background darkness to reduce glow wash-out
    // Higher values darken the background while keeping bright areas bright
    finalColor = pow(finalColor, vec3(1.0 + backgroundDarkness * 3.0));

    // Increase contrast
    finalColor = pow(finalColor, vec3(0.85));

    gl_FragColor = vec4(finalColor, 1.0);
}
";

    public override SceneType Scene => SceneType.Shockwave;

    protected override string FragmentShaderSource => ShockwaveFragmentShader;

    /// <summary>
    /// Render reads each parameter's Value on every call and rescales it there, so a changed value
    /// shows on the next frame.
    /// </summary>
    private readonly OpenGlSceneParameter speed;
    private readonly OpenGlSceneParameter waveFrequency;
    private readonly OpenGlSceneParameter waveThickness;
    private readonly OpenGlSceneParameter intensity;
    private readonly OpenGlSceneParameter colorMode;
    private readonly OpenGlSceneParameter red;
    private readonly OpenGlSceneParameter green;
    private readonly OpenGlSceneParameter blue;
    private readonly OpenGlSceneParameter backgroundDarkness;

    /// <summary>
    /// Assigned once in the constructor, in the same order as the fields are listed there.
    /// </summary>
    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// Filled by CacheUniformLocations and read only by Render, so they hold stale or zero values
    /// until caching has run.
    /// </summary>
    private int timeLocation;
    private int rendersizeLocation;
    private int speedLocation;
    private int waveFrequencyLocation;
    private int waveThicknessLocation;
    private int intensityLocation;
    private int colorModeLocation;
    private int customColorLocation;
    private int backgroundDarknessLocation;

    /// <summary>
    /// Advanced by UpdateState and sent to the shader as TIME, where it is multiplied again by
    /// speed*0.5.
    /// </summary>
    private float time;

    public ShockwaveScene() : base()
    {
        speed = new OpenGlSceneParameter("Speed", 64);
        waveFrequency = new OpenGlSceneParameter("WaveFrequency", 80);
        waveThickness = new OpenGlSceneParameter("WaveThickness", 25);
        intensity = new OpenGlSceneParameter("Intensity", 35);
        // The four labels follow the shader's branch order, so the normalized value selects Frost
        // for 0–63, Fire for 64–127, Rainbow for 128–191 and Custom for 192–255. The default 150
        // gives 0.588, which selects Rainbow.
        colorMode = new OpenGlSceneParameter("ColorMode", 150,
            ["Frost", "Fire", "Rainbow", "Custom"]);
        // These defaults give customColor (0.502, 0.8, 1.0). The shader uses it only in the Custom
        // branch.
        red = new OpenGlSceneParameter("Red", 128);
        green = new OpenGlSceneParameter("Green", 204);
        blue = new OpenGlSceneParameter("Blue", 255);
        backgroundDarkness = new OpenGlSceneParameter("BackgroundDarkness");

        Parameters =
        [
            speed,
            waveFrequency,
            waveThickness,
            intensity,
            colorMode,
            red,
            green,
            blue,
            backgroundDarkness
        ];
    }

    public override double ElapsedTime
    {
        get => time;
        // The double is cast to float, so very large times lose precision in the animation.
        set => time = (float)value;
    }

    /// <summary>
    /// Throws if the shader has not been created, because every location lookup needs it.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);
        timeLocation = _shader.GetUniformLocation("TIME");
        rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        speedLocation = _shader.GetUniformLocation("speed");
        waveFrequencyLocation = _shader.GetUniformLocation("waveFrequency");
        waveThicknessLocation = _shader.GetUniformLocation("waveThickness");
        intensityLocation = _shader.GetUniformLocation("intensity");
        colorModeLocation = _shader.GetUniformLocation("colorMode");
        customColorLocation = _shader.GetUniformLocation("customColor");
        backgroundDarknessLocation = _shader.GetUniformLocation("backgroundDarkness");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        // All uniforms are set between BeginRender and DrawQuad, so each frame draws with this
        // frame's values.
        BeginRender();

        _shader.SetUniform(timeLocation, time);
        // The shader scales the longer axis by the short/long ratio, so rings stay circular at any
        // aspect ratio.
        _shader.SetUniform(rendersizeLocation, new Vector2(width, height));

        // Dividing by 64 makes the default 64 map to 1.0 and a value of 128 map to 2.0. The same
        // factor also scales time accumulation in UpdateState.
        float speedNormalized = speed.Value / 64f;
        _shader.SetUniform(speedLocation, speedNormalized);

        float waveFreqNormalized = waveFrequency.Value / 255f;
        _shader.SetUniform(waveFrequencyLocation, waveFreqNormalized);

        // Maps to a thickness of 0.05–0.40. The default 25 gives 0.05 + 0.098*0.35 ≈ 0.084.
        float thicknessNormalized = 0.05f + (waveThickness.Value / 255f) * 0.35f;
        _shader.SetUniform(waveThicknessLocation, thicknessNormalized);

        // Maps to 0.5–2.0. The default 35 gives 0.5 + 0.137*1.5 ≈ 0.71.
        float intensityNormalized = 0.5f + (intensity.Value / 255f) * 1.5f;
        _shader.SetUniform(intensityLocation, intensityNormalized);

        // The shader compares this value against 0.25, 0.5 and 0.75 to choose the palette branch.
        float colorModeNormalized = colorMode.Value / 255f;
        _shader.SetUniform(colorModeLocation, colorModeNormalized);

        // In the Custom branch each ring shifts this color by a per-ring hash of up to ±0.2 in
        // red, ±0.15 in green and ±0.1 in blue, clamped to 0–1.
        var customColorVec = new Vector3(red.Value / 255f, green.Value / 255f, blue.Value / 255f);
        _shader.SetUniform(customColorLocation, customColorVec);

        // The shader raises the color to the power 1+3*darkness (1 to 4), which dims faint glow
        // more than bright areas, and then applies a fixed 0.85 power.
        float backgroundDarknessNormalized = backgroundDarkness.Value / 255f;
        _shader.SetUniform(backgroundDarknessLocation, backgroundDarknessNormalized);

        DrawQuad(gl);
    }

    /// <summary>
    /// deltaTime*60*0.016 equals deltaTime*0.96. At speed 64 and 60 fps, time grows by about 0.016
    /// per frame, or 0.96 per second.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        float speedNormalized = speed.Value / 64f;
        time += (float)(deltaTime * 60.0) * 0.016f * speedNormalized;
    }
}
