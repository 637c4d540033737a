/*
 * Draws concentric square bands in a fragment shader, and the bands move outward as a scroll
 * offset grows. Render converts fourteen 0–255 parameters into the shader's own ranges each frame.
 * It uploads them through uniform locations that CacheUniformLocations stores once a shader
 * exists. The scroll offset is the only animated value. UpdateState leaves it alone, so it changes
 * only through the ElapsedTime setter or through SetPhase, which picks offsets that are whole
 * multiples of one band period.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Interactive scene with scrolling colored squares
/// </summary>
public sealed class SquaresScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    private readonly OpenGlSceneParameter _count;
    private readonly OpenGlSceneParameter _thickness;
    private readonly OpenGlSceneParameter _edgeSmoothness;
    private readonly OpenGlSceneParameter _zoom;
    private readonly OpenGlSceneParameter _centerX;
    private readonly OpenGlSceneParameter _centerY;
    private readonly OpenGlSceneParameter _width;
    private readonly OpenGlSceneParameter _height;
    private readonly OpenGlSceneParameter _foregroundRed;
    private readonly OpenGlSceneParameter _foregroundGreen;
    private readonly OpenGlSceneParameter _foregroundBlue;
    private readonly OpenGlSceneParameter _backgroundRed;
    private readonly OpenGlSceneParameter _backgroundGreen;
    private readonly OpenGlSceneParameter _backgroundBlue;

    /// <summary>
    /// Fed to the shader's scrollOffset uniform. The shader takes it modulo the band period, so
    /// only the remainder affects the image. ElapsedTime reads and writes this same field.
    /// </summary>
    private float _scrollOffset;

    private int _scrollOffsetLocation;
    private int _rendersizeLocation;
    private int _ringCountLocation;
    private int _ringSizeLocation;
    private int _fadeLocation;
    private int _zoomLocation;
    private int _centerLocation;
    private int _widthScaleLocation;
    private int _heightScaleLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// The shader centres each pixel, zooms it, corrects for aspect ratio and stretches each axis.
    /// It then folds the pixel to a square distance max(|x|,|y|) and takes that distance minus the
    /// offset, modulo a period set by ringCount (1 gives 10, 64 gives 0.4). A band fills the middle
    /// ringSize fraction of each period as a triangle peak, and fade sets how much of that peak
    /// ramps; fadeAmount 0 gives a hard edge.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float scrollOffset;
uniform float ringCount;
uniform float ringSize;
uniform float fade;
uniform float zoom;
uniform vec2 center;
uniform float widthScale;
uniform float heightScale;
uniform vec3 foregroundColor;
uniform vec3 backgroundColor;
uniform vec2 RENDERSIZE;

in vec4 isf_Position;
in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

float scale(float value, float min, float max, float toMin, float toMax)
{
    return (value - min) / (max - min) * (toMax - toMin) + toMin;
}

void main()
{
    vec2 p = isf_FragNormCoord - 0.5;

    // Apply center offset BEFORE zoom so it reaches viewport edges
    p -= center * 0.5;

    p *= zoom;
    if(RENDERSIZE.x < RENDERSIZE.y)
    {
        p.x *= RENDERSIZE.x / RENDERSIZE.y;
    }
    else
    {
        p.y *= RENDERSIZE.y / RENDERSIZE.x;
    }

    // Apply width and height scaling to create rectangles
    p.x *= widthScale;
    p.y *= heightScale;

    // Create square/rectangle pattern using max of absolute values
    p.x = p.y = max(abs(p.x), abs(p.y));

    float r = length(p) * 1.8;
    r = r * 2.0 - 0.0;
    float color = 1.0;

    float ringTime = scale(ringCount, 1.0, 64.0, 10.0, 0.4);
    float s = mod(scrollOffset - r, ringTime) / ringTime;

    float sizeHalf = scale(ringSize, 1.0, 10.0, 0.05, 0.9) / 2.0;
    float fadeAmount = scale(fade, 1.0, 10.0, 1.0, 0.0);

    float start = 0.5 - sizeHalf;
    float end = 0.5 + sizeHalf;

    s = (s >= start && s <= end) ? 1.0 - 2.0 * abs(scale(s, start, end, 0.0, 1.0) - 0.5) : -1.0;
    s = (s > 0.0 && s < fadeAmount) ? s / fadeAmount : (s > 0.0 ? 1.0 : 0.0);

    // Mix between background and foreground colors based on square pattern
    vec3 finalColor = mix(backgroundColor, foregroundColor, s);
    gl_FragColor = vec4(finalColor, 1.0);
}";

    /// <summary>
    /// The Parameters array is built before any variation is applied, so ApplyVariation changes the
    /// same objects that Render later reads.
    /// </summary>
    public SquaresScene(string? variationName = null)
    {
        _count = new OpenGlSceneParameter("Count", 128);
        _thickness = new OpenGlSceneParameter("Thickness", 140);
        _edgeSmoothness = new OpenGlSceneParameter("EdgeSmoothness");
        _zoom = new OpenGlSceneParameter("Zoom", 128);
        _centerX = new OpenGlSceneParameter("CenterX", 128);
        _centerY = new OpenGlSceneParameter("CenterY", 128);
        _width = new OpenGlSceneParameter("Width", 128);
        _height = new OpenGlSceneParameter("Height", 128);
        _foregroundRed = new OpenGlSceneParameter("ForegroundRed", 255);
        _foregroundGreen = new OpenGlSceneParameter("ForegroundGreen", 255);
        _foregroundBlue = new OpenGlSceneParameter("ForegroundBlue", 255);
        _backgroundRed = new OpenGlSceneParameter("BackgroundRed");
        _backgroundGreen = new OpenGlSceneParameter("BackgroundGreen");
        _backgroundBlue = new OpenGlSceneParameter("BackgroundBlue");

        Parameters = new[] { _count, _thickness, _edgeSmoothness, _zoom, _centerX, _centerY, _width, _height, _foregroundRed, _foregroundGreen, _foregroundBlue, _backgroundRed, _backgroundGreen, _backgroundBlue };

        // Apply variation if specified
        if (variationName != null)
        {
            SceneVariationManager.ApplyVariation(SceneType.Squares, variationName, Parameters);
        }
    }

    /// <summary>
    /// Setting this jumps the pattern straight to that offset, because the shader uses the value
    /// directly.
    /// </summary>
    public override double ElapsedTime
    {
        get => _scrollOffset;
        set => _scrollOffset = (float)value;
    }

    public override SceneType Scene => SceneType.Squares;
    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    /// <summary>
    /// Each lookup uses the exact uniform name declared in the shader source, so a rename must
    /// happen in both places. Throws if no shader has been set yet.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        _scrollOffsetLocation = _shader.GetUniformLocation("scrollOffset");
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _ringCountLocation = _shader.GetUniformLocation("ringCount");
        _ringSizeLocation = _shader.GetUniformLocation("ringSize");
        _fadeLocation = _shader.GetUniformLocation("fade");
        _zoomLocation = _shader.GetUniformLocation("zoom");
        _centerLocation = _shader.GetUniformLocation("center");
        _widthScaleLocation = _shader.GetUniformLocation("widthScale");
        _heightScaleLocation = _shader.GetUniformLocation("heightScale");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);
        // Uniforms are uploaded after BeginRender and before DrawQuad, so the quad is drawn with
        // this frame's values.
        BeginRender();

        _shader.SetUniform(_scrollOffsetLocation, _scrollOffset);
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Map ring parameters from InputValue (1-255) to shader ranges
        // Count: 1-64 squares using same formula as SetPhase
        float ringCount = 1f + (_count.Value / 255f) * 63f;
        // Example: Count 128 gives 1 + 0.502 × 63 ≈ 32.6, which the shader turns into a band
        // period of about 5.18.
        _shader.SetUniform(_ringCountLocation, ringCount);

        // Thickness: 1-10
        float ringSize = 1f + (_thickness.Value / 255f) * 9f;
        // The default Thickness 140 gives about 5.94, which the shader maps to a band covering
        // roughly 0.24–0.76 of each period.
        _shader.SetUniform(_ringSizeLocation, ringSize);

        // EdgeSmoothness: inverted: 0 (sharp) = shader 10 (sharp), 255 (smooth) = shader 1 (smooth)
        float fade = 10f - (_edgeSmoothness.Value / 255f) * 9f;
        // At 0 the shader's fadeAmount is 0, so any positive band value snaps to full foreground.
        // At 255 fadeAmount is 1 and the whole band ramps linearly.
        _shader.SetUniform(_fadeLocation, fade);

        // Zoom: 2-10
        float zoom = 2f + (_zoom.Value / 255f) * 8f;
        _shader.SetUniform(_zoomLocation, zoom);

        // Center: -1 to 1 range (center of screen is 0)
        // 0 (far left) = -1, 128 (center) = 0, 255 (far right) = +1
        float centerX = (_centerX.Value / 255f - 0.5f) * 2f;
        // The default 128 lands at about 0.004, not exactly 0.
        float centerY = (_centerY.Value / 255f - 0.5f) * 2f;
        _shader.SetUniform(_centerLocation, new Vector2(centerX, centerY));

        // Width/Height: 0.1-3.0
        float widthScale = 0.1f + (_width.Value / 255f) * 2.9f;
        float heightScale = 0.1f + (_height.Value / 255f) * 2.9f;
        // The shader multiplies coordinates by these factors before folding, so values above 1
        // shrink the squares along that axis and values below 1 stretch them.
        _shader.SetUniform(_widthScaleLocation, widthScale);
        _shader.SetUniform(_heightScaleLocation, heightScale);

        // Foreground color: RGB normalized 0-1
        float fgR = _foregroundRed.Value / 255f;
        float fgG = _foregroundGreen.Value / 255f;
        float fgB = _foregroundBlue.Value / 255f;
        _shader.SetUniform(_foregroundColorLocation, new Vector3(fgR, fgG, fgB));

        // Background color: RGB normalized 0-1
        float bgR = _backgroundRed.Value / 255f;
        float bgG = _backgroundGreen.Value / 255f;
        float bgB = _backgroundBlue.Value / 255f;
        _shader.SetUniform(_backgroundColorLocation, new Vector3(bgR, bgG, bgB));

        DrawQuad(gl);
    }

    /// <summary>
    /// _scrollOffset stays fixed between frames unless ElapsedTime or SetPhase changes it.
    /// </summary>
    public void UpdateState(double deltaTime)
    {
        // No internal animated state — all parameters are user-controlled.
    }

    /// <summary>
    /// scrollTime repeats the shader's ringTime formula, so phase 1 yields exactly cyclesPerLoop
    /// band periods and phases 0 and 1 render the same image. Example: Count 128 gives scrollTime ≈
    /// 5.18, and phase 0.5 with 2 cycles sets the offset to 5.18, one full period. This formula and
    /// the shader's must change together, or the loop will jump.
    /// </summary>
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // Map count (0–255) to scrollTime (animation duration in seconds)
        float count = 1f + (_count.Value / 255f) * 63f;
        float scrollTime = 10f + (count - 1f) / 63f * (0.4f - 10f);
        _scrollOffset = phase * cyclesPerLoop * scrollTime;
    }
}
