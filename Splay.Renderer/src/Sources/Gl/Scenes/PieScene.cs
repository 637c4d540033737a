/*
 * Fills a pie or ring sector whose extent follows an externally supplied phase rather than frame
 * time. SetPhase stores phase × cyclesPerLoop in _fillProgress, and UpdateState leaves it
 * untouched. Each Render converts that progress into arc start and end angles according to the
 * Mode band. It then sends those, together with the rescaled geometry and colour values, to
 * uniform locations cached by CacheUniformLocations. In the shader, a pixel takes the foreground
 * colour when its clockwise angle from StartAngle lies between the arc bounds and its distance
 * from the centre falls inside the ring.
 */
using System.Numerics;

using Splay.Renderer.Abstractions;
using Splay.Renderer.Interfaces;
using Splay.Renderer.Models;

namespace Splay.Renderer.Sources.Gl.Scenes;

/// <summary>
/// Pie/ring fill scene controlled externally by phase.
/// </summary>
public sealed class PieScene : BaseShaderScene, IStatefulScene, IPhaseLoopable
{
    /// <summary>
    /// atan(x, y) puts angle 0 straight up and makes angles grow clockwise, and mod wraps them to
    /// [0, 2π). When ringWidth is 0.99 or more, the shader drops the inner edge and draws a solid
    /// disc.
    /// </summary>
    private readonly string _fragmentShaderSource = @"
#version 330 core

uniform float arcStart;
uniform float arcEnd;
uniform float startAngle;
uniform float edgeSmoothness;
uniform float ringWidth;
uniform float ringRadius;
uniform vec2 center;
uniform float invertColors;
uniform vec3 foregroundColor;
uniform vec3 backgroundColor;
uniform vec2 RENDERSIZE;

in vec2 isf_FragNormCoord;
#define gl_FragColor isf_FragColor
out vec4 gl_FragColor;

const float pi = 3.14159265359;
const float TWO_PI = 6.28318530718;

void main() {
    // Center coordinates with aspect correction and custom center
    vec2 uv = isf_FragNormCoord - center;
    float aspect = RENDERSIZE.x / RENDERSIZE.y;
    uv.x *= aspect;

    float radius = length(uv);

    // Ring mask: outerRadius controlled by ringRadius, inner hole by ringWidth
    float ringMask = 1.0;
    float outerRadius = ringRadius;
    if (ringWidth < 0.99) {
        float innerRadius = outerRadius * (1.0 - ringWidth);
        ringMask = smoothstep(innerRadius - 0.005, innerRadius + 0.005, radius)
                 * (1.0 - smoothstep(outerRadius - 0.005, outerRadius + 0.005, radius));
    } else {
        ringMask = 1.0 - smoothstep(outerRadius - 0.005, outerRadius + 0.005, radius);
    }

    // Angle of this pixel relative to start angle (clockwise from top)
    // atan gives -pi to pi; remap so 0 = top, increasing clockwise
    float angle = atan(uv.x, uv.y); // Note: (x,y) not (y,x) so 0 = top
    float relAngle = mod(angle - startAngle + TWO_PI, TWO_PI);

    // Fill: pixel is inside if arcStart <= relAngle < arcEnd
    float intensity = 0.0;
    if (edgeSmoothness > 0.001) {
        float fadeIn = smoothstep(arcStart - edgeSmoothness, arcStart + edgeSmoothness, relAngle);
        float fadeOut = 1.0 - smoothstep(arcEnd - edgeSmoothness, arcEnd + edgeSmoothness, relAngle);
        intensity = fadeIn * fadeOut;
    } else {
        intensity = step(arcStart, relAngle) * step(relAngle, arcEnd);
    }

    intensity *= ringMask;

    vec3 fgCol = mix(foregroundColor, backgroundColor, invertColors);
    vec3 bgCol = mix(backgroundColor, foregroundColor, invertColors);
    vec3 color = mix(bgCol, fgCol, intensity);
    gl_FragColor = vec4(color, 1.0);
}";

    private readonly OpenGlSceneParameter _mode;
    private readonly OpenGlSceneParameter _startAngle;
    private readonly OpenGlSceneParameter _angleEnd;
    private readonly OpenGlSceneParameter _edgeSmoothness;
    private readonly OpenGlSceneParameter _ringRadius;
    private readonly OpenGlSceneParameter _ringWidth;
    private readonly OpenGlSceneParameter _centerX;
    private readonly OpenGlSceneParameter _centerY;
    private readonly OpenGlSceneParameter _foregroundR;
    private readonly OpenGlSceneParameter _foregroundG;
    private readonly OpenGlSceneParameter _foregroundB;
    private readonly OpenGlSceneParameter _backgroundR;
    private readonly OpenGlSceneParameter _backgroundG;
    private readonly OpenGlSceneParameter _backgroundB;

    /// <summary>
    /// Accumulated fill progress (phase * cyclesPerLoop).
    /// </summary>
    private float _fillProgress;

