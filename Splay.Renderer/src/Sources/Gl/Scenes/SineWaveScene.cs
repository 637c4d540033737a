/*
 * Builds the sine line by filling a full-screen quad with a fragment shader that measures each
 * pixel's vertical distance to the curve and blends the foreground color over the background
 * color. UpdateState advances time by the Speed parameter and turns it into an oscillation factor
 * of sin(time). Render passes that factor to the shader along with the other parameters, each
 * rescaled into the shader's ranges. Render writes to uniform locations that CacheUniformLocations
 * caches. Setting ElapsedTime changes time, but oscillation only follows the new value on the next
 * UpdateState.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Sine wave effect with oscillating amplitude over a solid RGB background.
/// Draws an oscilloscope-style horizontal sine wave that oscillates over time.
/// </summary>
public sealed class SineWaveScene : BaseShaderScene, IStatefulScene
{
    /// <summary>
    /// In landscape output both uv.y and centerY are scaled by height/width, so the line stays at
    /// the same fraction of the screen height. In portrait output only uv.x is compressed. An
    /// edgeSmoothness of exactly zero switches to a hard step, because smoothstep is undefined when
    /// its two edges are equal.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float frequency;
uniform float amplitude;
uniform float oscillation;
uniform float centerY;
uniform float thickness;
uniform float edgeSmoothness;
uniform vec4 foregroundColor;
uniform vec4 backgroundColor;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
uniform vec2 RENDERSIZE;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;

void main() {
    // Normalize coordinates
    vec2 uv = isf_FragNormCoord;

    // Apply aspect ratio correction to centerY as well
    float adjustedCenterY = centerY;
    if(RENDERSIZE.x < RENDERSIZE.y) {
        uv.x *= RENDERSIZE.x / RENDERSIZE.y;
    } else {
        uv.y *= RENDERSIZE.y / RENDERSIZE.x;
        adjustedCenterY *= RENDERSIZE.y / RENDERSIZE.x;
    }

    // Calculate sine wave shape (horizontal oscillation)
    float wave = sin(uv.x * frequency * 2.0 * pi);

    // Modulate amplitude over time (oscilloscope-style)
    float currentAmplitude = amplitude * oscillation;

    // Calculate wave Y position with aspect-corrected center
    float waveY = adjustedCenterY + (wave * currentAmplitude);

    // Calculate distance from current pixel to wave
    float dist = abs(uv.y - waveY);

    // Create line with configurable edge smoothness
    float line;
    if (edgeSmoothness > 0.0) {
        line = smoothstep(thickness + edgeSmoothness, thickness - edgeSmoothness, dist);
    } else {
        line = step(dist, thickness);
    }

    // Mix between foreground and background based on wave
    vec4 finalColor = mix(backgroundColor, foregroundColor, line);

    gl_FragColor = finalColor;
}";

    /// <summary>
    /// Render reads and rescales each Value every frame.
    /// </summary>
    private readonly OpenGlSceneParameter frequency;
    private readonly OpenGlSceneParameter amplitude;
    private readonly OpenGlSceneParameter speed;
    private readonly OpenGlSceneParameter centerY;
    private readonly OpenGlSceneParameter thickness;
    private readonly OpenGlSceneParameter edgeSmoothness;
    private readonly OpenGlSceneParameter foregroundR;
    private readonly OpenGlSceneParameter foregroundG;
    private readonly OpenGlSceneParameter foregroundB;
    private readonly OpenGlSceneParameter backgroundR;
    private readonly OpenGlSceneParameter backgroundG;
    private readonly OpenGlSceneParameter backgroundB;

    /// <summary>
    /// Used only to compute oscillation. It is never sent to the shader directly.
    /// </summary>
    private float time;
    /// <summary>
    /// Starts at 1 so that, before the first UpdateState, the wave draws at full amplitude.
    /// </summary>
    private float oscillation = 1.0f;

    /// <summary>
    /// Filled by CacheUniformLocations before Render can use them.
    /// </summary>
    private int rendersizeLocation;
    private int frequencyLocation;
    private int amplitudeLocation;
    private int oscillationLocation;
    private int centerYLocation;
    private int thicknessLocation;
    private int edgeSmoothnessLocation;
    private int foregroundColorLocation;
    private int backgroundColorLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    public override SceneType Scene => SceneType.SineWave;

    public SineWaveScene() : base()
    {
        frequency = new OpenGlSceneParameter("Frequency", 80);
        amplitude = new OpenGlSceneParameter("Amplitude", 64);
        speed = new OpenGlSceneParameter("Speed", 64);
        centerY = new OpenGlSceneParameter("CenterY", 128);
        thickness = new OpenGlSceneParameter("Thickness", 15);
        edgeSmoothness = new OpenGlSceneParameter("EdgeSmoothness", 5);
        foregroundR = new OpenGlSceneParameter("ForegroundRed", 255);
        foregroundG = new OpenGlSceneParameter("ForegroundGreen", 255);
        foregroundB = new OpenGlSceneParameter("ForegroundBlue", 255);
        backgroundR = new OpenGlSceneParameter("BackgroundRed");
        backgroundG = new OpenGlSceneParameter("BackgroundGreen");
        backgroundB = new OpenGlSceneParameter("BackgroundBlue");

        Parameters =
        [
            frequency,
            amplitude,
            speed,
            centerY,
            thickness,
            edgeSmoothness,
            foregroundR,
            foregroundG,
            foregroundB,
            backgroundR,
            backgroundG,
            backgroundB
        ];
    }

    public override double ElapsedTime
    {
        get => time;
        set => time = (float)value;
    }

    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        frequencyLocation = _shader.GetUniformLocation("frequency");
        amplitudeLocation = _shader.GetUniformLocation("amplitude");
        oscillationLocation = _shader.GetUniformLocation("oscillation");
        centerYLocation = _shader.GetUniformLocation("centerY");
        thicknessLocation = _shader.GetUniformLocation("thickness");
        edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
        foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(rendersizeLocation, new Vector2(width, height));

        // Map frequency: 1-10 cycles
        float freq = 1f + (frequency.Value / 255f) * 9f;
        // The default 80 gives 1 + 0.314*9 ≈ 3.8 cycles across uv.x from 0 to 1. In portrait
        // output uv.x is compressed, so fewer cycles show.
        _shader.SetUniform(frequencyLocation, freq);

        // Map amplitude: 0.1-0.4 range
        float amp = 0.1f + (amplitude.Value / 255f) * 0.3f;
        // The default 64 gives 0.1 + 0.251*0.3 ≈ 0.175. The shader multiplies it by oscillation,
        // so the curve's peak swings between +0.175 and -0.175 around the centre.
        _shader.SetUniform(amplitudeLocation, amp);

        // Pass oscillation value (-1 to 1) - controls amplitude modulation
        _shader.SetUniform(oscillationLocation, oscillation);

        // Map centerY: 0.0-1.0 (below screen to above screen)
        float centerYNormalized = centerY.Value / 255f;
        // The default 128 gives about 0.502, close to the vertical middle.
        _shader.SetUniform(centerYLocation, centerYNormalized);

        // Map thickness: 0.002-0.5 hyper-fine to beyond-thick range
        float thicknessNormalized = 0.002f + (thickness.Value / 255f) * 0.498f;
        // The shader tests distance on both sides of the curve, so the drawn line is about twice
        // this value tall. The default 15 gives about 0.031.
        _shader.SetUniform(thicknessLocation, thicknessNormalized);

        // Map edgeSmoothness: 0.0-0.1 range (hard edge to very soft)
        float edgeSmoothnessNormalized = (edgeSmoothness.Value / 255f) * 0.1f;
        // The default 5 gives about 0.002. A Value of 0 gives exactly 0.0, which selects the
        // hard-step branch in the shader.
        _shader.SetUniform(edgeSmoothnessLocation, edgeSmoothnessNormalized);

        // Pass colors
        float fgR = foregroundR.Value / 255f;
        float fgG = foregroundG.Value / 255f;
        float fgB = foregroundB.Value / 255f;
        // Alpha is fixed at 1, so the mix always produces an opaque color.
        _shader.SetUniform(foregroundColorLocation, new Vector4(fgR, fgG, fgB, 1.0f));

        float bgR = backgroundR.Value / 255f;
        float bgG = backgroundG.Value / 255f;
        float bgB = backgroundB.Value / 255f;
        _shader.SetUniform(backgroundColorLocation, new Vector4(bgR, bgG, bgB, 1.0f));

        DrawQuad(gl);
    }

    /// <summary>
    /// Speed is divided by 255 here, not by 64 as in ShockwaveScene. The default 64 gives about
    /// 0.251, so at 60 fps time grows by about 0.025 per frame, or 1.5 per second, and sin(time)
    /// repeats about every 4.2 seconds.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        float speedNormalized = speed.Value / 255f;
        time += (float)(deltaTime * 60.0) * speedNormalized * 0.1f;

        // Update oscillation
        oscillation = (float)Math.Sin(time);
    }
}
