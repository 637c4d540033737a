/*
 * Draws a wheel of rotating spokes with a fragment shader on one quad. Each fragment's angle
 * around a movable centre, plus the current rotation, is split into spokeCount equal sectors. The
 * first spokeWidth fraction of each sector is painted in the foreground colour. Render rescales
 * twelve byte-range parameters into shader units and sets them with the render size and rotation;
 * CacheUniformLocations must run first. SetPhase derives the rotation from the same spoke count,
 * so a loop advances by whole spoke spacings.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class RotatingSpokesScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    /// <summary>
    /// Byte-range parameters with their defaults; Render divides each by 255 and then rescales it.
    /// </summary>
    private readonly OpenGlSceneParameter _spokeCount = new("SpokeCount", 20);
    private readonly OpenGlSceneParameter _spokeWidth = new("SpokeWidth", 128);
    private readonly OpenGlSceneParameter _zoom = new("Zoom", 128);
    private readonly OpenGlSceneParameter _centerX = new("CenterX", 128);
    private readonly OpenGlSceneParameter _centerY = new("CenterY", 128);
    private readonly OpenGlSceneParameter _edgeSmoothness = new("EdgeSmoothness", 60);
    private readonly OpenGlSceneParameter _foregroundR = new("ForegroundRed", 255);
    private readonly OpenGlSceneParameter _foregroundG = new("ForegroundGreen", 255);
    private readonly OpenGlSceneParameter _foregroundB = new("ForegroundBlue", 255);
    private readonly OpenGlSceneParameter _backgroundR = new("BackgroundRed", 0);
    private readonly OpenGlSceneParameter _backgroundG = new("BackgroundGreen", 0);
    private readonly OpenGlSceneParameter _backgroundB = new("BackgroundBlue", 0);
    /// <summary>
    /// Rotation in radians, added to each fragment's angle; ElapsedTime reads and writes it
    /// directly.
    /// </summary>
    private float _currentRotation;
    private int _rendersizeLocation;
    private int _spokeCountLocation;
    private int _spokeWidthLocation;
    private int _rotationAngleLocation;
    private int _zoomLocation;
    private int _centerLocation;
    private int _edgeSmoothnessLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    /// <summary>
    /// atan returns -π..π. Adding the rotation and taking mod(angle / 2π, 1) folds the result into
    /// 0..1, so the sector test holds for any rotation. spokePattern is the position inside one
    /// sector, so with spokeWidth 0.5 half of every sector is lit. The aspect step stretches x by
    /// width/height so sectors keep equal angles on screen.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                              #version 330 core

                                              uniform float spokeCount;
                                              uniform float spokeWidth;
                                              uniform float rotationAngle;
                                              uniform float zoom;
                                              uniform vec2 center;
                                              uniform float edgeSmoothness;
                                              uniform vec4 foregroundColor;
                                              uniform vec4 backgroundColor;
                                              uniform vec2 RENDERSIZE;

                                              in vec2 isf_FragNormCoord;
                                              #define gl_FragColor isf_FragColor
                                              out vec4 gl_FragColor;

                                              const float pi = 3.14159265359;

                                              void main() {
                                                  // Center coordinates with custom center point
                                                  vec2 uv = isf_FragNormCoord - center;

                                                  // Apply aspect ratio to maintain perfect circles
                                                  float aspect = RENDERSIZE.x / RENDERSIZE.y;
                                                  uv.x *= aspect;

                                                  // Apply zoom
                                                  uv *= zoom;

                                                  // Convert to polar coordinates
                                                  float angle = atan(uv.y, uv.x) + rotationAngle;

                                                  // Normalize angle to 0-1 range
                                                  float normalizedAngle = mod(angle / (2.0 * pi), 1.0);

                                                  // Create spoke pattern
                                                  float spokePattern = mod(normalizedAngle * spokeCount, 1.0);

                                                  // Apply edge smoothness using smoothstep
                                                  float isSpoke;
                                                  if (edgeSmoothness > 0.0) {
                                                      isSpoke = 1.0 - smoothstep(spokeWidth - edgeSmoothness, spokeWidth + edgeSmoothness, spokePattern);
                                                  } else {
                                                      isSpoke = step(spokePattern, spokeWidth);
                                                  }

                                                  // Mix colors
                                                  vec4 finalColor = mix(backgroundColor, foregroundColor, isSpoke);
                                                  gl_FragColor = finalColor;
                                              }
                                              """;

    /// <summary>
    /// Builds the parameter list, then passes it with the variation name to SceneVariationManager
    /// only when a name is given.
    /// </summary>
    public RotatingSpokesScene(string? variationName = null)
    {
        Parameters = new[]
        {
            _spokeCount,
            _spokeWidth,
            _zoom,
            _centerX,
            _centerY,
            _edgeSmoothness,
            _foregroundR,
            _foregroundG,
            _foregroundB,
            _backgroundR,
            _backgroundG,
            _backgroundB
        };

        // Apply variation if specified
        if (variationName != null)
        {
            SceneVariationManager.ApplyVariation(SceneType.RotatingSpokes, variationName, Parameters);
        }
    }
    
    /// <summary>
    /// Setting this replaces any rotation set by SetPhase, and the next Render uses it.
    /// </summary>
    public override double ElapsedTime 
    {
        get => _currentRotation;
        set => _currentRotation = (float)value;
    }

    protected override string FragmentShaderSource => _fragmentShaderSource;

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    public override SceneType Scene => SceneType.RotatingSpokes;

    /// <summary>
    /// Throws ArgumentNullException if _shader has not been created yet. Each string must match a
    /// uniform declared in the shader source.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        ArgumentNullException.ThrowIfNull(_shader);

        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _spokeCountLocation = _shader.GetUniformLocation("spokeCount");
        _spokeWidthLocation = _shader.GetUniformLocation("spokeWidth");
        _rotationAngleLocation = _shader.GetUniformLocation("rotationAngle");
        _zoomLocation = _shader.GetUniformLocation("zoom");
        _centerLocation = _shader.GetUniformLocation("center");
        _edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    /// <summary>
    /// Sets every uniform from the current parameters and rotation, then draws one quad;
    /// BeginRender runs before the first uniform is set.
    /// </summary>
    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();

        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // Map spoke count from 0-1 to 3-50 spokes
        float spokeCount = MathF.Round(3.0f + (_spokeCount.Value / 255f) * 47f);
        // 3..50, rounded to whole spokes so the pattern has no seam. Example: the default 20
        // gives 7.
        _shader.SetUniform(_spokeCountLocation, spokeCount);

        // Map spoke width from 0-1 to 0-1 (used directly as ratio)
        float spokeWidth = _spokeWidth.Value / 255f;
        // The fraction of each sector that is lit. The default of 128 gives about 0.502, so spokes
        // and gaps are nearly equal.
        _shader.SetUniform(_spokeWidthLocation, spokeWidth);

        // Sent as stored, with no wrapping; the shader's mod makes any size of angle valid.
        _shader.SetUniform(_rotationAngleLocation, _currentRotation);

        // Map zoom from 0-1 to reasonable range (0.5-3.0)
        float zoom = 0.5f + (_zoom.Value / 255f) * 2.5f;
        // The default of 128 gives 0.5 + 0.502 * 2.5 ≈ 1.76.
        _shader.SetUniform(_zoomLocation, zoom);

        // Map center coordinates to 0-1
        var center = new Vector2(
            (_centerX.Value / 255f),
            (_centerY.Value / 255f)
        );
        // The default of 128 gives about 0.502 on each axis, so the wheel turns about a point near
        // the middle.
        _shader.SetUniform(_centerLocation, center);
        
        // Map edge smoothness from 0-1 to 0-0.2
        float smoothness = (_edgeSmoothness.Value / 255f) * 0.2f;
        // The default of 60 gives about 0.047 of a sector, a soft band on each side of every spoke
        // edge. At 0 the shader uses a hard step.
        _shader.SetUniform(_edgeSmoothnessLocation, smoothness);

        // Color uniforms
        var foreground = new Vector4(
            _foregroundR.Value / 255f,
            _foregroundG.Value / 255f,
            _foregroundB.Value / 255f,
            1f
        );

        // Alpha is 1 for both colours, so mixing them never changes opacity.
        var background = new Vector4(
            _backgroundR.Value / 255f,
            _backgroundG.Value / 255f,
            _backgroundB.Value / 255f,
            1f
        );

        _shader.SetUniform(_foregroundColorLocation, foreground);
        _shader.SetUniform(_backgroundColorLocation, background);

        DrawQuad(gl);
    }

    public void UpdateState(double deltaTime)
    {
        // No state update needed - fully time-driven
    }

    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // Rotate by cyclesPerLoop spoke spacings per loop so the pattern repeats seamlessly
        float spokeCount = MathF.Round(3.0f + (_spokeCount.Value / 255f) * 47f);
        // Must use the same spokeCount formula as Render. If the two differ, the per-cycle turn no
        // longer equals one spoke spacing. Example: count 7 gives a spacing of about 0.898 rad.
        _currentRotation = phase * cyclesPerLoop * (2f * MathF.PI / spokeCount);
    }
}