    //! cache uniforms
    private int _rendersizeLocation;
    /// <summary>
    /// Render only reads these, so CacheUniformLocations must run for the current shader first.
    /// </summary>
    private int _arcStartLocation;
    private int _arcEndLocation;
    private int _startAngleLocation;
    private int _edgeSmoothnessLocation;
    private int _ringRadiusLocation;
    private int _ringWidthLocation;
    private int _centerLocation;
    private int _invertColorsLocation;
    private int _foregroundColorLocation;
    private int _backgroundColorLocation;

    /// <summary>
    /// Initializes a new instance of the <see cref="PieScene"/> class.
    /// </summary>
    public PieScene()
    {
        // The four labels line up with the value bands Render switches on: 0–63 Restart, 64–127
        // Continuous, 128–191 Inverse and 192–255 Bounce. The default of 0 selects Restart.
        _mode = new("Mode", 0, "Restart", "Continuous", "Inverse", "Bounce");
        _startAngle = new("StartAngle", 0);
        _angleEnd = new("AngleEnd", 255);
        // Default 10 gives 10 / 255 × 0.15 ≈ 0.0059 rad. That is above the shader's 0.001
        // threshold, so the smoothstep edge path is used.
        _edgeSmoothness = new("EdgeSmoothness", 10);
        _ringRadius     = new("RingRadius", 255);
        // Default 255 maps to a ringWidth of 1.0, which gives a solid disc. Values from 253 up
        // also cross the shader's 0.99 threshold.
        _ringWidth = new("RingWidth", 255);
        _centerX = new("CenterX", 128);
        _centerY = new("CenterY", 128);
        _foregroundR = new("ForegroundRed", 255);
        _foregroundG = new("ForegroundGreen", 255);
        _foregroundB = new("ForegroundBlue", 255);
        _backgroundR = new("BackgroundRed");
        _backgroundG = new("BackgroundGreen");
        _backgroundB = new("BackgroundBlue");

        Parameters =
        [
            _mode,
            _startAngle,
            _angleEnd,
            _edgeSmoothness,
            _ringRadius,
            _ringWidth,
            _centerX,
            _centerY,
            _foregroundR,
            _foregroundG,
            _foregroundB,
            _backgroundR,
            _backgroundG,
            _backgroundB,
        ];
    }

    /// <inheritdoc/>
    protected override string FragmentShaderSource => _fragmentShaderSource;

    /// <inheritdoc/>
    public override IEnumerable<OpenGlSceneParameter>? Parameters { get; }

    /// <inheritdoc/>
    public override SceneType Scene => SceneType.Pie;

    /// <inheritdoc/>
    public override double ElapsedTime
    {
        // This is fill progress in loop cycles, not seconds, so setting it has the same effect as
        // SetPhase.
        get => _fillProgress;
        set => _fillProgress = (float)value;
    }

    /// <inheritdoc/>
    protected override void CacheUniformLocations()
    {
        // Every lookup below goes through the shader, so it must exist before this runs.
        ArgumentNullException.ThrowIfNull(_shader);
        _rendersizeLocation = _shader.GetUniformLocation("RENDERSIZE");
        _arcStartLocation = _shader.GetUniformLocation("arcStart");
        _arcEndLocation = _shader.GetUniformLocation("arcEnd");
        _startAngleLocation = _shader.GetUniformLocation("startAngle");
        _edgeSmoothnessLocation = _shader.GetUniformLocation("edgeSmoothness");
        _ringRadiusLocation = _shader.GetUniformLocation("ringRadius");
        _ringWidthLocation = _shader.GetUniformLocation("ringWidth");
        _centerLocation = _shader.GetUniformLocation("center");
        _invertColorsLocation = _shader.GetUniformLocation("invertColors");
        _foregroundColorLocation = _shader.GetUniformLocation("foregroundColor");
        _backgroundColorLocation = _shader.GetUniformLocation("backgroundColor");
    }

    /// <inheritdoc/>
    public override void Render(IGLContext gl, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gl);
        ArgumentNullException.ThrowIfNull(_shader);

        BeginRender();
        _shader.SetUniform(_rendersizeLocation, new Vector2(width, height));

