/*
 * Draws a rotating square grid of lines with a fragment shader on one quad. Each fragment is
 * shifted by a movable centre, corrected for aspect ratio, scaled by zoom and rotated, then tested
 * for closeness to the nearest cell edge. Render rescales eleven byte-range parameters into shader
 * units and sets them, together with the render size and rotation; CacheUniformLocations must run
 * before it. The only state is the rotation, set through ElapsedTime or SetPhase; UpdateState
 * never changes it.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

public sealed class RotatingGridScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    /// <summary>
    /// Byte-range parameters with their defaults; Render divides each by 255 and then rescales it.
    /// </summary>
    private readonly OpenGlSceneParameter _lineThickness = new("LineThickness", 32);
    private readonly OpenGlSceneParameter _zoom = new("Zoom", 20);
    private readonly OpenGlSceneParameter _centerX = new("CenterX", 128);
    private readonly OpenGlSceneParameter _centerY = new("CenterY", 128);
    private readonly OpenGlSceneParameter _edgeSmoothness = new("EdgeSmoothness", 5);
    private readonly OpenGlSceneParameter _foregroundR = new("ForegroundRed", 255);
    private readonly OpenGlSceneParameter _foregroundG = new("ForegroundGreen", 255);
    private readonly OpenGlSceneParameter _foregroundB = new("ForegroundBlue", 255);
    private readonly OpenGlSceneParameter _backgroundR = new("BackgroundRed", 0);
    private readonly OpenGlSceneParameter _backgroundG = new("BackgroundGreen", 0);
    private readonly OpenGlSceneParameter _backgroundB = new("BackgroundBlue", 0);
    /// <summary>
    /// Rotation angle in radians, sent unchanged to the shader. ElapsedTime reads and writes this
    /// field directly, so the value it carries is treated as radians.
    /// </summary>
    private float _currentRotation;
    /// <summary>
    /// Filled by CacheUniformLocations and read by Render.
    /// </summary>
    private int _rendersizeLocation;
    private int _rotationAngleLocation;
    private int _lineThicknessLocation;
    private int _zoomLocation;
    private int _centerLocation;
    private int _edgeSmoothnessLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    /// <summary>
    /// The aspect step shrinks the longer axis so cells stay square. gridUV = (uv + 0.5) * 10
    /// places grid lines at whole numbers, and uv = 0 (the chosen centre) lands on gridUV 5, a line
    /// crossing, so the grid turns about a crossing. gridLinesDist is the distance to the nearest
    /// cell edge, 0 to 0.5. A pixel is lit when that distance on either axis is within
    /// lineThickness, softened by edgeSmoothness when it is above 0.
    /// </summary>
    private readonly string _fragmentShaderSource = """

                                              #version 330 core

                                              uniform float rotationAngle;
                                              uniform float lineThickness;
                                              uniform float zoom;
                                              uniform vec2 center;
                                              uniform float edgeSmoothness;
                                              uniform vec4 foregroundColor;
                                              uniform vec4 backgroundColor;

                                              in vec4 isf_Position;
                                              in vec2 isf_FragNormCoord;
                                              uniform vec2 RENDERSIZE;
                                              #define gl_FragColor isf_FragColor
                                              out vec4 gl_FragColor;

                                              const float pi = 3.14159265359;
                                              const float baseGridSize = 10.0; // Fixed grid size, zoom controls scale

                                              // 2D rotation matrix
                                              mat2 rotate2D(float angle) {
                                                  float s = sin(angle);
                                                  float c = cos(angle);
                                                  return mat2(c, -s, s, c);
                                              }

                                              void main() {
                                                  // Center and normalize coordinates with custom center point
                                                  vec2 uv = isf_FragNormCoord - center;

                                                  // Apply aspect ratio correction
                                                  if(RENDERSIZE.x < RENDERSIZE.y) {
                                                      uv.x *= RENDERSIZE.x / RENDERSIZE.y;
                                                  } else {
                                                      uv.y *= RENDERSIZE.y / RENDERSIZE.x;
                                                  }

                                                  // Apply zoom
                                                  uv *= zoom;

                                                  // Rotate the grid
                                                  uv = rotate2D(rotationAngle) * uv;

                                                  // Create grid pattern
                                                  vec2 gridUV = (uv + 0.5) * baseGridSize;

                                                  // Calculate position within the cell (0-1)
                                                  vec2 cellFract = fract(gridUV);

                                                  // Create grid lines with optional smoothing
                                                  vec2 gridLinesDist = min(cellFract, 1.0 - cellFract);
                                                  float gridLineX, gridLineY;

                                                  if (edgeSmoothness > 0.0) {
                                                      gridLineX = smoothstep(lineThickness + edgeSmoothness, lineThickness - edgeSmoothness, gridLinesDist.x);
                                                      gridLineY = smoothstep(lineThickness + edgeSmoothness, lineThickness - edgeSmoothness, gridLinesDist.y);
                                                  } else {
                                                      gridLineX = step(gridLinesDist.x, lineThickness);
                                                      gridLineY = step(gridLinesDist.y, lineThickness);
                                                  }

                                                  float gridLines = max(gridLineX, gridLineY);

                                                  // Mix foreground lines with background
                                                  vec4 finalColor = mix(backgroundColor, foregroundColor, gridLines);

                                                  gl_FragColor = finalColor;
                                              }
                                              """;

    /// <summary>
    /// Builds the parameter list, then passes it with the variation name to SceneVariationManager
    /// only when a name is given; with null the defaults stay as declared.
    /// </summary>
    public RotatingGridScene(string? variationName = null)
    {
        Parameters = new[]
        {
            _lineThickness,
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
            SceneVariationManager.ApplyVariation(SceneType.RotatingGrid, variationName, Parameters);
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

    public override IEnumerable<OpenGlSceneParameter> Parameters { get; }

    public override SceneType Scene => SceneType.RotatingGrid;

    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <summary>
    /// Each string must match a uniform declared in the shader source.
    /// </summary>
    protected override void CacheUniformLocations()
    {
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _rotationAngleLocation = _shader.GetUniformLocation("rotationAngle");
        _lineThicknessLocation = _shader.GetUniformLocation("lineThickness");
        _zoomLocation = _shader.GetUniformLocation("zoom");
        _centerLocation = _shader.GetUniformLocation("center");
        _edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }
    
    /// <summary>
    /// Sets every uniform from the current parameters and rotation, then draws one quad.
    /// </summary>
    public override void Render(IGLContext gl, int width, int height)
    {
        BeginRender();

        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));
        _shader.SetUniform(_rotationAngleLocation, _currentRotation);
        
        // Map line thickness from 0-1 to reasonable range (0-0.5)
        float lineThickness = (_lineThickness.Value / 255f) * 0.5f;
        // The default of 32 gives 32/255 * 0.5 ≈ 0.063 on each side of an edge, so a line covers
        // about 0.125 of a cell.
        _shader.SetUniform(_lineThicknessLocation, lineThickness);
        
        // Map zoom from 0-1 to reasonable range (0.5-3.0)
        float zoom = 0.5f + (_zoom.Value / 255f) * 2.5f;
        // Range 0.5 to 3. uv is multiplied by zoom before the grid is built, so larger values show
        // more cells. The default of 20 gives about 0.70.
        _shader.SetUniform(_zoomLocation, zoom);
        
        // Map center coordinates to 0-1
        var center = new Vector2(
            (_centerX.Value / 255f),
            (_centerY.Value / 255f)
        );
        // The default of 128 gives about 0.502 on each axis. This is the point the grid rotates
        // about.
        _shader.SetUniform(_centerLocation, center);
        
        // Map edge smoothness from 0-1 to 0-0.1
        float smoothness = (_edgeSmoothness.Value / 255f) * 0.1f;
        // The default of 5 gives about 0.002, a nearly hard edge. At 0 the shader switches to an
        // unsmoothed step.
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

    /// <summary>
    /// Turns a quarter turn per cycle, so phase 1 gives cyclesPerLoop * π/2. A square grid turned
    /// 90 degrees about a line crossing lands on itself, so the loop ends on its first frame. For
    /// example, cyclesPerLoop 2 gives π, a half turn.
    /// </summary>
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        _currentRotation = phase * cyclesPerLoop * MathF.PI / 2f;
    }
}