        // AngleEnd range = maximum arc angle (0-2) (which is 0 - 2 pi)
        var arcSize = _angleEnd.Value / 255f * 2.0f * float.Pi;
        // All three start at 0. A mode that does not assign one leaves it 0, so Restart and
        // Continuous always fill from the start angle with colours not swapped.
        var arcStart = 0.0f;
        var arcEnd = 0.0f;
        var invertColors = 0.0f;
        // Case order matters, because each relational case only catches values the cases above it
        // did not take.
        switch (_mode.Value)
        {
            // 192..255 Bounce
            case > 191:
            {
                // C# % keeps the dividend's sign, so −0.5 % 2 is −0.5, and adding 2 moves it to
                // 1.5. This keeps cycle in [0, 2) when progress is negative.
                var cycle = _fillProgress % 2f;
                if( cycle < 0f)
                {
                    cycle +=2f;
                }
                // For example, a cycle of 0.5 spans 0 to half of arcSize, and 1.25 spans 0.25 ×
                // arcSize to arcSize. The sector grows from the start and then empties from the
                // start side.
                if (cycle <= 1f)
                {
                    // Forward phase: start at 0, end grows
                    arcStart = 0f;
                    arcEnd = cycle * arcSize;
                }
                else
                {
                    // Reverse phase: start rises, end stays at full arcSize
                    arcStart = (cycle - 1f) * arcSize;
                    arcEnd = arcSize;
                }

                break;
            }
            // 128..191 Inverse
            case > 127:
            {
                var cycle = _fillProgress % 2f;
                if( cycle < 0f)
                {
                    cycle +=2f;
                }
                // For example, a cycle of 1.25 gives arcEnd = 0.25 × arcSize with the colours
                // swapped. The second half refills over the already full pie in the swapped
                // colour.
                if (cycle <= 1f)
                {
                    // Vanilla fill: 0 to 1
                    arcEnd = cycle * arcSize;
                }
                else
                {
                    // Reverse: 1 to 0
                    arcEnd = (cycle - 1f) * arcSize;
                    invertColors = 1f;
                }

                break;
            }
            // 64..127 Continuous
            case > 63:
            {
                var cycle = _fillProgress % 2f;
                if( cycle < 0f)
                {
                    cycle +=2f;
                }
                // Fills and then unfills: cycle 0.5 and cycle 1.5 both give half of arcSize.
                arcEnd = (cycle <= 1f ? cycle : 2f - cycle) * arcSize;
                break;
            }
            // 0..63 Restart
            default:
            {
                // The period is 1, so the fill jumps back to empty at each whole number. For
                // example, progress 2.25 gives a quarter of arcSize.
                var cycle = _fillProgress % 1f;
                if( cycle < 0f)
                {
                    cycle +=1f;
                }
                arcEnd = cycle * arcSize;
                break;
            }
        }

        _shader.SetUniform(_arcStartLocation, arcStart);
        _shader.SetUniform(_arcEndLocation, arcEnd);
        // In the shader, 1 swaps the foreground and background colours through mix, and 0 keeps
        // them as given.
        _shader.SetUniform(_invertColorsLocation, invertColors);

        // Start angle: map 0-255
        var startAngle = _startAngle.Value / 255f * 2f *  float.Pi;
        _shader.SetUniform(_startAngleLocation, startAngle);

        // Edge smoothness: 0 = hard edge, higher = soft fade
        var edgeSmooth = _edgeSmoothness.Value / 255f * 0.15f;
        // A value of 0 gives 0, which is below the shader's 0.001 threshold, so the hard step edge
        // is used. A value of 255 gives 0.15 rad of blur on each arc edge.
        _shader.SetUniform(_edgeSmoothnessLocation, edgeSmooth);

        // Custom center: maps 0-255 to 0-1 in normalized coords
        var center = new Vector2(_centerX.Value / 255f, _centerY.Value / 255f);
        // 128 maps to about 0.502. The shader subtracts this centre from the normalised pixel
        // coordinate and then scales x by width / height.
        _shader.SetUniform(_centerLocation, center);

        // Ring radius: maps 0-255 to 0.05-0.5
        var rad = 0.05f + (_ringRadius.Value / 255f) * 0.45f;
        // Radius is measured in aspect-corrected normalised units, from 0.05 at 0 up to 0.5 at
        // 255.
        _shader.SetUniform(_ringRadiusLocation, rad);

        // Ring width: maps 0-255 to inner radius boundary
        var ring = 0.05f + (_ringWidth.Value / 255f) * 0.95f;
        // The inner radius is outer × (1 − ring). For example, 128 gives ring ≈ 0.527, so the
        // inner radius is about 0.473 × outer.
        _shader.SetUniform(_ringWidthLocation, ring);

        // Foreground color: direct RGB mapping from 0-255 to 0-1
        var foregroundColor = new Vector3(_foregroundR.Value / 255f, _foregroundG.Value / 255f, _foregroundB.Value / 255f);
        var backgroundColor = new Vector3(_backgroundR.Value / 255f, _backgroundG.Value / 255f, _backgroundB.Value / 255f);
        _shader.SetUniform(_foregroundColorLocation, foregroundColor);
        _shader.SetUniform(_backgroundColorLocation, backgroundColor);

        DrawQuad(gl);
    }

    /// <inheritdoc />
    public void UpdateState(double deltaTime)
    {
        // fill progress is set externally via SetPhase
    }

    /// <inheritdoc />
    public void SetPhase(float phase, int cyclesPerLoop)
    {
        // For example, phase 0.5 with cyclesPerLoop 4 gives 2.0. In Restart mode that is an empty
        // pie, and in Continuous mode cycle 0 is also empty.
        _fillProgress = phase * cyclesPerLoop;
    }
}
